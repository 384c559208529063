/*
 * Runs a stage where queued messages fly right to left as bubbles in horizontal lanes. Submit
 * filters each message (guests, blocked words, ids already seen), records it in the seen set and
 * the quote archive, and adds it to a bounded queue. A roughly 60 Hz dispatcher timer then calls
 * Step, which moves every bubble by speed × elapsed time, drops bubbles that have left the region
 * on the left, and launches queued messages into lanes whose right edge is clear. The timer runs
 * only while bubbles or queued messages exist and a region is set. Calls from other threads are
 * re-posted to the UI thread before they touch any state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LauncherVI.Plugins;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace LauncherV.Danmaku;

/// <summary>
/// 弹幕舞台：气泡从右向左按轨道飞过。轨道数、速度、透明度和字号取自设置；
/// 游客与屏蔽词在这里过滤；同一条弹幕（按 Id）只上台一次。
/// </summary>
internal sealed class DanmakuCanvas : Canvas, IDisposable
{
    private const double LaneGap = 6;
    private const double BubbleGap = 28;
    /// <summary>
    /// When the queue holds this many, the oldest queued messages are dropped to make room for the
    /// new one.
    /// </summary>
    private const int MaxQueued = 60;
    /// <summary>
    /// When the seen set reaches this size it is emptied whole, so an id seen long ago can be
    /// accepted again afterwards.
    /// </summary>
    private const int SeenLimit = 2000;
    /// <summary>
    /// Pixels that one wheel notch moves every bubble.
    /// </summary>
    private const double WheelStep = 120;

    private sealed class Bubble
    {
        internal required DanmakuMessage Message { get; init; }
        internal required DanmakuChip.ChipVisual Visual { get; init; }
        internal int Lane { get; set; }
        internal double X { get; set; }
        internal double Width { get; set; }
    }

    private readonly IOverlayContext _context;
    private readonly DanmakuSettings _settings;
    private readonly DanmakuTheme _theme;
    private readonly IRankBadgeService _badges;
    private readonly List<Bubble> _bubbles = new();
    private readonly Queue<DanmakuMessage> _queue = new();
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    /// <summary>
    /// Author and text by id. It is kept apart from the bubbles so a reply can still quote a parent
    /// that has already left the stage.
    /// </summary>
    private readonly Dictionary<string, (string Author, string Text)> _archive = new(StringComparer.Ordinal);
    /// <summary>
    /// Thinking states are kept by message id so a bubble launched later is still painted in
    /// Launch.
    /// </summary>
    private readonly Dictionary<string, DanmakuThinkingState> _thinking = new(StringComparer.Ordinal);
    private readonly DispatcherQueue? _dispatcher;
    private readonly DispatcherQueueTimer? _timer;
    private Rect _region;
    private int _laneCount = 1;
    private double _laneHeight = 40;
    private long _lastTick;
    private bool _paused;
    private bool _disposed;
    // 滚轮预览：往回翻的格数（0 = 实时）。
    private int _wheelBack;

    internal DanmakuCanvas(IOverlayContext context, DanmakuSettings settings, DanmakuTheme theme, IRankBadgeService badges)
    {
        _context = context;
        _settings = settings;
        _theme = theme;
        _badges = badges;
        IsHitTestVisible = true;
        // GetForCurrentThread gives null on a thread without a dispatcher queue. In that case
        // _timer stays null, EnsureRunning does nothing and no bubble ever moves.
        _dispatcher = DispatcherQueue.GetForCurrentThread();
        if (_dispatcher is not null)
        {
            _timer = _dispatcher.CreateTimer();
            // The interval only sets the tick rate. Distance is computed from the measured elapsed
            // time in Step.
            _timer.Interval = TimeSpan.FromMilliseconds(16);
            _timer.Tick += (_, _) => Step();
        }
        ApplySettings();
    }

    internal bool CanModerate { get; set; }

    internal event EventHandler<DanmakuMessage>? BubbleTapped;
    internal event EventHandler<DanmakuMessage>? QuoteRequested;
    internal event EventHandler<DanmakuMessage>? ModerationRequested;

    /// <summary>The lanes in use: the setting when set, else as many as fit the stage height.</summary>
    internal int LaneCount => _laneCount;

    /// <summary>True when the message may fly: not hidden as a guest, not blocked, not already shown.</summary>
    internal bool Accepts(DanmakuMessage message)
    {
        // A message with an empty id or empty text is never accepted.
        if (message.Id.Length == 0 || message.Text.Length == 0) return false;
        if (message.IsGuest && !_settings.ShowGuests) return false;
        if (_settings.IsBlocked(message.Text)) return false;
        return !_seen.Contains(message.Id);
    }

    internal void Submit(DanmakuMessage message)
    {
        // Off the UI thread the call is queued to run again on the dispatcher, and this call
        // returns at once.
        if (Repost(() => Submit(message))) return;
        if (_disposed || !Accepts(message)) return;
        // The id is recorded before queuing, so a second copy is rejected even if this one is
        // later dropped from the full queue.
        Remember(message.Id);
        _archive[message.Id] = (DanmakuChip.DisplayName(message, _context.Language), message.Text);
        while (_queue.Count >= MaxQueued) _queue.Dequeue();
        _queue.Enqueue(message);
        EnsureRunning();
    }

    /// <summary>Live messages reach the stage twice (stream and overlay); the Id check keeps one.</summary>
    internal void QueueLive(DanmakuMessage message) => Submit(message);

    /// <summary>An AI reply goes on stage at once; false for anything else.</summary>
    internal bool ShowAiOnStage(DanmakuMessage message)
    {
        if (!message.IsAi) return false;
        Submit(message);
        return true;
    }

    /// <summary>Seeds the stage with the newest <paramref name="count"/> messages of a preload.</summary>
    internal void SeedInitial(IReadOnlyList<DanmakuMessage> messages, int count)
    {
        // The list is taken newest first, then the first count items are reversed so the oldest of
        // them flies first. For example, [m5,m4,m3,m2,m1] with count 3 submits m3, m4, m5. A
        // negative count is treated as 0.
        foreach (var message in messages.Take(Math.Max(0, count)).Reverse()) Submit(message);
    }

    /// <summary>
    /// Only the quote archive is updated; nothing is put on stage.
    /// </summary>
    internal void SyncArchive(IReadOnlyList<DanmakuMessage> messages)
    {
        foreach (var message in messages)
        {
            if (message.Id.Length > 0)
                _archive[message.Id] = (DanmakuChip.DisplayName(message, _context.Language), message.Text);
        }
    }

    internal void ApplyLike(string id, int count, bool animated)
    {
        if (Repost(() => ApplyLike(id, count, animated))) return;
        var bubble = Find(id);
        if (bubble is null || !bubble.Visual.HasLikePanel) return;
        // A stream update keeps the own-like state; a like of this client marks the bubble liked.
        int next = count > 0 ? count : bubble.Visual.Likes + (animated ? 0 : 1);
        bubble.Visual.UpdateLike(next, animated ? bubble.Visual.IsLiked : true);
    }

    internal void RemoveMessage(string id)
    {
        if (Repost(() => RemoveMessage(id))) return;
        var bubble = Find(id);
        if (bubble is not null) RemoveBubble(bubble);
        // Queue has no remove, so it is rebuilt without the id while keeping the order of the
        // rest.
        if (_queue.Any(m => m.Id == id))
        {
            var kept = _queue.Where(m => m.Id != id).ToList();
            _queue.Clear();
            foreach (var message in kept) _queue.Enqueue(message);
        }
        // The thinking state is dropped even when no bubble or queued message had the id.
        _thinking.Remove(id);
    }

    internal void SetThinking(DanmakuThinkingState state)
    {
        if (Repost(() => SetThinking(state))) return;
        // Only pending states are stored; a finished state clears the entry and repaints the
        // bubble if it is on stage.
        if (state.Pending) _thinking[state.MessageId] = state;
        else _thinking.Remove(state.MessageId);
        var bubble = Find(state.MessageId);
        if (bubble is not null) PaintThinking(bubble.Visual, state);
    }

    internal void ClearAllThinking()
    {
        if (Repost(ClearAllThinking)) return;
        foreach (var bubble in _bubbles)
        {
            if (_thinking.ContainsKey(bubble.Message.Id)) bubble.Visual.SetThinking(false, null);
        }
        _thinking.Clear();
    }

    internal void SetPaused(bool paused)
    {
        _paused = paused;
        // Stopping the timer freezes the bubbles in place. EnsureRunning resets _lastTick on
        // resume, so the paused span is not counted as travel.
        if (paused) _timer?.Stop();
        else EnsureRunning();
    }

    internal void UpdateViewport(double width, double height, Rect region, double dockWidth)
    {
        _region = region;
        Width = Math.Max(0, width);
        Height = Math.Max(0, height);
        Relayout();
        // Step stops the timer while the region is empty, so a new viewport restarts it when
        // messages are waiting.
        if (_queue.Count > 0) EnsureRunning();
    }

    /// <summary>
    /// Wheel preview: scrolling up pulls the flying bubbles back to the right to read them again,
    /// scrolling down returns to live. False when nothing is on stage.
    /// </summary>
    internal bool HandleWheelDelta(int delta)
    {
        // False tells the caller the wheel was not used, so it can handle the wheel itself.
        if (_disposed || _bubbles.Count == 0 || delta == 0) return false;
        int step = delta > 0 ? 1 : -1;
        // At live (_wheelBack 0) a downward notch does nothing and returns false.
        if (step < 0 && _wheelBack == 0) return false;
        // For example, two notches up then one down: _wheelBack goes 1, 2, then 1, and bubbles
        // shift +120, +120, then −120 px. Step keeps moving them during the preview.
        _wheelBack = Math.Max(0, _wheelBack + step);
        double shift = step * WheelStep;
        foreach (var bubble in _bubbles)
        {
            bubble.X += shift;
            SetLeft(bubble.Visual.Root, bubble.X);
        }
        ToolTipService.SetToolTip(this, _wheelBack > 0 ? DanmakuLocale.WheelPreviewHint(_context.Language, _wheelBack) : null);
        return true;
    }

    internal void ApplySettings()
    {
        if (_disposed) return;
        Opacity = 1;
        // A copy is iterated because RemoveBubble changes _bubbles.
        foreach (var bubble in _bubbles.ToList())
        {
            // Bubbles that the new settings would reject are taken off stage at once rather than
            // left to finish flying.
            if ((bubble.Message.IsGuest && !_settings.ShowGuests) || _settings.IsBlocked(bubble.Message.Text))
            {
                RemoveBubble(bubble);
                continue;
            }
            bubble.Visual.ApplyTheme(_theme, _settings.Opacity);
        }
        Relayout();
    }

    internal void ApplyTheme()
    {
        foreach (var bubble in _bubbles) bubble.Visual.ApplyTheme(_theme, _settings.Opacity);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer?.Stop();
        _queue.Clear();
        _bubbles.Clear();
        _thinking.Clear();
        Children.Clear();
        BubbleTapped = null;
        QuoteRequested = null;
        ModerationRequested = null;
    }

    private void Relayout()
    {
        // For example, FontSize 14 gives ceil(36.4) + 6 = 43 px per lane. A region 300 px high
        // fits floor(300/43) = 6 lanes. A Lanes setting of 10 becomes min(10, 6) = 6, and a
        // setting of 0 uses the 6 that fit.
        _laneHeight = Math.Ceiling(_settings.FontSize * 2.6) + LaneGap;
        // At least one lane is always kept, even for a zero or negative region height, so the
        // modulo below never divides by zero.
        int fit = Math.Max(1, (int)Math.Floor(Math.Max(0, _region.Height) / _laneHeight));
        _laneCount = _settings.Lanes > 0 ? Math.Min(_settings.Lanes, fit) : fit;
        foreach (var bubble in _bubbles)
        {
            // Bubbles in lanes that no longer exist wrap by modulo: lane 7 with 6 lanes moves to
            // lane 1, where it may share space with another bubble.
            if (bubble.Lane >= _laneCount) bubble.Lane %= _laneCount;
            SetTop(bubble.Visual.Root, LaneTop(bubble.Lane));
        }
    }

    private double LaneTop(int lane) => _region.Y + lane * _laneHeight;

    private void EnsureRunning()
    {
        // _lastTick is reset before starting so the first Step measures from now and not from a
        // stale tick.
        if (_paused || _disposed || _timer is null || _timer.IsRunning) return;
        _lastTick = Environment.TickCount64;
        _timer.Start();
    }

    private void Step()
    {
        if (_disposed || _paused) return;
        // No stage yet: wait for UpdateViewport instead of ticking over an empty region.
        if (_region.Width <= 0)
        {
            _timer?.Stop();
            return;
        }
        long now = Environment.TickCount64;
        // Elapsed time is clamped to 0.1 s, so after a stall bubbles move at most a tenth of a
        // second's travel. At Speed 120 px/s a 16 ms tick moves about 1.9 px.
        double seconds = Math.Clamp((now - _lastTick) / 1000d, 0, 0.1);
        _lastTick = now;
        double travel = _settings.Speed * seconds;
        foreach (var bubble in _bubbles.ToList())
        {
            bubble.X -= travel;
            // A bubble is removed only when its right edge has passed the region's left edge.
            if (bubble.X + bubble.Width < _region.X)
            {
                RemoveBubble(bubble);
                continue;
            }
            SetLeft(bubble.Visual.Root, bubble.X);
        }
        // With nothing on stage the preview offset has nothing to apply to, so the state returns
        // to live.
        if (_bubbles.Count == 0) _wheelBack = 0;
        while (_queue.Count > 0 && FreeLane() is int lane) Launch(_queue.Dequeue(), lane);
        // The timer goes idle when nothing is left; the next Submit restarts it through
        // EnsureRunning.
        if (_bubbles.Count == 0 && _queue.Count == 0) _timer?.Stop();
    }

    /// <summary>The first lane whose last bubble has cleared the right edge by a gap.</summary>
    private int? FreeLane()
    {
        double right = _region.X + _region.Width;
        if (_region.Width <= 0) return null;
        for (int lane = 0; lane < _laneCount; lane++)
        {
            // For example, with the right edge at 1000, a bubble at X 900 with width 80 gives 900
            // + 80 + 28 = 1008 > 1000, so the lane stays busy until that bubble has moved 8 px
            // further.
            bool busy = _bubbles.Any(b => b.Lane == lane && b.X + b.Width + BubbleGap > right);
            if (!busy) return lane;
        }
        return null;
    }

    private void Launch(DanmakuMessage message, int lane)
    {
        // The quote line is built only when the parent id is in the archive; otherwise the bubble
        // has no quote.
        var quote = message.ReplyTo.Length > 0 && _archive.TryGetValue(message.ReplyTo, out var parent)
            ? parent.Author + "：" + parent.Text
            : string.Empty;
        // Maximum width is 60% of the region, bounded to 160–520. A 1000 px region gives 520, 600
        // gives 360 and 200 gives 160.
        double maxWidth = Math.Max(160, Math.Min(_region.Width * 0.6, 520));
        var visual = DanmakuChip.Build(message, DanmakuColors.Resolve(message), StageStyle(), maxWidth, wrap: false, quote);
        var root = visual.Root;
        // Measuring with unbounded height gives the bubble's natural width. That width is stored
        // with a minimum of 1 and is used for removal and lane checks.
        root.Measure(new Size(maxWidth, double.PositiveInfinity));
        var bubble = new Bubble
        {
            Message = message,
            Visual = visual,
            Lane = lane,
            X = _region.X + _region.Width,
            Width = Math.Max(1, root.DesiredSize.Width),
        };
        // Only likeable bubbles react to taps. Handled stops the tap from reaching the elements
        // under the bubble.
        if (visual.Likeable)
            root.Tapped += (_, args) => { args.Handled = true; BubbleTapped?.Invoke(this, message); };
        root.ContextFlyout = BuildMenu(message);
        SetLeft(root, bubble.X);
        SetTop(root, LaneTop(lane));
        Children.Add(root);
        _bubbles.Add(bubble);
        // A thinking state that arrived before this bubble launched is painted now.
        if (_thinking.TryGetValue(message.Id, out var state)) PaintThinking(visual, state);
    }

    private MenuFlyout BuildMenu(DanmakuMessage message)
    {
        string language = _context.Language;
        var menu = new MenuFlyout();
        var quote = new MenuFlyoutItem
        {
            Text = DanmakuLocale.QuoteReplyLabel(language),
            Icon = new FontIcon { Glyph = "\uE97A", FontFamily = _theme.IconFont },
            IsEnabled = !message.IsModeration,
        };
        AutomationProperties.SetAutomationId(quote, "DanmakuBubbleQuote");
        quote.Click += (_, _) => QuoteRequested?.Invoke(this, message);
        menu.Items.Add(quote);
        // The moderation entry is rebuilt on every opening, so a change of CanModerate is
        // reflected without rebuilding the bubble. Removal keeps only the first (quote) item.
        menu.Opening += (_, _) =>
        {
            // Moderation shows only while this account may moderate, and never on AI or notices.
            while (menu.Items.Count > 1) menu.Items.RemoveAt(menu.Items.Count - 1);
            if (!CanModerate || message.Admin || message.IsModeration || message.IsAi) return;
            menu.Items.Add(new MenuFlyoutSeparator());
            var moderate = new MenuFlyoutItem
            {
                Text = DanmakuLocale.ModerationBanAction(language),
                Icon = new FontIcon { Glyph = "\uE72E", FontFamily = _theme.IconFont },
            };
            AutomationProperties.SetAutomationId(moderate, "DanmakuBubbleModerate");
            moderate.Click += (_, _) => ModerationRequested?.Invoke(this, message);
            menu.Items.Add(moderate);
        };
        return menu;
    }

    private DanmakuChip.ChipStyle StageStyle()
    {
        var store = _context.Settings;
        return new DanmakuChip.ChipStyle
        {
            Theme = _theme,
            FontSize = _settings.FontSize,
            Opacity = _settings.Opacity,
            ShowAvatars = store.GetFlag("showAvatars", true),
            ShowBadges = store.GetFlag("showBadges", true),
            Badges = _badges,
            ShowLikes = store.GetFlag("showLikes", true),
            Origin = Uri.TryCreate(_settings.StreamUrl, UriKind.Absolute, out var parsed)
                ? parsed.GetLeftPart(UriPartial.Authority) + "/"
                : string.Empty,
            Language = _context.Language,
            Note = note => _context.Log.Info(note),
        };
    }

    private static void PaintThinking(DanmakuChip.ChipVisual visual, DanmakuThinkingState state)
    {
        if (!visual.HasThinking) return;
        var activity = state.Activity;
        // Without activity data the level defaults to 1 and both rates are passed as null.
        visual.SetThinking(state.Pending, DanmakuChip.ThinkingText, activity?.Level ?? 1, activity?.Tps, activity?.Cps);
    }

    /// <summary>Stream events arrive on a worker thread; they are re-posted so the stage is touched on the UI thread only.</summary>
    private bool Repost(Action action)
    {
        // Returns false when already on the UI thread or when there is no dispatcher, and the
        // caller then goes on inline. The result of TryEnqueue is not checked.
        if (_dispatcher is null || _dispatcher.HasThreadAccess) return false;
        _dispatcher.TryEnqueue(() => action());
        return true;
    }

    private Bubble? Find(string id) => _bubbles.FirstOrDefault(b => string.Equals(b.Message.Id, id, StringComparison.Ordinal));

    private void RemoveBubble(Bubble bubble)
    {
        _bubbles.Remove(bubble);
        Children.Remove(bubble.Visual.Root);
    }

    private void Remember(string id)
    {
        // Clearing the whole set at the limit keeps memory bounded at the cost of forgetting every
        // earlier id.
        if (_seen.Count >= SeenLimit) _seen.Clear();
        _seen.Add(id);
    }
}
