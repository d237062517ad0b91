using System.Diagnostics;
using System.IO;
using Microsoft.Extensions.Logging;
using LanriNor.Launcher.Interfaces;
using LanriNor.Launcher.Models;

namespace LanriNor.Launcher.Services;

/// <summary>
/// Starts the game as the profile's install describes and tracks the started process per profile.
/// </summary>
public class GameManager : IGameManager
{
    private readonly ILogger<GameManager> _logger;
    private readonly Dictionary<string, Process> _trackedGames = new(StringComparer.Ordinal);
    private readonly object _trackLock = new();

    public GameManager(ILogger<GameManager> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public event Action<string>? GameExited;

    public async Task<GameLaunchResult> LaunchGameAsync(GameProfile profile, string gameInstallDirectory)
    {
        try
        {
            if (IsTrackedGameRunning(id => id != profile.Id))
                return GameLaunchResult.AnotherGameRunning;
            if (IsGameRunning(profile))
                return GameLaunchResult.AlreadyRunning;
            if (!profile.IsValidGameDirectory(gameInstallDirectory))
                return GameLaunchResult.InvalidInstallation;

            var executablePath = profile.GetExecutablePath(gameInstallDirectory);
            if (executablePath == null)
                return GameLaunchResult.ExecutableNotFound;

            var install = profile.CurrentInstall;
            if (install.RequiresDotNetRuntime && !await IsDotNetRuntimeInstalledAsync(install.RequiredDotNetMajorVersion))
                return GameLaunchResult.DotNetRuntimeMissing;

            var process = new Process
            {
                StartInfo = CreateStartInfo(install, executablePath, gameInstallDirectory),
                EnableRaisingEvents = true
            };
            process.Exited += (_, _) => OnGameProcessExited(profile.Id, process);

            if (!process.Start())
            {
                _logger.LogError("Game process for {ProfileId} did not start", profile.Id);
                return GameLaunchResult.ProcessStartFailed;
            }

            lock (_trackLock)
            {
                _trackedGames[profile.Id] = process;
            }

            _logger.LogInformation("Game {ProfileId} started from {Path} (pid {Pid})", profile.Id, executablePath, process.Id);
            return GameLaunchResult.Success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error launching game {ProfileId}", profile.Id);
            return GameLaunchResult.UnexpectedError;
        }
    }

    /// <summary>
    /// Counts the launcher's own processes and also a process named like the profile's executable,
    /// so a game started outside the launcher is seen too.
    /// </summary>
    public bool IsGameRunning(GameProfile profile)
    {
        if (IsTrackedGameRunning(id => id == profile.Id))
            return true;

        var executableName = profile.CurrentInstall.ExecutableName;
        // Linux names a process after the whole file name (7DaysToDie.x86_64); Windows drops .exe.
        var processName = OperatingSystem.IsLinux() ? Path.GetFileName(executableName) : Path.GetFileNameWithoutExtension(executableName);
        if (string.IsNullOrEmpty(processName))
            return false;

        var processes = Process.GetProcessesByName(processName);
        foreach (var process in processes)
            process.Dispose();
        return processes.Length > 0;
    }

    public bool IsAnyTrackedGameRunning() => IsTrackedGameRunning(_ => true);

    private bool IsTrackedGameRunning(Func<string, bool> profileFilter)
    {
        lock (_trackLock)
        {
            return _trackedGames.Any(pair => profileFilter(pair.Key) && !pair.Value.HasExited);
        }
    }

    private static ProcessStartInfo CreateStartInfo(GameInstallInfo install, string executablePath, string gameInstallDirectory)
    {
        if (install.LaunchMethod == LaunchMethod.MacOSOpen)
        {
            // -W keeps open running as long as the game, so its exit is the game's exit.
            return new ProcessStartInfo("open") { ArgumentList = { "-W", executablePath }, UseShellExecute = false };
        }

        var startInfo = new ProcessStartInfo(executablePath)
        {
            WorkingDirectory = gameInstallDirectory,
            UseShellExecute = false
        };
        if (!string.IsNullOrEmpty(install.LdPreload))
            startInfo.Environment["LD_PRELOAD"] = Path.Combine(gameInstallDirectory, install.LdPreload);
        return startInfo;
    }

    private void OnGameProcessExited(string profileId, Process process)
    {
        lock (_trackLock)
        {
            if (_trackedGames.TryGetValue(profileId, out var tracked) && ReferenceEquals(tracked, process))
                _trackedGames.Remove(profileId);
        }

        _logger.LogInformation("Game {ProfileId} exited", profileId);
        process.Dispose();
        GameExited?.Invoke(profileId);
    }

    /// <summary>
    /// Reads `dotnet --list-runtimes`; no dotnet on the machine counts as no runtime.
    /// </summary>
    private async Task<bool> IsDotNetRuntimeInstalledAsync(int majorVersion)
    {
        try
        {
            using var dotnet = Process.Start(new ProcessStartInfo("dotnet", "--list-runtimes")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false
            });
            if (dotnet == null)
                return false;

            var output = await dotnet.StandardOutput.ReadToEndAsync();
            await dotnet.WaitForExitAsync();
            return output.Split('\n').Any(line => line.StartsWith($"Microsoft.NETCore.App {majorVersion}.", StringComparison.Ordinal));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "dotnet --list-runtimes failed; treating .NET {Major} as missing", majorVersion);
            return false;
        }
    }
}
