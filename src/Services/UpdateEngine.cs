/*
 * Keeps the launcher and a game install up to date. Launcher self-updates go through a Velopack
 * feed. Game files are checked against a server manifest and repaired from it. Each public game
 * operation calls EnsureInitialized, which stores an OperationScope holding the profile's cached
 * UpdateClient and game directory in an AsyncLocal, and helpers further down the same async flow
 * read it through GetRequiredScope. A full update loads the manifest, takes a per-game-directory
 * lock, builds an UpdatePlan by hashing and scanning files, then applies it in a fixed order: back
 * up stale folders, reconcile orphans, download archives in parallel with a sequential retry pass,
 * and install each archive by a staged folder swap or a journaled file-by-file merge. Files that
 * an install displaces are moved under .launcher_backup rather than deleted, and leftover staging
 * and swap folders from an interrupted run are recovered or swept before the next apply.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Blake3;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using LanriNor.Launcher.Interfaces;
using LanriNor.Launcher.Models;
using Velopack;
using Velopack.Sources;

namespace LanriNor.Launcher.Services;

/// <summary>
/// Holds one cached UpdateClient per game profile and one lock per game directory, both disposed in
/// Dispose; all other state lives in the per-flow OperationScope, so one instance can serve several
/// profiles at once.
/// </summary>
public class UpdateEngine : IUpdateEngine, IDisposable
{
    /// <summary>
    /// Raised through RaiseFileAccessError when a component install or reconcile fails on a locked,
    /// denied, write-protected or full-disk path; an exception thrown by a handler is caught and
    /// logged rather than passed back into the update.
    /// </summary>
    public event EventHandler<FileAccessErrorEventArgs>? FileAccessErrorOccurred;

    /// <summary>
    /// Keyed by profile id with ordinal comparison, so profile ids that differ only in case get
    /// separate clients; entries are added by EnsureInitialized and are removed only in Dispose.
    /// </summary>
    private readonly ConcurrentDictionary<string, UpdateClient> _clientCache = new(StringComparer.Ordinal);
    /// <summary>
    /// One binary semaphore per game directory, compared case-insensitively, so two operations
    /// aimed at "C:\Game" and "c:\game" wait on the same lock; entries stay until Dispose.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _pathLocks = new(StringComparer.OrdinalIgnoreCase);
    private readonly ILogger<UpdateEngine> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IConfigManager _configManager;
    /// <summary>
    /// Per-flow scope: a value set here is seen by code running later in the same logical call
    /// flow, so two concurrent operations for different profiles each read their own client and
    /// directory.
    /// </summary>
    private readonly AsyncLocal<OperationScope?> _currentScope = new();
    /// <summary>
    /// Relative manifest path; LoadManifestAsync appends the platform query string before the
    /// request.
    /// </summary>
    private const string MANIFEST_ENDPOINT = "/api/v1/manifest";
    /// <summary>
    /// Size of the semaphore that gates the first download pass in ApplyUpdatePlanCoreAsync; the
    /// retry pass does not use it and runs one component at a time.
    /// </summary>
    private const int MaxParallelModDownloads = 3; // Limit parallel downloads
    /// <summary>
    /// Root of the launcher feed; BuildLauncherUpdateUrl appends the runtime identifier and channel
    /// to it.
    /// </summary>
    private const string LauncherUpdateBaseUrl = "https://cdn.gameportal.example/launcher";
    // Per-request ceiling for reads of the launcher update feed.
    private const double FeedCheckTimeoutMinutes = 0.25; // 15 s
    // Outer wall-clock cap on the whole CheckForUpdates call.
    private const int FeedCheckSafetyTimeoutSeconds = 20;
    /// <summary>
    /// Used both as the last segment of the feed URL and as UpdateOptions.ExplicitChannel, so the
    /// channel in the path and the channel Velopack asks for always agree.
    /// </summary>
    private const string LauncherUpdateChannel = "stable";

    /// <summary>
    /// Feed downloader that caps every feed read at <see cref="FeedCheckTimeoutMinutes"/>,
    /// whatever timeout Velopack asks for.
    /// </summary>
    private sealed class BoundedFeedDownloader : HttpClientFileDownloader
    {
        /// <summary>
        /// Whatever timeout Velopack passes in is dropped and FeedCheckTimeoutMinutes is used
        /// instead, so each feed read is bounded independently of the 20-second cap that
        /// CheckLauncherUpdateAsync puts around the whole check.
        /// </summary>
        public override Task<string> DownloadString(string url, IDictionary<string, string>? headers, double timeout)
        {
            return base.DownloadString(url, headers, FeedCheckTimeoutMinutes);
        }
    }

    /// <summary>
    /// Only stores the dependencies; no UpdateClient, lock or scope exists until the first
    /// operation calls EnsureInitialized.
    /// </summary>
    public UpdateEngine(
        IConfigManager configManager,
        ILogger<UpdateEngine> logger,
        ILoggerFactory loggerFactory)
    {
        _configManager = configManager ?? throw new ArgumentNullException(nameof(configManager));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

        _logger.LogDebug("UpdateEngine created, lazy initialization will run on first use");
    }

    /// <summary>
    /// Resolves the server URL, gets or creates the profile's UpdateClient, checks the game path
    /// when requireGamePath is set, and stores the result as the current flow's scope; callers
    /// either use the returned scope or read it back through GetRequiredScope.
    /// </summary>
    private OperationScope EnsureInitialized(UpdateEngineContext context, bool requireGamePath = false)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        // A blank URL falls back to the built-in server. The value only reaches a new client when
        // this profile has no cached client yet, because the factory below runs only on a cache
        // miss.
        var updateServerUrl = string.IsNullOrWhiteSpace(context.UpdateServerUrl)
            ? "https://api.gameportal.example"
            : context.UpdateServerUrl;

        // Keyed by profile id, not by URL, so a later context for the same profile reuses the
        // client that was built with the first context's server URL.
        var updateClient = _clientCache.GetOrAdd(
            GetProfileId(context),
            _ =>
            {
                var updateClientLogger = _loggerFactory.CreateLogger<UpdateClient>();
                return new UpdateClient(updateServerUrl, updateClientLogger, _configManager);
            });

        // The normalized directory comes from the context; a blank value passes here unless
        // requireGamePath is set, in which case an InvalidOperationException is thrown before any
        // scope is stored.
        var gameDirectory = context.NormalizedGameInstallDirectory;
        if (requireGamePath && string.IsNullOrWhiteSpace(gameDirectory))
        {
            throw new InvalidOperationException("Game path is not set. Specify a valid directory in settings");
        }

        var scope = new OperationScope
        {
            Context = context,
            UpdateClient = updateClient,
            GameDirectory = gameDirectory
        };
        // Assigned inside a synchronous method, so the new value lands in the caller's own
        // execution context and its later GetRequiredScope calls see it; an assignment made inside
        // an async callee would not flow back out.
        _currentScope.Value = scope;
        return scope;
    }

    /// <summary>
    /// Throws unless EnsureInitialized already ran earlier in the same async flow;
    /// DownloadAndInstallComponentAsync relies on the scope its caller set up.
    /// </summary>
    private OperationScope GetRequiredScope()
    {
        return _currentScope.Value ?? throw new InvalidOperationException("UpdateEngine operation scope is not initialized.");
    }

    /// <summary>
    /// A blank profile id maps to the PelbelixGG profile id, so the client cache and the config
    /// entries for an unspecified profile share keys with that profile.
    /// </summary>
    private static string GetProfileId(UpdateEngineContext context)
    {
        return string.IsNullOrWhiteSpace(context.ProfileId)
            ? GameProfileRegistry.PelbelixGG.Id
            : context.ProfileId;
    }

    /// <summary>
    /// Used inside MutateAndSaveConfigAsync callbacks; the profile entry is looked up or created on
    /// the config object that the manager passes in.
    /// </summary>
    private GameProfileConfigEntry GetGameEntry(LauncherConfig config, UpdateEngineContext context)
    {
        return LauncherConfig.GetOrCreateGameProfileEntry(config, GetProfileId(context));
    }

    /// <summary>
    /// Returns null for a blank directory, and a using statement over a null resource does nothing,
    /// so callers need no separate branch. The lock is not reentrant: code that already holds it
    /// must call ApplyUpdatePlanCoreAsync rather than ApplyUpdatePlanAsync, or it would wait on
    /// itself.
    /// </summary>
    private async Task<IDisposable?> EnterPathLockAsync(string? gameDirectory)
    {
        if (string.IsNullOrWhiteSpace(gameDirectory))
        {
            return null;
        }

        var semaphore = _pathLocks.GetOrAdd(gameDirectory, _ => new SemaphoreSlim(1, 1));
        // No timeout or cancellation token, so a second operation on the same directory waits
        // until the first one disposes its Releaser.
        await semaphore.WaitAsync();
        return new Releaser(semaphore);
    }

    /// <summary>
    /// Velopack feed URL for the current runtime identifier and launcher channel
    /// (`/launcher/{rid}/{channel}`).
    /// </summary>
    private static string BuildLauncherUpdateUrl()
    {
        // For example, a runtime identifier of "linux-x64" gives the feed base followed by
        // "/linux-x64/stable", so each platform reads its own release feed.
        return $"{LauncherUpdateBaseUrl}/{RuntimeInformation.RuntimeIdentifier}/{LauncherUpdateChannel}";
    }

    /// <summary>
    /// Build an <see cref="UpdateManager"/> for the launcher feed with the launcher channel set explicitly.
    /// </summary>
    private static UpdateManager BuildLauncherUpdateManager()
    {
        // A fresh manager is built on every call; the one created during the check travels inside
        // LauncherUpdateHandle, so the apply step uses the same manager and release info.
        var updateUrl = BuildLauncherUpdateUrl();
        // BoundedFeedDownloader caps each feed read at FeedCheckTimeoutMinutes.
        var source = new SimpleWebSource(updateUrl, new BoundedFeedDownloader(), 30);
        // Setting the channel explicitly keeps Velopack from picking a channel of its own that
        // does not match the feed path.
        var options = new UpdateOptions
        {
            ExplicitChannel = LauncherUpdateChannel,
        };
        return new UpdateManager(source, options);
    }

    /// <summary>
    /// Check for a newer launcher build and, when present, return a handle the caller can pass
    /// back to <see cref="ApplyLauncherUpdateAsync"/>. Returns null if the launcher is not running
    /// from a Velopack install, if no update is available, or if the check fails.
    ///
    /// The whole call is capped at <see cref="FeedCheckSafetyTimeoutSeconds"/> seconds on top of the
    /// per-request feed timeout; when the cap elapses the check is abandoned and null is returned.
    /// </summary>
    public async Task<LauncherUpdateHandle?> CheckLauncherUpdateAsync()
    {
        // Built before the install check because IsInstalled is read from the manager itself.
        var mgr = BuildLauncherUpdateManager();
        // Checked before the feed is read, so a launcher that was not installed by Velopack never
        // queries the feed and the caller gets null.
        if (!mgr.IsInstalled)
        {
            _logger.LogInformation("Launcher is not running from a Velopack install; skipping update check.");
            return null;
        }

        // The timer starts at construction and covers the whole CheckForUpdatesAsync call,
        // including every feed read made during it, each of which also has its own 15-second cap.
        using var safetyCts = new CancellationTokenSource(TimeSpan.FromSeconds(FeedCheckSafetyTimeoutSeconds));
        try
        {
            // WaitAsync stops waiting when the token fires but does not cancel the check itself,
            // which carries on in the background with its result ignored. A null result means the
            // feed has no newer release.
            var info = await mgr.CheckForUpdatesAsync().WaitAsync(safetyCts.Token);
            return info == null ? null : new LauncherUpdateHandle(mgr, info);
        }
        catch (OperationCanceledException)
        {
            // Reached when the safety token fires, because WaitAsync then throws a
            // TaskCanceledException, which derives from OperationCanceledException; the launcher
            // carries on with its current build.
            _logger.LogWarning("Launcher update check timed out after {Seconds}s — skipping opportunistic update.",
                FeedCheckSafetyTimeoutSeconds);
            return null;
        }
        catch (Exception ex)
        {
            // Any other failure, network errors included, is logged and turned into null, so a
            // broken feed never stops the launcher from starting.
            _logger.LogWarning(ex, "Failed to check launcher updates");
            return null;
        }
    }

    /// <summary>
    /// Download and apply a Velopack launcher update. On success the running process
    /// exits via Velopack's WaitExitThenApplyUpdates, which hands off to the updater
    /// and restarts the launcher once the update has been installed.
    /// </summary>
    public async Task<bool> ApplyLauncherUpdateAsync(
        LauncherUpdateHandle handle,
        Action<int>? progressCallback = null)
    {
        // The handle must come from CheckLauncherUpdateAsync; it carries both the manager and the
        // release that was found.
        if (handle == null)
        {
            throw new ArgumentNullException(nameof(handle));
        }

        try
        {
            _logger.LogInformation("Applying launcher update: {Version}", handle.Version);

            // Downloads the release package first; progressCallback receives the whole-number
            // progress values that Velopack reports.
            await handle.Manager.DownloadUpdatesAsync(
                handle.Info,
                progressCallback);

            // Flush all logs to disk before handing off to Velopack, which terminates this process.
            NLog.LogManager.Flush();

            // Wait for the launcher to exit, then run the updater; it will restart the launcher when done.
            handle.Manager.WaitExitThenApplyUpdates(
                handle.Info.TargetFullRelease,
                silent: false,
                restart: true);

            // True means the updater was started and is waiting for this process to exit; the new
            // version is not installed yet at this point.
            return true;
        }
        catch (Exception ex)
        {
            // A failure while downloading or while starting the updater leaves the current version
            // running, and the caller sees false.
            _logger.LogError(ex, "Failed to apply launcher update");
            return false;
        }
    }

    /// <summary>
    /// Verify a downloaded file against a BLAKE3 hash and optionally a size hint.
    /// </summary>
    private async Task<bool> VerifyFileHashAsync(string filePath, string expectedHash, long? expectedSize = null)
    {
        // Every failure path, including I/O errors while reading, ends in false through the outer
        // catch, so callers never have to handle an exception from this method.
        try
        {
            var fileInfo = new FileInfo(filePath);
            // The `is > 0` pattern skips the size check for a null, zero or negative hint. With a
            // hint of 1024 and a 1000-byte file the method returns false before reading a single
            // byte.
            if (expectedSize is > 0 && fileInfo.Length != expectedSize.Value)
            {
                _logger.LogDebug("File size mismatch for {FilePath}. Expected: {ExpectedSize}, actual: {ActualSize}",
                    filePath, expectedSize.Value, fileInfo.Length);
                return false;
            }

            // A blank expected hash rejects the file rather than letting unverified content
            // through.
            if (string.IsNullOrWhiteSpace(expectedHash))
            {
                _logger.LogWarning("Missing BLAKE3 hash for file {FilePath}", filePath);
                return false;
            }

            // Trimming removes whitespace around the hash; FromHexString accepts upper- or
            // lower-case digits and throws FormatException on an odd length or a non-hex
            // character.
            var expected = expectedHash.Trim();
            byte[] expectedBytes;
            try
            {
                expectedBytes = Convert.FromHexString(expected);
            }
            catch (FormatException)
            {
                _logger.LogWarning("Invalid BLAKE3 hash format: {ExpectedHash}", expectedHash);
                return false;
            }

            // BLAKE3 yields 32 bytes by default, so the manifest hash must be 64 hex characters; a
            // 40-character string decodes to 20 bytes and is rejected here.
            if (expectedBytes.Length != 32)
            {
                _logger.LogWarning("Invalid BLAKE3 hash length ({Length} bytes) for file {FilePath}",
                    expectedBytes.Length, filePath);
                return false;
            }

            // The hasher is disposed by the using statement, after Finalize has run further down.
            using var hasher = Hasher.New();
            // Opened with a 128 KiB buffer and asynchronous I/O; FileShare.Read lets other readers
            // open the file while it is being hashed.
            await using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, useAsync: true))
            {
                // A rented array can be longer than requested; reading into its full length is
                // harmless because only the first bytesRead bytes are passed to the hasher.
                var buffer = ArrayPool<byte>.Shared.Rent(131072);
                try
                {
                    int bytesRead;
                    while ((bytesRead = await fileStream.ReadAsync(buffer.AsMemory(0, buffer.Length))) > 0)
                    {
                        hasher.Update(buffer.AsSpan(0, bytesRead));
                    }
                }
                finally
                {
                    // Returned in finally, so the pooled array goes back to the pool even when a
                    // read throws.
                    ArrayPool<byte>.Shared.Return(buffer);
                }
            }

            var actualHash = hasher.Finalize();
            // Both spans are 32 bytes here because of the length check above; FixedTimeEquals
            // compares all 32 bytes without stopping at the first difference.
            var isMatch = CryptographicOperations.FixedTimeEquals(actualHash.AsSpan(), expectedBytes);
            if (!isMatch)
            {
                // Lower-case hex is used only to make the log line match the lower-cased expected
                // value.
                var actualHex = Convert.ToHexString(actualHash.AsSpan()).ToLowerInvariant();
                _logger.LogWarning(
                    "BLAKE3 hash mismatch. Expected: {ExpectedHash}, actual: {ActualHash}",
                    expected.ToLowerInvariant(),
                    actualHex);
            }

            return isMatch;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error verifying file {FilePath}", filePath);
            return false;
        }
    }

    /// <summary>
    /// Get the current launcher version
    /// </summary>
    public static string GetCurrentLauncherVersion()
    {
        try
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            return version?.ToString(3) ?? "0.0.0";
        }
        catch
        {
            return "0.0.0";
        }
    }

    /// <summary>
    /// Get current launcher platform identifier
    /// </summary>
    private string GetCurrentPlatform()
    {
        // These values go into the manifest request's platform query; an OS other than these three
        // still asks for the Windows manifest.
        if (OperatingSystem.IsWindows())
            return "windows";
        if (OperatingSystem.IsLinux())
            return "linux";
        if (OperatingSystem.IsMacOS())
            return "mac";

        return "windows";
    }

    /// <summary>
    /// Full update cycle
    /// </summary>
    public async Task<UpdateOutcome> UpdateAsync(UpdateEngineContext context, Action<UpdateProgress>? progressCallback = null, Func<bool>? canApplyChanges = null)
    {
        // Called outside the try block, so a null context or a missing game path throws to the
        // caller instead of becoming an UpdateOutcome.
        var scope = EnsureInitialized(context, requireGamePath: true);
        try
        {
            _logger.LogInformation("Starting update process...");
            // A single progress object is mutated and passed to every callback, so a caller that
            // keeps the reference sees later values change underneath it.
            var progress = new UpdateProgress();
            progressCallback?.Invoke(progress);

            // 1. Load manifest
            Manifest manifest = await LoadManifestAsync(context);
            progressCallback?.Invoke(progress);

            // The manifest is fetched before this point, so the directory lock is held only while
            // files are inspected and changed. Plan building and applying both run under it, so an
            // integrity check or a separate apply on the same directory waits until this update
            // ends.
            using (await EnterPathLockAsync(scope.GameDirectory))
            {
                // The caller's guard runs twice, once before any hashing and once after the plan
                // is built, and returning false at either point ends the update with GameRunning
                // before any file is touched.
                if (canApplyChanges != null && !canApplyChanges())
                {
                    _logger.LogWarning("Aborting update: pre-apply guard rejected before plan build (likely a game launched outside the launcher)");
                    return UpdateOutcome.GameRunning;
                }

                // 2. Analyze mods
                UpdatePlan updatePlan = await BuildUpdatePlanAsync(context, manifest);

                // Verify-only components have no archive to restore them from, so one failure
                // stops the update before anything changes and the outcome is Failure.
                if (updatePlan.VerifyOnlyFailuresCount > 0)
                {
                    _logger.LogError(
                        "Update cannot proceed because verify-only components failed integrity check: {Components}",
                        string.Join(", ", updatePlan.VerifyOnlyFailures));
                    return UpdateOutcome.Failure;
                }

                if (!updatePlan.HasChanges)
                {
                    _logger.LogInformation("All components are up to date. No update required.");
                    // On this path OverallProgress is set to 100 before the early return, so the
                    // caller still sees the update finish.
                    progress.OverallProgress = 100;
                    progressCallback?.Invoke(progress);
                    return UpdateOutcome.Success;
                }

                _logger.LogInformation(
                    "Update required: {DownloadCount} components to download ({DownloadSize} bytes), {BackupCount} folders to backup",
                    updatePlan.ComponentsToDownloadCount, updatePlan.TotalDownloadSize, updatePlan.FoldersToBackupCount);
                progressCallback?.Invoke(progress);

                // Pre-apply guard: after the plan is known we still must not touch any game file
                // until the caller confirms nothing is running.
                if (canApplyChanges != null && !canApplyChanges())
                {
                    _logger.LogWarning("Aborting update: pre-apply guard rejected after plan build (likely a game launched outside the launcher)");
                    return UpdateOutcome.GameRunning;
                }

                // 3. Apply update plan
                var applyResult = await ApplyUpdatePlanCoreAsync(context, updatePlan, progressCallback);

                // ApplyUpdatePlanCoreAsync is used instead of ApplyUpdatePlanAsync because the
                // directory lock is already held here and cannot be taken twice.
                if (applyResult.Success)
                {
                    _logger.LogInformation("Update completed successfully");
                    // Both timestamps get the same value: a successful apply means the files now
                    // match the manifest, so it also counts as an integrity check.
                    var updateTime = DateTime.UtcNow;
                    var gameVersion = manifest.Version ?? string.Empty;
                    await _configManager.MutateAndSaveConfigAsync(c =>
                    {
                        var game = GetGameEntry(c, context);
                        game.LastUpdate = updateTime;
                        game.LastIntegrityCheck = updateTime;
                        game.GameVersion = gameVersion;
                    });
                    return UpdateOutcome.Success;
                }

                _logger.LogError("Update completed with errors");
                // Reported as ConnectionError only when the core flagged every failure as a
                // network problem that happened before any local change; otherwise the result is
                // Failure.
                return applyResult.ConnectionFailure ? UpdateOutcome.ConnectionError : UpdateOutcome.Failure;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Critical error during update");
            // Covers the manifest fetch and plan errors; if the exception or any inner exception
            // is a network failure, the caller can try again later with ConnectionError.
            return IsConnectionFailure(ex) ? UpdateOutcome.ConnectionError : UpdateOutcome.Failure;
        }
    }

    /// <summary>
    /// Load manifest from server
    /// </summary>
    public async Task<Manifest> LoadManifestAsync(UpdateEngineContext context)
    {
        // Sets the scope for this flow; the returned value is not kept because GetRequiredScope
        // reads the same scope back a few lines below.
        EnsureInitialized(context);
        try
        {
            _logger.LogInformation("Loading manifest from server...");
            var scope = GetRequiredScope();

            // On Linux this gives "/api/v1/manifest?platform=linux"; an OS with no match asks for
            // the Windows manifest.
            var platformPath = $"{MANIFEST_ENDPOINT}?platform={GetCurrentPlatform()}";
            Manifest manifest = await scope.UpdateClient.GetJsonAsync<Manifest>(platformPath);
            _logger.LogInformation("Manifest loaded: {ComponentsCount} components, version {Version}",
                manifest.Components.Count, manifest.Version);
            return manifest;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading manifest");
            // Rethrown after logging so callers can still tell a network failure apart from other
            // errors.
            throw;
        }
    }

    /// <summary>
    /// Compare manifest with local state and create download plan
    /// </summary>
    public async Task<UpdatePlan> BuildUpdatePlanAsync(UpdateEngineContext context, Manifest manifest)
    {
        // Reads and hashes files but changes nothing on disk. It checks for duplicate slugs,
        // collects the paths that root-scope cleanup must spare, sorts each component into
        // download, reconcile or verify-only failure, and finally lists unclaimed sibling folders
        // under managed parents for backup.
        var scope = EnsureInitialized(context, requireGamePath: true);
        try
        {
            _logger.LogInformation("Building update plan...");
            var updatePlan = new UpdatePlan();
            var gameDirectory = scope.GameDirectory;

            // Slugs are compared without case, so "Core" and "core" count as duplicates and the
            // whole plan fails with an exception.
            var manifestSlugs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var component in manifest.Components)
            {
                if (!manifestSlugs.Add(component.Slug))
                {
                    throw new InvalidOperationException($"Manifest contains duplicate component slug '{component.Slug}'");
                }
            }

            // Phase 1: every non-root subdirectory component is a "protected path".
            // Root-scope components merged into the game root must not sweep those
            // sibling directories away, so we feed this list into the root-scope reconcile passes below.
            foreach (var component in manifest.Components)
            {
                // Root-scope components are skipped here; only subdirectory components become
                // protected paths.
                if (IsRootScope(component.Folder))
                {
                    continue;
                }

                // Backslashes become slashes and outer slashes are trimmed, so a folder of
                // "\Mods\Maps\" is stored as "Mods/Maps"; a folder made only of slashes ends up
                // empty and is not added.
                var protectedComponentPath = component.Folder.Replace('\\', '/').Trim('/');
                if (!string.IsNullOrEmpty(protectedComponentPath))
                {
                    updatePlan.ProtectedRootPaths.Add(protectedComponentPath);
                }
            }

            // Phase 2: collect every file listed by root-scope components, plus each of its ancestor
            // directories, so the root-scope reconcile passes leave them alone.
            foreach (var component in manifest.Components)
            {
                if (!IsRootScope(component.Folder))
                {
                    continue;
                }

                foreach (var file in component.Files)
                {
                    // Paths are kept with forward slashes so they match the relative paths that
                    // the orphan passes build later.
                    var relativePath = NormalizeComponentRelativePath(component.Folder, file.Path).Replace(Path.DirectorySeparatorChar, '/');
                    if (string.IsNullOrEmpty(relativePath))
                    {
                        continue;
                    }

                    // For example, "bin/x64/game.dll" is added here as a file, and the loop below
                    // then adds "bin/x64" and "bin" as protected directories.
                    updatePlan.RootScopeProtectedFiles.Add(relativePath);

                    // Walk up every ancestor directory of the manifest file and protect each one.
                    var pathSegments = relativePath;

                    while (true)
                    {
                        var lastSep = pathSegments.LastIndexOf('/');
                        // Stops once no separator is left past position zero, so a top-level name
                        // like "bin" is never added as a directory of itself.
                        if (lastSep <= 0)
                        {
                            break;
                        }

                        pathSegments = pathSegments[..lastSep];
                        updatePlan.RootScopeProtectedDirectories.Add(pathSegments);
                    }
                }
            }

            // Maps each parent folder to the child folder names that components claim in it;
            // components "Mods/Maps" and "Mods/Skins" give "Mods" -> {Maps, Skins}.
            var claimedByParent = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            // Parents that hold at least one managed component; the orphan sweep below only looks
            // under these, so a parent whose children are all unmanaged is left alone.
            var managedParents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var component in manifest.Components)
            {
                // For a subdirectory component this throws when the folder resolves outside the
                // game directory, and the outer catch rethrows, so the whole plan fails.
                var componentPath = ResolveComponentPath(gameDirectory, component.Folder);
                var isRootScope = IsRootScope(component.Folder);

                // Top-level folders such as "Mods" and the root scope yield (null, null), so they
                // claim nothing and never take part in the sibling sweep.
                var (parentRel, childName) = SplitParentAndChild(component.Folder);
                if (parentRel != null && childName != null)
                {
                    if (!claimedByParent.TryGetValue(parentRel, out var claims))
                    {
                        claims = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        claimedByParent[parentRel] = claims;
                    }
                    claims.Add(childName);
                    if (component.Managed)
                    {
                        managedParents.Add(parentRel);
                    }
                }

                // Downloadable component: queue a download when it is missing or fails verification,
                // or a reconcile when only orphan files are found.
                if (component.Archive is not null)
                {
                    // A missing folder is queued for download without hashing. Root-scope
                    // components never take this branch because the game directory itself is known
                    // to exist.
                    if (!isRootScope && !Directory.Exists(componentPath))
                    {
                        _logger.LogDebug("Component {ComponentName} not found, will be downloaded", component.Name);
                        updatePlan.ComponentsToDownload.Add(component);
                    }
                    // Empty manifest folder: no entries to verify, so skip integrity.
                    else if (component.Files.Count == 0)
                    {
                        _logger.LogDebug("Component {ComponentName} has no manifest files, queuing download", component.Name);
                        // With no file list there is nothing to compare the disk against, so the
                        // archive is downloaded again.
                        updatePlan.ComponentsToDownload.Add(component);
                    }
                    else
                    {
                        // Only files marked Critical are hashed here; every listed file is still
                        // checked for existence, and orphans are looked for only in managed
                        // components.
                        var integrityResult = await CheckComponentIntegrityAsync(
                            componentPath,
                            component,
                            verifyAllFiles: false,
                            detectOrphans: component.Managed,
                            protectedPaths: updatePlan.ProtectedRootPaths,
                            rootScopeProtectedFiles: updatePlan.RootScopeProtectedFiles,
                            rootScopeProtectedDirectories: updatePlan.RootScopeProtectedDirectories);

                        if (!integrityResult.ManifestVerified)
                        {
                            _logger.LogDebug("Component {ComponentName} fails verification, will be re-downloaded", component.Name);
                            // A failed check wins over orphans: a managed re-install replaces the
                            // folder or cleans the game root afterwards, so a separate reconcile
                            // is not needed.
                            updatePlan.ComponentsToDownload.Add(component);
                        }
                        else if (integrityResult.HasOrphans && component.Managed)
                        {
                            _logger.LogDebug("Component {ComponentName} has orphan files, will be reconciled", component.Name);
                            updatePlan.ComponentsToReconcile.Add(component);
                        }
                        else
                        {
                            _logger.LogDebug("Component {ComponentName} is up to date", component.Name);
                        }
                    }

                    // Downloadable components end here; the code below handles components without
                    // an archive.
                    continue;
                }

                // Verify-only components (no archive): we can detect tampering but cannot
                // recover from it. A missing directory or a failed integrity check is recorded
                // as a verify-only failure.
                if (!Directory.Exists(componentPath))
                {
                    _logger.LogWarning(
                        "Verify-only component {ComponentName} scope is missing; manual repair required",
                        component.Name);
                    // The component name goes into VerifyOnlyFailures, which makes UpdateAsync
                    // refuse to apply the plan and EvaluateGameFilesIntegrityAsync report it as
                    // invalid.
                    updatePlan.VerifyOnlyFailures.Add(component.Name);
                    continue;
                }

                // Every listed file is hashed because there is no archive to fall back on; orphans
                // are not looked for, since nothing could be reconciled from them.
                var verifyOnlyResult = await CheckComponentIntegrityAsync(
                    componentPath,
                    component,
                    verifyAllFiles: true,
                    detectOrphans: false,
                    protectedPaths: updatePlan.ProtectedRootPaths,
                    rootScopeProtectedFiles: updatePlan.RootScopeProtectedFiles,
                    rootScopeProtectedDirectories: updatePlan.RootScopeProtectedDirectories);

                if (!verifyOnlyResult.ManifestVerified)
                {
                    _logger.LogWarning(
                        "Verify-only component {ComponentName} has integrity failures; manual repair required",
                        component.Name);
                    updatePlan.VerifyOnlyFailures.Add(component.Name);
                }
            }

            // Orphan sweep: any directory under game/<P> not claimed by a manifest component,
            // not in the fixed skip-list, and under a parent P that hosts a managed component is
            // moved to backup. Scoped to managed parents to avoid pruning content from unmanaged owners.
            foreach (var (parentRel, claims) in claimedByParent)
            {
                // Parents with no managed child are skipped, so folders owned by unmanaged
                // components are never swept.
                if (!managedParents.Contains(parentRel))
                {
                    continue;
                }

                // For example, with parent "Mods", claims {Maps} and a "Mods" folder that also
                // holds "OldStuff", "Mods/OldStuff" is queued for backup.
                var parentFullPath = Path.Combine(gameDirectory, parentRel.Replace('/', Path.DirectorySeparatorChar));
                if (!Directory.Exists(parentFullPath))
                {
                    continue;
                }

                // Only direct subfolders of the parent are considered; loose files in it and
                // deeper levels are not swept here.
                foreach (var dirPath in Directory.GetDirectories(parentFullPath))
                {
                    var dirName = Path.GetFileName(dirPath);
                    if (string.IsNullOrEmpty(dirName) || claims.Contains(dirName))
                    {
                        continue;
                    }

                    var relAfterParent = string.IsNullOrEmpty(parentRel) ? dirName : $"{parentRel}/{dirName}";
                    // rootScope: true applies both rules: a name such as "old.bak" is skipped by
                    // its extension, and a path whose first segment is a skipped folder is spared.
                    if (ShouldSkipDuringReconcile(relAfterParent, rootScope: true))
                    {
                        continue;
                    }
                    updatePlan.FoldersToBackup.Add(relAfterParent);
                }
            }

            if (updatePlan.VerifyOnlyFailuresCount > 0)
            {
                _logger.LogWarning(
                    "Update plan has {FailureCount} verify-only integrity failures: {Components}",
                    updatePlan.VerifyOnlyFailuresCount,
                    string.Join(", ", updatePlan.VerifyOnlyFailures));
            }

            if (updatePlan.HasChanges)
            {
                _logger.LogInformation(
                    "Update plan: download {DownloadCount} components ({DownloadSize} bytes), reconcile {ReconcileCount} components, backup {BackupCount} folders",
                    updatePlan.ComponentsToDownloadCount,
                    updatePlan.TotalDownloadSize,
                    updatePlan.ComponentsToReconcileCount,
                    updatePlan.FoldersToBackupCount);
            }
            else if (updatePlan.VerifyOnlyFailuresCount == 0)
            {
                // Only log the all-clear banner when no verify-only failures were recorded;
                // otherwise the failure message logged above is the last word.
                _logger.LogInformation("All components match manifest, no update required");
            }

            return updatePlan;
        }
        catch (Exception ex)
        {
            // Rethrown so UpdateAsync and EvaluateGameFilesIntegrityAsync can classify the
            // failure.
            _logger.LogError(ex, "Error analyzing mods");
            throw;
        }
    }

    /// <summary>
    /// Read-only check of game files against the loaded manifest.
    /// </summary>
    public async Task<GameFilesIntegrityResult> EvaluateGameFilesIntegrityAsync(
        UpdateEngineContext context,
        bool updateConfig = true)
    {
        // Never throws to the caller: every failure is written into the result, and the only disk
        // write is the optional config update.
        var result = new GameFilesIntegrityResult();

        try
        {
            EnsureInitialized(context, requireGamePath: true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Game files: failed to initialize update engine");
            // Errors at this stage come from a null context or a missing game path; no network
            // request has been made, so they are reported as Verification errors.
            result.ErrorMessage = ex.Message;
            result.VerificationSucceeded = false;
            result.ErrorKind = GameFilesErrorKind.Verification;
            return result;
        }

        try
        {
            var scope = GetRequiredScope();
            // Unlike UpdateAsync, the lock is taken before the manifest is fetched, so the whole
            // check, network time included, runs under it.
            using var pathLock = await EnterPathLockAsync(scope.GameDirectory);
            var manifest = await LoadManifestAsync(context);
            var updatePlan = await BuildUpdatePlanAsync(context, manifest);

            result.Manifest = manifest;
            result.ManifestVersion = manifest.Version;
            result.UpdatePlan = updatePlan;
            result.RequiresUpdate = updatePlan.HasChanges;
            result.VerificationSucceeded = true;
            // VerificationSucceeded only means the check ran to the end; IsValid also needs no
            // planned changes and no verify-only failures.
            result.IsValid = !result.RequiresUpdate && updatePlan.VerifyOnlyFailuresCount == 0;

            if (updatePlan.VerifyOnlyFailuresCount > 0)
            {
                result.ErrorMessage = "Verify-only components failed integrity check: " +
                    string.Join(", ", updatePlan.VerifyOnlyFailures);
                result.ErrorKind = GameFilesErrorKind.Verification;
            }

            // With updateConfig false the call is read-only and the stored config is left
            // untouched.
            if (updateConfig)
            {
                var integrityCheckTime = DateTime.UtcNow;
                var gameVersion = manifest.Version ?? string.Empty;
                var isValidInstall = result.IsValid;
                await _configManager.MutateAndSaveConfigAsync(c =>
                {
                    var game = GetGameEntry(c, context);
                    game.LastIntegrityCheck = integrityCheckTime;
                    // LastIntegrityCheck is stamped every time the check completes, while
                    // GameVersion is recorded only when the install fully matches the manifest.
                    if (isValidInstall)
                    {
                        game.GameVersion = gameVersion;
                    }
                });
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking game files integrity");
            result.ErrorMessage = ex.Message;
            result.VerificationSucceeded = false;
            result.IsValid = false;
            // A network failure found anywhere in the exception chain becomes Connection; anything
            // else, including plan errors, becomes Verification.
            result.ErrorKind = IsConnectionFailure(ex)
                ? GameFilesErrorKind.Connection
                : GameFilesErrorKind.Verification;
            return result;
        }
    }

    /// <summary>
    /// Apply previously built update plan (reuses same logic as in UpdateAsync)
    /// </summary>
    public async Task<bool> ApplyUpdatePlanAsync(UpdateEngineContext context, UpdatePlan updatePlan, Action<UpdateProgress>? progressCallback = null)
    {
        // Applies the plan exactly as given; the plan's file lists are not rebuilt here, so a plan
        // built long ago may not match what is now on disk.
        var scope = EnsureInitialized(context, requireGamePath: true);
        using var pathLock = await EnterPathLockAsync(scope.GameDirectory);
        var result = await ApplyUpdatePlanCoreAsync(context, updatePlan, progressCallback);
        // The core's connection flag is dropped; this method only reports success or failure.
        return result.Success;
    }

    /// <summary>
    /// ConnectionFailure is set only when every failure was a network problem and no local file had
    /// been changed, which lets UpdateAsync report ConnectionError.
    /// </summary>
    private readonly record struct ApplyUpdatePlanResult(bool Success, bool ConnectionFailure)
    {
        public static ApplyUpdatePlanResult Failed(bool connectionFailure = false) =>
            new(false, connectionFailure);

        public static ApplyUpdatePlanResult Succeeded { get; } = new(true, false);
    }

    /// <summary>
    /// PermanentFailure marks a result that retrying cannot change, such as a non-retryable HTTP
    /// response, so the retry pass is skipped for it.
    /// </summary>
    private readonly record struct ComponentInstallResult(
        bool Success,
        bool ConnectionFailure,
        bool PermanentFailure)
    {
        public static ComponentInstallResult Failed(bool connectionFailure = false, bool permanentFailure = false) =>
            new(false, connectionFailure, permanentFailure);

        public static ComponentInstallResult Succeeded { get; } = new(true, false, false);
    }

    /// <summary>
    /// Core implementation shared by UpdateAsync and ApplyUpdatePlanAsync.
    /// </summary>
    private async Task<ApplyUpdatePlanResult> ApplyUpdatePlanCoreAsync(UpdateEngineContext context, UpdatePlan updatePlan, Action<UpdateProgress>? progressCallback)
    {
        // Applies the plan in a fixed order: disk space check, crash recovery, folder backups,
        // reconciles, parallel downloads, then a sequential retry pass. localChangesApplied goes
        // to 1 just before the first disk change, and from then on a network failure is reported
        // as a plain failure, because the install is no longer untouched.
        var scope = EnsureInitialized(context, requireGamePath: true);
        // Slug -> partially downloaded temp file kept for the retry pass to resume; any entries
        // still listed are deleted in the outer catch.
        var failedTempFiles = new ConcurrentDictionary<string, string>();
        var localChangesApplied = 0;
        // Exchange is used because download tasks run concurrently; the value only ever moves from
        // 0 to 1.
        void MarkLocalChangesApplied() => Interlocked.Exchange(ref localChangesApplied, 1);

        try
        {
            _logger.LogInformation("Applying update plan...");
            var progress = new UpdateProgress
            {
                TotalComponents = updatePlan.ComponentsToDownloadCount,
                TotalBytes = updatePlan.TotalDownloadSize
            };
            // Runs before the verify-only check. Not enough space throws, and the outer catch
            // turns that into a failed result; the check itself asks for 20% more than
            // TotalDownloadSize.
            if (!await CheckDiskSpaceAsync(context, updatePlan.TotalDownloadSize))
            {
                throw new InvalidOperationException(
                    $"Not enough disk space to download {updatePlan.TotalDownloadSize} bytes");
            }

            if (updatePlan.VerifyOnlyFailuresCount > 0)
            {
                _logger.LogError(
                    "Update plan contains unrecoverable verify-only failures: {Components}",
                    string.Join(", ", updatePlan.VerifyOnlyFailures));
                return ApplyUpdatePlanResult.Failed();
            }

            var gameDirectory = scope.GameDirectory;
            var completedBytes = 0L;
            var installingBytes = 0L;
            var downloadStartTime = DateTime.UtcNow;
            // Runs before any new install creates staging or swap folders, so every _extract_ and
            // _swap_ entry found here belongs to an earlier, interrupted run.
            SweepStaleExtractDirs(gameDirectory);
            RecoverPendingSwaps(gameDirectory);

            // Created per apply call and disposed when the method ends; the retry pass does not
            // use it.
            using var semaphore = new SemaphoreSlim(MaxParallelModDownloads);
            // Slug -> bytes downloaded so far for each download in flight; its Count is used as
            // the client's SpeedLimitDivisor.
            var activeDownloadBytes = new ConcurrentDictionary<string, long>();
            // Guards the shared progress object and every membership change of activeDownloadBytes
            // that a late progress event could race with.
            var progressLock = new object();

            // Stale folders are moved out before any download, so the sweep happens even if every
            // download later fails.
            if (updatePlan.FoldersToBackupCount > 0)
            {
                progressCallback?.Invoke(progress);
                MarkLocalChangesApplied();
                await BackupStaleFoldersAsync(updatePlan.FoldersToBackup, gameDirectory);
            }

            // Reconciles run one after another on this thread; each moves unlisted files of a
            // managed component to backup without downloading anything.
            if (updatePlan.ComponentsToReconcileCount > 0)
            {
                MarkLocalChangesApplied();
                var reconciled = 0;
                var reconcileFailed = 0;
                var reconcileFailedNames = new List<string>();
                foreach (var component in updatePlan.ComponentsToReconcile)
                {
                    try
                    {
                        ReconcileComponent(component, gameDirectory, updatePlan.ProtectedRootPaths, updatePlan.RootScopeProtectedFiles, updatePlan.RootScopeProtectedDirectories);
                        reconciled++;
                    }
                    catch (Exception ex)
                    {
                        reconcileFailed++;
                        reconcileFailedNames.Add(component.Name);
                        _logger.LogError(ex, "Reconcile failed for component {ComponentName}", component.Name);
                    }
                }

                _logger.LogInformation(
                    "Reconciled {Count}/{Total} components without redownload",
                    reconciled,
                    updatePlan.ComponentsToReconcileCount);

                // A reconcile-only component that could not be cleaned up fails the whole update.
                if (reconcileFailed > 0)
                {
                    _logger.LogError(
                        "Update failed: {Failed} reconcile-only components could not be cleaned up: {Components}",
                        reconcileFailed,
                        string.Join(", ", reconcileFailedNames));
                    // The download phase is skipped entirely when a reconcile failed.
                    return ApplyUpdatePlanResult.Failed();
                }
            }

            var processedComponents = 0;
            var failedComponents = new ConcurrentBag<Component>();
            var permanentFailedComponents = new ConcurrentBag<string>();

            // Select creates every task at once and ToList starts them; each task waits on the
            // semaphore, so at most three get past WaitAsync at any time.
            var tasks = updatePlan.ComponentsToDownload.Select(async component =>
            {
                await semaphore.WaitAsync();
                // Single-element arrays shared by the lambdas below. httpDownloadDone stops late
                // progress events, and bytesMovedToInstalling records whether this archive's size
                // was added to installingBytes, so the failure paths subtract it exactly once.
                var httpDownloadDone = new[] { false };
                var bytesMovedToInstalling = new[] { false };
                var tempFile = string.Empty;
                // Archive is non-null because only components with an archive are queued for
                // download during plan building.
                var archiveSize = component.Archive!.Size;
                try
                {
                    // GetTempFileName creates an empty file on disk, which the download writes
                    // into and a retry may later resume from.
                    tempFile = Path.GetTempFileName();
                    // Registered before the divisor is computed, so the count includes this
                    // download; with three downloads active the divisor is 3.
                    activeDownloadBytes[component.Slug] = 0L;
                    scope.UpdateClient.SpeedLimitDivisor = Math.Max(1, activeDownloadBytes.Count);

                    lock (progressLock)
                    {
                        // Publish the new component name and notify the caller in the same critical section.
                        progress.CurrentComponent = component.Name;
                        progressCallback?.Invoke(progress);
                    }

                    // Called for each progress report of this component; several components report
                    // concurrently, so shared totals are read with Interlocked.
                    Action<DownloadProgress> modProgress = p =>
                    {
                        // Progress events that arrive after completion are dropped, so they cannot
                        // re-add a slug that has already moved to installing. The check and the write
                        // hold the lock that the removal takes, so a removal cannot fall between them.
                        lock (progressLock)
                        {
                            if (Volatile.Read(ref httpDownloadDone[0]))
                                return;

                            activeDownloadBytes[component.Slug] = p.BytesDownloaded;
                        }

                        // Example: 50 MB completed, 20 MB installing and two downloads at 5 MB and
                        // 10 MB give 85 MB; after 10 s that is 8.5 MB/s, and with 100 MB in total
                        // the 15 MB left gives an ETA of about 1.8 s.
                        var completed = Interlocked.Read(ref completedBytes);
                        var installing = Interlocked.Read(ref installingBytes);
                        long downloading = 0;
                        foreach (var kvp in activeDownloadBytes)
                            downloading += kvp.Value;

                        var totalDownloaded = completed + installing + downloading;
                        var elapsed = (DateTime.UtcNow - downloadStartTime).TotalSeconds;
                        var speed = elapsed > 0 ? totalDownloaded / elapsed : 0;
                        var remaining = progress.TotalBytes - totalDownloaded;

                        lock (progressLock)
                        {
                            progress.CurrentComponentProgress = p.PercentComplete;
                            progress.DownloadedBytes = totalDownloaded;
                            // CalculateOverallProgress clamps the percentage to 0..100 and returns
                            // 100 when the plan has no bytes.
                            progress.OverallProgress = CalculateOverallProgress(totalDownloaded, progress.TotalBytes);
                            progress.BytesPerSecond = speed;
                            progress.EstimatedTimeRemaining = (speed > 0 && remaining > 0)
                                ? TimeSpan.FromSeconds(remaining / speed)
                                : null;
                            progressCallback?.Invoke(progress);
                        }
                    };

                    // Called by DownloadAndInstallComponentAsync right after the HTTP transfer and
                    // before the hash check. It moves this archive's manifest size from
                    // "downloading" to "installing" under the same lock that modProgress takes
                    // before writing, so a late event cannot put the slug back.
                    Action onHttpDownloadComplete = () =>
                    {
                        Volatile.Write(ref httpDownloadDone[0], true);
                        lock (progressLock)
                        {
                            activeDownloadBytes.TryRemove(component.Slug, out _);
                            Interlocked.Add(ref installingBytes, archiveSize);
                            Volatile.Write(ref bytesMovedToInstalling[0], true);
                        }
                        // Recomputed once this download leaves the active set, so the downloads
                        // still running get a larger share of the speed limit.
                        scope.UpdateClient.SpeedLimitDivisor = Math.Max(1, activeDownloadBytes.Count);
                    };

                    // Every temp file here is one of our own, so DownloadAndInstallComponentAsync
                    // never creates a second one for this call.
                    var success = await DownloadAndInstallComponentAsync(
                        component,
                        gameDirectory,
                        progressCallback: modProgress,
                        tempFilePath: tempFile,
                        onHttpDownloadComplete: onHttpDownloadComplete,
                        protectedPaths: updatePlan.ProtectedRootPaths,
                        rootScopeProtectedFiles: updatePlan.RootScopeProtectedFiles,
                        rootScopeProtectedDirectories: updatePlan.RootScopeProtectedDirectories,
                        onLocalChangesStarted: MarkLocalChangesApplied);
                    if (success.Success)
                    {
                        var processed = Interlocked.Increment(ref processedComponents);
                        lock (progressLock)
                        {
                            // The archive's manifest size moves from installing to completed; the
                            // bytes actually read from the network are not used here.
                            Interlocked.Add(ref installingBytes, -archiveSize);
                            Interlocked.Add(ref completedBytes, component.Archive.Size);
                            progress.ProcessedComponents = processed;
                            var currentDownloadTotal = 0L;
                            foreach (var kvp in activeDownloadBytes)
                                currentDownloadTotal += kvp.Value;
                            progress.DownloadedBytes = Interlocked.Read(ref completedBytes)
                                + Interlocked.Read(ref installingBytes)
                                + currentDownloadTotal;
                            progress.OverallProgress = CalculateOverallProgress(progress.DownloadedBytes, progress.TotalBytes);
                            var elapsed = DateTime.UtcNow - downloadStartTime;
                            var elapsedSeconds = elapsed.TotalSeconds;
                            var speed = elapsedSeconds > 0 ? progress.DownloadedBytes / elapsedSeconds : 0;
                            var remaining = progress.TotalBytes - progress.DownloadedBytes;
                            progress.BytesPerSecond = speed;
                            progress.EstimatedTimeRemaining = (speed > 0 && remaining > 0)
                                ? TimeSpan.FromSeconds(remaining / speed)
                                : null;
                            progressCallback?.Invoke(progress);
                        }
                        _logger.LogDebug("Component {ComponentName} installed successfully ({Processed}/{Total})",
                            component.Name, processed, progress.TotalComponents);
                    }
                    else
                    {
                        // Failure cleanup: stop progress events, drop the slug, and take back the
                        // installing bytes only if the completion callback had already added them,
                        // for example after a hash mismatch.
                        Volatile.Write(ref httpDownloadDone[0], true);
                        lock (progressLock) { activeDownloadBytes.TryRemove(component.Slug, out _); }
                        if (Volatile.Read(ref bytesMovedToInstalling[0]))
                        {
                            Interlocked.Add(ref installingBytes, -archiveSize);
                        }
                        scope.UpdateClient.SpeedLimitDivisor = Math.Max(1, activeDownloadBytes.Count);
                        // A permanent failure is not retried; its temp file is removed here if it
                        // still exists.
                        if (success.PermanentFailure)
                        {
                            permanentFailedComponents.Add(component.Name);
                            if (File.Exists(tempFile))
                            {
                                try
                                {
                                    File.Delete(tempFile);
                                }
                                catch
                                {
                                    // Best effort only.
                                }
                            }

                            _logger.LogError(
                                "Component {ComponentName} failed permanently, will not retry",
                                component.Name);
                        }
                        else
                        {
                            // Queued for the sequential retry pass after all first-pass tasks
                            // finish.
                            failedComponents.Add(component);
                            if (File.Exists(tempFile))
                            {
                                // A non-empty partial download is kept so the retry can resume it;
                                // an empty temp file is never kept as a retry handle.
                                if (new FileInfo(tempFile).Length > 0)
                                {
                                    // Ownership of the file passes to failedTempFiles; the retry
                                    // pass or the outer catch deletes it.
                                    failedTempFiles[component.Slug] = tempFile;
                                }
                                else
                                {
                                    try { File.Delete(tempFile); } catch { }
                                }
                            }

                            _logger.LogWarning("Component {ComponentName} failed to install, will retry", component.Name);
                        }
                    }
                }
                catch (Exception ex) when (IsFileAccessError(ex))
                {
                    // Reached when DownloadAndInstallComponentAsync rethrows a file access error;
                    // retrying would hit the same locked or denied path, so it is counted as a
                    // permanent failure.
                    Volatile.Write(ref httpDownloadDone[0], true);
                    lock (progressLock) { activeDownloadBytes.TryRemove(component.Slug, out _); }
                    if (Volatile.Read(ref bytesMovedToInstalling[0]))
                    {
                        Interlocked.Add(ref installingBytes, -archiveSize);
                    }
                    scope.UpdateClient.SpeedLimitDivisor = Math.Max(1, activeDownloadBytes.Count);
                    _logger.LogError(ex, "File access error for component {ComponentName}, not retriable", component.Name);
                    permanentFailedComponents.Add(component.Name);

                    // Delete the temp file unless it is already recorded for a retry.
                    if (!failedTempFiles.ContainsKey(component.Slug) && File.Exists(tempFile))
                    {
                        try { File.Delete(tempFile); } catch { }
                    }
                }
                catch (Exception ex)
                {
                    // Any other unexpected exception puts the component on the retry list, and its
                    // temp file is dropped unless it is already recorded for resume.
                    Volatile.Write(ref httpDownloadDone[0], true);
                    lock (progressLock) { activeDownloadBytes.TryRemove(component.Slug, out _); }
                    if (Volatile.Read(ref bytesMovedToInstalling[0]))
                    {
                        Interlocked.Add(ref installingBytes, -archiveSize);
                    }
                    scope.UpdateClient.SpeedLimitDivisor = Math.Max(1, activeDownloadBytes.Count);
                    _logger.LogError(ex, "Error installing component {ComponentName}", component.Name);
                    failedComponents.Add(component);

                    if (!failedTempFiles.ContainsKey(component.Slug) && File.Exists(tempFile))
                    {
                        try { File.Delete(tempFile); } catch { }
                    }
                }
                finally
                {
                    // Released on every path so a failing component cannot keep the remaining
                    // downloads waiting.
                    semaphore.Release();
                }
            }).ToList();

            // The tasks catch their own exceptions, so WhenAll normally completes without throwing
            // even when components fail.
            await Task.WhenAll(tasks);
            // Reset to 1 because the retry pass downloads one component at a time.
            scope.UpdateClient.SpeedLimitDivisor = 1;

            // Retries run one component after another, each with its own backoff, after all
            // first-pass downloads have finished.
            if (!failedComponents.IsEmpty)
            {
                _logger.LogWarning("Retrying {Count} failed components...", failedComponents.Count);

                var permanentlyFailed = new List<string>();
                int permanentlyFailedConnection = 0;
                int permanentlyFailedLocal = 0;
                foreach (var component in failedComponents)
                {
                    // Removed from the dictionary before the retry, so the outer catch will not
                    // delete a file the retry now owns; RetryComponentDownloadAsync deletes it
                    // when done.
                    failedTempFiles.TryRemove(component.Slug, out var existingTempFile);

                    var retryResult = await RetryComponentDownloadAsync(
                        component,
                        gameDirectory,
                        existingTempFile: existingTempFile,
                        protectedPaths: updatePlan.ProtectedRootPaths,
                        rootScopeProtectedFiles: updatePlan.RootScopeProtectedFiles,
                        rootScopeProtectedDirectories: updatePlan.RootScopeProtectedDirectories,
                        onLocalChangesStarted: MarkLocalChangesApplied);

                    if (retryResult.Success)
                    {
                        var processed = Interlocked.Increment(ref processedComponents);
                        // Progress in the retry pass only counts completed archives; no per-byte
                        // updates are shown for retried components.
                        Interlocked.Add(ref completedBytes, component.Archive!.Size);
                        lock (progressLock)
                        {
                            progress.ProcessedComponents = processed;
                            progress.DownloadedBytes = Interlocked.Read(ref completedBytes);
                            progress.OverallProgress = CalculateOverallProgress(progress.DownloadedBytes, progress.TotalBytes);
                            progressCallback?.Invoke(progress);
                        }

                        _logger.LogInformation("Component {ComponentName} installed successfully after retry", component.Name);
                    }
                    else
                    {
                        if (retryResult.ConnectionFailure)
                        {
                            permanentlyFailedConnection++;
                        }
                        else
                        {
                            permanentlyFailedLocal++;
                        }
                        permanentlyFailed.Add(component.Name);
                        _logger.LogError("Permanently failed to install component {ComponentName}", component.Name);
                    }
                }

                // First-pass permanent failures are added to the report here, so one result lists
                // both kinds; they count as local failures, which rules out ConnectionError.
                foreach (var permanentName in permanentFailedComponents)
                {
                    permanentlyFailed.Add(permanentName);
                    permanentlyFailedLocal++;
                }

                if (permanentlyFailed.Count > 0)
                {
                    _logger.LogError(
                        "Failed to install {Count} components: {Components}",
                        permanentlyFailed.Count,
                        string.Join(", ", permanentlyFailed));
                    // ConnectionError needs every failure to be network-related and no local
                    // change. Two components that only failed on the network, with no backups,
                    // reconciles or installs started, give true; one install finishing before the
                    // others failed sets localChangesApplied and gives plain failure.
                    return ApplyUpdatePlanResult.Failed(
                        connectionFailure: permanentlyFailedConnection > 0 &&
                            permanentlyFailedLocal == 0 &&
                            Volatile.Read(ref localChangesApplied) == 0);
                }
            }

            // Handles permanent first-pass failures when nothing was retryable; when retries ran,
            // these were already reported inside the block above.
            if (!permanentFailedComponents.IsEmpty && failedComponents.IsEmpty)
            {
                var permanentNames = permanentFailedComponents.ToList();
                _logger.LogError(
                    "Failed to install {Count} components (not retriable): {Components}",
                    permanentNames.Count,
                    string.Join(", ", permanentNames));
                return ApplyUpdatePlanResult.Failed();
            }

            // Set only on full success, together with a zero ETA, so the caller sees the bar
            // finish.
            progress.OverallProgress = 100;
            progress.EstimatedTimeRemaining = TimeSpan.Zero;
            progressCallback?.Invoke(progress);

            _logger.LogInformation("Update completed successfully: processed {Processed} components", processedComponents);
            return ApplyUpdatePlanResult.Succeeded;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Critical error during update");
            // Removes partial downloads that were still waiting for the retry pass, since no retry
            // will run after a critical error.
            foreach (var kvp in failedTempFiles)
            {
                try
                {
                    if (File.Exists(kvp.Value)) File.Delete(kvp.Value);
                }
                catch
                {
                }
            }
            // A critical network error counts as a connection failure only if nothing local had
            // changed yet.
            return ApplyUpdatePlanResult.Failed(
                connectionFailure: IsConnectionFailure(ex) && Volatile.Read(ref localChangesApplied) == 0);
        }
    }

    /// <summary>
    /// Retry download and installation for a single component.
    /// </summary>
    private async Task<ComponentInstallResult> RetryComponentDownloadAsync(Component component, string gameDirectory, int maxRetries = 3, string? existingTempFile = null, IReadOnlyCollection<string>? protectedPaths = null, IReadOnlyCollection<string>? rootScopeProtectedFiles = null, IReadOnlyCollection<string>? rootScopeProtectedDirectories = null, Action? onLocalChangesStarted = null)
    {
        // Reuses the first pass's partial file when one exists, so the download can resume;
        // otherwise a new empty temp file is created.
        var tempFile = existingTempFile ?? Path.GetTempFileName();
        var connectionFailure = false;
        var localFailure = false;
        try
        {
            // Attempts are numbered from 1 to maxRetries, 3 by default, and the same temp file is
            // used for all of them.
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    _logger.LogInformation("Retrying component {ComponentName}, attempt {Attempt}/{MaxRetries}",
                        component.Name, attempt, maxRetries);

                    var installResult = await DownloadAndInstallComponentAsync(
                        component,
                        gameDirectory,
                        tempFilePath: tempFile,
                        protectedPaths: protectedPaths,
                        rootScopeProtectedFiles: rootScopeProtectedFiles,
                        rootScopeProtectedDirectories: rootScopeProtectedDirectories,
                        onLocalChangesStarted: onLocalChangesStarted);
                    if (installResult.Success)
                    {
                        return ComponentInstallResult.Succeeded;
                    }

                    // A permanent result stops the loop at once, because further attempts would
                    // get the same response.
                    if (installResult.PermanentFailure)
                    {
                        _logger.LogError(
                            "Component {ComponentName} retry attempt {Attempt} failed permanently",
                            component.Name,
                            attempt);
                        return ComponentInstallResult.Failed(
                            connectionFailure: false,
                            permanentFailure: true);
                    }

                    // The flags add up across attempts, so a single local failure in any attempt
                    // keeps the final result from being a connection failure.
                    if (installResult.ConnectionFailure)
                    {
                        connectionFailure = true;
                    }
                    else
                    {
                        localFailure = true;
                    }

                    _logger.LogWarning(
                        "Component {ComponentName} retry attempt {Attempt} failed",
                        component.Name,
                        attempt);
                }
                catch (Exception ex) when (IsFileAccessError(ex))
                {
                    // Permanent file access error (locked file, denied, disk I/O error).
                    // Retrying would hit the same file again, so bail out immediately.
                    _logger.LogError(ex, "File access error retrying component {ComponentName}, aborting retries", component.Name);
                    return ComponentInstallResult.Failed(connectionFailure: false, permanentFailure: false);
                }
                catch (UpdateClientPermanentException ex)
                {
                    // Non-retryable HTTP response (typically 404): fail fast instead of walking the full backoff schedule.
                    _logger.LogError(ex, "Permanent download error retrying component {ComponentName}, aborting retries", component.Name);
                    return ComponentInstallResult.Failed(connectionFailure: false, permanentFailure: true);
                }
                catch (Exception ex)
                {
                    if (IsConnectionFailure(ex))
                    {
                        connectionFailure = true;
                    }
                    else
                    {
                        localFailure = true;
                    }

                    _logger.LogWarning(ex, "Error retrying component {ComponentName}, attempt {Attempt}", component.Name, attempt);

                    if (attempt == maxRetries)
                    {
                        _logger.LogError("Failed to install component {ComponentName} after {MaxRetries} attempts",
                            component.Name, maxRetries);
                    }
                }

                if (attempt < maxRetries)
                {
                    // Backoff of 2^attempt seconds capped at 30 s plus 0–499 ms of jitter: attempt
                    // 1 waits about 2 s and attempt 2 about 4 s, and no wait follows the last
                    // attempt.
                    await Task.Delay(Math.Min(30000, 1000 * (1 << attempt)) + Random.Shared.Next(0, 500));
                }
            }

            // Reported as a connection failure only when at least one attempt failed on the
            // network and none failed locally.
            return ComponentInstallResult.Failed(connectionFailure: connectionFailure && !localFailure, permanentFailure: false);
        }
        finally
        {
            // The temp file is deleted whatever the outcome, success included, because the archive
            // has already been extracted by then.
            if (File.Exists(tempFile))
                try { File.Delete(tempFile); } catch { }
        }
    }

    /// <summary>
    /// True for paths that reconcile must leave alone: files with a skipped extension and, for
    /// root-scope components, anything under a skipped top-level folder.
    /// </summary>
    private static bool ShouldSkipDuringReconcile(string relativePath, bool rootScope)
    {
        // An empty path is never skipped.
        if (string.IsNullOrEmpty(relativePath))
        {
            return false;
        }

        // Path.GetExtension works on directory names too, so a folder such as "Mods/old.bak" is
        // skipped by its ".bak" suffix, just as a file would be.
        var ext = Path.GetExtension(relativePath);
        if (!string.IsNullOrEmpty(ext) && ReconcileSkippedExtensions.Contains(ext))
        {
            return true;
        }

        if (!rootScope)
        {
            return false;
        }

        var segments = relativePath.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
        // Only the first segment is checked: in root scope "megaladder/cfg.ini" is skipped, while
        // in a subdirectory scope the same path is checked only by its extension.
        return segments.Length > 0 && RootScopeSkippedFolders.Contains(segments[0]);
    }

    private static bool IsUncPath(string path)
    {
        // Only Windows paths can be UNC here; elsewhere a leading "//" is treated as an ordinary
        // path.
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        return path.StartsWith("\\\\") || path.StartsWith("//");
    }

    /// <summary>
    /// File extensions commonly written into component folders at runtime as logs, crash dumps,
    /// or temp buffers. These files are never removed during reconcile.
    /// </summary>
    private static readonly HashSet<string> ReconcileSkippedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".log", ".dmp", ".crash", ".tmp", ".bak"
    };

    /// <summary>
    /// Top-level folders under the game root that must never be swept as orphans.
    /// </summary>
    private static readonly HashSet<string> RootScopeSkippedFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "megaladder", ".launcher_backup"
    };

    /// <summary>
    /// Matches the file system's usual case rules: case-insensitive on Windows, exact elsewhere.
    /// </summary>
    private static readonly StringComparison PathBoundaryComparison =
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>
    /// Check that the drive holding the game directory has at least requiredBytes plus 20% headroom available.
    ///
    /// Failure paths return true (fail-open): if free space cannot be determined, the update
    /// proceeds and a real disk-full error surfaces from the download/install layer instead.
    /// </summary>
    public async Task<bool> CheckDiskSpaceAsync(UpdateEngineContext context, long requiredBytes)
    {
        // Called outside the try block, so a missing game path throws to the caller rather than
        // being treated as enough space.
        var scope = EnsureInitialized(context, requireGamePath: true);
        try
        {
            // DriveInfo is synchronous; yield once so the caller continues asynchronously.
            await Task.Yield();

            // Unreachable through EnsureInitialized with requireGamePath, but kept consistent with
            // the fail-open rule.
            if (string.IsNullOrWhiteSpace(scope.GameDirectory))
            {
                return true;
            }

            // UNC paths (\\server\share\...) have no root drive letter to query. Fail-open.
            if (IsUncPath(scope.GameDirectory))
            {
                _logger.LogWarning(
                    "Skipping disk space check for network path {GameDirectory}",
                    scope.GameDirectory);
                return true;
            }

            // Gives the drive or volume root, such as "C:\" on Windows or "/" elsewhere, which
            // DriveInfo then queries.
            var root = Path.GetPathRoot(scope.GameDirectory);
            if (string.IsNullOrWhiteSpace(root))
            {
                _logger.LogWarning(
                    "Could not determine root drive for {GameDirectory}. Skipping disk space check",
                    scope.GameDirectory);
                return true;
            }

            var drive = new DriveInfo(root);
            var available = drive.AvailableFreeSpace;
            // Adds 20% headroom: needing 1,000 MB asks for 1,200 MB free, and a plan of zero bytes
            // always passes.
            var requiredWithBuffer = (long)(requiredBytes * 1.2);
            var hasEnoughSpace = available >= requiredWithBuffer;

            _logger.LogInformation(
                "Disk space check: available {AvailableGB} GB, required {RequiredGB} GB (with buffer), sufficient: {HasEnoughSpace}",
                Math.Round(available / 1024.0 / 1024.0 / 1024.0, 2),
                Math.Round(requiredWithBuffer / 1024.0 / 1024.0 / 1024.0, 2),
                hasEnoughSpace);

            return hasEnoughSpace;
        }
        catch (Exception ex)
        {
            // Never block the update flow on an infra failure; let the download layer handle it.
            _logger.LogWarning(ex, "Failed to check disk space, skipping check");
            return true;
        }
    }

    /// <summary>
    /// Pick a parallelism ceiling for per-file hashing based on whether
    /// the target path is on a local drive or on a network share.
    /// </summary>
    private int GetMaxConcurrencyForPath(string basePath)
    {
        // Example: on a 16-core machine a local path gets 8 concurrent hashes and a network share
        // gets 2; a single-core machine gets 1 either way.
        if (IsUncPath(basePath))
        {
            // Network shares turn every hash read into network traffic.
            return Math.Min(Environment.ProcessorCount, 2);
        }

        return Math.Min(Environment.ProcessorCount, 8);
    }

    /// <summary>
    /// Check component files on disk against the manifest using hash verification,
    /// optionally detecting orphan files and directories.
    /// </summary>
    private async Task<IntegrityResult> CheckComponentIntegrityAsync(string componentPath, Component component, bool verifyAllFiles = false, bool detectOrphans = true, IReadOnlyCollection<string>? protectedPaths = null, IReadOnlyCollection<string>? rootScopeProtectedFiles = null, IReadOnlyCollection<string>? rootScopeProtectedDirectories = null)
    {
        // Returns two flags for a component: whether the listed files exist and pass hashing, and
        // whether unlisted files or folders exist. Every listed file is checked for existence,
        // only the selected files are hashed, and orphans are looked for only in managed
        // components when detectOrphans is set. Any exception makes the component count as
        // unverified.
        try
        {
            if (!Directory.Exists(componentPath))
            {
                _logger.LogDebug("Component scope {ComponentPath} missing for {ComponentName}", componentPath, component.Name);
                // A missing folder counts as unverified, which queues a downloadable component for
                // download.
                return new IntegrityResult(ManifestVerified: false, HasOrphans: false);
            }

            // Hash every file when verifyAllFiles is set; otherwise only critical files.
            var filesToVerify = verifyAllFiles
                ? component.Files
                : component.Files.Where(f => f.Critical).ToList();

            // The full list is used for existence checks and the allowed sets even when only
            // critical files are hashed.
            var componentFiles = component.Files;
            var allowedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Seeded with the empty string so the component root itself never counts as an extra
            // directory.
            var allowedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { string.Empty };
            foreach (var file in component.Files)
            {
                var relativePath = NormalizeComponentRelativePath(component.Folder, file.Path);
                if (string.IsNullOrEmpty(relativePath))
                {
                    continue;
                }

                var normalizedRelative = relativePath.Replace(Path.DirectorySeparatorChar, '/');
                allowedFiles.Add(normalizedRelative);
                // Walks up from the file's folder: "data/maps/a.pak" adds "data/maps" and then
                // "data".
                for (var current = Path.GetDirectoryName(relativePath); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
                {
                    allowedDirectories.Add(current.Replace(Path.DirectorySeparatorChar, '/'));
                }
            }

            bool manifestVerified = true;
            // Every listed file must exist, critical or not; a missing one skips hashing entirely.
            foreach (var file in componentFiles)
            {
                var relativePath = NormalizeComponentRelativePath(component.Folder, file.Path);
                if (string.IsNullOrEmpty(relativePath))
                {
                    continue;
                }

                // Throws when a manifest path leaves the component folder; the outer catch turns
                // that into an unverified result.
                var filePath = ValidatePathWithinBase(componentPath, relativePath);
                if (!File.Exists(filePath))
                {
                    _logger.LogDebug("File {FilePath} missing in component {ComponentName}",
                        file.Path, component.Name);
                    manifestVerified = false;
                    continue;
                }
            }

            // Parallel per-file hashing, bounded by a path-adaptive semaphore.
            if (manifestVerified && filesToVerify.Count > 0)
            {
                // A new semaphore sized by GetMaxConcurrencyForPath is created for each call and
                // disposed in the finally below.
                var maxConcurrency = GetMaxConcurrencyForPath(componentPath);
                var semaphore = new SemaphoreSlim(maxConcurrency);

                try
                {
                    var hashTasks = filesToVerify.Select(async file =>
                    {
                        await semaphore.WaitAsync();
                        try
                        {
                            var relativePath = NormalizeComponentRelativePath(component.Folder, file.Path);
                            if (string.IsNullOrEmpty(relativePath))
                            {
                                _logger.LogDebug("Skipped file without relative path in component {ComponentName}",
                                    component.Name);
                                return false;
                            }

                            var filePath = ValidatePathWithinBase(componentPath, relativePath);
                            if (!await VerifyFileHashAsync(filePath, file.Hash, file.Size))
                            {
                                _logger.LogDebug("File hash mismatch for {FilePath} in component {ComponentName}",
                                    file.Path, component.Name);
                                return false;
                            }
                            return true;
                        }
                        finally
                        {
                            semaphore.Release();
                        }
                    });

                    var results = await Task.WhenAll(hashTasks);
                    // A single mismatch marks the whole component unverified.
                    if (!results.All(r => r))
                    {
                        manifestVerified = false;
                    }
                }
                finally
                {
                    semaphore.Dispose();
                }
            }

            var isRootScope = IsRootScope(component.Folder);
            var hasOrphans = false;
            // Stops at the first orphan found, since one is enough to queue a reconcile.
            if (detectOrphans && component.Managed)
            {
                // Enumerated lazily, so the break below also stops the directory walk instead of
                // listing the whole tree first.
                foreach (var fullFilePath in EnumerateNonSkippedFiles(componentPath, isRootScope, protectedPaths))
                {
                    var relativeFile = Path.GetRelativePath(componentPath, fullFilePath).Replace('\\', '/');
                    if (ShouldSkipDuringReconcile(relativeFile, isRootScope))
                    {
                        continue;
                    }

                    if (IsProtectedSiblingPath(relativeFile, protectedPaths))
                    {
                        continue;
                    }

                    // Root-scope orphan detection skips files listed by root-scope components.
                    if (isRootScope && rootScopeProtectedFiles?.Contains(relativeFile) == true)
                    {
                        continue;
                    }

                    // Files listed in the manifest are not orphans; this is checked after the skip
                    // and protection rules.
                    if (allowedFiles.Contains(relativeFile))
                    {
                        continue;
                    }

                    _logger.LogDebug("Extra file detected {RelativePath} in component {ComponentName}", relativeFile, component.Name);
                    hasOrphans = true;
                    break;
                }

                if (!hasOrphans)
                {
                    // Directories are scanned only when no orphan file was found.
                    foreach (var fullDirectoryPath in EnumerateNonSkippedDirectories(componentPath, isRootScope, protectedPaths))
                    {
                        var relativeDirectory = Path.GetRelativePath(componentPath, fullDirectoryPath).Replace('\\', '/');
                        if (string.IsNullOrEmpty(relativeDirectory))
                        {
                            continue;
                        }

                        if (ShouldSkipDuringReconcile(relativeDirectory, isRootScope))
                        {
                            continue;
                        }

                        // A parent of a sibling component's folder, such as Mods above Mods/Maps,
                        // is not extra either; reconcile spares it the same way.
                        if (IsProtectedSiblingDirectoryOrAncestor(relativeDirectory, protectedPaths))
                        {
                            continue;
                        }

                        if (isRootScope && rootScopeProtectedDirectories?.Contains(relativeDirectory) == true)
                        {
                            continue;
                        }

                        if (allowedDirectories.Contains(relativeDirectory))
                        {
                            continue;
                        }

                        _logger.LogDebug(
                            "Extra directory detected {RelativeDirectory} in component {ComponentName}",
                            relativeDirectory,
                            component.Name);
                        hasOrphans = true;
                        break;
                    }
                }
            }

            return new IntegrityResult(ManifestVerified: manifestVerified, HasOrphans: hasOrphans);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking component integrity for {ComponentName}", component.Name);
            // For a downloadable component this queues a fresh download; for a verify-only
            // component it is recorded as a failure.
            return new IntegrityResult(ManifestVerified: false, HasOrphans: false);
        }
    }

    /// <summary>
    /// Normalize component path from archive to relative path with platform directory separators.
    /// </summary>
    private static string NormalizeComponentRelativePath(string folderName, string relativePath)
    {
        // A blank path maps to the empty string, which every caller skips.
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return string.Empty;
        }

        var normalized = relativePath
            .Replace('\\', '/')
            .TrimStart('/');

        var folder = (folderName ?? string.Empty).Replace('\\', '/').Trim('/');
        // Strips a leading folder prefix: folder "Mods/Maps" with path "Mods\Maps\a\b.pak" gives
        // "a/b.pak" before separators are converted. "Mods/MapsExtra/x" is left unchanged because
        // the prefix must end in a slash, and a "." folder strips nothing.
        if (!string.IsNullOrEmpty(folder) &&
            folder != "." &&
            normalized.StartsWith($"{folder}/", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[(folder.Length + 1)..];
        }

        // Returned with the platform separator; callers that compare against slash-separated sets
        // convert it back.
        return normalized
            .Replace('/', Path.DirectorySeparatorChar);
    }

    /// <summary>True iff the component's folder is the game root ("." or null/empty). Root-scope components merge archives into the root.</summary>
    private static bool IsRootScope(string? folder)
    {
        // Whitespace around the dot is ignored, so " . " is root scope as well.
        return string.IsNullOrWhiteSpace(folder) || folder.Trim() == ".";
    }

    /// <summary>
    /// Resolve a manifest folder into its absolute on-disk path under gameDirectory.
    /// Root-scope ("." or empty) returns the game directory itself; subdirectory scope goes through ValidatePathWithinBase to enforce traversal safety.
    /// </summary>
    private static string ResolveComponentPath(string gameDirectory, string folder)
    {
        // The root scope maps straight to the game directory, because the traversal check would
        // reject the base directory itself.
        if (IsRootScope(folder))
        {
            return gameDirectory;
        }

        return ValidatePathWithinBase(gameDirectory, folder);
    }

    /// <summary>True iff the given game-root-relative path equals or nests inside any protected path entry.</summary>
    private static bool IsProtectedSiblingPath(string relPath, IReadOnlyCollection<string>? protectedPaths)
    {
        // Example with protected "Mods/Maps": "Mods/Maps" and "Mods/Maps/x.pak" match, while
        // "Mods/MapsOld" and "Mods" do not.
        if (protectedPaths == null)
        {
            return false;
        }

        foreach (var protectedEntry in protectedPaths)
        {
            if (string.IsNullOrEmpty(protectedEntry))
            {
                continue;
            }

            if (string.Equals(relPath, protectedEntry, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (relPath.StartsWith(protectedEntry + "/", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True iff the relative path is the protected directory itself, a descendant of it, or an ancestor of a
    /// protected directory (so descending into it would reach protected content).
    /// </summary>
    private static bool IsProtectedSiblingDirectoryOrAncestor(string relPath, IReadOnlyCollection<string>? protectedPaths)
    {
        // Adds the ancestor case to IsProtectedSiblingPath: with protected "Mods/Maps", "Mods"
        // also matches, so no pass moves or deletes a folder that still holds another component.
        if (protectedPaths == null)
        {
            return false;
        }

        foreach (var protectedEntry in protectedPaths)
        {
            if (string.IsNullOrEmpty(protectedEntry))
            {
                continue;
            }

            // equal or strict descendant
            if (string.Equals(relPath, protectedEntry, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (relPath.StartsWith(protectedEntry + "/", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // strict ancestor (protected dir is nested under our candidate dir)
            if (protectedEntry.StartsWith(relPath + "/", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Walks rootPath enumerating files lazily, skipping folders named in RootScopeSkippedFolders (for root scope)
    /// and protected paths. Used by both the integrity probe and the reconcile pass so the set of skipped paths is consistent.
    /// </summary>
    private static IEnumerable<string> EnumerateNonSkippedFiles(string rootPath, bool rootScope, IReadOnlyCollection<string>? protectedPaths = null)
    {
        // The skip set only applies to root scope; a subdirectory component scans every folder
        // except protected ones.
        return EnumerateFilesImpl(rootPath, string.Empty, rootScope ? RootScopeSkippedFolders : null, protectedPaths);
    }

    private static IEnumerable<string> EnumerateFilesImpl(string currentPath, string currentRel, HashSet<string>? skipSet, IReadOnlyCollection<string>? protectedPaths)
    {
        // Yields the files of the current folder before going into its subfolders, and produces
        // results only as the caller asks for them.
        foreach (var filePath in Directory.EnumerateFiles(currentPath, "*", SearchOption.TopDirectoryOnly))
        {
            yield return filePath;
        }

        foreach (var dirPath in Directory.EnumerateDirectories(currentPath, "*", SearchOption.TopDirectoryOnly))
        {
            var dirName = Path.GetFileName(dirPath);
            if (string.IsNullOrEmpty(dirName))
            {
                continue;
            }

            // Checked by folder name at every depth, so a "megaladder" folder nested deep in the
            // tree is skipped too, unlike ShouldSkipDuringReconcile, which looks only at the first
            // segment.
            if (skipSet != null && skipSet.Contains(dirName))
            {
                continue;
            }

            var nextRel = string.IsNullOrEmpty(currentRel) ? dirName : currentRel + "/" + dirName;
            // nextRel is relative to the root passed to EnumerateNonSkippedFiles and is compared
            // against the protected entries as it stands.
            if (IsProtectedSiblingPath(nextRel, protectedPaths))
            {
                continue;
            }

            foreach (var inner in EnumerateFilesImpl(dirPath, nextRel, skipSet, protectedPaths))
            {
                yield return inner;
            }
        }
    }

    /// <summary>
    /// Directory-only counterpart to <see cref="EnumerateNonSkippedFiles"/>: yields non-skipped, non-protected subdirectories at every depth (depth-first).
    /// </summary>
    private static IEnumerable<string> EnumerateNonSkippedDirectories(string rootPath, bool rootScope, IReadOnlyCollection<string>? protectedPaths = null)
    {
        // Same skip and protection rules as the file walk, so orphan checks and cleanups see the
        // same folders.
        return EnumerateDirectoriesImpl(rootPath, string.Empty, rootScope ? RootScopeSkippedFolders : null, protectedPaths);
    }

    private static IEnumerable<string> EnumerateDirectoriesImpl(string currentPath, string currentRel, HashSet<string>? skipSet, IReadOnlyCollection<string>? protectedPaths)
    {
        foreach (var dirPath in Directory.EnumerateDirectories(currentPath, "*", SearchOption.TopDirectoryOnly))
        {
            var dirName = Path.GetFileName(dirPath);
            if (string.IsNullOrEmpty(dirName))
            {
                continue;
            }

            if (skipSet != null && skipSet.Contains(dirName))
            {
                continue;
            }

            var rel = string.IsNullOrEmpty(currentRel) ? dirName : currentRel + "/" + dirName;
            if (IsProtectedSiblingPath(rel, protectedPaths))
            {
                continue;
            }

            // A parent is yielded before its children; callers that delete folders sort by depth
            // first, so children go before parents.
            yield return dirPath;
            foreach (var inner in EnumerateDirectoriesImpl(dirPath, rel, skipSet, protectedPaths))
            {
                yield return inner;
            }
        }
    }

    /// <summary>Split "a/b/c/leaf" into ("a/b/c", "leaf"). For top-level names like "Mods" returns (null, null).</summary>
    private static (string? Parent, string? Child) SplitParentAndChild(string? folder)
    {
        // Example: "Mods/Maps/HD" gives ("Mods/Maps", "HD"), while "Mods", "." and blank all give
        // (null, null).
        if (string.IsNullOrWhiteSpace(folder) || folder == ".")
        {
            return (null, null);
        }

        var normalized = folder.Replace('\\', '/').Trim('/');
        var lastSep = normalized.LastIndexOf('/');
        if (lastSep < 0)
        {
            return (null, null);
        }

        return (normalized[..lastSep], normalized[(lastSep + 1)..]);
    }

    private async Task BackupStaleFoldersAsync(List<string> foldersToBackup, string gameDirectory)
    {
        // Nothing is created for an empty list, so no empty timestamp folder is left behind.
        if (foldersToBackup.Count == 0)
        {
            return;
        }

        try
        {
            // UTC time down to milliseconds, so backups from separate runs land in separate
            // folders.
            var backupFolderName = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff");
            var backupRoot = Path.Combine(gameDirectory, ".launcher_backup", backupFolderName);
            // Pre-create so the per-folder Directory.Move targets have a parent.
            Directory.CreateDirectory(backupRoot);

            foreach (var folder in foldersToBackup)
            {
                // folder is a '/'-normalized path under gameDirectory. Mirror its structure under the
                // backup root before moving so multi-level paths land at the same relative location
                // instead of colliding with another folder's same-leaf snapshot.
                var sourcePath = Path.Combine(gameDirectory, folder.Replace('/', Path.DirectorySeparatorChar));
                // A folder that disappeared since the plan was built is skipped instead of failing
                // the backup.
                if (Directory.Exists(sourcePath))
                {
                    var targetPath = Path.Combine(backupRoot, folder.Replace('/', Path.DirectorySeparatorChar));
                    var targetParent = Path.GetDirectoryName(targetPath);
                    if (!string.IsNullOrEmpty(targetParent))
                    {
                        Directory.CreateDirectory(targetParent);
                    }
                    // Run on the thread pool; the move throws if the target already exists, which
                    // sends the exception to the catch below.
                    await Task.Run(() => Directory.Move(sourcePath, targetPath));
                    _logger.LogDebug("Folder {Folder} moved to backup: {BackupPath}", folder, targetPath);
                }
            }

            _logger.LogInformation(
                "Moved {Count} stale folders to backup at {BackupRoot}",
                foldersToBackup.Count,
                backupRoot);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error backing up stale folders");
            // Rethrown, so ApplyUpdatePlanCoreAsync ends with a failed result before any download
            // starts.
            throw;
        }
    }

    /// <summary>
    /// Downloads one archive, checks its hash, then installs it by root merge or subdirectory
    /// install. Results are sorted into stalled or resumable (temp kept, retryable), permanent (no
    /// retry), file access (rethrown) and other failures. The finally block deletes the temp file
    /// unless a branch chose to keep it for resuming.
    /// </summary>
    private async Task<ComponentInstallResult> DownloadAndInstallComponentAsync(Component component, string gameDirectory, Action<DownloadProgress>? progressCallback = null, string? tempFilePath = null, Action? onHttpDownloadComplete = null, IReadOnlyCollection<string>? protectedPaths = null, IReadOnlyCollection<string>? rootScopeProtectedFiles = null, IReadOnlyCollection<string>? rootScopeProtectedDirectories = null, Action? onLocalChangesStarted = null)
    {
        // Needs a scope set earlier in this flow by one of the public entry points.
        var scope = GetRequiredScope();
        var tempFile = tempFilePath ?? Path.GetTempFileName();
        // Whether to delete the temp file when this method returns. Recoverable download failures keep
        // the temp file so the retry loop can resume the download instead of starting from zero.
        bool deleteTempOnExit = true;

        var archive = component.Archive!;

        try
        {
            // Progress<T> posts each report through the captured synchronization context or the
            // thread pool, so reports can arrive after DownloadFileAsync returns; the
            // httpDownloadDone flag in the caller exists for that case.
            var modProgress = new Progress<DownloadProgress>(p => progressCallback?.Invoke(p));

            var downloadUrl = archive.Url;
            // A relative archive URL starting with "/" is joined to the context's server URL; an
            // absolute URL is used as given.
            if (downloadUrl.StartsWith("/"))
                downloadUrl = scope.Context.UpdateServerUrl + downloadUrl;

            await scope.UpdateClient.DownloadFileAsync(
                downloadUrl,
                tempFile,
                modProgress,
                archive.Size,
                true);

            // Called only after the transfer returns normally, so the caller moves the bytes to
            // "installing" only for archives that finished downloading.
            onHttpDownloadComplete?.Invoke();

            if (!await VerifyFileHashAsync(tempFile, archive.Hash, archive.Size))
            {
                // A complete download whose content does not match the manifest is not kept for retry.
                throw new InvalidOperationException($"Component archive {component.Name} failed integrity check");
            }

            // Called just before the first change to game files, so a hash mismatch or a failed
            // download never counts as a local change.
            onLocalChangesStarted?.Invoke();

            if (IsRootScope(component.Folder))
            {
                await InstallRootScopeAsync(component, gameDirectory, tempFile, protectedPaths, rootScopeProtectedFiles, rootScopeProtectedDirectories);
                _logger.LogDebug("Component {ComponentName} merged into game root", component.Name);
            }
            else
            {
                var componentPath = ResolveComponentPath(gameDirectory, component.Folder);
                await InstallSubdirectoryComponentAsync(component, componentPath, gameDirectory, tempFile);
                _logger.LogDebug("Component {ComponentName} installed at {ComponentPath}", component.Name, componentPath);
            }

            // The temp file is deleted by the finally block after a successful install.
            return ComponentInstallResult.Succeeded;
        }
        catch (DownloadStalledException ex)
        {
            // The download hung; classify as a connection failure and keep the temp file so the retry can resume.
            deleteTempOnExit = false;
            // The stalled file stays on disk and the caller records it, so the next attempt
            // continues from the bytes already saved.
            _logger.LogWarning(ex, "Download stalled for component {ComponentName}, eligible for retry (temp file preserved for resume)", component.Name);
            return ComponentInstallResult.Failed(connectionFailure: true, permanentFailure: false);
        }
        catch (UpdateClientPermanentException ex)
        {
            // Non-retryable response (e.g. 404): fail fast.
            _logger.LogError(ex, "Permanent download error installing component {ComponentName}", component.Name);
            // The temp file is deleted by the finally block, since no retry will reuse it.
            return ComponentInstallResult.Failed(connectionFailure: false, permanentFailure: true);
        }
        catch (Exception ex) when (IsFileAccessError(ex))
        {
            _logger.LogError(ex, "File access error installing component {ComponentName}", component.Name);
            RaiseFileAccessError(FileAccessErrorType.ModFiles, component.Name);
            // Rethrown so the first-pass caller counts it as permanent, or so the retry loop
            // stops; the UI hears about it through the event first.
            throw;
        }
        catch (Exception ex)
        {
            // Decides between resuming and starting over: only transport-level errors with a
            // non-empty partial file keep the temp file.
            if (ShouldPreserveTempFileForRetry(ex, tempFile))
            {
                deleteTempOnExit = false;
                _logger.LogWarning(ex, "Recoverable download error installing component {ComponentName}, temp file preserved for retry/resume", component.Name);
            }
            else
            {
                _logger.LogError(ex, "Error installing component {ComponentName}", component.Name);
            }
            // Network-related errors anywhere in the chain make the result a connection failure,
            // which the retry pass records.
            return ComponentInstallResult.Failed(connectionFailure: IsConnectionFailure(ex), permanentFailure: false);
        }
        finally
        {
            if (deleteTempOnExit && File.Exists(tempFile))
            {
                // Deletion errors are ignored so cleanup never hides the real result.
                try { File.Delete(tempFile); } catch { }
            }
        }
    }

    /// <summary>
    /// Install a single non-root-scope (subdirectory) component archive.
    /// Managed components replace the whole folder; unmanaged components merge their archive
    /// contents into <paramref name="componentPath"/>.
    /// </summary>
    private async Task InstallSubdirectoryComponentAsync(Component component, string componentPath, string gameDirectory, string tempFile)
    {
        // Managed components replace the whole folder; unmanaged ones only add or overwrite files
        // and leave other content in place.
        if (component.Managed)
        {
            await InstallManagedSubdirectoryComponentAsync(component, componentPath, gameDirectory, tempFile);
            return;
        }

        await MergeSubdirectoryComponentAsync(component, componentPath, gameDirectory, tempFile);
    }

    /// <summary>
    /// Managed-component install: stage the archive into a sibling temp dir, then swap it into
    /// place. New installs stage into <c>.launcher_backup/_extract_{guid}</c>; replacements move the
    /// existing component aside to <c>.launcher_backup/_swap_{guid}</c> before moving staging into place.
    /// A failure before the final move restores the previous component to its original path.
    /// </summary>
    private async Task InstallManagedSubdirectoryComponentAsync(Component component, string componentPath, string gameDirectory, string tempFile)
    {
        // Staging and swap folders live inside the game directory so they stay on the same volume,
        // where Directory.Move is a rename; moving a folder across volumes would throw.
        var backupBase = Path.Combine(gameDirectory, ".launcher_backup");
        Directory.CreateDirectory(backupBase);
        // One GUID ties the staging folder, swap folder and marker file together, so recovery can
        // pair them by name.
        var swapToken = Guid.NewGuid().ToString("N");
        var stagingDir = Path.Combine(backupBase, $"_extract_{swapToken}");
        string? backupDir = null;
        string? swapMarker = null;
        var swappedIn = false;
        var preserveBackupForRecovery = false;
        try
        {
            Directory.CreateDirectory(stagingDir);
            // ExtractToDirectory without overwrite throws if an entry would overwrite a file or
            // land outside the staging folder, which aborts the install before the live folder is
            // touched.
            await Task.Run(() => ZipFile.ExtractToDirectory(tempFile, stagingDir));

            try
            {
                // A flatten failure only logs; the staging folder is then installed as extracted.
                FlattenSingleComponentFolder(component, stagingDir);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to flatten component directory structure for {ComponentName}", component.Name);
            }

            if (Directory.Exists(componentPath))
            {
                backupDir = Path.Combine(backupBase, $"_swap_{swapToken}");
                swapMarker = Path.Combine(backupBase, $"_swap_{swapToken}.json");
                // The marker is written before the old folder moves, so a crash after the move
                // still leaves a record that RecoverPendingSwaps can use to put the folder back.
                WriteSwapMarker(swapMarker, componentPath);
                Directory.Move(componentPath, backupDir);
            }

            var parent = Path.GetDirectoryName(componentPath);
            if (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent))
            {
                Directory.CreateDirectory(parent);
            }

            // The swap is complete once this move succeeds; before it the old tree sits in the
            // swap folder and the component path is empty.
            Directory.Move(stagingDir, componentPath);
            swappedIn = true;
        }
        catch
        {
            // Restores only when the old tree was moved aside and nothing has taken its place, so
            // a partial new tree is never overwritten.
            if (!swappedIn && backupDir != null && Directory.Exists(backupDir) && !Directory.Exists(componentPath))
            {
                // Best-effort: put the previous tree back so the game stays runnable.
                try
                {
                    Directory.Move(backupDir, componentPath);
                    backupDir = null;
                }
                catch (Exception restoreEx)
                {
                    _logger.LogError(restoreEx, "Failed to restore previous component {ComponentName} from {BackupDir}; preserving swap dir + marker for next-launch recovery", component.Name, backupDir);
                    // Keeps the swap folder and marker so RecoverPendingSwaps can retry the
                    // restore at the next apply.
                    preserveBackupForRecovery = true;
                }
            }

            throw;
        }
        finally
        {
            // The staging folder is removed on every path; after a successful swap it no longer
            // exists because it became the component folder.
            if (Directory.Exists(stagingDir))
            {
                try { Directory.Delete(stagingDir, recursive: true); } catch { }
            }

            // On success or after a restore the old tree and marker are deleted; they are kept
            // only when the restore failed.
            if (!preserveBackupForRecovery)
            {
                if (backupDir != null && Directory.Exists(backupDir))
                {
                    try { Directory.Delete(backupDir, recursive: true); } catch { }
                }

                if (swapMarker != null && File.Exists(swapMarker))
                {
                    try { File.Delete(swapMarker); } catch { }
                }
            }
        }
    }

    /// <summary>Write (atomically) the small payload recovery uses to translate an old backup dir back to componentPath.</summary>
    private static void WriteSwapMarker(string markerPath, string originalComponentPath)
    {
        // Writing to ".tmp" and then moving means the marker is either complete or missing;
        // RecoverPendingSwaps deletes stray ".tmp" files. File.Move without overwrite needs the
        // target gone, hence the delete before it.
        var payload = JsonConvert.SerializeObject(new SwapMarkerPayload { OriginalPath = originalComponentPath });
        var tmp = markerPath + ".tmp";
        File.WriteAllText(tmp, payload);
        if (File.Exists(markerPath))
        {
            File.Delete(markerPath);
        }

        File.Move(tmp, markerPath);
    }

    /// <summary>
    /// Archives that wrap a single matching top-level directory under the declared component folder are flattened.
    /// This prevents nested component paths when a mod is archived as "ModName/..." but the manifest already
    /// declares the full destination folder path.
    /// </summary>
    private void FlattenSingleComponentFolder(Component component, string componentPath)
    {
        // Flattens only when the staging folder holds exactly one folder and no loose files.
        var directories = Directory.GetDirectories(componentPath, "*", SearchOption.TopDirectoryOnly);
        var files = Directory.GetFiles(componentPath, "*", SearchOption.TopDirectoryOnly);
        if (directories.Length != 1 || files.Length != 0)
        {
            return;
        }

        var extractedFolder = directories[0];
        var wrapperFolderName = Path.GetFileName(extractedFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // Example: a component folder "Mods/Maps" with an archive whose only top entry is "maps/"
        // matches without regard to case, and the contents are lifted one level up.
        var declaredFolderName = Path.GetFileName(component.Folder.TrimEnd('/', '\\'));
        if (string.IsNullOrEmpty(wrapperFolderName) ||
            !string.Equals(wrapperFolderName, declaredFolderName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The wrapper is moved aside first, so an entry inside it that has the wrapper's own name
        // does not land on the wrapper folder itself.
        var movedAside = Path.Combine(componentPath, $"_flatten_{Guid.NewGuid():N}");
        // Renamed to a unique name first, so an inner entry called "Maps" can move up to the top
        // level without landing on the wrapper folder itself.
        Directory.Move(extractedFolder, movedAside);
        extractedFolder = movedAside;

        // Snapshot taken with ToList because entries are moved out while the loop runs.
        foreach (var entryPath in Directory.EnumerateFileSystemEntries(extractedFolder).ToList())
        {
            var target = Path.Combine(componentPath, Path.GetFileName(entryPath));
            if (Directory.Exists(entryPath))
            {
                // An existing entry of the same name at the top level is replaced by the lifted
                // one.
                if (Directory.Exists(target))
                {
                    Directory.Delete(target, recursive: true);
                }

                Directory.Move(entryPath, target);
            }
            else
            {
                if (File.Exists(target))
                {
                    File.Delete(target);
                }

                File.Move(entryPath, target);
            }
        }

        Directory.Delete(extractedFolder, recursive: true);
    }

    /// <summary>
    /// Unmanaged-component install: extracts the archive into a scratch dir, snapshots any
    /// colliding files to .launcher_backup, then moves files into the already-resolved
    /// <paramref name="componentPath"/>. Pre-existing files at target paths are moved
    /// (not deleted) so the user can roll back out of a bad install by hand.
    /// </summary>
    private async Task MergeSubdirectoryComponentAsync(Component component, string componentPath, string gameDirectory, string tempFile)
    {
        // Backups use a per-call timestamp folder and extraction uses a unique _extract_ folder,
        // both under .launcher_backup, so MoveToBackup keeps each file's path relative to the game
        // directory.
        var backupRoot = Path.Combine(
            gameDirectory,
            ".launcher_backup",
            DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff"));
        var extractDir = Path.Combine(
            gameDirectory,
            ".launcher_backup",
            $"_extract_{Guid.NewGuid():N}");
        Directory.CreateDirectory(extractDir);
        // The component folder is created up front, so merges into a missing folder still work.
        Directory.CreateDirectory(componentPath);

        var journal = new List<(string Target, string? BackupSource)>();
        var backupCreated = false;
        try
        {
            await Task.Run(() => ZipFile.ExtractToDirectory(tempFile, extractDir));

            // Strips a single wrapper folder named like the component, so "Maps/..." in the
            // archive does not become "Maps/Maps/...".
            var componentRoot = GetComponentArchiveRoot(component, extractDir);
            try
            {
                // ToList snapshots the file list because the files are moved out while the loop
                // runs.
                foreach (var sourceFile in Directory.EnumerateFiles(componentRoot, "*", SearchOption.AllDirectories).ToList())
                {
                    var relative = Path.GetRelativePath(componentRoot, sourceFile);
                    // Each target is checked to stay inside the component folder before anything
                    // is moved.
                    var targetFile = ValidatePathWithinBase(componentPath, relative);
                    var targetParent = Path.GetDirectoryName(targetFile);
                    if (!string.IsNullOrEmpty(targetParent) && !Directory.Exists(targetParent))
                    {
                        Directory.CreateDirectory(targetParent);
                    }

                    string? backupSource = null;
                    if (File.Exists(targetFile))
                    {
                        // The old file is moved aside rather than deleted, so the user can roll
                        // back by hand.
                        backupSource = MoveToBackup(targetFile, gameDirectory, backupRoot);
                        backupCreated = true;
                    }

                    // The journal entry is added before File.Move, so if that move fails the
                    // rollback still puts the backed-up file back.
                    journal.Add((targetFile, backupSource));
                    File.Move(sourceFile, targetFile);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Merge install failed for component {ComponentName}, rolling back", component.Name);
                // Undoes every move made so far in reverse order, then rethrows so the component
                // is counted as failed.
                RollbackInstallJournal(journal);
                throw;
            }

            if (backupCreated)
            {
                _logger.LogInformation(
                    "Pre-existing files for component {ComponentName} snapshotted to {BackupRoot}",
                    component.Name, backupRoot);
            }
        }
        finally
        {
            if (Directory.Exists(extractDir))
            {
                // Removes whatever is left after extraction; on failure that includes files never
                // moved into place.
                try { Directory.Delete(extractDir, recursive: true); } catch { }
            }
        }
    }

    /// <summary>
    /// Some archives wrap their contents in a single top-level directory that shares
    /// the component's declared folder name. In that case the component payload lives one level
    /// deeper, so merge from the wrapper — not from the extract dir — to avoid nesting the component twice.
    /// </summary>
    private static string GetComponentArchiveRoot(Component component, string extractDir)
    {
        // Same single-wrapper rule as FlattenSingleComponentFolder, but returns the folder to read
        // from instead of moving anything.
        var directories = Directory.GetDirectories(extractDir, "*", SearchOption.TopDirectoryOnly);
        var files = Directory.GetFiles(extractDir, "*", SearchOption.TopDirectoryOnly);
        if (directories.Length != 1 || files.Length != 0)
        {
            return extractDir;
        }

        var wrapper = directories[0];
        var wrapperName = Path.GetFileName(wrapper.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        var declaredName = Path.GetFileName(component.Folder.TrimEnd('/', '\\'));
        if (string.IsNullOrEmpty(wrapperName) || !string.Equals(wrapperName, declaredName, StringComparison.OrdinalIgnoreCase))
        {
            return extractDir;
        }

        return wrapper;
    }

    /// <summary>
    /// Root-scope install: extract the archive into a scratch dir, then move files into the
    /// game root with backup-before-overwrite semantics. A per-run timestamp folder
    /// keeps successive updates out of each other's backup paths. The move journal lets us
    /// put every already-moved file back if a later move fails.
    /// </summary>
    private async Task InstallRootScopeAsync(Component component, string gameDirectory, string tempFile, IReadOnlyCollection<string>? protectedPaths = null, IReadOnlyCollection<string>? rootScopeProtectedFiles = null, IReadOnlyCollection<string>? rootScopeProtectedDirectories = null)
    {
        // Compute the exact relative paths this archive expects so the cleanup below can target
        // only files not listed in the manifest.
        var allowedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Extracts the archive, moves every file into the game root with journaled backups, then
        // for managed components moves unlisted folders and files to backup and deletes empty
        // folders. allowedFiles and allowedDirectories hold the manifest's paths for this
        // component, in slash form, so the cleanup can tell listed content from leftovers.
        var allowedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { string.Empty };
        foreach (var file in component.Files)
        {
            var relativePath = NormalizeComponentRelativePath(component.Folder, file.Path).Replace(Path.DirectorySeparatorChar, '/');
            if (!string.IsNullOrEmpty(relativePath))
            {
                allowedFiles.Add(relativePath);
                AddParentDirectories(relativePath, allowedDirectories);
            }
        }

        var backupRoot = Path.Combine(
            gameDirectory,
            ".launcher_backup",
            DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff"));
        var extractDir = Path.Combine(
            gameDirectory,
            ".launcher_backup",
            $"_extract_{Guid.NewGuid():N}");
        Directory.CreateDirectory(extractDir);

        var journal = new List<(string Target, string? BackupSource)>();
        var backupCreated = false;
        try
        {
            // Extracted into a scratch folder under .launcher_backup first, so a corrupt archive
            // fails before the game root is touched.
            await Task.Run(() => ZipFile.ExtractToDirectory(tempFile, extractDir));

            // Walk the now-extracted files and move each one into place, backing up whatever it overwrites.
            try
            {
                foreach (var sourceFile in Directory.EnumerateFiles(extractDir, "*", SearchOption.AllDirectories).ToList())
                {
                    // Paths come from files found under the scratch folder, so they never start
                    // with "..", and they are mapped onto the game root by the same relative path.
                    var relative = Path.GetRelativePath(extractDir, sourceFile).Replace('\\', '/');
                    var targetFile = Path.Combine(gameDirectory, relative.Replace('/', Path.DirectorySeparatorChar));
                    var targetParent = Path.GetDirectoryName(targetFile);
                    if (!string.IsNullOrEmpty(targetParent) && !Directory.Exists(targetParent))
                    {
                        Directory.CreateDirectory(targetParent);
                    }

                    string? backupSource = null;
                    if (File.Exists(targetFile))
                    {
                        backupSource = MoveToBackup(targetFile, gameDirectory, backupRoot);
                        backupCreated = true;
                    }

                    journal.Add((targetFile, backupSource));
                    File.Move(sourceFile, targetFile);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Install failed for component {ComponentName}, rolling back", component.Name);
                // Restores already-replaced files in reverse order and rethrows, so the component
                // counts as failed and can be retried.
                RollbackInstallJournal(journal);
                throw;
            }

            // Root-scope orphan cleanup: any file inside the game root that the manifest does not
            // list for this component and is not skipped or protected is left over from a prior
            // install and is moved to the same per-run backup root for manual recovery.
            if (component.Managed && allowedFiles.Count > 0)
            {
                // Runs only for managed components with at least one listed file; an empty list
                // would otherwise make every file in the game root look orphaned.
                try
                {
                    // Unlisted folders move first, as whole trees, so their files are not handled
                    // one by one in the file pass below.
                    backupCreated |= MoveRootScopeOrphanDirectories(gameDirectory, gameDirectory, allowedDirectories, protectedPaths, rootScopeProtectedDirectories, backupRoot);

                    // ToList snapshots the walk because files are moved while the loop runs.
                    foreach (var filePath in EnumerateNonSkippedFiles(gameDirectory, rootScope: true, protectedPaths).ToList())
                    {
                        var relative = Path.GetRelativePath(gameDirectory, filePath).Replace('\\', '/');
                        if (allowedFiles.Contains(relative))
                        {
                            continue;
                        }

                        if (ShouldSkipDuringReconcile(relative, rootScope: true))
                        {
                            continue;
                        }

                        if (IsProtectedSiblingPath(relative, protectedPaths))
                        {
                            continue;
                        }

                        if (rootScopeProtectedFiles?.Contains(relative) == true)
                        {
                            continue;
                        }

                        MoveToBackup(filePath, gameDirectory, backupRoot);
                        backupCreated = true;
                    }

                    // Deepest folders first: "a/b" is checked before "a", so a parent emptied by
                    // removing its child can be deleted in the same pass.
                    foreach (var dirPath in EnumerateNonSkippedDirectories(gameDirectory, rootScope: true, protectedPaths).OrderByDescending(d => d.Count(c => c == Path.DirectorySeparatorChar)))
                    {
                        var rel = Path.GetRelativePath(gameDirectory, dirPath).Replace('\\', '/');
                        if (ShouldSkipDuringReconcile(rel, rootScope: true))
                        {
                            continue;
                        }

                        if (IsProtectedSiblingPath(rel, protectedPaths))
                        {
                            continue;
                        }

                        if (rootScopeProtectedDirectories?.Contains(rel) == true)
                        {
                            continue;
                        }

                        try
                        {
                            // Only empty folders are removed, without recursion, so nothing that
                            // still holds files is lost.
                            if (!Directory.EnumerateFileSystemEntries(dirPath).Any())
                            {
                                Directory.Delete(dirPath, recursive: false);
                            }
                        }
                        catch
                        {
                            // Best-effort: a still-open handle may hold the dir locked;
                            // leaving it behind is preferable to failing the install.
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Installation itself has already committed; a failure here only leaves orphan files/dirs
                    // behind. Log as warning so a cleanup failure cannot mark a good install as a failure.
                    _logger.LogWarning(ex, "Orphan cleanup for component {ComponentName} failed; install committed but cleanup incomplete", component.Name);
                }
            }

            // Logged only when an existing file was actually displaced, either by the merge or by
            // the cleanup.
            if (backupCreated)
            {
                _logger.LogInformation(
                    "Pre-existing files snapshotted to {BackupRoot}",
                    backupRoot);
            }
        }
        finally
        {
            // Temp extract dir is purely scratch space.
            if (Directory.Exists(extractDir))
            {
                // The scratch folder holds nothing worth keeping after the moves, so deletion
                // errors are ignored.
                try { Directory.Delete(extractDir, recursive: true); } catch { }
            }
        }
    }

    /// <summary>Restore moved backups in reverse order, remove installed targets.</summary>
    private void RollbackInstallJournal(List<(string Target, string? BackupSource)> journal)
    {
        // Walks the journal backwards, and each step is caught on its own so one failed restore
        // does not stop the rest.
        for (var i = journal.Count - 1; i >= 0; i--)
        {
            var (target, backupSource) = journal[i];
            try
            {
                if (File.Exists(target))
                {
                    // The newly installed file is deleted first, because File.Move below will not
                    // overwrite an existing target.
                    File.Delete(target);
                }

                if (backupSource != null && File.Exists(backupSource))
                {
                    var targetParent = Path.GetDirectoryName(target);
                    if (!string.IsNullOrEmpty(targetParent) && !Directory.Exists(targetParent))
                    {
                        Directory.CreateDirectory(targetParent);
                    }

                    File.Move(backupSource, target);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Rollback step failed for {Target}", target);
            }
        }
    }

    /// <summary>
    /// Drop any leftover _extract_* directories under .launcher_backup. Installs clean these up under normal flow,
    /// but a crashed process can leave one behind.
    /// </summary>
    private void SweepStaleExtractDirs(string gameDirectory)
    {
        // Run at the start of each apply, before new extract folders exist; deletion is
        // best-effort and every failure is only logged at debug level.
        try
        {
            var backupParent = Path.Combine(gameDirectory, ".launcher_backup");
            if (!Directory.Exists(backupParent))
            {
                return;
            }

            // Only top-level "_extract_*" folders are matched; timestamp backups and swap folders
            // are left alone.
            foreach (var extractDir in Directory.EnumerateDirectories(backupParent, "_extract_*", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    Directory.Delete(extractDir, recursive: true);
                    _logger.LogDebug("Cleaned up stale extract dir {Path}", extractDir);
                }
                catch (Exception ex)
                {
                    // Directories that still have open handles are left in place.
                    _logger.LogDebug(ex, "Could not clean up stale extract dir {Path}", extractDir);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Stale extract sweep failed");
        }
    }

    /// <summary>
    /// Recover any "_swap_*" dirs a previous launcher process left behind mid-swap.
    /// Each swap dir has a companion marker file (<c>_swap_{guid}.json</c>) carrying the original component path; the swap dir is moved back
    /// to that path if the path is now missing, otherwise it is discarded along with its marker.
    /// </summary>
    private void RecoverPendingSwaps(string gameDirectory)
    {
        // Runs in three passes: markers first, which restore or discard their swap folders, then
        // swap folders with no marker, then stray marker ".tmp" files. Every failure is logged and
        // the method never throws.
        try
        {
            var backupParent = Path.Combine(gameDirectory, ".launcher_backup");
            if (!Directory.Exists(backupParent))
            {
                return;
            }

            // The trailing separator makes the prefix check below respect folder boundaries.
            var gameDirPrefix = Path.GetFullPath(gameDirectory) + Path.DirectorySeparatorChar;

            // Walk markers first (the marker is the authoritative "swap was in flight" record)
            foreach (var markerPath in Directory.EnumerateFiles(backupParent, "_swap_*.json", SearchOption.TopDirectoryOnly).ToList())
            {
                // Snapshot taken with ToList because markers may be deleted inside the loop.
                string? originalPath = null;
                var markerUnreadable = false;
                try
                {
                    // Read with Json.NET into SwapMarkerPayload; an unreadable or invalid file
                    // lands in the catch and its swap folder is kept.
                    var payload = JsonConvert.DeserializeObject<SwapMarkerPayload>(File.ReadAllText(markerPath));
                    originalPath = payload?.OriginalPath;
                }
                catch (Exception ex)
                {
                    // Corrupted marker: keep the swap dir and marker for a later attempt.
                    _logger.LogWarning(ex, "Failed to read swap marker {Marker}, preserving swap dir for next attempt", markerPath);
                    markerUnreadable = true;
                }

                // The swap folder shares the marker's name without ".json": "_swap_{guid}.json"
                // pairs with "_swap_{guid}".
                var swapName = Path.GetFileNameWithoutExtension(markerPath);
                var swapDir = Path.Combine(backupParent, swapName);
                var swapDirMoveFailed = false;

                if (!markerUnreadable)
                {
                    if (string.IsNullOrEmpty(originalPath))
                    {
                        // Without a target path, recovering the swap dir is ambiguous.
                        _logger.LogWarning(
                            "Swap marker {Marker} has empty OriginalPath, preserving swap dir for next attempt",
                            markerPath);
                    }
                    else
                    {
                        // Resolved to a full path before the boundary check, so ".." segments
                        // cannot hide where it points.
                        var fullOriginal = Path.GetFullPath(originalPath);
                        // Path-traversal defence: refuse to act on a marker that points outside the game root.
                        if (!(fullOriginal + Path.DirectorySeparatorChar).StartsWith(gameDirPrefix, PathBoundaryComparison))
                        {
                            // Example with game "/g": "/g/Mods/Maps" passes as "/g/Mods/Maps/",
                            // while "/gx/Mods" fails because the prefix is "/g/".
                            _logger.LogWarning(
                                "Swap marker {Marker} points outside game directory: {OriginalPath}; preserving swap dir + marker",
                                markerPath,
                                fullOriginal);
                        }
                        else
                        {
                            // The swap folder moves back only when the original path is empty; if
                            // the original exists, the new install completed and the swap content
                            // is stale.
                            if (Directory.Exists(swapDir) && !Directory.Exists(fullOriginal))
                            {
                                // Crash left the swap mid-flight: restore by moving swap dir back to the recorded original path.
                                try
                                {
                                    var parent = Path.GetDirectoryName(fullOriginal);
                                    if (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent))
                                    {
                                        Directory.CreateDirectory(parent);
                                    }

                                    Directory.Move(swapDir, fullOriginal);
                                    _logger.LogWarning(
                                        "Recovered crashed component swap: {SwapDir} -> {OriginalPath}",
                                        swapDir, fullOriginal);
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogError(ex, "Failed to recover crashed swap from {SwapDir} to {OriginalPath}; preserving swap dir + marker for next attempt", swapDir, fullOriginal);
                                    swapDirMoveFailed = true;
                                }
                            }

                            // Reached after a successful restore or when no restore was needed;
                            // the marker goes away so the same swap is not handled twice.
                            if (!swapDirMoveFailed)
                            {
                                // Either the swap dir is no longer needed or recovery succeeded; discard the
                                // leftover swap content + marker.
                                if (Directory.Exists(swapDir))
                                {
                                    try { Directory.Delete(swapDir, recursive: true); } catch (Exception ex) { _logger.LogDebug(ex, "Could not clean up stale swap dir {Path}", swapDir); }
                                }

                                try { File.Delete(markerPath); } catch (Exception ex) { _logger.LogDebug(ex, "Could not delete swap marker {Path}", markerPath); }
                            }
                        }
                    }
                }
            }

            // Delete any swap dir left without a marker.
            foreach (var swapDir in Directory.EnumerateDirectories(backupParent, "_swap_*", SearchOption.TopDirectoryOnly).ToList())
            {
                // A swap folder that still has a marker is left for the marker pass, which keeps
                // it when the marker was unreadable or a restore failed.
                var marker = swapDir + ".json";
                if (File.Exists(marker))
                {
                    continue;
                }

                try { Directory.Delete(swapDir, recursive: true); } catch (Exception ex) { _logger.LogDebug(ex, "Could not clean up orphan swap dir {Path}", swapDir); }
            }

            // Sweep orphan marker temp files from markers that never got promoted to the final `.json`.
            foreach (var stray in Directory.EnumerateFiles(backupParent, "_swap_*.tmp", SearchOption.TopDirectoryOnly).ToList())
            {
                // A ".tmp" file means WriteSwapMarker never completed its move, so the old folder
                // was never moved aside for it.
                try { File.Delete(stray); } catch (Exception ex) { _logger.LogDebug(ex, "Could not clean up orphan swap marker tmp {Path}", stray); }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Pending swap recovery failed");
        }
    }

    /// <summary>
    /// Example: "a/b/c.txt" adds "a/b" and then "a"; a path with a leading slash stops before the
    /// empty root segment.
    /// </summary>
    private static void AddParentDirectories(string relativePath, HashSet<string> directories)
    {
        var current = relativePath.Replace('\\', '/');
        var lastSlash = current.LastIndexOf('/');
        while (lastSlash > 0)
        {
            current = current[..lastSlash];
            directories.Add(current);
            lastSlash = current.LastIndexOf('/');
        }
    }

    /// <summary>
    /// True when the first segment of the relative directory is one of the RootScopeSkippedFolders.
    /// </summary>
    private static bool ShouldSkipRootScopeDirectory(string relativeDirectory)
    {
        // Looks only at the first segment, so "megaladder/x" is skipped here while
        // "data/megaladder" is not.
        var segments = relativeDirectory.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
        return segments.Length > 0 && RootScopeSkippedFolders.Contains(segments[0]);
    }

    /// <summary>
    /// Directory-side orphan pass shared by root-scope install and reconcile flows: moves every directory
    /// that is not allowed, skipped or protected to the backup root.
    /// </summary>
    private bool MoveRootScopeOrphanDirectories(string componentPath, string gameDirectory, HashSet<string> allowedDirectories, IReadOnlyCollection<string>? protectedPaths, IReadOnlyCollection<string>? rootScopeProtectedDirectories, string backupRoot)
    {
        // Returns true when anything was moved, so callers can log where the backup went.
        var movedAny = false;
        // ToList snapshots the walk before moving, because a moved parent takes its children with
        // it.
        foreach (var dirPath in EnumerateNonSkippedDirectories(componentPath, rootScope: true, protectedPaths).ToList())
        {
            // A folder listed earlier may already be gone because its parent was moved just
            // before.
            if (!Directory.Exists(dirPath))
            {
                continue;
            }

            // Paths are relative to componentPath, which callers pass as the game directory for
            // root scope.
            var relDir = Path.GetRelativePath(componentPath, dirPath).Replace('\\', '/');
            if (string.IsNullOrEmpty(relDir))
            {
                continue;
            }

            if (ShouldSkipRootScopeDirectory(relDir))
            {
                continue;
            }

            // A directory that is, holds, or lies inside another component's folder must never be moved
            // as the root component's orphan.
            if (IsProtectedSiblingDirectoryOrAncestor(relDir, protectedPaths))
            {
                continue;
            }

            if (allowedDirectories.Contains(relDir))
            {
                continue;
            }

            if (rootScopeProtectedDirectories != null &&
                rootScopeProtectedDirectories.Contains(relDir))
            {
                continue;
            }

            // The whole folder tree moves under backupRoot at the same relative path.
            MoveToBackup(dirPath, gameDirectory, backupRoot);
            movedAny = true;
        }

        return movedAny;
    }

    /// <summary>
    /// Moves a file or folder under backupRoot while keeping its path relative to the game
    /// directory, and returns the new location so a journal can restore it.
    /// </summary>
    private string MoveToBackup(string sourcePath, string gameDirectory, string backupRoot)
    {
        if (!Directory.Exists(backupRoot))
        {
            Directory.CreateDirectory(backupRoot);
        }

        // Example: "Mods/x.pak" under the game directory becomes backupRoot/Mods/x.pak.
        var relative = Path.GetRelativePath(gameDirectory, sourcePath).Replace('\\', '/');
        var dest = Path.Combine(backupRoot, relative.Replace('/', Path.DirectorySeparatorChar));
        var destParent = Path.GetDirectoryName(dest);
        if (!string.IsNullOrEmpty(destParent) && !Directory.Exists(destParent))
        {
            Directory.CreateDirectory(destParent);
        }

        // Directories and files are moved rather than copied and deleted.
        if (Directory.Exists(sourcePath))
        {
            // Moving throws if the destination already exists; callers use a fresh timestamp root
            // per run to avoid that.
            Directory.Move(sourcePath, dest);
        }
        else
        {
            File.Move(sourcePath, dest);
        }

        return dest;
    }

    /// <summary>
    /// Moves unlisted files of a managed component to a per-run backup and deletes empty folders,
    /// without downloading anything; file access errors raise the UI event and are rethrown.
    /// </summary>
    private void ReconcileComponent(Component component, string gameDirectory, IReadOnlyCollection<string>? protectedPaths = null, IReadOnlyCollection<string>? rootScopeProtectedFiles = null, IReadOnlyCollection<string>? rootScopeProtectedDirectories = null)
    {
        if (!component.Managed)
        {
            // Unmanaged components own only the files they list — nothing to prune.
            _logger.LogDebug("Skipping reconcile for unmanaged component {ComponentName}", component.Name);
            return;
        }

        // Throws on a folder that leaves the game directory; ApplyUpdatePlanCoreAsync catches that
        // and fails the update.
        var componentPath = ResolveComponentPath(gameDirectory, component.Folder);
        if (!Directory.Exists(componentPath))
        {
            // Nothing to move or delete; the next verify pass will catch a missing directory.
            return;
        }

        var isRootScope = IsRootScope(component.Folder);
        var allowedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var allowedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { string.Empty };
        foreach (var file in component.Files)
        {
            var relativePath = NormalizeComponentRelativePath(component.Folder, file.Path).Replace(Path.DirectorySeparatorChar, '/');
            if (!string.IsNullOrEmpty(relativePath))
            {
                allowedFiles.Add(relativePath);
                AddParentDirectories(relativePath, allowedDirectories);
            }
        }

        // Files not listed in the manifest are moved to a per-run backup root.
        var backupRoot = Path.Combine(
            gameDirectory,
            ".launcher_backup",
            DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff"));
        // Set by any move, folder or file, so the summary is logged only when something was
        // actually backed up.
        var movedAnyRootScopeOrphan = false;
        try
        {
            // Only root scope runs the folder pass, because other components may hold sibling
            // component folders that must not move.
            if (isRootScope)
            {
                movedAnyRootScopeOrphan |= MoveRootScopeOrphanDirectories(componentPath, gameDirectory, allowedDirectories, protectedPaths, rootScopeProtectedDirectories, backupRoot);
            }

            // Protected paths are passed only for root scope, since subdirectory walks use paths
            // relative to the component folder.
            foreach (var filePath in EnumerateNonSkippedFiles(componentPath, isRootScope, isRootScope ? protectedPaths : null).ToList())
            {
                var relative = Path.GetRelativePath(componentPath, filePath).Replace('\\', '/');
                if (allowedFiles.Contains(relative))
                {
                    continue;
                }

                // Logs, dumps and the other skipped extensions stay in place even when they are
                // not listed.
                if (ShouldSkipDuringReconcile(relative, isRootScope))
                {
                    continue;
                }

                if (isRootScope && IsProtectedSiblingPath(relative, protectedPaths))
                {
                    continue;
                }

                // Root-scope orphan sweep skips files listed by root-scope components.
                if (isRootScope &&
                    rootScopeProtectedFiles != null &&
                    rootScopeProtectedFiles.Contains(relative))
                {
                    continue;
                }

                MoveToBackup(filePath, gameDirectory, backupRoot);
                movedAnyRootScopeOrphan = true;
            }

            // Deepest-first removal of now-empty dirs, skipping skipped and protected sub-trees.
            foreach (var dirPath in EnumerateNonSkippedDirectories(componentPath, isRootScope, isRootScope ? protectedPaths : null).OrderByDescending(d => d.Count(c => c == Path.DirectorySeparatorChar)))
            {
                // Relative to the component folder; the root itself gives an empty path and is
                // skipped.
                var rel = Path.GetRelativePath(componentPath, dirPath).Replace('\\', '/');
                if (string.IsNullOrEmpty(rel))
                {
                    continue;
                }

                if (ShouldSkipDuringReconcile(rel, isRootScope))
                {
                    continue;
                }

                if (isRootScope && IsProtectedSiblingPath(rel, protectedPaths))
                {
                    continue;
                }

                if (isRootScope &&
                    rootScopeProtectedDirectories != null &&
                    rootScopeProtectedDirectories.Contains(rel))
                {
                    continue;
                }

                try
                {
                    // Only empty folders are deleted, so a folder still holding a skipped or
                    // protected file stays.
                    if (!Directory.EnumerateFileSystemEntries(dirPath).Any())
                    {
                        Directory.Delete(dirPath, recursive: false);
                    }
                }
                catch
                {
                    // A still-locked dir must not fail the whole reconcile.
                }
            }

            if (movedAnyRootScopeOrphan)
            {
                _logger.LogInformation(
                    "Reconciled component {ComponentName}; orphan files moved to {BackupRoot}",
                    component.Name,
                    backupRoot);
            }
        }
        catch (Exception ex) when (IsFileAccessError(ex))
        {
            _logger.LogError(ex, "File access error during reconcile of {ComponentName}", component.Name);
            RaiseFileAccessError(FileAccessErrorType.ModFiles, component.Name);
            // Rethrown so the caller counts this component as a failed reconcile after the UI has
            // been told.
            throw;
        }
    }

    /// <summary>
    /// True for errors that mean we cannot write where we need to (locked file, access denied, write protection, disk full).
    /// Callers must not retry these blindly because re-running the same operation will not change the OS state.
    /// Transient network errors are not classified here.
    /// </summary>
    private static bool IsFileAccessError(Exception ex)
    {
        // Security-related exceptions always count as file access errors, whatever their HResult.
        if (ex is UnauthorizedAccessException or SecurityException)
        {
            return true;
        }

        if (ex is IOException ioEx)
        {
            // HResult low word codes of the Windows ERROR_* set:
            //   0x05    ERROR_ACCESS_DENIED
            //   0x13    ERROR_WRITE_PROTECT
            //   0x20    ERROR_SHARING_VIOLATION (file held open by another process)
            //   0x21    ERROR_LOCK_VIOLATION
            //   0x27    ERROR_HANDLE_DISK_FULL
            //   0x70    ERROR_DISK_FULL
            // Mask to the low 16 bits so 0x80070020 still classifies as 0x20.
            var code = ioEx.HResult & 0xFFFF;
            // Example: an IOException with HResult 0x80070020 masks to 0x20, a sharing violation,
            // and returns true.
            switch (code)
            {
                case 0x05:
                case 0x13:
                case 0x20:
                case 0x21:
                case 0x27:
                case 0x70:
                    return true;
            }
        }

        // Walks the inner exceptions, so a wrapped locked-file error is still classified
        // correctly.
        return ex.InnerException != null && IsFileAccessError(ex.InnerException);
    }

    /// <summary>
    /// Heuristic for "outer caller should retry this later".
    ///
    /// Walks the full inner-exception chain so transient network errors wrapped in other exceptions
    /// are still classified as connection failures.
    /// </summary>
    private static bool IsConnectionFailure(Exception ex)
    {
        // Each listed type counts on its own; a TaskCanceledException also covers an HttpClient
        // request timeout.
        if (ex is DownloadIncompleteException)
        {
            return true;
        }

        if (ex is UpdateClientConnectionException)
        {
            return true;
        }

        if (ex is HttpRequestException)
        {
            return true;
        }

        if (ex is HttpIOException)
        {
            return true;
        }

        if (ex is TaskCanceledException)
        {
            return true;
        }

        if (ex is AuthenticationException)
        {
            return true;
        }

        // Walks down the inner exceptions, so a network error wrapped by another layer still
        // counts.
        return ex.InnerException != null && IsConnectionFailure(ex.InnerException);
    }

    /// <summary>
    /// Only preserve partial archives for transport-level failures; hash/integrity failures stay disposable.
    /// </summary>
    private static bool ShouldPreserveTempFileForRetry(Exception ex, string tempFilePath)
    {
        // Keeping a file is only worthwhile when a non-empty partial download exists.
        if (!File.Exists(tempFilePath))
        {
            return false;
        }

        long tempLength;
        try
        {
            tempLength = new FileInfo(tempFilePath).Length;
        }
        catch
        {
            return false;
        }

        // An empty file holds nothing to resume from.
        if (tempLength <= 0)
        {
            return false;
        }

        if (ex is DownloadIncompleteException)
        {
            return true;
        }

        // A transport I/O error from the update client leaves a valid prefix that can be resumed.
        if (ex is UpdateClientException {InnerException: IOException})
        {
            return true;
        }

        // Last fallback: messages mentioning an unexpected EOF or the transport stream are treated
        // as cut-off transfers.
        var message = ex.Message ?? string.Empty;
        return message.Contains("unexpected EOF", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("transport stream", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Ensures that a path resolved from manifest data stays within the expected base directory.
    /// Prevents path traversal via relative paths like "../../../etc/passwd".
    ///
    /// The resolved full path must start with the full base path plus a directory separator,
    /// which also rules out sibling-prefix collisions like /mods → /mods_malicious.
    /// </summary>
    private static string ValidatePathWithinBase(string basePath, string relativePath)
    {
        // Comparison is case-insensitive on Windows and ordinal elsewhere.
        var fullPath = Path.GetFullPath(Path.Combine(basePath, relativePath));
        // Example with base "/g/Mods": "x/../y" gives "/g/Mods/y" and passes, "../../etc" gives
        // "/etc" and throws, and an empty relative path resolves to the base itself, which lacks
        // the trailing separator and also throws.
        var normalizedBase = Path.GetFullPath(basePath);
        var baseWithSep = normalizedBase + Path.DirectorySeparatorChar;

        if (!fullPath.StartsWith(baseWithSep, PathBoundaryComparison))
        {
            throw new InvalidOperationException(
                $"Path traversal detected: '{relativePath}' resolves outside base directory");
        }

        return fullPath;
    }

    /// <summary>
    /// Raise a file access error event for the UI layer.
    /// </summary>
    private void RaiseFileAccessError(FileAccessErrorType errorType, string resourceName)
    {
        // Handler exceptions are logged and swallowed so the UI cannot break the update that
        // raised the event.
        try
        {
            FileAccessErrorOccurred?.Invoke(this, new FileAccessErrorEventArgs(errorType, resourceName));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error raising FileAccessErrorOccurred handler");
        }
    }

    private static int CalculateOverallProgress(long downloadedBytes, long totalBytes)
    {
        // A plan with no bytes counts as finished.
        if (totalBytes <= 0)
        {
            return 100;
        }

        var raw = (double)downloadedBytes / totalBytes * 100.0;
        // Math.Round rounds halves to even, so 45 of 200 bytes (22.5%) gives 22, and the result is
        // clamped to 0..100.
        return (int)Math.Max(0, Math.Min(100, Math.Round(raw)));
    }

    /// <summary>
    /// Release resources
    /// </summary>
    public void Dispose()
    {
        // Disposes every cached client and directory lock; an operation still running at that
        // point would be left using disposed objects.
        foreach (var updateClient in _clientCache.Values)
        {
            updateClient.Dispose();
        }

        _clientCache.Clear();

        foreach (var semaphore in _pathLocks.Values)
        {
            semaphore.Dispose();
        }

        _pathLocks.Clear();
    }

    /// <summary>
    /// The per-flow state stored in _currentScope by EnsureInitialized; GameDirectory is null or
    /// blank only when the operation does not need a game path.
    /// </summary>
    private sealed class OperationScope
    {
        public required UpdateEngineContext Context { get; init; }
        public required UpdateClient UpdateClient { get; init; }
        public string? GameDirectory { get; init; }
    }

    /// <summary>
    /// Releases the per-game-directory lock that serializes operations touching the same game directory.
    /// </summary>
    private sealed class Releaser : IDisposable
    {
        /// <summary>
        /// The semaphore belongs to _pathLocks; this wrapper only releases it, once per Dispose
        /// call.
        /// </summary>
        private readonly SemaphoreSlim _semaphore;

        public Releaser(SemaphoreSlim semaphore)
        {
            _semaphore = semaphore;
        }

        public void Dispose()
        {
            // Releasing lets the next operation waiting on the same game directory go ahead.
            _semaphore.Release();
        }
    }

    /// <summary>
    /// ManifestVerified covers existence and hashing; HasOrphans is set only for managed components
    /// when orphan detection was asked for.
    /// </summary>
    private readonly record struct IntegrityResult(bool ManifestVerified, bool HasOrphans);

    /// <summary>
    /// Serialized by Json.NET into the swap marker file; OriginalPath is the component folder that
    /// the swap folder came from.
    /// </summary>
    private sealed class SwapMarkerPayload
    {
        public string? OriginalPath { get; set; }
    }
}
