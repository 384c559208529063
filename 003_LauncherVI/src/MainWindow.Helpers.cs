/*
 * Covers the avatar-menu actions, localized labels and accessibility names, and applying fetched
 * remote configuration. Configuration is held back while the repository picker is open and can
 * bring a background image. The file also keeps the greeting and launch-hint state and applies the
 * rounded or square corner style. RefreshConfigurationAsync feeds ApplyConfiguration, which
 * refreshes the repository list, stage, greeting, hint and launch availability in that order.
 * Launch hints use an override string, and only a sticky override survives UpdateLaunchHint.
 * Corner styling sets app resources and design radii, then sweeps the main tree and any open
 * popups, counting the swept elements in _cornerRadiiSynced for the log.
 */
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using Windows.Storage;
using WinRT.Interop;
using LauncherVI.Engine;

namespace LauncherVI;

public sealed partial class MainWindow
{
    private void GreetingAccountItem_Click(object sender, RoutedEventArgs args)
        => OpenAccountAfterAvatarMenu(startSignIn: false);

    /// <summary>
    /// The menu is hidden first and the settings open in a later dispatcher callback. That callback
    /// checks _closed and PreferencesPane.IsOpen again because both can change in between.
    /// </summary>
    private void OpenAccountAfterAvatarMenu(bool startSignIn)
    {
        GreetingAvatarMenu.Hide();
        DispatcherQueue.TryEnqueue(() =>
        {
            if (_closed || PreferencesPane.IsOpen)
            {
                return;
            }
            OpenAccountSettings(GreetingAvatarButton);
            // Sign-in is requested only when asked for, with no account and no sign-in already
            // running.
            if (startSignIn && _account is null && _signIn is null)
            {
                AccountActionRequested(this, EventArgs.Empty);
            }
        });
    }

    private async void GreetingPersonalCenterItem_Click(object sender, RoutedEventArgs args)
    {
        GreetingAvatarMenu.Hide();
        await OpenPersonalCenterAsync();
    }

    private void GreetingSignOutItem_Click(object sender, RoutedEventArgs args)
    {
        GreetingAvatarMenu.Hide();
        // AccountActionRequested is raised only when an account exists and no sign-in is in
        // progress.
        if (_account is not null && _signIn is null)
        {
            AccountActionRequested(sender, EventArgs.Empty);
        }
    }

    /// <summary>
    /// _pendingConfiguration holds a configuration fetched while the picker was open, and
    /// _pendingConfigurationHooked ensures the SelectionChanged handler is added only once.
    /// </summary>
    private LauncherConfiguration? _pendingConfiguration;
    private bool _pendingConfigurationHooked;

    private void InitializeLabels()
    {
        LaunchLabel.Text = _text.Get("launch");
        RepositoryPicker.ApplyLocalization(_text);
        RepositoryPickerPanel.ApplyLocalization(_text);
        ConsolePane.ApplyLocalization(_text);
        ParamsFlyout.ApplyLocalization(_text);
        ApplyDashboardShortcutLocalization();
        var settings = _text.Get("settings");
        AutomationProperties.SetName(SettingsButton, settings);
        ToolTipService.SetToolTip(SettingsButton, settings);
        // The launch button's accessible name reuses the label text set just above.
        AutomationProperties.SetName(LaunchButton, LaunchLabel.Text);
        var forceStop = _text.Get("launchForceStop");
        ForceStopLabel.Text = forceStop;
        AutomationProperties.SetName(ForceStopButton, forceStop);
        ToolTipService.SetToolTip(ForceStopButton, forceStop);
        var paramsTip = _text.Get("paramsFlyoutHeading");
        AutomationProperties.SetName(ParamsButton, paramsTip);
        ToolTipService.SetToolTip(ParamsButton, paramsTip);
        var consoleTip = _text.Get("consoleHeading");
        AutomationProperties.SetName(ConsoleButton, consoleTip);
        ToolTipService.SetToolTip(ConsoleButton, consoleTip);
    }

	    private void ApplyConfiguration(
	        LauncherConfiguration config,
	        bool deferPanelLoad = false)
    {
        // Clearing the pending value stops a later picker selection from applying an older
        // configuration over this one.
        _pendingConfiguration = null;
        _configuration = config;
        RefreshRepositoryList(deferPanelLoad);
        ApplyStageAppearance();
        UpdateGreeting();
        UpdateLaunchHint();
        UpdateLaunchAvailability();
    }

    private async Task RefreshConfigurationAsync(CancellationToken cancellation)
    {
        try
        {
            var config = await LauncherConfiguration.FetchAsync(cancellation);
            // A null result or a closed window keeps the current configuration.
            if (config is null || _closed)
            {
                return;
            }
            if (RepositoryPicker.IsOpen)
            {
                // 弹窗展开时不重排；待选择变化后再应用配置
                _pendingConfiguration = config;
                // The handler is added at most once and never removed. It applies whatever is
                // pending when the selection changes, and ApplyConfiguration clears it, so later
                // selections do nothing until a new fetch stores one.
                if (!_pendingConfigurationHooked)
                {
                    _pendingConfigurationHooked = true;
                    RepositoryPicker.SelectionChanged += (_, _) =>
                    {
                        if (_pendingConfiguration is { } pending)
                        {
                            ApplyConfiguration(pending);
                        }
                    };
                }
            }
            else
            {
                ApplyConfiguration(config);
            }

            // Only an absolute https image URL without user info is fetched; otherwise the
            // configuration stays applied and no image is loaded.
            if (!Uri.TryCreate(config.Background.ImageUrl, UriKind.Absolute, out var imageUri)
                || imageUri.Scheme != Uri.UriSchemeHttps
                || !string.IsNullOrEmpty(imageUri.UserInfo))
            {
                return;
            }

            // The linked token ends the download when the caller cancels or after 8 seconds; the 8
            // * 1024 * 1024 argument equals 8,388,608 bytes.
            using var imageCancellation = CancellationTokenSource
                .CreateLinkedTokenSource(cancellation);
            imageCancellation.CancelAfter(TimeSpan.FromSeconds(8));
            var bytes = await LauncherData.GetAsync(
                imageUri,
                8 * 1024 * 1024,
                imageCancellation.Token);
            // _closed is checked after each await because the window can close while the download
            // or decode is pending.
            if (_closed)
            {
                return;
            }
            var image = await DecodeImageSourceAsync(bytes, 1440);
            if (_closed || image is null)
            {
                return;
            }
            BackdropImage.Source = image;
            ApplyStageAppearance();
            if (!_reduceMotion && BackdropLayer.Visibility == Visibility.Visible)
            {
                AnimateEntrance(BackdropLayer, TimeSpan.Zero, fadeFrom: 0);
            }
        }
        catch (Exception error) when (error is HttpRequestException or IOException
            or System.Text.Json.JsonException or OperationCanceledException)
        {
            // 远程舞台素材是可降级的外观增强项。
        }
    }

    private void UpdateGreeting()
    {
        // Hours 5–10 are morning, 11–13 noon, 14–17 afternoon and 18–22 evening, while 23 and 0–4
        // are late night; for example, 13:59 gives noon and 23:10 gives late night.
        var hour = DateTime.Now.Hour;
        var key = hour switch
        {
            >= 18 and < 23 => "greetingEvening",
            >= 11 and < 14 => "greetingNoon",
            >= 14 and < 18 => "greetingAfternoon",
            >= 5 and < 11 => "greetingMorning",
            _ => "greetingLateNight",
        };
        // An enabled remote greeting whose window covers now takes the place of the time-of-day text.
        var remote = _configuration.Greetings.FirstOrDefault(entry => entry.Matches(DateTime.Now));
        // The first matching remote entry wins.
        var greeting = remote is null ? _text.Get(key) : _text.Greeting(remote);
        if (GreetingText.Text != greeting)
        {
            // The fade plays only when motion is allowed, the text is loaded and non-empty text is
            // replaced, so the first fill appears without animation.
            var transition = !_reduceMotion
                && GreetingText.IsLoaded
                && GreetingText.Text.Length != 0;
            GreetingText.Text = greeting;
            if (transition)
            {
                AnimateEntrance(GreetingText, TimeSpan.Zero, fadeFrom: 0);
            }
        }
    }

    private void UpdateLaunchHint()
    {
        // Hint updates are skipped while a loading screen or inline loading is showing launch
        // progress.
        if (LaunchHint is null || _launchLoadingScreenOpen || _inlineLaunchLoading)
        {
            return;
        }
        // 非粘附提示不保留覆盖，回到常驻的启动状态。
        if (!_launchHintSticky)
        {
            _launchHintOverride = null;
        }
        // For example, a hint set by SetLaunchHintSticky is rendered again here, while one set by
        // SetLaunchHint is dropped and replaced by the composed status.
        RenderLaunchHint(_launchHintOverride ?? ComposeLaunchStatus());
    }

    private void SetLaunchHint(string hint)
    {
        // 新提示覆盖旧提示，并解除旧提示留下的粘附。
        _launchHintSticky = false;
        // A blank hint clears the override, so the composed launch status shows instead.
        _launchHintOverride = string.IsNullOrWhiteSpace(hint) ? null : hint;
        RenderLaunchHint(_launchHintOverride ?? ComposeLaunchStatus());
    }

    private void SetLaunchHintSticky(string hint)
    {
        // 粘附提示：UpdateLaunchHint 不再覆盖。
        _launchHintSticky = true;
        _launchHintOverride = hint;
        RenderLaunchHint(hint);
    }

    private void ApplyCornerRadii(bool rounded)
    {
        // App-wide radii switch between 6 and the overlay design value or 0, and each named
        // element gets its own design radius through LauncherCornerStyle.
        var appResources = Microsoft.UI.Xaml.Application.Current.Resources;
        appResources["ControlCornerRadius"] = new CornerRadius(rounded ? 6 : 0);
        appResources["OverlayCornerRadius"] = new CornerRadius(rounded ? OverlayDesignCornerRadius : 0);
        ApplyDesignCornerRadius(SettingsButton, Control.CornerRadiusProperty, 7, rounded);
        ApplyDesignCornerRadius(LaunchButton, Control.CornerRadiusProperty, PrimaryActionDesignCornerRadius, rounded);
        ApplyDesignCornerRadius(ForceStopButton, Control.CornerRadiusProperty, PrimaryActionDesignCornerRadius, rounded);
        ApplyDesignCornerRadius(ParamsButton, Control.CornerRadiusProperty, ParamsButtonDesignCornerRadius, rounded);
        ApplyDesignCornerRadius(RepositoryPicker, Control.CornerRadiusProperty, 7, rounded);
        ApplyDesignCornerRadius(RepositoryPicker.FocusTargetButton, Control.CornerRadiusProperty, RepositoryPickerDesignCornerRadius, rounded);
        ApplyDesignCornerRadius(VersionBadge, Border.CornerRadiusProperty, 4, rounded);
        RepositoryPickerPanel.ApplyCornerStyle(rounded);
        // The counter is reset and then added to by the sweeps of Root and open popups, and the
        // total is written to the log below.
        _cornerRadiiSynced = 0;
        SyncCornerRadii(Root, rounded);
        SyncOpenPopupCornerRadii(rounded);
        _mainFocusFrost.SyncAllCornerRadii(); // 磨砂遮罩圆角跟随样式切换
        ApplySquareDockAlignment(rounded);
        LauncherLog.Write("appearance", rounded
            ? $"窗口风格：Win11（圆角）· 同步 {_cornerRadiiSynced} 个圆角元素{CornerRadiusProbe()}"
            : $"窗口风格：Win10（全部直角）· 同步 {_cornerRadiiSynced} 个圆角元素{CornerRadiusProbe()}");
    }

    private void ApplyDesignCornerRadius(
        FrameworkElement element,
        DependencyProperty property,
        double design,
        bool rounded)
    {
        LauncherCornerStyle.Apply(element, property, new CornerRadius(design), rounded);
    }

    /// <summary>
    /// Rounded style gives the settings button a fixed, centered 48×48 size; square style clears
    /// the size so the button stretches to its slot.
    /// </summary>
    private void ApplySquareDockAlignment(bool rounded)
    {
        if (rounded)
        {
            SettingsButton.Width = 48;
            SettingsButton.Height = 48;
            SettingsButton.HorizontalAlignment = HorizontalAlignment.Center;
            SettingsButton.VerticalAlignment = VerticalAlignment.Center;
            return;
        }
        SettingsButton.ClearValue(FrameworkElement.WidthProperty);
        SettingsButton.ClearValue(FrameworkElement.HeightProperty);
        SettingsButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        SettingsButton.VerticalAlignment = VerticalAlignment.Stretch;
    }

    private string CornerRadiusProbe()
        => $"（设置按钮 {SettingsButton.CornerRadius.TopLeft:0} · "
           + $"仓库按钮 {RepositoryPicker.FocusTargetButton.CornerRadius.TopLeft:0} · "
           + $"版本角标 {VersionBadge.CornerRadius.TopLeft:0}）";

    /// <summary>
    /// Adds the number of elements LauncherCornerStyle.Sweep reports to the running total.
    /// </summary>
    private void SyncCornerRadii(DependencyObject subtree, bool rounded)
        => _cornerRadiiSynced += LauncherCornerStyle.Sweep(subtree, rounded);

    /// <summary>已打开的弹窗不在主可视树内，单独补扫一次。</summary>
    private void SyncOpenPopupCornerRadii(bool rounded)
    {
        // With no XamlRoot yet, there are no popups to sweep.
        var xamlRoot = Root.XamlRoot;
        if (xamlRoot is null)
        {
            return;
        }
        foreach (var popup in VisualTreeHelper.GetOpenPopupsForXamlRoot(xamlRoot))
        {
            if (popup.Child is { } child)
            {
                SyncCornerRadii(child, rounded);
            }
        }
    }

    /// <summary>按当前圆角风格给元素子树统一赋值。</summary>
    internal void SyncCornerRadii(DependencyObject subtree)
        => SyncCornerRadii(subtree, LauncherCornerStyle.Rounded);

    /// <summary>弹窗刚挂进可视树时先扫一次，并在下一次布局后再补扫一次。</summary>
    internal void SyncCornerRadiiAfterLayout(FrameworkElement pane)
    {
        if (pane is null)
        {
            return;
        }
        // This overload sweeps without passing the rounded flag, and the square-style log line
        // appears only when LauncherCornerStyle.Rounded is false.
        var swept = LauncherCornerStyle.Sweep(pane);
        _cornerRadiiSynced += swept;
        if (!LauncherCornerStyle.Rounded)
        {
            LauncherLog.Write("appearance", $"{pane.GetType().Name} 直角补扫：{swept} 个元素");
        }

        // The handler is declared before it is assigned so the lambda can unsubscribe itself, and
        // it catches elements that appear only after the next layout pass.
        EventHandler<object>? handler = null;
        handler = (_, _) =>
        {
            pane.LayoutUpdated -= handler; // 只补扫一次
            var late = LauncherCornerStyle.Sweep(pane);
            _cornerRadiiSynced += late;
            if (late > 0 && !LauncherCornerStyle.Rounded)
            {
                LauncherLog.Write("appearance", $"{pane.GetType().Name} 直角补扫（布局后）：{late} 个元素");
            }
        };
        pane.LayoutUpdated += handler;
    }

    /// <summary>
    /// Sweeps the currently open popups using the current corner style.
    /// </summary>
    private void SyncCornerRadiiForDropDown()
    {
        SyncOpenPopupCornerRadii(LauncherCornerStyle.Rounded);
    }
}
