/*
 * Builds and drives the overlay's activity dock. The dock is a card with a whale widget, a stage
 * title with a count pill, a one-line status made of two cross-fading slots, and an elapsed-time
 * clock. SetThinking, NoteReply and ClearThinking first move onto the dispatcher thread, then add,
 * replace or remove sessions in the _thinking dictionary, which is keyed by message id. Each
 * change and each 250 ms timer tick runs RefreshThinking. It drops sessions past their age bound,
 * picks one session to speak for the bubble, and rewrites only the text that changed.
 * ShowThinkingDock and HideThinkingDock decide visibility from the inline send control and any
 * open panel, start or stop the whale and the timer, and re-run LayoutEverything only when
 * visibility actually flips. The file also builds the admin entry button with its badge and picks
 * a danger ink colour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using LauncherVI.Plugins;
namespace LauncherV.Danmaku;
internal sealed partial class DanmakuOverlay : IDisposable
{
    private void BuildThinkingDock()
    {
        // This ink is provisional; ApplyThinkingDockTheme later replaces it with the card's
        // thinking ink.
        _thinkingWhale.SetInk(_theme.TextColor);

        // The stage sentence and its × count read as one title row.
        var title = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        _thinkingStage.FontSize = 13;
        _thinkingStage.FontWeight = FontWeights.SemiBold;
        _thinkingStage.TextTrimming = TextTrimming.CharacterEllipsis;
        _thinkingStage.MaxLines = 1;
        _thinkingStage.TextWrapping = TextWrapping.NoWrap;
        _thinkingStage.VerticalAlignment = VerticalAlignment.Center;
        _thinkingCountLabel.FontSize = 10.5;
        _thinkingCountLabel.FontWeight = FontWeights.SemiBold;
        _thinkingCountLabel.VerticalAlignment = VerticalAlignment.Center;
        _thinkingCountPill.Padding = new Thickness(5, 1, 5, 1);
        _thinkingCountPill.BorderThickness = new Thickness(1);
        _thinkingCountPill.VerticalAlignment = VerticalAlignment.Center;
        _thinkingCountPill.Child = _thinkingCountLabel;
        title.Children.Add(_thinkingStage);
        title.Children.Add(_thinkingCountPill);

        // Two line slots share one cell and cross-fade instead of swapping in place.
        foreach (var line in new[] { _thinkingLineA, _thinkingLineB })
        {
            line.FontSize = 11.5;
            line.TextWrapping = TextWrapping.NoWrap;
            line.TextTrimming = TextTrimming.CharacterEllipsis;
            line.MaxLines = 1;
        }
        // These starting opacities are the same ones ResetThinkingLines restores, so a freshly
        // built dock and a hidden one begin in the same state.
        SetLineOpacity(_thinkingLineA, 0);
        SetLineOpacity(_thinkingLineB, 1);
        var lines = new Grid();
        lines.Children.Add(_thinkingLineA);
        lines.Children.Add(_thinkingLineB);

        var text = new StackPanel { Orientation = Orientation.Vertical, Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(title);
        text.Children.Add(lines);

        _thinkingDivider.Width = 1;
        _thinkingDivider.Height = 18;
        _thinkingDivider.Margin = new Thickness(10, 0, 10, 0);
        _thinkingDivider.VerticalAlignment = VerticalAlignment.Center;

        _thinkingClock.FontSize = 11.5;
        _thinkingClock.VerticalAlignment = VerticalAlignment.Center;
        // The monospaced faces come first in the list, so the ticking digits keep a steady width
        // and the clock column does not jitter.
        _thinkingClock.FontFamily = new FontFamily("Consolas, Cascadia Mono, Segoe UI Variable Text, Segoe UI");

        // The whale's Auto column hugs the widget, so hiding it shifts the text instead of
        // leaving an invisible gap.
        var row = new Grid { ColumnSpacing = 0 };
        // The columns are, in order: the whale at its natural width, the text taking whatever is
        // left, then the divider and the clock at their natural widths on the right.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _thinkingWhale.Root.Margin = new Thickness(0, 0, 10, 0);
        Grid.SetColumn(_thinkingWhale.Root, 0);
        Grid.SetColumn(text, 1);
        Grid.SetColumn(_thinkingDivider, 2);
        Grid.SetColumn(_thinkingClock, 3);
        row.Children.Add(_thinkingWhale.Root);
        row.Children.Add(text);
        row.Children.Add(_thinkingDivider);
        row.Children.Add(_thinkingClock);

        _thinkingDock.Child = row;
        _thinkingDock.BorderThickness = new Thickness(1);
        _thinkingDock.Padding = new Thickness(12, 8, 14, 8);
        _thinkingDock.VerticalAlignment = VerticalAlignment.Stretch;
        AutomationProperties.SetAutomationId(_thinkingDock, "DanmakuThinkingDock");
        ToolTipService.SetToolTip(_thinkingDock, DanmakuLocale.ActivityOpenHint(_context.Language));
        _thinkingDock.PointerPressed += (_, args) =>
        {
            if (_disposed) return;
            // The visible click feedback is the clock itself flipping between the step and
            // the turn clock.
            _thinkingClockStep = !_thinkingClockStep;
            // Setting the second to -1 and clearing the text makes the comparison in
            // RefreshThinking fail, so the clock is rewritten with the new caption at once.
            _thinkingClockSecond = -1;
            _thinkingClock.Text = string.Empty;
            _context.PlaySound("select");
            args.Handled = true;
            // Refreshing here shows the flipped clock immediately instead of waiting up to one 250
            // ms tick.
            RefreshThinking(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        };

        // Without a dispatcher no timer is made, so the clock only moves when some event triggers
        // a refresh.
        if (_dispatcher != null)
        {
            _thinkingClockTimer = _dispatcher.CreateTimer();
            _thinkingClockTimer.Interval = TimeSpan.FromMilliseconds(250);
            _thinkingClockTimer.IsRepeating = true;
            _thinkingClockTimer.Tick += OnThinkingClockTick;
        }
    }

    // A pending message shows the activity bubble; a finished one removes it.
    internal void SetThinking(DanmakuThinkingState state)
    {
        // A message id of length zero is ignored, and no session is ever stored under it.
        if (_disposed || state.MessageId.Length == 0) return;
        // A call from another thread is re-posted to the UI thread and replayed there, so
        // _thinking and the controls are only touched on that thread whenever a dispatcher exists.
        if (_dispatcher != null && !_dispatcher.HasThreadAccess)
        {
            _dispatcher.TryEnqueue(() => SetThinking(state));
            return;
        }

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (state.Pending)
        {
            var existed = _thinking.TryGetValue(state.MessageId, out var previous);
            // An existing session keeps its turn start, so the turn clock carries on across
            // updates instead of restarting.
            var turnStartedAt = existed ? previous!.StartedAt : now;
            var activity = state.Activity;
            if (activity is not null)
            {
                // Reject a stale poll whose evidence is older than the displayed turn.
                if (existed && previous!.HasServerActivity
                    && (activity.TurnStartedAt < previous.Activity.TurnStartedAt
                        || activity.TurnStartedAt == previous.Activity.TurnStartedAt
                            && activity.PhaseStartedAt < previous.Activity.PhaseStartedAt))
                    return;

                // A new turn, or the first server-timed frame after heartbeat-only frames, gets a
                // fresh gauge and a local turn start of now, so earlier speed readings do not leak
                // into it.
                var advancesTurn = !existed || !previous!.HasServerActivity
                    || activity.TurnStartedAt > previous.Activity.TurnStartedAt;
                var gauge = advancesTurn ? new DanmakuSpeedGauge() : previous!.Gauge;

                if (advancesTurn) turnStartedAt = now;

                // When the server sends no positive turn start, the local turn start is used
                // instead, and a missing phase start falls back to that turn start.
                var stamped = activity.TurnStartedAt > 0 ? activity : activity with
                {
                    TurnStartedAt = turnStartedAt,
                    PhaseStartedAt = activity.PhaseStartedAt > 0 ? activity.PhaseStartedAt : turnStartedAt,
                };

                gauge.Update(stamped.Phase, stamped.Tps, stamped.Cps, stamped.RateLimited, stamped.Level, now);

                // The offset applies only to server-timed frames and is never less than the phase
                // start minus now. Example: now is 10_000, the phase starts at 10_400 and the
                // reported offset is 100; the offset becomes 400, clockMs is 10_400, and the step
                // clock reads zero rather than going negative.
                var offset = activity.TurnStartedAt > 0
                    ? Math.Max(state.ServerClockOffsetMs, stamped.PhaseStartedAt - now) : 0;
                _thinking[state.MessageId] = new ThinkingSession(stamped, turnStartedAt, now, offset, true, gauge);
            }
            else
            {
                // Heartbeat-only frame just folds the phase into the existing session.
                if (existed && previous!.HasServerActivity)
                {
                    // Don't overwrite server-clocked activity with a heartbeat-only frame.
                    return;
                }
                // A blank or "waiting" heartbeat is shown as "thinking".
                var phase = string.IsNullOrWhiteSpace(state.Phase) || state.Phase == "waiting"
                    ? "thinking" : state.Phase;
                var gauge = existed ? previous!.Gauge : new DanmakuSpeedGauge();
                gauge.Update(phase, null, null, false, null, now);
                // With no server timing, both the turn start and the phase start are the locally
                // kept turn start.
                var phaseOnly = new DanmakuActivitySnapshot(phase, turnStartedAt, turnStartedAt, false, null, phase == "thinking", string.Empty, null, null);
                // The session is stored with offset 0 and no server activity, so the next server
                // frame counts as advancing the turn and replaces the gauge and the turn start.
                _thinking[state.MessageId] = new ThinkingSession(phaseOnly, turnStartedAt, now, 0, false, gauge);
            }
        }
        else if (!_thinking.Remove(state.MessageId))
        {
            return;
        }
        RefreshThinking(now);
    }

    // A reply to a pending message ends its bubble.
    internal void NoteReply(string replyTo)
    {
        if (_disposed || string.IsNullOrEmpty(replyTo)) return;
        if (_dispatcher != null && !_dispatcher.HasThreadAccess)
        {
            _dispatcher.TryEnqueue(() => NoteReply(replyTo));
            return;
        }
        // A reply to a message that has no bubble returns here without repainting.
        if (!_thinking.Remove(replyTo)) return;
        RefreshThinking(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    // Ends a bubble without a reply, e.g. after a failure.
    internal void ClearThinking(string messageId)
    {
        if (_disposed || messageId.Length == 0) return;
        if (_dispatcher != null && !_dispatcher.HasThreadAccess)
        {
            _dispatcher.TryEnqueue(() => ClearThinking(messageId));
            return;
        }
        if (!_thinking.Remove(messageId)) return;
        RefreshThinking(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    private void OnThinkingClockTick(DispatcherQueueTimer sender, object args)
    {
        // With no sessions the tick does nothing; HideThinkingDock normally stops the timer in
        // that case anyway.
        if (_disposed || _thinking.Count == 0) return;
        RefreshThinking(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    private void RefreshThinking(long nowMs)
    {
        // A missed clear frame must not strand the bubble: anything past its age bound is gone.
        foreach (var (id, session) in _thinking.ToArray())
            if (nowMs - session.ReceivedAt > 125_000 || nowMs - session.StartedAt > 180_000)
                _thinking.Remove(id);

        if (_thinking.Count == 0)
        {
            HideThinkingDock();
            return;
        }

        // A working turn beats a waiting one; among equals, the one that most recently
        // crossed a phase boundary speaks for the bubble.
        var shown = string.Empty;
        // Selection works like this: any non-waiting session beats a waiting one. Among sessions
        // of the same kind, the later PhaseStartedAt wins, and on equal phase starts the later
        // ReceivedAt wins. Because the test uses >=, a full tie goes to whichever session is
        // enumerated later.
        ThinkingSession shownSession = default;
        foreach (var (id, session) in _thinking)
            if (shown.Length == 0 || shownSession.Activity.Phase == "waiting" && session.Activity.Phase != "waiting"
                || shownSession.Activity.Phase == "waiting" == (session.Activity.Phase == "waiting")
                && (session.Activity.PhaseStartedAt > shownSession.Activity.PhaseStartedAt
                || session.Activity.PhaseStartedAt == shownSession.Activity.PhaseStartedAt && session.ReceivedAt >= shownSession.ReceivedAt))
            { shown = id; shownSession = session; }

        // Server clock, not this machine's.
        var clockMs = nowMs + shownSession.ClockOffsetMs;
        // The gauge is fed again on every refresh at the local time, and the level it returns is
        // passed on to Describe.
        var level = shownSession.Gauge.Update(
            shownSession.Activity.Phase, shownSession.Activity.Tps, shownSession.Activity.Cps,
            shownSession.Activity.RateLimited, shownSession.Activity.Level, nowMs);
        // Derive wording, clocks and the whale's speed from one phase state so a boundary can't
        // desynchronize them.
        var read = DanmakuActivity.Describe(
            shownSession.Activity.Phase, shownSession.Activity.TurnStartedAt,
            shownSession.Activity.PhaseStartedAt, shownSession.Activity.RateLimited,
            shownSession.Activity.Cps, shownSession.Activity.FirstThinking, shownSession.Activity.ToolName,
            shown, clockMs, _context.Language, shownSession.Activity.Tps, shownSession.Activity.Level, level);
        _thinkingWhale.SetSpeed(read.Level, shownSession.Activity.Tps, shownSession.Activity.Cps);

        _thinkingStage.Text = read.Label;
        var count = _thinking.Count;
        _thinkingCountLabel.Text = $"×{count}";
        _thinkingCountPill.Visibility = count > 1 ? Visibility.Visible : Visibility.Collapsed;

        // Repaint the line on a 4 s beat or when its text changes.
        var slot = shownSession.Activity.PhaseStartedAt > 0 ? read.PhaseElapsedMs / 4000 : 0;
        if (slot != _thinkingSlot || _thinkingShownLine != read.Text)
        {
            _thinkingSlot = slot;
            PaintThinkingLine(read.Text);
        }

        // The click toggle chooses between the time spent in the current step and the time spent
        // in the whole turn.
        var elapsed = _thinkingClockStep ? read.PhaseElapsedMs : read.TurnElapsedMs;
        var caption = _thinkingClockStep ? DanmakuLocale.ActivityStep(_context.Language) : DanmakuLocale.ActivityTurn(_context.Language);
        var clockText = caption + " " + DanmakuActivity.FormatElapsed(elapsed);
        // With room to spare, the step clock also shows the rate.
        if (_thinkingClockStep && _dockWidth >= 300)
        {
            if (shownSession.Activity.Tps is { } tokensPerSecond && tokensPerSecond >= 1)
                clockText += " · " + DanmakuLocale.ActivitySpeedTps(_context.Language, tokensPerSecond);
            else if (shownSession.Activity.Cps is { } conversationPerSecond && conversationPerSecond >= 1)
                clockText += " · " + DanmakuLocale.ActivitySpeedCps(_context.Language, conversationPerSecond);
        }
        // The clock is rewritten only when the whole second changes or its text differs, which
        // avoids needless text updates on the 250 ms ticks.
        var second = elapsed / 1000;
        if (second != _thinkingClockSecond || !string.Equals(_thinkingClock.Text, clockText, StringComparison.Ordinal))
        {
            _thinkingClockSecond = second;
            _thinkingClock.Text = clockText;
        }

        // ShowThinkingDock can still hide the dock when a panel is open or the send control is
        // hidden.
        ShowThinkingDock();
    }

    // A slot whose label is unchanged is never repainted, so a settled bubble never animates;
    // a changed label cross-fades onto the other slot.
    private void PaintThinkingLine(string text)
    {
        // This is recorded even when nothing is repainted, so RefreshThinking's text comparison
        // settles and stops calling in.
        _thinkingShownLine = text;
        var current = _thinkingLineCurrent;
        var incoming = _thinkingLineOnA ? _thinkingLineB : _thinkingLineA;
        if (current.Text == text) return;

        // The flag flips before the fade starts, so a later call treats the incoming slot as the
        // current one.
        _thinkingLineOnA = !_thinkingLineOnA;
        incoming.Text = text;
        // With effects turned off, or before the dock is loaded, the slots swap instantly with no
        // animation.
        if (!EffectsOn())
        {
            SetLineOpacity(current, 0);
            SetLineOpacity(incoming, 1);
            return;
        }

        // An empty outgoing slot is simply hidden, so there is no fade out of blank text.
        if (current.Text.Length > 0) FadeLine(current, 1, 0); else SetLineOpacity(current, 0);
        FadeLine(incoming, 0, 1);
    }

    private static void SetLineOpacity(TextBlock line, double value)
    {
        // The opacity is set on the composition visual; when that throws one of the listed
        // exceptions, the XAML Opacity property is set instead.
        try { ElementCompositionPreview.GetElementVisual(line).Opacity = (float)value; }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        { line.Opacity = value; }
    }

    private static void FadeLine(TextBlock line, double from, double to)
    {
        try
        {
            var visual = ElementCompositionPreview.GetElementVisual(line);
            var motion = visual.Compositor.CreateScalarKeyFrameAnimation();
            motion.InsertKeyFrame(0, (float)from);
            motion.InsertKeyFrame(1, (float)to);
            // Both slots use the same 160 ms timing, so the fade out and fade in overlap exactly.
            motion.Duration = TimeSpan.FromMilliseconds(160);
            visual.StartAnimation("Opacity", motion);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        { line.Opacity = to; }
    }

    /// <summary>
    /// Effects are on by default when the "effects" setting is absent.
    /// </summary>
    private bool EffectsOn() => _context.Settings.GetFlag("effects", true) && _thinkingDock.IsLoaded;

    /// <summary>
    /// Any one open panel, flyout, popup or dialog is enough to count as a panel being open.
    /// </summary>
    private bool OverlayPanelOpen()
        => _historyOpen || (_styleFlyout?.IsOpen ?? false) || (_noticeFlyout?.IsOpen ?? false)
        || (_mentionPopup?.IsOpen ?? false) || _adminOpen || _moderationDialog?.IsOpen == true;

    /// <summary>
    /// The dock shows only when there is at least one session, the inline send control is visible,
    /// and no panel is open.
    /// </summary>
    private bool ShouldShowThinkingDock()
        => _thinking.Count > 0 && _inlineSend.Visibility == Visibility.Visible && !OverlayPanelOpen();

    private void ShowThinkingDock()
    {
        var wantVisible = ShouldShowThinkingDock();
        if (!wantVisible)
        {
            HideThinkingDock();
            return;
        }
        // The old visibility is read before it is set, so LayoutEverything runs only on a real
        // hidden-to-shown change.
        var revealed = _thinkingDock.Visibility == Visibility.Visible;
        _thinkingDock.Visibility = Visibility.Visible;
        _thinkingWhale.Start();
        StartThinkingClock();
        // Re-fit the whole overlay once when the dock appears rather than on every refresh.
        if (!revealed) LayoutEverything();
    }

    private void HideThinkingDock()
    {
        var wasVisible = _thinkingDock.Visibility == Visibility.Visible;
        _thinkingDock.Visibility = Visibility.Collapsed;
        _thinkingWhale.Stop();
        StopThinkingClock();
        // Clearing the lines and setting both sentinels to -1 forces the next refresh to repaint
        // the line and the clock from a blank state.
        ResetThinkingLines();
        _thinkingSlot = -1;
        _thinkingClockSecond = -1;
        // Hiding the dock re-fits the overlay, as showing it does.
        if (wasVisible) LayoutEverything();
    }

    private void ResetThinkingLines()
    {
        _thinkingLineA.Text = string.Empty;
        _thinkingLineB.Text = string.Empty;
        SetLineOpacity(_thinkingLineA, 0);
        SetLineOpacity(_thinkingLineB, 1);
        _thinkingLineOnA = true;
        _thinkingShownLine = string.Empty;
        _thinkingClock.Text = string.Empty;
        _thinkingStage.Text = string.Empty;
        _thinkingCountPill.Visibility = Visibility.Collapsed;
    }

    // Panel opens beat the dock: each must reclaim it on close rather than latch it off.
    private void UpdateThinkingDockVisibility()
    {
        // Panel code calls this on open and on close, so the dock comes back by itself once the
        // last panel closes.
        if (_disposed) return;
        if (ShouldShowThinkingDock())
            RefreshThinking(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        else
            HideThinkingDock();
    }

    private void StartThinkingClock()
    {
        // If the timer fails to start, it is discarded for good, and from then on the clock only
        // updates on event-driven refreshes.
        if (_thinkingClockTimer == null || _thinkingClockTimer.IsRunning) return;
        try { _thinkingClockTimer.Start(); }
        catch (InvalidOperationException) { _thinkingClockTimer = null; }
    }

    private void StopThinkingClock()
    {
        // Stopping an absent or already stopped timer is harmless here.
        try { _thinkingClockTimer?.Stop(); }
        catch (InvalidOperationException) { }
    }

    private void ApplyThinkingDockTheme()
    {
        var card = _theme.ResolveCard(DanmakuColors.AiBlue, 1, false);
        // An alpha of 236 out of 255 leaves the card nearly opaque over the content behind it.
        _thinkingDock.Background = new SolidColorBrush(DanmakuTheme.WithAlpha(card.ThinkingBackground, 236));
        _thinkingDock.BorderBrush = new SolidColorBrush(card.ThinkingBorder);
        // The corner radius follows the theme's square-corners setting: 0 when it is on, 16 when
        // it is off.
        _thinkingDock.CornerRadius = _theme.SquareCorners ? new CornerRadius(0) : new CornerRadius(16);
        _thinkingStage.Foreground = new SolidColorBrush(_theme.TextColor);
        _thinkingLineA.Foreground = new SolidColorBrush(_theme.MutedColor);
        _thinkingLineB.Foreground = new SolidColorBrush(_theme.MutedColor);
        _thinkingClock.Foreground = new SolidColorBrush(_theme.MutedColor);
        _thinkingDivider.Background = new SolidColorBrush(_theme.LineColor);
        // The count pill and the whale both use the card's thinking ink, so they match the card's
        // accent.
        _thinkingCountPill.Background = new SolidColorBrush(DanmakuTheme.Mix(_theme.SurfaceColor, card.ThinkingInk, 0.18));
        _thinkingCountPill.BorderBrush = new SolidColorBrush(card.ThinkingBorder);
        _thinkingCountLabel.Foreground = new SolidColorBrush(card.ThinkingInk);
        _thinkingWhale.SetInk(card.ThinkingInk);
    }

    // ---------------- member management ----------------

    private void BuildAdminEntry(string lang)
    {
        // The admin entry starts collapsed and must be made visible from outside this method.
        _adminShell.Width = 30;
        _adminShell.Height = 32;
        _adminShell.VerticalAlignment = VerticalAlignment.Center;
        _adminShell.Visibility = Visibility.Collapsed;
        AutomationProperties.SetAutomationId(_adminShell, "DanmakuAdminEntry");

        // The same localized moderation title is passed for both text arguments.
        ConfigureSubtleIconButton(_adminButton, _adminIcon, "DanmakuAdminButton", DanmakuLocale.ModerationEntryTitle(lang), DanmakuLocale.ModerationEntryTitle(lang));
        _adminButton.HorizontalAlignment = HorizontalAlignment.Center;
        _adminButton.VerticalAlignment = VerticalAlignment.Center;
        _adminButton.Click += (_, _) =>
        {
            if (_disposed) return;
            _context.PlaySound("selected");
            ShowAdminFlyout();
        };

        _adminBadgeLabel.FontSize = 9;
        _adminBadgeLabel.FontWeight = FontWeights.SemiBold;
        _adminBadgeLabel.HorizontalAlignment = HorizontalAlignment.Center;
        _adminBadgeLabel.VerticalAlignment = VerticalAlignment.Center;
        _adminBadge.Child = _adminBadgeLabel;
        _adminBadge.MinWidth = 14;
        _adminBadge.Height = 14;
        _adminBadge.Padding = new Thickness(3, 0, 3, 0);
        _adminBadge.Margin = new Thickness(0, 1, 0, 0);
        _adminBadge.BorderThickness = new Thickness(1.5);
        _adminBadge.HorizontalAlignment = HorizontalAlignment.Right;
        _adminBadge.VerticalAlignment = VerticalAlignment.Top;
        // The badge ignores hit testing, so a click on it reaches the button underneath.
        _adminBadge.IsHitTestVisible = false;
        AutomationProperties.SetAutomationId(_adminBadge, "DanmakuAdminBadge");
        _adminShell.Children.Add(_adminButton);
        _adminShell.Children.Add(_adminBadge);
    }

    /// <summary>
    /// High-contrast themes use the plain text colour, dark themes use the moderation accent, and
    /// light themes use a fixed opaque colour.
    /// </summary>
    private Windows.UI.Color DangerInk()
        => _theme.IsHighContrast ? _theme.TextColor :
           _theme.IsDark ? DanmakuColors.Moderation.Accent : Windows.UI.Color.FromArgb(255, 0xC9, 0x26, 0x3F);
}
