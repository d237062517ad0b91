/*
 * The outcome of a launch attempt; Success is first, so it is the default value.
 */
namespace LanriNor.Launcher.Models;

public enum GameLaunchResult
{
    Success,
    AnotherGameRunning,
    AlreadyRunning,
    InvalidInstallation,
    ExecutableNotFound,
    ProcessStartFailed,
    DotNetRuntimeMissing,
    UnexpectedError
}
