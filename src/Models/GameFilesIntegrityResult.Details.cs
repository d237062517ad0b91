/*
 * Adds an error kind and init-only flags for config repair and server reachability to the
 * integrity result.
 */
namespace LanriNor.Launcher.Models;

public enum GameFilesErrorKind
{
    None,
    Verification,
    Connection
}

public sealed partial class GameFilesIntegrityResult
{
    public bool ConfigWasRepaired { get; init; }
    public bool ServerWasUnreachable { get; init; }
    public string? ErrorDetails { get; init; }
}
