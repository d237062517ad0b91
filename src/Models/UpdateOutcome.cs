/*
 * The result of a game update; the GameRunning and ConnectionError cases are kept apart from the
 * general Failure case.
 */
namespace LanriNor.Launcher.Models;

public enum UpdateOutcome
{
    Success,
    GameRunning,
    ConnectionError,
    Failure
}
