/*
 * A localization contract: it exposes the current culture, switches language by a code string and
 * looks up text by key, with or without extra arguments. It also offers a fixed set of named text
 * properties for the launcher's screens, dialogs and tray menu. Because it extends
 * INotifyPropertyChanged, an implementer can raise property-change notifications so that bound
 * views pick up new text after ChangeLanguage. LanguageChanged is a separate event for subscribers
 * that do not use bindings.
 */
using System.ComponentModel;
using System.Globalization;

namespace LanriNor.Launcher.Interfaces;

public interface ILanguageManager : INotifyPropertyChanged
{
    CultureInfo CurrentCulture { get; }
    event EventHandler? LanguageChanged;

    /// <summary>
    /// The language is chosen by a plain code string, and CurrentCulture exposes the culture that
    /// results from it.
    /// </summary>
    void ChangeLanguage(string languageCode);
    string GetString(string key);
    /// <summary>
    /// This overload takes a params array, so callers can pass any number of values, or none, to go
    /// with the looked-up text.
    /// </summary>
    string GetString(string key, params object[] args);

    /// <summary>
    /// Many of these properties share their names with LauncherStatus members, such as
    /// Initializing, Ready and ConnectionError.
    /// </summary>
    string Initializing { get; }
    string LoadingConfiguration { get; }
    string Ready { get; }
    string ErrorLoadingConfiguration { get; }
    string ErrorInitialization { get; }
    string SettingsSaved { get; }
    string PreparingToLaunch { get; }
    string ErrorGamePathNotSet { get; }
    string GameReadyToLaunch { get; }
    string GamePathNotSelected { get; }
    string GameRunning { get; }
    string VersionFormat { get; }
    string CheckingUpdates { get; }
    string CheckingGameFiles { get; }
    string ConnectingToServer { get; }
    string UpdatesFound { get; }
    string NoUpdatesFound { get; }
    string AllComponentsUpToDate { get; }
    string ConnectionError { get; }
    string GameFilesConnectionErrorDetails { get; }
    string InstallingUpdates { get; }
    string PreparingToDownload { get; }
    string DownloadingGameUpdates { get; }
    string ErrorUpdatingGame { get; }
    string DownloadingLauncherUpdates { get; }
    string UpdatingGameFiles { get; }
    string UpdatesInstalledSuccessfully { get; }
    string Completed { get; }
    string DownloadError { get; }
    string ErrorCheckingUpdates { get; }
    string Game { get; }
    string PathUnavailable { get; }
    string NotDetermined { get; }
    string SelectGameFolder { get; }
    string SettingsReset { get; }
    string Russian { get; }
    string English { get; }
    /// <summary>
    /// This is the only text member that takes a number: it builds its text from an int progress
    /// value rather than returning fixed text.
    /// </summary>
    string GetUpdateProgress(int progress);
    string LanguageButton { get; }
    string PlayButton { get; }
    string InstallButton { get; }
    string SettingsButton { get; }
    string SettingsTitle { get; }
    string GamePathLabel { get; }
    string DownloadLimitLabel { get; }
    string AutoUpdateLabel { get; }
    string BrowseButton { get; }
    string SaveButton { get; }
    string CancelButton { get; }
    string ErrorRestart { get; }
    /// <summary>
    /// The Restore, Delete, Write and Mod variants below line up by name with the four
    /// FileAccessErrorType values.
    /// </summary>
    string FileAccessErrorTitle { get; }
    string OkButton { get; }
    string FileAccessErrorRestore { get; }
    string FileAccessErrorDelete { get; }
    string FileAccessErrorWrite { get; }
    string FileAccessErrorMod { get; }
    /// <summary>
    /// The two tooltips form a pair, one for each state of the window's maximize button.
    /// </summary>
    string MaximizeTooltip { get; }
    string RestoreTooltip { get; }
    string InvalidGamePath { get; }
    string GameNotFoundInPath { get; }
    string GamePathNotSpecified { get; }
    /// <summary>
    /// These three line up by name with the AnotherGameRunning, AlreadyRunning and
    /// ProcessStartFailed kinds of failure in GameLaunchResult.
    /// </summary>
    string AnotherGameRunning { get; }
    string GameAlreadyRunning { get; }
    string GameLaunchFailed { get; }

    // Game files verification
    string GameFilesUpToDate { get; }
    string GameFilesRequiresUpdate { get; }
    string GameFilesVerificationFailed { get; }

    string TimeRemaining { get; }
    string Downloading { get; }

    // Server status indicator
    string ServerOnline { get; }
    string ServerOffline { get; }
    string PlayersOnline { get; }
    string Loading { get; }

    string TrayShow { get; }
    string TrayExit { get; }

    // .NET Runtime
    string CheckingDotNetRuntime { get; }
    string DotNetRuntimeInstallFailed { get; }
    string DotNetRuntimeMissingStatus { get; }
}
