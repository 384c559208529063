/*
 * Lays out the overlay's floating parts and runs the history panel, from fetching and caching past
 * messages to rendering and liking them. Initial load, live messages and merges fill a
 * newest-first cache capped at 50 entries, and every merge copies it into the board's archive.
 * Rendering rebuilds the history list and three lookups keyed by message id, which later like,
 * stream and removal updates read. Stream-driven updates go through TryPostToUi before they touch
 * this state. Liking uses the shared LikeAsync path, while unliking from the context menu changes
 * local state first and rolls it back if the server call fails.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using LauncherVI.Plugins;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
#nullable enable
namespace LauncherV.Danmaku;

internal sealed partial class DanmakuOverlay : IDisposable
{
    /// <summary>
    /// Stacks elements from the bottom up: the dock first, then the thinking dock above it, then
    /// the review peek, and the board window's clip takes whatever height is left above them.
    /// </summary>
    private void LayoutEverything()
    {
        _root.Width = _width;
        _root.Height = _height;
        _boardWindow.Width = _width;
        _boardWindow.Height = _height;
        // A width of zero never counts as compact.
        bool compact = _width > 0 && _width < CompactBreakpoint;
        double dockMargin = compact ? 14 : 22;
        double pageMargin = compact ? 14 : 22;
        // An anchor rectangle with positive size pins the dock's right edge to the anchor's right,
        // clamped into [8, width - 8], and puts its bottom at the anchor's top. Without an anchor,
        // for example with width 1000 and margin 22, rightEdge is 978.
        bool anchored = _anchorRect.Width > 0 && _anchorRect.Height > 0;
        double rightEdge = anchored
            ? Math.Clamp(_anchorRect.Right, 8, Math.Max(8, _width - 8))
            : Math.Max(8, _width - dockMargin);
        double dockBottom = anchored
            ? Math.Max(8, _anchorRect.Top)
            : Math.Max(8, _height - pageMargin - ControlPanelHeight);
        // Each upper bound is floored at the lower bound (200 or 240), so Math.Clamp never gets
        // min greater than max, which would throw. At width 0 the raw width is used unclamped.
        double dockWidth = anchored
            ? _width > 0 ? Math.Clamp(_anchorRect.Width, 200, Math.Max(200, rightEdge - 8)) : _anchorRect.Width
            : _width > 0 ? Math.Clamp(ControlPanelWidth, 240, Math.Max(240, _width - dockMargin - 8)) : ControlPanelWidth;

        // While composing, the dock is stretched to the full dockWidth. Otherwise a NaN width lets
        // it size to its content, measured against dockWidth with a floor of 42.
        bool composing = _inlineSend.Visibility == Visibility.Visible;
        _dock.Width = composing ? dockWidth : double.NaN;
        _dock.MaxWidth = dockWidth;
        _dock.Measure(new Size(dockWidth, double.PositiveInfinity));
        _dockWidth = composing ? dockWidth : Math.Max(42, Math.Ceiling(_dock.DesiredSize.Width));
        _dockHeight = Math.Max(42, Math.Ceiling(_dock.DesiredSize.Height));
        // _collapsedDockWidth only records the content-sized width, so opening the composer does
        // not overwrite it.
        if (!composing) _collapsedDockWidth = _dockWidth;

        double maxDockLeft = Math.Max(8, _width - _dockWidth - 8);
        double maxDockTop = Math.Max(8, _height - _dockHeight - 8);
        // Aligns the dock's right side to rightEdge. For example, rightEdge 978 with a dock width
        // of 42 gives left 936, clamped so the dock keeps an 8-pixel inset on both sides.
        double dockLeft = Math.Clamp(rightEdge - _dockWidth, 8, maxDockLeft);
        double dockTop = Math.Clamp(dockBottom - 8 - _dockHeight, 8, maxDockTop);
        Canvas.SetLeft(_dock, dockLeft);
        Canvas.SetTop(_dock, dockTop);

        // bandBottom is the top of the stack so far, and each visible band is placed above it and
        // then moves it up.
        double bandBottom = dockTop;
        double bandWidth = dockWidth;
        if (_thinkingDock.Visibility == Visibility.Visible)
        {
            _thinkingDock.Width = bandWidth;
            _thinkingDock.MaxWidth = bandWidth;
            _thinkingDock.Measure(new Size(bandWidth, double.PositiveInfinity));
            double height = Math.Max(0, Math.Ceiling(_thinkingDock.DesiredSize.Height));
            // The gap shrinks to 6 when the quote bar is showing.
            double gap = _quoteBar.Visibility == Visibility.Visible ? 6 : 8;
            double top = Math.Max(8, dockTop - gap - height);
            double left = Math.Clamp(rightEdge - bandWidth, 8, Math.Max(8, _width - bandWidth - 8));
            Canvas.SetLeft(_thinkingDock, left);
            Canvas.SetTop(_thinkingDock, top);
            bandBottom = top;
        }
        if (_reviewPeek.Visibility == Visibility.Visible)
        {
            double width = bandWidth;
            _reviewPeek.Width = width;
            _reviewPeek.MaxWidth = width;
            _reviewPeek.Measure(new Size(width, double.PositiveInfinity));
            double height = Math.Max(0, Math.Ceiling(_reviewPeek.DesiredSize.Height));
            const double gap = 8;
            double top = Math.Max(8, bandBottom - gap - height);
            double left = Math.Clamp(rightEdge - width, 8, Math.Max(8, _width - width - 8));
            Canvas.SetLeft(_reviewPeek, left);
            Canvas.SetTop(_reviewPeek, top);
            bandBottom = top;
        }

        // The board gets the space from 8 down to 8 above the highest band. If that is less than
        // MinimumBand, it falls back to the full overlay height and the docks overlap it.
        double boardTop = 8.0;
        double boardBottom = bandBottom - 8;
        double boardHeight = boardBottom - boardTop;
        if (boardHeight < MinimumBand)
        {
            boardTop = 0;
            boardHeight = Math.Max(0, _height);
            boardBottom = boardHeight;
        }
        _boardWindow.Clip = new RectangleGeometry
        {
            Rect = new Rect(0, boardTop, Math.Max(0, _width), Math.Max(0, boardHeight))
        };
        // Dock over thinking dock over review peek over board, so a full-height board never covers
        // the controls.
        Canvas.SetZIndex(_dock, 10);
        Canvas.SetZIndex(_thinkingDock, 9);
        Canvas.SetZIndex(_reviewPeek, 8);
        Canvas.SetZIndex(_boardWindow, 0);
        // The board region runs from x = 8 to the dock's right edge. dockWidth is passed as well
        // because it is the expanded width even while the dock is collapsed.
        var region = new Rect(8, boardTop, Math.Max(0, rightEdge - 8), Math.Max(0, boardHeight));
        _board.UpdateViewport(_width, _height, region, dockWidth);
        // The mention popup's placement depends on the dock, so an open popup is moved to match.
        if (_mentionPopup?.IsOpen == true) PlaceMentionPopup();
    }

    private async void OnBubbleTapped(object sender, DanmakuMessage message)
    {
        // 汇入共用的点赞路径：成功后气泡上的真实计数同步增加
        await LikeAsync(message);
    }

    /// <summary>
    /// Shared like path. The board takes the server count as is, and a history row uses it when
    /// positive or else its own count plus one (0 from the server with 3 shown gives 4). Disposal
    /// is checked again after the await because the overlay may close meanwhile.
    /// </summary>
    private async Task LikeAsync(DanmakuMessage message)
    {
        if (_disposed || _actions == null) return;
        try
        {
            var result = await _actions.LikeAsync(message.Id, _cancel).ConfigureAwait(true);
            if (_disposed || !result.Ok) return;
            _board.ApplyLike(message.Id, result.Count, false);
            if (_historyVisuals.TryGetValue(message.Id, out var visual) && visual.HasLikePanel)
            {
                int next = result.Count > 0 ? result.Count : visual.Likes + 1;
                visual.UpdateLike(next, true);
            }
        }
        catch (Exception error) when (error is InvalidOperationException or ArgumentException or COMException)
        {
            _context.Log.Info("点赞失败：" + error.GetType().Name + " " + error.Message);
        }
    }

    private void ShowHistory(bool reload = true)
    {
        if (_disposed) return;
        try
        {
            // 打开前先收掉提及弹层与管理员菜单。
            CloseMentionPopup();
            _adminFlyout?.Hide();
            // The flyout is built once and reused, and building it sets _historyScroll, so the
            // height cap below also applies on the first open.
            _historyFlyout ??= BuildHistoryFlyout();
            // 历史面板按 dock 上方的可用高度限高，只在自己区域内滚动。
            if (_historyScroll != null)
            {
                double dockTopNow = Canvas.GetTop(_dock);
                // Uses the room above the dock minus 24, or 55% of the overlay height when the
                // dock's top is unset (NaN) or not below 0.
                double availableHeight = double.IsNaN(dockTopNow) || dockTopNow <= 0
                    ? _height * 0.55
                    : dockTopNow - 24;
                // With the dock at 600, this gives 576 - 36 = 540, capped to 448. With the dock at
                // 150, it gives 90, raised to 160.
                _historyScroll.MaxHeight = Math.Clamp(availableHeight - 36, 160, 448);
                _historyScroll.IsHitTestVisible = true;
            }
            _historyFlyout.ShowAt(_dock, new FlyoutShowOptions { Placement = FlyoutPlacementMode.TopEdgeAlignedRight });
            // With reload false, the panel reopens with the rows it already has.
            if (reload) LoadHistoryAsync();
        }
        catch (Exception error)
        {
            _context.Log.Error("打开历史面板失败", error);
        }
    }

    /// <summary>在 dock 上方重新打开已建好的历史面板。</summary>
    private void RestoreHistoryPanel()
    {
        // Does nothing until ShowHistory has built the flyout, and never reloads.
        if (_disposed || _historyFlyout == null) return;
        try
        {
            _historyFlyout.ShowAt(_dock, new FlyoutShowOptions { Placement = FlyoutPlacementMode.TopEdgeAlignedRight });
        }
        catch (Exception error) when (error is InvalidOperationException or ArgumentException or COMException)
        {
            _context.Log.Warn("恢复历史面板失败（" + error.GetType().Name + "）：" + error.Message);
        }
    }

    /// <summary>
    /// Each history row gets its own menu. The liked flag is local to this menu, set when it opens
    /// and cleared by the unlike action.
    /// </summary>
    private MenuFlyout BuildHistoryItemContextMenu(DanmakuMessage message, DanmakuChip.ChipVisual visual)
    {
        string language = _context.Language;
        var flyout = new MenuFlyout();
        // 菜单打开时记下当前点赞态。
        bool liked = false;
        // Snapshot the row's liked state each time the menu opens, since likes may have changed
        // since the row was built.
        flyout.Opened += (_, _) => liked = _historyVisuals.TryGetValue(message.Id, out var open) && open.IsLiked;
        flyout.Closed += (_, _) =>
        {
            // Restores the liked look on close unless the unlike action cleared the flag.
            if (liked && _historyVisuals.TryGetValue(message.Id, out var close) && close.HasLikePanel) close.UpdateLike(close.Likes, true);
        };
        var like = new MenuFlyoutItem { Text = DanmakuLocale.LikeLabel(language) };
        like.Icon = new FontIcon { Glyph = "\uEB51", FontFamily = _theme.IconFont };
        like.IsEnabled = visual.Likeable;
        AutomationProperties.SetAutomationId(like, "DanmakuHistoryItemLike");
        AutomationProperties.SetName(like, DanmakuLocale.LikeLabel(language));
        like.Click += async (_, _) =>
        {
            if (!visual.Likeable || _disposed) return;
            // Unlike is optimistic: the row, the cached entry and the tracked local like state all
            // switch to unliked before the server is asked.
            if (liked)
            {
                liked = false;
                visual.UpdateLike(visual.Likes, false);
                DanmakuMessage? before = null;
                bool had = false;
                for (int index = 0; index < _historyCache.Count; index++)
                {
                    if (!string.Equals(_historyCache[index].Id, message.Id, StringComparison.Ordinal)) continue;
                    before = _historyCache[index];
                    had = true;
                    // Records are immutable, so the entry is replaced by a copy, and the old one
                    // is kept for rollback.
                    _historyCache[index] = before with { LikedByMe = false };
                    break;
                }
                if (_actions != null) CacheLikedIds(_actions.TrackLocalLikeState(message.Id, false), commit: true);
                try
                {
                    // Without an actions object, the call yields a failed result (Ok false), so
                    // the rollback below runs.
                    var clear = await (_actions?.ClearLikedAsync(new HashSet<string> { message.Id }, message.Id, _cancel)
                        ?? Task.FromResult(new DanmakuLikeSyncResult(false, 0))).ConfigureAwait(true);
                    if (!clear.Ok)
                    {
                        if (_actions != null) CacheLikedIds(_actions.TrackLocalLikeState(message.Id, true), commit: true);
                        // PrependHistoryCache replaces an entry with the same id where it stands,
                        // so the old entry goes back to its position if it is still cached.
                        if (had) PrependHistoryCache(before!);
                        visual.UpdateLike(visual.Likes, true);
                        _context.ShowToast(DanmakuLocale.LikeRolledBack(language));
                        _context.PlaySound("deny");
                    }
                }
                catch (Exception error) when (error is InvalidOperationException or ArgumentException or COMException)
                {
                    if (_actions != null) CacheLikedIds(_actions.TrackLocalLikeState(message.Id, true), commit: true);
                    if (had) PrependHistoryCache(before!);
                    visual.UpdateLike(visual.Likes, true);
                    _context.ShowToast(DanmakuLocale.LikeRolledBack(language));
                    _context.PlaySound("deny");
                }
                return;
            }
            // Items that are not liked take the normal like path.
            await LikeAsync(message).ConfigureAwait(true);
        };
        var quote = new MenuFlyoutItem { Text = DanmakuLocale.QuoteReplyLabel(language) };
        quote.Icon = new FontIcon { Glyph = "\uE97A", FontFamily = _theme.IconFont };
        quote.IsEnabled = CanQuoteFromHistory(message);
        AutomationProperties.SetAutomationId(quote, "DanmakuHistoryItemQuote");
        AutomationProperties.SetName(quote, DanmakuLocale.QuoteReplyLabel(language));
        quote.Click += (_, _) => OnQuoteFromHistory(message);
        flyout.Items.Add(like);
        flyout.Items.Add(quote);
        // 仅管理员对普通观众弹幕显示封禁入口。
        if (_actions?.CanModerate == true &&
            !message.Admin && !message.IsModeration && !message.IsAi &&
            message.Id.Length > 0)
        {
            flyout.Items.Add(new MenuFlyoutSeparator());
            var moderate = new MenuFlyoutItem
            {
                Text = DanmakuLocale.ModerationBanAction(language),
                Icon = new FontIcon { Glyph = "\uE72E", FontFamily = _theme.IconFont }
            };
            AutomationProperties.SetAutomationId(moderate, "DanmakuHistoryItemModerate");
            AutomationProperties.SetName(moderate, DanmakuLocale.ModerationBanAction(language));
            ToolTipService.SetToolTip(moderate, DanmakuLocale.ModerationBanHint(language));
            // The message is copied into a local before the lambda captures it.
            var captured = message;
            moderate.Click += (_, _) => TryShowUserModeration(captured);
            flyout.Items.Add(moderate);
        }
        return flyout;
    }


    /// <summary>
    /// Quoting needs sending to be enabled, a message id, and a message that is not a moderation
    /// notice.
    /// </summary>
    private bool CanQuoteFromHistory(DanmakuMessage message) =>
        _actions?.SendEnabled == true && !message.IsModeration && message.Id.Length > 0;

    /// <summary>
    /// Builds the scrolling list with a status and retry header below it. References go into fields
    /// that ShowHistory and RenderHistoryMessages rely on.
    /// </summary>
    private Flyout BuildHistoryFlyout()
    {
        var list = new StackPanel { Spacing = 6 };

        var status = new TextBlock { FontSize = 11.5, Foreground = _theme.MutedBrush, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        var retry = new Button
        {
            Content = DanmakuLocale.Pick(_context.Language, "重试", "重試", "Retry", "再試行"), FontSize = 11.5, Padding = new Thickness(8, 2, 8, 2), MinHeight = 24,
            BorderThickness = new Thickness(1), BorderBrush = _theme.LineBrush, Background = new SolidColorBrush(Colors.Transparent),
            Foreground = _theme.AccentStrongBrush, CornerRadius = _theme.SmallRadius(1), Visibility = Visibility.Collapsed,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Retry plays a sound and starts a fresh load.
        retry.Click += (_, _) => { _context.PlaySound("selected"); LoadHistoryAsync(); };
        var header = new Grid { ColumnSpacing = 8 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(status, 0); Grid.SetColumn(retry, 1);
        header.Children.Add(status); header.Children.Add(retry);

        var scroll = new ScrollViewer
        {
            Content = list, MaxHeight = 448, MinWidth = 320, MaxWidth = ControlPanelWidth,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollMode = ScrollMode.Enabled,
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        var flyout = new Flyout
        {
            Placement = FlyoutPlacementMode.Top,
            Content = new StackPanel { Spacing = 6, Children = { scroll, header } }
        };
        // _historyOpen follows the flyout's open state, and the thinking dock's visibility is
        // recalculated on each change.
        flyout.Opened += (_, _) => { _historyOpen = true; UpdateThinkingDockVisibility(); };
        flyout.Closed += (_, _) => { _historyOpen = false; UpdateThinkingDockVisibility(); };

        _historyList = list;
        _historyScroll = scroll;
        _historyStatus = status;
        _historyRetryButton = retry;
        status.Text = Text("pluginsDanmakuLoading", "正在读取历史弹幕…");
        return flyout;
    }

    /// <summary>
    /// With replaceAll, the cache is rebuilt from the newest-first input. The first copy of each
    /// non-empty id is kept, empty ids are all kept, and filling stops at 50.
    /// </summary>
    private void MergeHistoryCache(System.Collections.Generic.IReadOnlyList<DanmakuMessage> incomingNewestFirst, bool replaceAll)
    {
        if (replaceAll)
        {
            _historyCache.Clear();
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            foreach (DanmakuMessage message in incomingNewestFirst)
            {
                if (message.Id.Length > 0 && !seen.Add(message.Id)) continue;
                _historyCache.Add(message);
                if (_historyCache.Count >= 50) break;
            }
            _board.SyncArchive(_historyCache);
            return;
        }

        // Walks the input oldest to newest, so the repeated prepends leave it newest first: [C, B,
        // A] prepends A, then B, then C, giving [C, B, A, …].
        for (int index = incomingNewestFirst.Count - 1; index >= 0; index--)
            PrependHistoryCache(incomingNewestFirst[index]);
        _board.SyncArchive(_historyCache);
    }

    /// <summary>
    /// An entry with a matching non-empty id is replaced where it stands. A new entry, or one with
    /// an empty id, goes to the front, and the oldest entries are dropped past 50.
    /// </summary>
    private void PrependHistoryCache(DanmakuMessage message)
    {
        if (message.Id.Length > 0)
            for (int index = 0; index < _historyCache.Count; index++)
                if (string.Equals(_historyCache[index].Id, message.Id, StringComparison.Ordinal))
                {
                    _historyCache[index] = message;
                    return;
                }
        _historyCache.Insert(0, message);
        while (_historyCache.Count > 50) _historyCache.RemoveAt(_historyCache.Count - 1);
    }

    /// <summary>
    /// Rebuilds the list and all three id lookups from scratch, so they always match the rendered
    /// rows.
    /// </summary>
    private void RenderHistoryMessages(IReadOnlyList<DanmakuMessage> messages)
    {
        if (_historyList == null) return;
        _historyList.Children.Clear();
        _historyVisuals.Clear();
        _historyRows.Clear();
        _historyQuotes.Clear();
        var quotes = BuildHistoryQuotes(messages);
        foreach (var quote in quotes) _historyQuotes[quote.Key] = quote.Value;
        var style = HistoryStyle();
        foreach (var message in messages)
        {
            // The quoted parent must be in the same batch. A reply whose parent is not shows the
            // unavailable-quote label, and a message that is not a reply gets an empty string.
            string quoteText = message.ReplyTo.Length > 0
                ? (quotes.TryGetValue(message.ReplyTo, out var parent)
                    ? parent.Author + "：" + parent.Text
                    : DanmakuLocale.UnavailableQuote(_context.Language))
                : string.Empty;
            var visual = DanmakuChip.BuildHistoryItem(message, DanmakuColors.Resolve(message), style, quoteText,
                OnQuoteFromHistory);
            FrameworkElement item = visual.Root;
            item.ContextFlyout = BuildHistoryItemContextMenu(message, visual);
            if (visual.Likeable)
            {
                var captured = message;
                // Marking the tap handled stops it from reaching parent elements.
                item.Tapped += (_, args) => { args.Handled = true; OnBubbleTapped(this, captured); };
            }
            _historyList.Children.Add(item);
            // If an id appears twice, the later row owns the lookup entries.
            _historyVisuals[message.Id] = visual;
            _historyRows[message.Id] = item;
        }
    }

    /// <summary>
    /// Counts only go up. Zero or lower is ignored, and a stream value no higher than the cached or
    /// shown count changes nothing, so late events cannot lower it.
    /// </summary>
    internal void ApplyLikeFromStream(string messageId, int count)
    {
        if (_disposed || messageId.Length == 0 || count <= 0) return;
        TryPostToUi(() =>
        {
            for (int index = 0; index < _historyCache.Count; index++)
                if (string.Equals(_historyCache[index].Id, messageId, StringComparison.Ordinal) && count > _historyCache[index].Likes)
                {
                    _historyCache[index] = _historyCache[index] with { Likes = count };
                    break;
                }
            if (_historyVisuals.TryGetValue(messageId, out var visual) && visual.HasLikePanel && count > visual.Likes)
            {
                // The row keeps its liked state, and only the number changes.
                visual.UpdateLike(count, visual.IsLiked);
            }
        });
    }

    internal void RemoveMessage(string messageId)
    {
        if (_disposed || messageId.Length == 0) return;
        TryPostToUi(() =>
        {
            // Clears an active reply to the removed message before its data goes.
            if (_replyTarget?.Id == messageId) ClearReplyTarget(true);
            // Removes the message from the cache, the row from the list and the id from all three
            // lookups, so later updates find nothing for it.
            _historyCache.RemoveAll(m => string.Equals(m.Id, messageId, StringComparison.Ordinal));
            if (_historyRows.Remove(messageId, out var row) && _historyList != null)
                _historyList.Children.Remove(row);
            _historyVisuals.Remove(messageId);
            _historyQuotes.Remove(messageId);
        });
    }

    internal void OnLiveMessage(DanmakuMessage message)
    {
        if (_disposed || message.Id.Length == 0) return;
        TryPostToUi(() =>
        {
            // Either way the message enters the history cache, but it is only queued for the board
            // when the AI stage did not take it.
            if (_board.ShowAiOnStage(message))
            {
                MergeHistoryCache(new[] { message }, false);
                return;
            }
            _board.QueueLive(message);
            MergeHistoryCache(new[] { message }, false);
        });
    }

    /// <summary>
    /// Matches by substring on server status codes and on the words for timeout and connection.
    /// </summary>
    private static bool IsTransientHistoryFailure(string detail) =>
        detail.Contains("503", StringComparison.Ordinal) ||
        detail.Contains("502", StringComparison.Ordinal) ||
        detail.Contains("504", StringComparison.Ordinal) ||
        detail.Contains("500", StringComparison.Ordinal) ||
        detail.Contains("超时", StringComparison.Ordinal) ||
        detail.Contains("连接", StringComparison.Ordinal);

    private Dictionary<string, (string Author, string Text)> BuildHistoryQuotes(
        IReadOnlyList<DanmakuMessage> messages)
    {
        var result = new Dictionary<string, (string, string)>(StringComparer.Ordinal);
        // Maps each id to the author's display name and the message text, with a later duplicate
        // id overwriting an earlier one.
        foreach (var message in messages) result[message.Id] = (DanmakuChip.DisplayName(message, _context.Language), message.Text);
        return result;
    }

    private DanmakuChip.ChipStyle HistoryStyle()
    {
        // fontScale is a percentage clamped to 0.5–2. For example, 150 gives a 21-pixel font and a
        // 16.8-pixel head font, and the default 100 gives 14 and 11.2.
        double scale = Math.Clamp(_context.Settings.GetNumber("fontScale", 100) / 100, 0.5, 2);
        double fontSize = 14 * scale;
        return new DanmakuChip.ChipStyle
        {
            Theme = _theme,
            FontSize = fontSize,
            Opacity = 1.0,
            ShowAvatars = _context.Settings.GetFlag("showAvatars", true),
            ShowBadges = _context.Settings.GetFlag("showBadges", true),
            Badges = _rankBadges,
            ShowLikes = _context.Settings.GetFlag("showLikes", true),
            Origin = Origin(),
            Language = _context.Language,
            HeadFontOverride = Math.Round(0.8 * fontSize, 1),
            Note = note => _context.Log.Info(note)
        };
    }

    private string Origin()
    {
        // Keeps scheme, host and any port with a trailing slash and drops the path. A URL that is
        // not absolute gives an empty string.
        string url = _actions.BaseUrl;
        return Uri.TryCreate(url, UriKind.Absolute, out var parsed)
            ? parsed.GetLeftPart(UriPartial.Authority) + "/"
            : string.Empty;
    }

    private async Task InitialLoadAsync()
    {
        if (_disposed || _actions == null) return;
        try
        {
            if (!_initialPreloaded)
            {
                // The flag is set before the first await, so a second call during the fetch skips
                // the preload.
                _initialPreloaded = true;
                // 先读近期弹幕；为空时改读历史弹幕。
                var recent = await _actions.GetRecentAsync(12, _cancel).ConfigureAwait(true);
                if (!_disposed && recent.Ok && recent.Messages.Count > 0)
                {
                    MergeHistoryCache(recent.Messages, replaceAll: false);
                    _board.SeedInitial(recent.Messages, 4);
                }
                else if (!_disposed)
                {
                    var history = await _actions.GetHistoryAsync(12, _cancel).ConfigureAwait(true);
                    if (!_disposed && history.Ok && history.Messages.Count > 0)
                    {
                        MergeHistoryCache(history.Messages, replaceAll: false);
                        _board.SeedInitial(history.Messages, 3);
                    }
                }
            }
            // Everything below applies only to signed-in users whose account channel is active,
            // checked again after each await.
            if (_disposed || !_actions.IsSignedIn) return;
            // 禁言状态、在线状态与偏好只对已登录账号的频道读取。
            var mute = await _actions.RefreshStatusAsync(_cancel).ConfigureAwait(true);
            if (!_disposed && mute != null && _actions.AccountChannelActive) ApplyMute(mute);
            if (_disposed || !_actions.AccountChannelActive) return;
            await _actions.SendPresenceAsync(_cancel).ConfigureAwait(true);
            // Preferences load once. If the fetch fails, the cached snapshot is applied if one
            // exists.
            if (!_disposed && !_preferencesLoaded && _preferences is { } preferences)
            {
                var prefs = await preferences.GetAsync(false, _cancel).ConfigureAwait(true);
                if (!_disposed && prefs.Ok) ApplyPreferences(prefs, false);
                else if (!_disposed && preferences.Snapshot is { } cached) ApplyPreferences(cached, false);
            }
        }
        catch (Exception error) when (error is InvalidOperationException or OperationCanceledException or COMException)
        {
            _ = error; // 初始加载尽力而为，失败时保持现状
        }
    }

    private void StartPresenceTimer()
    {
        // Does nothing without a timer or while it runs. A timer that throws on Start is dropped,
        // so later calls return early.
        if (_presenceTimer is null || _presenceTimer.IsRunning) return;
        try
        {
            _presenceTimer.Start();
        }
        catch (InvalidOperationException)
        {
            // 计时器已失效时放弃它。
            _presenceTimer = null;
        }
    }
}
