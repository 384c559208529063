/*
 * Handles main-window startup and keyboard navigation among the main screen's buttons. Root_Loaded
 * runs once: it sizes the content, focuses LaunchButton and plays entrance animations. It then
 * queues the remaining initialization at low dispatcher priority, where each async step goes
 * through StartupStepAsync, so cancellations are swallowed and other failures are only logged.
 * Arrow keys pressed on a control in _spatialControls are handled by
 * SpatialControl_PreviewKeyDown, which asks FindSpatialNeighbor for a target: fixed pairings are
 * checked first, then a geometric score computed from centers cached for that one key press.
 * ConfigureSpatialNavigation must fill _spatialControls before UpdateFocusTargets and the key
 * handlers have anything to work with.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using LauncherVI.Engine;
using LauncherVI.Updates;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;
using Windows.System;

namespace LauncherVI;

public sealed partial class MainWindow
{
    private void Root_Loaded(object sender, RoutedEventArgs args)
    {
        // Unsubscribing first makes this body run once even if Root is loaded again, so the
        // XamlRoot subscription and the startup queue are never duplicated.
        Root.Loaded -= Root_Loaded;
        Microsoft.UI.Xaml.XamlRoot root = Root.XamlRoot;
        // XamlRoot can be null here; when it is, later scale or DPI changes will not reach
        // ContentRoot_Changed.
        if (root is not null)
        {
            root.Changed += ContentRoot_Changed;
        }

        ResizeScaledContent(ContentViewport.ActualWidth, ContentViewport.ActualHeight);

        LaunchButton.Focus(FocusState.Programmatic);
        _greetingTimer.Start();
        // fadeFrom 1 makes each entrance a pure 6-to-0 slide with opacity untouched, and
        // ControlPanel starts 25 ms after the other two.
        if (!_reduceMotion)
        {
            AnimateEntrance(TitleBarContent, TimeSpan.Zero, fadeFrom: 1);
            AnimateEntrance(GreetingPanel, TimeSpan.Zero, fadeFrom: 1);
            AnimateEntrance(ControlPanel, TimeSpan.FromMilliseconds(25), fadeFrom: 1);
        }
        // UpdateFocusTargets returns without doing anything unless ControlPanel and
        // GreetingAvatarButton both report IsLoaded.
        UpdateFocusTargets();
        UpdateCaptionInset();
        WireRenderSuspension();

        // Low priority lets the first frame render before this work. The _closed check covers a
        // window that closes before the lambda runs, and if TryEnqueue fails none of these steps
        // run.
        _ = DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
        {
            if (_closed)
            {
                return;
            }

            // The synchronous calls finish in this order before any async step is created. The
            // async steps are not awaited here, so they run side by side and this list fixes only
            // the order they start in.
            RefreshRepositoryList();
            InitializeUpdateSupport();
            LauncherUninstallRegistry.SyncDisplayVersion(null, null);
            InitializePortUpdates();
            InitializeHomeCanvas();
            StartIconPrefetch();
            StartupStepAsync("greeting", RefreshGreetingPresenceAsync());
            StartupStepAsync("account-session", RestoreAccountAsync());
            StartupStepAsync("configuration", RefreshConfigurationAsync(_lifetime.Token));
            StartupStepAsync("health", ReportUpdateHealthIfRequestedAsync());
            StartupStepAsync("telemetry-install", LauncherTelemetryClient.ReportInstallAsync(LauncherBuildInfo.DisplayVersion, _lifetime.Token));
            StartupStepAsync("telemetry-consent", InitializeTelemetryConsentAsync());
            StartupStepAsync("dashboard-cards", RefreshDashboardCardsAsync());
            StartupStepAsync("theme-intro", PlayStartupThemeIntroAsync());
            RunUiProbe();
        });
    }

    /// <summary>
    /// The caller discards the returned task, so every exception is settled here. A step named
    /// "health" failing with InvalidOperationException "x" logs "health
    /// 失败：InvalidOperationException: x".
    /// </summary>
    private static async Task StartupStepAsync(string name, Task work)
    {
        try
        {
            await work;
        }
        // 启动后台工作不属于用户取消，也不能把预期异常升级成进程未处理异常。
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            LauncherLog.Write("startup", $"{name} 失败：{exception.GetType().Name}: {exception.Message}");
        }
    }

    private void RunUiProbe()
    {
        // The probe runs only when LAUNCHER_VI_PROBE is set to a non-empty value; it matches four
        // values ignoring case, and any other value does nothing.
        string? probe = Environment.GetEnvironmentVariable("LAUNCHER_VI_PROBE");
        if (string.IsNullOrEmpty(probe))
        {
            return;
        }

        // The probe is queued again so it runs after the low-priority startup work already on the
        // queue.
        _ = DispatcherQueue.TryEnqueue(() =>
        {
            if (_closed)
            {
                return;
            }

            if (string.Equals(probe, "repository", StringComparison.OrdinalIgnoreCase))
            {
                RepositoryPickerPanel.Show(SelectedRepository);
            }
            else if (string.Equals(probe, "console", StringComparison.OrdinalIgnoreCase))
            {
                OpenConsolePane();
            }
            else if (string.Equals(probe, "crash", StringComparison.OrdinalIgnoreCase))
            {
                // "crash" and "crashraw" open the same dialog and differ only in the decoys flag.
                _ = RunCrashDialogProbeAsync(decoys: true);
            }
            else if (string.Equals(probe, "crashraw", StringComparison.OrdinalIgnoreCase))
            {
                _ = RunCrashDialogProbeAsync(decoys: false);
            }
        });
    }

    /// <summary>UI 探针：呼出崩溃弹窗供截图/交互验收，可附加截图诱饵。</summary>
    private async Task RunCrashDialogProbeAsync(bool decoys)
    {
        try
        {
            // The 3-second wait is cancelled through the window lifetime token, so closing during
            // the wait ends the probe quietly.
            await Task.Delay(TimeSpan.FromSeconds(3), _lifetime.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (_closed)
        {
            return;
        }

        LauncherLog.Write("ui", "UI 探针：打开崩溃弹窗（截图诱饵=" + (decoys ? "开" : "关") + "）");
        // Both log lines bracket the dialog's await, so the second line appears only after the
        // dialog is dismissed.
        await ShowGameCrashDialogAsync("UI 探针模拟的崩溃原因", -1073741819, decoys, "UI 探针模拟的错误报告正文");
        LauncherLog.Write("ui", "UI 探针：崩溃弹窗已关闭");
    }

    private void ContentRoot_Changed(XamlRoot root, XamlRootChangedEventArgs args)
    {
        if (_closed)
        {
            return;
        }

        // Scaling and caption inset are recomputed on every XamlRoot change, such as a size or DPI
        // change, unless the window has closed.
        ResizeScaledContent(ContentViewport.ActualWidth, ContentViewport.ActualHeight);
        UpdateCaptionInset();
    }

    /// <summary>
    /// Holds at most one running entrance storyboard per element, so a repeated call can stop the
    /// earlier one; the weak table does not keep elements alive.
    /// </summary>
    private static readonly ConditionalWeakTable<FrameworkElement, Storyboard> ActiveEntranceStoryboards = new();

    /// <summary>
    /// Always slides Y from 6 to 0 over 240 ms after delay, and animates Opacity from fadeFrom to 1
    /// over 160 ms only when fadeFrom is below 1; fadeFrom defaults to 0.
    /// </summary>
    private static void AnimateEntrance(FrameworkElement element, TimeSpan delay, double fadeFrom = 0)
    {
        if (ActiveEntranceStoryboards.TryGetValue(element, out Storyboard? previous))
        {
            previous.Stop();
            _ = ActiveEntranceStoryboards.Remove(element);
        }

        // An existing TranslateTransform is reused; any other kind of RenderTransform is replaced.
        var translation = element.RenderTransform as TranslateTransform ?? new TranslateTransform();
        // Y is set to 6 before Begin so the element does not show at its final place during the
        // delay.
        translation.Y = 6;
        if (!ReferenceEquals(element.RenderTransform, translation))
        {
            element.RenderTransform = translation;
        }

        // 只修正亮暗秒切残留的逐元素不透明度；启动入场保持原有的纯位移语义。
        if (fadeFrom < 1)
        {
            element.Opacity = fadeFrom;
        }

        // FillBehavior.Stop releases the animated values when the storyboard ends, which is why
        // Completed writes the end state by hand.
        var storyboard = new Storyboard { FillBehavior = Microsoft.UI.Xaml.Media.Animation.FillBehavior.Stop };
        if (fadeFrom < 1)
        {
            // 显式写死起点，阻断 WinUI 在 begin 瞬间采样到稍旧的 Opacity。
            var fade = new DoubleAnimation
            {
                From = fadeFrom,
                To = 1,
                BeginTime = delay,
                Duration = TimeSpan.FromMilliseconds(160),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            };
            Storyboard.SetTarget(fade, element);
            Storyboard.SetTargetProperty(fade, "Opacity");
            storyboard.Children.Add(fade);
        }

        var animation = new DoubleAnimation
        {
            From = 6,
            To = 0,
            BeginTime = delay,
            Duration = TimeSpan.FromMilliseconds(240),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        Storyboard.SetTarget(animation, translation);
        Storyboard.SetTargetProperty(animation, "Y");
        storyboard.Children.Add(animation);
        storyboard.Completed += (_, _) =>
        {
            // The entry is removed only if it still points to this storyboard, so a newer
            // storyboard for the same element keeps its entry.
            if (ActiveEntranceStoryboards.TryGetValue(element, out var active) && ReferenceEquals(active, storyboard))
            {
                _ = ActiveEntranceStoryboards.Remove(element);
            }

            // 动画结束后写回终态。
            element.Opacity = 1;
            translation.Y = 0;
            storyboard.Stop();
        };
        // The storyboard is registered before Begin so a call made during it can find and stop it.
        ActiveEntranceStoryboards.AddOrUpdate(element, storyboard);
        storyboard.Begin();
    }

    private void SettingsPane_GlobalPreviewKeyDown(object sender, KeyRoutedEventArgs args)
    {
        // Escape closes the settings pane only when nothing handled it yet, the pane is open and a
        // XamlRoot exists.
        if (!args.Handled &&
            PreferencesPane.IsOpen &&
            args.Key == VirtualKey.Escape &&
            Root.XamlRoot is XamlRoot xamlRoot)
        {
            // With a transient popup open, or focus inside the pane, the pane's own Escape
            // handling takes over instead.
            if (PreferencesPane.HasOpenTransientPopup)
            {
                return;
            }

            object focused = FocusManager.GetFocusedElement(xamlRoot);
            if (PreferencesPane.IsFocusWithinPane(focused))
            {
                return;
            }

            args.Handled = true;
            PreferencesPane.HandleEscapeFromOutside();
        }
    }

    private void RepositoryPanel_GlobalPreviewKeyDown(object sender, KeyRoutedEventArgs args)
    {
        // Escape or Back goes back in the repository picker only while it is open and focus is
        // outside the panel; with focus inside, the panel handles the key itself.
        if (args.Handled || !RepositoryPicker.IsOpen || Root.XamlRoot is not XamlRoot xamlRoot)
        {
            return;
        }

        var key = args.Key;
        if (key is not (VirtualKey.Escape or VirtualKey.Back))
        {
            return;
        }

        if (RepositoryPickerPanel.IsFocusWithin(FocusManager.GetFocusedElement(xamlRoot)))
        {
            return;
        }

        args.Handled = true;
        RepositoryPickerPanel.RequestBack();
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs args)
    {
        // Clicks are ignored while settings is already open or the launch loading screen is shown.
        if (PreferencesPane.IsOpen || _launchLoadingScreenOpen)
        {
            return;
        }
        // The repository picker is dismissed first so the two overlays are never open together.
        RepositoryPickerPanel.Dismiss();

        AnimateSettingsGear();
        SetMainInteractive(false);
        PreferencesPane.Open(SettingsButton, _reduceMotion, _text.Get, null);
    }

    private void AnimateSettingsGear()
    {
        if (_reduceMotion)
        {
            return;
        }

        // Angle is reset to 0 and the animation has no From, so each click turns the gear from 0
        // to 90 degrees; the default fill keeps it at 90 afterwards.
        SettingsGearRotation.Angle = 0;
        var spin = new DoubleAnimation
        {
            To = 90,
            Duration = TimeSpan.FromMilliseconds(360),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        Storyboard.SetTarget(spin, SettingsGearRotation);
        Storyboard.SetTargetProperty(spin, "Angle");
        var storyboard = new Storyboard();
        storyboard.Children.Add(spin);
        storyboard.Begin();
    }

    private void SetMainInteractive(bool enabled)
    {
        // While _themePlaybackHidesCaption is true the main screen stays non-interactive whatever
        // is passed in.
        enabled &= !_themePlaybackHidesCaption;
        Stage.IsHitTestVisible = enabled;
        foreach (Control control in _spatialControls)
        {
            // Only the controls in _spatialControls lose their tab stops; other controls are left
            // as they are.
            control.IsTabStop = enabled;
        }
    }

    /// <summary>按当前状态重新计算主界面交互，不让启动淡入绕过加载遮罩。</summary>
    private void RefreshMainInteractive()
    {
        // Startup fade-ins or other callers use this so interaction is not turned back on while a
        // launch loading state is active.
        SetMainInteractive(!_closed && !_launchLoadingScreenOpen && !_inlineLaunchLoading);
    }

    /// <summary>
    /// 为主界面按钮建立上下左右焦点图，并挂接焦点与按键事件。
    /// </summary>
    private void ConfigureSpatialNavigation()
    {
        // List order matters, because when two candidates score the same in FindSpatialNeighbor
        // the earlier one is kept.
        _spatialControls.AddRange(
        [
            GreetingAvatarButton,
            RepositoryPicker.FocusTargetButton,
            SettingsButton,
            LaunchButton,
            ForceStopButton,
            ParamsButton,
            ConsoleButton,
            UpdateChip
        ]);
        _mainFocusFrost.Attach(GreetingAvatarButton, isPrimaryAccent: false);
        _mainFocusFrost.Attach(RepositoryPicker.FocusTargetButton, isPrimaryAccent: false);
        _mainFocusFrost.Attach(SettingsButton, isPrimaryAccent: false);
        _mainFocusFrost.Attach(LaunchButton, isPrimaryAccent: true);
        _mainFocusFrost.Attach(ForceStopButton, isPrimaryAccent: false);
        _mainFocusFrost.Attach(ParamsButton, isPrimaryAccent: false);
        _mainFocusFrost.Attach(ConsoleButton, isPrimaryAccent: false);
        _mainFocusFrost.Attach(UpdateChip, isPrimaryAccent: false);
        // SettingsRailButton gets the focus visual but is not in _spatialControls, so it is
        // reached only through the fixed pairings, never by scoring.
        _mainFocusFrost.Attach(SettingsRailButton, isPrimaryAccent: false);
        Root.PreviewKeyDown += SpatialControl_PreviewKeyDown;
        HookRepositoryKeyboardDiagnostics();

        foreach (Control control in _spatialControls)
        {
            control.GotFocus += FocusControl_GotFocus;
            control.LostFocus += FocusControl_LostFocus;
        }

        // 窗口重新激活时，若焦点不在主界面按钮上，则恢复上次的键盘焦点。
        Activated += (_, args) =>
        {
            // Deactivation is ignored; on activation the check is queued so it reads focus after
            // the window has settled.
            if (args.WindowActivationState == WindowActivationState.Deactivated)
            {
                return;
            }

            _ = DispatcherQueue.TryEnqueue(() =>
            {
                if (_closed || Root.XamlRoot is not XamlRoot root)
                {
                    return;
                }

                // Focus already on a main control is left alone; otherwise the last recorded
                // control is focused again, but only if it is still loaded and visible.
                if (FocusManager.GetFocusedElement(root) is Control focused &&
                    _spatialControls.Contains(focused))
                {
                    return;
                }

                if (_lastKeyboardFocus is Control recovered &&
                    recovered.IsLoaded &&
                    recovered.Visibility == Visibility.Visible)
                {
                    _ = recovered.Focus(FocusState.Keyboard);
                }
            });
        };
    }

    private void UpdateFocusTargets()
    {
        if (!ControlPanel.IsLoaded || !GreetingAvatarButton.IsLoaded)
        {
            return;
        }

        foreach (Control control in _spatialControls)
        {
            // Hidden controls have all four XY targets cleared so directional focus cannot land on
            // stale neighbors.
            if (control.Visibility != Visibility.Visible)
            {
                control.XYFocusLeft = null;
                control.XYFocusRight = null;
                control.XYFocusUp = null;
                control.XYFocusDown = null;
                continue;
            }

            // Outside a key press the center cache is not trusted, so each lookup here transforms
            // the controls' layouts live.
            SetDirectionalTarget(control, FocusNavigationDirection.Left);
            SetDirectionalTarget(control, FocusNavigationDirection.Right);
            SetDirectionalTarget(control, FocusNavigationDirection.Up);
            SetDirectionalTarget(control, FocusNavigationDirection.Down);
        }

        // The rail button leads right to the avatar only while the rail can be reached; otherwise
        // the property is cleared.
        SettingsRailButton.XYFocusRight = IsSettingsRailReachable ? GreetingAvatarButton : null;
    }

    /// <summary>
    /// The rail counts as reachable only when it is both visible and hit-testable.
    /// </summary>
    private bool IsSettingsRailReachable =>
        SettingsRail.Visibility == Visibility.Visible && SettingsRail.IsHitTestVisible;

    private void SetDirectionalTarget(Control source, FocusNavigationDirection direction)
    {
        Control? neighbor = FindSpatialNeighbor(source, direction);
        switch (direction)
        {
            case FocusNavigationDirection.Left:
                source.XYFocusLeft = neighbor;
                break;
            case FocusNavigationDirection.Right:
                source.XYFocusRight = neighbor;
                break;
            case FocusNavigationDirection.Up:
                source.XYFocusUp = neighbor;
                break;
            case FocusNavigationDirection.Down:
                source.XYFocusDown = neighbor;
                break;
        }
    }

    private Control? FindSpatialNeighbor(Control source, FocusNavigationDirection direction)
    {
        // Fixed pairings come first. From the avatar, Left goes to the rail button if reachable;
        // Right goes to LaunchButton when the rail is enabled, otherwise to SettingsButton; Up and
        // Down give no neighbor.
        if (source == GreetingAvatarButton)
        {
            if (direction == FocusNavigationDirection.Left)
            {
                return IsSettingsRailReachable ? SettingsRailButton : null;
            }

            return direction == FocusNavigationDirection.Right
                ? _appearance.EnableSettingsRail ? LaunchButton : SettingsButton
                : null;
        }

        if (source == LaunchButton && direction == FocusNavigationDirection.Left)
        {
            // Left from LaunchButton prefers SettingsButton when the rail is disabled and the
            // button is visible, and falls back to a visible avatar.
            if (!_appearance.EnableSettingsRail && SettingsButton.Visibility == Visibility.Visible)
            {
                return SettingsButton;
            }

            return GreetingAvatarButton.Visibility == Visibility.Visible
                ? GreetingAvatarButton : null;
        }

        if (source == SettingsButton && direction == FocusNavigationDirection.Left)
        {
            return SettingsButton.Visibility == Visibility.Visible
                ? GreetingAvatarButton : null;
        }

        // LaunchButton and the repository picker button are paired vertically regardless of
        // geometry.
        if (source == LaunchButton && direction == FocusNavigationDirection.Up)
        {
            return RepositoryPicker.FocusTargetButton;
        }

        if (source == RepositoryPicker.FocusTargetButton &&
            direction == FocusNavigationDirection.Down)
        {
            return LaunchButton;
        }

        Point origin = GetCenter(source);
        // Any direction other than Left, Right or Up is treated as Down.
        Vector2 movement = direction switch
        {
            FocusNavigationDirection.Left => new Vector2(-1, 0),
            FocusNavigationDirection.Right => new Vector2(1, 0),
            FocusNavigationDirection.Up => new Vector2(0, -1),
            _ => new Vector2(0, 1)
        };

        Control? best = null;
        double bestScore = double.MaxValue;
        foreach (Control candidate in _spatialControls)
        {
            // The avatar is excluded from scoring and is reachable only through the fixed pairings
            // above.
            if (candidate == source || candidate == GreetingAvatarButton || !candidate.IsEnabled ||
                !candidate.IsLoaded || candidate.Visibility != Visibility.Visible)
            {
                continue;
            }

            Point center = GetCenter(candidate);
            double deltaX = center.X - origin.X;
            double deltaY = center.Y - origin.Y;
            double forward = deltaX * movement.X + deltaY * movement.Y;
            // Candidates must lie more than 2 units ahead along the movement, measured in
            // ControlPanel coordinates.
            if (forward <= 2)
            {
                continue;
            }

            // 对偏离运动方向的距离加权，使方向上对齐的候选优先于斜向更近项。
            double lateral = Math.Abs(deltaX * movement.Y - deltaY * movement.X);
            // Example: a candidate 100 ahead and 0 sideways scores 100. One 40 ahead and 30
            // sideways scores 40 + 49.5 + 900/41 ≈ 111.5, so the aligned control wins even though
            // the other is closer (50).
            double spatial = forward + lateral * 1.65 + lateral * lateral / (forward + 1);
            // Using >= keeps the earlier candidate in _spatialControls when scores tie.
            if (spatial >= bestScore)
            {
                continue;
            }

            bestScore = spatial;
            best = candidate;
        }

        return best;
    }

    private Point GetCenter(FrameworkElement element)
    {
        // The cache is read only while _spatialCentersValid is set. Centers computed at other
        // times are still written, but the next key press clears them before use.
        if (_spatialCentersValid &&
            element is Control control &&
            _spatialCenters.TryGetValue(control, out Point cached))
        {
            return cached;
        }

        // The center is mapped into ControlPanel coordinates so every control is measured in the
        // same space.
        Point point = element.TransformToVisual(ControlPanel).TransformPoint(
            new Point(element.ActualWidth / 2, element.ActualHeight / 2));
        if (element is Control orientationControl)
        {
            _spatialCenters[orientationControl] = point;
        }
        return point;
    }

    private void SpatialControl_PreviewKeyDown(object sender, KeyRoutedEventArgs args)
    {
        // Arrow handling stands aside when another handler took the key, an overlay is open or Alt
        // is held.
        if (args.Handled ||
            PreferencesPane.IsOpen ||
            RepositoryPicker.IsOpen ||
            ParamsFlyout.IsOpen ||
            args.KeyStatus.IsMenuKeyDown)
        {
            return;
        }

        FocusNavigationDirection? direction = args.Key switch
        {
            VirtualKey.Left => FocusNavigationDirection.Left,
            VirtualKey.Right => FocusNavigationDirection.Right,
            VirtualKey.Up => FocusNavigationDirection.Up,
            VirtualKey.Down => FocusNavigationDirection.Down,
            _ => null
        };
        if (direction is null ||
            FocusManager.GetFocusedElement(Root.XamlRoot) is not Control focused ||
            !_spatialControls.Contains(focused))
        {
            return;
        }

        // The key is marked handled even when no target is found, so an arrow at an edge does
        // nothing else.
        args.Handled = true;
        // Up from the repository picker tries the overlay dock first; if that fails, the normal
        // search runs.
        if (focused == RepositoryPicker.FocusTargetButton &&
            direction == FocusNavigationDirection.Up &&
            TryFocusOverlayDock())
        {
            PlayThemeSound("select");
            return;
        }

        // 一次按键复用同一几何快照，避免方向键路径上的多次实时布局转换。
        _spatialCenters.Clear();
        _spatialCentersValid = true;
        Control? target = FindSpatialNeighbor(focused, direction.Value);
        // The flag is cleared right after the search so later lookups go back to live layout.
        _spatialCentersValid = false;
        bool moved = target is not null && target.Focus(FocusState.Keyboard);
        ThemeKeySoundDiag(
            $"主界面移动 key={args.Key} from={DescribeElement(focused)} " +
            $"to={DescribeElement(target)} moved={moved}");
        // 只在焦点确实移动时响起，避免方向键碰到边界时产生无焦点变化的噪声。
        if (moved)
        {
            PlayThemeSound("select");
        }
    }

    private void FocusControl_GotFocus(object sender, RoutedEventArgs args)
    {
        if (sender is not FrameworkElement element)
        {
            return;
        }

        if (element is Control control)
        {
            // The last focused control is recorded even with reduced motion, so window
            // reactivation can restore it.
            _lastKeyboardFocus = control;
        }

        if (_reduceMotion)
        {
            return;
        }

        // 长按方向键时频繁重触发会制造闪烁，120ms 内只播放一次聚焦动画。
        DateTime now = DateTime.UtcNow;
        // _lastFocusPop is shared by all controls. Focus moves at 0, 80 and 130 ms animate at 0
        // and 130 only.
        if ((now - _lastFocusPop).TotalMilliseconds < 120)
        {
            return;
        }

        _lastFocusPop = now;
        AnimateFocus(element, 1.025, TimeSpan.FromMilliseconds(150));
    }

    private void FocusControl_LostFocus(object sender, RoutedEventArgs args)
    {
        if (sender is FrameworkElement element && !_reduceMotion)
        {
            // 失焦只做微幅复位，不抢走当前聚焦控件的视觉层级。
            AnimateFocus(element, 1, TimeSpan.FromMilliseconds(190));
        }
    }
}
