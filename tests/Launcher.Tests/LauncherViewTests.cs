/*
 * Runs the launcher's view models and windows on the headless Avalonia platform against small
 * local HTTP servers. Each test points profiles at a server URL, or at none, through the harness
 * and then waits for the view model's texts to settle, because the values arrive after the view is
 * created. Together they cover news and player counts for the selected profile, the check, install
 * and play flow for game files, the connection-error and missing-folder states, the links that
 * open the browser, and news covers loaded through ImageLoader. Expected texts and colours come
 * from the language manager and application resources, not literals.
 */
using System.Reactive;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using LanriNor.Launcher.Models;
using LanriNor.Launcher.ViewModels;
using LanriNor.Launcher.Views;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using ReactiveUI;
using AsyncImageLoader;

namespace Launcher.Tests;

public class LauncherViewTests
{
    /// <summary>
    /// A minimal game: the executable runs until a "stop" file exists, plus one data file under the
    /// validation folder.
    /// </summary>
    private static readonly Dictionary<string, string> Game = new()
    {
        ["7DaysToDie.x86_64"] = "#!/bin/sh\n" + GameLaunchTests.RunsUntilStopped + "\n",
        ["7DaysToDie_Data/level.dat"] = "level"
    };

    /// <summary>
    /// Serves count items titled "News 1", "News 2" and so on, with the same date and excerpt; only
    /// the first item carries the cover.
    /// </summary>
    private static void MapNews(WebApplication app, int count, string? cover = null) =>
        app.MapGet("/api/news", () => Results.Json(new
        {
            news = Enumerable.Range(1, count).Select(i => new { title = $"News {i}", formatted_date = "01.12.2026", excerpt = "text", cover = i == 1 ? cover : null })
        }));

    /// <summary>
    /// Expected colours are read from the application's resources so the assertions follow the
    /// theme.
    /// </summary>
    private static Color Resource(string key) => (Color)Application.Current!.FindResource(key)!;

    [AvaloniaFact]
    public async Task News_and_player_count_of_the_selected_profile_appear_and_a_failing_server_shows_offline()
    {
        await using var server = await TestServer.StartAsync(app =>
        {
            MapNews(app, 5);
            app.MapGet("/api/players", () => Results.Json(new { total = 30, online_count = 17 }));
        });
        using var harness = new Harness();
        harness.PointAt(GameProfileRegistry.PelbelixGG, server.Url);
        harness.PointAt(GameProfileRegistry.Alvevo);
        var vm = harness.CreateLauncherView();

        // The server sends five items and reports total 30 and online_count 17. The suffix "17"
        // shows the online count is displayed, not the total.
        await Wait.Until(() => vm.FourthNews != null && vm.ServerStatusSuffix == "17", "news and players");
        // Only four news slots exist, so the fifth item is dropped.
        Assert.Equal(["News 1", "News 2", "News 3", "News 4"], new[] { vm.FirstNews, vm.SecondNews, vm.ThirdNews, vm.FourthNews }.Select(n => n!.Title));
        Assert.Equal(Resource("Clr.Green"), vm.ServerStatusColor);

        harness.Profiles.SelectProfile("alvevo");
        // Alvevo was pointed at no server, so selecting it must show offline in red and clear the
        // news.
        await Wait.Until(() => vm.ServerStatusSuffix == harness.Language.ServerOffline, "the server shown offline");
        Assert.Equal(Resource("Clr.Red"), vm.ServerStatusColor);
        Assert.Null(vm.FirstNews);
    }

    [AvaloniaFact]
    public async Task Game_files_are_checked_installed_with_progress_and_then_played()
    {
        var data = new UpdateServerData();
        // Two components: "game" installed at the folder root and "maps" under Mods/Maps.
        data.Add("game", ".", Game);
        data.Add("maps", "Mods/Maps", new() { ["maps.dat"] = "maps" });
        await using var server = await TestServer.StartAsync(data.Map);
        using var harness = new Harness();
        harness.PointAt(GameProfileRegistry.PelbelixGG, server.Url);
        var folder = harness.Dir["game"];
        // The served files are written into the folder beforehand, so the first check finds them
        // up to date.
        data.InstallInto(folder);
        harness.WriteConfig(c => LauncherConfig.SetInstallPathForProfile(c, "pelbelix_gg", folder));
        var lang = harness.Language;
        var vm = harness.CreateLauncherView();

        await Wait.Until(() => vm.StatusText == lang.GameFilesUpToDate, "the files to be up to date");
        Assert.Equal(lang.PlayButton, vm.ActionText);

        File.Delete(Path.Combine(folder, "Mods/Maps/maps.dat"));
        // With one file deleted, reporting the path change makes the check run again, and the
        // status turns to requiring an update with an Install button.
        await vm.OnGamePathChangedAsync("pelbelix_gg", folder);
        Assert.Equal((lang.GameFilesRequiresUpdate, lang.InstallButton), (vm.StatusText, vm.ActionText));

        var progressTexts = new List<string>();
        // Every StatusText change is recorded so the progress texts shown during the install can
        // be checked afterwards.
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.StatusText)) progressTexts.Add(vm.StatusText); };
        await vm.ActionCommand.Execute();
        await Wait.Until(() => vm.StatusText == lang.GameFilesUpToDate, "the files to be installed");
        Assert.Equal("maps", File.ReadAllText(Path.Combine(folder, "Mods/Maps/maps.dat")));
        Assert.Contains(progressTexts, t => t.StartsWith(lang.GetUpdateProgress(100)));
        // When the install finishes, progress stands at 100, the button reads Play and launching
        // is enabled.
        Assert.Equal((100d, lang.PlayButton, true), (vm.ProgressValue, vm.ActionText, vm.IsLaunchEnabled));

        await vm.ActionCommand.Execute();
        // While the game runs, launching is disabled and the settings button is hidden, until the
        // "stop" file lets it exit.
        Assert.Equal((lang.GameRunning, false, false), (vm.StatusText, vm.IsLaunchEnabled, vm.IsSettingsButtonVisible));
        File.WriteAllText(Path.Combine(folder, "stop"), "");
        await Wait.Until(() => vm.StatusText == lang.GameReadyToLaunch, "the game to exit");
        Assert.Equal((lang.PlayButton, true), (vm.ActionText, vm.IsLaunchEnabled));
    }

    [AvaloniaFact]
    public async Task An_unreachable_update_server_shows_the_connection_text()
    {
        using var harness = new Harness();
        harness.PointAt(GameProfileRegistry.PelbelixGG);
        var folder = harness.Dir["game"];
        // The folder holds only the validation folder and no server URL is set. The status shows
        // the connection error details while the button still reads Play.
        Directory.CreateDirectory(Path.Combine(folder, "7DaysToDie_Data"));
        harness.WriteConfig(c => LauncherConfig.SetInstallPathForProfile(c, "pelbelix_gg", folder));
        var vm = harness.CreateLauncherView();

        await Wait.Until(() => vm.StatusText == harness.Language.GameFilesConnectionErrorDetails, "the connection error");
        Assert.Equal(harness.Language.PlayButton, vm.ActionText);
    }

    [AvaloniaFact]
    public async Task Without_a_game_folder_the_action_goes_to_settings()
    {
        using var harness = new Harness();
        harness.PointAt(GameProfileRegistry.PelbelixGG);
        var vm = harness.CreateLauncherView();
        var navigated = 0;
        // NavigateToSettings is replaced by a counting command so the navigation can be observed.
        vm.NavigateToSettings = ReactiveCommand.Create(() => { navigated++; });
        await Wait.Until(() => vm.StatusText == harness.Language.GamePathNotSelected, "the missing folder");

        await vm.ActionCommand.Execute();

        Assert.Equal(1, navigated);
        // The action navigates exactly once and replaces the status with the path-not-set error.
        Assert.Equal(harness.Language.ErrorGamePathNotSet, vm.StatusText);
    }

    [AvaloniaFact]
    public async Task Links_open_the_profile_pages_in_the_browser()
    {
        using var browser = new BrowserRecorder();
        using var harness = new Harness();
        harness.PointAt(GameProfileRegistry.PelbelixGG);
        var shell = harness.CreateShell();

        await shell.Launcher.OpenProfileWebsiteCommand.Execute();
        await shell.DiscordCmd.Execute();
        await shell.TelegramCmd.Execute();

        await Wait.Until(() => browser.Opened.Length == 2, "the browser to be called");
        // Three commands run but only two URLs are recorded, the website and then Discord, so the
        // Telegram command opens nothing for this profile.
        Assert.Equal([GameProfileRegistry.PelbelixGG.WebsiteUrl, GameProfileRegistry.PelbelixGG.DiscordUrl], browser.Opened);
    }

    [AvaloniaFact]
    public async Task News_covers_load_into_the_images_and_a_failing_cover_stays_empty()
    {
        // A 4×4 bitmap is saved as PNG into memory and served at /cover.png.
        var cover = new WriteableBitmap(new PixelSize(4, 4), new Vector(96, 96));
        using var png = new MemoryStream();
        cover.Save(png);
        await using var server = await TestServer.StartAsync(app =>
        {
            app.MapGet("/cover.png", () => Results.Bytes(png.ToArray(), "image/png"));
            // Cover URLs are built from the request's own host, so they point back at this server;
            // missing.png has no route and fails to load.
            app.MapGet("/api/news", (HttpContext c) => Results.Json(new
            {
                news = new[]
                {
                    new { title = "a", cover = $"http://{c.Request.Host}/cover.png" },
                    new { title = "b", cover = $"http://{c.Request.Host}/missing.png" }
                }
            }));
        });
        using var harness = new Harness();
        harness.PointAt(GameProfileRegistry.PelbelixGG, server.Url);
        // MainWindow is put inside a shown Window so the news images get created and their
        // ImageLoader.Source values take effect.
        var window = new Window { Content = new MainWindow { DataContext = harness.CreateLauncherView() } };
        window.Show();

        // Images are found by the URL in their ImageLoader.Source, not by name.
        Image[] Covers(string name) => window.GetVisualDescendants().OfType<Image>().Where(i => ImageLoader.GetSource(i)?.EndsWith(name) == true).ToArray();
        await Wait.Until(() => Covers("cover.png").Any(i => i.Source is Bitmap), "the cover to load");
        Assert.Equal(2, Covers("missing.png").Length);
        // Two images carry the missing cover's URL. ImageLoader clears Source before loading and
        // assigns the null bitmap after the failure, so both stay empty.
        Assert.All(Covers("missing.png"), i => Assert.Null(i.Source));
        window.Close();
    }
}
