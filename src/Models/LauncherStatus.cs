/*
 * The statuses the launcher can report, from startup through update checks, downloads and game
 * launch, plus the error states for each stage. None is first, so an unset status reads as None.
 */
namespace LanriNor.Launcher.Models;

public enum LauncherStatus
{
    None,
    Initializing,
    LoadingConfiguration,
    Ready,
    CheckingUpdates,
    CheckingGameFiles,
    ConnectingToServer,
    ConnectionError,
    ErrorLoadingConfiguration,
    ErrorInitialization,
    ErrorCheckingUpdates,
    InstallingUpdates,
    PreparingToDownload,
    DownloadingGameUpdates,
    Downloading,
    UpdatingGameFiles,
    PreparingToLaunch,
    Error,
    LaunchingGame,
    GameRunning,
    ErrorGameNotFound,
    ErrorGameFilesVerification,
    AnotherGameRunning,
    GameAlreadyRunning,
    GameLaunchFailed,
    InstallingDotNetRuntime,
    DotNetRuntimeMissing,
}
