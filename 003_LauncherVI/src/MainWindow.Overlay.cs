/*
 * Builds, styles and shows or hides the settings rail, a column of shortcut buttons, and keeps the
 * window's aspect ratio, maximize eligibility and saved bounds in step with Win32 window messages.
 * ApplySettingsRail rebuilds the rail buttons only when its render key changes, and
 * SetSettingsRailVisible animates the rail in or out. The ratio code records the applied ratio in
 * _appliedWindowRatio, which the message hooks read. TryConstrainSizing rewrites sizing rectangles
 * during a drag and queues a ratio fit, a maximize refresh and a bounds save. Each of those is
 * coalesced through a "queued" flag and the DispatcherQueue.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Win32;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using WinRT.Interop;
using LauncherVI.Engine;
using LauncherVI.Plugins;
using LauncherVI.Updates;

namespace LauncherVI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Brushes are recomputed on every call so theme and high-contrast changes reach both the fixed
    /// rail button and the generated page buttons. Passing reconcileDismissFocus false skips moving
    /// the preferences pane's dismiss focus.
    /// </summary>
    private void ApplySettingsRail(bool reconcileDismissFocus = true)
    {
        var enabled = _appearance.EnableSettingsRail;
        UpdateSettingsRailSurface();
        var line = (Brush)Root.Resources["LineBrush"];
        var text = (Brush)(_highContrast
            ? Root.Resources["TextBrush"]
            : Root.Resources["MutedBrush"]);
        var focusPrimary = (Brush)Root.Resources["FocusBrush"];
        var focusSecondary = (Brush)(_highContrast
            ? Root.Resources["FocusHaloBrush"]
            : Root.Resources["BadgeBrush"]);
        SettingsRailBorder.BorderBrush = line;
        SettingsRailButton.Foreground = text;
        SettingsRailButton.FocusVisualPrimaryBrush = focusPrimary;
        SettingsRailButton.FocusVisualSecondaryBrush = focusSecondary;
        SettingsButton.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
        // The first control-panel column holds the standalone SettingsButton, so it collapses to 0
        // while the rail replaces that button.
        ControlPanel.ColumnDefinitions[0].Width = new GridLength(enabled ? 0 : 60);
        // Layout width is only recomputed once the viewport has been measured; before that
        // ActualWidth is 0.
        if (ContentViewport.ActualWidth > 0) UpdateLayoutWidth(ScaledContent.Width);
        QueueSyncOverlayGeometry();

        // The key covers everything baked into the buttons: enabled, language and pinned pages in
        // order. For example, language "en" with pages a and b gives "1|en|a,b", and a disabled
        // rail gives "0", so only color resources need refreshing when the key matches.
        var renderedKey = enabled
            ? "1|" + _text.Language + "|" + string.Join(',', _appearance.PinnedSettingsPages)
            : "0";
        if (!string.Equals(_renderedRailKey, renderedKey, StringComparison.Ordinal))
        {
            _renderedRailKey = renderedKey;
            // Each old button is detached from the focus frost effect before Clear, so the effect
            // keeps no references to discarded buttons.
            foreach (var child in SettingsRailItems.Children)
                if (child is Button previousButton) _mainFocusFrost.Detach(previousButton);
            SettingsRailItems.Children.Clear();
            if (enabled)
            {
                // Button order follows SettingsRailPages, not the order of the pinned list; the
                // set only filters, and duplicate pinned keys collapse.
                var pinned = _appearance.PinnedSettingsPages
                    .ToHashSet(StringComparer.Ordinal);
                var buttonTemplate = (ControlTemplate)Root.Resources["RailButtonTemplate"];
                var previousGroup = string.Empty;
                foreach (var page in SettingsRailPages)
                {
                    if (!pinned.Contains(page.Key)) continue;
                    // A divider goes only between two non-empty, different groups. Pages with an
                    // empty group never reset previousGroup, so groups A, "", B still get a
                    // divider before B. No divider is placed before the first group.
                    if (page.Group.Length > 0 && previousGroup.Length > 0
                        && page.Group != previousGroup)
                    {
                        SettingsRailItems.Children.Add(new Border
                        {
                            Width = 32,
                            Height = 1,
                            Margin = new Thickness(0, 4, 0, 4),
                            Background = line,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            IsHitTestVisible = false,
                        });
                    }
                    if (page.Group.Length > 0) previousGroup = page.Group;
                    // The localized label serves as the visible text, the accessible name and the
                    // tooltip.
                    var label = _text.Get(page.Key);
                    var content = new StackPanel
                    {
                        Spacing = 2,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    };
                    content.Children.Add(new FontIcon
                    {
                        Glyph = page.Icon,
                        FontFamily = new FontFamily("Segoe MDL2 Assets"),
                        FontSize = 16,
                        HorizontalAlignment = HorizontalAlignment.Center,
                    });
                    content.Children.Add(new TextBlock
                    {
                        Text = label,
                        FontSize = 10,
                        FontWeight = FontWeights.SemiBold,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        TextAlignment = TextAlignment.Center,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        MaxLines = 1,
                        MaxWidth = 58,
                    });
                    // Tag carries the page key that SettingsRailPage_Click reads back to choose
                    // the pane section.
                    var button = new Button
                    {
                        Width = 62,
                        Height = 48,
                        Padding = new Thickness(0),
                        Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                        BorderThickness = new Thickness(0),
                        Foreground = text,
                        CornerRadius = new CornerRadius(OverlayDesignCornerRadius),
                        Template = buttonTemplate,
                        UseSystemFocusVisuals = false,
                        Tag = page.Key,
                        Content = content,
                        FocusVisualPrimaryBrush = focusPrimary,
                        FocusVisualSecondaryBrush = focusSecondary,
                    };
                    button.Click += SettingsRailPage_Click;
                    AutomationProperties.SetName(button, label);
                    // The automation id uses the page key rather than the label, so it does not
                    // change with language.
                    AutomationProperties.SetAutomationId(button, "SettingsRail_" + page.Key);
                    ToolTipService.SetToolTip(button, label);
                    LauncherCornerStyle.Apply(
                        button,
                        Control.CornerRadiusProperty,
                        new CornerRadius(OverlayDesignCornerRadius));
                    // Only rebuilt buttons are attached here; buttons reused through the
                    // color-only branch stay attached from their creation.
                    _mainFocusFrost.Attach(button);
                    SettingsRailItems.Children.Add(button);
                }
            }
        }
        else if (enabled)
        {
            // 语言和按钮内容未变更时只同步颜色资源；一次完整应用不创建又丢弃整排按钮。
            foreach (var child in SettingsRailItems.Children)
            {
                if (child is Button button)
                {
                    button.Foreground = text;
                    button.FocusVisualPrimaryBrush = focusPrimary;
                    button.FocusVisualSecondaryBrush = focusSecondary;
                }
                else if (child is Border divider)
                {
                    divider.Background = line;
                }
            }
        }
        // 语言或固定集合变化后替换按钮容器；主动关闭一帧前仍在焦点树内的旧容器会崩溃。
        if (reconcileDismissFocus && PreferencesPane.IsOpen)
        {
            // Dismiss focus goes to whichever entry button is visible after this call: the rail
            // button when the rail is enabled, otherwise SettingsButton.
            PreferencesPane.SetDismissFocus(enabled ? SettingsRailButton : SettingsButton);
        }
        // Any open overlay hides the rail. Hiding for that reason is instant (animate false),
        // while hiding or showing because of settings changes animates.
        var transientOpen = PreferencesPane.IsOpen
            || ConsolePane.Visibility == Visibility.Visible
            || ParamsFlyout.Visibility == Visibility.Visible
            || RepositoryPickerPanel.Visibility == Visibility.Visible;
        var shouldShowRail = enabled
            && !transientOpen
            && !_launchLoadingScreenOpen
            && !_themePlaybackHidesCaption;
        SetSettingsRailVisible(shouldShowRail, !transientOpen);
        UpdateFocusTargets();
        // The cloud archive refresh starts on every apply, whether or not the rail was rebuilt.
        StartCloudArchiveRefresh();
    }

    private void SettingsRailButton_Click(object sender, RoutedEventArgs args)
    {
        // Ignored while the pane is already open or the launch loading screen covers the window,
        // so repeated clicks cannot reopen it.
        if (PreferencesPane.IsOpen || _launchLoadingScreenOpen) return;
        RepositoryPickerPanel.Dismiss();
        // The main surface is disabled and the rail is hidden at once, before the pane opens from
        // the rail button with no preselected section.
        SetMainInteractive(false);
        SetSettingsRailVisible(false, animate: false);
        PreferencesPane.Open(SettingsRailButton, _reduceMotion, _text.Get, null);
    }

    /// <summary>快捷栏按钮在二级窗口未打开时直达对应类别。</summary>
    private void SettingsRailPage_Click(object sender, RoutedEventArgs args)
    {
        // Only buttons whose Tag is a string section key pass; that key is handed to the pane so
        // it opens on that category.
        if (sender is not Button { Tag: string section }
            || PreferencesPane.IsOpen || _launchLoadingScreenOpen) return;
        RepositoryPickerPanel.Dismiss();
        SetMainInteractive(false);
        SetSettingsRailVisible(false, animate: false);
        // The clicked button itself is passed as the anchor, unlike SettingsRailButton_Click.
        PreferencesPane.Open((Control)sender, _reduceMotion, _text.Get, section);
    }

    /// <summary>
    /// Rail visibility is tracked by _settingsRailShown plus the live Visibility. Only the newest
    /// storyboard may commit a final state.
    /// </summary>
    private void SetSettingsRailVisible(bool visible, bool animate)
    {
        // Any running storyboard is stopped and forgotten, so its Completed handler sees a
        // different reference and commits nothing.
        _settingsRailStoryboard?.Stop();
        _settingsRailStoryboard = null;
        // Hiding an already collapsed rail only resets the flag; showing an already fully shown
        // rail does nothing. A rail half-way through a hide is not treated as shown, so it
        // animates back in.
        if (!visible && SettingsRail.Visibility == Visibility.Collapsed)
        {
            _settingsRailShown = false;
            return;
        }
        if (visible && _settingsRailShown && SettingsRail.Visibility == Visibility.Visible)
        {
            return;
        }
        // Without animation, or before the rail is loaded, every property jumps to its end state:
        // opacity 1 and offset 0 when shown, opacity 0 and offset -14 when hidden.
        if (!animate || _reduceMotion || !SettingsRail.IsLoaded)
        {
            _settingsRailShown = visible;
            SettingsRail.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            SettingsRail.IsHitTestVisible = visible;
            SettingsRail.Opacity = visible ? 1 : 0;
            SettingsRailTranslation.X = visible ? 0 : -14;
            return;
        }
        if (visible)
        {
            // 入场先令 Visibility 与命中测试生效，再开始动画。
            SettingsRail.Visibility = Visibility.Visible;
            SettingsRail.IsHitTestVisible = true;
        }
        var storyboard = new Storyboard();
        // Both animations start from the current values, so a reversal mid-animation continues
        // smoothly. Showing takes 240/280 ms with ease-out; hiding takes 150/170 ms with ease-in.
        var fade = new DoubleAnimation
        {
            From = SettingsRail.Opacity,
            To = visible ? 1 : 0,
            Duration = TimeSpan.FromMilliseconds(visible ? 240 : 150),
            EasingFunction = new CubicEase
            {
                EasingMode = visible ? EasingMode.EaseOut : EasingMode.EaseIn,
            },
        };
        Storyboard.SetTarget(fade, SettingsRail);
        Storyboard.SetTargetProperty(fade, nameof(UIElement.Opacity));
        storyboard.Children.Add(fade);
        var slide = new DoubleAnimation
        {
            From = SettingsRailTranslation.X,
            To = visible ? 0 : -14,
            Duration = TimeSpan.FromMilliseconds(visible ? 280 : 170),
            EasingFunction = new CubicEase
            {
                EasingMode = visible ? EasingMode.EaseOut : EasingMode.EaseIn,
            },
        };
        Storyboard.SetTarget(slide, SettingsRailTranslation);
        Storyboard.SetTargetProperty(slide, nameof(TranslateTransform.X));
        storyboard.Children.Add(slide);
        // On completion the end values are written directly and, when hiding, the rail is
        // collapsed and stops taking hits.
        storyboard.Completed += (_, _) =>
        {
            // 旧动画晚于新动画完成时不能恢复旧状态；稳态只由动画开始前的状态守卫复用。
            if (!ReferenceEquals(_settingsRailStoryboard, storyboard)) return;
            _settingsRailStoryboard = null;
            _settingsRailShown = visible;
            SettingsRail.Opacity = visible ? 1 : 0;
            SettingsRailTranslation.X = visible ? 0 : -14;
            if (!visible)
            {
                SettingsRail.IsHitTestVisible = false;
                SettingsRail.Visibility = Visibility.Collapsed;
            }
        };
        // The field is set before Begin so the Completed handler's identity check matches this
        // storyboard.
        _settingsRailStoryboard = storyboard;
        storyboard.Begin();
    }

    /// <summary>最近一次上报的最大化许可；尚未上报时视为不允许。</summary>
    private bool IsMaximizeAllowed => _lastReportedMaximizeAllowed == true;

    /// <summary>
    /// Returns the height term of the ratio: 10 for 16:10, and 9 for every other value, including
    /// Free.
    /// </summary>
    private static int RatioHeight(AppearanceAspectRatio ratio) => ratio switch
    {
        AppearanceAspectRatio.Ratio16x10 => 10,
        _ => 9,
    };

    /// <summary>
    /// Runs only when the requested ratio differs from the applied one and the window uses an
    /// OverlappedPresenter. The first run may restore saved bounds instead of fitting.
    /// </summary>
    private void ApplyWindowRatio()
    {
        var ratio = _appearance.WindowRatio;
        if (_appliedWindowRatio == ratio || AppWindow.Presenter is not OverlappedPresenter presenter)
        {
            return;
        }
        // A null _appliedWindowRatio marks the first apply, the only time saved bounds are
        // restored.
        var firstApply = _appliedWindowRatio == null;
        var current = ReadWindowRect();
        var wasRestored = presenter.State == OverlappedPresenterState.Restored;
        _appliedWindowRatio = ratio;
        // A maximized or minimized window cannot be resized now, so the fit is left pending until
        // QueueWindowRatioFit finds it restored.
        _windowRatioNeedsFit = !wasRestored;
        presenter.PreferredMinimumWidth = 1280;
        // Minimum width is 1280 and minimum height comes from the ratio's height term; Free uses
        // the 9 term.
        presenter.PreferredMinimumHeight = LauncherWindowGeometry.MinimumHeight(
            ratio == AppearanceAspectRatio.Free ? 9 : RatioHeight(ratio));
        if (firstApply && _appearance.RememberWindowBounds
            && TryRestoreSavedWindowBounds(presenter, ratio))
        {
            return;
        }
        // When restored, the window is resized to the ratio at once. The first apply uses width
        // 1280; later applies keep the current width.
        if (wasRestored)
        {
            // 还原状态下按本次请求的目标宽度等比调整，避免先用旧尺寸短暂显示后再改动。
            FitWindowRatio(current, firstApply ? 1280 : current.Width);
        }
        RefreshMaximizeEligibility();
    }

    /// <summary>
    /// Returns false only when nothing is saved. Otherwise it moves the window to the saved bounds
    /// grown to the minimum size; for example, a saved width of 1000 becomes 1280.
    /// </summary>
    private bool TryRestoreSavedWindowBounds(
        OverlappedPresenter presenter,
        AppearanceAspectRatio ratio)
    {
        var saved = LauncherWindowBoundsStore.Load();
        if (saved == null) return false;
        var minWidth = 1280;
        var minHeight = LauncherWindowGeometry.MinimumHeight(
            ratio == AppearanceAspectRatio.Free ? 9 : RatioHeight(ratio));
        var savedRect = new LauncherWindowRect(
            saved.X,
            saved.Y,
            saved.X + Math.Max(saved.Width, minWidth),
            saved.Y + Math.Max(saved.Height, minHeight));
        // The work area used is the one of the monitor under the saved rectangle, or else the
        // sizing monitor, or null when neither is found.
        LauncherWindowRect? monitorBounds = TryGetMonitorForRect(
            savedRect,
            out var savedMonitor)
            ? savedMonitor.WorkArea.ToGeometry()
            : TryGetSizingMonitor(out var defaultMonitor)
                ? defaultMonitor.WorkArea.ToGeometry()
                : null;
        // Free ratio only clamps the rectangle; a fixed ratio refits height from the saved width.
        var target = ratio == AppearanceAspectRatio.Free
            ? ClampFreeBounds(savedRect, monitorBounds, minWidth, minHeight)
            : LauncherWindowGeometry.FitWidth(
                savedRect,
                monitorBounds,
                savedRect.Width,
                RatioHeight(ratio));
        // This is recorded as the last restored bounds so that a later save while maximized still
        // has a restored rectangle.
        _lastRestoredBounds = target;
        AppWindow.MoveAndResize(new RectInt32(target.Left, target.Top, target.Width, target.Height));
        // 刷新最大化许可后再恢复保存的最大化状态。
        RefreshMaximizeEligibility();
        // Maximize eligibility is refreshed for the new position first; a saved maximized state is
        // restored only if the monitor allows it.
        if (saved.IsMaximized && IsMaximizeAllowed) presenter.Maximize();
        return true;
    }

    /// <summary>
    /// Reconfigures the caption area. Theme playback strips the title bar and keeps the border;
    /// otherwise the custom title bar is set up when the platform supports it.
    /// </summary>
    private void OnMaximizeAllowedChanged(bool allowed)
    {
        if (AppWindow.Presenter is not OverlappedPresenter presenter)
        {
            return;
        }
        if (_themePlaybackHidesCaption)
        {
            TitleBarContainer.Visibility = Visibility.Collapsed;
            // The custom title bar is unregistered before the presenter loses its title bar, and
            // the flag is cleared so it is registered again later.
            if (_customTitleBarRegistered)
            {
                SetTitleBar(null);
                _customTitleBarRegistered = false;
            }
            if (presenter.HasTitleBar || !presenter.HasBorder)
                presenter.SetBorderAndTitleBar(true, false);
            return;
        }
        if (!AppWindowTitleBar.IsCustomizationSupported())
        {
            // 不支持自定义标题栏时只隐藏自绘标题栏。
            TitleBarContainer.Visibility = Visibility.Collapsed;
            return;
        }
        // Border and system title bar are restored only before the first registration. After that,
        // content is extended into the title bar and TitleBar is registered once.
        if (!_customTitleBarRegistered)
        {
            // 尚未注册自定义标题栏时先恢复边框与标题栏。
            if (!presenter.HasTitleBar || !presenter.HasBorder)
                presenter.SetBorderAndTitleBar(true, true);
        }
        TitleBarContainer.Visibility = Visibility.Visible;
        if (!ExtendsContentIntoTitleBar) ExtendsContentIntoTitleBar = true;
        if (!_customTitleBarRegistered)
        {
            SetTitleBar(TitleBar);
            _customTitleBarRegistered = true;
        }
        // Tall height, caption colors and caption inset are reapplied on every non-playback call.
        AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Tall;
        SetCaptionColors();
        UpdateCaptionInset();
    }

    /// <summary>当前显示器的长宽比是否满足窗口比例；自由比例总是满足。</summary>
    private bool IsCurrentMonitorRatioCompatible()
    {
        // A Free ratio, whether applied or requested, never blocks maximize.
        if (_appliedWindowRatio.GetValueOrDefault() == AppearanceAspectRatio.Free
            || _appearance.WindowRatio == AppearanceAspectRatio.Free)
        {
            return true;
        }
        // When no sizing monitor is found the monitor counts as incompatible, which blocks
        // maximize.
        if (!TryGetSizingMonitor(out var monitor)) return false;
        var area = monitor.MonitorArea.ToGeometry();
        return LauncherWindowGeometry.IsCompatibleMonitor(area.Width, area.Height);
    }

    /// <summary>
    /// 当前显示器不满足比例时拦截 SC_MAXIMIZE，
    /// 以及还原状态下标题栏或最大化按钮上的非客户区双击。
    /// </summary>
    private bool ShouldSuppressMaximize(uint message, nuint wParam) =>
        _appliedWindowRatio is not null && (message switch
        {
            _ when message == SystemCommandMessage
                && ((nint)wParam & 0xFFF0) == 0xF030
                => !IsCurrentMonitorRatioCompatible(),
            _ when message == NonClientDoubleClickMessage
                && (wParam == 2 || wParam == 9)
                && AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Restored }
                => !IsCurrentMonitorRatioCompatible(),
            _ => false,
        });

    /// <summary>
    /// Returns true only when it has rewritten the sizing rectangle in place; every other handled
    /// message just updates drag state or queues follow-up work and returns false.
    /// </summary>
    private bool TryConstrainSizing(uint message, nuint edge, nint rectangle)
    {
        if (_appliedWindowRatio is not { } ratio)
        {
            return false;
        }
        switch (message)
        {
            // Only sizing messages with a non-null rectangle and an edge from 1 to 8 are
            // constrained; Free ratio lets them through unchanged.
            case 0x0214 when rectangle != 0 && edge >= 1 && edge <= 8:
                if (ratio == AppearanceAspectRatio.Free)
                {
                    return false;
                }
                var original = Marshal.PtrToStructure<SizingRect>(rectangle).ToGeometry();
                // 首帧可能早于基线记录，必须先保存此刻原始矩形，不能把已收到的像素增量吸收为当前大小。
                var start = _windowInSizeMove
                    ? _windowDragStart ??= original
                    : original;
                // The rectangle is written back through the same pointer, so the system uses the
                // constrained size for this drag step.
                Marshal.StructureToPtr(new SizingRect(
                    LauncherWindowGeometry.ConstrainDrag(
                        original,
                        start,
                        (LauncherSizingEdge)edge,
                        RatioHeight(ratio))), rectangle, fDeleteOld: false);
                return true;
            // Marks the start of the move/size loop; the queued helpers skip work while
            // _windowInSizeMove is true.
            case 0x0231:
                _windowInSizeMove = true;
                // 进入拖动时以当前真实矩形作为基线。
                _windowDragStart = ReadWindowRect();
                return false;
            // At the end of the loop the baseline is cleared, and the ratio fit, maximize refresh
            // and bounds save are queued now that they are no longer skipped.
            case 0x0232:
                _windowInSizeMove = false;
                _windowDragStart = null;
                QueueWindowRatioFit();
                QueueMaximizeEligibilityRefresh();
                QueueSaveWindowBounds();
                return false;
            // Clears the drag baseline, forces a pending ratio fit and refreshes maximize
            // eligibility.
            case 0x02E0:
                _windowDragStart = null;
                _windowRatioNeedsFit = true;
                QueueWindowRatioFit();
                QueueMaximizeEligibilityRefresh();
                return false;
            case 0x0005:
            case 0x0047:
            case 0x007E:
                // For 0x0005 an edge value of 0 also queues a ratio fit, and values 0 and 2 queue
                // a bounds save; all three messages refresh maximize eligibility.
                if (message == 0x0005 && edge == 0) QueueWindowRatioFit();
                if (message == 0x0005
                    && (edge == 0 || edge == 2))
                    QueueSaveWindowBounds();
                QueueMaximizeEligibilityRefresh();
                return false;
            default:
                return false;
        }
    }

    /// <summary>异步读取最终矩形后再刷新最大化许可。</summary>
    private void QueueMaximizeEligibilityRefresh()
    {
        // The flag takes TryEnqueue's result, so a failed enqueue leaves it false and the next
        // call tries again.
        if (_closed || _maximizeRefreshQueued)
        {
            return;
        }
        _maximizeRefreshQueued = DispatcherQueue.TryEnqueue(() =>
        {
            _maximizeRefreshQueued = false;
            RefreshMaximizeEligibility();
        });
    }

    /// <summary>拖动结束后仅在还原状态下按比例修正窗口尺寸。</summary>
    private void QueueWindowRatioFit()
    {
        if (_closed || _windowInSizeMove || !_windowRatioNeedsFit || _windowRatioFitQueued)
        {
            return;
        }
        // State is checked again inside the callback because a drag, a close or a maximize may
        // have happened since it was queued.
        _windowRatioFitQueued = DispatcherQueue.TryEnqueue(() =>
        {
            _windowRatioFitQueued = false;
            if (_closed || _windowInSizeMove || !_windowRatioNeedsFit
                || AppWindow.Presenter is not OverlappedPresenter { State: OverlappedPresenterState.Restored })
            {
                return;
            }
            // The pending flag is cleared before the attempt, so a failed fit is logged and not
            // retried until something sets it again.
            _windowRatioNeedsFit = false;
            try
            {
                var current = ReadWindowRect();
                FitWindowRatio(current, current.Width);
            }
            catch (Exception error) when (error is ArgumentException
                or System.Runtime.InteropServices.COMException or InvalidOperationException)
            {
                // 适配是尺寸约束的补偿路径；即时重试会和 WM_SIZING 再次竞争。
                LauncherLog.Write("ui", "适配窗口比例已跳过：" + error.Message);
            }
        });
    }

    /// <summary>启用记忆窗口边界时排队保存当前边界。</summary>
    private void QueueSaveWindowBounds()
    {
        // Saving is skipped during a drag and while bounds remembering is off; the end of the drag
        // queues a save.
        if (_closed || _windowInSizeMove || _windowBoundsSaveQueued
            || !_appearance.RememberWindowBounds)
        {
            return;
        }
        _windowBoundsSaveQueued = DispatcherQueue.TryEnqueue(() =>
        {
            _windowBoundsSaveQueued = false;
            if (!_closed && !_windowInSizeMove)
            {
                SaveCurrentWindowBounds();
            }
        });
    }

    /// <summary>
    /// Skips minimized windows and runs only after a ratio has been applied.
    /// </summary>
    private void SaveCurrentWindowBounds()
    {
        if (_appliedWindowRatio == null || !_appearance.RememberWindowBounds
            || AppWindow.Presenter is not OverlappedPresenter presenter
            || presenter.State == OverlappedPresenterState.Minimized)
        {
            return;
        }
        var isMaximized = presenter.State == OverlappedPresenterState.Maximized;
        // 最大化时 AppWindow 矩形是屏幕尺寸；保存仍处于 Restored 状态的原始比例边界。
        var rect = isMaximized
            ? _lastRestoredBounds ?? ReadWindowRect()
            : ReadWindowRect();
        // Only a restored rectangle of at least 1280 by MinimumHeight(9) becomes the remembered
        // restored bounds; smaller ones are still saved but not kept for later maximized saves.
        if (!isMaximized && rect.Width >= 1280
            && rect.Height >= LauncherWindowGeometry.MinimumHeight(9))
        {
            _lastRestoredBounds = rect;
        }
        // Rectangles with zero or negative size are never written to the store.
        if (rect.Width <= 0 || rect.Height <= 0) return;
        LauncherWindowBoundsStore.Save(new LauncherWindowBounds(
            rect.Left,
            rect.Top,
            rect.Width,
            rect.Height,
            isMaximized));
    }
}
