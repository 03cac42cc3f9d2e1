/*
 * Checks that SettingsService stores only a Wow.exe path, kept under a temporary XDG_CONFIG_HOME,
 * and that loads return null once the file is deleted or the path is cleared.
 */
using EllaVo.Services;

namespace EllaVo.Tests;

public sealed class SettingsServiceTests
{
    [Fact]
    public void SavesOnlyWowExeAndForgetsItWhenGoneOrCleared()
    {
        var folder = Directory.CreateTempSubdirectory("ellavo-settings-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(folder, "config"));
        var settings = new SettingsService();

        var otherExe = Path.Combine(folder, "Launcher.exe");
        File.WriteAllText(otherExe, "not the game");
        // A file with any other name is refused with ArgumentException, and nothing is stored.
        Assert.Throws<ArgumentException>(() => settings.SaveWowPath(otherExe));
        Assert.Null(settings.LoadWowPath());

        var wowExe = Path.Combine(folder, "Wow.exe");
        File.WriteAllText(wowExe, "game");
        settings.SaveWowPath(wowExe);
        Assert.Equal(Path.GetFullPath(wowExe), settings.LoadValidWowPath());

        File.Delete(wowExe);
        Assert.Null(settings.LoadValidWowPath());

        settings.ClearWowPath();
        Assert.Null(settings.LoadWowPath());
    }
}
