/*
 * Drives one dashboard card. SetContent fills its text, icon, progress bar, stale badge,
 * navigation buttons and click target from plain values, and returns false without touching
 * anything when nothing changed. AnimateIn, AnimateChange and AnimateOut fade the card and slide
 * it vertically through one shared TranslateTransform. At most one storyboard is tracked, and it
 * is stopped before another starts. User input leaves as events: the navigation buttons raise
 * PreviousRequested and NextRequested, the wheel raises ArchiveWheelRequested, and a tap on a card
 * that has an address raises OpenRequested.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace LauncherVI;

public sealed partial class LauncherDashboardCard : Microsoft.UI.Xaml.Controls.UserControl
{
    /// <summary>
    /// The constructor makes this the RenderTransform, and every animation moves its Y, so the
    /// slide offset is shared by all three animations.
    /// </summary>
    private readonly TranslateTransform _translation = new();
    /// <summary>
    /// Holds the storyboard that is playing, or null; StopAnimation stops and clears it so two
    /// animations never drive the card at once.
    /// </summary>
    private Storyboard? _activeStoryboard;
    /// <summary>
    /// These cached inputs let SetContent compare a call against the last one applied.
    /// </summary>
    private string _title = string.Empty;
    private string _primary = string.Empty;
    private string _detail = string.Empty;
    private string _badge = string.Empty;
    private string _glyph = string.Empty;
    private bool _compactPrimary;
    /// <summary>
    /// Stored after clamping to zero; the wheel handler only reacts when it is at least 2.
    /// </summary>
    private int _archiveItemCount;
    private string? _openUrl;
    /// <summary>
    /// Set once the tap and hover handlers are attached, so later SetContent calls with an address
    /// never attach them twice. The handlers stay attached after the address clears, which is why
    /// the tap and hover-enter handlers check _openUrl.
    /// </summary>
    private bool _clickWired;
    private double _hoverOpacity = 1;

    internal event EventHandler? PreviousRequested;
    internal event EventHandler? NextRequested;
    /// <summary>
    /// Carries the sign of the wheel delta, +1 or -1, not the raw delta.
    /// </summary>
    internal event Action<int>? ArchiveWheelRequested;
    internal event EventHandler? OpenRequested;

    public LauncherDashboardCard()
    {
        InitializeComponent();
        RenderTransform = _translation;
    }

    /// <summary>
    /// Muted text serves both the title and the detail, and the accent brushes are shared by the
    /// icon, the progress bar and the stale badge.
    /// </summary>
    internal void ApplyPalette(
        Brush surface,
        Brush line,
        Brush text,
        Brush muted,
        Brush accent,
        Brush accentSoft)
    {
        CardSurface.Background = surface;
        CardSurface.BorderBrush = line;
        CardPrimary.Foreground = text;
        CardTitle.Foreground = muted;
        CardDetail.Foreground = muted;
        CardIcon.Foreground = accent;
        CardProgress.Foreground = accent;
        CardProgress.Background = accentSoft;
        StaleBadge.Background = accentSoft;
        StaleBadgeText.Foreground = accent;
    }

    /// <summary>
    /// A null progress hides the bar, and a null pageIndicator hides navigation. A null
    /// previousName or nextName disables that button and blanks its accessible name.
    /// </summary>
    internal bool SetContent(
        string title,
        string primary,
        string detail,
        string glyph,
        string? staleBadge,
        bool compactPrimary,
        decimal? progress = null,
        string? pageIndicator = null,
        string? previousName = null,
        string? nextName = null,
        int archiveItemCount = 0,
        string? openUrl = null)
    {
        // Progress, page text, navigation visibility and button names are compared against the
        // live controls, not cached fields, so those controls serve as their own cache.
        if (_title == title &&
            _primary == primary &&
            _detail == detail &&
            _glyph == glyph &&
            _badge == staleBadge &&
            _compactPrimary == compactPrimary &&
            CardProgress.Visibility == (progress is null ? Visibility.Collapsed : Visibility.Visible) &&
            (progress is null || CardProgress.Value == (double)progress.Value) &&
            CardPageIndicator.Text == (pageIndicator ?? string.Empty) &&
            CardNavigation.Visibility == (pageIndicator is null ? Visibility.Collapsed : Visibility.Visible) &&
            PreviousButton.IsEnabled == (previousName is not null) &&
            NextButton.IsEnabled == (nextName is not null) &&
            AutomationProperties.GetName(PreviousButton) == (previousName ?? string.Empty) &&
            AutomationProperties.GetName(NextButton) == (nextName ?? string.Empty) &&
            _archiveItemCount == archiveItemCount &&
            _openUrl == openUrl)
        {
            return false;
        }

        // A content change cuts off any fade or slide that is still running.
        StopAnimation();
        _title = title;
        _primary = primary;
        _detail = detail;
        _glyph = glyph;
        _badge = staleBadge!;
        _compactPrimary = compactPrimary;
        CardTitle.Text = title;
        CardPrimary.Text = primary;
        CardPrimary.Visibility = string.IsNullOrWhiteSpace(primary)
            ? Visibility.Collapsed
            : Visibility.Visible;
        // Compact mode shrinks the main figure from 20 to 14.
        CardPrimary.FontSize = compactPrimary ? 14 : 20;
        CardDetail.Text = detail;
        CardDetail.Visibility = string.IsNullOrWhiteSpace(detail)
            ? Visibility.Collapsed
            : Visibility.Visible;
        CardIcon.Glyph = glyph;
        CardProgress.Visibility = progress is null
            ? Visibility.Collapsed
            : Visibility.Visible;
        if (progress is not null)
        {
            // Progress is a 0–100 percentage: 130.5 is drawn as 100 and -4 as 0.
            CardProgress.Value = (double)Math.Clamp(progress.Value, 0, 100);
        }
        var hasNavigation = pageIndicator is not null;
        CardNavigation.Visibility = hasNavigation
            ? Visibility.Visible
            : Visibility.Collapsed;
        CardPageIndicator.Text = pageIndicator ?? string.Empty;
        PreviousButton.IsEnabled = previousName is not null;
        NextButton.IsEnabled = nextName is not null;
        AutomationProperties.SetName(PreviousButton, previousName ?? string.Empty);
        AutomationProperties.SetName(NextButton, nextName ?? string.Empty);
        _archiveItemCount = Math.Max(0, archiveItemCount);
        // An address that is blank or only whitespace counts as none, so the card is not clickable
        // for it.
        _openUrl = string.IsNullOrWhiteSpace(openUrl) ? null : openUrl;
        // The card itself carries the address too, which is what its OpenRequested handler reads.
        CardSurface.Tag = Tag = _openUrl;
        var clickable = _openUrl is not null;
        if (clickable && !_clickWired)
        {
            CardSurface.Tapped += CardSurface_Tapped;
            CardSurface.PointerEntered += CardSurface_PointerEntered;
            CardSurface.PointerExited += CardSurface_PointerExited;
            _clickWired = true;
        }
        if (clickable)
            ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Hand);
        StaleBadgeText.Text = staleBadge ?? string.Empty;
        StaleBadge.Visibility = string.IsNullOrWhiteSpace(staleBadge)
            ? Visibility.Collapsed
            : Visibility.Visible;
        // Screen readers get one name joined from the non-blank texts; title "Build", a blank
        // primary and detail "Ready" give "Build. Ready".
        AutomationProperties.SetName(this, string.Join(". ", new[] { title, primary, detail }
            .Where(value => !string.IsNullOrWhiteSpace(value))));
        return true;
    }

    internal void AnimateIn(bool reduceMotion, int delayMilliseconds)
    {
        // Reduced motion snaps the card to its resting state, fully opaque at offset 0, with no
        // storyboard.
        if (reduceMotion)
        {
            Opacity = 1;
            _translation.Y = 0;
            return;
        }
        // The entrance fades from 0 to 1 over 330 ms and slides up from 8 to 0 over 390 ms, both
        // after delayMilliseconds, which lets cards be staggered.
        StartAnimation(0, 1, 8, 0, TimeSpan.FromMilliseconds(330), TimeSpan.FromMilliseconds(390), TimeSpan.FromMilliseconds(delayMilliseconds));
    }

    internal void AnimateChange(bool reduceMotion)
    {
        if (reduceMotion)
        {
            Opacity = 1;
            _translation.Y = 0;
            return;
        }
        // An update dips only to 0.76 opacity and 3 units down over shorter times, so a refreshed
        // card pulses instead of reappearing.
        StartAnimation(0.76, 1, 3, 0, TimeSpan.FromMilliseconds(190), TimeSpan.FromMilliseconds(240), TimeSpan.Zero);
    }

    internal void AnimateOut(bool reduceMotion, Action completed)
    {
        StopAnimation();
        if (reduceMotion)
        {
            Opacity = 0;
            completed();
            return;
        }

        // Starting from the current opacity and offset keeps an exit that interrupts another
        // animation from jumping.
        var storyboard = BuildAnimation(
            Opacity,
            0,
            _translation.Y,
            -5,
            TimeSpan.FromMilliseconds(160),
            TimeSpan.FromMilliseconds(190),
            TimeSpan.Zero);
        // completed runs from the storyboard's Completed event, after both the fade and the rise
        // of 5 units end.
        storyboard.Completed += (_, _) => completed();
        _activeStoryboard = storyboard;
        storyboard.Begin();
    }

    private void StartAnimation(
        double fromOpacity,
        double toOpacity,
        double fromY,
        double toY,
        TimeSpan fadeDuration,
        TimeSpan moveDuration,
        TimeSpan delay)
    {
        StopAnimation();
        // Start values are applied before Begin so the card already shows them during the delay,
        // before the animations begin.
        Opacity = fromOpacity;
        _translation.Y = fromY;
        _activeStoryboard = BuildAnimation(
            fromOpacity,
            toOpacity,
            fromY,
            toY,
            fadeDuration,
            moveDuration,
            delay);
        _activeStoryboard.Begin();
    }

    /// <summary>
    /// Builds two cubic ease-out animations without starting them. They share one delay: opacity on
    /// the control itself, and Y on the shared transform.
    /// </summary>
    private Storyboard BuildAnimation(
        double fromOpacity,
        double toOpacity,
        double fromY,
        double toY,
        TimeSpan fadeDuration,
        TimeSpan moveDuration,
        TimeSpan delay)
    {
        var storyboard = new Storyboard();
        var fade = new DoubleAnimation
        {
            From = fromOpacity,
            To = toOpacity,
            BeginTime = delay,
            Duration = fadeDuration,
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(fade, this);
        Storyboard.SetTargetProperty(fade, "Opacity");
        storyboard.Children.Add(fade);

        var move = new DoubleAnimation
        {
            From = fromY,
            To = toY,
            BeginTime = delay,
            Duration = moveDuration,
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(move, _translation);
        Storyboard.SetTargetProperty(move, "Y");
        storyboard.Children.Add(move);
        return storyboard;
    }

    private void CardSurface_Tapped(object sender, TappedRoutedEventArgs args)
    {
        if (_openUrl is null) return;
        // Marking the tap handled stops it from bubbling to parent elements.
        args.Handled = true;
        OpenRequested?.Invoke(this, EventArgs.Empty);
    }

    private void CardSurface_PointerEntered(object sender, PointerRoutedEventArgs args)
    {
        if (_openUrl is null) return;
        // Brightens by 0.12 and caps at 1: 0.8 becomes 0.92, and 0.95 becomes 1.
        _hoverOpacity = CardSurface.Opacity;
        CardSurface.Opacity = Math.Min(1, _hoverOpacity + 0.12);
    }

    private void CardSurface_PointerExited(object sender, PointerRoutedEventArgs args) =>
        CardSurface.Opacity = 1;

    private void PreviousButton_Click(object sender, RoutedEventArgs args) =>
        PreviousRequested?.Invoke(this, EventArgs.Empty);

    private void NextButton_Click(object sender, RoutedEventArgs args) =>
        NextRequested?.Invoke(this, EventArgs.Empty);

    private void Card_PointerWheelChanged(object sender, PointerRoutedEventArgs args)
    {
        // With fewer than 2 archive items there is nothing to step through, so the wheel event is
        // left to bubble.
        if (_archiveItemCount < 2) return;
        var delta = args.GetCurrentPoint(this).Properties.MouseWheelDelta;
        if (delta == 0) return;
        // Only the sign goes out: a delta of 120 gives 1, and -240 gives -1.
        ArchiveWheelRequested?.Invoke(Math.Sign(delta));
        // Handled only after a direction was raised, so the parent does not also scroll.
        args.Handled = true;
    }

    private void StopAnimation()
    {
        _activeStoryboard?.Stop();
        _activeStoryboard = null;
    }
}
