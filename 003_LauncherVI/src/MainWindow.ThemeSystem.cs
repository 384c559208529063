/*
 * Sizes the window to the chosen aspect ratio inside the monitor work area, opens the params and
 * console panes, and handles telemetry consent and hardware reporting. It also runs the theme-pack
 * system: loading installed packs, previews, the game launch loading screen or inline launch
 * progress, and key navigation sounds. Two flags, _launchLoadingScreenOpen and
 * _inlineLaunchLoading, hold the loading state, and the preview and launch entry points return
 * early when either is set. Async handlers check _closed again after each await, because the
 * window can close while they wait. Theme sounds for navigation keys are queued together with a
 * condition that decides whether they play.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using LauncherVI.Engine;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Windows.Graphics;

namespace LauncherVI;

public sealed partial class MainWindow : Window, IPluginHostBridge
{
    /// <summary>
    /// Does nothing until a ratio has been applied. The Free ratio only clamps the current bounds,
    /// while every other ratio goes through FitWidth with that ratio's height function. Both paths
    /// record the result as _lastRestoredBounds, and both skip MoveAndResize when the window
    /// already has that rect.
    /// </summary>
    private void FitWindowRatio(LauncherWindowRect bounds, int desiredWidth)
    {
        if (_appliedWindowRatio is not { } ratio)
        {
            return;
        }

        // When the monitor lookup fails, workArea is null, and the clamping below then only
        // enforces the minimum size without keeping the window on screen.
        var workArea = TryGetSizingMonitor(out var monitorInfo)
            ? (LauncherWindowRect?)monitorInfo.WorkArea.ToGeometry()
            : null;
        if (ratio is AppearanceAspectRatio.Free)
        {
            // The minimum width passed here is 1280, and the minimum height comes from
            // LauncherWindowGeometry.MinimumHeight.
            var freeBounds = ClampFreeBounds(bounds, workArea, 1280, LauncherWindowGeometry.MinimumHeight(9));
            _lastRestoredBounds = freeBounds;
            if (freeBounds != ReadWindowRect())
            {
                AppWindow.MoveAndResize(new RectInt32(freeBounds.Left, freeBounds.Top, freeBounds.Width, freeBounds.Height));
            }

            return;
        }

        var fitted = LauncherWindowGeometry.FitWidth(
            bounds,
            workArea,
            desiredWidth,
            RatioHeight(ratio));
        _lastRestoredBounds = fitted;
        if (fitted != ReadWindowRect())
        {
            AppWindow.MoveAndResize(new RectInt32(fitted.Left, fitted.Top, fitted.Width, fitted.Height));
        }
    }

    /// <summary>
    /// First grows the rect to the minimum size, then, when a usable work area is known, shrinks it
    /// to the area without going below the minimums. It then shifts the left and top edges so the
    /// far edges stay inside. Example: area 0..1920, width 1500, left 800 gives Clamp(800, 0, 420)
    /// = 420.
    /// </summary>
    private static LauncherWindowRect ClampFreeBounds(
        LauncherWindowRect bounds,
        LauncherWindowRect? workArea,
        int minimumWidth,
        int minimumHeight)
    {
        var width = Math.Max(bounds.Width, minimumWidth);
        var height = Math.Max(bounds.Height, minimumHeight);
        var left = bounds.Left;
        var top = bounds.Top;
        // A work area with zero or negative size is ignored, so the rect keeps its position.
        if (workArea is { Width: > 0, Height: > 0 } area)
        {
            width = Math.Max(minimumWidth, Math.Min(width, area.Width));
            height = Math.Max(minimumHeight, Math.Min(height, area.Height));
            // Math.Max keeps the upper bound at least equal to the lower one, because Math.Clamp
            // throws when min exceeds max. A window wider than the area is therefore pinned to the
            // area's left edge.
            left = Math.Clamp(left, area.Left, Math.Max(area.Left, area.Right - width));
            top = Math.Clamp(top, area.Top, Math.Max(area.Top, area.Bottom - height));
        }

        // The rect is built from edges, so right and bottom are the origin plus the size.
        return new LauncherWindowRect(left, top, left + width, top + height);
    }

    /// <summary>
    /// Win32 requires Size to be set before GetMonitorInfoW is called. With
    /// MonitorDefaultToNearest, a rect that lies off every screen still maps to the nearest
    /// monitor. The method returns false when no handle comes back or the info call fails.
    /// </summary>
    private bool TryGetMonitorForRect(LauncherWindowRect rect, out SizingMonitorInfo info)
    {
        info = new SizingMonitorInfo { Size = (uint)Marshal.SizeOf<SizingMonitorInfo>() };
        var sizingRect = new SizingRect(rect);
        var monitor = MonitorFromRect(ref sizingRect, MonitorDefaultToNearest);
        return monitor != 0 && GetMonitorInfoW(monitor, ref info);
    }

    /// <summary>
    /// Does the same lookup as TryGetMonitorForRect, but resolves the monitor from the window
    /// handle instead of a rect.
    /// </summary>
    private bool TryGetSizingMonitor(out SizingMonitorInfo info)
    {
        info = new SizingMonitorInfo { Size = (uint)Marshal.SizeOf<SizingMonitorInfo>() };
        var monitor = MonitorFromWindow(_appearanceHwnd, MonitorDefaultToNearest);
        return monitor != 0 && GetMonitorInfoW(monitor, ref info);
    }

    /// <summary>
    /// Prefers the Win32 window rect. If GetWindowRect fails, it rebuilds the rect from AppWindow's
    /// position and size.
    /// </summary>
    private LauncherWindowRect ReadWindowRect()
    {
        if (GetWindowRect(_appearanceHwnd, out var windowRect))
        {
            return windowRect.ToGeometry();
        }

        var fallbackPosition = AppWindow.Position;
        var fallbackSize = AppWindow.Size;
        return new LauncherWindowRect(
            fallbackPosition.X,
            fallbackPosition.Y,
            fallbackPosition.X + fallbackSize.Width,
            fallbackPosition.Y + fallbackSize.Height);
    }

    private void ConsoleButton_Click(object sender, RoutedEventArgs args) => OpenConsolePane();

    private void ParamsButton_Click(object sender, RoutedEventArgs args)
    {
        // The flyout is not opened again while it is already open or while the launch loading
        // screen covers the window.
        if (ParamsFlyout.IsOpen || _launchLoadingScreenOpen)
        {
            return;
        }

        // The main content is disabled and the settings rail hidden before the flyout opens.
        // Corner radii are synced after layout, once the flyout has a size.
        SetMainInteractive(false);
        SetSettingsRailVisible(false, false);
        ParamsFlyout.Open(ParamsButton, _reduceMotion);
        SyncCornerRadiiAfterLayout(ParamsFlyout);
    }

    private void ParamsButton_KeyDown(object sender, KeyRoutedEventArgs args)
    {
        // Enter, Space and the gamepad A button act like a click. Marking the event handled keeps
        // the key from also reaching other handlers.
        if (args.Key is Windows.System.VirtualKey.Enter or Windows.System.VirtualKey.Space
            or Windows.System.VirtualKey.GamepadA)
        {
            args.Handled = true;
            ParamsButton_Click(sender, new RoutedEventArgs());
        }
    }

    /// <summary>
    /// Uses the same guard and opening sequence as the params flyout, but for the console pane.
    /// </summary>
    private void OpenConsolePane()
    {
        if (ConsolePane.IsOpen || _launchLoadingScreenOpen)
        {
            return;
        }

        SetMainInteractive(false);
        SetSettingsRailVisible(false, false);
        ConsolePane.Open(ConsoleButton, _reduceMotion);
        SyncCornerRadiiAfterLayout(ConsolePane);
    }

    private static string DescribeJob(LauncherJobSnapshot job)
    {
        // A running job shows its percent rounded to a whole number, for example 42.6 becomes
        // "43%". Any state not listed, including completed ones, reads as "done".
        var status = job.State switch
        {
            LauncherJobState.Running => $"{job.Progress.Percent:0}%",
            LauncherJobState.Cancelled => "cancelled",
            LauncherJobState.Failed => "failed",
            _ => "done",
        };
        return status;
    }

    private void InitializeTelemetryUi()
    {
        var telemetry = LauncherRuntime.Settings.Telemetry;
        // Only "accepted", compared case-insensitively, ticks the box. "unset", "declined" or any
        // other value shows as not consenting.
        PreferencesPane.SetStarScoutConsent(
            string.Equals(telemetry.ConsentState, "accepted", StringComparison.OrdinalIgnoreCase));
        PreferencesPane.StarScoutConsentChanged += StarScoutConsentChanged;
    }

    private async Task InitializeTelemetryConsentAsync()
    {
        if (_closed)
        {
            return;
        }

        // The continuation stays on the UI thread (ConfigureAwait(true)) because it updates
        // PreferencesPane. _closed is checked again because the window may have closed during the
        // fetch.
        var count = await LauncherTelemetryClient
            .FetchStarScoutCountAsync(_lifetime.Token)
            .ConfigureAwait(true);
        if (_closed)
        {
            return;
        }

        // A negative count means the fetch gave no usable number, so the previous count and
        // display are kept.
        if (count >= 0)
        {
            _starScoutCount = count;
            PreferencesPane.SetStarScoutCount(count);
        }

        var settings = LauncherRuntime.Settings;
        // On first run the consent dialog is shown, unless LAUNCHER_VI_PROBE is set to a non-empty
        // value, in which case it is skipped. Both branches return, so no hardware sync happens
        // before a choice exists.
        if (string.Equals(settings.Telemetry.ConsentState, "unset", StringComparison.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LAUNCHER_VI_PROBE")))
            {
                return;
            }

            await ShowTelemetryConsentDialogAsync().ConfigureAwait(true);
            return;
        }

        // A resync happens only when consent was accepted, the spec has not yet been accepted by
        // the server, and an access token is present.
        if (string.Equals(settings.Telemetry.ConsentState, "accepted", StringComparison.OrdinalIgnoreCase)
            && !settings.Telemetry.StarScoutSynced
            && !string.IsNullOrWhiteSpace(LauncherAccountClient.CurrentAccessToken))
        {
            await SyncHardwareTelemetryAsync().ConfigureAwait(true);
        }
    }

    private async void StarScoutConsentChanged(object sender, bool accepted)
    {
        if (_closed)
        {
            return;
        }

        // The choice is saved before any network call, so it persists even if the request fails.
        // ConsentVersion is raised to at least 1.
        var settings = LauncherRuntime.Settings;
        settings.Telemetry.ConsentState = accepted ? "accepted" : "declined";
        settings.Telemetry.ConsentVersion = Math.Max(1, settings.Telemetry.ConsentVersion);
        // Declining clears the synced flag, so a later acceptance reports the hardware again.
        if (!accepted)
        {
            settings.Telemetry.StarScoutSynced = false;
        }

        LauncherRuntime.Save();
        if (accepted)
        {
            await SyncHardwareTelemetryAsync().ConfigureAwait(true);
        }
        else
        {
            // 拒绝：若已登录则立即同步到服务端。
            var token = LauncherAccountClient.CurrentAccessToken;
            if (!string.IsNullOrWhiteSpace(token))
            {
                await LauncherTelemetryClient
                    .UpdateStarScoutConsentAsync(false, token, _lifetime.Token)
                    .ConfigureAwait(true);
                if (!_closed)
                {
                    RefreshAccountPreferences(true);
                    UpdateAccountDisplay();
                }
            }
        }
    }

    /// <summary>
    /// Collects the hardware spec and reports it with the current access token as read. Only a true
    /// result marks the spec as synced, saves the settings and refreshes the account display. On
    /// false the flag stays unset, so InitializeTelemetryConsentAsync retries on a later start when
    /// signed in.
    /// </summary>
    private async Task SyncHardwareTelemetryAsync()
    {
        if (_closed)
        {
            return;
        }

        var spec = LauncherBenchmarkCollector.GetHardwareSpec();
        var token = LauncherAccountClient.CurrentAccessToken;
        var accepted = await LauncherTelemetryClient
            .ReportHardwareAsync(spec, token, _lifetime.Token)
            .ConfigureAwait(true);
        if (_closed)
        {
            return;
        }

        if (accepted)
        {
            LauncherRuntime.Settings.Telemetry.StarScoutSynced = true;
            LauncherRuntime.Save();
            RefreshAccountPreferences(true);
            UpdateAccountDisplay();
        }
    }

    private void InitializeThemeSystem()
    {
        // The outer catch covers failure to construct the store, which leaves it null. The inner
        // catch covers failure to load installed packs, which keeps the store so later installs
        // can still use it. Only exceptions accepted by IsThemeStoreError are caught, and any
        // others propagate.
        try
        {
            _themePackStore = new LauncherThemePackStore();
            try
            {
                _installedThemePacks = _themePackStore.LoadInstalled();
            }
            catch (Exception loadError) when (IsThemeStoreError(loadError))
            {
                _themeStoreUnavailable = true;
                _installedThemePacks = Array.Empty<LauncherThemePack>();
            }
        }
        catch (Exception storeError) when (IsThemeStoreError(storeError))
        {
            _themeStoreUnavailable = true;
            _themePackStore = null;
            _installedThemePacks = Array.Empty<LauncherThemePack>();
        }

        // The active pack is matched by Id against the saved ActiveThemePackId. It is null when
        // that id is unset or no longer installed.
        _activeThemePack = _installedThemePacks.FirstOrDefault(
            theme => theme.Id == _appearance.ActiveThemePackId);
        _launcherRendererPackSignature = LauncherRendererSignature(_activeThemePack);
        // 诊断：记录启动期装载的主题包。
        LauncherLog.Write(
            "theme",
            $"主题包已装={_installedThemePacks.Count}"
            + $"[{string.Join(", ", _installedThemePacks.Select(static pack => pack.Id))}] "
            + $"activeId={_appearance.ActiveThemePackId ?? "(空)"} "
            + $"生效={_activeThemePack?.Id ?? "(无)"} "
            + $"storeUnavailable={_themeStoreUnavailable}");
        PreferencesPane.SetThemePacks(_installedThemePacks);
        if (_themeStoreUnavailable)
        {
            PreferencesPane.SetThemePackStatus(_text.Get("themePackInvalidInstalled"), isError: true);
        }

        PreferencesPane.ThemePackInstallRequested += ThemePackInstallRequested;
        PreferencesPane.ThemePreviewRequested += ThemePreviewRequested;
        PreferencesPane.ThemePackUninstallRequested += ThemePackUninstallRequested;
        PreferencesPane.ThemePackStoreInstalled += ThemePackStoreInstalled;
        PreferencesPane.InitializeThemeStore(_themePackStore, _lifetime.Token);
        PreferencesPane.AppearanceChanged += (_, _) => RequestLauncherThemeRendererSync("外观变更");
        // A renderer sync that was deferred while the pane was open is queued at low priority, so
        // it runs after the dismissal work.
        PreferencesPane.Dismissed += (_, _) =>
        {
            if (_launcherRendererDeferred)
            {
                DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => RequestLauncherThemeRendererSync("设置页收起"));
            }
        };
        ThemePlayback.ReturnRequested += (_, _) =>
        {
            PlayThemeSound("back");
            _ = ReturnFromLaunchLoadingAsync();
        };
        Root.PreviewKeyDown += InlineLaunch_PreviewKeyDown;
        InitializeThemeSounds();
        // The pack's danmaku accent is passed only when the theme color override is enabled;
        // otherwise the palette gets null.
        ThemePlayback.SetPalette(_palette, _highContrast, _appearance.UseThemeColorOverride ? _activeThemePack?.DanmakuAccent : null);
        ThemePlayback.SetLoadingScale(_appearance.LoadingStatusBarScalePercent);
        ApplyAppearance();
        // Sound preloading is queued at low priority so it does not delay the first layout.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, PreloadThemeSoundPlayers);
    }

    /// <summary>
    /// These exception types count as theme store failures. Callers then treat the store as
    /// unavailable instead of crashing.
    /// </summary>
    private static bool IsThemeStoreError(Exception error) =>
        error is LauncherThemePackStoreException
            or IOException
            or UnauthorizedAccessException
            or ArgumentException
            or NotSupportedException
            or System.Security.SecurityException;

    private async void ThemePreviewRequested(LauncherThemePreviewKind kind)
    {
        // The guard is repeated after dismissing the preferences pane, because that await gives
        // time for the window to close or a launch to start.
        if (_closed || _launchLoadingScreenOpen || _inlineLaunchLoading || _activeThemePack is null)
        {
            return;
        }

        if (PreferencesPane.IsOpen)
        {
            await PreferencesPane.DismissForThemePreviewAsync();
        }

        if (_closed || _launchLoadingScreenOpen || _inlineLaunchLoading || _activeThemePack is null)
        {
            return;
        }

        if (kind == LauncherThemePreviewKind.Launcher)
        {
            // A launcher preview needs intro frames, an intro video or layered scene playback.
            // Without any of these, the request does nothing.
            if (_activeThemePack.LauncherIntroFrames.Count == 0
                && _activeThemePack.LauncherIntroVideo is null
                && !_activeThemePack.SupportsLayeredScenePlayback)
            {
                return;
            }

            SetMainInteractive(false);
            try
            {
                await ThemePlayback.PlayLauncherIntroAsync(_activeThemePack, _text.Get, _reduceMotion);
            }
            finally
            {
                RefreshMainInteractive();
                if (!_closed)
                {
                    LaunchButton.Focus(FocusState.Programmatic);
                }
            }

            return;
        }

        // Any kind other than Launcher previews the game loading screen.
        await ShowGameLoadingPreviewAsync();
    }

    internal void SetGameLaunchLoadingStatus(string? information, double? percentage = null)
    {
        // Without an active pack, the text layout falls back to Vi.
        var layout = _activeThemePack?.LoadingTextLayout ?? LauncherThemeLoadingTextLayout.Vi;
        // The status goes to whichever loading mode is active. When neither flag is set, it is
        // dropped.
        if (_launchLoadingScreenOpen)
        {
            ThemePlayback.SetLoadingStatus(information, percentage);
        }
        else if (_inlineLaunchLoading)
        {
            var formatted = LauncherThemePlayback.FormatLoadingStatus(
                layout,
                information,
                percentage,
                _text.Get);
            // Blank information clears the hint instead of showing formatted text with no message.
            SetLaunchHint(string.IsNullOrWhiteSpace(information) ? null : formatted);
            // 没有百分比就显示不定进度。
            LaunchProgressBar.IsIndeterminate = !percentage.HasValue;
            if (percentage.HasValue)
            {
                // The value is clamped so out-of-range input cannot overflow the bar, for example
                // 130 becomes 100.
                LaunchProgressBar.Value = Math.Clamp(percentage.Value, 0, 100);
            }

            LaunchProgressBar.Visibility = Visibility.Visible;
        }
    }

    private async Task BeginGameLaunchLoadingAsync()
    {
        if (_launchLoadingScreenOpen || _inlineLaunchLoading || _closed)
        {
            return;
        }

        // Without an active pack, or with the loading screen turned off, progress is shown inline
        // on the launch button.
        if (_activeThemePack is not { } theme || !_appearance.UseGameLoadingScreen)
        {
            _inlineLaunchLoading = true;
            SetLaunchButtonState(true);
            return;
        }

        _launchLoadingScreenOpen = true;
        ApplySettingsRail(true);
        SetLaunchButtonState(true);
        // If the theme screen cannot be shown, the flags switch to inline mode. The button state
        // set above already fits that mode.
        if (!await ThemePlayback.ShowGameLaunchAsync(
            theme,
            _text.Get,
            _reduceMotion,
            _appearance.LoadingStatusBarScalePercent))
        {
            _launchLoadingScreenOpen = false;
            _inlineLaunchLoading = true;
        }
    }

    private void SetLaunchButtonState(bool starting)
    {
        // Focus is moved to a known control before the launch button is disabled, so keyboard
        // focus is not left on a disabled button.
        if (starting && LaunchButton.FocusState != FocusState.Unfocused)
        {
            RepositoryPicker.FocusTargetButton.Focus(FocusState.Programmatic);
        }

        LaunchButton.IsEnabled = !starting;
        LaunchLabel.Text = _text.Get(starting ? "themeLoadingInlineLabel" : "launch");
        AutomationProperties.SetName(LaunchButton, LaunchLabel.Text);
        // The progress bar is reset and hidden in both directions. SetGameLaunchLoadingStatus
        // shows it again during inline loading.
        LaunchProgressBar.IsIndeterminate = false;
        LaunchProgressBar.Value = 0;
        LaunchProgressBar.Visibility = Visibility.Collapsed;
        if (!starting)
        {
            UpdateLaunchHint();
            UpdateLaunchAvailability();
        }
        else
        {
            SetLaunchHint(null);
        }
        UpdateForceStopButton();
    }

    /// <summary>
    /// Shows the theme's game loading screen as a preview, holds it for 12 seconds, then returns to
    /// the launcher.
    /// </summary>
    private async Task ShowGameLoadingPreviewAsync()
    {
        if (_closed || _launchLoadingScreenOpen || _inlineLaunchLoading
            || _activeThemePack is not { } theme)
        {
            return;
        }

        _launchLoadingScreenOpen = true;
        ApplySettingsRail(true);
        LaunchButton.IsEnabled = false;
        // Any earlier preview token is cancelled and disposed before being replaced, so an older
        // preview stops waiting.
        _themePreviewCancellation?.Cancel();
        _themePreviewCancellation?.Dispose();
        _themePreviewCancellation = new CancellationTokenSource();
        var cancellation = _themePreviewCancellation.Token;
        var shown = await ThemePlayback.ShowGameLaunchAsync(
            theme,
            _text.Get,
            _reduceMotion,
            _appearance.LoadingStatusBarScalePercent);
        // When the preview was cancelled or the window closed, the method returns without calling
        // ReturnFromLaunchLoadingAsync.
        if (_closed || cancellation.IsCancellationRequested)
        {
            return;
        }

        // The loading flag was already set above, so a screen that failed to show must still go
        // through the return path to clear it.
        if (!shown)
        {
            await ReturnFromLaunchLoadingAsync();
            return;
        }

        try
        {
            // Only a cancellation from this preview's own token is swallowed; any other exception
            // propagates.
            await Task.Delay(TimeSpan.FromSeconds(12), cancellation);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }

        if (!cancellation.IsCancellationRequested && !_closed)
        {
            await ReturnFromLaunchLoadingAsync();
        }
    }

    private async void ThemePackUninstallRequested(string id) => await UninstallThemePackAsync(id);

    /// <summary>
    /// After an online install, the pack list is reloaded before appearance is reapplied, so a
    /// newly installed active pack is found.
    /// </summary>
    private void ThemePackStoreInstalled(object? sender, EventArgs args)
    {
        if (_closed)
        {
            return;
        }

        RefreshInstalledThemePacks();
        ApplyAppearance();
        RequestLauncherThemeRendererSync("在线主题包安装完成");
    }

    private void RefreshInstalledThemePacks()
    {
        // With no store, the list and the active pack are cleared. The palette call then gets a
        // null accent because _activeThemePack is null.
        if (_themePackStore is null)
        {
            _installedThemePacks = Array.Empty<LauncherThemePack>();
            _activeThemePack = null;
            PreferencesPane.SetThemePacks(_installedThemePacks);
            ThemePlayback.SetPalette(_palette, _highContrast, _appearance.UseThemeColorOverride ? _activeThemePack?.DanmakuAccent : null);
            return;
        }

        try
        {
            // A successful load clears the unavailable flag, so a store that failed earlier can
            // recover here.
            _installedThemePacks = _themePackStore.LoadInstalled();
            _themeStoreUnavailable = false;
        }
        catch (Exception loadError) when (IsThemeStoreError(loadError))
        {
            _installedThemePacks = Array.Empty<LauncherThemePack>();
            _themeStoreUnavailable = true;
            PreferencesPane.SetThemePackStatus(_text.Get("themePackInvalidInstalled"), isError: true);
        }

        // The active pack is looked up again, because the previous instance may have been removed
        // or replaced by the reload.
        _activeThemePack = _installedThemePacks.FirstOrDefault(
            theme => theme.Id == _appearance.ActiveThemePackId);
        PreferencesPane.SetThemePacks(_installedThemePacks);
        ThemePlayback.SetPalette(_palette, _highContrast, _appearance.UseThemeColorOverride ? _activeThemePack?.DanmakuAccent : null);
        PreloadThemeSoundPlayers();
    }

    private void PreloadThemeSoundPlayers()
    {
        // The pack and profile id are copied into locals, so the background task uses the values
        // from call time even if the fields change later.
        var pack = _activeThemePack;
        var profileId = _appearance.SelectedKeySoundProfileId;
        if (pack is null || string.IsNullOrEmpty(profileId))
        {
            return;
        }

        // 投递到后台线程池，避免阻塞界面线程。
        _ = Task.Run(() => _themeSoundPlayer.Preload(pack, profileId));
    }
    private void InlineLaunch_PreviewKeyDown(object sender, KeyRoutedEventArgs args)
    {
        // Only Back and Escape are handled, and only while either loading mode is active and no
        // earlier handler has taken the key.
        if ((!_inlineLaunchLoading && !_launchLoadingScreenOpen) || args.Handled
            || args.Key is not (Windows.System.VirtualKey.Back or Windows.System.VirtualKey.Escape))
        {
            return;
        }

        // The key is marked handled on every press, but the cancel and return run only on the
        // first press, not on auto-repeat.
        args.Handled = true;
        if (!args.KeyStatus.WasKeyDown)
        {
            PlayThemeSound("back");
            CancelPendingLaunch();
            _ = ReturnFromLaunchLoadingAsync();
        }
    }

    /// <summary>
    /// Maps preferences-pane events to sound ids; plugin sound requests pass their own id straight
    /// through. The key scope is attached to Root at once, and the other sound handlers after Root
    /// has loaded.
    /// </summary>
    private void InitializeThemeSounds()
    {
        PreferencesPane.BackNavigationRequested += (_, _) => PlayThemeSound("back");
        PreferencesPane.EnterLevelSoundRequested += (_, _) => PlayThemeSound("selected");
        PreferencesPane.SliderProgressSoundRequested += (_, _) => PlayThemeSound("progress");
        PreferencesPane.PluginsSoundRequested += (_, id) => PlayThemeSound(id);
        AttachThemeSoundKeyScope(Root);
        Root.Loaded += (_, _) => AttachThemeSoundHandlers();
    }

    private void AttachThemeSoundKeyScope(UIElement scope)
    {
        // _themeSoundKeyScopes records each scope once, so the handlers are never subscribed twice
        // to the same element.
        if (_themeSoundKeyScopes.TryGetValue(scope, out _))
        {
            return;
        }

        _themeSoundKeyScopes.Add(scope, new object());
        scope.PreviewKeyDown += ThemeNavigation_PreviewKeyDown;
        // Registered with handledEventsToo set to true, so a mouse press clears any queued key
        // sound even when a control has already handled the press.
        scope.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, _) => _pendingThemeKeySound = null), true);
    }

    private void ThemeNavigation_PreviewKeyDown(object sender, KeyRoutedEventArgs args)
    {
        if (args.Handled || _closed || Root.XamlRoot is not { } xamlRoot)
        {
            return;
        }

        ThemeKeySoundDiag($"进入判定 key={args.Key} focus={DescribeFocusedElement()}");
        // Each key press first drops any sound still pending from the previous key.
        _pendingThemeKeySound = null;
        var previousFocus = Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(xamlRoot) as DependencyObject;
        var eventSource = args.OriginalSource as DependencyObject ?? previousFocus;
        // The selector is taken from the event source first and from the previously focused
        // element if that gives none.
        var selector = FindThemeSoundSelector(eventSource)
            ?? FindThemeSoundSelector(previousFocus);
        var combo = selector as ComboBox;
        var key = args.Key;
        var menuKeyDown = args.KeyStatus.IsMenuKeyDown;

        // Alt+Down 只展开 ComboBox，不改选择。
        if (key == Windows.System.VirtualKey.Down && menuKeyDown
            && combo is { IsEnabled: true, IsDropDownOpen: false })
        {
            args.Handled = true;
            combo.IsDropDownOpen = true;
            return;
        }

        if (combo is { IsDropDownOpen: true })
        {
            if (key == Windows.System.VirtualKey.Escape)
            {
                // The handler does not mark Escape handled, so the combo closes itself. The back
                // sound plays only if the dropdown really ends up closed.
                QueueThemeKeySound("back", () => !_closed && combo is { IsDropDownOpen: false });
                return;
            }

            // Editable combos keep Back for text editing. For the others, Back closes the dropdown
            // and plays the sound at once.
            if (key == Windows.System.VirtualKey.Back && !combo.IsEditable)
            {
                args.Handled = true;
                combo.IsDropDownOpen = false;
                PlayThemeSound("back");
                return;
            }
        }

        // Navigation keys are Tab and the arrows without Alt. Left and Right inside a slider are
        // excluded, because there they change the slider's value.
        var themeNavigationKey = !menuKeyDown
            && key is Windows.System.VirtualKey.Tab
                or Windows.System.VirtualKey.Left
                or Windows.System.VirtualKey.Up
                or Windows.System.VirtualKey.Right
                or Windows.System.VirtualKey.Down
            && !(key is Windows.System.VirtualKey.Left or Windows.System.VirtualKey.Right
                && FindVisualAncestor<Slider>(eventSource) is not null);

        if (!themeNavigationKey)
        {
            return;
        }

        // The selection index and dropdown state are captured before the key is processed. The
        // queued condition compares them afterwards. Without a selector, previousIndex is null and
        // dropdownWasOpen is false, so the condition is false and no "select" sound plays.
        var previousIndex = selector?.SelectedIndex;
        var dropdownWasOpen = combo?.IsDropDownOpen == true;
        QueueThemeKeySound("select", () =>
        {
            if (_closed)
            {
                return false;
            }

            var selectionChanged = previousIndex.HasValue && selector?.SelectedIndex != previousIndex.Value;
            var dropdownClosed = dropdownWasOpen && combo?.IsDropDownOpen == false;
            return selectionChanged || dropdownClosed;
        });
    }

    private static void ThemeKeySoundDiag(string message)
    {
        // Logs only when the variable equals exactly "1".
        if (Environment.GetEnvironmentVariable("LAUNCHER_VI_KEY_SOUND_DIAG") == "1")
        {
            LauncherLog.Write("sound", "诊断 " + message);
        }
    }

    /// <summary>仅诊断用：控件的 类型[id=自动化 Id, name=自动化名称]，空值记"-"。</summary>
    private static string DescribeElement(DependencyObject? element)
    {
        // A null element yields the literal text "null", which differs from the "-" used for blank
        // properties.
        if (element is null)
        {
            return "null";
        }
        if (element is not FrameworkElement fe)
        {
            return element.GetType().Name;
        }

        var id = AutomationProperties.GetAutomationId(fe);
        var name = AutomationProperties.GetName(fe);
        return $"{fe.GetType().Name}[id={(string.IsNullOrWhiteSpace(id) ? "-" : id)}, "
            + $"name={(string.IsNullOrWhiteSpace(name) ? "-" : name)}]";
    }

    private static Selector? FindThemeSoundSelector(DependencyObject? element)
    {
        // Resolves the selector that owns an item container, falling back to the nearest Selector
        // in the visual ancestors. Returns null when neither is found.
        var item = FindVisualAncestor<SelectorItem>(element);
        var selector = item is null ? null : ItemsControl.ItemsControlFromItemContainer(item) as Selector;
        return selector ?? FindVisualAncestor<Selector>(element);
    }
}
