/*
 * Builds the main window and keeps its layout in step with its size. The constructor loads the
 * XAML, wires the sound, selection and dismissal events of the repository picker, console,
 * parameter flyout and preferences pane, and starts a five-minute account timer beside a
 * thirty-second greeting timer. Its Closed handler marks the window closed, cancels the lifetime
 * token and then tears down every helper. Language changes re-run label and configuration setup.
 * Resizes flow from the viewport through the UI scale into the scaled content, which switches to a
 * compact layout below 600 units of width.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Windows.Foundation;
using Windows.Graphics;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Automation;
using LauncherVI.Engine;
using WinRT.Interop;
using Windows.UI.ViewManagement;
using Windows.System;
using Microsoft.UI.Xaml.Media.Imaging;
using RoutedEventArgs = Microsoft.UI.Xaml.RoutedEventArgs;
using FontFamily = Microsoft.UI.Xaml.Media.FontFamily;

namespace LauncherVI;

public sealed partial class MainWindow : Window, IPluginHostBridge
{
    /// <summary>
    /// Built from the current UI culture together with the language saved in settings.
    /// </summary>
    private readonly LauncherText _text =
        new(CultureInfo.CurrentUICulture, LauncherRuntime.Settings.Ui.Language);
    /// <summary>
    /// Cancelled and then disposed last in the Closed handler, and update checks link their own
    /// tokens to it, so closing the window stops them.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private LauncherConfiguration _configuration = LauncherConfiguration.BuiltIn();
    /// <summary>
    /// Read once at construction from the system animation setting and then passed to both
    /// repository picker controls.
    /// </summary>
    private readonly bool _reduceMotion =
        !new UISettings().AnimationsEnabled;

    public MainWindow()
    {
        // Must run first, because every named element used below is null until the XAML is loaded.
        InitializeComponent();
        Title = "Launcher VI · v" + LauncherBuildInfo.DisplayVersion;
        VersionBadgeText.Text = "v" + LauncherBuildInfo.DisplayVersion;
        ConfigureNativeTitleBar();
        ConfigureSpatialNavigation();
        InitializeLabels();
        RepositoryPicker.AttachPanel(RepositoryPickerPanel);
        RepositoryPicker.OpenRequested += (_, _) =>
            RepositoryPickerPanel.Show(SelectedRepository);
        RepositoryPickerPanel.SoundRequested += (_, id) => PlayThemeSound(id);
        ConsolePane.SoundRequested += (_, id) => PlayThemeSound(id);
        ParamsFlyout.SoundRequested += (_, id) => PlayThemeSound(id);
        RepositoryPickerPanel.SelectionAdjusted += (_, _) =>
            RefreshSelectionAfterCatalog();
        RepositoryPickerPanel.CustomRepositoryRequested += async (_, _) =>
            await EditCustomRepositoryAsync();
        RepositoryPicker.SelectionChanged += RepositoryPicker_SelectionChanged;
        RepositoryPicker.ReduceMotion = _reduceMotion;
        RepositoryPickerPanel.ReduceMotion = _reduceMotion;
        InitializeAvatarMenu();
        ShowGreetingPresence(null, true);
        InitializeAppearance();
        InitializeThemeSystem();
        // Applies the built-in configuration with true here, whereas a language change re-applies
        // it with false.
        ApplyConfiguration(_configuration, true);
        UpdateAccountDisplay();
        InitializeTelemetryUi();
        PreferencesPane.AccountActionRequested += AccountActionRequested;
        PreferencesPane.AccountPreferencesLoadRequested += AccountPreferencesLoadRequested;
        PreferencesPane.AccountPreferencesSignOutRequested += (_, _) =>
            AccountPreferencesSignedOut();
        PreferencesPane.AccountPreferencesSaveRequested += AccountPreferencesSaveRequested;
        PreferencesPane.AuthorizationPageRequested += AuthorizationPageRequested;
        PreferencesPane.UpdateCheckRequested += UpdateCheckRequested;
        PreferencesPane.UpdateInstallRequested += UpdateInstallRequested;
        PreferencesPane.LanguageChangeRequested += LanguageChangeRequested;
        PreferencesPane.RepositoryStateChanged += (_, _) =>
        {
            var settings = LauncherRuntime.Settings;
            RepositoryPickerPanel.AdoptSelection(
                settings.Ui.SelectedRepo,
                settings.Ui.SelectedVersion);
            RefreshRepositoryList();
        };
        // Awaits the dismissal of preferences first, then opens the picker only if the window is
        // still open and no launch loading screen is showing by that time.
        PreferencesPane.RepositoryPickerRequested += async (_, _) =>
        {
            if (PreferencesPane.IsOpen)
                await PreferencesPane.DismissAsync();
            if (!_closed && !_launchLoadingScreenOpen)
                OpenRepositoryPicker();
        };
        PreferencesPane.WorkshopRepositoryPickerRequested += repo =>
        {
            // The returned task is not awaited, so the handler returns at once.
            OpenRepositoryPickerForAsync(repo, null);
        };
        // Both handlers are attached to the tunnelling preview event, so they see keys before the
        // focused control does.
        Root.PreviewKeyDown += SettingsPane_GlobalPreviewKeyDown;
        Root.PreviewKeyDown += RepositoryPanel_GlobalPreviewKeyDown;
        PreferencesPane.Opened += (_, _) => ApplySettingsRail(false);
        // A second Opened handler, run after the rail update, that refreshes account preferences
        // with true.
        PreferencesPane.Opened += (_, _) => RefreshAccountPreferences(true);
        // Dismissal cancels any connection probe still pending, re-enables the main surface,
        // restores the rail and reloads the repository list.
        PreferencesPane.Dismissed += (_, _) =>
        {
            PreferencesPane.CancelPendingConnectionProbe();
            SetMainInteractive(true);
            ApplySettingsRail(true);
            RefreshRepositoryList();
        };
        ConsolePane.Dismissed += (_, _) =>
        {
            SetMainInteractive(true);
            ApplySettingsRail(false);
        };
        ParamsFlyout.Dismissed += (_, _) =>
        {
            SetMainInteractive(true);
            ApplySettingsRail(false);
        };
        RepositoryPickerPanel.Dismissed += (_, _) => ApplySettingsRail(false);
        ParamsFlyout.ParamsChanged += (_, _) => UpdateLaunchHint();
        _greetingTimer = DispatcherQueue.CreateTimer();
        _greetingTimer.Interval = TimeSpan.FromSeconds(30);
        // Every thirty seconds the greeting, presence and account preferences are refreshed, the
        // last with false where opening preferences passes true.
        _greetingTimer.Tick += (_, _) =>
        {
            UpdateGreeting();
            RefreshGreetingPresenceAsync();
            RefreshAccountPreferences(false);
        };
        // Started at once and ticks every five minutes for as long as the window is open.
        _accountTimer = DispatcherQueue.CreateTimer();
        _accountTimer.Interval = TimeSpan.FromMinutes(5);
        _accountTimer.Tick += (_, _) => AccountRenewalTick();
        _accountTimer.Start();
        Closed += (_, _) =>
        {
            // Set first, so async continuations that check it stop before the helpers below are
            // torn down.
            _closed = true;
            _lifetime.Cancel();
            CancelPendingLaunch();
            PreferencesPane.CancelPendingConnectionProbe();
            // Unhooks the XamlRoot change handler only while the root still exists.
            var xamlRoot = Root.XamlRoot;
            if (xamlRoot is not null)
                xamlRoot.Changed -= ContentRoot_Changed;
            SaveCurrentWindowBounds();
            DisposeHomeCanvas();
            DisposeAppearance();
            _themePreviewCancellation?.Cancel();
            _themePreviewCancellation = null;
            _themeSoundPlayer.Dispose();
            ThemePlayback.DisposePlayback();
            DisposeUpdateSupport();
            DisposePortUpdates();
            DisposeIconPrefetch();
            _infoWindowClient.Dispose();
            _greetingTimer.Stop();
            _accountTimer.Stop();
            // Disposed last, after everything that might still observe its token has been
            // cancelled.
            _lifetime.Dispose();
        };
        ApplyWindowRatio();
        Root.Loaded += Root_Loaded;
        StartActivationListener();
        // The version badge is hidden whenever the root is narrower than 380 units.
        Root.SizeChanged += (_, args) =>
            VersionBadge.Visibility = args.NewSize.Width >= 380
                ? Visibility.Visible
                : Visibility.Collapsed;
        ContentViewport.SizeChanged += (_, args) =>
            ResizeScaledContent(args.NewSize.Width, args.NewSize.Height);
        ControlPanel.Loaded += (_, _) => UpdateFocusTargets();
        ControlPanel.SizeChanged += (_, _) => UpdateFocusTargets();
    }

    /// <summary>
    /// The normalized language is saved before it is applied, so it persists even when SetLanguage
    /// returns false and nothing on screen is refreshed.
    /// </summary>
    private void LanguageChangeRequested(string language)
    {
        var settings = LauncherRuntime.Settings;
        settings.Ui.Language = LauncherText.NormalizeLanguage(language);
        LauncherRuntime.Save();
        if (!_text.SetLanguage(settings.Ui.Language))
            return;
        ThemePlayback.CaptionLanguage = _text.Language;
        InitializeLabels();
        ApplyConfiguration(_configuration, false);
        ApplyAppearance();
        RefreshPortUpdatePanel();
        if (_dashboardCardOptions.AnyEnabled)
            UpdateDashboardCards(_dashboardCardOptions);
        // Plugin and widget consumers are told the new language after the window's own text has
        // been rebuilt.
        _pluginHost?.Events.RaiseLanguageChanged(_text.Language);
        _widgetsSurface?.SetLanguage(_text.Language);
    }

    private void ConfigureNativeTitleBar()
    {
        ThemePlayback.CaptionLanguage = _text.Language;
        ThemePlayback.PlaybackPresentationChanged += SetThemePlaybackPresentation;
        TitleBar.Loaded += (_, _) => UpdateCaptionInset();
        TitleBar.SizeChanged += (_, _) => UpdateCaptionInset();
    }

    /// <summary>
    /// Ignores a repeated value. Hiding the caption takes effect at once and disables the main
    /// surface while a loading screen is open.
    /// </summary>
    private void SetThemePlaybackPresentation(bool hideCaption)
    {
        if (_closed || _themePlaybackHidesCaption == hideCaption)
            return;
        _themePlaybackHidesCaption = hideCaption;
        ApplySettingsRail(true);
        if (hideCaption)
        {
            if (_launchLoadingScreenOpen)
                SetMainInteractive(false);
            OnMaximizeAllowedChanged(IsMaximizeAllowed);
            return;
        }
        // Showing the caption again is queued at low priority and re-checked when it runs, so a
        // hide that arrives in between wins.
        DispatcherQueue.TryEnqueue(
            Microsoft.UI.Dispatching.DispatcherQueuePriority.Low,
            () =>
            {
                if (!_closed && !_themePlaybackHidesCaption)
                    OnMaximizeAllowedChanged(IsMaximizeAllowed);
            });
    }

    /// <summary>
    /// RightInset is in physical pixels while XAML works in scaled units: an inset of 138 px at a
    /// rasterization scale of 1.5 gives 92. The column is zero when content does not extend into
    /// the title bar.
    /// </summary>
    private void UpdateCaptionInset()
    {
        var xamlRoot = TitleBar.XamlRoot;
        // Before the title bar is in a XamlRoot there is no scale to divide by, so nothing is
        // changed.
        if (xamlRoot is null || xamlRoot.RasterizationScale <= 0)
            return;
        var rasterScale = xamlRoot.RasterizationScale;
        CaptionInset.Width = new GridLength(
            ExtendsContentIntoTitleBar
                ? AppWindow.TitleBar.RightInset / rasterScale
                : 0);
    }

    /// <summary>
    /// Zero or negative sizes, such as before the first layout, are ignored.
    /// </summary>
    private void ResizeScaledContent(double width, double height)
    {
        if (width <= 0 || height <= 0)
            return;
        // UiScale is a percentage, with null meaning 1. At 125 the scale is 1.25, so an 1000×600
        // viewport gives content of 800×480 that is drawn back up to fill it.
        var scale = _appearance.UiScale is int uiScale
            ? uiScale / 100d
            : 1d;
        // Layout rounding is only enabled at a scale of about 1.
        ScaledContent.UseLayoutRounding = Math.Abs(scale - 1) < 0.001;
        ScaledContent.Width = width / scale;
        ScaledContent.Height = height / scale;
        UpdateLayoutWidth(ScaledContent.Width);
        QueueSyncOverlayGeometry();
    }

    /// <summary>
    /// Width here is already in scaled units. Margins and widths are reset on every call, while
    /// grid placement changes only when the compact state flips.
    /// </summary>
    private void UpdateLayoutWidth(double width)
    {
        var compact = width < 600;
        double inset = compact ? 18 : 31;
        var scale = _appearance.UiScale is int uiScale && uiScale > 0
            ? uiScale / 100d
            : 1d;
        // The 80-unit rail width is divided by the scale so that it keeps its on-screen size: at
        // 125% it becomes 64.
        var railInset = _appearance.EnableSettingsRail ? 80 / scale : 0;
        BottomDock.Margin = compact
            ? new Thickness(inset + railInset, 0, PrimaryActionDesignCornerRadius, PrimaryActionDesignCornerRadius)
            : new Thickness(inset + railInset, 0, 22, 22);
        DashboardCardsHost.Margin = compact
            ? new Thickness(inset + railInset, PrimaryActionDesignCornerRadius, 0, 0)
            : new Thickness(inset + railInset, 22, 0, 0);
        DashboardCardsHost.Width = compact ? 264 : 300;
        PluginSurfaceHost.Margin = new Thickness(railInset, 0, 0, 0);
        if (_compactLayout == compact)
            return;
        _compactLayout = compact;
        BottomDock.ColumnSpacing = compact ? 0 : 14;
        Grid.SetRow(ControlPanel, compact ? 0 : 1);
        Grid.SetColumn(ControlPanel, compact ? 0 : 1);
        Grid.SetColumnSpan(ControlPanel, compact ? 2 : 1);
        Grid.SetColumnSpan(GreetingPanel, compact ? 2 : 1);
        // In compact mode the control panel spans both columns of row 0 and stretches. In wide
        // mode it sits in row 1, column 1, right-aligned at its maximum width.
        ControlPanel.Width = compact ? double.NaN : ControlPanel.MaxWidth;
        ControlPanel.HorizontalAlignment = compact
            ? HorizontalAlignment.Stretch
            : HorizontalAlignment.Right;
    }
}
