/*
 * Drives the port-update section of the settings pane, plus category navigation and theme-pack
 * status, from state that callers push in. User intent goes back out through events such as
 * PortUpdateApplyRequested, PortIntervalChanged and PortUpdateCheckRequested rather than being
 * acted on here. SetPortUpdateState redraws the whole update area from a check result and the
 * stored settings. SetPortUpdateProgress only patches the progress widgets during a running batch.
 * The _portUpdateReady flag is lowered while toggles and the interval box are set from code, so
 * their change handlers do not report those assignments back as user edits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using LauncherVI.Engine;
using LauncherVI.Updates;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics;
using Windows.Storage.Pickers;
using WinRT;

namespace LauncherVI;

public sealed partial class SettingsPane : UserControl
{
    /// <summary>
    /// Rebuilds the update list, summary, progress bar and buttons from scratch on each call. When
    /// working is true, Check Now, Update All and every row's Apply button are disabled.
    /// </summary>
    internal void SetPortUpdateState(UpdateCheckResult? result, UpdateSettings settings, bool working, string? progressNote, double? progressPercent)
    {
        _portUpdatesWorking = working;
        // Assigning IsOn and SelectedItem below raises Toggled and SelectionChanged. Each handler
        // returns early while this flag is false, so syncing the controls does not fire
        // PortAutoCheckChanged, PortAutoApplyChanged or PortIntervalChanged. The flag is set back
        // to true after the sync, whatever it was before.
        _portUpdateReady = false;

        PortAutoCheckToggle.IsOn = settings.AutoCheck;
        PortAutoApplyToggle.IsOn = settings.AutoApply;
        SelectInterval(settings.IntervalMinutes);
        _portUpdateReady = true;

        PortUpdateRing.IsActive = working;
        PortUpdateRing.Visibility = working ? Visibility.Visible : Visibility.Collapsed;
        PortCheckNowButton.IsEnabled = !working;
        // The bar is shown only when a percentage is supplied, so passing null hides it even while
        // working is true.
        PortUpdateProgressBar.Visibility = progressPercent.HasValue ? Visibility.Visible : Visibility.Collapsed;
        if (progressPercent is { } percent)
        {
            // Out-of-range input is pinned to the bar's scale, so 130 shows as 100 and -5 shows as
            // 0.
            PortUpdateProgressBar.Value = Math.Clamp(percent, 0, 100);
        }

        // A null result counts as zero updates, which hides Update All and takes the empty-text
        // branch below.
        var count = result?.Updates.Count ?? 0;
        PortUpdateAllButton.Visibility = count > 0 && !working ? Visibility.Visible : Visibility.Collapsed;
        PortUpdateAllButton.IsEnabled = count > 0 && !working;

        // A non-empty progress note takes precedence over the formatted summary. If the note is
        // empty and there is no result, the summary text is left blank.
        var summary = progressNote ?? "";
        if (summary.Length == 0 && result is not null)
        {
            summary = string.Format(_text("portUpdateSummaryFormat"), count, result.CheckedCount,
                DescribeCheckedAt(result.CheckedAt));
        }
        PortUpdateSummaryText.Text = summary;

        PortUpdatesPanel.Children.Clear();
        PortUpdateEmptyText.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (count == 0)
        {
            // Precedence for the empty message: "checking" while working, then "never checked"
            // when no result exists, otherwise "none found".
            PortUpdateEmptyText.Text = working
                ? _text("portUpdateChecking")
                : result is null
                    ? _text("portUpdateNeverChecked")
                    : _text("portUpdateNone");
            return;
        }

        // The null-forgiving operator holds here, because count > 0 can only come from a non-null
        // result.
        foreach (var update in result!.Updates)
        {
            PortUpdatesPanel.Children.Add(BuildPortUpdateRow(update, working));
        }
    }

    /// <summary>
    /// Updates only the progress widgets and leaves the rows as they were last built. Both buttons
    /// are disabled here and stay disabled until SetPortUpdateState runs again with working false.
    /// </summary>
    internal void SetPortUpdateProgress(int total, int done, string note)
    {
        _portUpdateTotal = total;
        _portUpdateDone = done;
        PortUpdateRing.IsActive = true;
        PortUpdateRing.Visibility = Visibility.Visible;
        PortUpdateProgressBar.Visibility = Visibility.Visible;
        // Percentage of items done; for example, total 4 and done 3 gives 75. A total of zero or
        // less shows 0 instead of dividing by zero.
        PortUpdateProgressBar.Value = total <= 0 ? 0 : Math.Clamp(done * 100.0 / total, 0, 100);
        PortUpdateSummaryText.Text = note;
        PortCheckNowButton.IsEnabled = false;
        PortUpdateAllButton.IsEnabled = false;
    }

    /// <summary>
    /// Builds one card per candidate: a two-column grid with the name, version and repo text
    /// stacked on the left and an Apply button sized to its content on the right.
    /// </summary>
    private FrameworkElement BuildPortUpdateRow(UpdateCandidate update, bool working)
    {
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var info = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        // An empty title falls back to the repo, and that name is also used in the button's
        // accessible name.
        var name = update.Title.Length > 0 ? update.Title : update.Repo;
        info.Children.Add(new TextBlock
        {
            Text = name,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = RowBrush(_portRowText, "TextBrush", Windows.UI.Color.FromArgb(255, 48, 33, 45)),
            TextWrapping = TextWrapping.Wrap
        });

        // Display labels are preferred over raw version strings. When no latest value exists, only
        // the current one is shown, without the version format.
        var current = update.CurrentLabel.Length > 0 ? update.CurrentLabel : update.CurrentVersion;
        var latest = update.LatestLabel.Length > 0 ? update.LatestLabel : update.LatestVersion;
        var versions = latest.Length > 0
            ? string.Format(_text("portUpdateVersionFormat"), current, latest)
            : current;
        if (update.AssetSize > 0)
        {
            // A positive asset size is appended after a middle dot. A size of zero or less adds
            // nothing.
            versions += " · " + LauncherPaths.FormatBytes(update.AssetSize);
        }

        info.Children.Add(new TextBlock
        {
            Text = versions,
            FontSize = 11,
            Foreground = RowBrush(_portRowMuted, "MutedBrush", Windows.UI.Color.FromArgb(255, 115, 88, 105)),
            TextWrapping = TextWrapping.Wrap
        });

        info.Children.Add(new TextBlock
        {
            Text = update.Repo,
            FontSize = 10,
            Opacity = 0.75,
            Foreground = RowBrush(_portRowMuted, "MutedBrush", Windows.UI.Color.FromArgb(255, 115, 88, 105)),
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        Grid.SetColumn(info, 0);
        row.Children.Add(info);

        var apply = new Button
        {
            Content = _text("portUpdateApply"),
            MinHeight = 32,
            Padding = new Thickness(12, 4, 12, 4),
            CornerRadius = new CornerRadius(5),
            BorderThickness = new Thickness(0),
            Background = RowBrush(_portRowAccentSoft, "AccentSoftBrush", Windows.UI.Color.FromArgb(255, 249, 230, 238)),
            Foreground = RowBrush(_portRowAccent, "OnAccentSoftBrush", Windows.UI.Color.FromArgb(255, 48, 33, 45)),
            IsEnabled = !working,
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(apply, _text("portUpdateApply") + " · " + name);
        // The repo is copied into a local so each button's handler raises the event with its own
        // row's repo.
        var repo = update.Repo;
        apply.Click += (_, _) => PortUpdateApplyRequested?.Invoke(repo);
        Grid.SetColumn(apply, 1);
        row.Children.Add(apply);

        var card = new Border
        {
            Padding = new Thickness(11, 8, 9, 8),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            BorderBrush = RowBrush(_portRowLine, "LineBrush", Windows.UI.Color.FromArgb(255, 230, 203, 214)),
            Background = RowBrush(_portRowSurface, "SurfaceBrush", Colors.White),
            Child = row
        };
        LauncherCornerStyle.Apply(apply, Microsoft.UI.Xaml.Controls.Control.CornerRadiusProperty,
            new CornerRadius(5));
        LauncherCornerStyle.Sweep(card);
        return card;
    }

    /// <summary>
    /// Selects the combo item whose numeric Tag is nearest to minutes, starting from 60. Items with
    /// no tag or a non-numeric tag are skipped. For tags 15/30/60/120: 100 selects 120 (distance 20
    /// beats 40), while 45 keeps 60, because 30 ties at distance 15 and only a strictly closer
    /// value replaces best.
    /// </summary>
    private void SelectInterval(int minutes)
    {
        var best = 60;
        foreach (var item in PortIntervalComboBox.Items)
        {
            if (item is not ComboBoxItem combo || combo.Tag is not string tag)
            {
                continue;
            }

            if (!int.TryParse(tag, out var candidate))
            {
                continue;
            }

            if (candidate == minutes || Math.Abs(candidate - minutes) < Math.Abs(best - minutes))
            {
                best = candidate;
            }
        }

        // A second pass selects the first item whose tag equals the winner. If no item carries
        // that value, for example 60 when no item is tagged 60, the current selection is left
        // unchanged.
        foreach (var item in PortIntervalComboBox.Items)
        {
            if (item is ComboBoxItem combo && combo.Tag is string tag && int.TryParse(tag, out var candidate)
                && candidate == best)
            {
                PortIntervalComboBox.SelectedItem = item;
                return;
            }
        }
    }

    /// <summary>
    /// Turns the stored check time into local display text. An empty input gives an empty string,
    /// and unparseable text is returned unchanged.
    /// </summary>
    private static string DescribeCheckedAt(string value)
    {
        if (value.Length == 0)
        {
            return "";
        }

        // A string without an offset is read as UTC, and AdjustToUniversal marks the result as
        // UTC, so ToLocalTime below shifts it into the user's zone.
        if (!DateTime.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed))
        {
            return value;
        }

        return parsed.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture);
    }

    internal void ApplyPortUpdateLocalization()
    {
        PortUpdateOptionsLabel.Text = _text("portUpdateOptions");
        PortAutoCheckLabel.Text = _text("portAutoCheck");
        PortAutoApplyLabel.Text = _text("portAutoApply");
        PortIntervalLabel.Text = _text("portCheckInterval");
        PortUpdateListLabel.Text = _text("portUpdateList");
        PortCheckNowButton.Content = _text("portCheckNow");
        PortUpdateAllButton.Content = _text("portUpdateAll");

        // Each interval item's text is rebuilt from its Tag through the localized format. An item
        // without a string tag gets an empty value inserted.
        for (var index = 0; index < PortIntervalComboBox.Items.Count; index++)
        {
            if (PortIntervalComboBox.Items[index] is not ComboBoxItem combo)
            {
                continue;
            }

            var raw = combo.Tag as string ?? "";
            combo.Content = string.Format(_text("portIntervalFormat"), raw);
        }

        AutomationProperties.SetName(PortAutoCheckToggle, _text("portAutoCheck"));
        AutomationProperties.SetName(PortAutoApplyToggle, _text("portAutoApply"));
        AutomationProperties.SetName(PortIntervalComboBox, _text("portCheckInterval"));
        AutomationProperties.SetName(PortCheckNowButton, _text("portCheckNow"));
        AutomationProperties.SetName(PortUpdateAllButton, _text("portUpdateAll"));
    }

    /// <summary>
    /// The ready check skips events caused by SetPortUpdateState assigning IsOn from settings.
    /// </summary>
    private void PortAutoCheckToggle_Toggled(object sender, RoutedEventArgs args)
    {
        if (!_portUpdateReady)
        {
            return;
        }

        PortAutoCheckChanged?.Invoke(PortAutoCheckToggle.IsOn);
    }

    private void PortAutoApplyToggle_Toggled(object sender, RoutedEventArgs args)
    {
        if (!_portUpdateReady)
        {
            return;
        }

        PortAutoApplyChanged?.Invoke(PortAutoApplyToggle.IsOn);
    }

    private void PortIntervalComboBox_SelectionChanged(object sender, SelectionChangedEventArgs args)
    {
        if (!_portUpdateReady)
        {
            return;
        }

        // A selection without a numeric string tag is ignored, so no interval event is raised for
        // it.
        if (PortIntervalComboBox.SelectedItem is not ComboBoxItem { Tag: string tag }
            || !int.TryParse(tag, out var minutes))
        {
            return;
        }

        PortIntervalChanged?.Invoke(minutes);
    }

    private void PortCheckNowButton_Click(object sender, RoutedEventArgs args)
    {
        PortUpdateCheckRequested?.Invoke(this, EventArgs.Empty);
    }

    private void PortUpdateAllButton_Click(object sender, RoutedEventArgs args)
    {
        PortUpdateApplyAllRequested?.Invoke(this, EventArgs.Empty);
    }

    internal event Action<string>? WorkshopRepositoryPickerRequested;

    /// <summary>
    /// True only while the pane is open and not in the middle of closing.
    /// </summary>
    internal bool IsOpenAndActive => _isOpen && !_isClosing;

    internal void SelectAccountCategory()
    {
        OpenProtocolCategory(AccountButton);
    }

    internal void SelectRepositoryCategory()
    {
        OpenProtocolCategory(RepositoryButton);
    }

    internal void SelectPersonalizationCategory()
    {
        OpenProtocolCategory(PersonalizationButton);
    }

    internal void SelectPluginsCategory()
    {
        OpenProtocolCategory(PluginsButton);
    }

    internal void SelectModsCategory()
    {
        OpenProtocolCategory(ModsButton);
    }

    internal void SelectWorkshopCategory()
    {
        OpenProtocolCategory(WorkshopButton);
    }

    /// <summary>
    /// The kind filter is applied after the workshop category is opened.
    /// </summary>
    internal void OpenWorkshopCategoryFiltered(string kind)
    {
        SelectWorkshopCategory();
        WorkshopControl.SetKindFilter(kind);
    }

    internal Task FocusWorkshopItemAsync(string kind, string id)
    {
        SelectWorkshopCategory();
        return WorkshopControl.FocusItemAsync(kind, id);
    }

    internal void RefreshWorkshopState()
    {
        WorkshopControl.OnOpened();
    }

    internal void SelectGameDirectoryCategory()
    {
        OpenProtocolCategory(GameDirectoryButton);
    }

    /// <summary>
    /// Opens a category by its button's position in _categories, without animation. A button that
    /// is not in that array is ignored.
    /// </summary>
    private void OpenProtocolCategory(Button categoryButton)
    {
        var index = Array.IndexOf(_categories, categoryButton);
        if (index < 0)
        {
            return;
        }

        SelectCategory(index);
        OpenCategoryPage(index, animate: false);
    }

    internal event EventHandler? ThemePackInstallRequested;
    internal event Action<LauncherThemePreviewKind>? ThemePreviewRequested;
    internal event Action<string>? ThemePackUninstallRequested;
    internal event EventHandler? ThemePackStoreInstalled;

    /// <summary>
    /// The first installed pack whose id matches the active id, or null when none matches.
    /// </summary>
    internal LauncherThemePack? SelectedThemePack =>
        _themePacks.FirstOrDefault(theme => theme.Id == _appearance.ActiveThemePackId);

    internal void InitializeThemeStore(LauncherThemePackStore store, CancellationToken lifetime)
    {
        WorkshopControl.InitializeThemeStore(store, lifetime);
    }

    private void ThemePackOpenWorkshopButton_Click(object sender, RoutedEventArgs args)
    {
        OpenWorkshopCategoryFiltered("theme");
    }

    /// <summary>
    /// Requests from the workshop store are ignored until the theme controls are ready, and also
    /// when the id is empty or not installed. Otherwise the change goes through the combo box
    /// selection.
    /// </summary>
    private void ThemeStoreSetActiveRequested(string id)
    {
        if (!_themeControlsReady || string.IsNullOrEmpty(id))
        {
            return;
        }

        if (!_themePacks.Any(theme => theme.Id == id))
        {
            return;
        }

        ActiveThemePackComboBox.SelectedValue = id;
    }

    internal void SetThemePacks(IReadOnlyList<LauncherThemePack> themePacks)
    {
        // A null list is stored as empty, so later lookups such as SelectedThemePack need no null
        // checks.
        _themePacks = themePacks ?? Array.Empty<LauncherThemePack>();
        WorkshopControl.SetActiveThemeId(_appearance.ActiveThemePackId);
        UpdateThemePackControls();
    }

    internal void SetThemePackStatus(string message, bool isError = false)
    {
        // Any fade still running is stopped and dropped first, so a newer message is not left
        // half-transparent by an older animation.
        _themePackStatusStoryboard?.Stop();
        _themePackStatusStoryboard = null;

        ThemePackStatus.Text = message;
        // The fixed error color is skipped in high contrast, and the accent resource is used
        // instead.
        if (isError && !_highContrast && LauncherPalette.TryParseColor("#B42318", out var color))
        {
            ThemePackStatus.Foreground = Brush(color);
        }
        else
        {
            ThemePackStatus.Foreground = (SolidColorBrush)Resources["AccentStrongBrush"];
        }
        ThemePackStatus.Visibility = Visibility.Visible;

        // With reduced motion, or while the pane is closed, the text appears at full opacity at
        // once.
        if (_reduceMotion || !_isOpen)
        {
            ThemePackStatus.Opacity = 1;
            return;
        }

        ThemePackStatus.Opacity = 0;
        var storyboard = new Storyboard();
        var animation = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(200),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(animation, ThemePackStatus);
        Storyboard.SetTargetProperty(animation, nameof(UIElement.Opacity));
        storyboard.Children.Add(animation);
        _themePackStatusStoryboard = storyboard;
        storyboard.Completed += (_, _) =>
        {
            // A newer call may have replaced this storyboard, and then this older completion must
            // not clear the newer reference.
            if (!ReferenceEquals(_themePackStatusStoryboard, storyboard))
            {
                return;
            }

            ThemePackStatus.Opacity = 1;
            _themePackStatusStoryboard = null;
            // The base opacity is set to 1 before Stop, because stopping a storyboard returns the
            // property to its base value.
            storyboard.Stop();
        };
        storyboard.Begin();
    }

    private void ApplyThemePackLabels()
    {
        ThemePacksHeading.Text = _text("themePacksHeading");
        ThemePacksDescription.Text = _text("themePacksDescription");
        ThemePackLabel.Text = _text("themePackLabel");
        ThemeGroupsLabel.Text = _text("themeGroupsLabel");
        ThemeIntroToggle.Header = _text("themeIntroGroup");
        ThemeColorOverrideToggle.Header = _text("themeColorOverrideGroup");
        ThemeLoadingToggle.Header = _text("themeLoadingGroup");
        // Chained assignment gives all three group toggles the same on and off text.
        ThemeIntroToggle.OnContent = ThemeColorOverrideToggle.OnContent =
            ThemeLoadingToggle.OnContent = _text("themeGroupOn");
        ThemeIntroToggle.OffContent = ThemeColorOverrideToggle.OffContent =
            ThemeLoadingToggle.OffContent = _text("themeGroupOff");
        ThemePackInstallButton.Content = _text("themePackInstall");
        ThemePackPreviewIntroButton.Content = _text("themePackPreviewLauncher");
        ThemePackPreviewLoadingButton.Content = _text("themePackPreviewGame");
        ThemePackRemoveButton.Content = _text("themePackRemove");
        ThemeKeySoundLabel.Text = _text("themeKeySound");
        ThemeSoundDescription.Text = _text("themeSoundDescription");
        ThemeStatusBarScaleLabel.Text = _text("themeStatusBarScale");
        AutomationProperties.SetLabeledBy(ActiveThemePackComboBox, ThemePackLabel);
        AutomationProperties.SetLabeledBy(ThemeKeySoundComboBox, ThemeKeySoundLabel);
        AutomationProperties.SetLabeledBy(ThemeStatusBarScaleSlider, ThemeStatusBarScaleLabel);
        AutomationProperties.SetName(ThemePackColorSwatch, _text("themePackLabel"));
        // The dependent theme controls are refreshed after the labels change.
        UpdateThemePackControls();
    }
}
