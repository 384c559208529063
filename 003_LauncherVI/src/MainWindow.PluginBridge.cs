/*
 * Lets plugins reach the launcher through IPluginHostBridge, runs the port update check and apply
 * flow, and routes protocol activations into the window. Plugins can read a theme snapshot, list,
 * install, uninstall and switch theme packs, query the window state, show notices, copy text,
 * create rank badges and pick paths. Theme changes save the appearance, then refresh the pack list
 * and reapply it. Update checks can start from the preferences pane, a repeating dispatcher timer
 * or a delayed startup check. Checks and applies share _portUpdateRunning and _portUpdateAction,
 * so only one runs at a time and DisposePortUpdates can cancel it. Protocol requests are moved
 * onto the UI thread, duplicates are dropped, and a request waits until Root has loaded.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Graphics;
using System.Text.Json;
using Windows.ApplicationModel.DataTransfer;
using LauncherVI.Engine;
using LauncherVI.Plugins;

namespace LauncherVI;

public sealed partial class MainWindow : Window, IPluginHostBridge
{
    /// <summary>
    /// Arrow-key navigation out of the plugin overlay. It gives up when the key is already handled,
    /// when the preferences pane, repository picker or params flyout is open, or when Alt is held,
    /// so those keep their own key handling.
    /// </summary>
    private void PluginOverlayHost_KeyDown(object sender, KeyRoutedEventArgs args)
    {
        if (args.Handled
            || PreferencesPane.IsOpen
            || RepositoryPicker.IsOpen
            || ParamsFlyout.IsOpen
            || args.KeyStatus.IsMenuKeyDown)
        {
            return;
        }

        // Down only acts when the picker's focus target is both visible and enabled; the property
        // pattern binds it to firstInputButton.
        if (args.Key == Windows.System.VirtualKey.Down
            && RepositoryPicker.FocusTargetButton is { Visibility: Visibility.Visible, IsEnabled: true } firstInputButton)
        {
            // The key is marked handled even if Focus fails, so it does not bubble on; the select
            // sound plays only when focus actually moved.
            args.Handled = true;
            if (firstInputButton.Focus(FocusState.Programmatic))
            {
                PlayThemeSound("select");
            }
            return;
        }

        // Up prefers UpdateChip and falls back to ConsoleButton, each only if visible and enabled.
        // If neither qualifies the conditional yields null, `is { }` rejects it, and the key is
        // left unhandled.
        if (args.Key == Windows.System.VirtualKey.Up
            && (UpdateChip is { Visibility: Visibility.Visible, IsEnabled: true }
                ? UpdateChip
                : (ConsoleButton is { Visibility: Visibility.Visible, IsEnabled: true } ? ConsoleButton : null)) is { } firstEntryButton)
        {
            args.Handled = true;
            if (firstEntryButton.Focus(FocusState.Programmatic))
            {
                PlayThemeSound("select");
            }
        }
    }

    // ---------------------------------------------------------------
    // Plugin -> launcher bridge
    // ---------------------------------------------------------------

    /// <summary>
    /// 按插件 ABI 接口要求，把启动器当前主题暴露给插件。
    /// </summary>
    ThemeSnapshot IPluginHostBridge.SnapshotTheme()
    {
        // Colours are keyed by brush resource name. The dictionary ignores case, so a plugin
        // override such as "accentbrush" replaces "AccentBrush" instead of adding a second entry.
        // Several keys share one palette colour; for example, FocusBrush, GreetingAccentBrush and
        // AccentStrongBrush are all AccentStrong. GreetingOnlineBrush is the only fixed value: a
        // brighter green on dark palettes and a darker green on light ones.
        var palette = new Dictionary<string, global::Windows.UI.Color>(StringComparer.OrdinalIgnoreCase)
        {
            ["SurfaceBrush"] = _palette.Surface,
            ["LineBrush"] = _palette.Line,
            ["TextBrush"] = _palette.Text,
            ["MutedBrush"] = _palette.Muted,
            ["AccentBrush"] = _palette.Accent,
            ["AccentLabelBrush"] = _palette.AccentText,
            ["BadgeBrush"] = _palette.AccentSoft,
            ["BadgeLabelBrush"] = _palette.OnAccentSoft,
            ["FocusBrush"] = _palette.AccentStrong,
            ["FocusHaloBrush"] = _palette.Background,
            ["GreetingAccentBrush"] = _palette.AccentStrong,
            ["GreetingOnlineBrush"] = _palette.IsDark
                ? global::Windows.UI.Color.FromArgb(255, 44, 203, 108)
                : global::Windows.UI.Color.FromArgb(255, 22, 116, 71),
            ["BackgroundBrush"] = _palette.Background,
            ["TitleBrush"] = _palette.Title,
            ["AccentStrongBrush"] = _palette.AccentStrong,
            ["AccentSoftBrush"] = _palette.AccentSoft,
        };
        // Overrides are written after the built-in entries, so any override wins. With no plugin
        // host, the snapshot carries only the palette above.
        if (_pluginHost is not null)
        {
            foreach (var (key, color) in _pluginHost.AllBrushOverrides())
            {
                palette[key] = color;
            }
        }

        // Missing pack id or name becomes an empty string, not null. Rounded is true only for the
        // Windows11 window style. UiScale turns a percentage into a factor: a null setting counts
        // as 100 and gives 1.0, and 125 gives 1.25. AccentHex is six uppercase digits with no '#'
        // and no alpha; for example R=255, G=128, B=0 gives "FF8000".
        return new ThemeSnapshot
        {
            ThemePackId = _appearance.ActiveThemePackId ?? string.Empty,
            ThemePackName = _activeThemePack?.DisplayName ?? string.Empty,
            IsDark = _palette.IsDark,
            HighContrast = _highContrast,
            Rounded = _appearance.WindowStyle == AppearanceWindowStyle.Windows11,
            WindowStyle = _appearance.WindowStyle.ToString(),
            Material = _appearance.EffectiveMaterial.ToString(),
            MotionEffects = _appearance.MotionEffects.ToString(),
            UiScale = (_appearance.UiScale ?? 100) / 100d,
            AccentHex = $"{_palette.Accent.R:X2}{_palette.Accent.G:X2}{_palette.Accent.B:X2}",
            Palette = palette,
        };
    }

    /// <summary>向插件列出所有已安装主题包。</summary>
    IReadOnlyList<ThemePackInfo> IPluginHostBridge.ThemePacks()
    {
        // Builds one entry per installed pack. Author and Version are always empty, AccentHex
        // comes from DanmakuAccent, and IsActive compares ids ignoring case.
        var result = new List<ThemePackInfo>();
        foreach (var pack in _installedThemePacks)
        {
            result.Add(new ThemePackInfo
            {
                Id = pack.Id,
                Name = pack.DisplayName,
                Author = string.Empty,
                Version = string.Empty,
                AccentHex = pack.DanmakuAccent ?? string.Empty,
                IsActive = string.Equals(pack.Id, _appearance.ActiveThemePackId, StringComparison.OrdinalIgnoreCase),
            });
        }
        return result;
    }

    /// <summary>
    /// 插件请求切换主题包。只允许切到已安装主题包，保存外观后重新套用。
    /// </summary>
    bool IPluginHostBridge.ActivateThemePack(string themePackId)
    {
        // An id that matches no installed pack, ignoring case, returns false without touching the
        // saved appearance.
        if (!_installedThemePacks.Any(pack => string.Equals(pack.Id, themePackId, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }
        // This comparison is case-sensitive, unlike the installed-pack check above. An id that
        // differs from the active one only in case therefore goes on to the save-and-apply path.
        if (string.Equals(_appearance.ActiveThemePackId, themePackId, StringComparison.Ordinal))
        {
            return true;
        }
        // The record `with` copy replaces _appearance. It is saved first, then the pack list is
        // refreshed so IsActive flags follow the new id, and only then is the appearance
        // reapplied.
        _appearance = _appearance with { ActiveThemePackId = themePackId };
        LauncherAppearanceFile.Save(_appearance);
        RefreshInstalledThemePacks();
        ApplyAppearance();
        LauncherLog.Write("plugins", $"插件切换主题包：{themePackId}");
        return true;
    }

    /// <summary>启动器主窗口是否处于激活状态。</summary>
    bool IPluginHostBridge.WindowIsActive => _windowActive;

    /// <summary>启动器主窗口是否最小化。</summary>
    bool IPluginHostBridge.WindowIsMinimized
    {
        get
        {
            // Only an OverlappedPresenter in the Minimized state counts; with any other presenter
            // this reports false.
            return AppWindow.Presenter is OverlappedPresenter op
                && op.State == OverlappedPresenterState.Minimized;
        }
    }

    /// <summary>替插件显示启动器通知。</summary>
    void IPluginHostBridge.ShowNotice(string title, string detail)
    {
        ShowLauncherNotice(title, detail);
    }

    /// <summary>
    /// 为插件创建头衔徽章；未知头衔返回 null。
    /// </summary>
    FrameworkElement? IPluginHostBridge.CreateRankBadge(string rankId, string colorId)
        => CreateRankBadge(rankId, colorId, 0);

    /// <summary>
    /// Overload with an explicit font size; the two-argument form above passes 0.
    /// </summary>
    FrameworkElement? IPluginHostBridge.CreateRankBadge(string rankId, string colorId, double fontSize)
        => CreateRankBadge(rankId, colorId, fontSize);

    /// <summary>
    /// Trims the id and treats null as empty. "ai" is a special rank with its own text key; any
    /// other id must pass LauncherPreferenceLabels.IsTitle, or null is returned. Both comparisons
    /// are ordinal, so case matters after trimming. colorId reaches the badge only for "sponsor";
    /// every other rank gets null. The badge picks up the current high-contrast and reduce-motion
    /// flags and goes through LauncherCornerStyle.Sweep before it is returned.
    /// </summary>
    private FrameworkElement? CreateRankBadge(string rankId, string colorId, double fontSize)
    {
        var normalizedId = (rankId ?? string.Empty).Trim();
        var isAi = string.Equals(normalizedId, "ai", StringComparison.Ordinal);
        if (!isAi && !LauncherPreferenceLabels.IsTitle(normalizedId))
            return null;

        var text = isAi
            ? _text.Get("rankAi")
            : _text.Get(LauncherPreferenceLabels.Title(normalizedId));
        var badge = new LauncherRankBadge
        {
            DataContext = new LauncherRankBadgeData(
                normalizedId,
                text,
                string.Equals(normalizedId, "sponsor", StringComparison.Ordinal) ? colorId : null,
                _highContrast,
                _reduceMotion,
                fontSize),
        };
        LauncherCornerStyle.Sweep(badge);
        return badge;
    }

    /// <summary>由启动器采样本机负载，供插件显示。</summary>
    MachineLoad IPluginHostBridge.ReadMachineLoad() => SampleMachineLoad();

    /// <summary>替插件写剪贴板。</summary>
    void IPluginHostBridge.CopyText(string text)
    {
        // Null or empty text is ignored. Any exception from the clipboard is logged rather than
        // passed back to the plugin.
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        try
        {
            CopyToClipboard(text);
        }
        catch (Exception ex)
        {
            LauncherLog.Write("plugins", $"写剪贴板失败：{ex.Message}");
        }
    }

    /// <summary>
    /// 「从本地文件安装主题包」：安装成功后刷新主题包清单，
    /// 并返回新包元数据供插件立即刷新卡片。
    /// </summary>
    async Task<ThemePackInfo?> IPluginHostBridge.InstallThemePackAsync(string archivePath)
    {
        try
        {
            // The store is created lazily on the first install, and the archive install is
            // cancelled through _lifetime.Token.
            _themePackStore ??= new LauncherThemePackStore();
            var installed = await _themePackStore.InstallArchiveAsync(archivePath, _lifetime.Token);
            RefreshInstalledThemePacks();
            // The returned info leaves IsActive at its default. Exceptions outside the listed
            // types are not caught and reach the plugin.
            return ToThemePackInfo(installed);
        }
        catch (Exception ex) when (ex is LauncherThemePackStoreException or IOException
            or UnauthorizedAccessException or InvalidDataException or InvalidOperationException)
        {
            LauncherLog.Write("plugins", $"插件安装主题包失败：{ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// 「卸载主题包」：若卸载的是启动器当前正在使用的主题包，会先清除相关外观设置，
    /// 卸载完成后刷新外壳。
    /// </summary>
    bool IPluginHostBridge.UninstallThemePack(string themePackId)
    {
        // Returns false while _themePackStore is still null and for a blank id, without trying to
        // uninstall.
        var store = _themePackStore;
        if (store is null || string.IsNullOrWhiteSpace(themePackId))
        {
            return false;
        }
        try
        {
            // Ignoring case, this checks whether the pack being removed is the active one; the
            // answer decides whether the appearance is reset.
            var wasActiveThemePack = string.Equals(_appearance.ActiveThemePackId, themePackId, StringComparison.OrdinalIgnoreCase);
            if (!store.Uninstall(themePackId))
            {
                return false;
            }
            if (wasActiveThemePack)
            {
                // Removing the active pack also switches off the launcher intro, theme colour
                // override and game loading screen, and saves that before the shell refreshes.
                _appearance = _appearance with
                {
                    ActiveThemePackId = null,
                    UseLauncherIntro = false,
                    UseThemeColorOverride = false,
                    UseGameLoadingScreen = false,
                };
                LauncherAppearanceFile.Save(_appearance);
            }
            // The pack list refresh, appearance reapply and renderer sync run after every
            // successful uninstall, whether or not the pack was active.
            RefreshInstalledThemePacks();
            ApplyAppearance();
            RequestLauncherThemeRendererSync("插件卸载主题包");
            return true;
        }
        catch (Exception ex) when (ex is LauncherThemePackStoreException or IOException or UnauthorizedAccessException or InvalidDataException)
        {
            LauncherLog.Write("plugins", $"插件卸载主题包失败：{ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 在 UI 线程上处理插件的路径选择请求。
    /// </summary>
    Task<string?> IPluginHostBridge.PickPathAsync(PluginPathRequest request)
    {
        // RunContinuationsAsynchronously keeps the plugin's continuation from running inline when
        // the picker completes the source. On the UI thread the picker starts directly. Otherwise
        // it is queued, and if queuing fails the task completes with null so the plugin is not
        // left waiting.
        var completion = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (DispatcherQueue.HasThreadAccess)
        {
            _ = PickPluginPathAsync(request, completion);
        }
        else if (!DispatcherQueue.TryEnqueue(() => _ = PickPluginPathAsync(request, completion)))
        {
            completion.SetResult(null);
        }
        return completion.Task;
    }

    /// <summary>
    /// Same mapping as ThemePacks, but IsActive is left at its default.
    /// </summary>
    private static ThemePackInfo ToThemePackInfo(LauncherThemePack pack) => new()
    {
        Id = pack.Id,
        Name = pack.DisplayName,
        Author = string.Empty,
        Version = string.Empty,
        AccentHex = pack.DanmakuAccent ?? string.Empty,
    };

    // ---------------------------------------------------------------
    // Port updates
    // ---------------------------------------------------------------

    private void InitializePortUpdates()
    {
        // Wires the preferences pane's update events to this partial, then shows the stored result
        // and arms the timer before any startup check.
        PreferencesPane.PortUpdateCheckRequested += PortUpdateCheckRequested;
        PreferencesPane.PortUpdateApplyAllRequested += PortUpdateApplyAllRequested;
        PreferencesPane.PortUpdateApplyRequested += PortUpdateApplyOne;
        PreferencesPane.PortAutoCheckChanged += PortAutoCheckChanged;
        PreferencesPane.PortAutoApplyChanged += PortAutoApplyChanged;
        PreferencesPane.PortIntervalChanged += PortIntervalChanged;

        RefreshPortUpdatePanel();
        ArmPortUpdateTimer();

        var settings = LauncherRuntime.Settings.Updates;
        if (settings.AutoCheck
            && LauncherUpdates.ShouldCheck(LauncherRuntime.Settings, null))
        {
            // The startup check waits PortUpdateStartupDelayMs. OnlyOnRanToCompletion skips the
            // continuation when the lifetime token cancels the delay. The continuation runs off
            // the UI thread, so it checks _closed again and queues the check back onto the
            // dispatcher.
            _ = Task.Delay(PortUpdateStartupDelayMs, _lifetime.Token).ContinueWith(_ =>
            {
                if (_closed)
                {
                    return;
                }
                DispatcherQueue.TryEnqueue(() => _ = RunPortUpdateCheckAsync(automatic: true));
            }, TaskContinuationOptions.OnlyOnRanToCompletion);
        }
    }

    /// <summary>
    /// Stops the timer and cancels and disposes any in-flight check or apply. The running method
    /// then sees cancellation and ends quietly.
    /// </summary>
    private void DisposePortUpdates()
    {
        if (_portUpdateTimer is not null)
        {
            _portUpdateTimer.Stop();
            _portUpdateTimer = null;
        }
        _portUpdateAction?.Cancel();
        _portUpdateAction?.Dispose();
        _portUpdateAction = null;
    }

    /// <summary>
    /// Always stops the old timer first; a new one is created only while AutoCheck is on, so
    /// turning it off leaves no timer.
    /// </summary>
    private void ArmPortUpdateTimer()
    {
        _portUpdateTimer?.Stop();
        _portUpdateTimer = null;

        var settings = LauncherRuntime.Settings.Updates;
        if (!settings.AutoCheck)
        {
            return;
        }

        // A non-positive interval becomes 60, and anything below 5 becomes 5. For example, 0 gives
        // 60, 3 gives 5 and 90 stays 90.
        var minutes = Math.Max(5, settings.IntervalMinutes > 0 ? settings.IntervalMinutes : 60);
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMinutes(minutes);
        timer.IsRepeating = true;
        timer.Tick += (_, _) =>
        {
            // Ticks are skipped while closed or while another check or apply is running.
            // ShouldCheck is asked again on every tick, so the timer only sets the pace.
            if (_closed || _portUpdateRunning)
            {
                return;
            }
            if (!LauncherUpdates.ShouldCheck(LauncherRuntime.Settings, null))
            {
                return;
            }
            _ = RunPortUpdateCheckAsync(automatic: true);
        };
        timer.Start();
        _portUpdateTimer = timer;
    }

    private void RefreshPortUpdatePanel()
    {
        var updates = LauncherRuntime.Settings.Updates;
        // Shows the stored result with the current running flag and no status text or progress.
        PreferencesPane.SetPortUpdateState(updates.LastResult, updates, _portUpdateRunning, null, null);
        UpdatePortUpdateChip(updates.LastResult);
    }

    private void PortUpdateCheckRequested(object? sender, EventArgs args)
    {
        _ = RunPortUpdateCheckAsync(automatic: false);
    }

    /// <summary>
    /// Check flow shared by the button, the timer and the startup delay. _portUpdateRunning is set
    /// before the first await, so a second call on the UI thread returns at once. The linked token
    /// source also cancels when the window's lifetime ends, and storing it in _portUpdateAction
    /// lets DisposePortUpdates cancel it.
    /// </summary>
    private async Task RunPortUpdateCheckAsync(bool automatic)
    {
        if (_closed || _portUpdateRunning)
        {
            return;
        }
        _portUpdateRunning = true;
        using var action = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        try
        {
            _portUpdateAction = action;
            if (!automatic)
            {
                // Only a manual check shows the "checking" status right away; automatic checks
                // stay silent until they finish.
                PreferencesPane.SetPortUpdateState(LauncherRuntime.Settings.Updates.LastResult, LauncherRuntime.Settings.Updates, true, _text.Get("portUpdateChecking"), null);
            }

            // Manual checks always pass true for cleanup; automatic ones pass true only when
            // Build.AutoUpdate is on.
            var performCleanup = !automatic || LauncherRuntime.Settings.Build.AutoUpdate;
            // ConfigureAwait(true) resumes on the UI thread, which the chip, notice and pane
            // updates below need.
            var result = await LauncherUpdates.CheckAsync(action.Token, LogPortUpdate, performCleanup)
                .ConfigureAwait(true);
            // The window may have closed or the run been cancelled during the await, so nothing
            // further is shown.
            if (_closed || action.IsCancellationRequested)
            {
                return;
            }
            UpdatePortUpdateChip(result);

            var summary = LauncherUpdates.FormatSummary(result.Updates);
            // A notice appears whenever updates were found, for automatic checks as well.
            if (result.Updates.Count > 0)
            {
                ShowLauncherNotice(_text.Get("portUpdateList"), summary);
            }

            // Auto-apply calls the core directly with the same token. ApplyPortUpdatesAsync would
            // return early here because _portUpdateRunning is still set.
            if (LauncherRuntime.Settings.Updates.AutoApply && result.Updates.Count > 0)
            {
                await ApplyPortUpdatesCoreAsync(result.Updates.Select(update => update.Repo).ToList(), silent: true, action.Token)
                    .ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException) when (action.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or ArgumentException or JsonException or InvalidOperationException)
        {
            LogPortUpdate($"检查失败：{ex.Message}");
            if (!automatic && !_closed)
            {
                ShowLauncherNotice(_text.Get("portUpdateList"), string.Format(_text.Get("portUpdateFailed"), ex.Message));
            }
        }
        finally
        {
            // The field is cleared only if it still holds this run's source, so a later run's
            // token is left alone.
            if (ReferenceEquals(_portUpdateAction, action))
            {
                _portUpdateAction = null;
            }
            _portUpdateRunning = false;
            if (!_closed)
            {
                RefreshPortUpdatePanel();
            }
        }
    }

    private void PortUpdateApplyAllRequested(object? sender, EventArgs args)
    {
        // Apply-all works from the stored LastResult without checking again; a missing result or
        // an empty list does nothing.
        var updates = LauncherRuntime.Settings.Updates.LastResult;
        var repos = updates?.Updates.Select(update => update.Repo).ToList() ?? new List<string>();
        if (repos.Count == 0)
        {
            return;
        }
        _ = ApplyPortUpdatesAsync(repos, silent: false);
    }

    private void PortUpdateApplyOne(string repo)
    {
        _ = ApplyPortUpdatesAsync(new[] { repo }, silent: false);
    }

    /// <summary>
    /// Uses the same busy flag, linked token and cleanup as the check, so checks and applies never
    /// overlap.
    /// </summary>
    private async Task ApplyPortUpdatesAsync(IReadOnlyList<string> repos, bool silent)
    {
        if (_closed || _portUpdateRunning || repos.Count == 0)
        {
            return;
        }
        _portUpdateRunning = true;
        using var action = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        try
        {
            _portUpdateAction = action;
            await ApplyPortUpdatesCoreAsync(repos, silent, action.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (action.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or ArgumentException or JsonException or InvalidOperationException)
        {
            LogPortUpdate($"更新失败：{ex.Message}");
            if (!silent && !_closed)
            {
                ShowLauncherNotice(_text.Get("portUpdateList"), string.Format(_text.Get("portUpdateFailed"), ex.Message));
            }
        }
        finally
        {
            if (ReferenceEquals(_portUpdateAction, action))
            {
                _portUpdateAction = null;
            }
            _portUpdateRunning = false;
            if (!_closed)
            {
                RefreshPortUpdatePanel();
            }
        }
    }

    /// <summary>
    /// Updates repos one at a time and stops with OperationCanceledException before the next repo
    /// once cancelled. done counts only successes, so the label index does not advance after a
    /// failure: with 3 repos where the first fails, the second is again shown as 1 of 3.
    /// </summary>
    private async Task ApplyPortUpdatesCoreAsync(IReadOnlyList<string> repos, bool silent, CancellationToken cancellation)
    {
        var registry = LauncherRuntime.Adapters;
        var catalog = LauncherRuntime.Catalog;
        var done = 0;
        foreach (var repo in repos)
        {
            cancellation.ThrowIfCancellationRequested();
            var label = string.Format(_text.Get("portUpdateWorking"), done + 1, repos.Count, repo);
            PreferencesPane.SetPortUpdateProgress(repos.Count, done, label);
            // Each repo gets its own "update" job. A failed result is written to that job's log as
            // a warning and the loop goes on.
            var job = LauncherRuntime.Jobs.Start("update", repo, repo);
            var result = await LauncherUpdates.ApplyAsync(job, repo, registry, catalog, cancellation).ConfigureAwait(true);
            if (!result.Ok)
            {
                job.Log(string.Format(_text.Get("portUpdateFailed"), result.Error ?? string.Empty), "warn");
            }
            else
            {
                done++;
            }
        }

        // After the loop, a fresh check refreshes the chip. Its cleanup rule matches the check
        // flow, with silent runs treated like automatic checks.
        if (_closed || cancellation.IsCancellationRequested)
        {
            return;
        }

        var performCleanup = !silent || LauncherRuntime.Settings.Build.AutoUpdate;
        var updated = await LauncherUpdates.CheckAsync(cancellation, LogPortUpdate, performCleanup)
            .ConfigureAwait(true);
        UpdatePortUpdateChip(updated);
        if (!silent)
        {
            ShowLauncherNotice(_text.Get("portUpdateDone"), LauncherUpdates.FormatSummary(updated.Updates));
        }
    }

    /// <summary>
    /// Saves the toggle and re-arms the timer, which removes it when auto-check is off.
    /// </summary>
    private void PortAutoCheckChanged(bool enabled)
    {
        LauncherRuntime.Settings.Updates.AutoCheck = enabled;
        LauncherRuntime.Save();
        ArmPortUpdateTimer();
    }

    /// <summary>
    /// AutoApply is read when each check finishes, so only saving is needed.
    /// </summary>
    private void PortAutoApplyChanged(bool enabled)
    {
        LauncherRuntime.Settings.Updates.AutoApply = enabled;
        LauncherRuntime.Save();
    }

    private void PortIntervalChanged(int minutes)
    {
        // Values below 5 minutes are stored as 5, then the timer is re-armed with the new
        // interval.
        LauncherRuntime.Settings.Updates.IntervalMinutes = Math.Max(5, minutes);
        LauncherRuntime.Save();
        ArmPortUpdateTimer();
    }

    private void LogPortUpdate(string message)
    {
        LauncherLog.Write("updates", message);
    }

    private void UpdatePortUpdateChip(UpdateCheckResult? result)
    {
        // A null result counts as zero updates, which hides the chip. Otherwise the chip shows the
        // count and gets the same localized text as its automation name and tooltip.
        var count = result?.Updates.Count ?? 0;
        if (UpdateChip is null)
        {
            return;
        }

        if (count <= 0)
        {
            UpdateChip.Visibility = Visibility.Collapsed;
            return;
        }

        UpdateChip.Visibility = Visibility.Visible;
        UpdateChipText.Text = string.Format(_text.Get("portUpdateChip"), count);
        AutomationProperties.SetName(UpdateChip, _text.Get("portUpdateChipTooltip"));
        ToolTipService.SetToolTip(UpdateChip, _text.Get("portUpdateChipTooltip"));
    }

    /// <summary>
    /// Ignored while the preferences pane or launch loading screen is open. With a stored update,
    /// it opens the repository picker at the first update's latest version. Otherwise it opens the
    /// preferences "updates" page, with the main window made non-interactive first and restored if
    /// opening throws.
    /// </summary>
    private void UpdateChip_Click(object sender, RoutedEventArgs args)
    {
        if (PreferencesPane.IsOpen || _launchLoadingScreenOpen)
        {
            return;
        }
        var updates = LauncherRuntime.Settings.Updates.LastResult;
        var first = updates?.Updates.FirstOrDefault();
        if (first is not null)
        {
            RepositoryPickerPanel.ShowVersion(first.Repo, first.LatestVersion);
            return;
        }
        SetMainInteractive(false);
        try
        {
            PreferencesPane.Open(SettingsButton, _reduceMotion, _text.Get, "updates");
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or System.Runtime.InteropServices.COMException)
        {
            LauncherLog.Write("ui", $"打开更新面板失败：{ex.Message}");
            RefreshMainInteractive();
        }
    }

    /// <summary>
    /// Starts the single-instance server without awaiting it; incoming requests go to
    /// DispatchProtocolRequest, and the server gets the window's lifetime token.
    /// </summary>
    private void StartActivationListener()
    {
        _ = LauncherSingleInstance.RunServerAsync(DispatchProtocolRequest, _lifetime.Token);
    }

    /// <summary>
    /// May be called off the UI thread. The return value only says whether the request was queued,
    /// not whether it was handled. On the UI thread the window is restored from the tray, the
    /// request handled, then the window activated.
    /// </summary>
    private bool DispatchProtocolRequest(LauncherProtocolRequest request)
    {
        if (_closed)
        {
            return false;
        }
        if (!DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal, () =>
        {
            if (_closed)
            {
                return;
            }
                ShowFromTray();
                HandleProtocolRequest(request);
            Activate();
        }))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Wraps a bare activation into a request with every other field null.
    /// </summary>
    internal void HandleProtocolActivation(LauncherProtocolActivation activation)
    {
        HandleProtocolRequest(new LauncherProtocolRequest(activation, null, null, null, null));
    }

    /// <summary>
    /// A request is dropped when its key matches the last accepted one, ignoring case, within
    /// ProtocolDedupeWindowMs. Only accepted requests update the key and tick, so repeated
    /// duplicates do not stretch the window. _hasProtocolActivation is set even for a None
    /// activation, which then stops here. Before Root loads, only the latest request is kept, and
    /// removing the handler before adding it keeps a single subscription.
    /// </summary>
    internal void HandleProtocolRequest(LauncherProtocolRequest request)
    {
        if (_closed) return;
        var key = ProtocolRequestKey(request);
        var now = Environment.TickCount64;
        if (string.Equals(key, _lastProtocolKey, StringComparison.OrdinalIgnoreCase)
            && unchecked(now - _lastProtocolTick) < ProtocolDedupeWindowMs)
        {
            LauncherLog.Write("protocol", $"忽略重复协议激活：{request.Activation} target={request.Target ?? "(none)"}");
            return;
        }
        _lastProtocolKey = key;
        _lastProtocolTick = now;
        LauncherLog.Write("protocol", $"收到协议激活：{request.Activation} target={request.Target ?? "(none)"}");
        _hasProtocolActivation = true;
        if (request.Activation == LauncherProtocolActivation.None) return;

        if (Root.IsLoaded)
        {
            StartProtocolRequest(request);
            return;
        }

        _pendingProtocolRequest = request;
        Root.Loaded -= Root_LoadedForProtocol;
        Root.Loaded += Root_LoadedForProtocol;
    }

    /// <summary>
    /// One-shot handler: it unsubscribes, then takes and clears the pending request before starting
    /// it.
    /// </summary>
    private void Root_LoadedForProtocol(object sender, RoutedEventArgs args)
    {
        Root.Loaded -= Root_LoadedForProtocol;
        var request = _pendingProtocolRequest;
        _pendingProtocolRequest = null;
        if (request is not null && !_closed) StartProtocolRequest(request);
    }

    /// <summary>
    /// Each new request gets an incremented generation and its own linked token. The previous token
    /// is swapped out and cancelled, with ObjectDisposedException ignored, so only the newest
    /// request keeps running. Any active protocol dialog is hidden before the new request starts.
    /// </summary>
    private void StartProtocolRequest(LauncherProtocolRequest request)
    {
        var generation = Interlocked.Increment(ref _protocolGeneration);
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var previous = Interlocked.Exchange(ref _protocolRequestCts, cancellation);
        if (previous is not null)
        {
            try { previous.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        TryHideActiveProtocolDialog();
        _ = ExecuteProtocolRequestAsync(request, generation, cancellation);
    }
}
