/*
 * Drives the launcher's main window. It owns the launcher and settings child view models, both
 * created once in the constructor, and the navigation commands switch CurrentView between them.
 * The profile service owns game profile selection; this class listens to its ProfileChanged event
 * and mirrors each change into the tab selection, the background bitmap and the visibility of the
 * community links. Language flows between the CurrentLang combo box, the language manager and the
 * saved config, using direct field writes where no save should happen. The constructor starts
 * InitializeAsync without awaiting it; that method loads the config, applies the saved language
 * and profile, and sets IsReady only if loading succeeded.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reactive;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using LanriNor.Launcher.Interfaces;
using LanriNor.Launcher.Models;
using LanriNor.Launcher.Services;

namespace LanriNor.Launcher.ViewModels;

public class ShellWindowViewModel : ReactiveObject
{
    // Сервисы
    private readonly IConfigManager            _configManager;
    private readonly IUpdateEngine             _updateEngine;
    private readonly ILanguageManager          _languageManager;
    private readonly ILauncherCore             _launcherCore;
    private readonly ILoggerFactory            _loggerFactory;
    private readonly ILogger<ShellWindowViewModel> _logger;
    private readonly HttpClient                _httpClient;
    private readonly IGameProfileService       _gameProfileService;

    // Активный вид — Launcher или Settings
    private ReactiveObject? _currentView;
    /// <summary>
    /// The setter also raises IsHeaderNavigationEnabled, because that value is computed from
    /// _currentView.
    /// </summary>
    public  ReactiveObject? CurrentView
    {
        get => _currentView;
        private set
        {
            this.RaiseAndSetIfChanged(ref _currentView, value);
            this.RaisePropertyChanged(nameof(IsHeaderNavigationEnabled));
        }
    }

    /// <summary>False while Settings is the active view or while initialization has not completed successfully.</summary>
    public bool IsHeaderNavigationEnabled => IsReady && !ReferenceEquals(_currentView, Settings);

    // Дочерние ViewModel'и — создаются один раз, живут в течение всей сессии
    public MainWindowViewModel Launcher { get; }
    public SettingsViewModel   Settings { get; }

    // Команды навигации — только переключают CurrentView, VM не пересоздают
    public ReactiveCommand<Unit, Unit> ToSettingsCmd { get; }
    public ReactiveCommand<Unit, Unit> ToLauncherCmd { get; }

    /// <summary>
    /// Holds one tab per GameProfileRegistry.All entry, filled in the constructor;
    /// OnServiceProfileChanged updates only IsSelected.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<GameTabItem> GameTabs { get; } = new();

    /// <summary>
    /// These display codes are the only values ToDisplayLangCode can return.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<string> Languages { get; } = new()
    {
        "RU","EN"
    };

    /// <summary>
    /// Stays "RU" until ApplyInitialLanguage reads the config.
    /// </summary>
    private string _currentLang = "RU";
    /// <summary>Display-код языка ("RU"/"EN"); при изменении вызывается ToggleLanguageAsync.</summary>
    public string CurrentLang 
    { 
        get => _currentLang; 
        // A save happens only when the combo box picks a different code. ToggleLanguageAsync runs
        // unawaited and catches its own errors. ApplyInitialLanguage and OnLanguageChanged write
        // _currentLang directly, which skips this setter, so restoring or echoing a language never
        // writes the config again.
        set 
        {
            if (_currentLang != value) // Проверяем, действительно ли значение изменилось
            {
                _currentLang = value;
                // Устанавливаем язык интерфейса и сохраняем в конфигурацию
                this.RaisePropertyChanged(nameof(CurrentLang));
                _ = ToggleLanguageAsync();
            }
        }
    }

    // Состояние готовности (после инициализации)
    private bool _isReady;
    /// <summary>True after InitializeAsync has loaded the configuration; stays false if loading failed.</summary>
    public bool IsReady
    {
        get => _isReady;
        // Also raises IsHeaderNavigationEnabled, which returns false while IsReady is false.
        private set
        {
            this.RaiseAndSetIfChanged(ref _isReady, value);
            this.RaisePropertyChanged(nameof(IsHeaderNavigationEnabled));
        }
    }
    
    private double _scaleFactor = 1.0;

public double ScaleFactor
{
    get => _scaleFactor;
    private set => this.RaiseAndSetIfChanged(ref _scaleFactor, value);
}

public string Version => string.Format(_languageManager.VersionFormat, System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0");

    /// <summary>Whether to minimize to tray instead of closing the window. False if the persisted config is unavailable.</summary>
    public bool MinimizeToTrayOnClose
    {
        // GetConfig throws InvalidOperationException before LoadConfigAsync has succeeded, and
        // that case reads as false.
        get
        {
            try
            {
                return _configManager.GetConfig().WindowSettings?.MinimizeToTray ?? false;
            }
            catch (System.InvalidOperationException)
            {
                return false;
            }
        }
    }

    /// <summary>Whether to persist the window position and size across launcher restarts. False if the persisted config is unavailable.</summary>
    public bool RememberWindowPosition
    {
        get
        {
            try
            {
                return _configManager.GetConfig().WindowSettings?.RememberPosition ?? false;
            }
            catch (System.InvalidOperationException)
            {
                return false;
            }
        }
    }

    /// <summary>Returns the persisted window settings, or defaults when config is not yet loaded.</summary>
    public bool TryGetWindowSettings(out WindowSettings settings)
    {
        // Returns true whenever a config is loaded, even if it has no WindowSettings and a new
        // default instance is handed back.
        try
        {
            settings = _configManager.GetConfig().WindowSettings ?? new WindowSettings();
            return true;
        }
        catch (System.InvalidOperationException)
        {
            settings = new WindowSettings();
            return false;
        }
    }

    /// <summary>Persist last shell window placement. Touch only the four WindowSettings position fields.</summary>
    public async Task SaveWindowPlacementAsync(double width, double height, double positionX, double positionY)
    {
        // Zero or negative sizes are dropped before the config is touched, so a collapsed window
        // is never saved.
        if (width <= 0 || height <= 0)
            return;

        try
        {
            // The RememberPosition flag is read from a config copy; when it is off, nothing is
            // written.
            var cfg = _configManager.GetConfig().WindowSettings ?? new WindowSettings();
            if (!cfg.RememberPosition)
                return;

            // MutateAndSaveConfigAsync applies this lambda to both a copy and the cache, so it
            // sets only absolute values and gives the same result each time.
            await _configManager.MutateAndSaveConfigAsync(c =>
            {
                c.WindowSettings ??= new WindowSettings();
                c.WindowSettings.Width     = width;
                c.WindowSettings.Height    = height;
                c.WindowSettings.PositionX = positionX;
                c.WindowSettings.PositionY = positionY;
            });
        }
        catch (System.InvalidOperationException ex)
        {
            _logger.LogWarning(ex, "Window placement was not saved because configuration is not loaded");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving window placement");
        }
    }

    public ReactiveCommand<Unit, Unit> DiscordCmd { get; }
    
    public ReactiveCommand<Unit, Unit> WebLinkCmd { get; }
    public ReactiveCommand<Unit, Unit> TelegramCmd { get; }

    /// <summary>
    /// Holds the registry default until the service raises ProfileChanged; only
    /// OnServiceProfileChanged assigns it afterwards.
    /// </summary>
    private GameProfile _selectedGameProfile = GameProfileRegistry.PelbelixGG;

    /// <summary>Currently selected game profile; setter delegates to <see cref="IGameProfileService.SelectProfile"/>.</summary>
    public GameProfile SelectedGameProfile
    {
        get => _selectedGameProfile;
        // Does not store the value; it asks the service to select it, and the field, tabs and
        // background change when the service raises ProfileChanged. A null value selects
        // PelbelixGG.
        set
        {
            var resolved = value ?? GameProfileRegistry.PelbelixGG;
            _gameProfileService.SelectProfile(resolved.Id);
        }
    }

    private Bitmap? _backgroundImage;
    /// <summary>Background image of the current profile; bound directly on MainWindow.</summary>
    public Bitmap? BackgroundImage
    {
        get => _backgroundImage;
        private set => this.RaiseAndSetIfChanged(ref _backgroundImage, value);
    }

    /// <summary>
    /// The three link flags start visible; ApplyGameProfile hides each one whose profile URL is
    /// blank.
    /// </summary>
    private bool _telegramLinkVisible = true;
    public bool TelegramLinkVisible
    {
        get => _telegramLinkVisible;
        private set => this.RaiseAndSetIfChanged(ref _telegramLinkVisible, value);
    }

    private bool _discordLinkVisible = true;
    public bool DiscordLinkVisible
    {
        get => _discordLinkVisible;
        private set => this.RaiseAndSetIfChanged(ref _discordLinkVisible, value);
    }

    private bool _webLinkVisible = true;
    public bool WebLinkVisible
    {
        get => _webLinkVisible;
        private set => this.RaiseAndSetIfChanged(ref _webLinkVisible, value);
    }

    /// <summary>Recalculates the scale factor relative to the 1280x720 base layout.</summary>
    public void UpdateScale(double width, double height)
    {
        // Zero or negative sizes leave the current scale in place.
        if (width <= 0 || height <= 0)
            return;

        // Taking the smaller ratio keeps the 1280x720 layout inside both dimensions: 1920x1080
        // gives 1.5 and 1.5, so 1.5; 1920x720 gives 1.5 and 1.0, so 1.0.
        var scaleX = width / 1280.0;
        var scaleY = height / 720.0;
        ScaleFactor = Math.Min(scaleX, scaleY);
    }

    /// <summary>
    /// Order matters here. The ProfileChanged subscription comes before the children are built, the
    /// commands come before they are handed to the children, and InitializeAsync starts last, once
    /// everything it touches exists.
    /// </summary>
    public ShellWindowViewModel(
        IConfigManager      configManager, 
        IUpdateEngine       updateEngine, 
        ILanguageManager    languageManager,
        ILauncherCore       launcherCore,
        ILoggerFactory      loggerFactory,
        HttpClient          httpClient,
        IGameProfileService gameProfileService)
    {
        _configManager = configManager ?? throw new ArgumentNullException(nameof(configManager));
        _updateEngine = updateEngine ?? throw new ArgumentNullException(nameof(updateEngine));
        _languageManager = languageManager ?? throw new ArgumentNullException(nameof(languageManager));
        _launcherCore = launcherCore ?? throw new ArgumentNullException(nameof(launcherCore));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _logger = loggerFactory.CreateLogger<ShellWindowViewModel>();
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _gameProfileService = gameProfileService ?? throw new ArgumentNullException(nameof(gameProfileService));

        // Subscribe to cross-profile service so SelectedGameProfile stays in lockstep with selection
        _gameProfileService.ProfileChanged += OnServiceProfileChanged;

        // Создаём дочерние VM с явными ILogger<T> (разрешение контекстным типам ILogger<MainWindowViewModel> / <SettingsViewModel>)
        var launcherLogger = loggerFactory.CreateLogger<MainWindowViewModel>();
        // Both children share the same config, language and profile service instances as this
        // shell, so their changes are visible here.
        Launcher = new MainWindowViewModel(configManager, updateEngine, languageManager, launcherCore, launcherLogger, _httpClient, _gameProfileService);

        var settingsLogger = loggerFactory.CreateLogger<SettingsViewModel>();
        Settings = new SettingsViewModel(configManager, languageManager, _gameProfileService, settingsLogger);
        Settings.SetProfile(_gameProfileService.CurrentProfile.Id);
        
        // Launcher is the first view; Settings is only shown through ToSettingsCmd.
        CurrentView = Launcher;

        // Settings is synced to the current profile and reloaded before the switch, so the view
        // appears only after ReloadSettingsAsync finishes.
        ToSettingsCmd = ReactiveCommand.CreateFromTask(async () =>
        {
            Settings.SetProfile(_gameProfileService.CurrentProfile.Id);
            await Settings.ReloadSettingsAsync();
            CurrentView = Settings;
        });
        ToLauncherCmd = ReactiveCommand.Create(() =>
        {
            CurrentView = Launcher;
        });

        // The children navigate through these shared commands instead of changing CurrentView
        // themselves.
        Launcher.NavigateToSettings = ToSettingsCmd;
        Settings.NavigateBack = ToLauncherCmd;
        Settings.CloseRequested += (_, _) => { CurrentView = Launcher; };
        Settings.GamePathChanged += OnSettingsGamePathChanged;
        // Each URL is read from the current profile when the command runs, not when it is created,
        // so switching profiles needs no new commands.
        DiscordCmd = ReactiveCommand.Create(() => OpenUrl(_gameProfileService.CurrentProfile.DiscordUrl));
        WebLinkCmd = ReactiveCommand.Create(() => OpenUrl(_gameProfileService.CurrentProfile.WebsiteUrl));
        TelegramCmd = ReactiveCommand.Create(() => OpenUrl(_gameProfileService.CurrentProfile.TelegramUrl));

        // Language changes made elsewhere, including by ConfigManager during load and save, come
        // back through OnLanguageChanged.
        _languageManager.LanguageChanged += OnLanguageChanged;

        foreach (var profile in GameProfileRegistry.All)
        {
            GameTabs.Add(new GameTabItem(profile, LoadTabIcon(profile.LogoPath)));
        }

        // Apply initial profile and reflect selection on tabs.
        ApplyGameProfile(_gameProfileService.CurrentProfile);
        // Marks the tab that matches _selectedGameProfile, which is the registry default until the
        // first ProfileChanged event.
        SyncTabSelection();

        // Инициализация языка из конфигурации при запуске
        _ = InitializeAsync();
    }

    /// <summary>
    /// Returns null for a blank URI or any asset that fails to open or decode, so the tab is still
    /// created, just without an icon.
    /// </summary>
    private static Bitmap? LoadTabIcon(string avaresUri)
    {
        if (string.IsNullOrWhiteSpace(avaresUri)) return null;
        try
        {
            using var stream = AssetLoader.Open(new Uri(avaresUri));
            return new Bitmap(stream);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// As an async void event handler, it has no caller to receive an exception, so every failure
    /// is caught and logged here.
    /// </summary>
    private async void OnSettingsGamePathChanged(object? sender, (string ProfileId, string Path) args)
    {
        try
        {
            await Launcher.OnGamePathChangedAsync(args.ProfileId, args.Path);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling GamePathChanged for profile {ProfileId}", args.ProfileId);
        }
    }

    private void OnServiceProfileChanged(object? sender, GameProfile profile)
    {
        // The profile being edited is no longer the active one — return to Launcher.
        if (ReferenceEquals(CurrentView, Settings))
            CurrentView = Launcher;

        // The view switch comes first, then the field, the Settings profile and the change
        // notification, so bindings read the new profile before the background and tabs refresh.
        _selectedGameProfile = profile;
        Settings.SetProfile(profile.Id);
        this.RaisePropertyChanged(nameof(SelectedGameProfile));
        ApplyGameProfile(profile);
        SyncTabSelection();
    }

    /// <summary>
    /// Profile ids are compared ordinally, so case differences count as different ids.
    /// </summary>
    private void SyncTabSelection()
    {
        foreach (var tab in GameTabs)
            tab.IsSelected = string.Equals(tab.Profile.Id, _selectedGameProfile.Id, StringComparison.Ordinal);
    }

    /// <summary>
    /// Runs unawaited from the constructor. The language is applied before the profile, and IsReady
    /// is set last, so header navigation stays disabled until both steps have run.
    /// </summary>
    private async Task InitializeAsync()
    {
        // Ошибка загрузки конфигурации не прерывает инициализацию: применяются значения по умолчанию, но IsReady остаётся false.
        LauncherConfig? config = null;
        try
        {
            config = await _configManager.LoadConfigAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Не удалось загрузить конфигурацию: селектор языка и вкладки игр останутся заблокированы");
        }

        ApplyInitialLanguage(config);
        ApplyInitialGameProfile(config);

        IsReady = config != null;
    }

    private void ApplyInitialLanguage(LauncherConfig? config)
    {
        try
        {
            // Falls back to "ru" when the config or its Language is null. For example, "en"
            // becomes CultureInfo("en"), which maps to "EN"; "de" maps to "RU".
            var settingsLanguage = config?.Language ?? "ru";

            _languageManager.ChangeLanguage(settingsLanguage);
            _currentLang = ToDisplayLangCodeFromConfig(settingsLanguage);
            this.RaisePropertyChanged(nameof(CurrentLang));
            
            _logger.LogInformation("Язык инициализирован: {Language}", settingsLanguage);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка инициализации языка, используется язык по умолчанию");
            // If applying the configured language throws, the code resets to "ru" and updates the
            // combo box to match.
            _languageManager.ChangeLanguage("ru");
            _currentLang = "RU";
            this.RaisePropertyChanged(nameof(CurrentLang));
        }
    }

    private void ApplyInitialGameProfile(LauncherConfig? config)
    {
        try
        {
            var selectedGameId = config?.SelectedGameId;
            // Hands the saved id to the service, or PelbelixGG's id when none is stored; what an
            // unknown id does is left to the service.
            _gameProfileService.SelectProfile(selectedGameId ?? GameProfileRegistry.PelbelixGG.Id);
            _logger.LogInformation("Профиль игры инициализирован: {ProfileId}", _gameProfileService.CurrentProfile.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка инициализации профиля игры");
        }
    }

    private void ApplyGameProfile(GameProfile profile)
    {
        // The new bitmap is loaded before the old one is replaced, and the old one is disposed
        // only after the property points elsewhere, so the binding never sees a disposed bitmap.
        // If loading fails, the background becomes null.
        var bg = profile.BackgroundImagePath;
        Bitmap? newBackground = null;
        try
        {
            using var stream = AssetLoader.Open(new Uri(bg));
            newBackground = new Bitmap(stream);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось загрузить фон для профиля {ProfileId}", profile.Id);
        }

        var previous = BackgroundImage;
        BackgroundImage = newBackground;
        previous?.Dispose();

        // These flags also gate the link buttons; OpenUrl ignores blank URLs as well.
        TelegramLinkVisible = !string.IsNullOrWhiteSpace(profile.TelegramUrl);
        DiscordLinkVisible  = !string.IsNullOrWhiteSpace(profile.DiscordUrl);
        WebLinkVisible      = !string.IsNullOrWhiteSpace(profile.WebsiteUrl);
    }

    private async Task ToggleLanguageAsync()
    {
        try
        {
            // Новый выбор пользователя записываем в конфиг, чтобы после перезапуска он применялся при старте
            var newLanguage = _currentLang.ToLower();
            _logger.LogInformation("Переключение языка на: {Language}", newLanguage);

            // Устанавливаем язык интерфейса через LanguageManager
            _languageManager.ChangeLanguage(newLanguage);

            // The interface language switches first; if the save then fails, the switch stays in
            // effect and the error is only logged.
            await _configManager.MutateAndSaveConfigAsync(c => c.Language = newLanguage);
            _logger.LogInformation("Язык сохранен в конфигурацию: {Language}", newLanguage);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error switching language");
        }
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // Keeps the combo box in line when the language changes elsewhere. The field is written
        // directly so no new save starts.
        var expected = ToDisplayLangCode(_languageManager.CurrentCulture);
        if (_currentLang != expected)
        {
            _currentLang = expected;
            this.RaisePropertyChanged(nameof(CurrentLang));
        }
        this.RaisePropertyChanged(nameof(Version));
        _logger.LogInformation("Язык интерфейса обновлен в ShellWindow: {Language}", expected);
    }

    /// <summary>Maps LanguageManager.CurrentCulture to the display code used by the ComboBox binding.</summary>
    private static string ToDisplayLangCode(CultureInfo culture) =>
        culture.TwoLetterISOLanguageName.ToUpperInvariant() switch
        {
            "RU" => "RU",
            "EN" => "EN",
            _    => "RU"
        };

    private static string ToDisplayLangCodeFromConfig(string language)
    {
        try
        {
            // CultureInfo throws CultureNotFoundException for an unknown name, which maps to "RU".
            // Any known culture other than Russian or English, such as "de-DE", also maps to "RU".
            return ToDisplayLangCode(new CultureInfo(language));
        }
        catch (CultureNotFoundException)
        {
            return "RU";
        }
    }

    private void OpenUrl(string url)
    {
        // Blank URLs are ignored, which matches the hidden link buttons.
        if (string.IsNullOrWhiteSpace(url)) return;
        try
        {
            // UseShellExecute = true hands the URL to the operating system's default handler;
            // without it, Process.Start would try to run the URL as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка открытия URL {Url}", url);
        }
    }
}
