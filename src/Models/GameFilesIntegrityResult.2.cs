namespace LanriNor.Launcher.Models;

public enum GameFilesErrorKind
{
    None,
    Verification,
    Connection
}

/// <summary>
/// Outcome of checking game files against the server manifest.
/// </summary>
public sealed class GameFilesIntegrityResult
{
    public bool IsValid { get; init; }
    public bool ConfigWasRepaired { get; init; }
    /// <summary>
    /// Set with ErrorKind Connection; files were then not checked against the server.
    /// </summary>
    public bool ServerWasUnreachable { get; init; }
    public string? ErrorDetails { get; init; }
    public GameFilesErrorKind ErrorKind { get; init; } = GameFilesErrorKind.None;
}
