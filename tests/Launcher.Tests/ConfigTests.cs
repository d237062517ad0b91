/*
 * Exercises ConfigManager, LauncherConfig and profile selection against a real config file in a
 * temporary folder, reading the file back to check what reached disk. Any file that cannot be used
 * is replaced by defaults on disk, not only in memory. A save must survive a fresh manager, and a
 * rejected mutation changes neither the file nor the loaded config. Language events fire only when
 * the language value changes. NLog output goes to the folder named by a global diagnostics value,
 * and the Velopack update check returns null outside an install.
 */
using LanriNor.Launcher.Models;
using LanriNor.Launcher.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NLog;
using NLog.Extensions.Logging;

namespace Launcher.Tests;

public class ConfigTests
{
    /// <summary>
    /// The four cases are no file at all (null writes nothing), an empty file, malformed JSON, and
    /// valid JSON with formatVersion 2. All four must end in the same defaults.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("{ not json")]
    [InlineData("{ \"formatVersion\": 2, \"language\": \"en\" }")]
    public async Task A_missing_or_unusable_file_is_replaced_by_defaults_on_disk(string? content)
    {
        using var harness = new Harness();
        if (content != null)
            File.WriteAllText(harness.ConfigPath, content);

        var config = await harness.Config.LoadConfigAsync();

        // The defaults are format version 1 and language "ru"; the next line reads the file
        // itself, so the defaults must also have been written back.
        Assert.Equal((1, "ru"), (config.FormatVersion, config.Language));
        Assert.Equal(1, harness.ReadConfig().FormatVersion);
        Assert.False(File.Exists(harness.ConfigPath + ".tmp"));
    }

    [Fact]
    public async Task A_saved_change_is_there_after_a_fresh_load()
    {
        using var harness = new Harness();
        await harness.Config.LoadConfigAsync();
        await harness.Config.MutateAndSaveConfigAsync(c => c.UpdateSettings.MaxDownloadSpeedKbps = 512);

        // This second manager has its own FileManager and LanguageManager and shares no memory
        // with the harness, so 512 can only come from the file.
        var fresh = new ConfigManager(harness.ConfigPath, new FileManager(), new LanguageManager(), NullLogger<ConfigManager>.Instance);
        Assert.Equal(512, (await fresh.LoadConfigAsync()).UpdateSettings.MaxDownloadSpeedKbps);
    }

    [Fact]
    public async Task A_change_that_fails_validation_leaves_file_and_memory_as_they_were()
    {
        using var harness = new Harness();
        await harness.Config.LoadConfigAsync();
        var before = File.ReadAllText(harness.ConfigPath);

        // A Timeout of 0 is rejected with ArgumentException. The file text captured beforehand and
        // the in-memory value of 30000 are both compared afterwards, so the mutation has to be
        // undone in memory as well as kept off disk.
        await Assert.ThrowsAsync<ArgumentException>(() => harness.Config.MutateAndSaveConfigAsync(c => c.Network.Timeout = 0));

        Assert.Equal(before, File.ReadAllText(harness.ConfigPath));
        Assert.Equal(30000, harness.Config.GetConfig().Network.Timeout);
    }

    [Fact]
    public async Task Saving_with_the_same_language_announces_no_language_change()
    {
        using var harness = new Harness();
        await harness.Config.LoadConfigAsync();
        var changes = 0;
        harness.Language.LanguageChanged += (_, _) => changes++;

        // Changing only AutoCheck keeps the language, so no event is counted even though a save
        // happened; this save runs through Task.Run, off the test's own context.
        await Task.Run(() => harness.Config.MutateAndSaveConfigAsync(c => c.UpdateSettings.AutoCheck = false));
        Assert.Equal(0, changes);

        await harness.Config.MutateAndSaveConfigAsync(c => c.Language = "en");
        Assert.Equal(1, changes);
        // After switching to "en", the LanguageManager serves English strings, so SettingsTitle
        // reads "Settings".
        Assert.Equal("Settings", harness.Language.SettingsTitle);
    }

    [Fact]
    public void A_changed_install_path_clears_the_recorded_version_and_dates()
    {
        var config = new LauncherConfig();
        LauncherConfig.SetInstallPathForProfile(config, "alvevo", "/games/A");
        var entry = config.GameProfiles["alvevo"];
        entry.GameVersion = "1.0.0";
        entry.LastUpdate = entry.LastIntegrityCheck = DateTime.UtcNow;

        // This path differs from the first only in letter case. On Windows and macOS it counts as
        // the same path and the version stays "1.0.0"; elsewhere it is a new path and the version
        // is cleared.
        LauncherConfig.SetInstallPathForProfile(config, "alvevo", "/games/a");
        var caseInsensitive = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS();
        Assert.Equal(caseInsensitive ? "1.0.0" : string.Empty, entry.GameVersion);

        LauncherConfig.SetInstallPathForProfile(config, "alvevo", "/games/B");
        // A truly different path resets the version to the empty string and both dates to null.
        Assert.Equal(("/games/B", "", null, null), (entry.InstallPath, entry.GameVersion, entry.LastUpdate, entry.LastIntegrityCheck));
    }

    [Fact]
    public async Task Selecting_a_profile_is_announced_once_and_kept_in_the_config()
    {
        using var harness = new Harness();
        await harness.Config.LoadConfigAsync();
        var announced = new List<GameProfile>();
        harness.Profiles.ProfileChanged += (_, p) => announced.Add(p);

        harness.Profiles.SelectProfile("alvevo");
        harness.Profiles.SelectProfile("alvevo");

        Assert.Equal([GameProfileRegistry.Alvevo], announced);
        // The file is polled because the test does not assume the selection is on disk when
        // SelectProfile returns.
        await Wait.Until(() => harness.ReadConfig().SelectedGameId == "alvevo", "the selection to be saved");
    }

    [Fact]
    public async Task Log_lines_land_in_the_logs_directory()
    {
        using var dir = new TempDir();
        // The log file must appear in this folder, so the NLog setup has to take its folder from
        // the LogsDirectory value.
        GlobalDiagnosticsContext.Set("LogsDirectory", dir.Path);
        using (var factory = LoggerFactory.Create(b => b.AddNLog()))
        {
            var config = new ConfigManager(dir["launcher.json"], new FileManager(), new LanguageManager(), factory.CreateLogger<ConfigManager>());
            await config.LoadConfigAsync();
            // Flushing before the factory is disposed and the file is read gets buffered lines
            // written out.
            LogManager.Flush();
        }

        var log = Assert.Single(Directory.GetFiles(dir.Path, "*.log"));
        Assert.Contains("Configuration file not found, creating defaults", File.ReadAllText(log));
    }
}

public class SelfUpdateTests
{
    [Fact]
    public async Task Outside_a_Velopack_install_the_launcher_update_check_is_skipped()
    {
        // Velopack is initialised for the test process. That process is not a Velopack install, so
        // the check must return null rather than fail.
        Velopack.VelopackApp.Build().Run();
        using var harness = new Harness();

        Assert.Null(await harness.Engine.CheckLauncherUpdateAsync());
    }
}
