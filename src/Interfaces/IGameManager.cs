using LanriNor.Launcher.Models;

namespace LanriNor.Launcher.Interfaces;

/// <summary>
/// Starts game processes and tracks them per profile.
/// </summary>
public interface IGameManager
{
    /// <summary>
    /// Raised with the profile id when a game started by the launcher exits.
    /// </summary>
    event Action<string>? GameExited;

    Task<GameLaunchResult> LaunchGameAsync(GameProfile profile, string gameInstallDirectory);
    bool IsGameRunning(GameProfile profile);
    bool IsAnyTrackedGameRunning();
}
