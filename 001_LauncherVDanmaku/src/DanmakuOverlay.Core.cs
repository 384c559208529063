/*
 * Builds the overlay and holds its state. The constructor creates the dock, the thinking dock and
 * the review peek, and stacks them over the stage canvas on one root canvas. It then subscribes to
 * theme, geometry, canvas, account, preference and mute events through handlers kept in fields so
 * they can be detached later. Finally it turns on hit testing and starts the initial load, the
 * presence timer and the moderation stream. Dock expand and collapse share a generation counter,
 * so a newer transition cancels an older animation. Sending checks the lock state, refreshes
 * account preferences, calls the send action, then clears the input and puts the sent message on
 * stage at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using LauncherVI.Plugins;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Windows.Foundation;

namespace LauncherV.Danmaku;

/// <summary>
/// The overlay's state and construction: the dock, the thinking dock and the review peek over the
/// stage, the subscriptions that <see cref="Dispose"/> undoes, and the send path.
/// </summary>
internal sealed partial class DanmakuOverlay
{
    private const double CompactBreakpoint = 720;
    private const double ControlPanelHeight = 64;
    private const double ControlPanelWidth = 360;
    private const double MinimumBand = 96;
    private const int MentionQueryLimit = 48;

    // ---------------- elements ----------------
    private readonly Canvas _root = new();
    private readonly Canvas _boardWindow = new();
    private readonly Grid _dockRow = new();
    private readonly StackPanel _dockStack = new() { Spacing = 4 };
    private readonly Grid _adminShell = new();
    private readonly Border _adminBadge = new();
    private readonly Border _quoteBar = new() { Visibility = Visibility.Collapsed };
    private readonly Border _reviewPeek = new();
    private readonly Border _thinkingDock = new() { Visibility = Visibility.Collapsed };
    private readonly Border _thinkingCountPill = new() { Visibility = Visibility.Collapsed };
    private readonly Border _thinkingDivider = new();
    private readonly TextBlock _adminBadgeLabel = new();
    private readonly TextBlock _quoteLabel = new();
    private readonly TextBlock _thinkingStage = new();
    private readonly TextBlock _thinkingCountLabel = new();
    private readonly TextBlock _thinkingClock = new();
    private readonly TextBlock _thinkingLineA = new();
    private readonly TextBlock _thinkingLineB = new();
    private TextBlock? _reviewPeekAuthor;
    private TextBlock? _reviewPeekBody;
    private TextBlock? _reviewPeekTitle;
    private TextBlock? _historyStatus;
    private TextBlock? _noticeText;
    private readonly Button _historyButton = new();
    private readonly Button _styleButton = new();
    private readonly Button _adminButton = new();
    private readonly Button _sendButton = new();
    private readonly Button _toggleButton = new();
    private readonly Button _clearQuoteButton = new();
    private Button? _adminRefreshButton;
    private Button? _adminRetryButton;
    private Button? _adminTabMutes;
    private Button? _adminTabReview;
    private Button? _historyRetryButton;
    private readonly FontIcon _historyIcon = new() { Glyph = "\uE81C" };
    private readonly FontIcon _styleIcon = new() { Glyph = "\uE790" };
    private readonly FontIcon _adminIcon = new() { Glyph = "\uE83D" };
    private readonly FontIcon _sendIcon = new() { Glyph = "\uE724", FontSize = 14 };
    private readonly FontIcon _collapseIcon = new() { Glyph = "\uE76C", FontSize = 12 };
    private StackPanel? _adminBody;
    private StackPanel? _historyList;
    private StackPanel? _mentionList;
    private ScrollViewer? _adminScroll;
    private ScrollViewer? _historyScroll;
    private ScrollViewer? _mentionScroll;
    private Border? _mentionShell;
    private readonly List<Border> _mentionRows = new();
    private Flyout? _adminFlyout;
    private Flyout? _historyFlyout;
    private Flyout? _styleFlyout;
    private Flyout? _noticeFlyout;
    private readonly DanmakuWhaleAnimation.WhalePlayer _thinkingWhale = new(20, 16);

    // ---------------- state ----------------
    private readonly DispatcherQueue? _dispatcher;
    /// <summary>
    /// Its token is copied into _cancel in the constructor and passed to sends, presence pings and
    /// moderation dialogs.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly IRankBadgeService _rankBadges;
    private double _width;
    private double _height;
    private double _dockWidth;
    private double _dockHeight;
    private double _collapsedDockWidth;
    private Rect _anchorRect;
    private int _dockAnimGen;
    private bool _dockExpanded;
    private bool _imeComposing;
    private bool _initialPreloaded;
    /// <summary>
    /// Set for the whole of SendInlineAsync so a second Enter or click during a send returns at
    /// once.
    /// </summary>
    private bool _sending;
    private bool _streamAvailable = true;
    private bool _streamConnected;
    /// <summary>
    /// True only while the input is cleared after a successful send.
    /// </summary>
    private bool _suppressMentionSearch;
    private bool _hasSponsorTag;
    private bool _sponsorTagFollowColor;
    private bool _preferencesLoaded;
    private bool _preferencesQueued;
    private bool _mentionLoading;
    private bool _mentionPointerInside;
    private bool _thinkingClockStep;
    private bool _thinkingLineOnA = true;

    private SendLock _lock;
    private bool _lockPermanent;
    private bool _lockCommunity;
    private string _lockReason = string.Empty;
    private DateTimeOffset? _lockUntil;
    private string _flashNotice = string.Empty;
    private DateTimeOffset _flashUntil;
    private string _defaultPlaceholder = string.Empty;
    private string _shownPlaceholder = string.Empty;

    private DispatcherQueueTimer? _lockTimer;
    private DispatcherQueueTimer? _mentionDebounce;
    private DispatcherQueueTimer? _presenceTimer;
    private DispatcherQueueTimer? _thinkingClockTimer;
    private EventHandler? _themeChangedHandler;
    private EventHandler<OverlayGeometryChangedEventArgs>? _geometryChangedHandler;
    private IDisposable? _muteWatch;

    private readonly List<DanmakuMessage> _historyCache = new();
    private readonly Dictionary<string, DanmakuChip.ChipVisual> _historyVisuals = new(StringComparer.Ordinal);
    private readonly Dictionary<string, FrameworkElement> _historyRows = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (string Author, string Text)> _historyQuotes = new(StringComparer.Ordinal);
    private int _historyLoadGen;
    private int _historyMenuOpen;

    private List<DanmakuMention> _mentionEntries = new();
    private int _mentionIndex = -1;
    private long _mentionPointerUntil;
    /// <summary>
    /// Mentions gathered while typing. The first item of each pair is what SendInlineAsync sends,
    /// after stale entries and duplicates are removed.
    /// </summary>
    private readonly List<(int, string)> _pendingMentions = new();

    private DanmakuModerationDialog? _moderationDialog;
    private DanmakuModerationStream? _moderationStream;
    private DanmakuPreferenceHub? _preferences;
    private Action<DanmakuPreferencesResult>? _paintPreferences;
    private int _adminPendingCount;
    private int _styleLoadGen;
    private int _styleSaveGen;

    private DanmakuMessage? _replyTarget;
    private string? _selectedColor;
    private List<string>? _selectedRankTags;

    private readonly Dictionary<string, ThinkingSession> _thinking = new(StringComparer.Ordinal);
    private long _thinkingClockSecond = -1;
    private long _thinkingSlot = -1;
    private string _thinkingShownLine = string.Empty;
    /// <summary>
    /// Two text blocks alternate; this picks the one _thinkingLineOnA marks as current.
    /// </summary>
    private TextBlock _thinkingLineCurrent => _thinkingLineOnA ? _thinkingLineA : _thinkingLineB;

    internal DanmakuOverlay(IOverlayContext context, DanmakuTheme theme, DanmakuCanvas canvas, DanmakuActions actions, IRankBadgeService rankBadges)
    {
        _context = context;
        _theme = theme;
        _board = canvas;
        _actions = actions;
        _rankBadges = rankBadges;
        // Captured on the constructing thread, which must be the UI thread for the
        // dispatcher-bound timers and posts.
        _dispatcher = DispatcherQueue.GetForCurrentThread();
        _cancel = _lifetime.Token;
        _dock = new Border();
        _inlineSend = new TextBox();
        _adminReviews = new();
        _adminMutes = new();
        _pendingReviews = new(StringComparer.Ordinal);
        _adminError = string.Empty;
        _adminNote = string.Empty;
        _adminFilter = ReadAdminFilter();
        _width = context.Width;
        _height = context.Height;
        _anchorRect = context.AnchorRect;
        _preferences = new DanmakuPreferenceHub(actions, context.Log);

        BuildDock();
        BuildThinkingDock();
        BuildReviewPeek();
        // The stage sits inside _boardWindow, which is added first so it stays below every other
        // layer.
        _boardWindow.Children.Add(_board);
        // Children added later draw on top, so the order is stage, review peek, thinking dock,
        // then the dock.
        _root.Children.Add(_boardWindow);
        _root.Children.Add(_reviewPeek);
        _root.Children.Add(_thinkingDock);
        _root.Children.Add(_dock);
        _theme.Attach(_root);
        ApplyDockVisualState(false);
        ApplyTheme();

        // The delegate instances are kept so exactly the same handlers can be removed from the
        // theme and the context.
        _themeChangedHandler = OnThemeChanged;
        _theme.Changed += _themeChangedHandler;
        _geometryChangedHandler = OnGeometryChanged;
        _context.GeometryChanged += _geometryChangedHandler;
        _board.BubbleTapped += OnBubbleTapped;
        _board.QuoteRequested += OnQuoteRequested;
        _board.ModerationRequested += OnCanvasModerationRequested;
        // The capability is copied once here; the bubble menu reads it again each time it opens.
        _board.CanModerate = _actions.CanModerate;
        _actions.AccountChanged += OnAccountChanged;
        _actions.ModerationCapabilityChanged += OnModerationCapabilityChanged;
        _preferences.Changed += OnPreferencesChanged;
        _muteWatch = DanmakuMuteHub.Observe(OnMuteChanged);

        // The host routes pointer input to the overlay only after it asks for it.
        _context.SetHitTestVisible(true);
        RefreshSendAvailability();
        LayoutEverything();
        // The initial load is started and not awaited, so the constructor returns before any
        // history arrives.
        _ = InitialLoadAsync();
        StartPresenceTimer();
        SyncModerationStream();
    }

    /// <summary>The element the host mounts above the launcher.</summary>
    internal FrameworkElement Root => _root;

    /// <summary>Settings changed on the plugins page: send switch, group tag, history style.</summary>
    internal void ApplySettings()
    {
        if (_disposed) return;
        // Every refresh runs through TryPostToUi, so the controls are touched only on the UI
        // thread.
        TryPostToUi(() =>
        {
            _adminFilter = ReadAdminFilter();
            RefreshSendAvailability();
            if (_historyOpen) RenderHistoryMessages(_historyCache);
            LayoutEverything();
        });
    }

    // ---------------- dock expand / collapse ----------------

    private void SetDockExpanded(bool expanded, bool announce = false, bool focusPreferred = false, bool immediate = false)
    {
        if (_disposed) return;
        // The new state is stored before the animation starts, so layout and visibility code see
        // the final state.
        _dockExpanded = expanded;
        if (announce) _context.PlaySound(expanded ? "selected" : "back");
        if (!expanded)
        {
            CloseMentionPopup();
            HideNoticePopup();
        }
        // Every collapse caller (toggle, Esc, context menu) passes immediate: true, so the collapse
        // animation is governed by the effects setting alone.
        if (expanded || !EffectsOn())
        {
            // Expanding is never animated: any running collapse is cancelled and the final state
            // is applied at once.
            CancelDockAnimation();
            ApplyDockVisualState(expanded);
            RefreshSendAvailability();
            LayoutEverything();
            if (focusPreferred) FocusDockAfterTransition(expanded);
        }
        else
        {
            AnimateDockCollapse(refocusToggle: focusPreferred);
        }
        UpdateThinkingDockVisibility();
    }

    private void CancelDockAnimation()
    {
        // A new generation tells a pending completion handler that it was replaced.
        _dockAnimGen++;
        try
        {
            ElementCompositionPreview.GetElementVisual(_dock).Clip = null;
            foreach (var child in DockInnerElements()) ResetChildVisual(child);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException) { }
    }

    private IEnumerable<FrameworkElement> DockInnerElements()
    {
        yield return _quoteBar;
        yield return _historyButton;
        yield return _styleButton;
        yield return _adminShell;
        yield return _inlineSend;
        yield return _sendButton;
    }

    private static void ResetChildVisual(FrameworkElement child)
    {
        var visual = ElementCompositionPreview.GetElementVisual(child);
        visual.StopAnimation("Translation.X");
        visual.StopAnimation("Opacity");
        visual.Opacity = 1F;
        visual.Properties.InsertVector3("Translation", Vector3.Zero);
    }

    private void FocusDockAfterTransition(bool expanded)
    {
        try
        {
            // When expanded with the input enabled, focus goes to the input; otherwise it goes to
            // the toggle.
            Control target = expanded && _inlineSend.IsEnabled ? _inlineSend : _toggleButton;
            target.Focus(FocusState.Keyboard);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException) { }
    }

    /// <summary>The pill's width with only the bubble toggle showing (dock padding and border included).</summary>
    private double MeasureCollapsedDockWidth()
    {
        _toggleButton.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double toggle = Math.Max(32, _toggleButton.DesiredSize.Width);
        // For example, a toggle 30 px wide is raised to 32, plus padding 4 + 4 and borders 1 + 1,
        // giving 42. A 40 px toggle gives 50.
        return Math.Max(42, Math.Ceiling(toggle + _dock.Padding.Left + _dock.Padding.Right
            + _dock.BorderThickness.Left + _dock.BorderThickness.Right));
    }

    // ---------------- send ----------------

    /// <summary>
    /// Sends the input: drops @mentions whose text was deleted, refreshes the account style first,
    /// then reports the outcome on the input and shows the message on stage at once.
    /// </summary>
    private async Task SendInlineAsync(bool fromKeyboard)
    {
        if (_disposed || _sending) return;
        // Refreshed first so the lock and the send switch checked next are current.
        RefreshSendAvailability();
        // The placeholder and tooltip already explain a switched-off send or a lock.
        if (!_actions.SendEnabled || _lock != SendLock.None)
        {
            _context.PlaySound("deny");
            return;
        }
        // Null text is treated as empty, and whitespace-only input returns quietly without a deny
        // sound.
        var text = (_inlineSend.Text ?? string.Empty).Trim();
        if (text.Length == 0) return;
        var composer = new ComposerScope { text = text, overlay = this };
        // Entries are removed from _pendingMentions itself, so they stay gone even if the send
        // then fails.
        _pendingMentions.RemoveAll(m => composer.IsMentionMissing(m));
        // Distinct on the id keeps a user mentioned twice to one entry in the request.
        var mentions = _pendingMentions.Select(m => m.Item1).Distinct().ToList();
        // The reply target is captured before any await, so a change made during the send does not
        // affect this message.
        var replyTo = _replyTarget?.Id;
        _sending = true;
        RefreshSendAvailability();
        try
        {
            if (_preferences is { } hub && _actions.AccountChannelActive)
                await hub.RefreshBeforeSendAsync(_cancel).ConfigureAwait(true);
            // The group tag is clamped to 0–8, then truncated by the cast. For example, 12 becomes
            // 8, −3 becomes 0 and 3.7 becomes 3.
            int groupTag = (int)Math.Clamp(_context.Settings.GetNumber(DanmakuSettings.KeyGroupTag, 0), 0, 8);
            var result = await _actions.SendAsync(
                text, mentions, replyTo, _selectedColor, _selectedRankTags, groupTag,
                _sponsorTagFollowColor ? true : null, _cancel).ConfigureAwait(true);
            // The finally block still runs after this return, but it skips the UI work once
            // disposed.
            if (_disposed) return;
            _context.Log.Info($"发送结果：{result.Outcome}（{result.Detail}）");
            ApplySendResult(result);
            // A message held for review also counts as accepted here: the input, mentions and
            // reply target are cleared.
            if (result.Ok || result.Outcome == DanmakuSendOutcome.PendingReview)
            {
                _suppressMentionSearch = true;
                // The flag is reset in finally so mention search comes back even if setting the
                // text throws.
                try { _inlineSend.Text = string.Empty; }
                finally { _suppressMentionSearch = false; }
                _pendingMentions.Clear();
                ClearReplyTarget(relayout: true);
                if (result.Message is { } sent)
                {
                    // Putting the message on stage records its id, so a copy that later arrives
                    // from the stream is rejected by the canvas.
                    _board.Submit(sent);
                    OnLiveMessage(sent);
                }
                // Review polling starts only with a non-empty token and is not awaited.
                if (result.Outcome == DanmakuSendOutcome.PendingReview && result.ReviewToken.Length > 0)
                    _ = PollLinkReviewAsync(result.ReviewToken, result.UsedLauncherChannel);
            }
            else
            {
                _context.PlaySound("deny");
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            _sending = false;
            if (!_disposed)
            {
                RefreshSendAvailability();
                // Focus returns to the input only for keyboard sends, so a click does not move
                // focus.
                if (fromKeyboard) composer.FocusInlineSend();
            }
        }
    }

    /// <summary>
    /// The handler is async void, so only these two exception types are caught here. Pings run only
    /// while the account channel is active.
    /// </summary>
    private async void OnPresenceTick(DispatcherQueueTimer sender, object args)
    {
        if (_disposed || !_actions.AccountChannelActive) return;
        try
        {
            await _actions.SendPresenceAsync(_cancel).ConfigureAwait(true);
        }
        catch (Exception error) when (error is OperationCanceledException or InvalidOperationException)
        {
        }
    }

    // ---------------- likes, preferences, moderation ----------------

    /// <summary>Marks the history cache with this machine's liked set.</summary>
    private void CacheLikedIds(IReadOnlyCollection<string> likedIds, bool commit)
    {
        // A case-insensitive comparer matches ids that differ only in letter case.
        var liked = new HashSet<string>(likedIds, StringComparer.OrdinalIgnoreCase);
        for (int index = 0; index < _historyCache.Count; index++)
        {
            var message = _historyCache[index];
            bool mine = liked.Contains(message.Id);
            // Records are immutable, so a changed one is replaced by a copy, and only when the
            // flag actually differs.
            if (message.LikedByMe != mine) _historyCache[index] = message with { LikedByMe = mine };
        }
        // With commit, the updated cache is also pushed into the stage's quote archive.
        if (commit) _board.SyncArchive(_historyCache);
    }

    private void ApplySponsorTagFollowColor(bool follow) => _sponsorTagFollowColor = follow;

    /// <summary>A save reports only what was stored; the hub's snapshot holds the whole result.</summary>
    private void ApplyPreferences(DanmakuPreferencesSaveResult saved, bool needRepaint)
    {
        // Nothing is painted when the save failed or when the hub has no snapshot yet.
        if (saved.Ok && _preferences?.Snapshot is { } snapshot) ApplyPreferences(snapshot, needRepaint);
    }

    private void TryShowUserModeration(DanmakuMessage message) => _ = ModerateMessageAsync(message);

    private async Task<DanmakuModerationOutcome> RunModerationDialogAsync(DanmakuModerationTarget target, bool fromAdmin)
    {
        // Only one dialog may be open at a time. A second request gets a failed outcome with empty
        // texts.
        if (_disposed || _moderationBusy) return new DanmakuModerationOutcome(false, string.Empty, string.Empty);
        _moderationBusy = true;
        try
        {
            // Created on first use and reused for every later moderation.
            _moderationDialog ??= new DanmakuModerationDialog(_theme, _actions, _context.Log, Language);
            // The dialog is anchored to the admin button only when the request came from the admin
            // panel and that shell is visible; otherwise it is anchored to the dock.
            FrameworkElement anchor = fromAdmin && _adminShell.Visibility == Visibility.Visible ? _adminButton : _dock;
            var outcome = await _moderationDialog.ShowAsync(target, anchor, _cancel).ConfigureAwait(true);
            if (!_disposed && outcome.Ok)
            {
                ModerationNote(outcome.Detail);
                // An open admin panel is refreshed after a successful action so the list matches
                // the server.
                if (_adminOpen) _ = RefreshAdminAsync(true);
            }
            return outcome;
        }
        finally
        {
            // Cleared in finally so a cancelled or failed dialog does not block the next
            // moderation.
            _moderationBusy = false;
            UpdateThinkingDockVisibility();
        }
    }

    private sealed partial class StyleFlyoutScope
    {
        internal DanmakuOverlay overlay;
        internal Action<string> paintColor;
        internal TextBlock statusText;
        internal FrameworkElement? notice;
        internal bool offline;
        internal DanmakuPreferencesResult prefs;
        internal bool revertingChecks;
        internal List<(string, CheckBox)> tagChecks = new();
    }
}
