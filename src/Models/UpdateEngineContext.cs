using System.IO;

namespace LanriNor.Launcher.Models;

/// <summary>
/// What one update-engine call works on: the profile, its update server and its game folder.
/// </summary>
public class UpdateEngineContext
{
    public string ProfileId { get; init; } = string.Empty;

    public string UpdateServerUrl { get; init; } = string.Empty;

    public string? GameInstallDirectory { get; init; }

    /// <summary>
    /// The full path without trailing separators, or null when no directory is set.
    /// </summary>
    public string? NormalizedGameInstallDirectory =>
        string.IsNullOrWhiteSpace(GameInstallDirectory)
            ? null
            : Path.TrimEndingDirectorySeparator(Path.GetFullPath(GameInstallDirectory));
}
