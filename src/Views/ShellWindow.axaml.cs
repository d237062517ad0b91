/*
 * Runs a custom-drawn launcher window. It keeps the client area at 16:9, handles its own title-bar
 * drag, minimize and close buttons, and edge and corner resizing, and on Windows clips the window
 * to a rounded region. Saved window settings come from the view model and are applied once, after
 * the window has opened and the view model reports IsReady. Closing goes through OnClosing, which
 * may hide the window to the tray, or cancel, save placement asynchronously and then close again
 * with _allowClose set. Handlers and subscriptions attached in the constructor and tray setup are
 * detached in OnClosed.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Platform;
using Avalonia.Reactive;
using Avalonia.VisualTree;
using ReactiveUI;
using Avalonia.Interactivity;
using LanriNor.Launcher.Interfaces;
using LanriNor.Launcher.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace LanriNor.Launcher.Views;

public partial class ShellWindow : Window
{
    /// <summary>
    /// Created only when the app runs under a classic desktop lifetime, so it is null otherwise.
    /// </summary>
    private TrayIcon?     _trayIcon;
    private NativeMenuItem? _trayShowItem;
    private NativeMenuItem? _trayExitItem;
    private ILanguageManager? _trayLanguageManager;
    private IDisposable?  _sizeSubscription;
    private IDisposable?  _windowStateSubscription;
    /// <summary>
    /// Set by the tray Exit item or by app shutdown, and makes OnClosing skip hiding to the tray.
    /// </summary>
    private bool          _isExitRequested;
    /// <summary>
    /// Re-entrancy guard: setting Width and Height inside EnforceAspectRatio can report a new
    /// ClientSize, and while this is set that size is passed through unchanged.
    /// </summary>
    private bool          _isApplyingAspectRatio;
    /// <summary>
    /// Together with _windowSettingsApplied, this gates TryApplyWindowSettings so saved settings
    /// apply only after Opened and only once.
    /// </summary>
    private bool          _isOpened;
    /// <summary>
    /// Once true, OnClosing lets the close go ahead without cancelling; it is set after the
    /// deferred save finishes or on app shutdown.
    /// </summary>
    private bool          _allowClose;
    /// <summary>
    /// Stops a second close request during a pending save from starting another save-and-close run.
    /// </summary>
    private bool          _isSavingWindowSettings;
    private bool          _windowSettingsApplied;
    /// <summary>
    /// Last constrained client size, used as the baseline to tell which dimension the user is
    /// dragging.
    /// </summary>
    private Size          _lastClientSize;
    private ShellWindowViewModel? _shellViewModel;
    /// <summary>
    /// Press flags so that a release only acts when the press also started on the same button.
    /// </summary>
    private bool          _minPressed;
    private bool          _closePressed;
    private const double  WindowAspectRatio = 16.0 / 9.0; // 16:9
    /// <summary>
    /// Width in DIPs of the corner hit zone, measured inward from each edge of the client area.
    /// </summary>
    private const double  CornerResizeZoneDip = 24.0;
    /// <summary>
    /// Radius in DIPs before render scaling and the view model's scale factor; it is doubled into a
    /// diameter for the region.
    /// </summary>
    private const int     WindowCornerRadiusDip = 60;

    /// <summary>
    /// Created once and compared by reference in TryHitCornerForCursor.
    /// </summary>
    private static readonly Cursor TopLeftCornerCursor = new(StandardCursorType.TopLeftCorner);
    private static readonly Cursor TopRightCornerCursor = new(StandardCursorType.TopRightCorner);
    private static readonly Cursor BottomLeftCornerCursor = new(StandardCursorType.BottomLeftCorner);
    private static readonly Cursor BottomRightCornerCursor = new(StandardCursorType.BottomRightCorner);

    public ShellWindow()
    {
        InitializeComponent();
        Closing += OnClosing;
        InitializeTrayIcon();

        // Each client-size change is forced to 16:9, pushed to the view model as the new scale,
        // stored as the next baseline, and used to rebuild the rounded region.
        _sizeSubscription = this.GetObservable(ClientSizeProperty)
            .Subscribe(size =>
            {
                var constrained = EnforceAspectRatio(size);
                if (DataContext is ShellWindowViewModel vm)
                {
                    vm.UpdateScale(constrained.Width, constrained.Height);
                }
                _lastClientSize = constrained;
                ApplyRoundedWindowRegion();
            });

        // A change of window state rebuilds the region, which is removed outside the Normal state.
        _windowStateSubscription = this.GetObservable(WindowStateProperty)
            .Subscribe(_ => ApplyRoundedWindowRegion());

        ScalingChanged += OnScalingChanged;
        // Tunnel routing lets the corner handlers see a pointer press or move before child
        // controls do, so a corner press can be marked handled and turned into a resize.
        AddHandler(PointerPressedEvent, OnChromeCornerPressed, RoutingStrategies.Tunnel);
        AddHandler(PointerMovedEvent, OnChromeCornerMoved, RoutingStrategies.Tunnel);
        DataContextChanged += OnDataContextChanged;
        Opened += ShellWindow_OnOpened;
    }

    private void OnScalingChanged(object? sender, EventArgs e)
    {
        ApplyRoundedWindowRegion();
    }

    /// <summary>
    /// If the view model is already ready, settings apply here; otherwise a later DataContext or
    /// IsReady change applies them.
    /// </summary>
    private void ShellWindow_OnOpened(object? sender, EventArgs e)
    {
        _isOpened = true;
        TryApplyWindowSettings();
        ApplyRoundedWindowRegion();
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // The old view model is detached so it can no longer trigger settings application on this
        // window.
        if (_shellViewModel != null)
        {
            _shellViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        _shellViewModel = DataContext as ShellWindowViewModel;

        if (_shellViewModel != null)
        {
            _shellViewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        TryApplyWindowSettings();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ShellWindowViewModel.IsReady))
        {
            TryApplyWindowSettings();
        }
    }

    /// <summary>
    /// Called on Opened, on a DataContext change and when IsReady changes. It acts only when the
    /// window is open, the view model is ready and TryGetWindowSettings succeeds; if any of these
    /// fails, the flag stays false and a later trigger retries.
    /// </summary>
    private void TryApplyWindowSettings()
    {
        if (!_isOpened || _windowSettingsApplied)
        {
            return;
        }

        if (_shellViewModel is not { IsReady: true })
        {
            return;
        }

        if (!_shellViewModel.TryGetWindowSettings(out var settings))
        {
            return;
        }

        Topmost = settings.AlwaysOnTop;
        // With RememberPosition off, only Topmost is restored.
        if (settings.RememberPosition)
        {
            ApplySavedWindowSize(settings);
            ApplySavedWindowPosition(settings);
        }

        _windowSettingsApplied = true;
        ApplyRoundedWindowRegion();
    }

    private void ApplySavedWindowSize(LanriNor.Launcher.Models.WindowSettings settings)
    {
        // `is not > 0` also matches null, so both dimensions must be positive or neither is
        // applied. Each is raised to the minimum, so a saved width of 500 with a MinWidth of 800
        // becomes 800.
        if (settings.Width is not > 0 || settings.Height is not > 0)
        {
            return;
        }

        Width = Math.Max(MinWidth, settings.Width.Value);
        Height = Math.Max(MinHeight, settings.Height.Value);
    }

    private void ApplySavedWindowPosition(LanriNor.Launcher.Models.WindowSettings settings)
    {
        // Both coordinates are required; they are stored as doubles and rounded to whole pixels.
        if (settings.PositionX is not { } storedX || settings.PositionY is not { } storedY)
        {
            return;
        }

        var requestedPosition = new PixelPoint(
            (int)Math.Round(storedX),
            (int)Math.Round(storedY));

        // Repeats the size rule from ApplySavedWindowSize and falls back to the current Width and
        // Height, which may be NaN when unset, hence the guard below.
        var width = settings.Width is > 0 ? Math.Max(MinWidth, settings.Width.Value) : Width;
        var height = settings.Height is > 0 ? Math.Max(MinHeight, settings.Height.Value) : Height;

        if (width <= 0 || height <= 0 || double.IsNaN(width) || double.IsNaN(height))
        {
            return;
        }

        // The first pass uses the current window's scaling only to find a screen: the one holding
        // the rectangle, then the one holding the top-left point, then the primary screen.
        var boundsAtWindowScaling = CreateWindowBounds(requestedPosition, width, height, RenderScaling);
        var screen = Screens.ScreenFromBounds(boundsAtWindowScaling) ?? Screens.ScreenFromPoint(requestedPosition) ?? Screens.Primary;

        if (screen is null)
        {
            return;
        }

        // Bounds are rebuilt with the target screen's scaling, because a DIP size maps to a
        // different number of pixels there; for example, 1280x720 DIPs at scaling 1.5 is 1920x1080
        // px.
        var boundsAtTargetScaling = CreateWindowBounds(requestedPosition, width, height, screen.Scaling);
        Position = ClampWindowPosition(boundsAtTargetScaling, screen.WorkingArea);
    }

    private static PixelRect CreateWindowBounds(PixelPoint position, double width, double height, double scaling)
    {
        // A scaling of zero or less is treated as 1. Ceiling plus a floor of 1 keeps the rectangle
        // non-empty, so 1000.2 DIPs at 1.25 gives 1251 px.
        var effectiveScaling = scaling > 0 ? scaling : 1.0;
        var pixelWidth = Math.Max(1, (int)Math.Ceiling(width * effectiveScaling));
        var pixelHeight = Math.Max(1, (int)Math.Ceiling(height * effectiveScaling));
        return new PixelRect(position.X, position.Y, pixelWidth, pixelHeight);
    }

    private static PixelPoint ClampWindowPosition(PixelRect bounds, PixelRect workingArea)
    {
        // Taking the maximum keeps the upper bound at least the working area's origin, so
        // Math.Clamp never gets min > max. A 2000 px window in a 1920 px working area at X 0 gives
        // maxX = max(0, -80) = 0, pinning it to the left edge.
        var maxX = Math.Max(workingArea.X, workingArea.Right - bounds.Width);
        var maxY = Math.Max(workingArea.Y, workingArea.Bottom - bounds.Height);
        var x = Math.Clamp(bounds.X, workingArea.X, maxX);
        var y = Math.Clamp(bounds.Y, workingArea.Y, maxY);
        return new PixelPoint(x, y);
    }

    private void ApplyRoundedWindowRegion()
    {
        // Region clipping uses Win32 calls, so other platforms keep the plain window.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        var hwnd = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        if (WindowState != WindowState.Normal)
        {
            // Passing a null region removes clipping, so a maximized or minimized window is not
            // rounded.
            NativeMethods.SetWindowRgn(hwnd, IntPtr.Zero, true);
            return;
        }

        var clientSize = ClientSize;
        if (clientSize.Width <= 0 || clientSize.Height <= 0)
        {
            return;
        }

        // Region coordinates are device pixels, so the DIP client size is multiplied by render
        // scaling.
        var width = (int)Math.Round(clientSize.Width * RenderScaling);
        var height = (int)Math.Round(clientSize.Height * RenderScaling);
        var diameter = ComputeCornerDiameterPx();

        var region = NativeMethods.CreateRoundRectRgn(0, 0, width, height, diameter, diameter);
        if (region == IntPtr.Zero)
        {
            return;
        }

        // On success the system owns the region and it must not be deleted; on failure it is still
        // ours, so it is deleted to avoid leaking the GDI handle.
        if (NativeMethods.SetWindowRgn(hwnd, region, true) == 0)
        {
            NativeMethods.DeleteObject(region);
        }
    }

    /// <summary>
    /// For example, a 60 DIP radius at render scaling 1.5 and scale factor 0.8 gives 120 × 1.5 ×
    /// 0.8 = 144 px.
    /// </summary>
    private int ComputeCornerDiameterPx()
    {
        var scale = (DataContext as ShellWindowViewModel)?.ScaleFactor ?? 1.0;
        return (int)Math.Round((WindowCornerRadiusDip * 2) * RenderScaling * scale);
    }

    /// <summary>
    /// These declarations are reached only after the Windows check in ApplyRoundedWindowRegion.
    /// </summary>
    private static class NativeMethods
    {
        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateRoundRectRgn(
            int nLeftRect,
            int nTopRect,
            int nRightRect,
            int nBottomRect,
            int nWidthEllipse,
            int nHeightEllipse);

        [DllImport("user32.dll")]
        public static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, bool bRedraw);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);
    }

    /// <summary>
    /// Without a classic desktop lifetime, no tray icon or shutdown hook is set up. Menu labels
    /// come from the language manager when it is registered, and otherwise from the literal
    /// fallbacks.
    /// </summary>
    private void InitializeTrayIcon()
    {
        var lifetime = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime);

        if (lifetime is not null)
        {
            lifetime.ShutdownRequested += OnApplicationShutdownRequested;

            _trayLanguageManager = App.Services?.GetService<ILanguageManager>();

            _trayIcon = new TrayIcon
            {
                Icon = Icon,
                ToolTipText = "Pelbelix Launcher",
                IsVisible = true
            };

            var menu = new NativeMenu();

            _trayShowItem = new NativeMenuItem(_trayLanguageManager?.TrayShow ?? "Show")
            {
                Command = ReactiveCommand.Create(ShowWindow)
            };
            menu.Add(_trayShowItem);

            menu.Add(new NativeMenuItemSeparator());

            _trayExitItem = new NativeMenuItem(_trayLanguageManager?.TrayExit ?? "Exit")
            {
                Command = ReactiveCommand.Create(ExitApplication)
            };
            menu.Add(_trayExitItem);

            _trayIcon.Menu = menu;
            // A click on the tray icon restores the window, like the Show item.
            _trayIcon.Clicked += TrayIcon_Clicked;

            if (_trayLanguageManager != null)
            {
                _trayLanguageManager.LanguageChanged += OnTrayLanguageChanged;
            }
        }
    }

    /// <summary>
    /// Re-reads the localized headers so the tray menu follows language changes.
    /// </summary>
    private void OnTrayLanguageChanged(object? sender, EventArgs e)
    {
        if (_trayLanguageManager == null) return;
        if (_trayShowItem != null) _trayShowItem.Header = _trayLanguageManager.TrayShow;
        if (_trayExitItem != null) _trayExitItem.Header = _trayLanguageManager.TrayExit;
    }

    /// <summary>
    /// Show brings back a hidden window, Normal restores a minimized one, and Activate brings it to
    /// the front.
    /// </summary>
    private void ShowWindow()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// The flag stops Close from hiding to the tray, but OnClosing may still defer the close to
    /// save placement.
    /// </summary>
    private void ExitApplication()
    {
        _isExitRequested = true;
        Close();
    }

    private void TrayIcon_Clicked(object? sender, EventArgs e)
    {
        ShowWindow();
    }

    /// <summary>
    /// Only a left-button press that did not start on an interactive child of the title bar starts
    /// a window move.
    /// </summary>
    private void TitleBar_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        if (ShouldSuppressTitleBarDrag(e.Source, sender))
        {
            return;
        }

        BeginMoveDrag(e);
    }

    /// <summary>
    /// Walks up from the press source to the title-bar element passed as sender. A ComboBox,
    /// Button, TextBox or GameTab border met on the way suppresses the drag. A non-Visual source,
    /// or a walk that never meets such a control, allows it.
    /// </summary>
    private static bool ShouldSuppressTitleBarDrag(object? eventSource, object? titleBarBorder)
    {
        if (eventSource is not Visual source)
        {
            return false;
        }

        Visual? current = source;
        while (current != null)
        {
            if (ReferenceEquals(current, titleBarBorder))
            {
                break;
            }

            switch (current)
            {
                case ComboBox:
                case Button:
                case TextBox:
                    return true;
                case Border border when border.Classes.Contains("GameTab"):
                    return true;
            }

            current = current.GetVisualParent();
        }

        return false;
    }

    private void MinButton_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Marked handled so no other handler acts on this press; the actual minimize waits for the
        // release.
        _minPressed = true;
        e.Handled = true;
    }

    private void MinButton_OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_minPressed && IsReleasedOver(sender, e))
        {
            WindowState = WindowState.Minimized;
        }

        _minPressed = false;
        e.Handled = true;
    }

    private void CloseButton_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        _closePressed = true;
        e.Handled = true;
    }

    private void CloseButton_OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_closePressed && IsReleasedOver(sender, e))
        {
            // Goes through OnClosing, so this may hide to the tray or save placement before
            // closing.
            Close();
        }

        _closePressed = false;
        e.Handled = true;
    }

    // The pressed control captures the pointer, so its release arrives even when it lands elsewhere.
    private static bool IsReleasedOver(object? sender, PointerReleasedEventArgs e) =>
        sender is Visual control && new Rect(control.Bounds.Size).Contains(e.GetPosition(control));

    private void GameTab_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // The tab border's Tag carries its GameTabItem, whose profile becomes the selection.
        if (sender is Border border && border.Tag is GameTabItem tab)
        {
            if (DataContext is ShellWindowViewModel vm)
            {
                vm.SelectedGameProfile = tab.Profile;
            }
        }
    }

    private void LanguageComboBox_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Closes the open dropdown once a language is picked.
        if (sender is ComboBox comboBox && comboBox.IsDropDownOpen)
        {
            comboBox.IsDropDownOpen = false;
        }
    }

    private void DiscordLink_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is ShellWindowViewModel vm)
        {
            // A ReactiveCommand's Execute returns an observable that does not run until
            // subscribed, hence the empty Subscribe; the other link handlers below rely on the
            // same thing.
            vm.DiscordCmd.Execute().Subscribe();
        }
    }

    private void WebLink_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is ShellWindowViewModel vm)
        {
            vm.WebLinkCmd.Execute().Subscribe();
        }
    }

    private void TelegramLink_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is ShellWindowViewModel vm)
        {
            vm.TelegramCmd.Execute().Subscribe();
        }
    }

    /// <summary>
    /// The dimension that changed more, relative to the baseline, drives the resize, and the other
    /// is derived at 16:9 within the minimums. For a baseline of 1280x720 and a request of
    /// 1400x730, width changes 9.4% and height 1.4%, so height becomes 1400 / 1.777… = 787.5.
    /// </summary>
    private Size EnforceAspectRatio(Size requestedSize)
    {
        // Maximized, minimized or nested sizes pass through untouched.
        if (_isApplyingAspectRatio || WindowState != WindowState.Normal)
        {
            return requestedSize;
        }

        if (requestedSize.Width <= 0 || requestedSize.Height <= 0)
        {
            return requestedSize;
        }

        // With no baseline yet, the request itself is used, both ratios are 0, and the width
        // branch is taken.
        var baseline = _lastClientSize.Width > 0 && _lastClientSize.Height > 0
            ? _lastClientSize
            : requestedSize;

        var widthDominant = baseline.Width > 0
            ? Math.Abs(requestedSize.Width - baseline.Width) / baseline.Width
            : 0;
        var heightDominant = baseline.Height > 0
            ? Math.Abs(requestedSize.Height - baseline.Height) / baseline.Height
            : 0;

        double targetWidth;
        double targetHeight;

        if (widthDominant >= heightDominant)
        {
            targetWidth = Math.Max(MinWidth, requestedSize.Width);
            targetHeight = targetWidth / WindowAspectRatio;
            // When the derived height is below MinHeight, height is pinned and width recomputed,
            // which can make the width larger than requested.
            if (targetHeight < MinHeight)
            {
                targetHeight = MinHeight;
                targetWidth = targetHeight * WindowAspectRatio;
            }
        }
        else
        {
            targetHeight = Math.Max(MinHeight, requestedSize.Height);
            targetWidth = targetHeight * WindowAspectRatio;
            if (targetWidth < MinWidth)
            {
                targetWidth = MinWidth;
                targetHeight = targetWidth / WindowAspectRatio;
            }
        }

        // A gap under half a DIP on both axes counts as already 16:9, so rounding noise does not
        // cause another resize.
        if (Math.Abs(targetWidth - requestedSize.Width) < 0.5 &&
            Math.Abs(targetHeight - requestedSize.Height) < 0.5)
        {
            return requestedSize;
        }

        // try/finally ensures the guard is cleared even if setting the size throws.
        _isApplyingAspectRatio = true;
        try
        {
            Width = targetWidth;
            Height = targetHeight;
            return new Size(targetWidth, targetHeight);
        }
        finally
        {
            _isApplyingAspectRatio = false;
        }
    }

    /// <summary>
    /// Marked handled so the press does not also reach title-bar drag handling.
    /// </summary>
    private void BeginResizeIfLeftButton(WindowEdge edge, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }
        BeginResizeDrag(edge, e);
        e.Handled = true;
    }

    private void ResizeLeft_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        BeginResizeIfLeftButton(WindowEdge.West, e);
    }

    private void ResizeRight_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        BeginResizeIfLeftButton(WindowEdge.East, e);
    }

    private void ResizeTop_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        BeginResizeIfLeftButton(WindowEdge.North, e);
    }

    private void ResizeBottom_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        BeginResizeIfLeftButton(WindowEdge.South, e);
    }

    /// <summary>
    /// Handles the tunneled window-level press and starts a diagonal resize when it lands in a
    /// corner zone of the chrome.
    /// </summary>
    private void OnChromeCornerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!TryHitCorner(e, out var edge))
        {
            return;
        }

        BeginResizeDrag(edge, e);
        e.Handled = true;
    }

    private void OnChromeCornerMoved(object? sender, PointerEventArgs e)
    {
        if (TryHitCornerForCursor(e, out var cursor))
        {
            Cursor = cursor;
            return;
        }

        // The cursor is reset only when it differs, so moves outside the corners do not reassign
        // it each time.
        if (!Equals(Cursor, Cursor.Default))
        {
            Cursor = Cursor.Default;
        }
    }

    /// <summary>
    /// Resizing is offered only in the Normal state and only on the chrome surface.
    /// </summary>
    private bool TryHitCorner(PointerEventArgs e, out WindowEdge edge)
    {
        edge = default;
        if (WindowState != WindowState.Normal)
        {
            return false;
        }

        if (!IsCornerResizeSurface(e.Source))
        {
            return false;
        }

        // Only press events are checked for the left button.
        if (e is PointerPressedEventArgs pressed &&
            !pressed.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return false;
        }

        var resolved = ResolveCornerEdge(e.GetPosition(this));
        if (resolved is null)
        {
            return false;
        }

        edge = resolved.Value;
        return true;
    }

    private bool TryHitCornerForCursor(PointerEventArgs e, out Cursor cursor)
    {
        cursor = Cursor.Default;
        if (WindowState != WindowState.Normal)
        {
            return false;
        }

        if (!IsCornerResizeSurface(e.Source))
        {
            return false;
        }

        var resolved = ResolveCornerEdge(e.GetPosition(this));
        if (resolved is null)
        {
            return false;
        }

        cursor = resolved.Value switch
        {
            WindowEdge.NorthWest => TopLeftCornerCursor,
            WindowEdge.NorthEast => TopRightCornerCursor,
            WindowEdge.SouthWest => BottomLeftCornerCursor,
            WindowEdge.SouthEast => BottomRightCornerCursor,
            _ => Cursor.Default
        };

        // True only when a corner cursor was chosen; ResolveCornerEdge yields only corner edges,
        // so the default arm is a fallback.
        return !ReferenceEquals(cursor, Cursor.Default);
    }

    /// <summary>
    /// Walks up from the source, so an interactive control or a GameTab border nested inside the
    /// ChromeBorder is met first and rejects the press. Only something inside the border named
    /// ChromeBorder counts as a corner surface.
    /// </summary>
    private static bool IsCornerResizeSurface(object? source)
    {
        if (source is not Visual start)
        {
            return false;
        }

        var current = start;
        while (current != null)
        {
            if (current is ComboBox or Button or TextBox)
            {
                return false;
            }

            if (current is Border { Classes: var classes })
            {
                if (classes.Contains("GameTab"))
                {
                    return false;
                }
            }

            if (current is Border { Name: "ChromeBorder" })
            {
                return true;
            }

            current = current.GetVisualParent();
        }

        return false;
    }

    /// <summary>
    /// Both axes must fall in a zone, so points near a single edge return null. In a 1280x720
    /// client, (1270, 5) is right (1270 &gt; 1256) and top, giving NorthEast. On a client under 48
    /// DIPs, left and right can both hold, and the check order picks the first match.
    /// </summary>
    private WindowEdge? ResolveCornerEdge(Point pos)
    {
        var size = ClientSize;
        var left = pos.X < CornerResizeZoneDip;
        var top = pos.Y < CornerResizeZoneDip;
        var right = pos.X > size.Width - CornerResizeZoneDip;
        var bottom = pos.Y > size.Height - CornerResizeZoneDip;

        if (left && top)
        {
            return WindowEdge.NorthWest;
        }

        if (right && top)
        {
            return WindowEdge.NorthEast;
        }

        if (left && bottom)
        {
            return WindowEdge.SouthWest;
        }

        if (right && bottom)
        {
            return WindowEdge.SouthEast;
        }

        return null;
    }

    /// <summary>
    /// With _allowClose set, the close proceeds. If minimize-to-tray is on and no exit was
    /// requested, the close is cancelled, a save is started without waiting, and the window hides.
    /// If placement can be saved, the close is cancelled until the save finishes; otherwise it
    /// proceeds unsaved.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_allowClose)
        {
            return;
        }

        if (!_isExitRequested &&
            DataContext is ShellWindowViewModel vm &&
            vm.MinimizeToTrayOnClose)
        {
            e.Cancel = true;
            QueueWindowSettingsSave();
            Hide();
            return;
        }

        if (CanSaveWindowSettings())
        {
            e.Cancel = true;
            SaveWindowSettingsAndCloseAsync();
        }
    }

    /// <summary>
    /// Placement is saved only when the view model asks to remember it and the window is Normal
    /// with a positive client size.
    /// </summary>
    private bool CanSaveWindowSettings()
    {
        if (_shellViewModel is null || !_shellViewModel.RememberWindowPosition)
        {
            return false;
        }

        if (WindowState != WindowState.Normal)
        {
            return false;
        }

        var size = ClientSize;
        return size.Width > 0 && size.Height > 0;
    }

    /// <summary>
    /// The finally block sets _allowClose and closes again whether or not the save threw, so the
    /// second Close passes the first check in OnClosing.
    /// </summary>
    private async void SaveWindowSettingsAndCloseAsync()
    {
        if (_isSavingWindowSettings)
        {
            return;
        }

        _isSavingWindowSettings = true;
        try
        {
            await SaveWindowSettingsAsync();
        }
        catch
        {
            // Ignore save errors on close.
        }
        finally
        {
            _isSavingWindowSettings = false;
            _allowClose = true;
            Close();
        }
    }

    private void QueueWindowSettingsSave()
    {
        // Hiding does not wait for this task.
        _ = SaveWindowSettingsAsync();
    }

    /// <summary>
    /// Stores the client size in DIPs and the position in pixels, so the size matches what
    /// ApplySavedWindowSize restores. It skips non-Normal states so a maximized size is never
    /// stored.
    /// </summary>
    private async Task SaveWindowSettingsAsync()
    {
        if (_shellViewModel is null)
        {
            return;
        }

        if (WindowState != WindowState.Normal)
        {
            return;
        }

        var size = ClientSize;
        if (size.Width <= 0 || size.Height <= 0)
        {
            return;
        }

        var position = Position;
        await _shellViewModel.SaveWindowPlacementAsync(size.Width, size.Height, position.X, position.Y);
    }

    /// <summary>
    /// Both flags are set so that during shutdown OnClosing neither hides to the tray nor defers
    /// for saving.
    /// </summary>
    private void OnApplicationShutdownRequested(object? sender, ShutdownRequestedEventArgs e)
    {
        _isExitRequested = true;
        _allowClose = true;
    }

    /// <summary>
    /// Detaches everything attached in the constructor and InitializeTrayIcon, and disposes the
    /// tray icon so it does not outlive the window.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        var lifetime = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime);
        if (lifetime is not null)
        {
            lifetime.ShutdownRequested -= OnApplicationShutdownRequested;
        }

        if (_trayLanguageManager != null)
            _trayLanguageManager.LanguageChanged -= OnTrayLanguageChanged;
        _sizeSubscription?.Dispose();
        _windowStateSubscription?.Dispose();
        if (_shellViewModel != null)
        {
            _shellViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }
        ScalingChanged -= OnScalingChanged;
        DataContextChanged -= OnDataContextChanged;
        Opened -= ShellWindow_OnOpened;
        RemoveHandler(PointerPressedEvent, OnChromeCornerPressed);
        RemoveHandler(PointerMovedEvent, OnChromeCornerMoved);
        _trayIcon?.Dispose();
        base.OnClosed(e);
    }
}
