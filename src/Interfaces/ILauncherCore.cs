/*
 * A launcher contract: it reports its current state with a change event, initializes, launches a
 * game profile and checks for running games.
 */
using LanriNor.Launcher.Models;

namespace LanriNor.Launcher.Interfaces;

public interface ILauncherCore
{
    LauncherState CurrentState { get; }
    event Action<LauncherState>? StateChanged;

    Task<bool> InitializeAsync();
    Task<GameLaunchResult> LaunchGameAsync(GameProfile profile, string? gameInstallDirectory);
    bool IsGameRunning(GameProfile profile);
    bool IsAnyTrackedGameRunning();
}
