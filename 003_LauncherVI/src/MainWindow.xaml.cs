/*
 * Stops a launch or a running game, keeps the launch and force-stop buttons in step with that
 * state, shows a timed stage caption, and hosts plugin overlays above the window.
 * ForceStopCurrentLaunch cancels the pending work through CancelPendingLaunch, which kills the
 * tracked game process tree and clears _gameProcess. UpdateForceStopButton and
 * UpdateLaunchAvailability then re-read the shared launch flags to restyle the buttons. For
 * overlays, ApplyPluginOverlays matches _overlayMounts against the plugins the host wants and
 * mounts or unmounts as needed. Size events feed SyncOverlayGeometry, and panel, window and plugin
 * requests feed ApplyOverlayVisibility, which sets each overlay's visibility and the host's hit
 * testing.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Animation;
using Path = System.IO.Path;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Windows.UI;
using LauncherVI.Engine;
using LauncherVI.Plugins;
using LauncherVI.Updates;
using LauncherRuntime = LauncherVI.Engine.LauncherRuntime;

namespace LauncherVI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Gathers the current log session's lines, a description of the detected GPUs, and the
    /// installed version for repo (empty when none is installed). It passes these with the launch
    /// plan's fields, which are all null when plan is null, to
    /// LauncherDiagnostics.BuildCrashReport.
    /// </summary>
    private static string BuildCrashDiagnosticReport(string repo, int exitCode, string summary, LaunchPlan? plan)
    {
        IReadOnlyList<string> logLines = LauncherLog.ReadSessions(50, 24576).Current.Lines;
        string hardware = LauncherGpuInventory.Describe(LauncherGpuInventory.Detect(false));
        string version = LauncherRuntime.InstalledFor(repo)?.Version ?? string.Empty;
        return LauncherDiagnostics.BuildCrashReport(
            LauncherBuildInfo.DisplayVersion,
            repo,
            version,
            exitCode,
            summary,
            plan?.Exe,
            plan?.Args,
            plan?.Env,
            plan?.Notes,
            hardware,
            logLines,
            LauncherRuntime.Settings.GameDir);
    }

    private void ForceStopCurrentLaunch()
    {
        // Does nothing after the window has closed, and also when no launch is loading and no live
        // game process exists.
        if (_closed)
        {
            return;
        }

        bool active = _launchInFlight || _inlineLaunchLoading || _launchLoadingScreenOpen;
        bool gameRunning = _gameProcess is { HasExited: false };
        if (!active && !gameRunning)
        {
            return;
        }

        PlayThemeSound("back");
        // The flag must be set before CancelPendingLaunch, which picks its log reason wording from
        // it.
        _forceStoppedByUser = true;
        CancelPendingLaunch();
        // While a launch is still loading, the loading screen is left through
        // ReturnFromLaunchLoadingAsync, which is not awaited. Otherwise only a running game was
        // stopped, so the hint and launch button are refreshed here.
        if (active)
        {
            ReturnFromLaunchLoadingAsync();
        }
        else
        {
            SetLaunchHint(_text.Get("launchForceStopped"));
            UpdateLaunchAvailability();
        }

        UpdateForceStopButton();
    }

    /// <summary>
    /// The button shows while a launch is in flight, loading inline, or a game process is alive.
    /// Unlike ForceStopCurrentLaunch, the loading-screen flag is not part of this test. It returns
    /// early when the visibility is unchanged, so a running fade is not restarted.
    /// </summary>
    private void UpdateForceStopButton()
    {
        if (ForceStopButton is null)
        {
            return;
        }

        bool show = !_closed && (_launchInFlight || _inlineLaunchLoading || _gameProcess is { HasExited: false });
        Visibility nextVisibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (ForceStopButton.Visibility == nextVisibility)
        {
            return;
        }

        // Any earlier fade is stopped and dropped, so its Completed handler, which checks that it
        // is still the current storyboard, no longer touches opacity.
        _forceStopStoryboard?.Stop();
        _forceStopStoryboard = null;
        // Focus is read before the button is collapsed, because a collapsed button can no longer
        // hold it. The value decides whether focus moves to LaunchButton.
        bool restoreLaunchFocus = !show && ForceStopButton.FocusState != Microsoft.UI.Xaml.FocusState.Unfocused;
        ForceStopButton.Visibility = nextVisibility;
        ForceStopButton.IsEnabled = show;
        if (show)
        {
            if (_reduceMotion)
            {
                ForceStopButton.Opacity = 1d;
            }
            else
            {
                // Fades from 0 to 1 over 180 ms with an ease-out curve; with reduced motion the
                // button appears at full opacity at once.
                ForceStopButton.Opacity = 0d;
                DoubleAnimation opacity = new()
                {
                    From = 0d,
                    To = 1d,
                    Duration = TimeSpan.FromMilliseconds(180),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                };
                Storyboard.SetTarget(opacity, ForceStopButton);
                Storyboard.SetTargetProperty(opacity, "Opacity");
                Storyboard storyboard = new();
                storyboard.Children.Add(opacity);
                storyboard.Completed += (_, _) =>
                {
                    if (ReferenceEquals(_forceStopStoryboard, storyboard))
                    {
                        ForceStopButton.Opacity = 1d;
                    }
                };
                _forceStopStoryboard = storyboard;
                storyboard.Begin();
            }
            // Queued rather than called at once, so the focus targets are recomputed after the
            // newly visible button is processed.
            DispatcherQueue.TryEnqueue(UpdateFocusTargets);
        }
        else
        {
            // Resetting opacity keeps a half-finished fade from leaving the hidden button partly
            // transparent.
            ForceStopButton.Opacity = 1d;
            // Focus returns to LaunchButton only if the stop button held it, the preferences pane
            // is closed and LaunchButton is enabled.
            if (restoreLaunchFocus && !PreferencesPane.IsOpen && LaunchButton.IsEnabled)
            {
                LaunchButton.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
            }
            UpdateFocusTargets();
        }
    }

    /// <summary>
    /// Cancels the launch token and the launch job, records the current game process in
    /// _forceStoppedProcesses, then kills it. The log reason uses the force-stop wording when
    /// _forceStoppedByUser is set and the cancel wording otherwise.
    /// </summary>
    private void CancelPendingLaunch()
    {
        _launchCancellation?.Cancel();
        _launchJob?.Cancel();
        if (_gameProcess is not null)
        {
            _forceStoppedProcesses.Add(_gameProcess);
        }
        KillTrackedPortProcesses(_forceStoppedByUser ? "强行停止" : "取消启动");
    }

    private void KillTrackedPortProcesses(string reason)
    {
        try
        {
            // A missing or already exited process means nothing to kill.
            Process? process = _gameProcess;
            if (process is null || process.HasExited)
            {
                return;
            }

            LauncherLog.Write("launch", $"{reason}：结束端口进程树（pid {process.Id}）");
            LauncherJob.KillTree(process);
            // _gameProcess is cleared only after KillTree succeeds. If an exception is caught, the
            // field keeps the process.
            _gameProcess = null;
            // The instance still held in _watchedGameProcess stays in _forceStoppedProcesses and
            // is not disposed here. Any other instance is removed and disposed.
            if (!ReferenceEquals(_watchedGameProcess, process))
            {
                _forceStoppedProcesses.Remove(process);
                process.Dispose();
            }
        }
        catch (Exception exc) when (exc is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            LauncherLog.Write("launch", $"{reason}：结束端口进程失败：{exc.Message}");
        }
    }

    /// <summary>
    /// Nothing changes before the label exists or while a launch is in flight. Without a game
    /// directory, the button asks the user to choose one and shows a different glyph.
    /// </summary>
    private void UpdateLaunchAvailability()
    {
        if (LaunchLabel is null)
        {
            return;
        }

        if (_launchInFlight)
        {
            return;
        }

        if (!LauncherRuntime.HasGameDirectory)
        {
            LaunchButton.IsEnabled = true;
            LaunchLabel.Text = _text.Get("launchChooseGameDir");
            LaunchGlyph.Glyph = "\uE8B7";
            LaunchGlyph.Visibility = Visibility.Visible;
            AutomationProperties.SetName(LaunchButton, LaunchLabel.Text);
            return;
        }

        string? repo = SelectedRepository;
        LauncherSettings settings = LauncherRuntime.Settings;
        string key;
        bool showBattery = false;

        if (repo is null)
        {
            key = "chooseRepository";
        }
        else if (repo == CustomRepositoryId)
        {
            // The custom repository launches only when its configured executable passes
            // IsCustomExecutable.
            key = IsCustomExecutable(LauncherRuntime.Settings.Ui.CustomRepositoryExecutable)
                ? "launch"
                : "customRepositoryChoose";
        }
        else
        {
            InstalledPort? installed = LauncherRuntime.InstalledFor(repo);
            string selectedVersion = RepositoryPickerPanel.SelectedVersion;
            // Not installed means deploy. With installed "1.2" and "1.3" selected in the picker,
            // the result is launchSwitchVersion; "1.2" against "1.2" in any case falls through. An
            // empty selected version never counts as a switch.
            if (installed is null)
            {
                key = "launchDeployNow";
                showBattery = settings.Precompile.OnLaunch;
            }
            else if (selectedVersion.Length > 0 &&
                     !string.Equals(installed.Version, selectedVersion, StringComparison.OrdinalIgnoreCase))
            {
                key = "launchSwitchVersion";
                showBattery = settings.Precompile.OnLaunch;
            }
            else if (settings.Precompile.OnLaunch && !ShadersReady(repo, installed.Version))
            {
                key = "launchCompileShaders";
                showBattery = true;
            }
            else
            {
                key = "launch";
                showBattery = ShadersReady(repo, installed.Version);
            }
        }

        // The label text is also set as the button's automation name, so assistive tools read the
        // same words.
        LaunchButton.IsEnabled = true;
        LaunchLabel.Text = _text.Get(key);
        LaunchGlyph.Glyph = "\uE945";
        LaunchGlyph.Visibility = showBattery ? Visibility.Visible : Visibility.Collapsed;
        AutomationProperties.SetName(LaunchButton, LaunchLabel.Text);
    }

    /// <summary>
    /// Stores the caption and start time and creates the one stage timer on first use. Tick is
    /// detached before being attached, so repeated calls never stack handlers. While the loading
    /// screen is open, the plain caption is shown without elapsed time, since RenderStage skips
    /// that case.
    /// </summary>
    private void StartStage(string caption)
    {
        _stageCaption = caption;
        _stageStartedAt = DateTime.UtcNow;
        _stageTimer ??= DispatcherQueue.CreateTimer();
        var timer = _stageTimer;
        if (timer is null)
        {
            return;
        }
        timer.Interval = TimeSpan.FromSeconds(1);
        timer.Tick -= StageTick;
        timer.Tick += StageTick;
        if (!timer.IsRunning)
        {
            timer.Start();
        }
        if (_launchLoadingScreenOpen)
        {
            SetGameLaunchLoadingStatus(caption);
            return;
        }
        RenderStage();
    }

    /// <summary>
    /// Keeps _stageStartedAt, so elapsed time runs on across caption changes. An empty caption
    /// means no stage is active, so a new stage starts instead.
    /// </summary>
    private void UpdateStageCaption(string caption)
    {
        if (_stageCaption.Length == 0)
        {
            StartStage(caption);
            return;
        }
        _stageCaption = caption;
        if (_launchLoadingScreenOpen)
        {
            SetGameLaunchLoadingStatus(caption);
            return;
        }
        RenderStage();
    }

    private void StageTick(DispatcherQueueTimer sender, object args) => RenderStage();

    /// <summary>
    /// Appends elapsed time as minutes:seconds: after 75 s this gives "caption · 1:15". Minutes are
    /// not wrapped, so 65 minutes shows 65:00.
    /// </summary>
    private void RenderStage()
    {
        if (_stageCaption.Length == 0)
        {
            return;
        }

        if (_launchLoadingScreenOpen)
        {
            return;
        }

        TimeSpan elapsed = DateTime.UtcNow - _stageStartedAt;
        string text = $"{_stageCaption} · {(int)elapsed.TotalMinutes}:{elapsed.Seconds:D2}";
        SetGameLaunchLoadingStatus(text);
    }

    /// <summary>
    /// An empty caption marks that no stage is active; RenderStage and UpdateStageCaption both test
    /// for it.
    /// </summary>
    private void StopStage()
    {
        _stageCaption = string.Empty;
        _stageTimer?.Stop();
    }

    /// <summary>
    /// Sends the appearance enum names and the strong accent as #RRGGBB with alpha dropped: R=255,
    /// G=128, B=0 gives "#FF8000".
    /// </summary>
    private void ShowLauncherNotice(string title, string detail)
    {
        string theme = _appearance.Theme.ToString();
        string material = _appearance.Material.ToString();
        string style = _appearance.WindowStyle.ToString();
        Color accent = _palette.AccentStrong;
        string accentHex = $"#{accent.R:X2}{accent.G:X2}{accent.B:X2}";
        _infoWindowClient.Show(title, detail, theme, material, style, accentHex);
    }

    /// <summary>
    /// Clipboard failures of the two caught types are logged and swallowed, so a failed copy never
    /// reaches the caller.
    /// </summary>
    private static void CopyToClipboard(string text)
    {
        try
        {
            DataPackage data = new();
            data.SetText(text);
            Clipboard.SetContent(data);
        }
        catch (Exception exc) when (exc is InvalidOperationException or UnauthorizedAccessException)
        {
            LauncherLog.Write("ui", "复制失败信息失败：" + exc.Message);
        }
    }

    /// <summary>
    /// Watches the visibility of the four side panels and routes size changes into geometry
    /// syncing. Host size and load events sync at once, while other layout changes go through the
    /// coalescing queue. Window activation is forwarded to the shared host window state.
    /// </summary>
    private void InitializePluginOverlays()
    {
        _hostWindowState.NoticeHandler = ShowLauncherNotice;

        foreach (FrameworkElement panel in new FrameworkElement[] { PreferencesPane, ConsolePane, ParamsFlyout, RepositoryPickerPanel })
        {
            panel.RegisterPropertyChangedCallback(
                UIElement.VisibilityProperty,
                OnOverlayPanelVisibilityChanged);
        }

        PluginOverlayHost.SizeChanged += (_, _) => SyncOverlayGeometry();
        PluginOverlayHost.Loaded += (_, _) => SyncOverlayGeometry();
        RepositoryPicker.SizeChanged += (_, _) => QueueSyncOverlayGeometry();
        ControlPanel.SizeChanged += (_, _) => QueueSyncOverlayGeometry();
        ScaledContent.SizeChanged += (_, _) => QueueSyncOverlayGeometry();
        PluginOverlayHost.KeyDown += PluginOverlayHost_KeyDown;
        Activated += (_, args) =>
            _hostWindowState.SetActive(args.WindowActivationState != WindowActivationState.Deactivated);
        ApplyOverlayVisibility();
    }

    /// <summary>
    /// Acts only when the combined "any panel open" state flips, then reapplies overlay visibility
    /// and the settings rail.
    /// </summary>
    private void OnOverlayPanelVisibilityChanged(DependencyObject sender, DependencyProperty property)
    {
        bool open = PreferencesPane.Visibility == Visibility.Visible
            || ConsolePane.Visibility == Visibility.Visible
            || ParamsFlyout.Visibility == Visibility.Visible
            || RepositoryPickerPanel.Visibility == Visibility.Visible;
        if (open == _overlayPanelsOpen)
        {
            return;
        }

        _overlayPanelsOpen = open;
        ApplyOverlayVisibility();
        ApplySettingsRail(false);
    }

    private void ApplyPluginOverlays()
    {
        if (_pluginHost is null || PluginOverlayHost is null)
        {
            return;
        }

        List<LoadedPlugin> desired = _pluginHost.OverlayPlugins().ToList();

        // 先摘除诉求已撤销或插件已卸载的浮层
        for (int i = _overlayMounts.Count - 1; i >= 0; i--)
        {
            // The loop runs backwards so that RemoveAt does not shift entries still to be visited.
            // Plugins are matched by reference, not by id.
            OverlayMount mount = _overlayMounts[i];
            if (!desired.Any(plugin => ReferenceEquals(plugin, mount.Plugin)))
            {
                UnmountOverlay(mount);
                _overlayMounts.RemoveAt(i);
                LauncherLog.Write("plugins", "已卸载插件浮层：" + mount.Plugin.Manifest.Id);
            }
        }

        // 再按插件顺序挂载新增的浮层
        foreach (LoadedPlugin plugin in desired)
        {
            if (_overlayMounts.Any(mount => ReferenceEquals(mount.Plugin, plugin)))
            {
                continue;
            }

            // A failed mount is not recorded, so the next ApplyPluginOverlays call tries that
            // plugin again.
            OverlayMount? mounted = MountOverlay(plugin);
            if (mounted is not null)
            {
                _overlayMounts.Add(mounted);
            }
        }

        // The host collapses when nothing is mounted. Geometry is synced now and again at low
        // priority, after pending layout work, so new overlays also get final sizes.
        PluginOverlayHost.Visibility = _overlayMounts.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        SyncOverlayGeometry();
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, SyncOverlayGeometry);
        ApplyOverlayVisibility();
    }

    /// <summary>
    /// Returns null when the plugin has no overlay provider, when the provider returns no element,
    /// or when building throws, which is logged. The context's callbacks close over this mount, so
    /// plugin requests change this mount's flags and re-run ApplyOverlayVisibility.
    /// </summary>
    private OverlayMount? MountOverlay(LoadedPlugin plugin)
    {
        if (plugin.OverlayProvider is null || _pluginHost is null)
        {
            return null;
        }

        OverlayMount mount = new() { Plugin = plugin };
        try
        {
            // The services snapshot is taken once, when the overlay is mounted.
            LauncherPluginServices services = new(() => _text.Language, () => GreetingText.Text);
            services.AttachLoadSampler(SampleMachineLoad);
            PluginOverlayContext context = new(
                key => ResolvePaletteBrush(key),
                _text.Get,
                _text.Language,
                services.Snapshot(),
                _pluginHost.SettingsFor(plugin.Manifest.Id),
                new PluginLogger(plugin.Manifest.Id),
                LauncherPaths.DataDir,
                _hostWindowState)
            {
                HitTestRequested = wanted =>
                {
                    mount.WantsHitTest = wanted;
                    ApplyOverlayVisibility();
                },
                VisibleRequested = visible =>
                {
                    mount.HiddenByPlugin = !visible;
                    ApplyOverlayVisibility();
                },
                SoundRequested = actionId =>
                {
                    // Blank sound action ids are ignored.
                    if (!string.IsNullOrWhiteSpace(actionId))
                    {
                        PlayThemeSound(actionId);
                    }
                },
                ToastRequested = text => ShowLauncherNotice(plugin.Manifest.Name, text),
            };
            mount.Context = context;

            // The context is stored on the mount before the provider runs, so callbacks fired
            // during CreateOverlay already see a complete mount.
            FrameworkElement? overlay = plugin.OverlayProvider.CreateOverlay(context);
            if (overlay is null)
            {
                return null;
            }

            mount.Element = overlay;
            PluginOverlayHost.Children.Add(overlay);
            LauncherLog.Write("plugins", "已挂载插件浮层：" + plugin.Manifest.Id);
            return mount;
        }
        catch (Exception exc)
        {
            LauncherLog.Write("plugins", $"{plugin.Manifest.Id} 浮层构建失败：{exc}");
            try
            {
                if (mount.Element is not null)
                {
                    PluginOverlayHost.Children.Remove(mount.Element);
                }
            }
            catch (Exception cleanup) when (cleanup is InvalidOperationException or ArgumentException)
            {
                // 已不在树上，无需处理
            }
            return null;
        }
    }

    /// <summary>
    /// Removes the element, then calls the plugin instance's Shutdown. Each step has its own guard,
    /// so a failed removal still lets Shutdown run, and Shutdown failures of any type are only
    /// logged.
    /// </summary>
    private void UnmountOverlay(OverlayMount mount)
    {
        try
        {
            PluginOverlayHost?.Children.Remove(mount.Element);
        }
        catch (Exception exc) when (exc is InvalidOperationException or ArgumentException)
        {
            // 元素已不在树上
        }

        try
        {
            mount.Plugin.Instance?.Shutdown();
        }
        catch (Exception exc)
        {
            LauncherLog.Write("plugins", mount.Plugin.Manifest.Id + " 浮层收尾失败：" + exc.Message);
        }
    }

    /// <summary>
    /// Coalesces bursts of size events into one low-priority sync. The flag takes the TryEnqueue
    /// result, so a failed enqueue does not block later requests; it is cleared when the queued
    /// work runs.
    /// </summary>
    private void QueueSyncOverlayGeometry()
    {
        if (_closed || _overlayGeometrySyncQueued || _overlayMounts.Count == 0)
        {
            return;
        }

        _overlayGeometrySyncQueued = DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            _overlayGeometrySyncQueued = false;
            if (!_closed)
            {
                SyncOverlayGeometry();
            }
        });
    }

    /// <summary>
    /// Skips the sync while the host has no positive size, leaving the last applied geometry in
    /// place.
    /// </summary>
    private void SyncOverlayGeometry()
    {
        if (PluginOverlayHost is null || _overlayMounts.Count == 0)
        {
            return;
        }

        double width = PluginOverlayHost.ActualWidth;
        double height = PluginOverlayHost.ActualHeight;
        if (width <= 0 || height <= 0)
        {
            // 窗口最小化等临时状态下视口归零，保留上一次尺寸待下一轮布局
            return;
        }
        // Uses the root's rasterization scale, falling back to 1.0 when no XamlRoot is attached.
        double scale = PluginOverlayHost.XamlRoot?.RasterizationScale ?? 1.0;
        Rect anchorRect = ComputeOverlayAnchorRect();

        foreach (OverlayMount mount in _overlayMounts)
        {
            // Host 对根元素是 Grid 占位布局，插件根节点不保证自行 Stretch，须显式撑满避免卡片卡在左上角
            mount.Element.Width = width;
            mount.Element.Height = height;
            mount.Context.UpdateGeometry(width, height, scale, anchorRect);
        }
    }

    /// <summary>
    /// Combines X and width from the repository picker with Y and height from the control panel, in
    /// host coordinates. A picker at x=40 with width 300 and a panel at y=500 with height 120 give
    /// (40, 500, 300, 120). Returns the empty default rect when either element has no size or the
    /// transform fails.
    /// </summary>
    private Rect ComputeOverlayAnchorRect()
    {
        LauncherRepositoryPicker? picker = RepositoryPicker;
        Grid? controlPanel = ControlPanel;
        if (picker is null || picker.ActualWidth <= 0 || picker.ActualHeight <= 0
            || controlPanel is null || controlPanel.ActualWidth <= 0 || controlPanel.ActualHeight <= 0)
        {
            return default;
        }

        try
        {
            Rect pickerBounds = RepositoryPicker.TransformToVisual(PluginOverlayHost).TransformBounds(
                new Rect(0, 0, RepositoryPicker.ActualWidth, RepositoryPicker.ActualHeight));
            Rect panelBounds = ControlPanel.TransformToVisual(PluginOverlayHost).TransformBounds(
                new Rect(0, 0, ControlPanel.ActualWidth, ControlPanel.ActualHeight));
            if (pickerBounds.Width > 0 && panelBounds.Height > 0)
            {
                return new Rect(pickerBounds.X, panelBounds.Y, pickerBounds.Width, panelBounds.Height);
            }
        }
        catch (Exception exc) when (exc is InvalidOperationException or ArgumentException)
        {
            // 视觉树尚未就绪
        }

        return default;
    }

    private void ApplyOverlayVisibility()
    {
        if (PluginOverlayHost is null)
        {
            return;
        }

        // Every overlay is hidden while the window is minimized, a side panel is open, or
        // ThemePlayback.HasLauncherRun is set. A plugin can also hide its own overlay.
        bool hiddenNow = _hostWindowState.IsMinimized || _overlayPanelsOpen
            || ThemePlayback.HasLauncherRun;
        bool wantsHitTest = false;
        foreach (OverlayMount mount in _overlayMounts)
        {
            bool visible = !hiddenNow && !mount.HiddenByPlugin;
            // AppliedVisible caches the last value written, so Visibility is set only on a change.
            if (visible != mount.AppliedVisible)
            {
                mount.AppliedVisible = visible;
                mount.Element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }

            wantsHitTest |= visible && mount.WantsHitTest;
        }

        // Host 铺满整窗，恒开命中测试会遮住宿主控件/标题栏，故仅在有浮层诉求时开放
        PluginOverlayHost.IsHitTestVisible = wantsHitTest;
    }

    /// <summary>
    /// Works only while the host is visible and accepts hit testing. It tries the two named
    /// controls in order, then the first focusable control, and returns whether keyboard focus was
    /// taken.
    /// </summary>
    private bool TryFocusOverlayDock()
    {
        if (PluginOverlayHost is null
            || PluginOverlayHost.Visibility != Visibility.Visible
            || !PluginOverlayHost.IsHitTestVisible)
        {
            return false;
        }

        Control? focusTarget = FindOverlayFocusTarget(PluginOverlayHost, "DanmakuSendInput")
            ?? FindOverlayFocusTarget(PluginOverlayHost, "DanmakuBubbleButton")
            ?? FindAnyOverlayFocusTarget(PluginOverlayHost);
        return focusTarget is not null && focusTarget.Focus(Microsoft.UI.Xaml.FocusState.Keyboard);
    }

    /// <summary>
    /// Searches depth-first in child order and skips collapsed subtrees. A match must be a visible,
    /// enabled tab-stop Control whose automation id equals the given id exactly.
    /// </summary>
    private static Control? FindOverlayFocusTarget(DependencyObject root, string automationId)
    {
        int count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
        for (int index = 0; index < count; index++)
        {
            DependencyObject child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, index);
            if (child is Control control
                && control.Visibility == Visibility.Visible
                && control.IsEnabled
                && control.IsTabStop
                && string.Equals(AutomationProperties.GetAutomationId(control), automationId, StringComparison.Ordinal))
            {
                return control;
            }

            if (child is not UIElement { Visibility: Visibility.Collapsed }
                && FindOverlayFocusTarget(child, automationId) is { } nestedTarget)
            {
                return nestedTarget;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the first enabled tab-stop Control in depth-first order, skipping collapsed
    /// subtrees.
    /// </summary>
    private static Control? FindAnyOverlayFocusTarget(DependencyObject root)
    {
        int count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
        for (int index = 0; index < count; index++)
        {
            DependencyObject child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, index);
            if (child is not UIElement { Visibility: Visibility.Collapsed })
            {
                if (child is Control { IsEnabled: true, IsTabStop: true } control)
                {
                    return control;
                }

                if (FindAnyOverlayFocusTarget(child) is { } nestedTarget)
                {
                    return nestedTarget;
                }
            }
        }

        return null;
    }
}
