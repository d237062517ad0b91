/*
 * Backs a settings screen for launcher and per-profile game options. ReloadSettingsAsync reads the
 * config from the config manager, keeps it as a snapshot, and copies its values into bindable
 * properties. The user edits those properties. SaveCommand writes them back through
 * MutateAndSaveConfigAsync, raises GamePathChanged when the selected profile's install path
 * differs from the snapshot, and then raises CloseRequested(true). CancelCommand only raises
 * CloseRequested(false). The constructor does not load anything, so SetProfile (if used) must come
 * before ReloadSettingsAsync, because loading and saving both read the selected profile id.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using LanriNor.Launcher.Interfaces;
using LanriNor.Launcher.Models;
using StringComparer = System.StringComparer;

namespace LanriNor.Launcher.ViewModels;

public class SettingsViewModel : ViewModelBase
{
    // Ограничения скорости загрузки в MB/s (-1 = без ограничения)
    private static readonly double[] _speeds =
        [ -1, 0.125, 0.512, 1, 2, 5,
          10, 15, 20, 25, 30 ];

    /// <summary>
    /// Индекс выбранного значения в списке _speeds (0 = «Без ограничения»)
    /// </summary>
    private int _downloadLimitIndex;
    /// <summary>
    /// Position in _speeds chosen in the UI. DownloadLimit and DownloadLimitText are computed from
    /// this field and have no setters, so the setter announces them itself; without that, bound
    /// labels would keep the old value.
    /// </summary>
    public int DownloadLimitIndex
    {
        get => _downloadLimitIndex;
        set
        {
            this.RaiseAndSetIfChanged(ref _downloadLimitIndex, value);
            this.RaisePropertyChanged(nameof(DownloadLimit));
            this.RaisePropertyChanged(nameof(DownloadLimitText));
        }
    }

    // текущее ограничение в MB/s (<= 0 = без лимита)
    public double DownloadLimit
    {
        // Clamps the index into the table so an out-of-range binding value cannot throw. For
        // example, index 20 becomes 10 (30 MB/s), and -3 becomes 0 (-1, unlimited).
        get => _speeds[Math.Max(0, Math.Min(_downloadLimitIndex, _speeds.Length - 1))];
    }

    public string DownloadLimitText
    {
        get
        {
            var mb = DownloadLimit;
            // Any non-positive limit shows as the infinity sign. Otherwise up to three decimals
            // are kept: 0.125 gives "0.125 MB/s" and 2 gives "2 MB/s".
            return mb <= 0 ? "∞" : $"{mb:0.###} MB/s";
        }
    }

    /// <summary>
    /// Находит индекс в _speeds соответствующий текущему ограничению (приближённый подбор)
    /// </summary>
    private int SpeedToIndex(int speedKbps)
    {
        // Zero or negative stored speed means no limit, which is index 0.
        if (speedKbps <= 0) return 0;
        // сравниваем в MB/s с точностью до 0.01
        var mb = speedKbps / 1024.0;
        for (var i = 1; i < _speeds.Length; i++)
            if (Math.Abs(mb - _speeds[i]) < 0.01)
                return i;
        return 0;
    }

    private int IndexToSpeedKbps(int index)
    {
        // Index 0 and out-of-range indexes store 0, which SpeedToIndex reads back as unlimited.
        // Other entries are rounded to whole KB/s: index 1 gives 128, index 2 gives round(524.288)
        // = 524, and index 3 gives 1024.
        if (index <= 0 || index >= _speeds.Length) return 0;
        return (int)Math.Round(_speeds[index] * 1024.0);
    }

    /// <summary>
    /// Snapshot from the last load or save. SaveAsync takes the previous game path from it to
    /// decide whether GamePathChanged fires.
    /// </summary>
    private LauncherConfig _originalConfig = new();  // До изменений (из конфига)
    /// <summary>
    /// Clone of the snapshot that LoadSettingsAsync reads values from. The properties, not this
    /// object, hold the user's edits.
    /// </summary>
    private LauncherConfig _workingConfig = new();   // После изменений (редактируем)
    private readonly IConfigManager _configManager;
    private readonly ILanguageManager _languageManager;
    private readonly IGameProfileService _gameProfileService;
    private readonly ILogger<SettingsViewModel> _logger;
    private string _gamePath = "";
    /// <summary>
    /// Argument is true after a successful save and false on cancel.
    /// </summary>
    public event EventHandler<bool>? CloseRequested;
    /// <summary>
    /// Raised only after a successful save, and only when the selected profile's path actually
    /// changed.
    /// </summary>
    public event EventHandler<(string ProfileId, string NewGamePath)>? GamePathChanged;
    /// <summary>
    /// Profile whose install path and game version this screen reads and writes.
    /// </summary>
    private string _selectedProfileId;
    public string GamePath
    {
        get => _gamePath;
        set => this.RaiseAndSetIfChanged(ref _gamePath, value);
    }
    private bool _autoDetectSteamPath = true;
    public bool AutoDetectSteamPath
    {
        get => _autoDetectSteamPath;
        set => this.RaiseAndSetIfChanged(ref _autoDetectSteamPath, value);
    }
    private bool _launchThroughSteam;
    public bool LaunchThroughSteam
    {
        get => _launchThroughSteam;
        set => this.RaiseAndSetIfChanged(ref _launchThroughSteam, value);
    }
    private string _currentGameVersion = "Не определена";
    public string CurrentGameVersion
    {
        get => _currentGameVersion;
        set => this.RaiseAndSetIfChanged(ref _currentGameVersion, value);
    }
    private bool _autoCheckUpdates = true;
    public bool AutoCheckUpdates
    {
        get => _autoCheckUpdates;
        set => this.RaiseAndSetIfChanged(ref _autoCheckUpdates, value);
    }
    private bool _autoDownloadGameUpdates;
    public bool AutoDownloadGameUpdates
    {
        get => _autoDownloadGameUpdates;
        set => this.RaiseAndSetIfChanged(ref _autoDownloadGameUpdates, value);
    }
    private bool _autoDownloadLauncherUpdates;
    public bool AutoDownloadLauncherUpdates
    {
        get => _autoDownloadLauncherUpdates;
        set => this.RaiseAndSetIfChanged(ref _autoDownloadLauncherUpdates, value);
    }
    private bool _rememberWindowPosition = true;
    public bool RememberWindowPosition
    {
        get => _rememberWindowPosition;
        set => this.RaiseAndSetIfChanged(ref _rememberWindowPosition, value);
    }
    private bool _alwaysOnTop;
    public bool AlwaysOnTop
    {
        get => _alwaysOnTop;
        set => this.RaiseAndSetIfChanged(ref _alwaysOnTop, value);
    }
    private bool _minimizeToTray;
    public bool MinimizeToTray
    {
        get => _minimizeToTray;
        set => this.RaiseAndSetIfChanged(ref _minimizeToTray, value);
    }
    private bool _saveLogsToFile = true;
    public bool SaveLogsToFile
    {
        get => _saveLogsToFile;
        set => this.RaiseAndSetIfChanged(ref _saveLogsToFile, value);
    }
    private bool _clearOldLogs = true;
    public bool ClearOldLogs
    {
        get => _clearOldLogs;
        set => this.RaiseAndSetIfChanged(ref _clearOldLogs, value);
    }
    private string _settingsTitleText = "";
    private string _gamePathLabelText = "";
    private string _browseButtonText = "";
    private string _downloadLimitLabelText = "";
    private string _autoUpdateLabelText = "";
    private string _saveButtonText = "";
    private string _cancelButtonText = "";
    public string SettingsTitleText
    {
        get => _settingsTitleText;
        set => this.RaiseAndSetIfChanged(ref _settingsTitleText, value);
    }
    public string GamePathLabelText
    {
        get => _gamePathLabelText;
        set => this.RaiseAndSetIfChanged(ref _gamePathLabelText, value);
    }
    public string BrowseButtonText
    {
        get => _browseButtonText;
        set => this.RaiseAndSetIfChanged(ref _browseButtonText, value);
    }
    public string DownloadLimitLabelText
    {
        get => _downloadLimitLabelText;
        set => this.RaiseAndSetIfChanged(ref _downloadLimitLabelText, value);
    }
    public string AutoUpdateLabelText
    {
        get => _autoUpdateLabelText;
        set => this.RaiseAndSetIfChanged(ref _autoUpdateLabelText, value);
    }
    public string SaveButtonText
    {
        get => _saveButtonText;
        set => this.RaiseAndSetIfChanged(ref _saveButtonText, value);
    }
    public string CancelButtonText
    {
        get => _cancelButtonText;
        set => this.RaiseAndSetIfChanged(ref _cancelButtonText, value);
    }
    /// <summary>
    /// These commands are assigned in InitializeCommands from the constructor, which is why they
    /// start as null!.
    /// </summary>
    public ReactiveCommand<Unit, Unit> BrowseGamePathCommand { get; private set; } = null!;
    public ReactiveCommand<Unit, Unit> ResetToDefaultCommand { get; private set; } = null!;
    public ReactiveCommand<Unit, Unit> CancelCommand { get; private set; } = null!;
    public ReactiveCommand<Unit, Unit> SaveCommand { get; private set; } = null!;
    /// <summary>
    /// Not created here; it has a public setter and is left to the owner to assign.
    /// </summary>
    public ReactiveCommand<Unit, Unit> NavigateBack { get; set; } = null!;

    public SettingsViewModel(
        IConfigManager configManager,
        ILanguageManager languageManager,
        IGameProfileService gameProfileService,
        ILogger<SettingsViewModel> logger)
    {
        _configManager = configManager ?? throw new ArgumentNullException(nameof(configManager));
        _languageManager = languageManager ?? throw new ArgumentNullException(nameof(languageManager));
        _gameProfileService = gameProfileService ?? throw new ArgumentNullException(nameof(gameProfileService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Until SetProfile is called, the screen edits the profile that is current at construction
        // time.
        _selectedProfileId = _gameProfileService.CurrentProfile.Id;

        // Assigns each command before the constructor returns, so a binding never sees a null
        // command.
        InitializeCommands();

        // Writes the backing fields directly, so no change notifications are raised during
        // construction. Later updates go through the setters in OnLanguageChanged.
        _settingsTitleText = _languageManager.SettingsTitle;
        _gamePathLabelText = _languageManager.GamePathLabel;
        _browseButtonText = _languageManager.BrowseButton;
        _downloadLimitLabelText = _languageManager.DownloadLimitLabel;
        _autoUpdateLabelText = _languageManager.AutoUpdateLabel;
        _saveButtonText = _languageManager.SaveButton;
        _cancelButtonText = _languageManager.CancelButton;

        // Keeps labels and the version text in step with the active language.
        _languageManager.LanguageChanged += OnLanguageChanged;
    }

    /// <summary>
    /// Устанавливает профиль, настройки которого редактируются.
    /// </summary>
    public void SetProfile(string profileId)
    {
        // A blank or whitespace id falls back to the current profile. Nothing is reloaded here, so
        // ReloadSettingsAsync must be called afterwards to show that profile's values.
        _selectedProfileId = string.IsNullOrWhiteSpace(profileId)
            ? _gameProfileService.CurrentProfile.Id
            : profileId;
    }

    private void InitializeCommands()
    {
        BrowseGamePathCommand = ReactiveCommand.CreateFromTask(BrowseGamePathAsync);
        ResetToDefaultCommand = ReactiveCommand.Create(ResetToDefault);
        CancelCommand = ReactiveCommand.Create(Cancel);
        SaveCommand = ReactiveCommand.CreateFromTask(SaveAsync);
    }

    /// <summary>
    /// Перезагружает настройки из конфигурации.
    /// </summary>
    public async Task ReloadSettingsAsync()
    {
        // LoadSettingsAsync catches every exception, so awaiting this completes normally even if
        // reading the config fails.
        await LoadSettingsAsync();
    }

    private async Task LoadSettingsAsync()
    {
        try
        {
            // GetConfig is synchronous. Task.FromResult only wraps its result, so the read runs on
            // the caller's thread.
            _originalConfig = await Task.FromResult(_configManager.GetConfig());
            _workingConfig = _originalConfig.Clone();

            GamePath = GetGamePathForSelectedProfile(_workingConfig);
            // Missing config sections fall back to the same values that ResetToDefault uses.
            AutoDetectSteamPath = _workingConfig.GameSettings?.AutoDetectSteamPath ?? true;
            LaunchThroughSteam = _workingConfig.GameSettings?.LaunchThroughSteam ?? false;

            // The version comes from the selected profile's entry in the working copy, not from
            // the snapshot.
            var entry = LauncherConfig.GetOrCreateGameProfileEntry(_workingConfig, _selectedProfileId);
            var displayVersion = entry.GameVersion;

            if (string.IsNullOrWhiteSpace(displayVersion))
                displayVersion = _languageManager.NotDetermined;

            // The localized "Version" text is built with either the stored version or the
            // localized "not determined" text.
            CurrentGameVersion = _languageManager.GetString("Version", displayVersion);
            AutoCheckUpdates = _workingConfig.UpdateSettings?.AutoCheck ?? true;
            AutoDownloadGameUpdates = _workingConfig.UpdateSettings?.AutoDownloadGame ?? false;
            AutoDownloadLauncherUpdates = _workingConfig.UpdateSettings?.AutoDownloadLauncher ?? false;
            // A stored speed that matches no table entry shows as unlimited; see SpeedToIndex.
            DownloadLimitIndex = SpeedToIndex(_workingConfig.UpdateSettings?.MaxDownloadSpeedKbps ?? 0);
            RememberWindowPosition = _workingConfig.WindowSettings?.RememberPosition ?? true;
            AlwaysOnTop = _workingConfig.WindowSettings?.AlwaysOnTop ?? false;
            MinimizeToTray = _workingConfig.WindowSettings?.MinimizeToTray ?? false;
            SaveLogsToFile = _workingConfig.LoggingSettings?.SaveToFile ?? true;
            ClearOldLogs = _workingConfig.LoggingSettings?.ClearOldLogs ?? true;

            _logger.LogInformation("Settings loaded successfully");
        }
        catch (Exception ex)
        {
            // A failure part-way leaves the properties set before the exception and keeps the old
            // values for the rest.
            _logger.LogError(ex, "Error loading settings");
        }
    }

    private async Task<bool> ValidateGamePathAsync(string gamePath)
    {
        // A blank path is rejected without touching the file system.
        if (string.IsNullOrWhiteSpace(gamePath))
            return false;

        // Runs the directory checks on a pool thread so the UI thread is not blocked by disk
        // access.
        return await Task.Run(() =>
        {
            try
            {
                if (!Directory.Exists(gamePath))
                {
                    _logger.LogWarning("Game directory does not exist: {Path}", gamePath);
                    return false;
                }

                // Загружаем профиль выбранной игры и делегируем ему проверку пути.
                var profile = GameProfileRegistry.GetById(_selectedProfileId);
                if (!profile.IsValidGameDirectory(gamePath))
                {
                    _logger.LogWarning("Directory does not contain {Game}: {Path}",
                        profile.Name, gamePath);
                    return false;
                }

                _logger.LogInformation("Game path is valid: {Path}", gamePath);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error validating game path: {Path}", gamePath);
                return false;
            }
        });
    }

    private async Task BrowseGamePathAsync()
    {
        try
        {
            // The picker needs a top-level window. Outside the classic desktop lifetime, or with
            // no main window, topLevel is null and no dialog opens.
            var topLevel = TopLevel.GetTopLevel((Avalonia.Application.Current?.ApplicationLifetime
                as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow);

            if (topLevel != null)
            {
                var result = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
                {
                    Title = _languageManager.SelectGameFolder,
                    AllowMultiple = false
                });

                // An empty result means the user closed the picker without choosing a folder.
                if (result.Count > 0)
                {
                    var selectedPath = result[0].Path.LocalPath;
                    // Validation only chooses the log level. The path is assigned either way, so a
                    // folder the profile does not recognize can still be saved.
                    if (await ValidateGamePathAsync(selectedPath))
                    {
                        GamePath = selectedPath;
                        _logger.LogInformation("Valid game path selected: {GamePath}", GamePath);
                    }
                    else
                    {
                        _logger.LogWarning("Selected path does not contain the game: {Path}", selectedPath);
                        GamePath = selectedPath;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error selecting game path");
        }
    }

    /// <summary>
    /// Resets only the bound properties; nothing is persisted until Save. An empty GamePath saved
    /// afterwards clears the selected profile's install path.
    /// </summary>
    private void ResetToDefault()
    {
        try
        {
            GamePath = "";
            AutoDetectSteamPath = true;
            LaunchThroughSteam = false;
            AutoCheckUpdates = true;
            AutoDownloadGameUpdates = false;
            AutoDownloadLauncherUpdates = false;
            DownloadLimitIndex = 0;
            RememberWindowPosition = true;
            AlwaysOnTop = false;
            MinimizeToTray = false;
            SaveLogsToFile = true;
            ClearOldLogs = true;

            _logger.LogInformation("Settings reset to defaults");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error resetting settings");
        }
    }

    /// <summary>
    /// Edits are not rolled back here. The properties keep the unsaved values until the next
    /// ReloadSettingsAsync.
    /// </summary>
    private void Cancel()
    {
        CloseRequested?.Invoke(this, false);
    }

    private async Task SaveAsync()
    {
        // Taken from the snapshot of the last load or save, not from the config as it is now.
        var oldGamePath = GetGamePathForSelectedProfile(_originalConfig);
        var newGamePath = GamePath ?? string.Empty;

        try
        {
            // The edited fields are applied inside a callback on the config object the manager
            // passes in, rather than by saving _workingConfig, so settings this screen does not
            // show are not copied from the snapshot.
            await _configManager.MutateAndSaveConfigAsync(cfg => ApplyUserEditedFieldsToConfig(cfg, newGamePath));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving settings");
            // On failure no event is raised and the screen stays open, so the user can retry.
            return;
        }

        _logger.LogInformation("Settings saved successfully");

        // Если путь игры изменился — уведомляем подписчиков.
        if (!string.Equals(oldGamePath, newGamePath, LauncherConfig.InstallPathComparison))
        {
            _logger.LogInformation(
                "Game path changed for profile {ProfileId}: {OldPath} -> {NewPath}",
                _selectedProfileId, oldGamePath, newGamePath);
            GamePathChanged?.Invoke(this, (_selectedProfileId, newGamePath));
        }

        // Обновляем локальное состояние до сохранённого
        _originalConfig = _configManager.GetConfig();
        _workingConfig = _originalConfig.Clone();

        CloseRequested?.Invoke(this, true);
    }

    /// <summary>
    /// Применяет значения всех пользовательских полей VM в переданный конфиг.
    /// Используется в <see cref="SaveAsync"/> через <c>MutateAndSaveConfigAsync</c>.
    /// </summary>
    private void ApplyUserEditedFieldsToConfig(LauncherConfig target, string newGamePath)
    {
        // Missing sections are created first so the assignments below cannot dereference null.
        target.GameSettings ??= new GameSettings();
        target.GameProfiles ??= new Dictionary<string, GameProfileConfigEntry>(StringComparer.Ordinal);

        // UseCustomPath is derived from all profiles, not just the selected one. For example,
        // clearing this profile's path still leaves it true if another profile has a non-blank
        // install path.
        LauncherConfig.SetInstallPathForProfile(target, _selectedProfileId, newGamePath);
        target.GameSettings.UseCustomPath = target.GameProfiles.Values.Any(
            e => !string.IsNullOrWhiteSpace(e.InstallPath));
        target.GameSettings.AutoDetectSteamPath = AutoDetectSteamPath;
        target.GameSettings.LaunchThroughSteam = LaunchThroughSteam;

        target.UpdateSettings ??= new UpdateSettings();
        target.UpdateSettings.AutoCheck = AutoCheckUpdates;
        target.UpdateSettings.AutoDownloadGame = AutoDownloadGameUpdates;
        target.UpdateSettings.AutoDownloadLauncher = AutoDownloadLauncherUpdates;
        // The index is stored as KB/s; for example, index 5 (2 MB/s) is written as 2048.
        target.UpdateSettings.MaxDownloadSpeedKbps = IndexToSpeedKbps(DownloadLimitIndex);

        target.WindowSettings ??= new WindowSettings();
        target.WindowSettings.RememberPosition = RememberWindowPosition;
        target.WindowSettings.AlwaysOnTop = AlwaysOnTop;
        target.WindowSettings.MinimizeToTray = MinimizeToTray;

        target.LoggingSettings ??= new LoggingSettings();
        target.LoggingSettings.SaveToFile = SaveLogsToFile;
        target.LoggingSettings.ClearOldLogs = ClearOldLogs;
    }

    private string GetGamePathForSelectedProfile(LauncherConfig? config)
    {
        // A null config yields an empty path, which SaveAsync then compares with the new path.
        if (config == null) return string.Empty;
        return LauncherConfig.GetGamePathForProfile(config, _selectedProfileId);
    }

    /// <summary>
    /// Uses the setters, unlike the constructor, so bound labels refresh on a language change.
    /// </summary>
    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        SettingsTitleText = _languageManager.SettingsTitle;
        GamePathLabelText = _languageManager.GamePathLabel;
        BrowseButtonText = _languageManager.BrowseButton;
        DownloadLimitLabelText = _languageManager.DownloadLimitLabel;
        AutoUpdateLabelText = _languageManager.AutoUpdateLabel;
        SaveButtonText = _languageManager.SaveButton;
        CancelButtonText = _languageManager.CancelButton;

        // После смены языка заново формируем отображаемую версию игры,
        // чтобы применить новый язык к уже установленным значениям.

        try
        {
            // Reads the manager's current config rather than _workingConfig, so the version text
            // reflects the latest saved state.
            var entry = LauncherConfig.GetOrCreateGameProfileEntry(
                _configManager.GetConfig(),
                _selectedProfileId);
            var displayVersion = entry.GameVersion;
            if (string.IsNullOrWhiteSpace(displayVersion))
                displayVersion = _languageManager.NotDetermined;

            // Only InvalidOperationException is caught here. Any other exception propagates to
            // whoever raised LanguageChanged.
            CurrentGameVersion = _languageManager.GetString("Version", displayVersion);
        }
        catch (InvalidOperationException)
        {
            // Менеджер конфигурации недоступен — просто оставляем предыдущее значение.
        }
    }
}
