/*
 * Keeps the selected Wow.exe path in a text file under the user's application data folder. Saving
 * validates first and stores the full path. Loading trims the text and returns null for a missing,
 * empty or unreadable file, and LoadValidWowPath also rechecks that the file still exists and is
 * named Wow.exe.
 */
using System.IO;

namespace EllaVo.Services;

public sealed class SettingsService
{
    private readonly string configFolder;
    private readonly string gamePathFile;

    public SettingsService()
    {
        configFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "EllaVo");

        gamePathFile = Path.Combine(configFolder, "gamepath.txt");
    }

    public string? LoadWowPath()
    {
        try
        {
            if (!File.Exists(gamePathFile))
            {
                return null;
            }

            var path = File.ReadAllText(gamePathFile).Trim();
            return string.IsNullOrWhiteSpace(path) ? null : path;
        }
        catch
        {
            // Read errors such as a locked file or denied access are treated as no saved path.
            return null;
        }
    }

    public string? LoadValidWowPath()
    {
        var path = LoadWowPath();
        return IsValidWowPath(path) ? path : null;
    }

    public void SaveWowPath(string wowPath)
    {
        if (!IsValidWowPath(wowPath))
        {
            throw new ArgumentException("The selected file is not a valid Wow.exe path.", nameof(wowPath));
        }

        // The folder is created on first save because WriteAllText needs it to exist.
        Directory.CreateDirectory(configFolder);
        File.WriteAllText(gamePathFile, Path.GetFullPath(wowPath));
    }

    public void ClearWowPath()
    {
        try
        {
            if (File.Exists(gamePathFile))
            {
                File.Delete(gamePathFile);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Only the file name is compared, case-insensitively, so a file named wow.EXE in any folder
    /// passes and its contents are not checked.
    /// </summary>
    public bool IsValidWowPath(string? wowPath)
    {
        return !string.IsNullOrWhiteSpace(wowPath)
               && File.Exists(wowPath)
               && string.Equals(Path.GetFileName(wowPath), "Wow.exe", StringComparison.OrdinalIgnoreCase);
    }
}
