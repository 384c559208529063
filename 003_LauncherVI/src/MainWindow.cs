using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI;
using Windows.System;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.Playback;
using WinRT.Interop;
using LauncherVI.Engine;
using System.Threading;
using System.Threading.Tasks;

namespace LauncherVI;

public sealed partial class MainWindow : Window, IPluginHostBridge
{
    LauncherDashboardCard CreateDashboardCard(DashboardCardKind kind)
    {
        // Until the panel has been measured its width is 0, so 296 is used; LayoutDashboardCards
        // sets the real width later.
        var card = new LauncherDashboardCard
        {
            Width = DashboardCardsPanel.ActualWidth > 0 ? DashboardCardsPanel.ActualWidth : 296,
            Height = 96,
            IsTabStop = false,
            IsHitTestVisible = true
        };
        card.PreviousRequested += DashboardTimelinePreviousRequested;
        card.NextRequested += DashboardTimelineNextRequested;
        card.ArchiveWheelRequested += DashboardArchiveWheelRequested;
        card.OpenRequested += (sender, _) =>
            OpenDashboardCardTarget(sender as LauncherDashboardCard);
        // Initial content has no snapshot and never animates.
        SetDashboardCardContent(card, kind, null, false);
        return card;
    }

    void CompleteDashboardCardExit(DashboardCardKind kind, LauncherDashboardCard card, int generation)
    {
        // A stale exit callback does nothing: a newer exit has replaced the generation, or the
        // card was enabled again before the animation ended.
        if (!_dashboardCardExits.TryGetValue(card, out var current) || current != generation ||
            IsDashboardCardEnabled(kind))
            return;
        _dashboardCardExits.Remove(card);
        DashboardCardsPanel.Children.Remove(card);
        _dashboardCards.Remove(kind);
        // The host is collapsed only when no card is enabled and the last card has been removed.
        if (_dashboardCardOptions.AnyEnabled)
        {
            LayoutDashboardCards();
            return;
        }

        if (DashboardCardsPanel.Children.Count == 0)
        {
            DashboardCardsHost.IsHitTestVisible = false;
            DashboardCardsHost.Visibility = Visibility.Collapsed;
        }
    }

    bool IsDashboardCardEnabled(DashboardCardKind kind) =>
        kind switch
        {
            DashboardCardKind.Progress => _dashboardCardOptions.ShowProjectProgress,
            DashboardCardKind.Timeline => _dashboardCardOptions.ShowNewsTimeline,
            DashboardCardKind.Archive => _dashboardCardOptions.ShowEngineeringArchive,
            _ => false
        };

    void LayoutDashboardCards()
    {
        double width = DashboardCardsPanel.ActualWidth;
        // Before layout the width is 0, so the current card widths are kept.
        if (width <= 0) return;
        foreach (var card in _dashboardCards.Values)
            card.Width = width;
    }

    long CancelDashboardCardsRequest()
    {
        // Bump the generation before cancelling, so a fetch that finishes after this point fails
        // IsCurrentDashboardRequest even if it never sees the cancellation.
        long generation = ++_dashboardCardsRequestGeneration;
        // Detach the field before Cancel and Dispose, so the finally block of the cancelled
        // RefreshDashboardCardsAsync sees a different reference and does not dispose the source a
        // second time.
        var previous = _dashboardCardsRequest;
        _dashboardCardsRequest = null;
        if (previous is not null)
        {
            previous.Cancel();
            previous.Dispose();
        }

        return generation;
    }

    async Task RefreshDashboardCardsAsync(
        LauncherDashboardCardOptions options,
        long generation,
        CancellationTokenSource request)
    {
        // Read the token before awaiting, because CancelDashboardCardsRequest may dispose this
        // source meanwhile, and reading Token from a disposed source throws
        // ObjectDisposedException.
        var requestToken = request.Token;
        try
        {
            var snapshot = await LauncherDashboardCardsClient.FetchAsync(_text.Language, requestToken);
            if (IsCurrentDashboardRequest(options, generation, request))
                ApplyDashboardSnapshot(snapshot);
        }
        catch (OperationCanceledException) when (requestToken.IsCancellationRequested)
        {
        }
        catch (OperationCanceledException)
        {
            if (IsCurrentDashboardRequest(options, generation, request))
                ApplyDashboardSnapshot(OfflineDashboardSnapshot(IsDashboardDataStale()));
        }
        catch (Exception exception) when (
            exception is HttpRequestException or IOException or InvalidDataException or JsonException or
            InvalidOperationException or NotSupportedException or UriFormatException)
        {
            if (IsCurrentDashboardRequest(options, generation, request))
                ApplyDashboardSnapshot(OfflineDashboardSnapshot(IsDashboardDataStale()));
        }
        finally
        {
            // Dispose only while this request still owns the field; otherwise
            // CancelDashboardCardsRequest has already detached and disposed it.
            if (ReferenceEquals(_dashboardCardsRequest, request))
            {
                _dashboardCardsRequest = null;
                request.Dispose();
            }
        }
    }

    /// <summary>
    /// A result is applied only if the window is open, the host is loaded, no newer request was
    /// started and the card options have not changed since the request began.
    /// </summary>
    bool IsCurrentDashboardRequest(
        LauncherDashboardCardOptions options,
        long generation,
        CancellationTokenSource request) =>
        !_closed &&
        DashboardCardsHost.IsLoaded &&
        generation == _dashboardCardsRequestGeneration &&
        ReferenceEquals(_dashboardCardsRequest, request) &&
        _dashboardCardOptions == options;

    void ApplyDashboardSnapshot(LauncherDashboardCardsSnapshot? snapshot)
    {
        _dashboardSnapshot = snapshot;
        int timelineCount = snapshot?.Timeline.Count ?? 0;
        // Clamp, so a shorter timeline keeps the nearest valid page instead of wrapping.
        _dashboardTimelinePageIndex = timelineCount == 0
            ? 0 : Math.Clamp(_dashboardTimelinePageIndex, 0, timelineCount - 1);
        int projectCount = snapshot?.Projects.Count ?? 0;
        // Wrap rather than clamp, keeping the archive a loop; with 5 projects, index 7 becomes 2
        // and -1 becomes 4.
        _dashboardArchiveProjectIndex = projectCount == 0
            ? 0 : ((_dashboardArchiveProjectIndex % projectCount) + projectCount) % projectCount;
        foreach (var (kind, card) in _dashboardCards)
        {
            if (!IsDashboardCardEnabled(kind)) continue;
            bool changed = SetDashboardCardContent(card, kind, snapshot, true);
            // Cards that are animating out are updated without a change animation.
            if (changed && !_dashboardCardExits.ContainsKey(card))
                card.AnimateChange(_reduceMotion);
        }
    }

    bool SetDashboardCardContent(
        LauncherDashboardCard card,
        DashboardCardKind kind,
        LauncherDashboardCardsSnapshot? snapshot,
        bool animateChange)
    {
        string badge = snapshot?.IsStale == true ? _text.Get("dashboardStale") : string.Empty;
        string title, value, detail, glyph;
        bool carousel;
        decimal? progress = null;
        string? pageLabel = null, previousName = null, nextName = null;
        int archiveCount = 0;
        switch (kind)
        {
            case DashboardCardKind.Progress:
                title = _text.Get("dashboardCardProgress");
                // For example, 42.36 shows as "42.4%" and 42.0 as "42%".
                value = snapshot?.ProgressScore is { } score
                    ? score.ToString("0.#", DashboardCulture) + "%"
                    : _text.Get("dashboardProgressUnavailable");
                // The furthest milestone is preferred, then the ranked count, then nothing.
                detail = snapshot?.FurthestMilestone
                         ?? (snapshot?.RankedCount is { } ranked
                             ? FormatDashboard("dashboardRankedCount", ranked)
                             : string.Empty);
                progress = snapshot?.ProgressScore;
                glyph = "\uE9D9";
                carousel = false;
                break;
            case DashboardCardKind.Timeline:
                title = _text.Get("dashboardCardTimeline");
                var events = snapshot?.Timeline ?? [];
                int eventIndex = events.Count == 0
                    ? 0 : Math.Clamp(_dashboardTimelinePageIndex, 0, events.Count - 1);
                var item = events.Count == 0 ? null : events[eventIndex];
                value = item?.Title ?? _text.Get("dashboardTimelineUnavailable");
                detail = FormatDashboardDate(item?.Date);
                if (events.Count > 1)
                {
                    pageLabel = $"{eventIndex + 1} / {events.Count}";
                    previousName = eventIndex > 0 ? LocalizedDashboardNavigationName(true, "event") : null;
                    nextName = eventIndex < events.Count - 1 ? LocalizedDashboardNavigationName(false, "event") : null;
                }
                glyph = "\uE787";
                carousel = true;
                break;
            default:
                title = _text.Get("dashboardCardArchive");
                var projects = snapshot?.Projects ?? [];
                if (projects.Count > 0)
                {
                    archiveCount = projects.Count;
                    int projectIndex = _dashboardArchiveProjectIndex % projects.Count;
                    var project = projects[projectIndex];
                    value = project.Repository;
                    detail = !string.IsNullOrWhiteSpace(project.Progress)
                        ? project.Progress
                        : project.Title + (string.IsNullOrWhiteSpace(project.Status) ? string.Empty : " · " + project.Status);
                }
                else
                {
                    value = snapshot?.ProjectCount is { } count
                        ? count.ToString("N0", DashboardCulture) : _text.Get("dashboardArchiveUnavailable");
                    detail = snapshot?.ActiveThisWeek is { } active
                        ? FormatDashboard("dashboardActiveWeek", active)
                        : snapshot?.ProjectCount is not null
                            ? _text.Get("dashboardArchiveUnavailable") : string.Empty;
                }
                glyph = "\uE8B7";
                carousel = archiveCount > 0;
                break;
        }

        // The URL is read from _dashboardSnapshot, not the parameter; ApplyDashboardSnapshot
        // assigns the field before calling here, so both refer to the same snapshot.
        string? detailUrl = kind == DashboardCardKind.Timeline
            ? _dashboardSnapshot?.Timeline is { Count: > 0 } timeline
                ? timeline[Math.Clamp(_dashboardTimelinePageIndex, 0, timeline.Count - 1)].Url : null
            : null;
        bool changed = card.SetContent(
            title, value, detail, glyph, badge,
            carousel,
            progress, pageLabel, previousName, nextName,
            archiveCount, detailUrl);
        // Reports a change only when the caller asked for animation, so creation never animates.
        return animateChange && changed;
    }

    void OpenDashboardCardTarget(LauncherDashboardCard? card)
    {
        // A card whose Tag is not a non-empty string opens nothing.
        if (card?.Tag is not string url || url.Length == 0) return;
        LauncherPaths.OpenExternal(url);
    }

    void DashboardTimelinePreviousRequested(object sender, EventArgs args) => MoveDashboardTimeline(-1);

    void DashboardTimelineNextRequested(object sender, EventArgs args) => MoveDashboardTimeline(1);

    void MoveDashboardTimeline(int offset)
    {
        int count = _dashboardSnapshot?.Timeline.Count ?? 0;
        if (count < 2) return;
        // The timeline stops at both ends instead of wrapping, and an unchanged index skips the
        // re-render.
        int next = Math.Clamp(_dashboardTimelinePageIndex + offset, 0, count - 1);
        if (next == _dashboardTimelinePageIndex) return;
        _dashboardTimelinePageIndex = next;
        UpdateDashboardCardAfterUserNavigation(DashboardCardKind.Timeline);
    }

    void DashboardArchiveWheelRequested(int direction)
    {
        int count = _dashboardSnapshot?.Projects.Count ?? 0;
        if (count < 2) return;
        _dashboardArchiveProjectIndex =
            (_dashboardArchiveProjectIndex + (direction > 0 ? -1 : 1) + count) % count;
        UpdateDashboardCardAfterUserNavigation(DashboardCardKind.Archive);
    }

    void UpdateDashboardCardAfterUserNavigation(DashboardCardKind kind)
    {
        // The card may be missing or disabled while it exits; then nothing is redrawn.
        if (!_dashboardCards.TryGetValue(kind, out var card) || !IsDashboardCardEnabled(kind)) return;
        if (SetDashboardCardContent(card, kind, _dashboardSnapshot, true)) card.AnimateChange(_reduceMotion);
    }

    /// <summary>
    /// Only English uses the item argument; the other languages always say "event", and unknown
    /// languages fall back to Simplified Chinese.
    /// </summary>
    string LocalizedDashboardNavigationName(bool previous, string item) =>
        _text.Language switch
        {
            "en" => (previous ? "Previous" : "Next") + " " + item,
            "ja" => previous ? "前のイベント" : "次のイベント",
            "zh-Hant" => previous ? "上一則事件" : "下一則事件",
            _ => previous ? "上一条事件" : "下一条事件"
        };

    /// <summary>
    /// The number is formatted with N0 before it is inserted, so 12345 becomes "12,345" under
    /// en-US.
    /// </summary>
    string FormatDashboard(string key, int value) =>
        string.Format(DashboardCulture, _text.Get(key), value.ToString("N0", DashboardCulture));

    string FormatDashboardDate(string? rawDate)
    {
        if (string.IsNullOrWhiteSpace(rawDate)) return string.Empty;
        var raw = rawDate.Trim();
        // A value without an offset is taken as UTC and then shown in local time; a 'T' marks a
        // time part, so minutes are shown only then. An unparseable value is returned trimmed as
        // it is.
        if (DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var value))
        {
            var local = value.ToLocalTime();
            return raw.Contains('T', StringComparison.OrdinalIgnoreCase)
                ? local.ToString("yyyy-MM-dd HH:mm", DashboardCulture)
                : local.ToString("yyyy-MM-dd", DashboardCulture);
        }
        return raw;
    }

    /// <summary>
    /// Any language other than zh-Hant, en or ja formats as zh-CN.
    /// </summary>
    CultureInfo DashboardCulture => CultureInfo.GetCultureInfo(
        _text.Language == "zh-Hant" ? "zh-TW" : _text.Language == "en" ? "en-US" :
        _text.Language == "ja" ? "ja-JP" : "zh-CN");

    LauncherDashboardCardsSnapshot? OfflineDashboardSnapshot(bool stale)
    {
        try
        {
            var catalog = LauncherRuntime.Catalog;
            var projects = catalog.Projects();
            // An empty catalog gives no snapshot, so the cards show their unavailable text.
            if (projects.Count == 0) return null;
            var summary = catalog.Summary();
            var events = catalog.News(24, 30)
                .Select(item => new LauncherDashboardEvent(
                    string.IsNullOrWhiteSpace(item.Title) ? item.KindLabel : item.Title,
                    string.IsNullOrWhiteSpace(item.DateLabel) ? null : item.DateLabel,
                    string.IsNullOrWhiteSpace(item.Url) ? null : item.Url))
                .ToArray();
            // At most 400 projects go into the archive carousel.
            var archiveProjects = projects.Take(400).Select(project => new LauncherDashboardProject(
                project.Repo,
                string.IsNullOrWhiteSpace(project.Title) ? project.Repo : project.Title,
                project.Installed ? project.InstalledVersion : null,
                string.IsNullOrWhiteSpace(project.StatusLabel) ? project.Status : project.StatusLabel)).ToArray();
            // Only pushes within the last 0 to 7 days count; negative values are excluded.
            int active = projects.Count(project =>
                project.DaysSincePush is >= 0 and <= 7);
            // This summary uses the current culture, not DashboardCulture.
            string summaryText = string.Format(CultureInfo.CurrentCulture,
                _text.Get("dashboardOfflineSummary"), summary.Item1, summary.Item2, summary.Item3);
            return new LauncherDashboardCardsSnapshot(
                stale, null, summaryText, summary.Item1,
                events, summary.Item1, active, archiveProjects);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or InvalidOperationException or
            JsonException or ArgumentException)
        {
            return null;
        }
    }

    bool IsDashboardDataStale()
    {
        try { return LauncherDashboardFreshness.IsStale(LauncherRuntime.Catalog.GeneratedAt); }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException or
            FormatException or InvalidOperationException)
        {
            // When the catalog timestamp cannot be read, the data is treated as stale.
            return true;
        }
    }

    void ApplyDashboardShortcutLocalization()
    {
        string label = _text.Get("settings");
        SettingsRailButtonLabel.Text = label;
        AutomationProperties.SetName(SettingsRailButton, label);
        ToolTipService.SetToolTip(SettingsRailButton, label);
    }

    // ---------------- 仓库键盘诊断 ----------------
    // 只在环境变量 LAUNCHER_VI_REPO_KEY_DIAG=1 时挂载；没这个变量就完全零开销、零日志。
    void HookRepositoryKeyboardDiagnostics()
    {
        // The variable must be exactly "1"; the hooks are added at most once per window.
        if (Environment.GetEnvironmentVariable("LAUNCHER_VI_REPO_KEY_DIAG") != "1") return;
        if (_repositoryDiagnosticsHooked) return;
        _repositoryDiagnosticsHooked = true;

        // Root 上的隧道/冒泡两阶段，记录事件到底能不能到根节点
        Root.AddHandler(UIElement.PreviewKeyDownEvent,
            new Microsoft.UI.Xaml.Input.KeyEventHandler(RepositoryDiag_RootPreviewKeyDown), true);
        Root.AddHandler(UIElement.KeyDownEvent,
            new Microsoft.UI.Xaml.Input.KeyEventHandler(RepositoryDiag_RootKeyDown), true);
        Root.AddHandler(UIElement.KeyUpEvent,
            new Microsoft.UI.Xaml.Input.KeyEventHandler(RepositoryDiag_RootKeyUp), true);

        // 仓库切换按钮自己的 KeyDown / Click / 焦点状态
        if (RepositoryPicker.FocusTargetButton is { } targetButton)
        {
            targetButton.AddHandler(UIElement.KeyDownEvent,
                new Microsoft.UI.Xaml.Input.KeyEventHandler(RepositoryDiag_TargetKeyDown), true);
            targetButton.Click += (_, _) => RepositoryDiag("target-click", "仓库按钮 Click 触发");
            targetButton.GotFocus += (_, _) => RepositoryDiag("target-focus", "仓库按钮拿到焦点");
            targetButton.LostFocus += (_, _) => RepositoryDiag("target-focus", "仓库按钮失去焦点");
        }

        // 下拉面板可见性变化（键盘 Enter 若把它关掉，这里能看到）
        RepositoryPickerPanel.RegisterPropertyChangedCallback(
            UIElement.VisibilityProperty, (_, _) =>
                RepositoryDiag("panel-visibility", $"仓库面板 Visibility={RepositoryPickerPanel.Visibility}"));

        // 窗口激活状态，用来区分"真的没焦点"和"只是取到了陈旧的焦点元素"
        Activated += (_, e) => LauncherLog.Write("backdrop", $"window activated={e.WindowActivationState}");
    }

    void RepositoryDiag_RootPreviewKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs args) =>
        RepositoryDiag("preview-keydown", DescribeRepositoryKeyEvent(args, "PreviewKeyDown(根，隧道)"));

    void RepositoryDiag_RootKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs args) =>
        RepositoryDiag("root-keydown", DescribeRepositoryKeyEvent(args, "KeyDown(根，冒泡末端)"));

    void RepositoryDiag_RootKeyUp(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs args) =>
        RepositoryDiag("root-keyup", DescribeRepositoryKeyEvent(args, "KeyUp(根)"));

    void RepositoryDiag_TargetKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs args) =>
        RepositoryDiag("target-keydown", DescribeRepositoryKeyEvent(args, "KeyDown(仓库按钮)"));

    string DescribeRepositoryKeyEvent(Microsoft.UI.Xaml.Input.KeyRoutedEventArgs args, string stage) =>
        $"{stage} key={args.Key} handled={args.Handled} focus={DescribeFocusedElement()} " +
        $"repoIsOpen={RepositoryPicker.IsOpen} panelVisibility={RepositoryPickerPanel.Visibility} " +
        $"buttonFocusState={RepositoryPicker.FocusTargetButton?.FocusState.ToString() ?? "null"}";

    string DescribeFocusedElement()
    {
        var xamlRoot = Root.XamlRoot;
        if (xamlRoot is null) return "no-xamlroot";

        // In WinUI 3 desktop windows the focused element is looked up per XamlRoot.
        object? element = FocusManager.GetFocusedElement(xamlRoot);
        if (element is null) return "null";

        if (element is not FrameworkElement framework)
            return element.GetType().Name;

        string automationId = AutomationProperties.GetAutomationId(framework);
        string automationName = AutomationProperties.GetName(framework);
        // Only a disabled Control reports false; elements that are not controls always report
        // true.
        string enabled = (element is Control focusedControl && !focusedControl.IsEnabled) ? "false" : "true";

        return $"{element.GetType().Name}[id={Fallback(automationId)}, name={Fallback(automationName)}, " +
            $"enabled={enabled}]";
    }

    static string Fallback(string value) => string.IsNullOrWhiteSpace(value) ? "-" : value;

    static void RepositoryDiag(string channel, string message) =>
        LauncherLog.Write(RepositoryKeyLogArea, $"[{channel}] {message}");
    // ---------------- 游戏目录选择 ----------------
    async Task ChooseGameDirectoryAsync()
    {
        LauncherLog.Write("settings", "主界面：打开游戏目录选择器");
        var folder = await PickGameDirectoryAsync();
        if (folder is null)
        {
            LauncherLog.Write("settings", "主界面：没有选择游戏目录（取消或选择器不可用）");
            return;
        }
        // The folder is stored only after a non-null pick, and launch state is updated from it.
        LauncherRuntime.SelectGameDirectory(folder);
        UpdateLaunchHint();
        UpdateLaunchAvailability();
    }

#if LAUNCHERVI_SUPERSEDED
    // Superseded by the self-contained FolderPicker in MainWindow.CustomRepository.cs (FilePickerBridge,
    // NativeFileDialogs and GetWindowHandle exist nowhere). AvatarSampling_Loaded below names
    // elements of another program and nothing subscribes it.
    async Task<string?> PickGameDirectoryAsync()
    {
        try
        {
            if (FilePickerBridge.IsReady)
            {
                try
                {
                    var picked = await FilePickerBridge.PickFolderAsync(GetWindowHandle(), _text.Get("pickGameDir"));
                    // A null result falls through to the native dialog; an empty string means the
                    // user cancelled, so no second dialog is shown.
                    if (picked is not null) return picked.Length == 0 ? null : picked;
                }
                catch (Exception bridgeError)
                {
                    LauncherLog.Write("settings", $"游戏目录选择桥失败，改用平台对话框：{bridgeError.Message}");
                }
            }

            var handle = GetWindowHandle();
            var result = await NativeFileDialogs.PickFolderAsync(handle, _text.Get("pickGameDir"));
            return result.Path;
        }
        catch (Exception exception) when (exception is COMException or InvalidOperationException)
        {
            LauncherLog.Write("settings", $"游戏目录默认选择路径失败且按设计不降级经典 Shell 选择器：{exception.Message}");
            return null;
        }
    }
    void AvatarSampling_Loaded(object sender, RoutedEventArgs args)
    {
        // With no XamlRoot yet, the handler stays attached and tries again on a later Loaded
        // event; unsubscribing next keeps these hooks from being added twice.
        var xamlRoot = Root.XamlRoot;
        if (xamlRoot is null) return;

        Root.Loaded -= AvatarSampling_Loaded;
        xamlRoot.Changed += (_, _) => TitleBarBackdropService.Apply(AppWindow.Id);
        ScaledContent.SizeChanged += (_, _) => RequestAccountAvatarResample();
        Closed += (_, _) =>
        {
            // Set _closed and clear the exits first, so in-flight fetches fail
            // IsCurrentDashboardRequest and pending CompleteDashboardCardExit calls find no entry.
            _closed = true;
            _dashboardCardExits.Clear();
            _hostCts.Cancel();
            CancelDashboardCardsRequest();
            _pendingDayEndAnimation = null;
            RepositoryPopup.Cancel();
            StopLogTailLoop();
            HoneypotEasterEgg.StopAll();
            CharacterSettingsPicker.StopPreview();
            DismissNoticeModal();
            DismissLaunchConfirmModal();
            DismissRepositoryEditorModal();
            RepositoryPicker.PointerDropdownResized -= RepositoryPicker_PointerDropdownResized;
            DisposeUi();
            TitleBarBackdropService.Dispose(AppWindow.Id);
        };
        RequestAccountAvatarResample();
    }
#endif
}
