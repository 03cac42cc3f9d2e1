/*
 * Runs the built LannoTroUpdater as its own dotnet process and judges it only by its exit code,
 * its console output and the files it leaves behind. One test builds a launcher folder and a zip
 * package, runs the updater on them, then waits for a shell launcher script to leave a mark file.
 * The other test checks that a short argument list and an absent package both end with a nonzero
 * exit. Arguments go in order: process id, launcher folder, package path, launcher file name.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.Versioning;

namespace EllaVo.Tests;

/// <summary>
/// Kept off Windows because the tests need a sh script, Unix file modes and the true command.
/// </summary>
[UnsupportedOSPlatform("windows")]
public sealed class LannoTroUpdaterTests
{
    private static readonly string UpdaterPath = Path.Combine(AppContext.BaseDirectory, "LannoTroUpdater.dll");

    [Fact]
    public void ReplacesLauncherFilesAndStartsTheLauncherAgain()
    {
        var folder = Directory.CreateTempSubdirectory("ellavo-updater-").FullName;
        var launcherFolder = Directory.CreateDirectory(Path.Combine(folder, "launcher")).FullName;
        File.WriteAllText(Path.Combine(launcherFolder, "EllaVo.dll"), "old launcher");
        var launcher = Path.Combine(launcherFolder, "start-launcher.sh");
        File.WriteAllText(launcher, "#!/bin/sh\necho started > started.txt\n");
        // The owner execute bit lets the script run as a program.
        File.SetUnixFileMode(launcher, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var package = Path.Combine(folder, "launcher-0.3.0.zip");
        using (var archive = ZipFile.Open(package, ZipArchiveMode.Create))
        {
            WriteEntry(archive, "EllaVo.dll", "new launcher");
            WriteEntry(archive, "Assets/lannotro.txt", "added");
        }

        var (exitCode, output) = RunUpdater(EndedProcessId(), launcherFolder, package, "start-launcher.sh");

        Assert.True(exitCode == 0, output);
        Assert.Equal("new launcher", File.ReadAllText(Path.Combine(launcherFolder, "EllaVo.dll")));
        Assert.Equal("added", File.ReadAllText(Path.Combine(launcherFolder, "Assets", "lannotro.txt")));

        var mark = Path.Combine(launcherFolder, "started.txt");
        // The script writes started.txt relative to its working directory, so the mark appears in
        // launcherFolder only if the launcher runs there. The poll allows up to 10 seconds because
        // the launcher can start after the updater has exited.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!File.Exists(mark) && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(50);
        }

        Assert.True(File.Exists(mark), "The launcher was not started again.");
    }

    [Fact]
    public void RefusesMissingArgumentsAndMissingPackage()
    {
        var (exitCode, output) = RunUpdater("1", "launcher");
        Assert.NotEqual(0, exitCode);
        Assert.Contains("Usage: LannoTroUpdater", output);

        var folder = Directory.CreateTempSubdirectory("ellavo-updater-").FullName;
        (exitCode, output) = RunUpdater(EndedProcessId(), folder, Path.Combine(folder, "missing.zip"), "EllaVo.exe");
        Assert.NotEqual(0, exitCode);
        Assert.Contains("update failed", output);
    }

    /// <summary>
    /// Returns the id of a process that has already exited, so the updater gets a real process id
    /// that is no longer running.
    /// </summary>
    private static string EndedProcessId()
    {
        using var endedProcess = Process.Start("true")!;
        endedProcess.WaitForExit();
        return endedProcess.Id.ToString();
    }

    private static void WriteEntry(ZipArchive archive, string name, string content)
    {
        using var writer = new StreamWriter(archive.CreateEntry(name).Open());
        writer.Write(content);
    }

    private static (int ExitCode, string Output) RunUpdater(params string[] arguments)
    {
        var startInfo = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        startInfo.ArgumentList.Add(UpdaterPath);
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var updater = Process.Start(startInfo)!;
        // Stdout is read asynchronously while stderr is read to the end, so neither pipe can fill
        // up and block the child process.
        var output = updater.StandardOutput.ReadToEndAsync();
        var error = updater.StandardError.ReadToEnd();
        updater.WaitForExit();
        return (updater.ExitCode, output.Result + error);
    }
}
