/*
 * Exercises ShellWindowViewModel as the top-level view model: startup into the launcher view,
 * saving window placement, switching game profiles from settings, switching language, and the back
 * and save paths of the settings screen. Some tests show a real ShellWindow under the headless
 * platform, and others drive the view model alone. Every test waits for IsReady before acting,
 * because configuration loads asynchronously. Results are checked on view-model properties and in
 * launcher.json, which is read back through the harness.
 */
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using LanriNor.Launcher.Models;
using LanriNor.Launcher.ViewModels;
using LanriNor.Launcher.Views;

namespace Launcher.Tests;

public class ShellTests
{
    [AvaloniaFact]
    public async Task Start_opens_the_shell_with_the_launcher_view()
    {
        using var harness = new Harness();
        harness.PointAt(GameProfileRegistry.PelbelixGG);
        var vm = harness.CreateShell();
        var window = new ShellWindow { DataContext = vm };
        window.Show();
        await Wait.Until(() => vm.IsReady, "the configuration to load");

        // ContentHost is looked up by name, so renaming that element in the shell window's markup
        // breaks this test.
        var host = window.FindControl<ContentControl>("ContentHost")!;
        Assert.Same(vm.Launcher, host.Content);
        // The MainWindow control only appears once the content has been templated, so the test
        // pumps the dispatcher instead of asserting at once.
        await Wait.Until(() => host.GetVisualDescendants().OfType<MainWindow>().Any(), "the launcher view");
        Assert.Equal(2, vm.GameTabs.Count);
        Assert.Contains("1.0.0", vm.Version);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Window_placement_is_saved_only_when_remembered()
    {
        using var harness = new Harness();
        harness.PointAt(GameProfileRegistry.PelbelixGG);
        var vm = harness.CreateShell();
        await Wait.Until(() => vm.IsReady, "the configuration to load");

        // The arguments are width, height, x and y, in the order the tuple comparison below reads
        // them back.
        await vm.SaveWindowPlacementAsync(1600, 900, 10, 20);
        Assert.True(vm.TryGetWindowSettings(out var settings));
        Assert.Equal((1600d, 900d, 10d, 20d), (settings.Width, settings.Height, settings.PositionX, settings.PositionY));
        Assert.Equal(1600, harness.ReadConfig().WindowSettings.Width);

        // RememberPosition is turned off through the config manager the view model uses, so the
        // next save must leave the stored width at 1600.
        await harness.Config.MutateAndSaveConfigAsync(c => c.WindowSettings.RememberPosition = false);
        await vm.SaveWindowPlacementAsync(1280, 720, 0, 0);
        Assert.Equal(1600, harness.ReadConfig().WindowSettings.Width);
    }

    [AvaloniaFact]
    public async Task Switching_to_Alvevo_from_settings_returns_to_the_launcher_for_that_profile()
    {
        using var harness = new Harness();
        harness.PointAt(GameProfileRegistry.PelbelixGG);
        harness.PointAt(GameProfileRegistry.Alvevo);
        harness.WriteConfig(c => LauncherConfig.SetInstallPathForProfile(c, "alvevo", "/games/alvevo"));
        var vm = harness.CreateShell();
        await Wait.Until(() => vm.IsReady, "the configuration to load");
        Assert.False(vm.TelegramLinkVisible);

        await vm.ToSettingsCmd.Execute();
        Assert.Same(vm.Settings, vm.CurrentView);
        // Setting SelectedGameProfile, with no command, is expected to leave settings and show the
        // launcher for the new profile.
        vm.SelectedGameProfile = GameProfileRegistry.Alvevo;

        Assert.Same(vm.Launcher, vm.CurrentView);
        // Exactly one tab must be selected after the switch, and it must be the alvevo tab.
        Assert.Equal(["alvevo"], vm.GameTabs.Where(t => t.IsSelected).Select(t => t.Profile.Id));
        Assert.True(vm.TelegramLinkVisible);
        await vm.ToSettingsCmd.Execute();
        // The settings screen must now show the folder stored for alvevo, not the one for the
        // first profile.
        Assert.Equal("/games/alvevo", vm.Settings.GamePath);
    }

    [AvaloniaFact]
    public async Task Switching_language_turns_the_texts_and_is_kept_for_the_next_start()
    {
        using var harness = new Harness();
        harness.PointAt(GameProfileRegistry.PelbelixGG);
        var vm = harness.CreateShell();
        await Wait.Until(() => vm.IsReady, "the configuration to load");
        // A fresh config starts in Russian, so the version text begins with the Russian word for
        // version.
        Assert.StartsWith("Версия", vm.Version);

        // The UI code "EN" is stored in the file as lower-case "en". Saving is asynchronous, so
        // the test polls the file.
        vm.CurrentLang = "EN";
        await Wait.Until(() => harness.ReadConfig().Language == "en", "the language to be saved");
        Assert.StartsWith("Version", vm.Version);
        Assert.Equal("Settings", vm.Settings.SettingsTitleText);
        Assert.Equal("Save", vm.Settings.SaveButtonText);

        // A second harness with a copy of the saved file models a restart, because its new
        // services read the language only from that file.
        using var next = new Harness();
        File.Copy(harness.ConfigPath, next.ConfigPath);
        var restarted = next.CreateShell();
        await Wait.Until(() => restarted.IsReady, "the configuration to load");
        Assert.Equal("EN", restarted.CurrentLang);
        Assert.StartsWith("Version", restarted.Version);
    }

    [AvaloniaFact]
    public async Task Settings_save_writes_the_choices_and_reports_only_a_changed_folder()
    {
        using var harness = new Harness();
        harness.PointAt(GameProfileRegistry.PelbelixGG);
        harness.WriteConfig(c => LauncherConfig.SetInstallPathForProfile(c, "pelbelix_gg", "/games/old"));
        var vm = harness.CreateShell();
        await Wait.Until(() => vm.IsReady, "the configuration to load");
        var changes = new List<(string, string)>();
        // The event carries the profile id and the new folder. Recording it shows it fires only
        // when the folder really changes.
        vm.Settings.GamePathChanged += (_, e) => changes.Add(e);

        await vm.ToSettingsCmd.Execute();
        Assert.Equal("/games/old", vm.Settings.GamePath);
        vm.Settings.DownloadLimitIndex = 3;
        vm.Settings.AutoCheckUpdates = false;
        // NavigateBack discards the edits, so the stored limit stays 0 and the view returns to the
        // launcher.
        await vm.Settings.NavigateBack.Execute();
        Assert.Same(vm.Launcher, vm.CurrentView);
        Assert.Equal(0, harness.ReadConfig().UpdateSettings.MaxDownloadSpeedKbps);

        await vm.ToSettingsCmd.Execute();
        vm.Settings.DownloadLimitIndex = 3;
        vm.Settings.AutoCheckUpdates = false;
        // Index 3 is saved as 1024 KB/s, and the folder is unchanged, so no GamePathChanged event
        // is expected yet.
        await vm.Settings.SaveCommand.Execute();
        Assert.Empty(changes);
        var saved = harness.ReadConfig();
        Assert.Equal((1024, false), (saved.UpdateSettings.MaxDownloadSpeedKbps, saved.UpdateSettings.AutoCheck));
        Assert.Same(vm.Launcher, vm.CurrentView);

        await vm.ToSettingsCmd.Execute();
        vm.Settings.GamePath = "/games/new";
        await vm.Settings.SaveCommand.Execute();
        // Only the save that changed the folder raises the event, exactly once, for the current
        // profile.
        Assert.Equal([("pelbelix_gg", "/games/new")], changes);
        Assert.Equal("/games/new", LauncherConfig.GetGamePathForProfile(harness.ReadConfig(), "pelbelix_gg"));
    }
}
