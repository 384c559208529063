/*
 * Runs two features of the overlay's inline chat box: polling a link-review token until the
 * message is approved, rejected or the polling times out, and the @-mention autocomplete popup.
 * Each keystroke restarts a debounce timer. When the timer fires, the text left of the caret is
 * scanned for an anchoring '@', that query goes to _actions, and the popup is rebuilt with a
 * loading, empty, unavailable or result view. _mentionEntries, _mentionRows and _mentionIndex
 * share one index space: row i shows entry i, and the selection points into both. Choosing an
 * entry rewrites the input text, records the uid in _pendingMentions and closes the popup.
 */
#pragma warning disable CA1416

using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using LauncherVI.Plugins;

namespace LauncherV.Danmaku;

internal sealed partial class DanmakuOverlay : IDisposable
{
    /// <summary>轮询链接审核结果，直到通过、拒绝或超时。</summary>
    private async Task PollLinkReviewAsync(string token, bool usedLauncherChannel)
    {
        // The wait starts at 1.5 s. The loop makes at most 20 review requests, and only a final
        // answer ends it early.
        var delayMs = 1500;
        for (var attempt = 0; attempt < 20; attempt++)
        {
            // Cancelling _cancel ends polling silently. Resuming on the captured context keeps the
            // notice and board calls below on the context the method started on.
            try { await Task.Delay(delayMs, _cancel).ConfigureAwait(true); }
            catch (OperationCanceledException) { return; }
            // Checked after every await because the overlay can be disposed while the delay is
            // pending.
            if (_disposed || _actions is null) return;
            DanmakuReviewResult review;
            try { review = await _actions.GetReviewAsync(token, usedLauncherChannel, _cancel).ConfigureAwait(true); }
            catch (OperationCanceledException) { return; }
            if (_disposed) return;
            if (review.IsApproved)
            {
                var approved = review.Message;
                // An approval without a message still shows the approved notice but publishes
                // nothing.
                if (approved is not null) { _board.Submit(approved); OnLiveMessage(approved); }
                FlashNotice(Text("pluginsDanmakuLinkReviewApproved", "链接审核通过，弹幕已发布"));
                return;
            }
            // These two codes end polling just like a rejection. The server's Detail text is
            // preferred over the generic rejected notice when it is non-empty.
            if (review.IsRejected || review.Code is "token_invalid" or "review_not_found")
            {
                FlashNotice(NonEmpty(review.Detail, Text("pluginsDanmakuLinkReviewRejected", "链接审核未通过，弹幕未发布")));
                return;
            }
            // The server's retry hint sets the next wait, clamped to 1.5–10 s. For example, 3 s
            // gives 3000 ms, 20 s gives 10000 ms, and 0 or a negative value falls back to 1500 ms.
            delayMs = review.RetryAfterSeconds > 0
                ? Math.Clamp(review.RetryAfterSeconds * 1000, 1500, 10000)
                : 1500;
        }
        // Reached only after 20 non-final answers.
        if (!_disposed) FlashNotice(Text("pluginsDanmakuLinkReviewTimeout", "审核耗时较长，结果将随后同步"));
    }

    /// <summary>用 DispatcherQueueTimer 去抖：每次击键 Stop()+Start()；光标不在 @ 段时直接关闭。</summary>
    private void ScheduleMentionSearch()
    {
        // Does nothing until both the dispatcher and the debounce timer exist.
        if (_dispatcher is null || _mentionDebounce is null) return;
        var text = _inlineSend.Text ?? string.Empty;
        var caret = Math.Clamp(_inlineSend.SelectionStart, 0, text.Length);
        // Leaving the @ segment closes the popup at once instead of waiting for the debounce.
        if (MentionAnchor(text, caret) < 0) { CloseMentionPopup(); return; }
        // Stop then Start restarts the interval, so a burst of keystrokes fires only one search
        // after the last key.
        _mentionDebounce.Stop();
        _mentionDebounce.Start();
    }

    /// <summary>向左查看光标前有没有未被吃掉的 ‘@’。
    /// 遇到空白/分隔符就判定这一段不是 @ 查询。</summary>
    private static int MentionAnchor(string text, int caret)
    {
        // Scans left from the character before the caret. Example: "hi @ali" with caret 7 walks
        // 'i', 'l', 'a' and reaches '@' at index 3. Index 2 is a space, so the method returns 3.
        // In "@a b" with caret 4, the scan hits the space first and returns -1. Full-width @ and
        // the ideographic space count the same as their ASCII forms.
        var i = Math.Clamp(caret, 0, text.Length) - 1;
        while (i >= 0)
        {
            var ch = text[i];
            if (ch is '@' or '＠') return BeforeMention(text, i) ? i : -1;
            if (ch is '\t' or '\n' or '\r' or ' ' or '　') return -1;
            i--;
        }
        return -1;
    }

    private static bool BeforeMention(string text, int at)
    {
        // An '@' at the very start of the text always qualifies.
        if (at <= 0) return true;
        var before = text[at - 1];
        // The '@' may follow whitespace, the listed ASCII or full-width punctuation and opening
        // brackets, kana, or CJK ideographs. A Latin letter or digit before it, as in "mail@x",
        // does not start a mention.
        return char.IsWhiteSpace(before) || before is '！' or '!' or '（' or '(' or '，' or ',' or '：' or ':' or '；' or ';' or
            '？' or '?' or '、' or '。' or '《' or '「' or '『' or '【' or '[' or '{' ||
            before is >= '\u3040' and <= '\u30FF' or >= '\u3400' and <= '\u4DBF' or >= '\u4E00' and <= '\u9FFF';
    }

    /// <summary>
    /// Only an ASCII space or an ideographic space ends the query here. A tail with neither returns
    /// its full length, so the query runs to the end of the text.
    /// </summary>
    private static int QueryLength(string tail)
    {
        var i = 0;
        while (i < tail.Length && tail[i] != ' ' && tail[i] != '　') i++;
        return i;
    }

    /// <summary>
    /// As an async void timer handler, any exception would escape to the dispatcher, so the whole
    /// body is wrapped and failures are logged.
    /// </summary>
    private async void OnMentionDebounceElapsed(DispatcherQueueTimer sender, object args)
    {
        if (_disposed || _actions is null) return;
        try
        {
            var text = _inlineSend.Text ?? string.Empty;
            var caret = Math.Clamp(_inlineSend.SelectionStart, 0, text.Length);
            var anchor = MentionAnchor(text, caret);
            if (anchor < 0) { return; }
            // The query is the text between '@' and the caret. "hi @ali" with caret 7 gives
            // Substring(4, 3) = "ali". A caret right after '@' gives an empty query, which is
            // still searched.
            var query = text.Substring(anchor + 1, caret - anchor - 1);
            // An over-long query returns without touching the popup, so any earlier view stays.
            if (query.Length > MentionQueryLimit) { return; }
            // The loading notice goes up before the request, so the popup stays open while it is
            // in flight.
            ShowMentionLoading();
            var result = await _actions.SearchMentionsAsync(query, _cancel).ConfigureAwait(true);
            // A Superseded result belongs to a search that a newer one replaced. It is dropped
            // without touching the popup.
            if (_disposed || result.Outcome == DanmakuMentionsOutcome.Superseded) return;
            // 网络在飞时光标可能离开 @ 段，这里再判一次。
            var latest = _inlineSend.Text ?? string.Empty;
            if (MentionAnchor(latest, Math.Clamp(_inlineSend.SelectionStart, 0, latest.Length)) < 0) { CloseMentionPopup(); return; }
            // Outcomes not listed here leave the popup as it is.
            switch (result.Outcome)
            {
                case DanmakuMentionsOutcome.Unavailable:
                case DanmakuMentionsOutcome.Failed:
                    ShowMentionUnavailable(NonEmpty(result.Detail, DanmakuLocale.MentionUnavailable(_context.Language)));
                    break;
                case DanmakuMentionsOutcome.Ok: ShowMentionPopup(result.Entries); break;
            }
        }
        catch (Exception ex)
        {
            _context.Log.Error("@ 补全查询失败", ex);
            // The error notice replaces only a loading view, so results already on screen are not
            // overwritten.
            if (!_disposed && _mentionLoading) ShowMentionUnavailable(DanmakuLocale.MentionUnavailable(_context.Language));
        }
    }

    /// <summary>@ 选择器拥有鼠标/触控时，输入焦点仍留在聊天输入框；不能把这种状态误判为"用户已离开"。</summary>
    private bool MentionPopupHasFocus()
    {
        // Returns true while the pointer is over the shell, or when the focused element has
        // _mentionShell among its visual ancestors.
        if (_mentionPopup?.IsOpen != true || _mentionShell is null) return false;
        if (_mentionPointerInside) return true;
        if (_root.XamlRoot is null) return false;
        try
        {
            var focused = FocusManager.GetFocusedElement(_root.XamlRoot) as DependencyObject;
            if (focused is null) return false;
            // Walks parent links up to the root, comparing each element by reference with the
            // shell.
            for (var current = focused; current is not null; current = VisualTreeHelper.GetParent(current))
                if (ReferenceEquals(current, _mentionShell)) return true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { }
        // Lookup failures from the two caught exception types fall through to "not focused".
        return false;
    }

    private void ShowMentionPopup(IReadOnlyList<DanmakuMention> entries)
    {
        // Cleared first so that ShowMentionEmpty's loading guard lets the empty notice through.
        _mentionLoading = false;
        if (entries.Count == 0)
        {
            ShowMentionEmpty();
            return;
        }
        EnsureMentionPopup();
        // OrderByDescending on a bool puts online entries first. The sort is stable, so each group
        // keeps the server's order.
        _mentionEntries = new List<DanmakuMention>(
            entries.OrderByDescending(static entry => entry.Online));
        _mentionRows.Clear();
        ClearMentionChildren();
        // Starting from null makes the first entry always emit a heading. Headings go into
        // _mentionList but not _mentionRows, so row indexes stay aligned with entry indexes while
        // child indexes do not.
        bool? group = null;
        for (var index = 0; index < _mentionEntries.Count; index++)
        {
            var entry = _mentionEntries[index];
            if (group != entry.Online)
            {
                _mentionList!.Children.Add(BuildMentionGroupHeading(entry.Online));
                group = entry.Online;
            }
            var row = BuildMentionRow(index);
            _mentionRows.Add(row);
            _mentionList!.Children.Add(row);
        }
        _mentionLoading = false;
        _mentionIndex = -1;
        // The initial selection is the first Available entry, or -1 when none is available.
        for (var i = 0; i < _mentionEntries.Count; i++)
            if (_mentionEntries[i].Available) { _mentionIndex = i; break; }
        PaintMentionSelection();
        PlaceMentionPopup();
    }

    /// <summary>请求或下一次去抖期间保持连续打开，避免当前候选集的关闭/重开闪烁。</summary>
    private void ShowMentionLoading()
    {
        ShowMentionNotice(DanmakuLocale.MentionLoading(_context.Language), loading: true);
    }

    private void ShowMentionEmpty()
    {
        // While a loading notice is showing, the empty notice is skipped.
        if (_mentionLoading) return;
        ShowMentionNotice(DanmakuLocale.MentionEmpty(_context.Language), false);
    }

    private void ShowMentionUnavailable(string detail)
    {
        ShowMentionNotice(NonEmpty(detail, DanmakuLocale.MentionUnavailable(_context.Language)), false);
    }

    /// <summary>
    /// Any notice empties the entries, rows and selection, so MoveMention and PaintMentionSelection
    /// have nothing to act on. The loading flag records which kind of notice is up.
    /// </summary>
    private void ShowMentionNotice(string message, bool loading)
    {
        EnsureMentionPopup();
        _mentionLoading = loading;
        _mentionEntries = new List<DanmakuMention>();
        _mentionRows.Clear();
        _mentionIndex = -1;
        ClearMentionChildren();
        _mentionList!.Children.Add(new TextBlock
        {
            Text = message,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = _theme.MutedBrush,
            Margin = new Thickness(8, 5, 8, 5)
        });
        PlaceMentionPopup();
    }

    private void ClearMentionChildren() => _mentionList?.Children.Clear();

    /// <summary>
    /// The popup is built once and reused. Light dismiss is off, so only CloseMentionPopup closes
    /// it.
    /// </summary>
    private void EnsureMentionPopup()
    {
        if (_mentionPopup is not null) return;
        _mentionList = new StackPanel { Spacing = 2, MinWidth = 200 };
        _mentionScroll = new ScrollViewer
        {
            MaxHeight = 260,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollMode = ScrollMode.Enabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollMode = ScrollMode.Disabled,
            IsTabStop = false,
            Content = _mentionList
        };
        _mentionShell = new Border
        {
            Background = _theme.SurfaceBrush,
            BorderBrush = _theme.LineBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = _theme.CardRadius(1),
            Padding = new Thickness(4),
            MinWidth = 220,
            MaxWidth = 280,
            Child = _mentionScroll
        };
        _mentionPopup = new Popup
        {
            IsLightDismissEnabled = false,
            ShouldConstrainToRootBounds = true,
            Child = _mentionShell
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(_mentionPopup, "DanmakuMentionPopup");
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(_mentionShell, "@ 候选");
        _mentionShell.PointerEntered += (_, _) => _mentionPointerInside = true;
        _mentionShell.PointerExited += (_, _) => _mentionPointerInside = false;
        // With handledEventsToo set to true, presses and releases are still recorded even after a
        // row's handler marks them Handled.
        _mentionShell.AddHandler(UIElement.PointerPressedEvent,
            new PointerEventHandler((_, _) => MarkMentionPointer()), true);
        _mentionShell.AddHandler(UIElement.PointerReleasedEvent,
            new PointerEventHandler((_, _) => MarkMentionPointer()), true);
        // Scrolling the list counts as pointer activity as well.
        _mentionScroll.ViewChanging += (_, _) => MarkMentionPointer();
    }

    /// <summary>
    /// True while the pointer is inside, or for 400 ms after the last mark. A mark at tick 10,000
    /// stays active until 10,400.
    /// </summary>
    private bool MentionPointerActive() =>
        _mentionPointerInside || Environment.TickCount64 < _mentionPointerUntil;

    private void MarkMentionPointer()
    {
        _mentionPointerInside = true;
        _mentionPointerUntil = Environment.TickCount64 + 400;
        // Focus goes back to the input through a queued callback. This happens only if the popup
        // is still open and the input is enabled when the callback runs.
        TryPostToUi(() =>
        {
            if (!_disposed && _mentionPopup?.IsOpen == true && _inlineSend.IsEnabled)
                _inlineSend.Focus(FocusState.Programmatic);
        });
    }

    private TextBlock BuildMentionGroupHeading(bool online) => new()
    {
        Text = online
            ? DanmakuLocale.MentionOnline(_context.Language)
            : DanmakuLocale.MentionOffline(_context.Language),
        FontSize = 11.5,
        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        Foreground = _theme.MutedBrush,
        Margin = new Thickness(7, 4, 7, 3),
        IsHitTestVisible = false
    };

    /// <summary>
    /// Reads _mentionEntries[index], so the entries list must be filled before rows are built.
    /// </summary>
    private Border BuildMentionRow(int index)
    {
        var mention = _mentionEntries[index];
        var textColor = mention.IsBot
            ? DanmakuTheme.ReadableAccent(DanmakuColors.AiBlue.Accent, _theme.SurfaceColor, _theme.TextColor)
            : _theme.TextColor;
        var badge = new Grid
        {
            Width = 24,
            Height = 24,
            CornerRadius = _theme.SquareCorners ? new CornerRadius(0) : new CornerRadius(12),
            Background = new SolidColorBrush(mention.IsBot ? DanmakuColors.AiBlue.Accent : _theme.BadgeColor),
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock
                {
                    Text = DanmakuChip.InitialOf(mention.Nickname),
                    FontSize = 11,
                    FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                    Foreground = new SolidColorBrush(mention.IsBot ? Colors.White : _theme.BadgeLabelColor),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            }
        };
        // 两层布局：底层永远是彩色首字母；头像图层载入失败时保持隐藏，首字母保留。
        var photo = DanmakuChip.ResolveAvatarSource(Origin(), mention.IsBot, mention.Avatar, null);
        // The photo layer stays collapsed until ImageOpened fires, and a failed load collapses it
        // again, leaving the coloured initial visible.
        if (photo is not null)
        {
            var img = new Image { Stretch = Stretch.UniformToFill, Visibility = Visibility.Collapsed };
            img.ImageOpened += (_, _) => img.Visibility = Visibility.Visible;
            img.ImageFailed += (_, _) => img.Visibility = Visibility.Collapsed;
            img.Source = photo;
            // A BitmapImage that already reports a pixel width is shown at once instead of waiting
            // for ImageOpened.
            if (photo is BitmapImage bi && bi.PixelWidth > 0) img.Visibility = Visibility.Visible;
            badge.Children.Add(img);
        }
        // Unavailable entries draw their name at alpha 150 of the normal colour.
        var name = new TextBlock
        {
            Text = mention.Nickname,
            FontSize = 13,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = new SolidColorBrush(mention.Available
                ? textColor
                : DanmakuTheme.WithAlpha(textColor, 150)),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1
        };
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { badge, name }
        };
        if (mention.IsBot) content.Children.Add(BuildMentionRoleBadge());
        // For bots, the "chat_closed" reason is replaced by a localised notice. Any other reason
        // is shown exactly as received.
        if (!mention.Available && mention.UnavailableReason?.Length > 0)
        {
            // 卡片关闭优先报给人读的，不是冷冰冰的字段名。
            var why = (mention.IsBot && mention.UnavailableReason == "chat_closed")
                ? DanmakuLocale.ClosedNotice(_context.Language)
                : mention.UnavailableReason;
            content.Children.Add(new TextBlock
            {
                Text = why,
                FontSize = 10.5,
                Foreground = _theme.MutedBrush,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 1
            });
        }
        // Offline rows start at 0.62 opacity. PaintMentionSelection re-applies background, border
        // and opacity whenever the selection changes.
        var row = new Border
        {
            CornerRadius = _theme.ControlRadius(1),
            Padding = new Thickness(7, 4, 9, 4),
            Background = new SolidColorBrush(Colors.Transparent),
            BorderBrush = _theme.AccentBrush,
            BorderThickness = new Thickness(0),
            Opacity = mention.Online ? 1 : 0.62,
            Child = content
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(row, mention.Nickname);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetHelpText(row, mention.Available
            ? DanmakuLocale.MentionSelectHint(_context.Language)
            : DanmakuLocale.MentionPendingHint(_context.Language));
        var captured = mention;
        // The entry is captured rather than the index. Every press is marked Handled, and a press
        // on an unavailable row is swallowed without inserting.
        row.PointerPressed += (_, args) =>
        {
            args.Handled = true;
            if (!captured.Available) return;
            _context.PlaySound("selected");
            InsertMention(captured);
            _inlineSend.Focus(FocusState.Programmatic);
        };
        return row;
    }

    /// <summary>
    /// The bot label tints the surface with the accent at 24% in dark themes and 14% in light ones.
    /// </summary>
    private Border BuildMentionRoleBadge()
    {
        var accent = DanmakuTheme.ReadableAccent(DanmakuColors.AiBlue.Accent, _theme.SurfaceColor, _theme.TextColor);
        return new Border
        {
            Background = new SolidColorBrush(DanmakuTheme.Mix(_theme.SurfaceColor, accent,
                _theme.IsDark ? 0.24 : 0.14)),
            BorderBrush = new SolidColorBrush(DanmakuTheme.Mix(_theme.LineColor, accent, 0.42)),
            BorderThickness = new Thickness(1),
            CornerRadius = _theme.SmallRadius(1),
            Padding = new Thickness(4, 0.5, 4, 1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = DanmakuLocale.MentionRoleBadge(_context.Language),
                FontSize = 9.5,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = new SolidColorBrush(accent)
            }
        };
    }

    /// <summary>上下键只落在允许发言的候选人身上。</summary>
    private void MoveMention(int delta)
    {
        // Steps one slot at a time, skipping unavailable entries, and gives up after Count tries
        // with the selection unchanged. Example: four entries, index 1, delta +1, entry 2
        // unavailable. The first try gives (1+1+4)%4 = 2, which is skipped; the next gives 3,
        // which is selected. From -1, +1 starts at entry 0 and -1 starts at the last entry.
        if (_mentionEntries.Count == 0) return;
        var wrapped = 0;
        while (wrapped < _mentionEntries.Count)
        {
            var base0 = _mentionIndex < 0 ? (delta > 0 ? -1 : 0) : _mentionIndex;
            var nextIndex = (base0 + delta * (wrapped + 1) + _mentionEntries.Count) % _mentionEntries.Count;
            if (!_mentionEntries[nextIndex].Available) { wrapped++; continue; }
            _mentionIndex = nextIndex;
            PaintMentionSelection();
            if (nextIndex < _mentionRows.Count) _mentionRows[nextIndex].StartBringIntoView();
            return;
        }
    }

    private void PaintMentionSelection()
    {
        // The selected row gets the badge fill and a 1 px accent border. Offline rows drop back to
        // 0.62 opacity unless selected.
        for (var i = 0; i < _mentionRows.Count; i++)
        {
            var selected = i == _mentionIndex;
            var row = _mentionRows[i];
            row.Background = selected ? _theme.BadgeBrush : new SolidColorBrush(Colors.Transparent);
            row.BorderBrush = _theme.AccentBrush;
            row.BorderThickness = new Thickness(selected ? 1 : 0);
            row.CornerRadius = _theme.ControlRadius(1);
            var online = i < _mentionEntries.Count && _mentionEntries[i].Online;
            row.Opacity = online || selected ? 1 : 0.62;
        }
    }

    /// <summary>浮在输入框上方，不侵入聊天顶栏。</summary>
    private void PlaceMentionPopup()
    {
        if (_mentionPopup is null) return;
        // The scroll viewer is measured when it exists, otherwise the bare list.
        var body = (FrameworkElement?)_mentionScroll ?? _mentionList!;
        // maxW is the overlay width minus 16, with a floor of 180, or 280 while the width is
        // unknown. A width of 400 gives 384, and the shell cap becomes min(300, 384) = 300.
        var maxW = _width > 0 ? Math.Max(180, _width - 16) : 280;
        if (_mentionShell is not null) _mentionShell.MaxWidth = Math.Min(300, maxW);
        try
        {
            body.Measure(new Windows.Foundation.Size(maxW, double.PositiveInfinity));
            // The measured width plus 10 is clamped to at least 220 and otherwise to maxW. A 150
            // px list gives 220, and a 180 px maxW still yields 220.
            var desired = Math.Max(220, Math.Min(maxW, Math.Ceiling(body.DesiredSize.Width) + 10));
            // The box height is the measured height plus 10, at least 24. It is used to lift the
            // popup above the input.
            var boxHeight = Math.Max(24, Math.Ceiling(body.DesiredSize.Height) + 10);
            if (_mentionShell is not null) _mentionShell.MaxWidth = desired;
            _mentionPopup.XamlRoot = _root.XamlRoot;
            // The input's top-left corner is taken relative to the window root. The popup sits
            // boxHeight + 6 above it, with both offsets clamped at 0.
            var origin = _inlineSend.TransformToVisual(null).TransformPoint(new Windows.Foundation.Point(0, 0));
            _mentionPopup.HorizontalOffset = Math.Max(0, origin.X);
            _mentionPopup.VerticalOffset = Math.Max(0, origin.Y - boxHeight - 6);
            _mentionPopup.IsOpen = true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException) { }
    }

    /// <summary>
    /// Resets all mention state, including the pointer grace period, then refreshes the thinking
    /// dock's visibility.
    /// </summary>
    private void CloseMentionPopup()
    {
        _mentionIndex = -1;
        _mentionLoading = false;
        _mentionPointerInside = false;
        _mentionPointerUntil = 0;
        _mentionEntries.Clear();
        _mentionRows.Clear();
        if (_mentionPopup is { } popup && popup.IsOpen) popup.IsOpen = false;
        UpdateThinkingDockVisibility();
    }

    /// <summary>把 @ 查询段（到第一个空白为止）换成 `@昵称 `，并记下 uid。
    ///  只在真正选中之后才把名字纳入提醒。</summary>
    private void InsertMention(DanmakuMention mention)
    {
        var text = _inlineSend.Text ?? string.Empty;
        var caret = Math.Clamp(_inlineSend.SelectionStart, 0, text.Length);
        var anchor = MentionAnchor(text, caret);
        if (anchor < 0) { CloseMentionPopup(); return; }
        // The whole word after '@' is replaced, even when the caret sits mid-word. Example: "hi
        // @al there" with caret 6 gives anchor 3 and QueryLength 2, so end is 6. With nickname
        // Alice the text becomes "hi @Alice  there" and the caret moves to 10.
        var end = anchor + 1 + QueryLength(text[(anchor + 1)..]);
        var after = end >= text.Length ? string.Empty : text[end..];
        var replacement = "@" + mention.Nickname + " ";
        // The flag is true only while the text and caret are rewritten. The finally block clears
        // it even if an assignment throws.
        _suppressMentionSearch = true;
        try
        {
            _inlineSend.Text = text[..anchor] + replacement + after;
            _inlineSend.SelectionStart = anchor + replacement.Length;
        }
        finally { _suppressMentionSearch = false; }
        // Entries are deduplicated by uid, so picking the same person again keeps the first
        // nickname recorded.
        if (_pendingMentions.All(m => m.Item1 != mention.Uid))
            _pendingMentions.Add((mention.Uid, mention.Nickname));
        CloseMentionPopup();
    }
}
