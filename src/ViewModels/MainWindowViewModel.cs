/*
 * Drives the main launcher screen for the selected game profile: its branding, news and player
 * count, a game files check that decides whether the action button installs or plays, and the
 * install or launch itself. The constructor routes profile, language, launcher-state and
 * file-error events onto the UI thread and starts StartAsync. StartAsync initialises the core, may
 * check for a launcher update, then evaluates the game files. Status texts are kept as functions
 * over the language manager, so a language switch only re-raises property names. IsCurrent drops
 * the results of async loads when the profile changed meanwhile.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ReactiveUI;
using LanriNor.Launcher.Interfaces;
using LanriNor.Launcher.Models;

namespace LanriNor.Launcher.ViewModels;

/// <summary>
/// The launcher screen of the current profile: its look, news and server status, the game files
/// check, install or update, and launch. Texts are kept as lookups so they turn with the language.
/// </summary>
public class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Idle width of the action button while the settings button sits beside it; ApplyBusy swaps to
    /// ActionButtonAloneWidth when busy, because the settings button is then hidden.
    /// </summary>
    private const double ActionButtonBesideSettingsWidth = 137.76;
    private const double ActionButtonAloneWidth = 217.47;
    /// <summary>
    /// Rounds only the top-left and bottom-left corners, so the idle button joins the settings
    /// button on its right; the busy button uses ActionButtonAloneCorners, rounded on all sides.
    /// </summary>
    private static readonly CornerRadius ActionButtonBesideSettingsCorners = new(13.99, 0, 0, 13.99);
    private static readonly CornerRadius ActionButtonAloneCorners = new(13.99);

    /// <summary>
    /// Chooses both the label in ActionText and what RunActionAsync does when the button is
    /// pressed.
    /// </summary>
    private enum GameAction
    {
        Install,
        Play
    }

    private readonly IConfigManager _configManager;
    private readonly IUpdateEngine _updateEngine;
    private readonly ILanguageManager _languageManager;
    private readonly ILauncherCore _launcherCore;
    private readonly ILogger<MainWindowViewModel> _logger;
    private readonly HttpClient _httpClient;
    private readonly IGameProfileService _gameProfileService;

    /// <summary>
    /// Stays Install until a check or launch outcome says the game is playable; outcomes that keep
    /// the current choice pass _action back into SetIdle.
    /// </summary>
    private GameAction _action = GameAction.Install;
    /// <summary>
    /// Held as a function so that each read of StatusText asks the language manager again, which
    /// lets OnLanguageChanged translate the current status anew without knowing what it was.
    /// </summary>
    private Func<string> _statusText;
    private Func<string> _serverStatusSuffix;
    /// <summary>
    /// True only while the UpdateAsync call in InstallAsync is running; OnUpdateProgress drops
    /// reports while it is false.
    /// </summary>
    private bool _isUpdating;

    public MainWindowViewModel(
        IConfigManager configManager,
        IUpdateEngine updateEngine,
        ILanguageManager languageManager,
        ILauncherCore launcherCore,
        ILogger<MainWindowViewModel> logger,
        HttpClient httpClient,
        IGameProfileService gameProfileService)
    {
        _configManager = configManager ?? throw new ArgumentNullException(nameof(configManager));
        _updateEngine = updateEngine ?? throw new ArgumentNullException(nameof(updateEngine));
        _languageManager = languageManager ?? throw new ArgumentNullException(nameof(languageManager));
        _launcherCore = launcherCore ?? throw new ArgumentNullException(nameof(launcherCore));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _gameProfileService = gameProfileService ?? throw new ArgumentNullException(nameof(gameProfileService));

        _statusText = () => _languageManager.Initializing;
        _serverStatusSuffix = () => _languageManager.Loading;

        // ReactiveCommand reports that it cannot execute while an earlier run of RunActionAsync is
        // still in progress.
        ActionCommand = ReactiveCommand.CreateFromTask(RunActionAsync);
        OpenProfileWebsiteCommand = ReactiveCommand.Create(() => OpenUrl(_gameProfileService.CurrentProfile.WebsiteUrl));

        // Each handler below is posted to the UI thread, so the bound properties it sets change
        // only there, whichever thread raised the event.
        _gameProfileService.ProfileChanged += (_, profile) => Dispatcher.UIThread.Post(() => OnProfileChanged(profile));
        _languageManager.LanguageChanged += (_, _) => Dispatcher.UIThread.Post(OnLanguageChanged);
        _launcherCore.StateChanged += state => Dispatcher.UIThread.Post(() => OnLauncherStateChanged(state));
        _updateEngine.FileAccessErrorOccurred += (_, e) => Dispatcher.UIThread.Post(() => OnFileAccessError(e));

        // The look comes first because SetIdle paints the action button with ProfileAccentBrush,
        // which is still transparent until ApplyProfileLook sets it.
        ApplyProfileLook(_gameProfileService.CurrentProfile);
        SetIdle();
        // Started without awaiting; StartAsync catches its own start-up failures, and
        // RefreshGameStateAsync logs its own.
        _ = StartAsync();
    }

    /// <summary>
    /// The shell assigns this after construction; RunActionAsync executes it when the profile has
    /// no game folder, so it must be set before the action button is used.
    /// </summary>
    public ReactiveCommand<Unit, Unit> NavigateToSettings { get; set; } = null!;
    public ReactiveCommand<Unit, Unit> ActionCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenProfileWebsiteCommand { get; }

    public string StatusText => _statusText();
    public string ActionText => _action == GameAction.Play ? _languageManager.PlayButton : _languageManager.InstallButton;
    public string ServerStatusPrefix => _languageManager.PlayersOnline;
    public string ServerStatusSuffix => _serverStatusSuffix();
    public string FirstNewsLearnMoreText => _languageManager.GetString("LearnMore");

    private Color _serverStatusColor;
    public Color ServerStatusColor
    {
        get => _serverStatusColor;
        private set => this.RaiseAndSetIfChanged(ref _serverStatusColor, value);
    }

    private Bitmap? _brandingImage;
    public Bitmap? BrandingImage
    {
        get => _brandingImage;
        private set => this.RaiseAndSetIfChanged(ref _brandingImage, value);
    }

    private IBrush _profileAccentBrush = Brushes.Transparent;
    public IBrush ProfileAccentBrush
    {
        get => _profileAccentBrush;
        private set => this.RaiseAndSetIfChanged(ref _profileAccentBrush, value);
    }

    private FontFamily _newsTitleFontFamily = FontFamily.Default;
    public FontFamily NewsTitleFontFamily
    {
        get => _newsTitleFontFamily;
        private set => this.RaiseAndSetIfChanged(ref _newsTitleFontFamily, value);
    }

    private NewsItem? _firstNews;
    public NewsItem? FirstNews
    {
        get => _firstNews;
        private set => this.RaiseAndSetIfChanged(ref _firstNews, value);
    }

    private NewsItem? _secondNews;
    public NewsItem? SecondNews
    {
        get => _secondNews;
        private set => this.RaiseAndSetIfChanged(ref _secondNews, value);
    }

    private NewsItem? _thirdNews;
    public NewsItem? ThirdNews
    {
        get => _thirdNews;
        private set => this.RaiseAndSetIfChanged(ref _thirdNews, value);
    }

    private NewsItem? _fourthNews;
    public NewsItem? FourthNews
    {
        get => _fourthNews;
        private set => this.RaiseAndSetIfChanged(ref _fourthNews, value);
    }

    private double _progressValue;
    public double ProgressValue
    {
        get => _progressValue;
        private set => this.RaiseAndSetIfChanged(ref _progressValue, value);
    }

    private bool _isProgressIndeterminate;
    public bool IsProgressIndeterminate
    {
        get => _isProgressIndeterminate;
        private set => this.RaiseAndSetIfChanged(ref _isProgressIndeterminate, value);
    }

    private double _progressOpacity;
    public double ProgressOpacity
    {
        get => _progressOpacity;
        private set => this.RaiseAndSetIfChanged(ref _progressOpacity, value);
    }

    private bool _isLaunchEnabled;
    public bool IsLaunchEnabled
    {
        get => _isLaunchEnabled;
        private set => this.RaiseAndSetIfChanged(ref _isLaunchEnabled, value);
    }

    private bool _isSettingsButtonVisible;
    public bool IsSettingsButtonVisible
    {
        get => _isSettingsButtonVisible;
        private set => this.RaiseAndSetIfChanged(ref _isSettingsButtonVisible, value);
    }

    private double _actionButtonWidth;
    public double ActionButtonWidth
    {
        get => _actionButtonWidth;
        private set => this.RaiseAndSetIfChanged(ref _actionButtonWidth, value);
    }

    private CornerRadius _playButtonCornerRadius;
    public CornerRadius PlayButtonCornerRadius
    {
        get => _playButtonCornerRadius;
        private set => this.RaiseAndSetIfChanged(ref _playButtonCornerRadius, value);
    }

    private IBrush? _actionButtonBackground;
    public IBrush? ActionButtonBackground
    {
        get => _actionButtonBackground;
        private set => this.RaiseAndSetIfChanged(ref _actionButtonBackground, value);
    }

    /// <summary>
    /// Called by the shell when the settings page saved a new game folder.
    /// </summary>
    public async Task OnGamePathChangedAsync(string profileId, string path)
    {
        _logger.LogInformation("Game folder of {ProfileId} changed to {Path}", profileId, path);
        // A change for any profile other than the current one is only logged; that profile's state
        // is evaluated when it is selected, through OnProfileChanged.
        var profile = _gameProfileService.CurrentProfile;
        if (profile.Id == profileId)
            await RefreshGameStateAsync(profile);
    }

    private async Task StartAsync()
    {
        try
        {
            // If initialisation throws, the launcher update check is skipped, but the game state
            // is still evaluated after the catch.
            await _launcherCore.InitializeAsync();
            var config = _configManager.GetConfig();
            if (config.UpdateSettings.CheckLauncherUpdates)
                await CheckLauncherUpdateAsync(config.UpdateSettings.AutoDownloadLauncher);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Launcher screen failed to start");
        }

        await RefreshGameStateAsync(_gameProfileService.CurrentProfile);
    }

    private async Task CheckLauncherUpdateAsync(bool autoDownload)
    {
        SetStatus(() => _languageManager.CheckingUpdates);
        var handle = await _updateEngine.CheckLauncherUpdateAsync();
        // A null handle means there is no launcher update; the CheckingUpdates status then stays
        // until RefreshGameStateAsync replaces it.
        if (handle == null)
            return;

        if (!autoDownload)
        {
            SetStatus(() => _languageManager.UpdatesFound);
            return;
        }

        // Shows 0% at once, then posts each progress report to the UI thread with its own captured
        // percent; with English active, 55 reads "Downloading launcher update: 55%".
        SetStatus(() => _languageManager.GetString(nameof(ILanguageManager.DownloadingLauncherUpdates), 0));
        await _updateEngine.ApplyLauncherUpdateAsync(handle, percent => Dispatcher.UIThread.Post(() =>
            SetStatus(() => _languageManager.GetString(nameof(ILanguageManager.DownloadingLauncherUpdates), percent))));
    }

    private void OnProfileChanged(GameProfile profile)
    {
        ApplyProfileLook(profile);
        // Started without awaiting; if a check for the previous profile is still running,
        // IsCurrent drops its result.
        _ = RefreshGameStateAsync(profile);
    }

    /// <summary>
    /// Branding, accent and fonts of the profile, and its news and server status.
    /// </summary>
    private void ApplyProfileLook(GameProfile profile)
    {
        // The old bitmap is disposed only after the new one is set, so the view never holds a
        // disposed image; a failed load leaves BrandingImage null.
        var previous = BrandingImage;
        BrandingImage = LoadBitmap(profile.BrandingImagePath);
        previous?.Dispose();

        ProfileAccentBrush = new SolidColorBrush(Color.Parse(profile.AccentColor));
        NewsTitleFontFamily = FindResource(profile.NewsTitleFontFamilyKey) as FontFamily ?? FontFamily.Default;
        // A busy button keeps the busy brush and takes the new accent only when ApplyBusy next
        // runs idle; an idle button takes it at once.
        if (IsLaunchEnabled)
            ActionButtonBackground = ProfileAccentBrush;

        // Both loads run unawaited and check IsCurrent before writing, so a quick switch between
        // profiles cannot show the first profile's news or player count.
        _ = LoadNewsAsync(profile);
        _ = LoadPlayersAsync(profile);
    }

    private Bitmap? LoadBitmap(string avaresUri)
    {
        try
        {
            using var stream = AssetLoader.Open(new Uri(avaresUri));
            return new Bitmap(stream);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Image {Uri} could not be loaded", avaresUri);
            return null;
        }
    }

    /// <summary>
    /// Null when no Application is running or no resource has that key; each caller supplies its
    /// own fallback.
    /// </summary>
    private static object? FindResource(string key) =>
        Application.Current is { } app && app.TryFindResource(key, out var value) ? value : null;

    private bool IsCurrent(GameProfile profile) => ReferenceEquals(_gameProfileService.CurrentProfile, profile);

    private async Task LoadNewsAsync(GameProfile profile)
    {
        NewsItem[] items;
        try
        {
            // Task.Run starts the request on the thread pool. A null response, or a failed request
            // or parse, leaves an empty array, so all four news slots are cleared.
            var json = await Task.Run(() => _httpClient.GetStringAsync(profile.NewsApiUrl));
            items = JsonConvert.DeserializeObject<NewsResponse>(json)?.News.ToArray() ?? [];
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "News of {ProfileId} could not be loaded", profile.Id);
            items = [];
        }

        if (!IsCurrent(profile))
            return;

        // ElementAtOrDefault gives null for a missing position: with two items, ThirdNews and
        // FourthNews become null.
        FirstNews = items.ElementAtOrDefault(0);
        SecondNews = items.ElementAtOrDefault(1);
        ThirdNews = items.ElementAtOrDefault(2);
        FourthNews = items.ElementAtOrDefault(3);
    }

    private async Task LoadPlayersAsync(GameProfile profile)
    {
        SetServerStatus(() => _languageManager.Loading, "Clr.LightGray");
        try
        {
            var json = await Task.Run(() => _httpClient.GetStringAsync(profile.PlayersApiUrl));
            // A null parse result is turned into an exception so that it ends in the same red
            // offline state as a failed request.
            var players = JsonConvert.DeserializeObject<PlayersResponse>(json)
                          ?? throw new JsonException("Empty players response");
            if (IsCurrent(profile))
                SetServerStatus(() => players.OnlineCount.ToString(), "Clr.Green");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Players of {ProfileId} could not be loaded", profile.Id);
            if (IsCurrent(profile))
                SetServerStatus(() => _languageManager.ServerOffline, "Clr.Red");
        }
    }

    private void SetServerStatus(Func<string> text, string colorKey)
    {
        _serverStatusSuffix = text;
        this.RaisePropertyChanged(nameof(ServerStatusSuffix));
        ServerStatusColor = FindResource(colorKey) as Color? ?? Colors.Gray;
    }

    private async Task RefreshGameStateAsync(GameProfile profile)
    {
        try
        {
            var config = _configManager.GetConfig();
            var folder = LauncherConfig.GetGamePathForProfile(config, profile.Id);
            if (string.IsNullOrEmpty(folder))
            {
                SetIdle(GameAction.Install, () => _languageManager.GamePathNotSelected);
                return;
            }

            // With automatic checks off, only the directory test decides the button, and no
            // request goes to the update server.
            if (!config.UpdateSettings.AutoCheck)
            {
                if (profile.IsValidGameDirectory(folder))
                    SetIdle(GameAction.Play, () => _languageManager.GameReadyToLaunch);
                else
                    SetIdle(GameAction.Install, () => _languageManager.GameNotFoundInPath);
                return;
            }

            SetBusy(indeterminate: true, () => _languageManager.CheckingGameFiles);
            var context = CreateContext(profile, folder);
            // The integrity check runs on the thread pool; afterwards IsCurrent drops the result
            // if the user switched profile while it ran.
            var result = await Task.Run(() => _updateEngine.EvaluateGameFilesIntegrityAsync(context));
            if (!IsCurrent(profile))
                return;

            if (result.IsValid)
            {
                SetIdle(GameAction.Play, () => _languageManager.GameFilesUpToDate);
            }
            else if (result.RequiresUpdate)
            {
                // Install is set first, so the button already offers Install when auto-download is
                // off or the install fails.
                SetIdle(GameAction.Install, () => _languageManager.GameFilesRequiresUpdate);
                if (config.UpdateSettings.AutoDownloadGame)
                    await InstallAsync(profile, folder);
            }
            else if (result.ErrorKind == GameFilesErrorKind.Connection)
            {
                // A connection error leaves the files unchecked, so the local directory test
                // decides: a folder that passes IsValidGameDirectory still allows Play.
                SetIdle(profile.IsValidGameDirectory(folder) ? GameAction.Play : GameAction.Install,
                    () => _languageManager.GameFilesConnectionErrorDetails);
            }
            else
            {
                SetIdle(GameAction.Install, () => _languageManager.GameFilesVerificationFailed);
            }
        }
        catch (Exception ex)
        {
            // The exception is only logged; the status and button keep whatever state they had
            // when it was thrown.
            _logger.LogError(ex, "Game state of {ProfileId} could not be determined", profile.Id);
        }
    }

    private static UpdateEngineContext CreateContext(GameProfile profile, string folder) => new()
    {
        ProfileId = profile.Id,
        UpdateServerUrl = profile.UpdateServerUrl,
        GameInstallDirectory = folder
    };

    private async Task RunActionAsync()
    {
        var profile = _gameProfileService.CurrentProfile;
        // The folder is read again at click time; without one, the status asks for it and the
        // settings page opens instead.
        var folder = LauncherConfig.GetGamePathForProfile(_configManager.GetConfig(), profile.Id);
        if (string.IsNullOrEmpty(folder))
        {
            SetStatus(() => _languageManager.ErrorGamePathNotSet);
            NavigateToSettings.Execute().Subscribe();
            return;
        }

        if (_action == GameAction.Install)
            await InstallAsync(profile, folder);
        else
            await LaunchAsync(profile, folder);
    }

    private async Task InstallAsync(GameProfile profile, string folder)
    {
        // Set before the update starts so the first progress report is not dropped, and cleared
        // right after it ends so that late reports are dropped.
        _isUpdating = true;
        ProgressValue = 0;
        SetBusy(indeterminate: false, () => _languageManager.GetUpdateProgress(0));

        // The last argument passed to UpdateAsync returns false while this profile's game is
        // running, and the update engine can query it during the update.
        var context = CreateContext(profile, folder);
        // Reports go at Normal, the priority of this await's continuation, so none posted before the end is overtaken by it.
        var outcome = await Task.Run(() => _updateEngine.UpdateAsync(
            context,
            progress => Dispatcher.UIThread.Post(() => OnUpdateProgress(progress), DispatcherPriority.Normal),
            () => !_launcherCore.IsGameRunning(profile)));
        _isUpdating = false;
        _logger.LogInformation("Update of {ProfileId} ended with {Outcome}", profile.Id, outcome);

        switch (outcome)
        {
            // On success the game state is checked again, which replaces this status with the
            // refreshed result and decides between Install and Play.
            case UpdateOutcome.Success:
                SetIdle(_action, () => _languageManager.UpdatesInstalledSuccessfully);
                await RefreshGameStateAsync(profile);
                break;
            case UpdateOutcome.GameRunning:
                SetIdle(_action, () => _languageManager.GameRunning);
                break;
            case UpdateOutcome.ConnectionError:
                SetIdle(_action, () => _languageManager.ConnectionError);
                break;
            default:
                SetIdle(_action, () => _languageManager.ErrorUpdatingGame);
                break;
        }
    }

    private void OnUpdateProgress(UpdateProgress progress)
    {
        // A report that arrives after the update ended is dropped.
        if (!_isUpdating)
            return;

        // With English active, 42 and an estimate of 3 minutes 7 seconds give "Updating: 42%, Time
        // left 00:03:07". The hh specifier shows only the hours component, so whole days are not
        // shown.
        var percent = progress.OverallProgress;
        var remaining = progress.EstimatedTimeRemaining;
        ProgressValue = percent;
        // The text is built inside the function from the captured percent and estimate, so a
        // language switch reformats this report in the new language.
        SetStatus(() => remaining is { } eta
            ? $"{_languageManager.GetUpdateProgress(percent)}, {_languageManager.TimeRemaining} {eta:hh\\:mm\\:ss}"
            : _languageManager.GetUpdateProgress(percent));
    }

    private async Task LaunchAsync(GameProfile profile, string folder)
    {
        SetBusy(indeterminate: true, () => _languageManager.PreparingToLaunch);
        var result = await _launcherCore.LaunchGameAsync(profile, folder);
        if (result == GameLaunchResult.Success)
        {
            // The game may already have exited, and its Ready state have been shown.
            if (_launcherCore.IsGameRunning(profile))
                SetBusy(indeterminate: false, () => _languageManager.GameRunning);
            else
                SetIdle(GameAction.Play, () => _languageManager.GameReadyToLaunch);
            return;
        }

        // Failures keep the current action so the button can be pressed again; a result without
        // its own case shows the generic launch failure.
        SetIdle(_action, result switch
        {
            GameLaunchResult.AnotherGameRunning => () => _languageManager.AnotherGameRunning,
            GameLaunchResult.AlreadyRunning => () => _languageManager.GameAlreadyRunning,
            GameLaunchResult.InvalidInstallation => () => _languageManager.InvalidGamePath,
            GameLaunchResult.ExecutableNotFound => () => _languageManager.GameNotFoundInPath,
            GameLaunchResult.DotNetRuntimeMissing => () => _languageManager.DotNetRuntimeMissingStatus,
            _ => () => _languageManager.GameLaunchFailed
        });
    }

    private void OnLauncherStateChanged(LauncherState state)
    {
        // States of other profiles are ignored, and any status other than GameRunning or Ready
        // leaves the screen unchanged.
        if (state.ProfileId != _gameProfileService.CurrentProfile.Id)
            return;

        if (state.Status == LauncherStatus.GameRunning)
            SetBusy(indeterminate: false, () => _languageManager.GameRunning);
        else if (state.Status == LauncherStatus.Ready)
            SetIdle(GameAction.Play, () => _languageManager.GameReadyToLaunch);
    }

    private void OnFileAccessError(FileAccessErrorEventArgs e)
    {
        _logger.LogWarning("File access error {ErrorType} on {Resource}", e.ErrorType, e.ResourceName);
        // Only the status line changes: the action and busy state stay as they are, and an error
        // type not listed shows the mod text.
        SetStatus(e.ErrorType switch
        {
            FileAccessErrorType.RestoreFile => () => _languageManager.FileAccessErrorRestore,
            FileAccessErrorType.DeleteFile => () => _languageManager.FileAccessErrorDelete,
            FileAccessErrorType.WriteFile => () => _languageManager.FileAccessErrorWrite,
            _ => () => _languageManager.FileAccessErrorMod
        });
    }

    private void OnLanguageChanged()
    {
        // Only properties computed from the language manager need raising; the stored status and
        // server functions then return text in the new language.
        this.RaisePropertyChanged(nameof(StatusText));
        this.RaisePropertyChanged(nameof(ActionText));
        this.RaisePropertyChanged(nameof(ServerStatusPrefix));
        this.RaisePropertyChanged(nameof(ServerStatusSuffix));
        this.RaisePropertyChanged(nameof(FirstNewsLearnMoreText));
    }

    private void SetStatus(Func<string> text)
    {
        _statusText = text;
        this.RaisePropertyChanged(nameof(StatusText));
    }

    private void SetIdle(GameAction action, Func<string> status)
    {
        _action = action;
        this.RaisePropertyChanged(nameof(ActionText));
        SetStatus(status);
        SetIdle();
    }

    /// <summary>
    /// Leaves the status and action as they are; it is called directly only at construction.
    /// </summary>
    private void SetIdle() => ApplyBusy(busy: false, indeterminate: false);

    private void SetBusy(bool indeterminate, Func<string> status)
    {
        SetStatus(status);
        ApplyBusy(busy: true, indeterminate);
    }

    /// <summary>
    /// While busy the settings button is hidden and the action button takes the whole row.
    /// </summary>
    private void ApplyBusy(bool busy, bool indeterminate)
    {
        IsLaunchEnabled = !busy;
        IsProgressIndeterminate = indeterminate;
        ProgressOpacity = busy ? 1 : 0.35;
        IsSettingsButtonVisible = !busy;
        ActionButtonWidth = busy ? ActionButtonAloneWidth : ActionButtonBesideSettingsWidth;
        PlayButtonCornerRadius = busy ? ActionButtonAloneCorners : ActionButtonBesideSettingsCorners;
        // When busy, the brush comes from the Brush.ProfileActionBusy resource if present,
        // otherwise from the accent; idle always uses the accent.
        ActionButtonBackground = busy
            ? FindResource("Brush.ProfileActionBusy") as IBrush ?? ProfileAccentBrush
            : ProfileAccentBrush;
    }

    private void OpenUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        try
        {
            // UseShellExecute lets the operating system open the URL with its default handler. A
            // failure is only logged, and blank URLs never reach this call.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not open {Url}", url);
        }
    }
}
