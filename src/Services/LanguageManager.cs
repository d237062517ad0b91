/*
 * Serves every launcher text in Russian or English from two static tables and switches between
 * them at run time. Each text property passes its own name as the lookup key through Text, so a
 * property and its table key must match exactly. A key that the active table lacks comes back as
 * the key itself. ChangeLanguage swaps the active table and the formatting culture, then raises
 * PropertyChanged for all properties and LanguageChanged, so views and view models re-read their
 * texts. The format overloads fill placeholders such as {0} using that culture.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using LanriNor.Launcher.Interfaces;

namespace LanriNor.Launcher.Services;

/// <summary>
/// Russian (the default) and English texts, one table per language keyed by the property names.
/// </summary>
public class LanguageManager : ILanguageManager
{
    /// <summary>
    /// This is the active table until ChangeLanguage selects English. A key used by a property must
    /// be present here and in EnglishTexts, or that property shows its own name.
    /// </summary>
    private static readonly Dictionary<string, string> RussianTexts = new()
    {
        ["Initializing"] = "Инициализация...",
        ["LoadingConfiguration"] = "Загрузка настроек...",
        ["Ready"] = "Готово",
        ["ErrorLoadingConfiguration"] = "Ошибка загрузки настроек",
        ["ErrorInitialization"] = "Ошибка инициализации",
        ["SettingsSaved"] = "Настройки сохранены",
        ["PreparingToLaunch"] = "Подготовка к запуску...",
        ["ErrorGamePathNotSet"] = "Укажите папку игры в настройках",
        ["GameReadyToLaunch"] = "Игра готова к запуску",
        ["GamePathNotSelected"] = "Папка игры не выбрана",
        ["GameRunning"] = "Игра запущена",
        ["VersionFormat"] = "Версия {0}",
        ["CheckingUpdates"] = "Проверка обновлений...",
        ["CheckingGameFiles"] = "Проверка файлов игры...",
        ["ConnectingToServer"] = "Подключение к серверу...",
        ["UpdatesFound"] = "Найдены обновления",
        ["NoUpdatesFound"] = "Обновлений нет",
        ["AllComponentsUpToDate"] = "Все компоненты актуальны",
        ["ConnectionError"] = "Ошибка подключения",
        ["GameFilesConnectionErrorDetails"] = "Сервер обновлений недоступен, файлы не проверены",
        ["InstallingUpdates"] = "Установка обновлений...",
        ["PreparingToDownload"] = "Подготовка к загрузке...",
        ["DownloadingGameUpdates"] = "Загрузка обновлений игры...",
        ["ErrorUpdatingGame"] = "Ошибка обновления игры",
        ["DownloadingLauncherUpdates"] = "Загрузка обновления лаунчера: {0}%",
        ["UpdatingGameFiles"] = "Обновление файлов игры...",
        ["UpdatesInstalledSuccessfully"] = "Обновления установлены",
        ["Completed"] = "Завершено",
        ["DownloadError"] = "Ошибка загрузки",
        ["ErrorCheckingUpdates"] = "Ошибка проверки обновлений",
        ["Game"] = "Игра",
        ["PathUnavailable"] = "Путь недоступен",
        ["NotDetermined"] = "не определена",
        ["SelectGameFolder"] = "Выберите папку игры",
        ["SettingsReset"] = "Настройки сброшены",
        ["Russian"] = "Русский",
        ["English"] = "Английский",
        ["LanguageButton"] = "Язык",
        ["PlayButton"] = "ИГРАТЬ",
        ["InstallButton"] = "СКАЧАТЬ",
        ["SettingsButton"] = "Настройки",
        ["SettingsTitle"] = "Настройки",
        ["GamePathLabel"] = "Папка игры",
        ["DownloadLimitLabel"] = "Скорость",
        ["AutoUpdateLabel"] = "Автопроверка",
        ["BrowseButton"] = "Обзор",
        ["SaveButton"] = "Сохранить",
        ["CancelButton"] = "Отмена",
        ["ErrorRestart"] = "Перезапустите лаунчер",
        ["FileAccessErrorTitle"] = "Ошибка доступа к файлу",
        ["OkButton"] = "ОК",
        ["FileAccessErrorRestore"] = "Не удалось восстановить файл",
        ["FileAccessErrorDelete"] = "Не удалось удалить файл",
        ["FileAccessErrorWrite"] = "Не удалось записать файл",
        ["FileAccessErrorMod"] = "Не удалось изменить моды",
        ["MaximizeTooltip"] = "Развернуть",
        ["RestoreTooltip"] = "Восстановить",
        ["InvalidGamePath"] = "Неверная папка игры",
        ["GameNotFoundInPath"] = "Игра не найдена в папке",
        ["GamePathNotSpecified"] = "Папка игры не указана",
        ["AnotherGameRunning"] = "Уже запущена другая игра",
        ["GameAlreadyRunning"] = "Игра уже запущена",
        ["GameLaunchFailed"] = "Не удалось запустить игру",
        ["GameFilesUpToDate"] = "Файлы игры актуальны",
        ["GameFilesRequiresUpdate"] = "Требуется обновление",
        ["GameFilesVerificationFailed"] = "Проверка файлов не пройдена",
        ["TimeRemaining"] = "Осталось",
        ["Downloading"] = "Загрузка...",
        ["ServerOnline"] = "Сервер онлайн",
        ["ServerOffline"] = "оффлайн",
        ["PlayersOnline"] = "Онлайн:",
        ["Loading"] = "загрузка...",
        ["TrayShow"] = "Показать",
        ["TrayExit"] = "Выход",
        ["CheckingDotNetRuntime"] = "Проверка .NET...",
        ["DotNetRuntimeInstallFailed"] = "Не удалось установить .NET",
        ["DotNetRuntimeMissingStatus"] = "Требуется среда .NET",
        ["Version"] = "Версия",
        ["LearnMore"] = "Узнать подробнее →",
        ["UpdateProgress"] = "Обновление: {0}%",
    };

    /// <summary>
    /// Looked up with the same property-name keys as RussianTexts. It is chosen only when
    /// ChangeLanguage receives "en" in any letter case, such as "EN"; "en-US" still selects
    /// Russian.
    /// </summary>
    private static readonly Dictionary<string, string> EnglishTexts = new()
    {
        ["Initializing"] = "Initializing...",
        ["LoadingConfiguration"] = "Loading settings...",
        ["Ready"] = "Ready",
        ["ErrorLoadingConfiguration"] = "Error loading settings",
        ["ErrorInitialization"] = "Initialization error",
        ["SettingsSaved"] = "Settings saved",
        ["PreparingToLaunch"] = "Preparing to launch...",
        ["ErrorGamePathNotSet"] = "Set the game folder in settings",
        ["GameReadyToLaunch"] = "Game is ready to launch",
        ["GamePathNotSelected"] = "Game folder is not selected",
        ["GameRunning"] = "Game is running",
        ["VersionFormat"] = "Version {0}",
        ["CheckingUpdates"] = "Checking for updates...",
        ["CheckingGameFiles"] = "Checking game files...",
        ["ConnectingToServer"] = "Connecting to server...",
        ["UpdatesFound"] = "Updates found",
        ["NoUpdatesFound"] = "No updates found",
        ["AllComponentsUpToDate"] = "All components are up to date",
        ["ConnectionError"] = "Connection error",
        ["GameFilesConnectionErrorDetails"] = "Update server unreachable, files not checked",
        ["InstallingUpdates"] = "Installing updates...",
        ["PreparingToDownload"] = "Preparing to download...",
        ["DownloadingGameUpdates"] = "Downloading game updates...",
        ["ErrorUpdatingGame"] = "Error updating the game",
        ["DownloadingLauncherUpdates"] = "Downloading launcher update: {0}%",
        ["UpdatingGameFiles"] = "Updating game files...",
        ["UpdatesInstalledSuccessfully"] = "Updates installed",
        ["Completed"] = "Completed",
        ["DownloadError"] = "Download error",
        ["ErrorCheckingUpdates"] = "Error checking for updates",
        ["Game"] = "Game",
        ["PathUnavailable"] = "Path unavailable",
        ["NotDetermined"] = "not determined",
        ["SelectGameFolder"] = "Select the game folder",
        ["SettingsReset"] = "Settings reset",
        ["Russian"] = "Russian",
        ["English"] = "English",
        ["LanguageButton"] = "Language",
        ["PlayButton"] = "PLAY",
        ["InstallButton"] = "INSTALL",
        ["SettingsButton"] = "Settings",
        ["SettingsTitle"] = "Settings",
        ["GamePathLabel"] = "Game folder",
        ["DownloadLimitLabel"] = "Download limit",
        ["AutoUpdateLabel"] = "Auto check",
        ["BrowseButton"] = "Browse",
        ["SaveButton"] = "Save",
        ["CancelButton"] = "Cancel",
        ["ErrorRestart"] = "Restart the launcher",
        ["FileAccessErrorTitle"] = "File access error",
        ["OkButton"] = "OK",
        ["FileAccessErrorRestore"] = "Could not restore file",
        ["FileAccessErrorDelete"] = "Could not delete file",
        ["FileAccessErrorWrite"] = "Could not write file",
        ["FileAccessErrorMod"] = "Could not change mod files",
        ["MaximizeTooltip"] = "Maximize",
        ["RestoreTooltip"] = "Restore",
        ["InvalidGamePath"] = "Invalid game folder",
        ["GameNotFoundInPath"] = "Game not found in the folder",
        ["GamePathNotSpecified"] = "Game folder is not specified",
        ["AnotherGameRunning"] = "Another game is running",
        ["GameAlreadyRunning"] = "The game is already running",
        ["GameLaunchFailed"] = "Failed to launch the game",
        ["GameFilesUpToDate"] = "Game files are up to date",
        ["GameFilesRequiresUpdate"] = "Update required",
        ["GameFilesVerificationFailed"] = "File verification failed",
        ["TimeRemaining"] = "Time left",
        ["Downloading"] = "Downloading...",
        ["ServerOnline"] = "Server online",
        ["ServerOffline"] = "offline",
        ["PlayersOnline"] = "Online:",
        ["Loading"] = "loading...",
        ["TrayShow"] = "Show",
        ["TrayExit"] = "Exit",
        ["CheckingDotNetRuntime"] = "Checking .NET runtime...",
        ["DotNetRuntimeInstallFailed"] = "Failed to install the .NET runtime",
        ["DotNetRuntimeMissingStatus"] = "The .NET runtime is required",
        ["Version"] = "Version",
        ["LearnMore"] = "Learn more →",
        ["UpdateProgress"] = "Updating: {0}%",
    };

    /// <summary>
    /// Every lookup reads this table, and it only ever points at one of the two static tables,
    /// which lets ChangeLanguage spot a no-op by reference comparison.
    /// </summary>
    private Dictionary<string, string> _texts = RussianTexts;

    /// <summary>
    /// Starts as ru to match the Russian default table; the format overloads pass this culture to
    /// string.Format.
    /// </summary>
    public CultureInfo CurrentCulture { get; private set; } = new("ru");

    /// <summary>
    /// Raised with an empty property name, which by the INotifyPropertyChanged convention tells
    /// bindings that every property of this object may have changed.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Raised after PropertyChanged, for listeners such as view models that compute their own text
    /// properties from this manager and must re-raise them.
    /// </summary>
    public event EventHandler? LanguageChanged;

    /// <summary>
    /// "en" selects English; any other code selects Russian, so an odd value in launcher.json
    /// never fails the configuration load.
    /// </summary>
    public void ChangeLanguage(string languageCode)
    {
        // Ordinal, case-insensitive test: "en" and "EN" give English, while "en-US", an empty
        // string, null or any other code gives Russian.
        var english = string.Equals(languageCode, "en", StringComparison.OrdinalIgnoreCase);
        // ConfigManager re-applies the saved language after every save, also from background
        // threads; only a real change is announced, so bound views are not touched off the UI thread.
        if (_texts == (english ? EnglishTexts : RussianTexts))
            return;

        // The table and culture are both switched before either event fires, so handlers that read
        // texts or format numbers already get the new language.
        _texts = english ? EnglishTexts : RussianTexts;
        CurrentCulture = new CultureInfo(english ? "en" : "ru");
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Returns the text from the active table, or the key itself when the table has no such entry,
    /// so a missing text shows on screen as its key name instead of throwing.
    /// </summary>
    public string GetString(string key) => _texts.TryGetValue(key, out var text) ? text : key;

    /// <summary>
    /// The looked-up text serves as the format string: with English active,
    /// GetString("DownloadingLauncherUpdates", 42) turns "Downloading launcher update: {0}%" into
    /// "Downloading launcher update: 42%". string.Format ignores arguments beyond the placeholders
    /// in the text.
    /// </summary>
    public string GetString(string key, params object[] args) => string.Format(CurrentCulture, GetString(key), args);

    /// <summary>
    /// Shortcut for the UpdateProgress format, which has no property here; 37 gives "Updating: 37%"
    /// with English active.
    /// </summary>
    public string GetUpdateProgress(int progress) => GetString("UpdateProgress", progress);

    /// <summary>
    /// CallerMemberName fills key with the name of the calling property, so Ready =&gt; Text()
    /// looks up "Ready". Renaming a property without renaming its table keys makes it show the new
    /// name.
    /// </summary>
    private string Text([CallerMemberName] string key = "") => GetString(key);

    /// <summary>
    /// Each property is looked up again in the active table on every read and nothing is cached, so
    /// after ChangeLanguage a binding refresh alone picks up the new text.
    /// </summary>
    public string Initializing => Text();
    public string LoadingConfiguration => Text();
    public string Ready => Text();
    public string ErrorLoadingConfiguration => Text();
    public string ErrorInitialization => Text();
    public string SettingsSaved => Text();
    public string PreparingToLaunch => Text();
    public string ErrorGamePathNotSet => Text();
    public string GameReadyToLaunch => Text();
    public string GamePathNotSelected => Text();
    public string GameRunning => Text();
    /// <summary>
    /// Returns the raw format string with its {0} placeholder; the caller fills it, for example
    /// through GetString with arguments.
    /// </summary>
    public string VersionFormat => Text();
    public string CheckingUpdates => Text();
    public string CheckingGameFiles => Text();
    public string ConnectingToServer => Text();
    public string UpdatesFound => Text();
    public string NoUpdatesFound => Text();
    public string AllComponentsUpToDate => Text();
    public string ConnectionError => Text();
    public string GameFilesConnectionErrorDetails => Text();
    public string InstallingUpdates => Text();
    public string PreparingToDownload => Text();
    public string DownloadingGameUpdates => Text();
    public string ErrorUpdatingGame => Text();
    /// <summary>
    /// Also a raw format string; MainWindowViewModel fills its {0} with a percentage through
    /// GetString(nameof(DownloadingLauncherUpdates), percent).
    /// </summary>
    public string DownloadingLauncherUpdates => Text();
    public string UpdatingGameFiles => Text();
    public string UpdatesInstalledSuccessfully => Text();
    public string Completed => Text();
    public string DownloadError => Text();
    public string ErrorCheckingUpdates => Text();
    public string Game => Text();
    public string PathUnavailable => Text();
    public string NotDetermined => Text();
    public string SelectGameFolder => Text();
    public string SettingsReset => Text();
    /// <summary>
    /// Russian and English name the two languages in the active language, so each table has its own
    /// wording for both names.
    /// </summary>
    public string Russian => Text();
    public string English => Text();
    public string LanguageButton => Text();
    /// <summary>
    /// PlayButton and InstallButton label the same action button; MainWindowViewModel picks one
    /// from its current action.
    /// </summary>
    public string PlayButton => Text();
    public string InstallButton => Text();
    public string SettingsButton => Text();
    public string SettingsTitle => Text();
    public string GamePathLabel => Text();
    public string DownloadLimitLabel => Text();
    public string AutoUpdateLabel => Text();
    public string BrowseButton => Text();
    public string SaveButton => Text();
    public string CancelButton => Text();
    public string ErrorRestart => Text();
    public string FileAccessErrorTitle => Text();
    public string OkButton => Text();
    /// <summary>
    /// MainWindowViewModel picks the Restore, Delete, Write and Mod texts as status lines by
    /// FileAccessErrorType, with Mod as the fallback for any other type.
    /// </summary>
    public string FileAccessErrorRestore => Text();
    public string FileAccessErrorDelete => Text();
    public string FileAccessErrorWrite => Text();
    public string FileAccessErrorMod => Text();
    public string MaximizeTooltip => Text();
    public string RestoreTooltip => Text();
    public string InvalidGamePath => Text();
    public string GameNotFoundInPath => Text();
    public string GamePathNotSpecified => Text();
    public string AnotherGameRunning => Text();
    public string GameAlreadyRunning => Text();
    public string GameLaunchFailed => Text();
    public string GameFilesUpToDate => Text();
    public string GameFilesRequiresUpdate => Text();
    public string GameFilesVerificationFailed => Text();
    public string TimeRemaining => Text();
    public string Downloading => Text();
    public string ServerOnline => Text();
    /// <summary>
    /// ServerOffline and Loading are lower-case fragments shown after the PlayersOnline prefix, not
    /// full sentences.
    /// </summary>
    public string ServerOffline => Text();
    public string PlayersOnline => Text();
    public string Loading => Text();
    public string TrayShow => Text();
    public string TrayExit => Text();
    public string CheckingDotNetRuntime => Text();
    public string DotNetRuntimeInstallFailed => Text();
    public string DotNetRuntimeMissingStatus => Text();
}
