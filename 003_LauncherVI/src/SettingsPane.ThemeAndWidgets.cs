/*
 * Drives the theme-pack and widgets sections of the settings pane. UpdateThemePackControls
 * rebuilds the theme controls from the installed packs and the current appearance record, with
 * _themeControlsReady cleared so that the change events it triggers don't write anything back. The
 * theme handlers each commit a changed copy of the appearance record through Commit. The widget
 * settings are read from LauncherWidgetSettingsStore on each refresh and on each change, and are
 * never cached here. RefreshWidgetsPage sets the widget controls while _widgetsSyncing is raised,
 * and every user edit goes through a load, change, save cycle that then raises
 * WidgetsSettingsChanged. The two focus-stop methods return the controls that keyboard navigation
 * can reach in each section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Input;
using LauncherVI.Plugins;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using PointerRoutedEventArgs = Microsoft.UI.Xaml.Input.PointerRoutedEventArgs;
using LauncherVI.Updates;
using System.Globalization;
using System.Text.Json.Nodes;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;

namespace LauncherVI;

public sealed partial class SettingsPane : UserControl
{
    /// <summary>
    /// Rebuilds every theme control from _themePacks and _appearance. Assigning ItemsSource,
    /// SelectedValue, IsOn or the slider Value raises the handlers below, and with the flag false
    /// they return before calling Commit. The finally block sets the flag back to true even if a
    /// step throws.
    /// </summary>
    private void UpdateThemePackControls()
    {
        // If the combo box is still null, the method returns before it touches the ready flag.
        if (ActiveThemePackComboBox == null) return;
        _themeControlsReady = false;
        try
        {
            // The entry with an empty Id stands for "no theme pack". The selection handler turns
            // that empty Id back into null.
            var items = new List<ThemePackOption>
            {
                new(string.Empty, _text("themePackNone")),
            };
            items.AddRange(_themePacks.Select(theme => new ThemePackOption(theme.Id, theme.DisplayName)));
            ActiveThemePackComboBox.ItemsSource = items;
            // If the stored Id matches no installed pack, the combo box shows the empty "none"
            // entry. _appearance itself is left unchanged here.
            ActiveThemePackComboBox.SelectedValue = items.Any(option => option.Id == _appearance.ActiveThemePackId)
                ? _appearance.ActiveThemePackId
                : string.Empty;
            var selectedTheme = _themePacks.FirstOrDefault(theme => theme.Id == _appearance.ActiveThemePackId);
            // The intro toggle is enabled only when the pack has intro frames, an intro video or
            // layered scene playback. The preview button and the hasIntro flag in the selection
            // handler use the same test.
            ThemeIntroToggle.IsEnabled = selectedTheme != null
                && (selectedTheme.LauncherIntroFrames.Count > 0
                    || selectedTheme.LauncherIntroVideo != null
                    || selectedTheme.SupportsLayeredScenePlayback);
            // With no pack selected the toggle shows off, whatever flag is stored.
            ThemeIntroToggle.IsOn = selectedTheme != null && _appearance.UseLauncherIntro;
            ThemeColorOverrideToggle.IsEnabled = selectedTheme?.DanmakuAccent != null;
            ThemeColorOverrideToggle.IsOn = selectedTheme?.DanmakuAccent != null
                && _appearance.UseThemeColorOverride;
            ThemeLoadingToggle.IsEnabled = selectedTheme != null;
            ThemeLoadingToggle.IsOn = selectedTheme != null && _appearance.UseGameLoadingScreen;
            // The swatch and the color text appear only when the accent parses. An accent that is
            // present but can't be parsed falls to the else branch and shows the "none" text.
            if (selectedTheme?.DanmakuAccent is { } accent
                && LauncherPalette.TryParseColor(accent, out var accentColor))
            {
                ThemePackColorSwatch.Fill = Brush(accentColor);
                ThemePackColorSwatch.Visibility = Visibility.Visible;
                // The format culture follows the launcher language: "en" gives en-US, "ja" gives
                // ja-JP, and anything else, including a null _launcherText, gives the current
                // culture. The arguments are the color label and the accent in upper case.
                ThemePackColorValue.Text = string.Format(
                    _launcherText?.Language == "en"
                        ? CultureInfo.GetCultureInfo("en-US")
                        : _launcherText?.Language == "ja"
                            ? CultureInfo.GetCultureInfo("ja-JP")
                            : CultureInfo.CurrentCulture,
                    _text("themePackColorFormat"),
                    ThemePackColorLabel(selectedTheme.DanmakuColorId, selectedTheme.GameVariant),
                    accent.ToUpperInvariant());
                ThemePackColorValue.Visibility = Visibility.Visible;
            }
            else
            {
                ThemePackColorSwatch.Visibility = Visibility.Collapsed;
                ThemePackColorValue.Text = _text("themePackColorNone");
                // With no pack the color line is hidden. With a pack that has no usable accent, it
                // shows the "none" text.
                ThemePackColorValue.Visibility = selectedTheme == null
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }
            var soundOptions = new List<ThemeSoundOption>
            {
                new(string.Empty, _text("themeKeySoundOff")),
            };
            // Sound profiles are gathered from all installed packs, not just the active one. They
            // are grouped by ordinal ProfileId, so a profile shipped by two packs appears once,
            // labelled from the first pack's entry.
            soundOptions.AddRange(_themePacks
                .SelectMany(theme => theme.ButtonSounds)
                .GroupBy(sound => sound.ProfileId, StringComparer.Ordinal)
                .Select(group => new ThemeSoundOption(
                    group.Key,
                    SoundProfileLabel(group.First().ProfileLabel, group.Key))));
            // A saved profile that no pack offers any more gets its own "unavailable" entry. This
            // keeps the saved value shown instead of switching to the off entry without notice.
            if (!string.IsNullOrEmpty(_appearance.SelectedKeySoundProfileId)
                && soundOptions.All(option => option.Id != _appearance.SelectedKeySoundProfileId))
            {
                soundOptions.Add(new(
                    _appearance.SelectedKeySoundProfileId,
                    string.Format(_text("themeKeySoundUnavailableFormat"), _appearance.SelectedKeySoundProfileId)));
            }
            ThemeKeySoundComboBox.ItemsSource = soundOptions;
            // After that extra entry is added, this test fails only when the saved Id is null or
            // empty, and then the off entry is selected.
            ThemeKeySoundComboBox.SelectedValue = soundOptions.Any(option => option.Id == _appearance.SelectedKeySoundProfileId)
                ? _appearance.SelectedKeySoundProfileId
                : string.Empty;
            // The combo box stays enabled while a saved profile exists, even when no pack supplies
            // sounds, so the user can still choose off.
            ThemeKeySoundComboBox.IsEnabled = _themePacks.Any(theme => theme.ButtonSounds.Count > 0)
                || !string.IsNullOrEmpty(_appearance.SelectedKeySoundProfileId);
            ThemePackPreviewIntroButton.IsEnabled = selectedTheme != null
                && (selectedTheme.LauncherIntroFrames.Count > 0
                    || selectedTheme.LauncherIntroVideo != null
                    || selectedTheme.SupportsLayeredScenePlayback);
            ThemePackPreviewLoadingButton.IsEnabled = selectedTheme != null;
            ThemePackRemoveButton.IsEnabled = selectedTheme != null;
            // The stored percentage is clamped to 75–140 before it is shown; a stored 200, for
            // example, shows as 140. The ValueChanged handler that this assignment raises updates
            // the label but doesn't commit, because the flag is false.
            ThemeStatusBarScaleSlider.Value = Math.Clamp(
                _appearance.LoadingStatusBarScalePercent,
                75,
                140);
            ThemeStatusBarScaleValue.Text = string.Format(
                _text("themeStatusBarScaleFormat"),
                (int)ThemeStatusBarScaleSlider.Value);
            // The empty-state message is written only when the status text is blank, so any
            // message already there is kept. Tag records the text key used.
            if (_themePacks.Count == 0 && string.IsNullOrEmpty(ThemePackStatus.Text))
            {
                ThemePackStatus.Tag = "themePackEmpty";
                ThemePackStatus.Text = _text("themePackEmpty");
            }
            if (ThemePackStatus.Visibility != Visibility.Visible)
                ThemePackStatus.Visibility = Visibility.Visible;
            WorkshopControl.SetActiveThemeId(_appearance.ActiveThemePackId);
        }
        finally
        {
            _themeControlsReady = true;
        }
    }

    /// <summary>
    /// Turns the empty "none" Id into null and looks up the chosen pack. It then sets the intro,
    /// color and loading flags to whatever that pack supports, so switching packs turns on each
    /// feature the new pack offers and turns off the rest. A null SelectedValue and changes made
    /// during a rebuild are ignored.
    /// </summary>
    private void ActiveThemePackComboBox_SelectionChanged(object sender, SelectionChangedEventArgs args)
    {
        if (!_themeControlsReady || ActiveThemePackComboBox.SelectedValue is not string selectedId) return;
        var normalizedId = string.IsNullOrEmpty(selectedId) ? null : selectedId;
        var selectedTheme = _themePacks.FirstOrDefault(item => item.Id == normalizedId);
        var hasIntro = selectedTheme != null
            && (selectedTheme.LauncherIntroFrames.Count > 0
                || selectedTheme.LauncherIntroVideo != null
                || selectedTheme.SupportsLayeredScenePlayback);
        var hasColor = selectedTheme?.DanmakuAccent != null;
        // The loading flag depends on game-launch intro frames, loop frames or layered playback.
        // The loading toggle, by contrast, is enabled for any selected pack.
        var hasGameLaunch = selectedTheme != null && (selectedTheme.GameLaunchIntroFrames.Count > 0
            || selectedTheme.GameLaunchLoopFrames.Count > 0
            || selectedTheme.SupportsLayeredScenePlayback);
        ThemePackStatus.Text = string.Empty;
        Commit(_appearance with
        {
            ActiveThemePackId = normalizedId,
            UseLauncherIntro = hasIntro,
            UseThemeColorOverride = hasColor,
            UseGameLoadingScreen = hasGameLaunch,
        });
        // Rebuilding here makes the toggles show the flags just committed. The rebuild's own guard
        // stops this from recursing back into the handler.
        UpdateThemePackControls();
    }

    private void ThemeIntroToggle_Toggled(object sender, RoutedEventArgs args)
    {
        // Each toggle handler commits only its own field, and it is skipped while the rebuild is
        // assigning IsOn.
        if (!_themeControlsReady) return;
        Commit(_appearance with { UseLauncherIntro = ThemeIntroToggle.IsOn });
    }

    private void ThemeColorOverrideToggle_Toggled(object sender, RoutedEventArgs args)
    {
        if (!_themeControlsReady) return;
        Commit(_appearance with { UseThemeColorOverride = ThemeColorOverrideToggle.IsOn });
    }

    private void ThemeLoadingToggle_Toggled(object sender, RoutedEventArgs args)
    {
        if (!_themeControlsReady) return;
        Commit(_appearance with { UseGameLoadingScreen = ThemeLoadingToggle.IsOn });
    }

    private void ThemeKeySoundComboBox_SelectionChanged(object sender, SelectionChangedEventArgs args)
    {
        // An empty selection is stored as null, which the rebuild shows as the off entry.
        if (!_themeControlsReady || ThemeKeySoundComboBox.SelectedValue is not string selectedId)
            return;
        Commit(_appearance with
        {
            SelectedKeySoundProfileId = string.IsNullOrEmpty(selectedId) ? null : selectedId
        });
    }

    private void ThemeStatusBarScaleSlider_ValueChanged(
        object sender,
        RangeBaseValueChangedEventArgs args)
    {
        // Snaps the value to a multiple of 5, rounding midpoints away from zero, then clamps it.
        // For example, 92.5/5 = 18.5 rounds to 19, giving 95, and 72 gives 70, which is clamped to
        // 75.
        var percent = Math.Clamp(
            (int)Math.Round(args.NewValue / 5, MidpointRounding.AwayFromZero) * 5,
            75,
            140);
        ThemeStatusBarScaleValue.Text = string.Format(_text("themeStatusBarScaleFormat"), percent);
        // The label always updates. The commit is skipped during a rebuild, or when the snapped
        // value equals the stored one, so moving the slider within one step commits nothing.
        if (!_themeControlsReady || _appearance.LoadingStatusBarScalePercent == percent)
            return;
        Commit(_appearance with { LoadingStatusBarScalePercent = percent });
    }

    private void ThemePackInstallButton_Click(object sender, RoutedEventArgs args)
    {
        // The pane only raises these events; the listeners do the install, preview or uninstall
        // work.
        ThemePackInstallRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ThemePackPreviewIntroButton_Click(object sender, RoutedEventArgs args)
    {
        ThemePreviewRequested?.Invoke(LauncherThemePreviewKind.LauncherIntro);
    }

    private void ThemePackPreviewLoadingButton_Click(object sender, RoutedEventArgs args)
    {
        ThemePreviewRequested?.Invoke(LauncherThemePreviewKind.GameLoading);
    }

    private void ThemePackRemoveButton_Click(
        object sender,
        RoutedEventArgs args)
    {
        // Nothing is raised when no pack is selected.
        if (SelectedThemePack is { } theme)
            ThemePackUninstallRequested?.Invoke(theme.Id);
    }

    /// <summary>
    /// Known color Ids map to localized names. Any other Id is shown as it is, and a null Id falls
    /// back to the variant string.
    /// </summary>
    private string ThemePackColorLabel(string? colorId, string variant)
        => colorId switch
        {
            "liberty-city-yellow" => _text("styleLibertyCityYellow"),
            "los-santos-green" => _text("styleLosSantosGreen"),
            "vice-city-pink" => _text("styleViceCityPink"),
            _ => colorId ?? variant,
        };

    /// <summary>
    /// Known profile Ids map to localized text; any other Id uses the label the pack supplies.
    /// </summary>
    private string SoundProfileLabel(string label, string id)
        => id switch
        {
            "gta-iv" => _text("soundProfileGtaIv"),
            "gta-v" => _text("soundProfileGtaV"),
            "gta-vi" => _text("soundProfileGtaVi"),
            "vi-extracted" => _text("soundProfileViExtracted"),
            _ => label,
        };

    /// <summary>
    /// Both arguments are checked for null, but only the snapshot is passed on to UpdateControl.
    /// </summary>
    internal void SetUpdateSnapshot(UpdateUiSnapshot snapshot, Func<string, string> text)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(text);
        UpdateControl.SetState(snapshot);
    }

    /// <summary>
    /// Returns no stops unless the Updates category is the selected one. Otherwise it returns the
    /// update control's stops, followed by the port controls that are both enabled and visible, in
    /// that order.
    /// </summary>
    private Control[] UpdateFocusStops()
    {
        if (_selectedIndex != Array.IndexOf(_categories, UpdatesButton))
            return [];
        Control[] portControls =
        [
            PortAutoCheckToggle,
            PortAutoApplyToggle,
            PortIntervalComboBox,
            PortCheckNowButton,
            PortUpdateAllButton,
        ];
        return UpdateControl.FocusStops()
            .Concat(portControls.Where(control =>
                control.IsEnabled
                && control.Visibility == Visibility.Visible))
            .ToArray();
    }

    internal event EventHandler? WidgetsSettingsChanged;

    internal event EventHandler? WidgetsResetRequested;

    internal event EventHandler<LauncherDashboardCardsChangedEventArgs>? DashboardCardsChanged;

    private string WidgetText(string key, string fallback)
    {
        var value = _text(key);
        // A result equal to the key itself is treated as a missing translation, and the built-in
        // fallback text is used instead.
        return string.Equals(value, key, StringComparison.Ordinal) ? fallback : value;
    }

    /// <summary>
    /// Returns early while the lock label is still null. The automation names are copied from texts
    /// assigned just above, so they must come after those assignments to carry the localized
    /// wording. The method finishes by refreshing the widgets page.
    /// </summary>
    internal void ApplyWidgetsLocalization()
    {
        if (WidgetsLockLayoutLabel == null)
            return;
        WidgetsLockLayoutLabel.Text = WidgetText("widgetsLockLayout", "锁定排版");
        WidgetsLockLayoutDescription.Text = WidgetText("widgetsLockLayoutDescription", "锁定主页所有小组件位置，防止误触拖动");
        WidgetsResetLayoutButton.Content = WidgetText("widgetsResetLayout", "复位位置");
        BuiltInWidgetsHeading.Text = WidgetText("widgetsBuiltInHeading", "内置小组件");
        WidgetPlayabilityLabel.Text = WidgetText("widgetPlayabilityLabel", "PortWatch 可玩性榜单");
        WidgetPlayabilityDescription.Text = WidgetText("widgetPlayabilityDescription", "在主页显示各移植仓库的可玩性评分与最新状态");
        WidgetFpsLabel.Text = WidgetText("widgetFpsLabel", "仓库 FPS 估算");
        WidgetFpsDescription.Text = WidgetText("widgetFpsDescription", "根据当前选中的仓库估算本机帧率（仅在有数据时显示）");
        WidgetGpuOverrideLabel.Text = WidgetText("widgetGpuOverrideLabel", "手动指定显卡型号（留空自动检测）");
        WidgetGpuOverrideBox.PlaceholderText = WidgetText("widgetGpuOverridePlaceholder", "如 RTX 4070 / RX 7800 XT");
        PluginWidgetsHeading.Text = WidgetText("widgetsPluginHeading", "插件小组件");
        PluginWidgetsEmptyText.Text = WidgetText("widgetsPluginEmpty", "当前没有插件注册的小组件，启用提供小组件的插件后会自动显示在这里");
        DashboardCardsSettingsControl.ApplyLocalization(_text);
        AutomationProperties.SetName(WidgetsLockLayoutToggle, WidgetsLockLayoutLabel.Text);
        AutomationProperties.SetName(WidgetsResetLayoutButton, WidgetsResetLayoutButton.Content?.ToString() ?? string.Empty);
        AutomationProperties.SetName(WidgetPlayabilityToggle, WidgetPlayabilityLabel.Text);
        AutomationProperties.SetName(WidgetFpsToggle, WidgetFpsLabel.Text);
        AutomationProperties.SetLabeledBy(WidgetGpuOverrideBox, WidgetGpuOverrideLabel);
        RefreshWidgetsPage();
    }

    /// <summary>
    /// Reads fresh settings from the store and sets the controls while _widgetsSyncing is true, so
    /// their Toggled handlers don't save the same values back. The GPU box is assigned only when
    /// its text differs.
    /// </summary>
    internal void RefreshWidgetsPage()
    {
        if (WidgetsLockLayoutToggle == null)
            return;
        var settings = LauncherWidgetSettingsStore.Load();
        _widgetsSyncing = true;
        try
        {
            WidgetsLockLayoutToggle.IsOn = settings.LockLayout;
            WidgetPlayabilityToggle.IsOn = settings.EnablePlayability;
            WidgetFpsToggle.IsOn = settings.EnableFps;
            var gpu = settings.GpuOverride ?? string.Empty;
            if (!string.Equals(WidgetGpuOverrideBox.Text, gpu, StringComparison.Ordinal))
                WidgetGpuOverrideBox.Text = gpu;
        }
        finally
        {
            _widgetsSyncing = false;
        }
        // The plugin list is rebuilt from the same loaded settings, after the flag has been
        // cleared.
        RebuildPluginWidgetsList(settings);
    }

    internal void RebuildPluginWidgetsList()
    {
        RebuildPluginWidgetsList(LauncherWidgetSettingsStore.Load());
    }

    /// <summary>
    /// Clears the existing rows and the toggle list, then builds one card per plugin widget. A null
    /// plugin host counts as having no widgets, which shows the empty text.
    /// </summary>
    private void RebuildPluginWidgetsList(LauncherWidgetSettings settings)
    {
        if (PluginWidgetsList == null)
            return;
        PluginWidgetsList.Children.Clear();
        _pluginWidgetToggles.Clear();
        var widgets = _pluginHost?.AllWidgets().ToList()
                      ?? new List<(LoadedPlugin Plugin, WidgetDescriptor Widget)>();
        PluginWidgetsEmptyText.Visibility = widgets.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        if (widgets.Count == 0)
            return;
        var uiLanguage = _launcherText?.Language ?? string.Empty;
        var titleBrush = (Brush)Resources["TextBrush"];
        var subtitleBrush = (Brush)Resources["MutedBrush"];
        var lineBrush = (Brush)Resources["LineBrush"];
        var surfaceBrush = (Brush)Resources["SurfaceBrush"];
        foreach (var (plugin, widget) in widgets)
        {
            // The key joins the manifest Id and the widget Id with "/", for example
            // "plugin.a/clock". The same key is used to read the enabled state and to save it.
            var key = plugin.Manifest.Id + "/" + widget.Id;
            var title = PluginSettingText.Pick(widget.Titles, widget.Title, uiLanguage);
            // A blank localized title falls back to the widget Id, and a blank plugin name falls
            // back to the manifest Id.
            var displayTitle = string.IsNullOrWhiteSpace(title) ? widget.Id : title;
            var pluginName = string.IsNullOrWhiteSpace(plugin.Manifest.Name)
                ? plugin.Manifest.Id
                : plugin.Manifest.Name;
            var enabled = settings.IsPluginWidgetEnabled(key);
            var row = new Grid { ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star),
            });
            row.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto,
            });
            var labels = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            labels.Children.Add(new TextBlock
            {
                Text = displayTitle,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = titleBrush,
                TextWrapping = TextWrapping.Wrap,
            });
            labels.Children.Add(new TextBlock
            {
                Text = pluginName,
                FontSize = 12,
                Foreground = subtitleBrush,
                TextWrapping = TextWrapping.Wrap,
            });
            row.Children.Add(labels);
            Grid.SetColumn(labels, 0);
            // IsOn is set before the Toggled handler is attached, so building the list saves
            // nothing.
            var toggle = new ToggleSwitch
            {
                IsOn = enabled,
                OnContent = string.Empty,
                OffContent = string.Empty,
                MinWidth = 0,
                VerticalAlignment = VerticalAlignment.Center,
            };
            AutomationProperties.SetName(toggle, displayTitle + " (" + pluginName + ")");
            var capturedKey = key;
            toggle.Toggled += (_, _) =>
            {
                if (_widgetsSyncing)
                    return;
                // Reads the toggle's current IsOn and saves it through the load, change, save
                // cycle.
                SaveWidgetsSettings(current =>
                {
                    current.SetPluginWidgetEnabled(capturedKey, toggle.IsOn);
                });
            };
            row.Children.Add(toggle);
            Grid.SetColumn(toggle, 1);
            // These toggles are kept so that WidgetsFocusStops can include them. The list is
            // emptied at the start of each rebuild.
            _pluginWidgetToggles.Add(toggle);
            var card = new Border
            {
                Padding = new Thickness(12, 9, 12, 9),
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                BorderBrush = lineBrush,
                Background = surfaceBrush,
                Child = row,
            };
            LauncherCornerStyle.Sweep(card);
            PluginWidgetsList.Children.Add(card);
        }
    }

    /// <summary>
    /// The order is the focus order: fixed controls first, then plugin toggles, then dashboard card
    /// stops. Disabled or hidden controls are filtered out.
    /// </summary>
    private Control[] WidgetsFocusStops()
    {
        List<Control> controls =
        [
            WidgetsLockLayoutToggle,
            WidgetsResetLayoutButton,
            WidgetPlayabilityToggle,
            WidgetFpsToggle,
            WidgetGpuOverrideBox,
        ];
        controls.AddRange(_pluginWidgetToggles);
        controls.AddRange(DashboardCardsSettingsControl.FocusStops());
        return controls
            .Where(control => control.IsEnabled
                              && control.Visibility == Visibility.Visible)
            .ToArray();
    }

    /// <summary>
    /// Reloads the settings before applying the change, so each edit starts from what the store
    /// currently holds rather than an older copy. It then saves and notifies the listeners.
    /// </summary>
    private void SaveWidgetsSettings(Action<LauncherWidgetSettings> mutate)
    {
        var settings = LauncherWidgetSettingsStore.Load();
        mutate(settings);
        LauncherWidgetSettingsStore.Save(settings);
        WidgetsSettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void WidgetsLockLayoutToggle_Toggled(object sender, RoutedEventArgs args)
    {
        if (_widgetsSyncing)
            return;
        SaveWidgetsSettings(settings => settings.LockLayout = WidgetsLockLayoutToggle.IsOn);
    }

    private void WidgetsResetLayoutButton_Click(object sender, RoutedEventArgs args)
    {
        WidgetsResetRequested?.Invoke(this, EventArgs.Empty);
    }

    private void WidgetPlayabilityToggle_Toggled(object sender, RoutedEventArgs args)
    {
        if (_widgetsSyncing)
            return;
        SaveWidgetsSettings(settings => settings.EnablePlayability = WidgetPlayabilityToggle.IsOn);
    }

    private void WidgetFpsToggle_Toggled(object sender, RoutedEventArgs args)
    {
        if (_widgetsSyncing)
            return;
        SaveWidgetsSettings(settings => settings.EnableFps = WidgetFpsToggle.IsOn);
    }

    /// <summary>
    /// Trims the text and compares it ordinally with the stored value, treating null as empty. It
    /// returns without saving or raising the event when nothing changed, so a LostFocus that
    /// follows an Enter commit does no second save. A cleared box is saved as an empty string, not
    /// null.
    /// </summary>
    private void CommitGpuOverride()
    {
        if (_widgetsSyncing)
            return;
        var value = (WidgetGpuOverrideBox.Text ?? string.Empty).Trim();
        var settings = LauncherWidgetSettingsStore.Load();
        if (string.Equals(settings.GpuOverride ?? string.Empty, value, StringComparison.Ordinal))
            return;
        settings.GpuOverride = value;
        LauncherWidgetSettingsStore.Save(settings);
        WidgetsSettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void WidgetGpuOverrideBox_LostFocus(object sender, RoutedEventArgs args)
    {
        CommitGpuOverride();
    }

    private void WidgetGpuOverrideBox_KeyDown(object sender, KeyRoutedEventArgs args)
    {
        if (args.Key == VirtualKey.Enter)
        {
            // Only Enter is marked handled before committing; other keys pass through unchanged.
            args.Handled = true;
            CommitGpuOverride();
        }
    }
}
