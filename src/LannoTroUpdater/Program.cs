/*
 * Installs a launcher update: it waits for the running launcher process to exit, extracts the zip
 * package over the launcher folder, then starts the launcher again. Main returns 1 on bad
 * arguments or any failure, and 0 on success.
 */
using System.Diagnostics;
using System.IO.Compression;

namespace LannoTroUpdater;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 4 || !int.TryParse(args[0], out var launcherProcessId))
        {
            Console.Error.WriteLine(
                "Usage: LannoTroUpdater <launcher process id> \"<launcher folder>\" \"<package path>\" \"<launcher file name>\"");
            return 1;
        }

        var launcherFolder = args[1];
        var packagePath = args[2];
        var launcherFileName = args[3];

        try
        {
            // Extraction waits for the launcher to exit so that its files are not in use while
            // they are overwritten.
            WaitForLauncherExit(launcherProcessId);

            Console.WriteLine($"Installing {packagePath} into {launcherFolder}...");
            // Existing files are replaced, and files missing from the package stay in place.
            ZipFile.ExtractToDirectory(packagePath, launcherFolder, overwriteFiles: true);

            Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(launcherFolder, launcherFileName),
                WorkingDirectory = launcherFolder
            });

            Console.WriteLine("The LannoTro launcher was updated and started again.");
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("The LannoTro launcher update failed: " + ex.Message);
            return 1;
        }
    }

    private static void WaitForLauncherExit(int launcherProcessId)
    {
        try
        {
            // GetProcessById throws ArgumentException when no process has this id, so an already
            // exited launcher counts as finished.
            using var launcher = Process.GetProcessById(launcherProcessId);
            launcher.WaitForExit();
        }
        catch (ArgumentException)
        {
        }
    }
}
