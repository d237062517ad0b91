using LanriNor.Launcher.Models;

namespace LanriNor.Launcher.Interfaces;

/// <summary>
/// The game profile selected across the launcher; ProfileChanged is raised only on a real change.
/// </summary>
public interface IGameProfileService
{
    GameProfile CurrentProfile { get; }
    event EventHandler<GameProfile>? ProfileChanged;

    void SelectProfile(string profileId);
}
