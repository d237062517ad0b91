/*
 * Shared test plumbing: a headless Avalonia app builder, temporary folders, an in-process HTTP
 * listener, and a builder for update-server manifests and archives. It also provides a Harness
 * that wires the launcher's services around a temporary launcher.json, a wait that pumps the
 * dispatcher, and a PATH override that records opened URLs. A typical test creates a Harness and
 * points profiles at a listener with PointAt. It may write a config, then creates the shell view
 * model and waits until it is ready. PointAt and BrowserRecorder change process-wide state, so
 * tests run one at a time and both types undo their changes on dispose.
 */
using System.IO.Compression;
using System.Net;
using Avalonia;
using Avalonia.Headless;
using Avalonia.ReactiveUI;
using Avalonia.Threading;
using LanriNor.Launcher;
using LanriNor.Launcher.Models;
using LanriNor.Launcher.Services;
using LanriNor.Launcher.ViewModels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;

[assembly: AvaloniaTestApplication(typeof(Launcher.Tests.TestAppBuilder))]
// The profiles in GameProfileRegistry are shared, and tests point their URLs at local listeners.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Launcher.Tests;

public class TestAppBuilder
{
    /// <summary>
    /// Runs the real App on the headless platform with Skia. Headless drawing is off, so Skia does
    /// the rendering, and ReactiveUI backs the view models' commands.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
        .UseReactiveUI();
}

/// <summary>
/// A temporary folder, deleted on dispose.
/// </summary>
public sealed class TempDir : IDisposable
{
    /// <summary>
    /// Each instance creates its own new folder under the system temp directory, named with the
    /// prefix and a random suffix.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("launcher-tests-").FullName;

    /// <summary>
    /// Only builds a path; nothing is created on disk.
    /// </summary>
    public string this[string relative] => System.IO.Path.Combine(Path, relative);

    public string Write(string relative, string content)
    {
        var file = this[relative];
        // Parent folders are created first, so a nested path such as "game/Mods/Extra/user.txt"
        // can be written in one call.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
        File.WriteAllText(file, content);
        return file;
    }

    public void Dispose()
    {
        // An IOException during cleanup is ignored, so leftover files do not fail a test; other
        // exceptions still propagate.
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}

/// <summary>
/// An HTTP listener on 127.0.0.1 at a free port.
/// </summary>
public sealed class TestServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private TestServer(WebApplication app)
    {
        _app = app;
        // Urls is read after StartAsync, when it holds the port Kestrel actually bound. The
        // trailing slash is trimmed so callers can append paths such as "/file".
        Url = app.Urls.First().TrimEnd('/');
    }

    public string Url { get; }

    public static async Task<TestServer> StartAsync(Action<WebApplication> map)
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Clearing the providers keeps the server's logging out of test output.
        builder.Logging.ClearProviders();
        // Port 0 on the loopback address lets the OS pick a free port, so concurrent listeners
        // never clash.
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0));
        var app = builder.Build();
        // Routes are mapped before StartAsync, while the app can still accept them.
        map(app);
        await app.StartAsync();
        return new TestServer(app);
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}

/// <summary>
/// Builds an update server's manifest and zip archives from files given per component, with the
/// sizes and BLAKE3 hashes that UpdateEngine checks.
/// </summary>
public sealed class UpdateServerData
{
    /// <summary>
    /// Source files for each component live under _dir[slug], and each zip is written beside them
    /// as slug.zip.
    /// </summary>
    private readonly TempDir _dir = new();
    /// <summary>
    /// Zip bytes keyed by slug, served by the archive route in Map.
    /// </summary>
    private readonly Dictionary<string, byte[]> _archives = new();

    public Manifest Manifest { get; } = new() { Version = "1.0.0", HashAlgorithm = "blake3", Platform = "linux" };

    public Component Add(string slug, string folder, Dictionary<string, string> files, bool managed = true, bool withArchive = true)
    {
        var source = _dir[slug];
        // Every component is marked required with version 1.0.0. Tests change fields on the
        // returned object when they need something else.
        var component = new Component { Slug = slug, Name = slug, Folder = folder, Managed = managed, Required = true, Version = "1.0.0" };
        foreach (var (path, content) in files)
        {
            var file = _dir.Write(System.IO.Path.Combine(slug, path), content);
            // Files ending in .x86_64 are given the owner's read, write and execute bits.
            if (path.EndsWith(".x86_64"))
                File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // Size and hash are taken from the file as written, so they match an untouched install
            // made with InstallInto.
            component.Files.Add(new ComponentFile { Path = path, Size = new FileInfo(file).Length, Hash = Hash(File.ReadAllBytes(file)) });
        }

        // With withArchive false, the component lists files but has no download, so the engine can
        // only verify it.
        if (withArchive)
        {
            var zip = _dir[slug + ".zip"];
            // The zip holds the component folder's contents at its root, with paths relative to
            // _dir[slug].
            ZipFile.CreateFromDirectory(source, zip);
            _archives[slug] = File.ReadAllBytes(zip);
            // The URL is relative to the server root. Size and hash describe the zip bytes, and a
            // test can overwrite Hash to force a mismatch.
            component.Archive = new Archive { Url = $"/archives/{slug}.zip", Size = _archives[slug].Length, Hash = Hash(_archives[slug]) };
        }

        Manifest.Components.Add(component);
        return component;
    }

    /// <summary>
    /// Hashes the whole buffer with BLAKE3 and returns the library's string form of the digest.
    /// </summary>
    public static string Hash(byte[] data) => Blake3.Hasher.Hash(data).ToString();

    public void Map(WebApplication app)
    {
        app.MapGet("/api/v1/manifest", () => Results.Text(JsonConvert.SerializeObject(Manifest), "application/json"));
        // Range processing lets a client resume a cut download by sending a Range header.
        app.MapGet("/archives/{slug}.zip", (string slug) => Results.File(_archives[slug], "application/zip", enableRangeProcessing: true));
    }

    /// <summary>
    /// Writes the components' files into a game folder, as an install would leave them.
    /// </summary>
    public void InstallInto(string gameDirectory)
    {
        foreach (var component in Manifest.Components)
        {
            // A Folder of "." means the game folder itself.
            var target = component.Folder == "." ? gameDirectory : System.IO.Path.Combine(gameDirectory, component.Folder);
            CopyDirectory(_dir[component.Slug], target);
        }
    }

    private static void CopyDirectory(string source, string target)
    {
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            // Each file keeps its relative path under the target, and existing files are
            // overwritten.
            var destination = System.IO.Path.Combine(target, System.IO.Path.GetRelativePath(source, file));
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, overwrite: true);
        }
    }
}

/// <summary>
/// The launcher's services joined as Program joins them, with launcher.json in a temporary folder.
/// Profile URLs that a test points elsewhere are put back on dispose.
/// </summary>
public sealed class Harness : IDisposable
{
    /// <summary>
    /// Each entry pairs a shared profile object with a copy of its URLs taken before PointAt
    /// changed them. Dispose writes them back in list order.
    /// </summary>
    private readonly List<(GameProfile Profile, GameProfile Saved)> _savedProfiles = new();

    public Harness()
    {
        Language = new LanguageManager();
        // Construction follows the dependencies: the config manager needs the language manager,
        // and the profile service, update engine and core all take the config manager.
        Config = new ConfigManager(ConfigPath, new FileManager(), Language, NullLogger<ConfigManager>.Instance);
        Profiles = new GameProfileService(Config, NullLogger<GameProfileService>.Instance);
        Games = new GameManager(NullLogger<GameManager>.Instance);
        Engine = new UpdateEngine(Config, NullLogger<UpdateEngine>.Instance, NullLoggerFactory.Instance);
        Core = new LauncherCore(Config, Engine, Games, NullLogger<LauncherCore>.Instance);
    }

    public TempDir Dir { get; } = new();
    public string ConfigPath => Dir["launcher.json"];
    public LanguageManager Language { get; }
    public ConfigManager Config { get; }
    public GameProfileService Profiles { get; }
    public GameManager Games { get; }
    public UpdateEngine Engine { get; }
    public LauncherCore Core { get; }
    public HttpClient Http { get; } = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// Each call creates a new view model over the same services, so two shells from one harness
    /// share config and engine.
    /// </summary>
    public ShellWindowViewModel CreateShell() =>
        new(Config, Engine, Language, Core, NullLoggerFactory.Instance, Http, Profiles);

    public MainWindowViewModel CreateLauncherView() =>
        new(Config, Engine, Language, Core, NullLogger<MainWindowViewModel>.Instance, Http, Profiles);

    /// <summary>
    /// Points a profile's services at a local listener; unreachable by default.
    /// </summary>
    public void PointAt(GameProfile profile, string baseUrl = "http://127.0.0.1:9")
    {
        // WebsiteUrl is saved too, although PointAt leaves it unchanged.
        _savedProfiles.Add((profile, new GameProfile
        {
            NewsApiUrl = profile.NewsApiUrl, PlayersApiUrl = profile.PlayersApiUrl,
            UpdateServerUrl = profile.UpdateServerUrl, WebsiteUrl = profile.WebsiteUrl
        }));
        profile.NewsApiUrl = baseUrl + "/api/news";
        profile.PlayersApiUrl = baseUrl + "/api/players";
        // The update server URL is the bare base, which matches the routes UpdateServerData.Map
        // registers at the server root.
        profile.UpdateServerUrl = baseUrl;
    }

    public void WriteConfig(Action<LauncherConfig> change)
    {
        // Replaces the whole file, starting from a default config with FormatVersion 1. It has to
        // run before CreateShell, or the shell will not load it.
        var config = new LauncherConfig { FormatVersion = 1 };
        change(config);
        File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(config));
    }

    /// <summary>
    /// Reads the file on each call, so it sees only what the services have saved to disk, not their
    /// in-memory state.
    /// </summary>
    public LauncherConfig ReadConfig() => JsonConvert.DeserializeObject<LauncherConfig>(File.ReadAllText(ConfigPath))!;

    public void Dispose()
    {
        foreach (var (profile, saved) in _savedProfiles)
        {
            profile.NewsApiUrl = saved.NewsApiUrl;
            profile.PlayersApiUrl = saved.PlayersApiUrl;
            profile.UpdateServerUrl = saved.UpdateServerUrl;
            profile.WebsiteUrl = saved.WebsiteUrl;
        }

        // Profile URLs are restored first, then the HTTP client, the engine and the temporary
        // folder are released in that order.
        Http.Dispose();
        Engine.Dispose();
        Dir.Dispose();
    }
}

public static class Wait
{
    /// <summary>
    /// Runs the UI thread's queued work until the condition holds, failing after ten seconds.
    /// </summary>
    public static async Task Until(Func<bool> condition, string what)
    {
        // The deadline is wall-clock. The condition is checked before each pump, so a condition
        // that already holds returns without running jobs.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                Assert.Fail($"Timed out waiting for {what}");
            // The test holds the UI thread, so queued dispatcher work only runs here. The delay
            // then yields to background tasks.
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
    }
}

/// <summary>
/// Stand-in for xdg-open on PATH: records the URLs that the launcher opens.
/// </summary>
public sealed class BrowserRecorder : IDisposable
{
    private readonly TempDir _dir = new();
    /// <summary>
    /// The PATH seen at construction, which may be null, is put back on dispose.
    /// </summary>
    private readonly string? _oldPath = Environment.GetEnvironmentVariable("PATH");

    public BrowserRecorder()
    {
        // The script appends its first argument as a line to opened.txt, so Opened lists URLs in
        // the order they were opened.
        var script = _dir.Write("xdg-open", $"#!/bin/sh\necho \"$1\" >> '{_dir["opened.txt"]}'\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Prepending the folder makes this xdg-open win over any system copy for processes started
        // while the recorder lives.
        Environment.SetEnvironmentVariable("PATH", _dir.Path + ":" + _oldPath);
    }

    /// <summary>
    /// Empty until the script first runs, because the script creates the file.
    /// </summary>
    public string[] Opened => File.Exists(_dir["opened.txt"]) ? File.ReadAllLines(_dir["opened.txt"]) : [];

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _oldPath);
        _dir.Dispose();
    }
}
