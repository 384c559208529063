/*
 * Handles keyboard movement inside the expanded dock, the dock's collapsed or expanded look, and
 * whether a danmaku can be sent. Send state sits in one lock made of `_lock` and its until,
 * permanent, community and reason fields. `SetLock`, `ClearLock`, `ApplyMute`, `ApplySendResult`
 * and `ApplyAvailability` write that lock, and `RefreshSendAvailability` reads it to enable the
 * input box and send button and to pick the placeholder and tooltip. Short messages live in
 * `_flashNotice` with an expiry and show in a flyout above the input. The lock timer runs only
 * while a timed lock or a flash exists, and each tick expires due state. Calls that may come from
 * other threads go through `TryPostToUi`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using WinRT;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;
using Windows.System;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using LauncherVI.Plugins;

namespace LauncherV.Danmaku;

// 弹幕覆盖层视图：底栏默认是一颗小圆球，点开后展开为「历史 样式 （管理） ［输入框］ 发送 收起」的药丸。
// 回复状态在药丸上方单独渲染成回复栏。
// 发送按禁言、频率限制、引擎启停与连接状态开关，并在输入框下方短暂弹出原因提示。
internal sealed partial class DanmakuOverlay : IDisposable
{
    /// <summary>
    /// Escape peels off one layer per press: the mention popup first, then the reply target, then
    /// the expanded dock. Up on the history or style button opens it. Left and Right move focus
    /// along `VisibleDockControls`.
    /// </summary>
    private void OnDockPreviewKeyDown(object sender, KeyRoutedEventArgs args)
    {
        // Keys are left alone during IME composition, once another handler took them, or while Alt
        // is held, so composition and menu shortcuts are not swallowed.
        if (_disposed || _imeComposing || args.Handled || args.KeyStatus.IsMenuKeyDown) return;

        if (args.Key == VirtualKey.Escape)
        {
            if (_mentionPopup is { IsOpen: true })
            {
                CloseMentionPopup();
                _context.PlaySound("back");
                args.Handled = true;
                return;
            }

            if (_replyTarget is not null)
            {
                ClearReplyTarget(relayout: true);
                _context.PlaySound("back");
                args.Handled = true;
                return;
            }

            if (_dockExpanded)
            {
                SetDockExpanded(false, true, true, true);
                args.Handled = true;
            }
            return;
        }

        // Arrow navigation applies only to the expanded dock, and the focused element can only be
        // looked up through a live XamlRoot.
        if (!_dockExpanded) return;
        var root = _dock.XamlRoot;
        if (root is null) return;
        var focused = FocusManager.GetFocusedElement(root) as Control;
        if (focused is null) return;

        if (args.Key == VirtualKey.Up)
        {
            if (ReferenceEquals(focused, _historyButton)) { args.Handled = true; _context.PlaySound("selected"); ShowHistory(reload: true); }
            else if (ReferenceEquals(focused, _styleButton)) { args.Handled = true; _context.PlaySound("selected"); ShowStyleFlyout(); }
            return;
        }
        if (args.Key != VirtualKey.Left && args.Key != VirtualKey.Right) return;
        bool goRight = args.Key == VirtualKey.Right;
        // 输入框主动放行行内编辑：未到头尾或有选区时左右键只在字符间移动，绝不吞掉。
        if (ReferenceEquals(focused, _inlineSend))
        {
            int len = _inlineSend.Text?.Length ?? 0;
            // Example: with text "abc", no selection and the caret at 3, Right counts as at-end
            // and focus moves on. With the caret at 1, the method returns without marking the key
            // handled, so the TextBox moves the caret.
            bool atEnd = goRight
                ? _inlineSend.SelectionLength == 0 && _inlineSend.SelectionStart >= len
                : _inlineSend.SelectionLength == 0 && _inlineSend.SelectionStart == 0;
            if (!atEnd) return;
        }
        // 只在真正可见且可用的控件间移动：管理入口隐藏时绝不把焦点送到看不见的按钮上；
        // 禁用的「发送」也跳过。
        var controls = VisibleDockControls();
        int index = controls.IndexOf(focused);
        if (index < 0) return;
        int next = index + (goRight ? 1 : -1);
        // At either end of the row the key is still marked handled, so focus stays in the dock,
        // and no sound plays.
        if (next < 0 || next >= controls.Count) { args.Handled = true; return; }
        args.Handled = true;
        // The sound plays only when focus actually moved.
        if (controls[next].Focus(FocusState.Keyboard)) _context.PlaySound("select");
    }
    /// <summary>
    /// Candidates are listed in left-to-right visual order, so list index matches arrow direction.
    /// The admin button joins only when its shell is shown, and then every candidate that is hidden
    /// or disabled is dropped.
    /// </summary>
    private List<Control> VisibleDockControls()
    {
        var candidates = new List<Control> { _historyButton, _styleButton };
        if (_adminShell.Visibility == Visibility.Visible) candidates.Add(_adminButton);
        candidates.Add(_inlineSend); candidates.Add(_sendButton); candidates.Add(_toggleButton);

        var controls = new List<Control>(candidates.Count);
        foreach (var control in candidates)
        {
            if (control.Visibility == Visibility.Visible && control.IsEnabled) controls.Add(control);
        }
        return controls;
    }
    /// <summary>
    /// Items are rebuilt on each Opening, so the toggle's label and icon match the current
    /// `_dockExpanded` rather than the state when the menu was built.
    /// </summary>
    private MenuFlyout BuildToggleContextMenu()
    {
        string lang = _context.Language;
        var menu = new MenuFlyout();
        menu.Opening += (_, _) =>
        {
            menu.Items.Clear();
            var toggle = new MenuFlyoutItem
            {
                Text = _dockExpanded ? DanmakuLocale.CollapseDockTooltip(lang) : DanmakuLocale.ExpandDockTooltip(lang),
                Icon = new FontIcon { Glyph = _dockExpanded ? "\uE76C" : "\uE76B", FontFamily = _theme.IconFont },
            };
            toggle.Click += (_, _) => SetDockExpanded(!_dockExpanded, announce: true, focusPreferred: true, immediate: true);
            menu.Items.Add(toggle);
            menu.Items.Add(new MenuFlyoutSeparator());
            var history = new MenuFlyoutItem
            {
                Text = DanmakuLocale.HistoryTitle(lang),
                Icon = new FontIcon { Glyph = "\uE110", FontFamily = _theme.IconFont },
            };
            history.Click += (_, _) => { _context.PlaySound("selected"); ShowHistory(reload: true); };
            menu.Items.Add(history);
            var style = new MenuFlyoutItem
            {
                Text = DanmakuLocale.StyleTitle(lang),
                Icon = new FontIcon { Glyph = "\uE790", FontFamily = _theme.IconFont },
            };
            style.Click += (_, _) => { _context.PlaySound("selected"); ShowStyleFlyout(); };
            menu.Items.Add(style);
        };
        return menu;
    }
    /// <summary>
    /// Collapsed leaves only the toggle, drawn as a bubble with a text label. The admin shell needs
    /// both an expanded dock and `CanModerate`. The quote bar needs both an expanded dock and a
    /// reply target.
    /// </summary>
    private void ApplyDockVisualState(bool expanded)
    {
        string lang = _context.Language;
        var edit = expanded ? Visibility.Visible : Visibility.Collapsed;
        _dockRow.ColumnSpacing = expanded ? 3 : 0;
        _historyButton.Visibility = edit;
        _styleButton.Visibility = edit;
        _adminShell.Visibility = expanded && (_actions?.CanModerate ?? false) ? Visibility.Visible : Visibility.Collapsed;
        _inlineSend.Visibility = edit;
        _sendButton.Visibility = edit;
        _quoteBar.Visibility = expanded && _replyTarget is not null ? Visibility.Visible : Visibility.Collapsed;

        if (expanded)
        {
            _toggleButton.Content = _collapseIcon;
            _toggleButton.Width = 28; _toggleButton.MinWidth = 28; _toggleButton.Padding = new Thickness(0);
            AutomationProperties.SetName(_toggleButton, Text("pluginsDanmakuCollapse", "收起"));
            ToolTipService.SetToolTip(_toggleButton, DanmakuLocale.CollapseDockTooltip(lang));
        }
        else
        {
            string label = Text("pluginsDanmakuBubble", "弹");
            _toggleButton.Content = label;
            // A NaN width lets the bubble size to its label. A one-character label gets zero
            // padding so MinWidth 32 keeps it round, and longer labels get 9 px side padding.
            _toggleButton.Width = double.NaN; _toggleButton.MinWidth = 32;
            _toggleButton.Padding = label.Length <= 1 ? new Thickness(0) : new Thickness(9, 0, 9, 0);
            AutomationProperties.SetName(_toggleButton, label);
            ToolTipService.SetToolTip(_toggleButton, DanmakuLocale.ExpandDockTooltip(lang));
        }
    }
    /// <summary>
    /// Expires due locks first so the state read below is current. Typing needs sending allowed and
    /// no lock. The button also needs no send in flight, and during a send the box stays enabled
    /// but read-only.
    /// </summary>
    private void RefreshSendAvailability()
    {
        if (_disposed) return;
        ExpireLockIfDue();
        bool enabled = _actions?.SendEnabled ?? false;
        string blockText = NoticeText(enabled);
        bool locked = _lock != SendLock.None;
        bool canType = enabled && !locked;

        bool canSend = canType && !_sending;
        _inlineSend.IsEnabled = canType;
        _inlineSend.IsReadOnly = _sending;
        _sendButton.IsEnabled = canSend;
        _sendButton.Opacity = canSend ? 1 : 0.48;
        // 占位文字只在变化时才写入。
        string nextPlaceholder = blockText.Length > 0 ? blockText
            : !_streamConnected ? DanmakuLocale.ReconnectingNotice(_context.Language)
            : _defaultPlaceholder;
        // This runs on every lock-timer tick, so the cached value avoids rewriting an unchanged
        // placeholder.
        if (_shownPlaceholder != nextPlaceholder)
        {
            _shownPlaceholder = nextPlaceholder;
            _inlineSend.PlaceholderText = nextPlaceholder;
        }
        string tooltip = blockText.Length > 0 ? blockText :
            !_streamConnected ? DanmakuLocale.ReconnectingNotice(_context.Language) :
            Text("pluginsDanmakuSend", DanmakuLocale.SendLabel(_context.Language));
        AutomationProperties.SetHelpText(_sendButton, tooltip);
        AutomationProperties.SetHelpText(_inlineSend, tooltip);
        // The input gets a tooltip only when blocked or disconnected, and null removes any earlier
        // one.
        ToolTipService.SetToolTip(_inlineSend, blockText.Length > 0 || !_streamConnected ? tooltip : null);
    }
    /// <summary>
    /// An empty result means nothing blocks sending. For a mute the order is permanent, then timed
    /// (with a community wording), then the server reason or a generic line.
    /// </summary>
    private string NoticeText(bool sendEnabled)
    {
        if (!sendEnabled) return Text("pluginsDanmakuSendOff", "发送已关闭：在 设置 → 插件 → ⋯ → 允许发送 里打开");
        switch (_lock)
        {
            case SendLock.Muted:
                if (_lockPermanent) return Text("pluginsDanmakuMuteForever", "已被永久禁言，不能发送弹幕");
                return _lockUntil is { } until
                    ? Format(_lockCommunity ? Text("pluginsDanmakuCommunityMuteUntil", "社区禁言至 {0}") : Text("pluginsDanmakuMuteUntil", "已被禁言，至 {0}"), Clock(until))
                    : NonEmpty(_lockReason, Text("pluginsDanmakuMute", "已被禁言，暂时不能发送弹幕"));
            case SendLock.RateLimited:
                return NonEmpty(_lockReason, Text("pluginsDanmakuSendRateLimited", "发送太频繁，稍后再试")) + CountdownSuffix();
            case SendLock.Closed:
                return Text("pluginsDanmakuClosed", DanmakuLocale.ClosedNotice(_context.Language));
            default: return string.Empty;
        }
    }
    private string CountdownSuffix()
    {
        if (_lockUntil is not { } until) return string.Empty;
        // Rounds up, so 2.1 seconds left shows 3. A time already reached yields no suffix.
        int seconds = Math.Max(0, (int)Math.Ceiling((until - DateTimeOffset.Now).TotalSeconds));
        return seconds > 0 ? Format(Text("pluginsDanmakuRetrySuffix", "（{0} 秒）"), seconds) : string.Empty;
    }
    private void ExpireLockIfDue()
    {
        var now = DateTimeOffset.Now;
        // A permanent mute has a null `_lockUntil` and never expires here. A due lock falls back
        // to Closed while the engine is stopped, otherwise to None with a 5-second restored
        // notice.
        if (_lock != SendLock.None && _lockUntil is { } until && now >= until)
        {
            _context.Log.Info($"发送限制已到期（{_lock}）：输入框恢复");
            _lock = _streamAvailable ? SendLock.None : SendLock.Closed;
            _lockUntil = null; _lockPermanent = false; _lockCommunity = false; _lockReason = string.Empty;
            if (_streamAvailable)
            {
                _flashNotice = Text("pluginsDanmakuSendRestored", "限制已解除，可以发送了");
                _flashUntil = now.AddSeconds(5);
                ShowNoticePopup(_flashNotice);
            }
        }
        // 反馈窗过期即收起：覆盖层若没有下一次刷新来收尾，浮动提示会一直挂在屏幕上
        if (_flashNotice.Length > 0 && now >= _flashUntil)
        {
            _flashNotice = string.Empty;
            HideNoticePopup();
        }
        // Runs last so the timer follows the lock and flash state just updated, stopping once
        // neither needs ticks.
        EnsureLockTimer();
    }
    /// <summary>
    /// The permanent and community flags are kept only for mutes, and a permanent mute drops its
    /// expiry. Setting a lock clears any pending flash so the lock text is the only notice.
    /// </summary>
    private void SetLock(SendLock kind, DateTimeOffset? until, bool permanent, bool community, string reason)
    {
        if (_disposed) return;
        // 非禁言又没有到期时刻时只是一次性提示，不上锁。
        if (kind != SendLock.Muted && until is null)
        {
            FlashNotice(reason);
            return;
        }
        _lock = kind;
        _lockPermanent = permanent && kind == SendLock.Muted;
        _lockUntil = _lockPermanent ? null : until; _lockCommunity = community && kind == SendLock.Muted;
        _lockReason = Clean(reason); _flashNotice = string.Empty;
        HideNoticePopup();
        RefreshSendAvailability();
    }
    /// <summary>
    /// While the engine is stopped the lock falls back to Closed, not None. A non-empty note shows
    /// for 5 seconds only when the engine is running, and an empty note shows nothing.
    /// </summary>
    private void ClearLock(string note)
    {
        _lock = _streamAvailable ? SendLock.None : SendLock.Closed;
        _lockUntil = null; _lockPermanent = false; _lockCommunity = false; _lockReason = string.Empty;
        if (note.Length > 0 && _streamAvailable)
        {
            _flashNotice = note; _flashUntil = DateTimeOffset.Now.AddSeconds(5);
            ShowNoticePopup(note);
        }
        RefreshSendAvailability();
    }
    /// <summary>
    /// Runs inline when already on the UI thread or when there is no dispatcher. Queued actions
    /// re-check `_disposed`, since disposal can happen before they run. Returns false when
    /// disposed, when the enqueue is refused, or when it throws InvalidOperationException.
    /// </summary>
    private bool TryPostToUi(Action action)
    {
        if (_disposed) return false;
        if (_dispatcher is not null && !_dispatcher.HasThreadAccess)
        {
            try { return _dispatcher.TryEnqueue(() => { if (!_disposed) action(); }); }
            catch (InvalidOperationException) { return false; }
        }
        action();
        return true;
    }
    /// <summary>连接状态切换：断开后禁用发送、重连即恢复。</summary>
    internal void ApplyStreamConnection(bool connected)
    {
        if (_disposed) return;
        if (_dispatcher is not null && !_dispatcher.HasThreadAccess) { TryPostToUi(() => ApplyStreamConnection(connected)); return; }
        // Repeated reports of the same state are ignored, so only a real change refreshes the UI
        // or triggers reconnect work.
        if (_streamConnected == connected) return;
        bool reconnected = connected && !_streamConnected;
        _streamConnected = connected;
        RefreshSendAvailability();
        if (!reconnected) return;
        if (_thinking.Count > 0)
        {
            // On reconnect, each thinking session's `ReceivedAt` is pulled back to at least 120000
            // ms before now. Example: a session received 10 s ago is stamped 120 s ago, and one
            // from 300 s ago is kept. `ToArray` snapshots the entries so the dictionary can be
            // written inside the loop.
            long cutoff = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 120000;
            foreach (var (key, session) in _thinking.ToArray())
            {
                var updated = session;
                _thinking[key] = updated with { ReceivedAt = Math.Min(session.ReceivedAt, cutoff) };
            }
        }
        // 宿主重连后身份是宿主侧的状态，插件无通知；断线期间可能已经变过。
        if (_actions.IsSignedIn) _ = _actions.RefreshStatusAsync(_cancel);
        SyncModerationStream();
    }
    /// <summary>后端引擎的启停：停用后输入框禁用并解释原因，重新启用即恢复。</summary>
    internal void ApplyAvailability(bool active)
    {
        if (_disposed) return;
        if (_dispatcher is not null && !_dispatcher.HasThreadAccess) { TryPostToUi(() => ApplyAvailability(active)); return; }
        // Stopping clears thinking sessions and replaces any lock except a mute with Closed, so a
        // mute keeps its expiry and text. Restarting clears only a Closed lock, with no notice.
        _streamAvailable = active;
        if (!active)
        {
            if (_thinking.Count > 0)
            {
                _thinking.Clear();
                HideThinkingDock();
            }
            if (_lock != SendLock.Muted)
            {
                _lock = SendLock.Closed;
                _lockUntil = null; _lockPermanent = false; _lockCommunity = false; _lockReason = string.Empty;
            }
            RefreshSendAvailability();
        }
        else if (_lock == SendLock.Closed) ClearLock(string.Empty);
    }
    private void ApplyMute(DanmakuMuteState state)
    {
        if (_disposed) return;
        if (state.Muted)
        {
            // A mute without expiry that is not permanent stays locked with no countdown until an
            // unmute arrives.
            SetLock(SendLock.Muted, state.ExpiresAt, state.Permanent, state.Community, string.Empty);
        }
        else if (_lock == SendLock.Muted) ClearLock(Text("pluginsDanmakuSendRestored", "限制已解除，可以发送了"));
    }
    private void OnMuteChanged(DanmakuMuteState state)
    {
        // 可能在后台线程回调：浮动发送原因窗只能在 UI 线程开闭。
        if (_disposed) return;

        // Marshalled because `ApplyMute` opens and closes the notice flyout and writes UI state.
        TryPostToUi(() => ApplyMute(state));
    }
    private void ApplySendResult(DanmakuSendResult result)
    {
        switch (result.Outcome)
        {
            case DanmakuSendOutcome.Sent:
            case DanmakuSendOutcome.PendingReview:
                // 发送成功后清掉旧提示与频率锁。
                _flashNotice = string.Empty; HideNoticePopup();
                // A success clears only a rate limit; a mute or a Closed lock is untouched.
                if (_lock == SendLock.RateLimited) ClearLock(string.Empty);
                break;
            case DanmakuSendOutcome.Muted:
                SetLock(SendLock.Muted, result.BlockedUntil, result.BlockedPermanent, result.BlockedCommunity, result.Detail);
                break;
            case DanmakuSendOutcome.GuestBotUsed:
                FlashNotice(result.Detail);
                break;
            case DanmakuSendOutcome.RateLimited:
                // When `RetryAt` returns null, `SetLock` turns this into a flash message instead
                // of a lock.
                SetLock(SendLock.RateLimited, RetryAt(result), false, false, result.Detail);
                break;
            default:
                FlashNotice(result.Detail);
                break;
        }
    }
    private static DateTimeOffset? RetryAt(DanmakuSendResult result)
    {
        // `RetryAfterSeconds` wins and `CooldownSeconds` is the fallback. Example: retry 0 and
        // cooldown 15 gives now plus 15 s, and both 0 gives null.
        int seconds = result.RetryAfterSeconds > 0 ? result.RetryAfterSeconds : result.CooldownSeconds;
        return seconds > 0 ? DateTimeOffset.Now.AddSeconds(seconds) : null;
    }
    private void FlashNotice(string message)
    {
        // Text that is empty after `Clean` is dropped. A flash lasts 8 seconds, longer than the
        // 5-second restored notice.
        string text = Clean(message);
        if (text.Length == 0) return;
        // 发送锁生效时，把服务器原因并入锁的提示文字；否则短暂弹出提示。
        if (_lock != SendLock.None)
        {
            _lockReason = text;
            RefreshSendAvailability();
            return;
        }
        _flashNotice = text; _flashUntil = DateTimeOffset.Now.AddSeconds(8);
        ShowNoticePopup(text);
        RefreshSendAvailability();
    }
    private void ShowNoticePopup(string text)
    {
        // Shown only while the dock is expanded, because the flyout anchors to the inline input
        // box.
        if (_disposed || !_dockExpanded) return;
        try
        {
            // The flyout and its text block are built once on first use and reused by later calls.
            if (_noticeFlyout is null || _noticeText is null)
            {
                _noticeText = new TextBlock { FontSize = 12, MaxWidth = 280, TextWrapping = TextWrapping.Wrap };
                AutomationProperties.SetAutomationId(_noticeText, "DanmakuSendNotice");
                _noticeFlyout = new Flyout { Placement = FlyoutPlacementMode.Top, Content = _noticeText };
            }
            _noticeText.Text = text;
            // 无障碍名称与可见文字保持一致。
            AutomationProperties.SetName(_noticeText, text);
            _noticeFlyout.ShowAt(_inlineSend, new FlyoutShowOptions { Placement = FlyoutPlacementMode.Top });
            // Thinking-dock visibility is recomputed after both show and hide, so it reacts to
            // whether the notice is open.
            UpdateThinkingDockVisibility();
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or System.Runtime.InteropServices.COMException) { }
    }
    private void HideNoticePopup()
    {
        if (_noticeFlyout == null) return;
        try { _noticeFlyout.Hide(); }
        catch (InvalidOperationException) { }
        UpdateThinkingDockVisibility();
    }
    private void EnsureLockTimer()
    {
        var timer = _lockTimer;
        if (timer is null) return;
        // `&&` binds tighter than `||`: the timer is needed for a lock with an expiry, or for any
        // pending flash.
        bool required = _lock != SendLock.None && _lockUntil is not null || _flashNotice.Length > 0;
        if (required == timer.IsRunning) return;
        try { if (required) timer.Start(); else timer.Stop(); }
        catch (InvalidOperationException) { _lockTimer = null; }
    }
    /// <summary>
    /// Each tick re-runs the refresh, which expires due state and stops the timer once nothing
    /// needs it.
    /// </summary>
    private void OnLockTick(DispatcherQueueTimer sender, object args) { if (!_disposed) RefreshSendAvailability(); }
    private void OnGeometryChanged(OverlayGeometryChangedEventArgs args)
    {
        // Zero or negative sizes are ignored. Changes under 0.5 px in size or anchor are treated
        // as no change, so sub-pixel jitter does not trigger relayout.
        double width = args.Width; double height = args.Height; var anchor = args.AnchorRect; if (_disposed || width <= 0 || height <= 0) return;
        bool sizeChanged = Math.Abs(width - _width) >= 0.5 || Math.Abs(height - _height) >= 0.5;
        bool anchorChanged = Math.Abs(anchor.X - _anchorRect.X) >= 0.5 || Math.Abs(anchor.Y - _anchorRect.Y) >= 0.5 || Math.Abs(anchor.Width - _anchorRect.Width) >= 0.5 || Math.Abs(anchor.Height - _anchorRect.Height) >= 0.5;
        if (!sizeChanged && !anchorChanged) return;
        // Cancels any running dock animation and reapplies the final dock state before saving the
        // new geometry and laying everything out.
        CancelDockAnimation(); ApplyDockVisualState(_dockExpanded); _width = width; _height = height; _anchorRect = anchor; LayoutEverything();
    }
}
