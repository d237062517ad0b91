/*
 * Drives the settings screen through the shell view model and checks what lands in launcher.json:
 * the download-limit slider index is stored as KB/s and read back, a stored speed outside the
 * mapping loads as unlimited, and GameSettings.UseCustomPath is cleared only when no profile has a
 * folder. Each test builds a Harness and waits for shell.IsReady. It then opens settings with
 * ToSettingsCmd, which fills the screen from the saved config.
 */
using System.Reactive.Linq;
using Avalonia.Headless.XUnit;
using LanriNor.Launcher.Models;

namespace Launcher.Tests;

public class SettingsTests
{
    [AvaloniaTheory]
    [InlineData(1, 128)]
    [InlineData(10, 30720)]
    [InlineData(0, 0)]
    public async Task The_download_limit_index_maps_to_KB_per_second_and_back(int index, int kbps)
    {
        using var harness = new Harness();
        harness.PointAt(GameProfileRegistry.PelbelixGG);
        var shell = harness.CreateShell();
        await Wait.Until(() => shell.IsReady, "the configuration to load");

        await shell.ToSettingsCmd.Execute();
        shell.Settings.DownloadLimitIndex = index;
        await shell.Settings.SaveCommand.Execute();
        Assert.Equal(kbps, harness.ReadConfig().UpdateSettings.MaxDownloadSpeedKbps);

        // Changing the index before reopening settings means the next assertion can only pass if
        // reopening restores the saved index.
        shell.Settings.DownloadLimitIndex = 5;
        await shell.ToSettingsCmd.Execute();
        Assert.Equal(index, shell.Settings.DownloadLimitIndex);
    }

    [AvaloniaFact]
    public async Task An_unknown_stored_speed_loads_as_unlimited()
    {
        using var harness = new Harness();
        harness.PointAt(GameProfileRegistry.PelbelixGG);
        // 777 is not a value the slider maps to, so the test expects index 0 and the "∞" label.
        harness.WriteConfig(c => c.UpdateSettings.MaxDownloadSpeedKbps = 777);
        var shell = harness.CreateShell();
        await Wait.Until(() => shell.IsReady, "the configuration to load");

        await shell.ToSettingsCmd.Execute();

        Assert.Equal((0, "∞"), (shell.Settings.DownloadLimitIndex, shell.Settings.DownloadLimitText));
    }

    [AvaloniaFact]
    public async Task UseCustomPath_turns_false_only_when_every_profile_folder_is_empty()
    {
        using var harness = new Harness();
        harness.PointAt(GameProfileRegistry.PelbelixGG);
        harness.PointAt(GameProfileRegistry.Alvevo);
        harness.WriteConfig(c =>
        {
            LauncherConfig.SetInstallPathForProfile(c, "pelbelix_gg", "/games/p");
            LauncherConfig.SetInstallPathForProfile(c, "alvevo", "/games/a");
        });
        var shell = harness.CreateShell();
        await Wait.Until(() => shell.IsReady, "the configuration to load");

        await shell.ToSettingsCmd.Execute();
        // Only the first profile's folder is cleared, so "/games/a" is still stored for alvevo and
        // UseCustomPath must stay true.
        shell.Settings.GamePath = "";
        await shell.Settings.SaveCommand.Execute();
        Assert.True(harness.ReadConfig().GameSettings.UseCustomPath);

        // Setting the profile alone is expected to switch the screen, and reopening settings then
        // loads alvevo's folder before it is cleared too.
        shell.SelectedGameProfile = GameProfileRegistry.Alvevo;
        await shell.ToSettingsCmd.Execute();
        shell.Settings.GamePath = "";
        await shell.Settings.SaveCommand.Execute();
        Assert.False(harness.ReadConfig().GameSettings.UseCustomPath);
    }
}
