/*
 * Keeps the moderation entry's badge and a short-lived review peek bar in step with a moderation
 * stream. Stream events may arrive on any thread, so each handler checks _disposed, posts its work
 * through TryPostToUi, and checks _disposed again once on the UI thread. Pending reviews are held
 * in _pendingReviews, keyed by Id. Every change to that map ends in SetPendingReviewCount, which
 * redraws the badge and tooltip, and may show the peek for a new item while the admin flyout is
 * closed. Losing permission or signing out stops the stream and clears all of this state, so
 * nothing is left from the previous account.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LauncherVI.Plugins;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace LauncherV.Danmaku;

/// <summary>
/// 弹幕审查的常驻入口与浮窗：铃铛按钮上的角标、不打扰的动态条。
/// </summary>
internal sealed partial class DanmakuOverlay
{
    /// <summary>
    /// Rebuilds the brushes from the current theme. The peek's text fields are null-checked because
    /// this can run before BuildReviewPeek has created them.
    /// </summary>
    private void ApplyModerationTheme()
    {
        // 入口一直在，高亮只表示「有待处理」；清完即淡回常态，
        // 否则它就是第二个永久广告位
        _adminIcon.Foreground = _adminPendingCount > 0 && !_theme.IsHighContrast
            ? _theme.AccentStrongBrush : _theme.TextBrush;
        _adminBadge.Background = new SolidColorBrush(DangerInk());
        _adminBadge.BorderBrush = _theme.SurfaceBrush;
        _adminBadge.CornerRadius = _theme.PillRadius(14);
        _adminBadgeLabel.Foreground = new SolidColorBrush(
            _theme.IsHighContrast ? _theme.AccentLabelColor : Colors.White);
        // Mixes the surface 14% (dark) or 7% (light) toward the danger ink, then sets alpha 244,
        // so the bar is tinted but almost opaque.
        _reviewPeek.Background = new SolidColorBrush(DanmakuTheme.WithAlpha(
            DanmakuTheme.Mix(_theme.SurfaceColor, DangerInk(), _theme.IsDark ? 0.14 : 0.07), 244));
        _reviewPeek.BorderBrush = new SolidColorBrush(
            DanmakuTheme.Mix(_theme.LineColor, DangerInk(), 0.45));
        _reviewPeek.CornerRadius = _theme.SquareCorners
            ? new CornerRadius(0) : new CornerRadius(14);
        if (_reviewPeekTitle is not null) _reviewPeekTitle.Foreground = new SolidColorBrush(DangerInk());
        if (_reviewPeekAuthor is not null) _reviewPeekAuthor.Foreground = _theme.MutedBrush;
        if (_reviewPeekBody is not null) _reviewPeekBody.Foreground = _theme.TextBrush;
    }

    private void SetPendingReviewCount(int count)
    {
        // Negative counts are clamped to zero, so the badge can never show a negative number.
        int value = Math.Max(0, count);
        _adminPendingCount = value;
        string lang = _context.Language;
        _adminBadge.Visibility = value > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The badge shows at most one digit or "9+": 3 gives "3" and 12 gives "9+". Invariant
        // culture keeps the digits ASCII.
        _adminBadgeLabel.Text = value > 9 ? "9+" : value.ToString(CultureInfo.InvariantCulture);
        // Must keep the same rule as ApplyModerationTheme, or a theme change and a count change
        // would disagree on the icon colour.
        _adminIcon.Foreground = value > 0 && !_theme.IsHighContrast
            ? _theme.AccentStrongBrush : _theme.TextBrush;
        AutomationProperties.SetName(_adminBadge,
            DanmakuLocale.ModerationEntryPending(lang, value));
        // With pending items the tooltip reads "title · pending text"; with none it is just the
        // title.
        ToolTipService.SetToolTip(_adminButton, value > 0
            ? DanmakuLocale.ModerationEntryTitle(lang) + " · " +
              DanmakuLocale.ModerationEntryPending(lang, value)
            : DanmakuLocale.ModerationEntryTitle(lang));
    }

    // --- 动态条 ---------------------------------------------------------

    private void BuildReviewPeek()
    {
        string lang = _context.Language;
        _reviewPeek.BorderThickness = new Thickness(1);
        _reviewPeek.Padding = new Thickness(10, 7, 8, 7);
        _reviewPeek.Visibility = Visibility.Collapsed;
        AutomationProperties.SetAutomationId(_reviewPeek, "DanmakuModerationPeek");
        // The title is stored in a field so ApplyModerationTheme can recolour it later.
        var title = new TextBlock
        {
            Text = DanmakuLocale.ModerationPeekTitle(lang), FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(DangerInk()),
            VerticalAlignment = VerticalAlignment.Center,
        };
        _reviewPeekTitle = title;
        _reviewPeekAuthor = new TextBlock
        {
            FontSize = 11, Foreground = _theme.MutedBrush,
            TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _reviewPeekBody = new TextBlock
        {
            FontSize = 12, Foreground = _theme.TextBrush,
            TextWrapping = TextWrapping.Wrap, MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Button close = new()
        {
            Content = "×", Width = 20, Height = 20, MinWidth = 20, MinHeight = 20,
            Padding = new Thickness(0), FontSize = 12, BorderThickness = new Thickness(0),
            Background = new SolidColorBrush(Colors.Transparent),
            Foreground = _theme.MutedBrush,
        };
        AutomationProperties.SetAutomationId(close, "DanmakuModerationPeekClose");
        ToolTipService.SetToolTip(close, DanmakuLocale.ModerationPeekClose(lang));
        // Hiding also clears _reviewPeekRecord, which disarms the release and ban buttons below.
        close.Click += (_, _) => { if (_disposed) return; _context.PlaySound("back"); HideReviewPeek(); };
        // The columns are auto, star and auto, so the author name takes the leftover width and is
        // trimmed, while the title and close button keep their size.
        var header = new Grid { ColumnSpacing = 6 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(title, 0);
        Grid.SetColumn(_reviewPeekAuthor, 1);
        Grid.SetColumn(close, 2);
        header.Children.Add(title);
        header.Children.Add(_reviewPeekAuthor);
        header.Children.Add(close);
        Button release = MakeModerationButton(DanmakuLocale.ModerationRelease(lang), false, false);
        // Release and ban act on whichever record the peek is showing now. With no record they do
        // nothing, and the release task is not awaited.
        release.Click += (_, _) => { if (_reviewPeekRecord is { } r) _ = DecideReviewAsync(r, false, null); };
        Button ban = MakeModerationButton(DanmakuLocale.ModerationBan(lang), true, true);
        ban.Click += (_, _) => { if (_reviewPeekRecord is { } r) ModerateReviewAsync(r); };
        Button go = MakeModerationButton(DanmakuLocale.ModerationPeekGo(lang), false, false);
        go.Click += (_, _) =>
        {
            // Opens the full panel on tab 0 with the "pending" filter. The filter is saved only
            // when it actually changes, and the note is cleared before the flyout opens.
            if (_disposed || !_actions.CanModerate) return;
            _context.PlaySound("selected");
            HideReviewPeek();
            _adminTab = 0;
            if (!string.Equals(_adminFilter, "pending", StringComparison.Ordinal))
            {
                _adminFilter = "pending";
                SaveAdminFilter(_adminFilter);
            }
            _adminNote = string.Empty;
            ShowAdminFlyout();
        };
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        actions.Children.Add(release);
        actions.Children.Add(ban);
        actions.Children.Add(go);
        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(header);
        stack.Children.Add(_reviewPeekBody);
        stack.Children.Add(actions);
        _reviewPeek.Child = stack;
    }

    /// <summary>
    /// Danger buttons use the danger ink and the rest use the strong accent. Primary buttons are
    /// filled with that ink, and the others are transparent with the ink as text. High contrast
    /// uses the plain line colour for the border.
    /// </summary>
    private Button MakeModerationButton(string text, bool primary, bool danger)
    {
        Windows.UI.Color ink = danger ? DangerInk() : _theme.AccentStrongColor;
        Button button = new()
        {
            Content = text, FontSize = 11, Padding = new Thickness(9, 2, 9, 2),
            MinHeight = 24, MinWidth = 0, BorderThickness = new Thickness(1),
            Background = primary ? new SolidColorBrush(ink) : new SolidColorBrush(Colors.Transparent),
            Foreground = primary
                ? new SolidColorBrush(_theme.IsHighContrast ? _theme.AccentLabelColor : Colors.White)
                : new SolidColorBrush(ink),
            BorderBrush = new SolidColorBrush(_theme.IsHighContrast
                ? _theme.LineColor : DanmakuTheme.Mix(_theme.LineColor, ink, 0.5)),
            CornerRadius = _theme.SmallRadius(1),
        };
        button.FocusVisualPrimaryBrush = _theme.FocusBrush;
        button.FocusVisualSecondaryBrush = _theme.FocusHaloBrush;
        return button;
    }

    private TextBlock HintText(string text) => new()
    {
        Text = text, FontSize = 11.5, Foreground = _theme.MutedBrush,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(2, 4, 2, 4),
    };

    /// <summary>
    /// An empty author falls back to the localized guest name.
    /// </summary>
    private static string DisplayAuthor(DanmakuWordReview record, string lang)
        => record.Author.Length > 0 ? record.Author : DanmakuLocale.GuestName(lang);

    // --- 流状态回主线程 -------------------------------------------------

    private void OnModerationCapabilityChanged(object? sender, EventArgs args)
    {
        if (_disposed) return;
        // The permission is read before posting, so the UI callback applies the value seen when
        // the event fired.
        bool can = _actions.CanModerate;
        TryPostToUi(() =>
        {
            if (_disposed) return;
            _board.CanModerate = can;
            ApplyDockVisualState(_dockExpanded);
            // State is cleared only when permission is lost. The stream is synced either way,
            // which starts or stops it.
            if (!can) ClearModerationState();
            SyncModerationStream();
            LayoutEverything();
        });
    }

    /// <summary>登出或撤了权限：没有状态可以误导上一位账号。</summary>
    private void ClearModerationState()
    {
        // The stop reason depends on whether the user is still signed in.
        _moderationStream?.Stop(_actions.IsSignedIn ? "账号没有弹幕管理权限" : "已登出");
        _pendingReviews.Clear();
        _pendingReviewsKnown = false;
        _adminReviews.Clear();
        _adminMutes.Clear();
        _adminError = string.Empty;
        _adminNote = string.Empty;
        _adminGeneration++;
        _adminLoading = false;
        SetPendingReviewCount(0);
        _reviewPeekRecord = null;
        _reviewPeek.Visibility = Visibility.Collapsed;
        _adminOpen = false;
        _adminBody?.Children.Clear();
        // InvalidOperationException from Hide is swallowed so the remaining cleanup still runs.
        try { _adminFlyout?.Hide(); }
        catch (InvalidOperationException) { }
        UpdateThinkingDockVisibility();
        LayoutEverything();
    }

    private void SyncModerationStream()
    {
        if (_disposed) return;
        // The stream runs only when the user is both signed in and allowed to moderate. Otherwise
        // it is stopped and never created.
        if (!_actions.CanModerate || !_actions.IsSignedIn)
        {
            _moderationStream?.Stop(_actions.IsSignedIn ? "没有管理权限" : "未登录");
            return;
        }
        // The stream is created and subscribed to only once. Later calls only restart it if it has
        // stopped, so handlers are never attached twice.
        if (_moderationStream is null)
        {
            _moderationStream = _actions.CreateModerationStream(ModerationQuietNow);
            _moderationStream.ReviewArrived += OnModerationReviewArrived;
            _moderationStream.QueuePolled += OnModerationQueuePolled;
            _moderationStream.ModeChanged += OnModerationModeChanged;
        }
        if (!_moderationStream.IsRunning) _moderationStream.Start();
    }

    /// <summary>窗口缺失、最小化或未激活时视为安静。</summary>
    private bool ModerationQuietNow()
    {
        try
        {
            IHostWindowState? window = _context.Window;
            // Quiet means the window is missing, minimized or inactive. If reading the window
            // throws InvalidOperationException, the window is treated as not quiet.
            return window is null || window.IsMinimized || !window.IsActive;
        }
        catch (InvalidOperationException) { return false; }
    }

    private void OnModerationReviewArrived(DanmakuWordReview record)
    {
        // Records with an empty Id are dropped, because Id is the dictionary key.
        if (_disposed || record.Id.Length == 0) return;
        TryPostToUi(() =>
        {
            if (_disposed) return;
            if (record.IsPending)
            {
                // A record whose Id is already known is updated in place without showing the peek
                // again.
                bool added = !_pendingReviews.ContainsKey(record.Id);
                _pendingReviews[record.Id] = record;
                _pendingReviewsKnown = true;
                SetPendingReviewCount(_pendingReviews.Count);
                // The peek appears only for a newly added review and only while the admin flyout
                // is closed. When the flyout is open on tab 0, the list is updated instead.
                if (added && !_adminOpen) ShowReviewPeek(record);
                if (_adminOpen && _adminTab == 0) UpsertAdminReview(record);
            }
            else
            {
                // A record that is no longer pending is removed, and the peek is hidden if it was
                // showing that same Id.
                _pendingReviews.Remove(record.Id);
                SetPendingReviewCount(_pendingReviews.Count);
                if (_reviewPeekRecord is { } peek
                    && string.Equals(peek.Id, record.Id, StringComparison.Ordinal))
                    HideReviewPeek();
                if (_adminOpen && _adminTab == 0) UpsertAdminReview(record);
            }
        });
    }

    private void OnModerationQueuePolled(IReadOnlyList<DanmakuWordReview> records)
    {
        if (_disposed) return;
        // The callback works on its own copy of the list.
        List<DanmakuWordReview> incoming = new(records);
        TryPostToUi(() =>
        {
            if (_disposed) return;
            // The old keys are kept, and then the map is replaced outright by the poll result.
            HashSet<string> old = new(_pendingReviews.Keys, StringComparer.Ordinal);
            _pendingReviews.Clear();
            DanmakuWordReview? newest = null;
            foreach (DanmakuWordReview record in incoming)
            {
                if (record.Id.Length == 0) continue;
                _pendingReviews[record.Id] = record;
                if (old.Contains(record.Id)) continue;
                // Only Ids not in the old set are candidates for "newest", and a missing
                // ReceivedAt counts as MinValue. Example: old {a} and incoming a, b at 10:00, c at
                // 10:05 gives c as newest.
                DateTimeOffset received = record.ReceivedAt ?? DateTimeOffset.MinValue;
                if (newest is null || received > (newest.ReceivedAt ?? DateTimeOffset.MinValue))
                    newest = record;
            }
            // The first poll after the state was unknown only sets the baseline and shows no peek.
            // A pending ReviewArrived also marks the state known.
            bool first = !_pendingReviewsKnown;
            _pendingReviewsKnown = true;
            SetPendingReviewCount(_pendingReviews.Count);
            if (!first && newest is not null && !_adminOpen) ShowReviewPeek(newest);
            // The admin list is reloaded only while it is showing the pending tab with the
            // "pending" filter.
            if (_adminOpen && _adminTab == 0 && string.Equals(_adminFilter, "pending", StringComparison.Ordinal))
                _ = RefreshAdminAsync(true);
        });
    }

    private void OnModerationModeChanged(DanmakuModerationStreamMode mode)
    {
        if (_disposed) return;
        TryPostToUi(() =>
        {
            // The status line is left alone while loading or showing an error, so those messages
            // are not overwritten.
            if (_disposed || !_adminOpen || _adminStatus is null
                || _adminLoading || _adminError.Length > 0) return;
            if (mode == DanmakuModerationStreamMode.Polling)
            {
                _adminStatus.Text = DanmakuLocale.ModerationPollingHint(_context.Language);
                _adminStatus.Foreground = _theme.MutedBrush;
            }
            else if (mode == DanmakuModerationStreamMode.Streaming)
            {
                _adminStatus.Text = string.Empty;
            }
        });
    }

    private void ShowReviewPeek(DanmakuWordReview record)
    {
        // Does nothing while the admin flyout is open or before BuildReviewPeek has run.
        if (_disposed || _adminOpen || _reviewPeekAuthor is null || _reviewPeekBody is null) return;
        string lang = _context.Language;
        _reviewPeekRecord = record;
        _reviewPeekAuthor.Text = DisplayAuthor(record, lang);
        // With no message text, the body shows the rule built from the matched word.
        _reviewPeekBody.Text = record.MessageText.Length > 0
            ? record.MessageText : DanmakuLocale.ModerationRule(lang, record.MatchedWord);
        // Layout is redone only when visibility changes. A visible peek just swaps in the newer
        // record.
        if (_reviewPeek.Visibility != Visibility.Visible)
        {
            _reviewPeek.Visibility = Visibility.Visible;
            LayoutEverything();
        }
    }

    private void HideReviewPeek()
    {
        _reviewPeekRecord = null;
        // The record is cleared even when the bar is already hidden.
        if (_reviewPeek.Visibility != Visibility.Visible) return;
        _reviewPeek.Visibility = Visibility.Collapsed;
        LayoutEverything();
    }

    private void ShowAdminFlyout()
    {
        if (_disposed || !_actions.CanModerate) return;
        try
        {
            // Closes the other popups so only the admin flyout stays open.
            CloseMentionPopup();
            _historyFlyout?.Hide();
            _styleFlyout?.Hide();
            _noticeFlyout?.Hide();
            // The flyout is built on first use and then reused.
            _adminFlyout ??= BuildAdminFlyout();
            if (_adminScroll is not null)
            {
                double top = Canvas.GetTop(_dock);
                // Example: with the dock top at 500 the room is 484, so MaxHeight is 438. With no
                // top and _height 800 the room is 496, minus 46 gives 450. The result is clamped
                // to 180–460.
                double room = double.IsNaN(top) || top <= 0 ? _height * 0.62 : top - 16;
                _adminScroll.MaxHeight = Math.Clamp(room - 46, 180, 460);
            }
            _adminFlyout.ShowAt(_dock, new FlyoutShowOptions { Placement = FlyoutPlacementMode.TopEdgeAlignedRight });
            // After showing, the flyout clears the endpoint marker, starts a status refresh
            // without awaiting it, and makes sure the stream is running.
            _actions.ClearAdminEndpointMarker();
            _actions.RefreshStatusAsync(_cancel);
            SyncModerationStream();
        }
        catch (Exception exception)
        {
            // Any failure while opening is logged rather than thrown into the click handler.
            _context.Log.Error("打开管理面板失败", exception);
        }
    }
}
