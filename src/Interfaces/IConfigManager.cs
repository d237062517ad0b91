using LanriNor.Launcher.Models;

namespace LanriNor.Launcher.Interfaces;

/// <summary>
/// Owns launcher.json: GetConfig hands out copies, and every change goes through
/// MutateAndSaveConfigAsync.
/// </summary>
public interface IConfigManager
{
    Task<LauncherConfig> LoadConfigAsync();
    LauncherConfig GetConfig();
    Task MutateAndSaveConfigAsync(Action<LauncherConfig> mutator);
}
