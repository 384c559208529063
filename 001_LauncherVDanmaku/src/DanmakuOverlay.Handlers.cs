/*
 * Holds the overlay's culture-independent text helpers, its teardown, and the handlers wired to
 * its buttons and inline input box. The helpers turn timestamps, format templates, raw messages
 * and translation keys into display strings, falling back instead of throwing. Dispose sets
 * `_disposed` first, then stops timers, detaches event handlers, closes popups and clears caches
 * and visual children. The input handlers check `_disposed` and IME composition state before
 * acting. They route keys and clicks to the mention popup, the reply target or the send path,
 * playing a sound for each user action.
 */
using LauncherVI.Plugins;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.Diagnostics;
using Windows.Foundation;
using Windows.System;

namespace LauncherV.Danmaku;

internal sealed partial class DanmakuOverlay : IDisposable
{
    private static readonly TimeSpan PresenceInterval = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Converts to local time before comparing years, so both sides of the check are local. A
    /// moment in the current year gets the short month-day pattern; any other year gets the full
    /// year prefix.
    /// </summary>
    private static string Clock(DateTimeOffset moment)
    {
        var local = moment.ToLocalTime();
        // The overlay is bilingual (zh-CN / en-US); a fixed Gregorian
        // calendar applies.
        var format = local.Year == DateTimeOffset.Now.Year ? "MM-dd HH:mm" : "yyyy-MM-dd HH:mm";
        // Invariant culture keeps digits and separators fixed whatever the thread culture is.
        return local.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
    }

    // Invariant culture, never current: a format string leaked from the
    // instructions locale must not parse against a German/Arabic overlay.
    private static string Format(string template, object value)
    {
        try
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, template, value);
        }
        catch (FormatException)
        {
            // A malformed template, such as an unmatched brace or an index like {1} with only one
            // argument, lands here. The UI then shows the bare value instead of failing. The
            // null-coalesce covers a ToString that returns null.
            return value.ToString() ?? string.Empty;
        }
    }

    /// <summary>
    /// Null becomes empty, and surrounding whitespace is trimmed before measuring. A 200-character
    /// message keeps its first 119 characters plus the ellipsis, so the result is exactly 120 long.
    /// </summary>
    private static string Clean(string message)
    {
        var text = (message ?? string.Empty).Trim();
        return text.Length <= 120 ? text : text[..119] + "…";
    }

    /// <summary>
    /// Whitespace-only counts as empty, so a blank first value still yields the fallback.
    /// </summary>
    private static string NonEmpty(string first, string fallback) =>
        string.IsNullOrWhiteSpace(first) ? fallback : first;

    /// <summary>Bare-key translation lookup: a key no translation covers falls back to the
    /// English built-in, never to the raw key shown in the UI.</summary>
    private string Text(string key, string fallback)
    {
        var translated = _context.Text(key);
        // The lookup counts as untranslated when the result is blank or is ordinally equal to the
        // key.
        return string.IsNullOrWhiteSpace(translated) || string.Equals(translated, key, StringComparison.Ordinal)
            ? fallback
            : translated;
    }

    /// <summary>
    /// Idempotent: `_disposed` is set before any teardown, so a second call returns at once.
    /// Handlers that check the flag also become no-ops from this point.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        CancelDockAnimation();
        // Cancelling the lifetime source early signals pending work before its subscriptions are
        // removed. An already-disposed source is ignored.
        try { _lifetime.Cancel(); } catch (ObjectDisposedException) { }
        if (_themeChangedHandler is not null)
        {
            _theme.Changed -= _themeChangedHandler;
            _themeChangedHandler = null;
        }
        if (_mentionDebounce is not null)
        {
            // Each timer is stopped, unhooked and nulled, so no later tick can reach a torn-down
            // overlay. InvalidOperationException from the timer is swallowed so teardown
            // continues.
            try
            {
                _mentionDebounce.Stop();
                _mentionDebounce.Tick -= OnMentionDebounceElapsed;
            }
            catch (InvalidOperationException) { }
            _mentionDebounce = null;
        }
        if (_lockTimer is not null)
        {
            try
            {
                _lockTimer.Stop();
                _lockTimer.Tick -= OnLockTick;
            }
            catch (InvalidOperationException) { }
            _lockTimer = null;
        }
        if (_presenceTimer is not null)
        {
            try
            {
                _presenceTimer.Stop();
                _presenceTimer.Tick -= OnPresenceTick;
            }
            catch (InvalidOperationException) { }
            _presenceTimer = null;
        }
        if (_thinkingClockTimer is not null)
        {
            try
            {
                _thinkingClockTimer.Stop();
                _thinkingClockTimer.Tick -= OnThinkingClockTick;
            }
            catch (InvalidOperationException) { }
            _thinkingClockTimer = null;
        }
        _thinking.Clear();
        _thinkingWhale.Stop();
        // The field is cleared before Dispose runs, so code reading `_muteWatch` from here on sees
        // null rather than a disposed instance.
        var muteWatch = _muteWatch;
        _muteWatch = null;
        if (muteWatch is not null)
        {
            try { muteWatch.Dispose(); }
            catch (InvalidOperationException) { }
        }
        if (_geometryChangedHandler is not null)
        {
            try { _context.GeometryChanged -= _geometryChangedHandler; }
            catch (InvalidOperationException) { }
            _geometryChangedHandler = null;
        }
        // Close popups
        _historyFlyout?.Hide();
        _historyFlyout = null;
        _historyList = null;
        _historyScroll = null;
        _historyStatus = null;
        _historyRetryButton = null;
        _historyOpen = false;
        _historyCache.Clear();
        _styleFlyout?.Hide();
        _styleFlyout = null;
        HideNoticePopup();
        _noticeFlyout = null;
        _noticeText = null;
        CloseMentionPopup();
        // The same swap-then-release pattern applies here. The three handlers are detached before
        // Dispose, so nothing raised during disposal reaches this overlay. Only ObjectDisposed and
        // InvalidOperation exceptions are swallowed; anything else propagates.
        var moderationStream = _moderationStream;
        _moderationStream = null;
        if (moderationStream is not null)
        {
            try
            {
                moderationStream.ReviewArrived -= OnModerationReviewArrived;
                moderationStream.QueuePolled -= OnModerationQueuePolled;
                moderationStream.ModeChanged -= OnModerationModeChanged;
                moderationStream.Dispose();
            }
            catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException) { }
        }
        try { _adminFlyout?.Hide(); } catch (InvalidOperationException) { }
        _adminFlyout = null;
        _adminBody = null;
        _adminScroll = null;
        _adminStatus = null;
        _adminRetryButton = null;
        _adminTabReview = null;
        _adminTabMutes = null;
        _adminRefreshButton = null;
        _adminOpen = false;
        _adminLoading = false;
        _adminReviews.Clear();
        _adminMutes.Clear();
        _pendingReviews.Clear();
        _pendingReviewsKnown = false;
        _reviewPeekRecord = null;
        _moderationDialog = null;
        // Turns off the board's moderation flag before its events are detached.
        _board.CanModerate = false;
        try
        {
            _board.BubbleTapped -= OnBubbleTapped;
            _board.QuoteRequested -= OnQuoteRequested;
            _board.ModerationRequested -= OnCanvasModerationRequested;
            _actions.AccountChanged -= OnAccountChanged;
            _actions.ModerationCapabilityChanged -= OnModerationCapabilityChanged;
            if (_preferences is not null) _preferences.Changed -= OnPreferencesChanged;
            _preferences = null;
        }
        catch (InvalidOperationException) { }
        _paintPreferences = null;
        _historyMenuOpen = 0;
        if (_historyScroll is not null) _historyScroll.IsHitTestVisible = true;
        _historyVisuals.Clear();
        _historyRows.Clear();
        _historyQuotes.Clear();
        _context.SetHitTestVisible(false);
        // Visual children are cleared last, after popups, timers and handlers no longer reference
        // them.
        _boardWindow.Children.Clear();
        _root.Children.Clear();
    }

    private void OnThemeChanged(object? sender, EventArgs args) => ApplyTheme();

    private void OnGeometryChanged(object? sender, OverlayGeometryChangedEventArgs args) => OnGeometryChanged(args);

    private void OnHistoryClick(object _, RoutedEventArgs args)
    {
        _context.PlaySound("selected");
        ShowHistory(true);
    }

    private void OnStyleClick(object _, RoutedEventArgs args)
    {
        _context.PlaySound("selected");
        ShowStyleFlyout();
    }

    /// <summary>
    /// `_imeComposing` gates OnInlineKeyDown, so keys pressed during IME composition never send a
    /// message or move the mention selection.
    /// </summary>
    private void OnCompositionStarted(TextBox _, TextCompositionStartedEventArgs args) => _imeComposing = true;

    private void OnCompositionEnded(TextBox _, TextCompositionEndedEventArgs args) => _imeComposing = false;

    private void OnMentionLostFocus(object _, RoutedEventArgs args)
    {
        if (_disposed || MentionPopupHasFocus() || MentionPointerActive()) return;
        CloseMentionPopup();
    }

    /// <summary>
    /// While `_suppressMentionSearch` is set, text edits do not schedule a mention search.
    /// </summary>
    private void OnInlineTextChanged(object _, TextChangedEventArgs args)
    {
        if (_suppressMentionSearch) return;
        ScheduleMentionSearch();
    }

    /// <summary>
    /// Exceptions are caught and logged because one escaping an async void handler cannot be
    /// observed by any caller. Up and Down are claimed only while the popup is open; otherwise the
    /// TextBox handles them normally.
    /// </summary>
    private async void OnInlineKeyDown(object _, KeyRoutedEventArgs args)
    {
        if (_disposed || _imeComposing) return;
        try
        {
            var popupOpen = _mentionPopup is { IsOpen: true };
            switch (args.Key)
            {
                case VirtualKey.Down:
                    if (!popupOpen) break;
                    MoveMention(1);
                    _context.PlaySound("select");
                    args.Handled = true;
                    break;
                case VirtualKey.Up:
                    if (!popupOpen) break;
                    MoveMention(-1);
                    _context.PlaySound("select");
                    args.Handled = true;
                    break;
                // Escape closes the popup first; only when no popup is open does it clear the
                // reply target. With neither present the key is left unhandled.
                case VirtualKey.Escape:
                    if (popupOpen)
                    {
                        CloseMentionPopup();
                        _context.PlaySound("back");
                        args.Handled = true;
                    }
                    else if (_replyTarget is not null)
                    {
                        ClearReplyTarget(relayout: true);
                        _context.PlaySound("back");
                        args.Handled = true;
                    }
                    break;
                case VirtualKey.Enter:
                    // Enter is always marked handled. The highlighted entry is inserted only when
                    // the index is in range and the entry is Available. With the popup open and
                    // `_mentionIndex` at -1, the popup closes and the message is sent instead.
                    args.Handled = true;
                    if (popupOpen && _mentionIndex >= 0 && _mentionIndex < _mentionEntries.Count &&
                        _mentionEntries[_mentionIndex].Available)
                    {
                        _context.PlaySound("selected");
                        InsertMention(_mentionEntries[_mentionIndex]);
                    }
                    else
                    {
                        CloseMentionPopup();
                        _context.PlaySound("selected");
                        // ConfigureAwait(true) keeps the continuation on the UI dispatcher thread.
                        await SendInlineAsync(fromKeyboard: true).ConfigureAwait(true);
                    }
                    break;
            }
        }
        catch (Exception error)
        {
            _context.Log.Error("输入框按键处理失败", error);
        }
    }

    /// <summary>
    /// This is the same send path as Enter, flagged as not coming from the keyboard. Failures are
    /// logged for the same async void reason.
    /// </summary>
    private async void OnSendClick(object _, RoutedEventArgs args)
    {
        if (_disposed) return;
        try
        {
            _context.PlaySound("selected");
            await SendInlineAsync(fromKeyboard: false).ConfigureAwait(true);
        }
        catch (Exception error)
        {
            _context.Log.Error("发送按钮处理失败", error);
        }
    }

    private void OnExpandClick(object _, RoutedEventArgs args) => SetDockExpanded(!_dockExpanded, true, true, true);

    private void OnClearReply(object _, RoutedEventArgs args)
    {
        _context.PlaySound("back");
        ClearReplyTarget(relayout: true);
    }

    private string Language() => _context.Language;

    /// <summary>
    /// A value type grouping an activity snapshot, three long timing values, a server-activity flag
    /// and a speed gauge. Being a readonly record struct, copies compare by value.
    /// </summary>
    private readonly record struct ThinkingSession(
        DanmakuActivitySnapshot Activity,
        long StartedAt,
        long ReceivedAt,
        long ClockOffsetMs,
        bool HasServerActivity,
        DanmakuSpeedGauge Gauge);
}
