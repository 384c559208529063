using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Windows.Input;
using LauncherVI.Engine;
using LauncherVI.Updates;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Windows.System;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Media;
using Windows.System;
using Windows.UI.Core;
using Windows.UI;
using VirtualKey = Windows.System.VirtualKey;
using VirtualKeyModifiers = Windows.System.VirtualKeyModifiers;
using WinRT.Interop;

namespace LauncherVI;

public sealed partial class MainWindow : IPluginHostBridge
{
    /// <summary>
    /// Prefers the active pack when it has the profile, otherwise the first installed pack that
    /// does. Returns null when none has it.
    /// </summary>
    private LauncherThemePack? FindThemeSoundPack(string profileId)
    {
        return _installedThemePacks.FirstOrDefault(theme => theme == _activeThemePack &&
                                                             theme.ButtonSounds.Any(sound => sound.ProfileId == profileId)) ??
               _installedThemePacks.FirstOrDefault(theme => theme.ButtonSounds.Any(sound => sound.ProfileId == profileId));
    }

    /// <summary>
    /// Only the latest queued request may play. Each call stores a fresh token, and the queued
    /// callback bails if the token has been replaced or cleared. The profile and didNavigate() are
    /// checked again when the dispatcher runs the callback, not now.
    /// </summary>
    private void QueueThemeKeySound(string actionId, Func<bool> didNavigate)
    {
        if (_appearance.SelectedKeySoundProfileId is not { } profileId ||
            FindThemeSoundPack(profileId) is not { } soundTheme)
        {
            ThemeKeySoundDiag($"跳过 {actionId}：档位={_appearance.SelectedKeySoundProfileId ?? "无"}");
            return;
        }
        var request = new object();
        _pendingThemeKeySound = request;
        if (!DispatcherQueue.TryEnqueue(() =>
        {
            // A newer queued sound, or PlayThemeSound clearing the field, cancels this request.
            if (_closed || !ReferenceEquals(_pendingThemeKeySound, request)) return;
            _pendingThemeKeySound = null;
            // The profile may have changed between queueing and dispatch. If the pack lookup now
            // fails, the pack captured at queue time is used.
            if (_appearance.SelectedKeySoundProfileId == profileId && didNavigate())
                _themeSoundPlayer.Play(FindThemeSoundPack(profileId) ?? soundTheme,
                    profileId, actionId);
        }))
            _pendingThemeKeySound = null;
    }


    // 下拉打开时播放选择音效，并给弹出层挂上按键音效。
    private void ThemeCombo_DropDownOpened(object? sender, object args)
    {
        // The suppression flag covers one repository picker opening and is consumed there. Other
        // combo boxes always play.
        if (sender == RepositoryPicker && _suppressNextRepositoryPickerOpenSound)
            _suppressNextRepositoryPickerOpenSound = false;
        else
            PlayThemeSound("selected");

        if (sender is not ComboBox combo || combo.XamlRoot is not { } root) return;
        SyncCornerRadiiForDropDown();
        // Key sounds are attached to every popup currently open for this XAML root.
        foreach (var popup in VisualTreeHelper.GetOpenPopupsForXamlRoot(root))
            if (popup.Child is { } popupContent)
                AttachThemeSoundKeyScope(popupContent);
    }

    private void ThemeSound_Click(object sender, RoutedEventArgs args)
    {
        PlayThemeSound("selected");
    }

    private void SuppressNextRepositoryPickerOpenSound() => _suppressNextRepositoryPickerOpenSound = true;

    private void ThemeSlider_PointerReleased(object sender, PointerRoutedEventArgs args)
    {
        if (sender is not Slider s || !s.IsEnabled) return;
        var point = args.GetCurrentPoint(s);
        // Touch and pen releases always play. Mouse releases play only for the left button.
        if (point.PointerDeviceType != Microsoft.UI.Input.PointerDeviceType.Mouse ||
            point.Properties.PointerUpdateKind == Microsoft.UI.Input.PointerUpdateKind.LeftButtonReleased)
            PlayThemeSound("progress");
    }

    // 鼠标悬停跟踪，供开关判断切换是否由指针触发。
    private void ThemeSound_PointerEntered(object sender, PointerRoutedEventArgs args)
    {
        if (sender is Control c) _themePointerTargets.Add(c);
    }

    private void ThemeSound_PointerExited(object sender, PointerRoutedEventArgs args)
    {
        if (sender is Control c) _themePointerTargets.Remove(c);
    }

    private void TrackThemeSoundPointer(Control control)
    {
        // Remove-then-add keeps repeated attach passes from stacking duplicate handlers.
        control.PointerEntered -= ThemeSound_PointerEntered;
        control.PointerEntered += ThemeSound_PointerEntered;
        control.PointerExited -= ThemeSound_PointerExited;
        control.PointerExited += ThemeSound_PointerExited;
    }

    private void AttachThemeSoundHandlers()
    {
        foreach (var control in FindThemeSoundTargets(Root))
        {
            switch (control)
            {
                case ButtonBase b:
                    var automationId = AutomationProperties.GetAutomationId(b);
                    // Click is removed before the exclusion check, so excluded buttons end up with
                    // no generic click sound even if an earlier pass attached one.
                    b.Click -= ThemeSound_Click;
                    if (b == LaunchButton
                        || b == ForceStopButton
                        || automationId == "SettingsBackButton"
                        || automationId == "ParamsCloseButton"
                        || b.Name == "BackButton")
                        break;
                    b.Click += ThemeSound_Click;
                    break;
                case ComboBox c:
                    c.DropDownOpened -= ThemeCombo_DropDownOpened;
                    c.DropDownOpened += ThemeCombo_DropDownOpened;
                    break;
                case Slider s:
                    var handler = _themeSliderReleaseHandler ??= ThemeSlider_PointerReleased;
                    s.RemoveHandler(UIElement.PointerReleasedEvent, handler);
                    // The cached delegate lets RemoveHandler match the instance added before.
                    // Passing true still delivers the release after the slider marks the pointer
                    // event handled.
                    s.AddHandler(UIElement.PointerReleasedEvent, handler, true);
                    break;
                case ToggleSwitch t:
                    t.Toggled -= ThemeToggle_Toggled;
                    t.Toggled += ThemeToggle_Toggled;
                    TrackThemeSoundPointer(t);
                    break;
            }
        }
    }

    /// <summary>
    /// The walk is lazy and visits each object once. It yields a ListView, or a MenuFlyoutItem
    /// carrying the event-sound tag, but not their descendants. A MenuFlyout's items are walked
    /// explicitly because they do not appear as visual children.
    /// </summary>
    private static IEnumerable<Control> FindThemeSoundTargets(DependencyObject root)
    {
        var visited = new HashSet<DependencyObject>();

        IEnumerable<Control> Walk(DependencyObject current)
        {
            if (!visited.Add(current)) yield break;
            if (current is Control control) yield return control;
            if (current is Microsoft.UI.Xaml.Controls.ListView)
                yield break;
            if (current is MenuFlyoutItem { Tag: string tag } && tag == ZalnoviaEventSoundTag)
                yield break;

            var count = VisualTreeHelper.GetChildrenCount(current);
            for (var i = 0; i < count; i++)
                if (VisualTreeHelper.GetChild(current, i) is { } child)
                    foreach (var descendant in Walk(child))
                        yield return descendant;

            if (current is MenuFlyout flyout)
                foreach (var item in flyout.Items)
                    foreach (var descendant in Walk(item))
                        yield return descendant;
        }

        return Walk(root);
    }

    private void ThemeToggle_Toggled(object sender, RoutedEventArgs args)
    {
        // Plays only when the toggle has focus or the pointer is over it, so a change made from
        // code while the toggle is unfocused and not hovered stays silent.
        if (sender is ToggleSwitch t && t.IsEnabled &&
            (t.FocusState != FocusState.Unfocused || _themePointerTargets.Contains(t)))
        {
            PlayThemeSound("toggle");
        }
    }

    private void PlayThemeSound(string actionId)
    {
        // Clears any deferred key sound so it cannot play after this immediate one.
        _pendingThemeKeySound = null; // 强制项优先于延迟请求
        if (_closed || _appearance.SelectedKeySoundProfileId is not { } profileId)
            return;
        var played = _themeSoundPlayer.Play(FindThemeSoundPack(profileId), profileId, actionId);
        if (actionId != "progress")
            LauncherLog.Write("sound", $"音效请求 action={actionId} profile={profileId} played={played}");
    }

    private static T? FindVisualAncestor<T>(DependencyObject? start) where T : DependencyObject
    {
        for (var current = start; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is T match) return match;
        }

        return null;
    }

    private void AttachDialogBackSound(ContentDialog dialog)
    {
        // Once Escape or gamepad B has played the back sound, the close button click does not play
        // it again. The flag stays set for this dialog instance.
        var sent = false;
        dialog.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler((_, args) =>
        {
            if (args.Key is not VirtualKey.Escape and not VirtualKey.GamepadB)
                return;
            sent = true;
            PlayThemeSound(ZalnoviaBackSoundTag);
        }), true);
        dialog.CloseButtonClick += (_, _) =>
        {
            if (!sent) PlayThemeSound(ZalnoviaBackSoundTag);
        };
    }

    private async Task ReturnFromLaunchLoadingAsync()
    {
        if (_inlineLaunchLoading)
        {
            _inlineLaunchLoading = false;
            SetLaunchButtonState(starting: false);
            // The launch button is focused only when the preferences pane is closed, so focus is
            // not moved behind it.
            if (!PreferencesPane.IsOpen) LaunchButton.Focus(FocusState.Programmatic);
            ResumeDeferredLauncherThemeRenderer();
            return;
        }

        if (!_launchLoadingScreenOpen) return;
        // Concurrent callers await the in-flight return instead of hiding twice.
        if (_returningFromLaunchLoading)
        {
            if (_returningFromLaunchLoadingTask is { } pending)
                await pending;
            return;
        }
        _returningFromLaunchLoading = true;
        // RunContinuationsAsynchronously keeps waiting callers from resuming inside TrySetResult,
        // so they resume only after this method's finally has run.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _returningFromLaunchLoadingTask = completion.Task;
        _themePreviewCancellation?.Cancel();
        _themePreviewCancellation?.Dispose();
        _themePreviewCancellation = null;
        try
        {
            await ThemePlayback.HideAsync();
        }
        finally
        {
            // The flags are reset even if HideAsync throws. The exception still propagates and
            // skips the steps below.
            _launchLoadingScreenOpen = false;
            _returningFromLaunchLoading = false;
            _returningFromLaunchLoadingTask = null;
            completion.TrySetResult(true);
        }

        ApplySettingsRail(true);
        if (_closed) return;
        SetLaunchButtonState(starting: false);
        if (!PreferencesPane.IsOpen)
        {
            SetMainInteractive(true);
            LaunchButton.Focus(FocusState.Programmatic);
        }
        ResumeDeferredLauncherThemeRenderer();
    }

    private void ResumeDeferredLauncherThemeRenderer()
    {
        if (_launcherRendererDeferred)
            RequestLauncherThemeRendererSync("加载页收起");
    }

    /// <summary>
    /// Id plus root path, so the same pack id loaded from another folder counts as a different
    /// renderer. A null result means no pack.
    /// </summary>
    private static string? LauncherRendererSignature(LauncherThemePack? pack) =>
        pack is null ? null : pack.Id + "@" + pack.RootPath;

    /// <summary>
    /// Runs one sync at a time. A request made while a sync is running only sets the pending flag,
    /// so any number of them collapse into one extra pass.
    /// </summary>
    private void RequestLauncherThemeRendererSync(string reason)
    {
        if (_closed) return;
        if (_launcherRendererSyncRunning)
        {
            _launcherRendererSyncPending = true;
            return;
        }
        _ = SyncLauncherThemeRendererAsync(reason);
    }

    private async Task SyncLauncherThemeRendererAsync(string reason)
    {
        _launcherRendererSyncRunning = true;
        try
        {
            do
            {
                // The flag is cleared before the await so that requests arriving during this pass
                // trigger another loop.
                _launcherRendererSyncPending = false;
                await ApplyLauncherThemeRendererAsync(reason);
            } while (_launcherRendererSyncPending && !_closed);
        }
        finally
        {
            _launcherRendererSyncRunning = false;
        }
    }

    // 主题包选了就换 launcher 渲染器，清除选择就撤掉它。
    // 换渲染器不重播开场。
    private async Task ApplyLauncherThemeRendererAsync(string reason)
    {
        var desired = LauncherRendererSignature(_activeThemePack);
        if (string.Equals(desired, _launcherRendererPackSignature, StringComparison.Ordinal)) return;
        var previous = _launcherRendererPackSignature ?? "(无)";
        var next = _activeThemePack?.Id ?? "(无)";

        if (_closed) return;
        // While the preferences pane or a loading screen is showing, only the deferred flag is
        // set. The stored signature is left alone, so the retry from
        // ResumeDeferredLauncherThemeRenderer still sees a difference.
        if (desired is not null && (PreferencesPane.IsOpen || _launchLoadingScreenOpen
            || _inlineLaunchLoading))
        {
            _launcherRendererDeferred = true;
            LauncherLog.Write("theme", $"主题包切换：{previous} → {next}，界面还在占用，等它收起后再建 launcher 渲染器");
            return;
        }
        _launcherRendererDeferred = false;

        if (ThemePlayback.HasLauncherRun)
        {
            LauncherLog.Write("theme", $"主题包切换：{previous} → {next}，先停掉旧的 launcher 渲染器");
            await ThemePlayback.HideAsync();
        }

        // The signature is recorded only after the old renderer is hidden. When no pack is active,
        // the method stops at this point.
        _launcherRendererPackSignature = desired;
        if (desired is null)
        {
            LauncherLog.Write("theme", "主题包切换：已没有生效的主题包，launcher 渲染器不再重建");
            return;
        }
        LauncherLog.Write("theme", $"主题包切换：{previous} → {next}，换掉 launcher 渲染器但不重播开场");
        _launcherRendererDeferred = false;
        await PlayLauncherRendererAsync();
    }

    private async Task PlayLauncherRendererAsync()
    {
        try
        {
            await PlayStartupThemeIntroAsync();
        }
        catch (Exception ex)
        {
            LauncherLog.Write("theme", "launcher 渲染器重建失败：" + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private async Task PlayStartupThemeIntroAsync()
    {
        // An intro needs frames, a video or layered scene support in the active pack.
        if (_closed || _hasProtocolActivation || PreferencesPane.IsOpen
            || !_appearance.UseLauncherIntro
            || _activeThemePack is not { } pack
            || (pack.LauncherIntroFrames.Count == 0 && pack.LauncherIntroVideo is null
                && !pack.SupportsLayeredScenePlayback))
        {
            LauncherLog.Write("theme",
                $"跳过开场动画：closed={_closed} protocol={_hasProtocolActivation} paneOpen={PreferencesPane.IsOpen} " +
                $"useIntro={_appearance.UseLauncherIntro} pack={_activeThemePack?.Id ?? "(无)"} " +
                $"frames={_activeThemePack?.LauncherIntroFrames.Count} video={_activeThemePack?.LauncherIntroVideo is not null} " +
                $"layered={_activeThemePack?.SupportsLayeredScenePlayback}");
            return;
        }

        // The main UI stays disabled during the intro. It is re-enabled only if the preferences
        // pane, the loading screen or a protocol activation has not taken over.
        SetMainInteractive(false);
        try
        {
            await ThemePlayback.PlayLauncherIntroAsync(pack, _text.Get, _reduceMotion);
        }
        finally
        {
            if (!_closed && !_hasProtocolActivation && !PreferencesPane.IsOpen
                && !_launchLoadingScreenOpen)
            {
                SetMainInteractive(true);
                LaunchButton.Focus(FocusState.Programmatic); // 开场结束 = 界面准备好了
            }
        }
    }

    internal void InitializeTrayIcon()
    {
        // Calling this again does nothing. If creation fails, _tray stays null and the closing
        // handlers below are never attached, so the window closes normally.
        if (_tray is not null) return;
        var iconPath = System.IO.Path.Combine(AppContext.BaseDirectory, "assets", "launcher-vi.ico");
        try
        {
            _tray = new LauncherTrayIcon(iconPath, "Launcher VI",
                ShowFromTray, HideToTray, ExitFromTray, ShowTrayMenu);
        }
        catch (Exception ex)
        {
            // 托盘图标不是必需功能：创建失败就照旧关闭进程，不把它变成启动失败。
            LauncherLog.Write("tray", "托盘图标创建失败，本次不接管关闭：" + ex.Message);
            return;
        }
        LauncherLog.Write("tray", $"托盘图标已创建（attached={_tray.IsAttached} icon={iconPath}）");
        AppWindow.Closing += Window_Closing;
        Closed += Window_TrayClosed;
    }

    private void Window_Closing(Microsoft.UI.Windowing.AppWindow sender, Microsoft.UI.Windowing.AppWindowClosingEventArgs args)
    {
        // Closing is cancelled unless an exit was requested, no tray icon exists, or the runtime
        // is shutting down. With a prompt already open, the close is still cancelled but no second
        // prompt is shown.
        if (_exitRequested || _tray is null || Environment.HasShutdownStarted) return;
        args.Cancel = true;
        if (_closePromptOpen) return;
        _ = AskCloseActionAsync();
    }

#if LAUNCHERVI_SUPERSEDED
    // Superseded by AskCloseActionAsync (MainWindow.Tray.cs); CloseTrigger, CloseAttemptResult and
    // the resolver exist nowhere.
    private async Task PromptCloseAsync()
    {
        _closePromptOpen = true;
        try
        {
            // With no resolver, a title-bar close behaves as a full exit.
            switch (_closeResolver is null
                ? CloseAttemptResult.Closed
                : await _closeResolver(CloseTrigger.TitleBarClose))
            {
                case CloseAttemptResult.Closed:
                    // ExitFromTray sets _exitRequested, so the Close it issues passes through
                    // Window_Closing.
                    ExitFromTray();
                    break;
                case CloseAttemptResult.Minimized:
                    HideToTray();
                    break;
                case CloseAttemptResult.Canceled:
                    break;
            }
        }
        catch (Exception ex)
        {
            LauncherLog.Write("tray", "关闭询问出错：" + ex.Message);
        }
        finally
        {
            _closePromptOpen = false;
        }
    }
#endif

    private void Window_TrayClosed(object sender, WindowEventArgs args)
    {
        AppWindow.Closing -= Window_Closing;
        Closed -= Window_TrayClosed;
        StopTrayMemoryTimer();
        _trayMenu?.Dispose();
        _trayMenu = null;
        _tray?.Dispose();
        _tray = null;
    }

    internal void HideToTray()
    {
        if (_closed) return;
        _trayMenu?.Hide(); // 菜单挂在本窗口上，窗口一走它必须一起走
        AppWindow.Hide();
        // The tray hint appears at most once per window lifetime.
        if (!_trayHintShown)
        {
            _trayHintShown = true;
            _tray?.Notify(_text.Get("trayHintTitle"), _text.Get("trayHintBody"));
        }
        StartTrayMemoryTimer();
    }

    internal void ShowFromTray()
    {
        if (_closed) return;
        // Stopping the timer first prevents a release while the window is being shown.
        StopTrayMemoryTimer();
        // If the activating Show did not make the window visible, Show is called again without
        // activation.
        AppWindow.Show(activateWindow: true);
        if (!AppWindow.IsVisible) AppWindow.Show();
        // 最小化时窗口被挪到 (-32000,-32000)。不先复位就显示和激活，会激活一个不在桌面上的窗口。
        if (AppWindow.Position.X < -32000 || AppWindow.Position.Y < -32000)
        {
            var display = Microsoft.UI.Windowing.DisplayArea.GetFromWindowId(AppWindow.Id, Microsoft.UI.Windowing.DisplayAreaFallback.Primary);
            // Places the window 80 px inside the work area of its display, falling back to the
            // primary display.
            AppWindow.Move(new PointInt32(display.WorkArea.X + 80, display.WorkArea.Y + 80));
        }
        Activate();
        BringWindowToForeground();
        RestoreUiMemory();
    }

    // 从托盘恢复时把窗口真正顶到前台。Activate() 只做协商式激活，申请前台可能被拒绝；
    // 这时短暂设为 topmost 再立刻取消，把窗口顶到 Z 序最前，不让它永久悬在其他窗口上方。
    private void BringWindowToForeground()
    {
        // A zero handle means there is no native window to raise.
        var hwnd = Win32Interop.GetWindowFromWindowId(AppWindow.Id);
        if (hwnd == 0) return;
        if (TrayForegroundNative.IsIconic(hwnd))
            TrayForegroundNative.ShowWindow(hwnd, 9); // SW_RESTORE
        TrayForegroundNative.BringWindowToTop(hwnd);
        TrayForegroundNative.SetForegroundWindow(hwnd);
        if (TrayForegroundNative.GetForegroundWindow() != hwnd)
        {
            const uint flags = 0x0043; // NOSIZE | NOMOVE | SHOWWINDOW
            TrayForegroundNative.SetWindowPos(hwnd, TrayForegroundNative.HwndTopMost, 0, 0, 0, 0, flags);
            TrayForegroundNative.SetWindowPos(hwnd, TrayForegroundNative.HwndNoTopMost, 0, 0, 0, 0, flags);
            TrayForegroundNative.SetForegroundWindow(hwnd);
            Activate(); // 让 WinUI 的激活状态与 Win32 前台一致
        }
    }

    /// <summary>
    /// Runs once. FinishExit is queued on the UI dispatcher, and it runs inline when there is no
    /// dispatcher or the enqueue is refused.
    /// </summary>
    internal void ExitFromTray()
    {
        if (_exitRequested) return;
        _exitRequested = true;
        StopTrayMemoryTimer();
        _trayMenu?.Dispose();
        _trayMenu = null;
        _tray?.Dispose();
        _tray = null;
        try { _lifetime.Cancel(); } catch { }
        var dispatcher = DispatcherQueue;
        void FinishExit()
        {
            try { Close(); } catch { }
            try { Microsoft.UI.Xaml.Application.Current?.Exit(); } catch { }
            _ = Task.Run(async () =>
            {
                // Allows 1.2 s for Close and Application.Exit to end the process, then forces exit
                // code 0.
                await Task.Delay(1200).ConfigureAwait(false);
                Environment.Exit(0);
            });
        }
        if (dispatcher is not null &&
            !dispatcher.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Normal, FinishExit))
        {
            FinishExit();
            return;
        }
        if (dispatcher is null) FinishExit();
    }

    private void ShowTrayMenu()
    {
        if (_closed) return;
        try
        {
            // 主题深浅变了就重建菜单。
            if (_trayMenu is not null && _trayMenu.IsDark != _palette.IsDark)
            {
                _trayMenu.Dispose();
                _trayMenu = null;
            }
            _trayMenu ??= new LauncherTrayMenu(_palette.IsDark, _text.Get("trayStart"),
                _text.Get("trayOpen"), _text.Get("traySettings"), _text.Get("trayExit"),
                ToggleLaunchFromTray, ShowFromTray, OpenSettingsFromTray, ExitFromTray);
            // Counts as running during an in-flight launch, inline loading, or while the game
            // process is alive.
            var running = _launchInFlight || _inlineLaunchLoading || (_gameProcess is { HasExited: false });
            _trayMenu.SetPrimary(running ? "\uE71A" : "\uE768",
                _text.Get(running ? "trayStop" : "trayStart"));
            _trayMenu.Show();
        }
        catch (Exception ex)
        {
            LauncherLog.Write("tray", "托盘菜单弹出失败：" + ex.Message);
            // 出错时释放菜单，允许下一次重建。
            _trayMenu?.Dispose();
            _trayMenu = null;
        }
    }

    private void ToggleLaunchFromTray()
    {
        if (_closed) return;
        var running = _launchInFlight || _inlineLaunchLoading || (_gameProcess is { HasExited: false });
        ShowFromTray();
        if (running) ForceStopCurrentLaunch();
        else
        {
            // Launching uses the same gate as the launch button.
            if (!LaunchButton.IsEnabled) return;
            _ = RunLaunchFlowAsync();
        }
    }

    private void OpenSettingsFromTray()
    {
        if (_closed) return;
        ShowFromTray();
        // 复用按钮自己的打开逻辑，不另写一份
        SettingsButton_Click(SettingsButton, new RoutedEventArgs());
    }

    // 更新安装器走的后门：它需要真正结束进程来替换文件，不能被「收进托盘」拦住
    internal void CloseForUpdate()
    {
        // Setting _exitRequested lets Window_Closing allow this Close. There is no
        // Application.Exit or forced exit on this path.
        _exitRequested = true;
        StopTrayMemoryTimer();
        _trayMenu?.Dispose();
        _trayMenu = null;
        _tray?.Dispose();
        _tray = null;
        Close();
    }

    // ---- 收进托盘后把界面元素也释放掉 ----

    private void StartTrayMemoryTimer()
    {
        if (_uiMemoryReleased || _closed) return;
        if (_trayMemoryTimer is null)
        {
            // The timer is created lazily on the current thread's dispatcher. Without one, memory
            // is never released.
            var dispatcher = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
            if (dispatcher is null) return;
            _trayMemoryTimer = dispatcher.CreateTimer();
            _trayMemoryTimer.IsRepeating = false;
            _trayMemoryTimer.Interval = TrayMemoryReleaseDelay;
            _trayMemoryTimer.Tick += (_, _) => ReleaseUiMemory();
        }
        // The timer is one-shot. Stop then Start restarts the full delay on every hide.
        _trayMemoryTimer.Stop();
        _trayMemoryTimer.Start();
    }

    private void StopTrayMemoryTimer() => _trayMemoryTimer?.Stop();

    private void ReleaseUiMemory()
    {
        // The window may have been shown again before the timer fired.
        if (_closed || _uiMemoryReleased || AppWindow.IsVisible) return;
        var process = Process.GetCurrentProcess();
        var before = process.WorkingSet64;
        try
        {
            BackdropImage.Source = null;
            BackdropLayer.Visibility = Visibility.Collapsed;
            // Collects, runs finalizers, then collects again, so objects released by finalizers
            // are reclaimed in the second pass.
            System.GC.Collect(2, GCCollectionMode.Forced, blocking: true);
            System.GC.WaitForPendingFinalizers();
            System.GC.Collect(2, GCCollectionMode.Forced, blocking: true);
            EmptyWorkingSet(process.Handle);
        }
        catch (Exception ex)
        {
            LauncherLog.Write("tray", "释放界面内存失败：" + ex.Message);
        }
        finally
        {
            // The flag is set even on failure, so the release is never retried while hidden, and
            // RestoreUiMemory always re-shows the backdrop.
            _uiMemoryReleased = true;
            process.Refresh();
            var after = process.WorkingSet64;
            LauncherLog.Write("tray",
                $"收进托盘 {TrayMemoryReleaseDelay.TotalSeconds:0} 秒，释放界面内存：工作集 {Format(before)} → {Format(after)}");
        }
    }

    // 恢复收起的背景层，并重新同步界面配置。
    private void RestoreUiMemory()
    {
        // Undoes a release only when one happened. The configuration refresh is started, not
        // awaited.
        if (!_uiMemoryReleased) return;
        _uiMemoryReleased = false;
        BackdropLayer.Visibility = Visibility.Visible;
        RefreshConfigurationAsync(_lifetime.Token);
        LauncherLog.Write("tray", "从托盘恢复窗口，重新加载界面资源");
    }

    /// <summary>
    /// For example, 52428800 bytes formats as "50.0 MB".
    /// </summary>
    private static string Format(long bytes) => $"{bytes / 1024.0 / 1024.0:0.0} MB";

    private void InitializeUpdateSupport()
    {
        // The old-files cleanup is scheduled whether or not updates are configured.
        _ = ReclaimPreviousUpdateFilesAsync(_lifetime.Token);
        try
        {
            if (!LauncherVI.Updates.UpdateTrustConfiguration.Compiled.IsConfigured)
            {
                LauncherLog.Write("update", "内置更新信任材料为空（IsConfigured=false），更新页按「未配置」处理");
                PublishUpdateState(new LauncherVI.Updates.UpdateUiSnapshot(
                    LauncherVI.Updates.UpdateUiActivity.NotConfigured, null, null,
                    false, false, false, null, false, null));
                return;
            }

            var trusted = LauncherVI.Updates.UpdateTrustConfiguration.Compiled;
            LauncherLog.Write("update",
                $"更新信任材料已载入：channel={trusted.Channel} feeds={trusted.FeedUris.Count} [{string.Join(", ", trusted.FeedUris.Select(uri => uri.Host))}]");
            _updateFeed = new LauncherVI.Updates.UpdateFeedClient();
            PublishUpdateState(new LauncherVI.Updates.UpdateUiSnapshot(
                LauncherVI.Updates.UpdateUiActivity.Idle, null, null, false,
                false,
                true, null, false, null));
            if (LauncherRuntime.Settings.Updates.AutoCheck)
                _ = ScheduleStartupUpdateCheckAsync();
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or CryptographicException)
        {
            LauncherLog.Write("update", "更新信任材料载入失败：" + ex.Message);
            PublishUpdateState(new LauncherVI.Updates.UpdateUiSnapshot(
                LauncherVI.Updates.UpdateUiActivity.NotConfigured, null, null,
                false, false, false, null, false, null));
        }
    }

    private async Task ScheduleStartupUpdateCheckAsync()
    {
        try
        {
            // Waits 8 s and resumes on the UI thread. The check is skipped if the window closed or
            // an update action already exists.
            await Task.Delay(TimeSpan.FromSeconds(8), _lifetime.Token).ConfigureAwait(true);
            if (_closed || _updateAction is not null) return;
            await CheckForUpdatesAsync(interactive: false).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
    }

    // 一分钟后再回收上次更新留下的目录，不在窗口刚起的时候为它抢 CPU。
    private static async Task ReclaimPreviousUpdateFilesAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(TimeSpan.FromMinutes(1), cancellationToken).ConfigureAwait(false);
            // ConfigureAwait(false) above, so this runs on a thread-pool thread.
            LauncherVI.Updates.UpdateHelperLauncher.CleanupPreviousRuns();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
    }
}
