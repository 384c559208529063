/*
 * Settings panel with three toggles that choose which dashboard cards are shown. The constructor
 * loads the saved preferences into the toggles while _loading is set, so the Toggled handler does
 * not save them back. After that, each toggle saves the full set of options, shows a status line
 * and raises OptionsChanged. The host supplies localized text and brushes, and asks for keyboard
 * focus targets and the staggered entrance animation.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace LauncherVI;

public sealed partial class LauncherDashboardCardsSettings : UserControl
{
    /// <summary>
    /// _optionCards, _optionToggles and _cardTranslations are parallel arrays: index 0 is progress,
    /// 1 is timeline and 2 is archive.
    /// </summary>
    private readonly Border[] _optionCards;
    private readonly ToggleSwitch[] _optionToggles;
    private readonly TranslateTransform _contentTranslation = new();
    private readonly TranslateTransform[] _cardTranslations =
    [
        new TranslateTransform(), new TranslateTransform(),
        new TranslateTransform()
    ];
    private LauncherDashboardCardOptions _options;
    /// <summary>
    /// Returns the key itself until ApplyLocalization supplies a lookup, so a status shown before
    /// then displays the raw key.
    /// </summary>
    private Func<string, string> _text = key => key;
    private Storyboard? _entranceStoryboard;
    private Storyboard? _statusStoryboard;
    private bool _loading;
    /// <summary>
    /// Recorded by AnimateEntrance and read by Option_Toggled to choose between an instant and an
    /// animated status.
    /// </summary>
    private bool _reduceMotion;

    public LauncherDashboardCardsSettings()
    {
        InitializeComponent();
        _optionCards =
        [
            ProgressOptionCard, TimelineOptionCard, ArchiveOptionCard
        ];
        _optionToggles =
        [
            ProgressToggle, TimelineToggle, ArchiveToggle
        ];
        // Each element gets its own transform instance so the storyboards can animate Y on it
        // directly.
        SettingsContent.RenderTransform = _contentTranslation;
        for (var index = 0; index < _optionCards.Length; index++)
            _optionCards[index].RenderTransform = _cardTranslations[index];
        _options = LauncherDashboardCardsPreferences.Load();
        _loading = true;
        ProgressToggle.IsOn = _options.ShowProjectProgress;
        TimelineToggle.IsOn = _options.ShowNewsTimeline;
        ArchiveToggle.IsOn = _options.ShowEngineeringArchive;
        _loading = false;
    }

    public event EventHandler<LauncherDashboardCardsChangedEventArgs>? OptionsChanged;

    internal Control[] FocusStops() => _optionToggles;

    /// <summary>
    /// Accessible names are copied from the titles after those titles are set, so screen readers
    /// announce the localized text.
    /// </summary>
    internal void ApplyLocalization(Func<string, string> text)
    {
        _text = text;
        SectionHeading.Text = text("dashboardCardsHeading");
        SectionDescription.Text = text("dashboardCardsDescription");

        ProgressOptionTitle.Text = text("dashboardProgress");
        ProgressOptionDescription.Text =
            text("dashboardProgressOptionDescription");
        TimelineOptionTitle.Text = text("dashboardTimeline");
        TimelineOptionDescription.Text =
            text("dashboardTimelineOptionDescription");
        ArchiveOptionTitle.Text = text("dashboardArchive");
        ArchiveOptionDescription.Text =
            text("dashboardArchiveOptionDescription");
        AutomationProperties.SetName(ProgressToggle, ProgressOptionTitle.Text);
        AutomationProperties.SetName(TimelineToggle, TimelineOptionTitle.Text);
        AutomationProperties.SetName(ArchiveToggle, ArchiveOptionTitle.Text);
    }

    internal void ApplyPalette(Brush card, Brush line, Brush title,
        Brush text, Brush muted, Brush accent, Brush accentSoft)
    {
        foreach (var option in _optionCards)
        {
            option.Background = card;
            option.BorderBrush = line;
        }
        SectionHeading.Foreground = title;
        ProgressOptionTitle.Foreground = text;
        TimelineOptionTitle.Foreground = text;
        ArchiveOptionTitle.Foreground = text;
        SectionDescription.Foreground = muted;
        ProgressOptionDescription.Foreground = muted;
        TimelineOptionDescription.Foreground = muted;
        ArchiveOptionDescription.Foreground = muted;
        SettingsStatus.Foreground = accent;
    }

    /// <summary>
    /// Walks up the visual tree from the focused element and stops at this control. Focus on a part
    /// inside a toggle therefore resolves to the toggle, and focus outside the panel gives null.
    /// </summary>
    internal Control? FindOption(object? focused)
    {
        for (DependencyObject? current = focused as DependencyObject;
             current is not null && current != this;
             current = VisualTreeHelper.GetParent(current))
        {
            if (current is Control control &&
                _optionToggles.Contains(control))
            {
                return control;
            }
        }
        return null;
    }

    /// <summary>
    /// There is no wrap-around: from the last toggle, direction +1 gives index 3 and returns null.
    /// An element that is not one of the toggles also gives null.
    /// </summary>
    internal Control? FindAdjacentOption(Control focused, int direction)
    {
        var index = Array.IndexOf(_optionToggles, focused);
        var destination = index + direction;
        return index < 0 || destination < 0 ||
            destination >= _optionToggles.Length
                ? null
                : _optionToggles[destination];
    }

    internal void AnimateEntrance(bool reduceMotion)
    {
        _reduceMotion = reduceMotion;
        // The previous storyboard is stopped first so a repeated entrance does not run two
        // animations on the same properties.
        StopEntrance();
        if (reduceMotion)
        {
            SettingsContent.Opacity = 1;
            _contentTranslation.Y = 0;
            for (var index = 0; index < _optionCards.Length; index++)
            {
                _optionCards[index].Opacity = 1;
                _cardTranslations[index].Y = 0;
            }
            return;
        }

        // Initial values are set before Begin so the content does not flash at full opacity before
        // the fade starts.
        SettingsContent.Opacity = 0;
        _contentTranslation.Y = 8;
        var storyboard = new Storyboard();
        AddAnimation(storyboard, SettingsContent, "Opacity", 0, 1, 0, 250, 0);
        AddAnimation(storyboard, _contentTranslation, "Y", 8, 0, 0, 320, 0);
        for (var index = 0; index < _optionCards.Length; index++)
        {
            _optionCards[index].Opacity = 0;
            _cardTranslations[index].Y = 7;
            // Cards start 45, 90 and 135 ms after the content. The last card finishes fading at
            // 365 ms and finishes moving at 415 ms.
            var delay = 45 + index * 45;
            AddAnimation(storyboard, _optionCards[index], "Opacity", 0, 1,
                delay, 230, delay);
            AddAnimation(storyboard, _cardTranslations[index], "Y", 7, 0,
                delay, 280, delay);
        }
        _entranceStoryboard = storyboard;
        storyboard.Begin();
    }

    private void Option_Toggled(object sender, RoutedEventArgs args)
    {
        // Guards against the toggles being set while the constructor loads preferences.
        if (_loading)
            return;
        // All three toggles are read, so every change saves a complete options record, not just
        // the one toggle that changed.
        _options = new LauncherDashboardCardOptions(ProgressToggle.IsOn,
            TimelineToggle.IsOn, ArchiveToggle.IsOn);
        var saved = LauncherDashboardCardsPreferences.Save(_options);
        SettingsStatus.Text = _text(saved
            ? "dashboardSettingsSaved"
            : "dashboardSettingsSaveUnavailable");
        SettingsStatus.Visibility = Visibility.Visible;
        if (_reduceMotion)
        {
            SettingsStatus.Opacity = 1;
        }
        else
        {
            // Any running status fade is stopped and the text restarts from transparent, so quick
            // repeated toggles replay the fade.
            _statusStoryboard?.Stop();
            SettingsStatus.Opacity = 0;
            var storyboard = new Storyboard();
            AddAnimation(storyboard, SettingsStatus, "Opacity", 0, 1, 0, 210, 0);
            _statusStoryboard = storyboard;
            storyboard.Begin();
        }
        // The event is raised even when saving failed, and the saved flag tells listeners which
        // case occurred.
        OptionsChanged?.Invoke(this,
            new LauncherDashboardCardsChangedEventArgs(_options, saved));
    }

    private static void AddAnimation(Storyboard storyboard,
        DependencyObject target, string property, double from, double to,
        int delayMilliseconds, int durationMilliseconds, int beginMilliseconds)
    {
        // The start delay comes only from beginMilliseconds. Every animation eases out with a
        // cubic curve.
        var animation = new DoubleAnimation
        {
            From = from,
            To = to,
            BeginTime = TimeSpan.FromMilliseconds(beginMilliseconds),
            Duration = TimeSpan.FromMilliseconds(durationMilliseconds),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(animation, target);
        Storyboard.SetTargetProperty(animation, property);
        storyboard.Children.Add(animation);
    }

    private void StopEntrance()
    {
        _entranceStoryboard?.Stop();
        _entranceStoryboard = null;
    }
}
