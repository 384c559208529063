/*
 * Shows the launcher's current version, release channel, download source, update status and
 * release notes, and raises CheckRequested or InstallRequested for the host to act on; the pane
 * itself never checks or installs. The host pushes data through SetState, ApplyLocalization,
 * ApplyPalette and Refresh, and each of these ends in ApplyState, which redraws every status
 * element from the stored snapshot. The only state kept between redraws is the snapshot, which
 * notes version is shown and whether the notes are expanded. Below 640 pixels of width, the two
 * top cards stack vertically.
 */
namespace LauncherVI;

using System.Globalization;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using LauncherVI.Updates;
using Windows.System;

public sealed partial class UpdatePane : UserControl
{
    /// <summary>
    /// Notes become collapsible only past either limit, e.g. 361 characters or 9 lines; shorter
    /// notes get no toggle.
    /// </summary>
    private const int NotesCollapseChars = 360;
    private const int NotesCollapseLines = 8;
    /// <summary>
    /// These are MaxHeight caps for NotesScroller, not fixed heights.
    /// </summary>
    private const double NotesCollapsedHeight = 104;
    private const double NotesExpandedHeight = 226;
    /// <summary>
    /// Until ApplyLocalization runs, every lookup returns its key unchanged.
    /// </summary>
    private Func<string, string> _loc = static key => key;
    /// <summary>
    /// Kept so a new entrance animation can stop the one still running.
    /// </summary>
    private Storyboard? _entranceStoryboard;
    /// <summary>
    /// Null until SetState; ApplyState then substitutes a NotConfigured default.
    /// </summary>
    private UpdateUiSnapshot? _snapshot;
    /// <summary>
    /// A snapshot with a different version resets _notesExpanded, so new notes always open
    /// collapsed.
    /// </summary>
    private string? _notesVersion;
    private bool _notesExpanded;
    internal event EventHandler? CheckRequested;
    internal event EventHandler? InstallRequested;

    public UpdatePane()
    {
        InitializeComponent();
        SizeChanged += (_, _) => UpdateResponsiveLayout();
    }

    private void UpdateResponsiveLayout()
    {
        if (TopRowLayout is null) return;
        // A width of 0 (not yet measured) falls through to the side-by-side layout; e.g. 500 px
        // stacks StatusCard under VersionCard, both spanning the star column, while the second
        // column shrinks to zero.
        if (ActualWidth > 0 && ActualWidth < 640)
        {
            TopCol0.Width = new GridLength(1, GridUnitType.Star);
            TopCol1.Width = new GridLength(0);
            Grid.SetRow(VersionCard, 0);
            Grid.SetColumn(VersionCard, 0);
            Grid.SetColumnSpan(VersionCard, 2);
            Grid.SetRow(StatusCard, 1);
            Grid.SetColumn(StatusCard, 0);
            Grid.SetColumnSpan(StatusCard, 2);
            return;
        }
        TopCol0.Width = new GridLength(1, GridUnitType.Star);
        // Side by side, the status column gets 1.15 times the width of the version column.
        TopCol1.Width = new GridLength(1.15, GridUnitType.Star);
        Grid.SetRow(VersionCard, 0);
        Grid.SetColumn(VersionCard, 0);
        Grid.SetColumnSpan(VersionCard, 1);
        Grid.SetRow(StatusCard, 0);
        Grid.SetColumn(StatusCard, 1);
        Grid.SetColumnSpan(StatusCard, 1);
    }

    internal void ApplyLocalization(LauncherText text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Stored so later redraws and the channel and source texts use the new language.
        _loc = text.Get;
        VersionTitle.Text = _loc("updateVersionHeading");
        CurrentVersionLabel.Text = _loc("updateCurrentVersion");
        ChannelLabel.Text = _loc("updateChannelLabel");
        SourceLabel.Text = _loc("updateSource");
        StatusTitle.Text = _loc("updateStatus");
        NotesTitle.Text = _loc("updateNotesHeading");
        CheckButton.Content = _loc("updateCheck");
        InstallButton.Content = _loc("updateDialogInstall");
        InstallAnywayButton.Content = _loc("updateIgnoredInstall");
        IgnoredHint.Text = _loc("updateIgnoredHint");
        SafetyNote.Text = _loc("updateSafetyNote");
        AutomationProperties.SetName(NotesScroller, _loc("updateNotesHeading"));
        RefreshEnvironment();
        ApplyState();
    }

    /// <summary>
    /// Every argument must be a SolidColorBrush or the cast throws; only the Color of the pane's
    /// own resource brushes is changed, so elements already using those brush objects repaint.
    /// </summary>
    internal void ApplyPalette(Brush surface, Brush line, Brush text, Brush muted, Brush accent, Brush accentSoft)
    {
        ((SolidColorBrush)Resources["PaneCardBrush"]).Color = ((SolidColorBrush)surface).Color;
        ((SolidColorBrush)Resources["PaneLineBrush"]).Color = ((SolidColorBrush)line).Color;
        ((SolidColorBrush)Resources["PaneTextBrush"]).Color = ((SolidColorBrush)text).Color;
        ((SolidColorBrush)Resources["PaneMutedBrush"]).Color = ((SolidColorBrush)muted).Color;
        ((SolidColorBrush)Resources["PaneAccentBrush"]).Color = ((SolidColorBrush)accent).Color;
        ((SolidColorBrush)Resources["PaneAccentSoftBrush"]).Color = ((SolidColorBrush)accentSoft).Color;
        // Needed because StatusValue.Foreground is assigned a brush directly by StatusBrush.
        ApplyState();
    }

    internal void ApplyCornerRadius(CornerRadius radius)
    {
        CheckButton.CornerRadius = radius;
        InstallButton.CornerRadius = radius;
        InstallAnywayButton.CornerRadius = radius;
        NotesToggleButton.CornerRadius = radius;
    }

    internal void SetState(UpdateUiSnapshot snapshot)
    {
        // The new snapshot replaces the previous one entirely; nothing is merged.
        ArgumentNullException.ThrowIfNull(snapshot);
        _snapshot = snapshot;
        ApplyState();
    }

    internal void Refresh()
    {
        // Re-reads the build version and the resolved download source before redrawing.
        RefreshEnvironment();
        ApplyState();
    }

    /// <summary>
    /// Returns Check, Install, InstallAnyway and NotesToggle in that order, leaving out disabled or
    /// hidden ones, so the array can be empty.
    /// </summary>
    internal Control[] FocusStops() => new Control[] { CheckButton, InstallButton, InstallAnywayButton, NotesToggleButton }
        .Where(control => control.IsEnabled && control.Visibility == Visibility.Visible)
        .ToArray();

    /// <summary>
    /// Only Check and Install take part; the step is added to the focused control's index. From
    /// Check, +1 gives Install; from any other control IndexOf gives -1, so +1 lands on Check and
    /// -1 gives null. A disabled or hidden target yields null rather than being skipped.
    /// </summary>
    internal Control? FindHorizontalStop(Control focused, int direction)
    {
        var stops = new[] { CheckButton, InstallButton };
        var index = Array.IndexOf(stops, focused) + direction;
        if (index < 0 || index >= stops.Length) return null;
        var next = stops[index];
        return next.IsEnabled && next.Visibility == Visibility.Visible ? next : null;
    }

    private void RefreshEnvironment()
    {
        var version = LauncherBuildInfo.DisplayVersion;
        CurrentVersionValue.Text = "v" + version;
        ChannelValue.Text = ChannelText(version);
        SourceValue.Text = SourceText();
    }

    /// <summary>
    /// The channel is the prerelease tag up to its first dot: "1.4.0-beta.2" gives "beta", while
    /// "1.4.0" or "1.4.0-" gives the stable text. A suffix starting with a dot has dot == 0, so it
    /// is kept whole.
    /// </summary>
    private string ChannelText(string version)
    {
        var separator = version.IndexOf('-', StringComparison.Ordinal);
        if (separator < 0 || separator == version.Length - 1) return _loc("updateChannelStable");
        var channel = version[(separator + 1)..];
        var dot = channel.IndexOf('.', StringComparison.Ordinal);
        if (dot > 0) channel = channel[..dot];
        return string.Format(CultureInfo.CurrentCulture, _loc("updateChannelPrereleaseFormat"), channel);
    }

    private string SourceText()
    {
        // The effective source comes from the saved settings together with the latest probe
        // results.
        var decision = LauncherConnectionRoutes.Resolve(
            LauncherConnectionRuntime.Settings,
            LauncherConnectionRuntime.LastProbeResults);
        // Falls back to the enum name when no route has a matching source.
        var label = LauncherConnectionRoutes.All
            .FirstOrDefault(route => route.Source == decision.EffectiveSource)?.Label
            ?? decision.EffectiveSource.ToString();
        // Only these three sources use the mirror wording; every other source uses the direct
        // wording.
        var mirror = decision.EffectiveSource is
            LauncherConnectionSource.GhproxyNet or
            LauncherConnectionSource.GhProxyCom or
            LauncherConnectionSource.Ghfast;
        return string.Format(CultureInfo.CurrentCulture, _loc(mirror ? "updateSourceMirrorFormat" : "updateSourceDirectFormat"), label);
    }

    private void ApplyState()
    {
        if (StatusValue is null) return;
        var snapshot = _snapshot ?? new UpdateUiSnapshot(
            UpdateUiActivity.NotConfigured,
            null,
            null,
            false,
            false,
            false,
            null,
            false,
            null);
        // A whitespace-only version counts as none, which hides the Install button, the ignored
        // notice and the notes.
        var version = string.IsNullOrWhiteSpace(snapshot.Version) ? null : snapshot.Version.Trim();
        var progress = snapshot.ProgressPercent;
        var active = snapshot.IsWorking;
        StatusValue.Text = snapshot.StatusText(_loc);
        StatusValue.Foreground = StatusBrush(snapshot.Activity);
        StatusRing.IsActive = active;
        StatusRing.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        ProgressBar.Visibility = progress is null ? Visibility.Collapsed : Visibility.Visible;
        if (progress is { } value) ProgressBar.Value = value;
        (StatusDetail.Text, StatusDetail.Visibility) = Detail(snapshot, version, progress);
        // Checking needs a configured source and no work in progress.
        CheckButton.IsEnabled = snapshot.SourceConfigured && !active;
        // Visibility also needs a known version, but IsEnabled does not, so the button can be
        // enabled while collapsed.
        InstallButton.Visibility = snapshot.CanInstall && version is not null ? Visibility.Visible : Visibility.Collapsed;
        InstallButton.IsEnabled = snapshot.CanInstall && !active;
        // Case-insensitive, so a skipped tag "V2.1" matches version "v2.1"; the notice title then
        // shows the version with a "v" prefix.
        var ignored = version is not null && snapshot.CanInstall && !string.IsNullOrWhiteSpace(snapshot.SkippedTag) && string.Equals(snapshot.SkippedTag, version, StringComparison.OrdinalIgnoreCase);
        IgnoredNotice.Visibility = ignored ? Visibility.Visible : Visibility.Collapsed;
        if (ignored) IgnoredTitle.Text = string.Format(CultureInfo.CurrentCulture, _loc("updateIgnoredFormat"), "v" + version);
        InstallAnywayButton.IsEnabled = ignored && !active;
        ApplyNotes(snapshot, version);
    }

    private (string Text, Visibility Visibility) Detail(UpdateUiSnapshot snapshot, string? version, double? progress)
    {
        // Available without a version, or Downloading without progress, falls to the collapsed
        // default. Progress is clamped and then truncated: 57.8 shows "57%" and 120 shows "100%".
        return snapshot.Activity switch
        {
            UpdateUiActivity.Available when version is not null =>
                (string.Format(
                    CultureInfo.CurrentCulture,
                    _loc("updateDialogVersionsFormat"),
                    LauncherBuildInfo.DisplayVersion,
                    version),
                 Visibility.Visible),
            UpdateUiActivity.Downloading when progress is { } value =>
                (string.Format(CultureInfo.CurrentCulture, "{0}%", (int)Math.Clamp(value, 0, 100)), Visibility.Visible),
            UpdateUiActivity.NotConfigured => (_loc("updateNotConfiguredHint"), Visibility.Visible),
            UpdateUiActivity.Failed => (_loc("updateRetryHint"), Visibility.Visible),
            _ => (string.Empty, Visibility.Collapsed)
        };
    }

    private void ApplyNotes(UpdateUiSnapshot snapshot, string? version)
    {
        // Notes show only for a known version in one of these four activities; otherwise the card
        // is hidden and the expansion state is left as it was.
        var updateActive = version is not null &&
            snapshot.Activity is
                UpdateUiActivity.Available or
                UpdateUiActivity.Downloading or
                UpdateUiActivity.ReadyToRestart or
                UpdateUiActivity.Failed;
        if (!updateActive)
        {
            NotesCard.Visibility = Visibility.Collapsed;
            return;
        }

        if (!string.Equals(_notesVersion, version, StringComparison.Ordinal))
        {
            _notesVersion = version;
            _notesExpanded = false;
        }
        // Markdown is flattened to plain text; an empty result shows the failed or the unavailable
        // message instead, and such a message never gets a toggle.
        var plainNotes = LauncherMarkdown.ToPlainText(snapshot.Notes);
        var hasNotes = plainNotes.Length > 0;
        NotesText.Text = hasNotes
            ? plainNotes
            : _loc(snapshot.NotesFailed ? "updateDialogNotesFailed" : "updateDialogNotesUnavailable");
        NotesVersion.Text = "v" + version;
        // Lines are counted as newlines plus one, so "a\nb" is 2.
        var lines = hasNotes ? plainNotes.Count(character => character == '\n') + 1 : 0;
        var canCollapse = hasNotes && (plainNotes.Length > NotesCollapseChars || lines > NotesCollapseLines);
        NotesToggleButton.Visibility = canCollapse ? Visibility.Visible : Visibility.Collapsed;
        if (canCollapse)
            NotesToggleButton.Content = _loc(_notesExpanded ? "updateNotesCollapse" : "updateNotesExpand");
        // Notes that cannot collapse are capped at the expanded height of 226; collapsible notes
        // get 104 until expanded.
        NotesScroller.MaxHeight = _notesExpanded || !canCollapse ? NotesExpandedHeight : NotesCollapsedHeight;
        NotesCard.Visibility = Visibility.Visible;
    }

    private Brush StatusBrush(UpdateUiActivity activity)
    {
        // Success and critical colours come from the application's system brushes when they exist,
        // with pane brushes as the fallback.
        return activity switch
        {
            UpdateUiActivity.Available => (Brush)Resources["PaneAccentBrush"],
            UpdateUiActivity.UpToDate => SystemBrush("SystemFillColorSuccessBrush") ?? (Brush)Resources["PaneTextBrush"],
            UpdateUiActivity.Failed => SystemBrush("SystemFillColorCriticalBrush") ?? (Brush)Resources["PaneAccentBrush"],
            UpdateUiActivity.Checking or UpdateUiActivity.Downloading or UpdateUiActivity.ReadyToRestart => (Brush)Resources["PaneTextBrush"],
            _ => (Brush)Resources["PaneMutedBrush"]
        };
    }

    private static Brush? SystemBrush(string key)
    {
        // Returns null when there is no current application, the key is absent or the value is not
        // a Brush.
        return Application.Current?.Resources.TryGetValue(key, out var value) == true ? value as Brush : null;
    }

    private void Check_Click(object sender, RoutedEventArgs args) => CheckRequested?.Invoke(this, EventArgs.Empty);
    private void Install_Click(object sender, RoutedEventArgs args) => InstallRequested?.Invoke(this, EventArgs.Empty);
    /// <summary>
    /// Shares InstallRequested with the normal Install button, so the host receives the same event
    /// from both buttons.
    /// </summary>
    private void InstallAnyway_Click(object sender, RoutedEventArgs args) => InstallRequested?.Invoke(this, EventArgs.Empty);
    private void NotesToggle_Click(object sender, RoutedEventArgs args)
    {
        // Redraws the whole pane to swap the toggle label and scroller height, then on expanding
        // jumps to the top with animation disabled.
        _notesExpanded = !_notesExpanded;
        ApplyState();
        if (_notesExpanded)
            NotesScroller.ChangeView(null, 0, null, true);
    }

    internal void AnimateEntrance(bool reduceMotion)
    {
        // Stopping first keeps two storyboards from driving the same properties.
        _entranceStoryboard?.Stop();
        _entranceStoryboard = null;
        // With reduced motion, the final values are set at once and no animation is created.
        if (reduceMotion)
        {
            PaneBody.Opacity = 1;
            PaneMotion.Y = 0;
            return;
        }

        // The body starts transparent and 8 px lower. With no From value set, each animation runs
        // from these starting values: opacity over 230 ms and the slide over 290 ms, both easing
        // out.
        PaneBody.Opacity = 0;
        PaneMotion.Y = 8;
        var storyboard = new Storyboard();
        var opacity = new DoubleAnimation
        {
            To = 1,
            Duration = TimeSpan.FromMilliseconds(230),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(opacity, PaneBody);
        Storyboard.SetTargetProperty(opacity, "Opacity");
        storyboard.Children.Add(opacity);
        var translation = new DoubleAnimation
        {
            To = 0,
            Duration = TimeSpan.FromMilliseconds(290),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(translation, PaneMotion);
        Storyboard.SetTargetProperty(translation, "Y");
        storyboard.Children.Add(translation);
        _entranceStoryboard = storyboard;
        storyboard.Begin();
    }
}
