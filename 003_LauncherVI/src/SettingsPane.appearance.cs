/*
 * Localizes and synchronizes the settings pane's appearance, account, tray and rail controls.
 * SetCategoryText and UpdateAppearanceLabels push strings from _text into labels, combo box items
 * and automation names. UpdateAppearanceControls copies the _appearance record into the control
 * selections. The _appearanceReady flag is cleared while controls are set from code, so the change
 * handlers, which commit a modified copy of _appearance through Commit, ignore those echoes;
 * _trayCloseSyncing plays the same role for the tray close box. SetPaletteResources retints
 * existing brushes from a LauncherPalette and hands the detail accents to TintDetailResource for
 * ContentArea's own resources.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Linq;
using Windows.UI;

namespace LauncherVI;

public sealed partial class SettingsPane
{
    /// <summary>
    /// Refreshes the pane's localized strings from _text. The child controls that need
    /// _launcherText are skipped while it is null, but RepositorySettingsControl still receives
    /// _text.
    /// </summary>
    private void SetCategoryText()
    {
        if (_launcherText != null) ConnectionSettingsControl.ApplyLocalization(_launcherText);
        if (_launcherText != null) RepositorySettingsControl.ApplyLanguage(_launcherText.Language);
        RepositorySettingsControl.ApplyLocalization(_text);
        if (_launcherText != null) RepositoryManageControl.ApplyLocalization(_launcherText);
        CategoryGroupBasics.Text = _text("settingsGroupBasics");
        CategoryGroupGame.Text = _text("settingsGroupGame");
        CategoryGroupDeploy.Text = _text("settingsGroupLauncher");
        // Each category's Tag holds its text key. The translated name goes to both the visible
        // text and the automation name, so _categoryTexts must line up index for index with
        // _categories.
        for (var index = 0; index < _categories.Length; index++)
        {
            var name = _text((string)_categories[index].Tag);
            _categoryTexts[index].Text = name;
            AutomationProperties.SetName(_categories[index], name);
        }

        // A negative _selectedIndex means no category is open, so the button is named close;
        // otherwise it is named back and the heading shows the selected category's name.
        AutomationProperties.SetName(BackButton, _text(_selectedIndex < 0 ? "close" : "back"));
        if (_selectedIndex >= 0) CategoryHeading.Text = _text((string)_categories[_selectedIndex].Tag);
        UsernameLabel.Text = _text("accountUsername");
        UidLabel.Text = _text("accountUid");
        RankLabel.Text = _text("accountRank");
        AccountDanmakuStyleLabel.Text = _text("accountDanmakuStyle");
        AccountLauncherAccentLabel.Text = _text("accountLauncherAccent");
        AccountLauncherAccentSaveStatus.Text = _text("appearanceSaveUnavailable");
        AutomationProperties.SetLabeledBy(AccountLauncherAccentComboBox, AccountLauncherAccentLabel);
        OpenAuthorizationText.Text = _text("accountOpenPage");
        AuthorizationPageHint.Text = _text("accountOpenHint");
        AutomationProperties.SetName(OpenAuthorizationButton, OpenAuthorizationText.Text);
        AboutVersionLabel.Text = _text("aboutVersion");
        UpdateLanguageControls();
        ApplyWidgetsLocalization();
        SettingsRailLabel.Text = _text("settingsRailLabel");
        SettingsRailDescription.Text = _text("settingsRailDescription");
        TrayCloseLabel.Text = _text("settingsTrayCloseLabel");
        TrayCloseOptionAsk.Content = _text("settingsTrayCloseAsk");
        TrayCloseOptionTray.Content = _text("settingsTrayCloseTray");
        TrayCloseOptionExit.Content = _text("settingsTrayCloseExit");
        AutomationProperties.SetName(TrayCloseComboBox, _text("settingsTrayCloseLabel"));
        SettingsRailPagesHeading.Text = _text("settingsRailPages");
        RailGeneralCheckBox.Content = _text("general");
        RailAccountCheckBox.Content = _text("account");
        RailPersonalizationCheckBox.Content = _text("personalization");
        RailWidgetsCheckBox.Content = WidgetText("widgets", "小组件");
        RailConnectionCheckBox.Content = _text("connection");
        RailGameDirectoryCheckBox.Content = _text("gameDirectory");
        RailLaunchParamsCheckBox.Content = _text("launchParams");
        RailSavesCheckBox.Content = _text("savesSection");
        RailPrecompileCheckBox.Content = _text("precompile");
        RailModsCheckBox.Content = _text("modsSection");
        RailUpdatesCheckBox.Content = _text("updates");
        RailWorkshopCheckBox.Content = _text("workshopSection");
        RailAboutCheckBox.Content = _text("about");
        AutomationProperties.SetName(SettingsRailToggle, _text("settingsRailToggle"));
        // Runs after every rail box's content is set, so each automation name mirrors its freshly
        // localized content; null content gives an empty name.
        foreach (var checkBox in SettingsRailPageCheckBoxes()) AutomationProperties.SetName(checkBox, checkBox.Content?.ToString() ?? string.Empty);
        AboutVersionValue.Text = LauncherBuildInfo.DisplayVersion;
        RefreshAccountContent();
        // Set last, so _categoryTextSource changes only after every label above has been refreshed
        // from this source.
        _categoryTextSource = _text;
    }

    /// <summary>
    /// Returns early when the swatch is absent. The limited badge shows only when a style exists
    /// and Limited is true. The swatch uses the style's Accent when TryParseColor accepts it;
    /// otherwise it uses the CardBrush resource.
    /// </summary>
    private void UpdateAccountDanmakuStyle()
    {
        if (AccountDanmakuStyleSwatch is null) return;
        AccountDanmakuStyleLimited.Text = _text("styleLimited");
        AccountDanmakuStyleLimited.Visibility = _accountDanmakuStyle?.Limited is true
            ? Visibility.Visible
            : Visibility.Collapsed;
        AccountDanmakuStyleSwatch.Fill = _accountDanmakuStyle is not null
            && LauncherPalette.TryParseColor(_accountDanmakuStyle.Accent, out var color)
                ? Brush(color)
                : (Brush)Resources["CardBrush"];
        AccountDanmakuStyleSwatch.Visibility = _accountDanmakuStyle is null
            ? Visibility.Collapsed
            : Visibility.Visible;
        // With no style, the text tells signed out (_nickname null) apart from signed in without a
        // style. A style whose LabelKey is null also reads as unavailable.
        AccountDanmakuStyleValue.Text = _accountDanmakuStyle is null
            ? _text(_nickname is null ? "styleSignIn" : "styleUnavailable")
            : _text(_accountDanmakuStyle.LabelKey ?? "styleUnavailable");
    }

    /// <summary>
    /// Localizes the appearance labels and combo box items and ties each combo box to its label for
    /// screen readers. It then rebuilds the accent options, the description and the theme pack
    /// labels.
    /// </summary>
    private void UpdateAppearanceLabels()
    {
        ThemeColorLabel.Text = _text("appearanceAccountThemeColor");
        ThemeLabel.Text = _text("appearanceTheme");
        WindowStyleLabel.Text = _text("appearanceWindowStyle");
        MotionEffectsLabel.Text = _text("appearanceMotionEffects");
        MotionEffectsDescription.Text = _text("appearanceMotionEffectsDescription");
        MaterialLabel.Text = _text("appearanceMaterial");
        ScaleLabel.Text = _text("appearanceScale");
        WindowRatioLabel.Text = _text("appearanceWindowRatio");
        WindowRatioFreeItem.Content = WidgetText("appearanceWindowRatioFree", "自由");
        RememberWindowBoundsLabel.Text = WidgetText("settingsRememberWindowBounds", "记住上次窗口大小与位置");
        RememberWindowBoundsDescription.Text = WidgetText("settingsRememberWindowBoundsDescription", "下次启动时恢复上次关闭前的窗口尺寸与屏幕位置");
        AutomationProperties.SetLabeledBy(ThemeColorComboBox, ThemeColorLabel);
        AutomationProperties.SetLabeledBy(ThemeComboBox, ThemeLabel);
        AutomationProperties.SetLabeledBy(WindowStyleComboBox, WindowStyleLabel);
        AutomationProperties.SetLabeledBy(MotionEffectsComboBox, MotionEffectsLabel);
        AutomationProperties.SetLabeledBy(MaterialComboBox, MaterialLabel);
        AutomationProperties.SetLabeledBy(UiScaleModeComboBox, ScaleLabel);
        AutomationProperties.SetName(UiScaleNumberBox, _text("appearanceScalePercent"));
        AutomationProperties.SetLabeledBy(WindowRatioComboBox, WindowRatioLabel);
        AutomationProperties.SetName(RememberWindowBoundsToggle, RememberWindowBoundsLabel.Text);
        // SetItemText maps keys by position, so each array must follow the item order in the
        // markup. UpdateAppearanceControls relies on the same order: Light is 0, Dark is 1 and
        // System is 2.
        SetItemText(ThemeComboBox, ["appearanceLight", "appearanceDark", "appearanceSystem"]);
        ApplyThemeColorOptions();
        ApplyPersonalizationDescription();
        // Both items share one key but also pass literal fallbacks, so they always read "Windows
        // 10" and "Windows 11" whatever the language.
        SetItemText(WindowStyleComboBox, ["appearanceWindowStyle", "appearanceWindowStyle"], ["Windows 10", "Windows 11"]);
        SetItemText(MaterialComboBox, ["appearanceMica", "appearanceMicaAlt", "appearanceAcrylicThin", "appearanceAcrylicBase", "appearanceSolid"]);
        SetItemText(MotionEffectsComboBox, ["appearanceMotionFull", "appearanceMotionSpeed"]);
        SetItemText(UiScaleModeComboBox, ["appearanceSystem", "appearanceAdaptive", "appearanceCustom"]);
        ApplyThemePackLabels();
    }

    /// <summary>
    /// Hides the description when _text returns null, an empty string, or exactly the key string
    /// itself. Otherwise it shows the returned text.
    /// </summary>
    private void ApplyPersonalizationDescription()
    {
        if (PersonalizationDescription is null) return;
        var value = _text("personalizationDescription");
        var visible = value is { Length: > 0 }
            && !string.Equals(value, "personalizationDescription", StringComparison.Ordinal);
        PersonalizationDescription.Text = visible ? value : string.Empty;
        PersonalizationDescription.Visibility = visible
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// The first option has an empty id and the follow-current label. The presets follow in
    /// AccentPresetIds order, each labelled through LauncherPreferenceLabels.Color.
    /// </summary>
    private LauncherPreferenceOption[] ThemeColorOptions() => [
        new(string.Empty, _text("launcherAccentFollowCurrent")),
        .. LauncherPalette.AccentPresetIds.Select(id => new LauncherPreferenceOption(id, _text(LauncherPreferenceLabels.Color(id))))
    ];

    /// <summary>
    /// Rebuilds both accent combo boxes from one shared option array. The flag is cleared so that
    /// selection changes raised by replacing ItemsSource and SelectedValue don't commit. The
    /// finally block restores the prior value, so a caller that had already cleared the flag, such
    /// as UpdateAppearanceControls, keeps it cleared.
    /// </summary>
    private void ApplyThemeColorOptions()
    {
        var ready = _appearanceReady;
        _appearanceReady = false;
        try
        {
            var options = ThemeColorOptions();
            // A null LauncherAccentId becomes the empty id, which selects the follow-current
            // option.
            var selected = _appearance.LauncherAccentId ?? string.Empty;
            ThemeColorComboBox.ItemsSource = AccountLauncherAccentComboBox.ItemsSource = options;
            ThemeColorComboBox.SelectedValue = AccountLauncherAccentComboBox.SelectedValue = selected;
        }
        finally
        {
            _appearanceReady = ready;
        }
    }

    /// <summary>
    /// Callers treat each box's Tag as the page id. SettingsRailPage_Changed builds the pinned list
    /// in this array's order.
    /// </summary>
    private CheckBox[] SettingsRailPageCheckBoxes() =>
        [
            RailGeneralCheckBox,
            RailAccountCheckBox,
            RailPersonalizationCheckBox,
            RailWidgetsCheckBox,
            RailConnectionCheckBox,
            RailGameDirectoryCheckBox,
            RailLaunchParamsCheckBox,
            RailSavesCheckBox,
            RailPrecompileCheckBox,
            RailModsCheckBox,
            RailUpdatesCheckBox,
            RailWorkshopCheckBox,
            RailAboutCheckBox
        ];

    /// <summary>
    /// Like the other handlers here, it ignores changes made while _appearanceReady is false.
    /// Otherwise it commits a copy of _appearance with one property changed.
    /// </summary>
    private void SettingsRailToggle_Toggled(object sender, RoutedEventArgs args)
    {
        if (_appearanceReady) Commit(_appearance with { EnableSettingsRail = SettingsRailToggle.IsOn });
    }

    private void RememberWindowBoundsToggle_Toggled(object sender, RoutedEventArgs args)
    {
        if (_appearanceReady) Commit(_appearance with { RememberWindowBounds = RememberWindowBoundsToggle.IsOn });
    }

    /// <summary>
    /// Index 1 maps to Tray and 2 to Exit. Any other index, including -1 when nothing is selected,
    /// maps to Ask. The choice is saved through LauncherTrayPreferences, not through Commit.
    /// </summary>
    private void TrayCloseSelection_Changed(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs args)
    {
        if (_trayCloseSyncing || !_appearanceReady) return;
        var action = TrayCloseComboBox.SelectedIndex switch
        {
            1 => LauncherCloseAction.Tray,
            2 => LauncherCloseAction.Exit,
            _ => LauncherCloseAction.Ask
        };
        LauncherTrayPreferences.SaveCloseAction(action);
    }

    /// <summary>
    /// Inverse of the handler's mapping. _trayCloseSyncing stops the handler from saving the value
    /// back while SelectedIndex is set, and the finally block clears it even if reading the
    /// preference throws.
    /// </summary>
    private void SyncTrayCloseToggle()
    {
        _trayCloseSyncing = true;
        try
        {
            TrayCloseComboBox.SelectedIndex = LauncherTrayPreferences.CloseAction() switch
            {
                LauncherCloseAction.Tray => 1,
                LauncherCloseAction.Exit => 2,
                _ => 0
            };
        }
        finally { _trayCloseSyncing = false; }
    }

    /// <summary>
    /// Collects the Tags of the checked boxes, in SettingsRailPageCheckBoxes order, as the new
    /// pinned list. Boxes without a string Tag are ignored.
    /// </summary>
    private void SettingsRailPage_Changed(object sender, RoutedEventArgs args)
    {
        if (!_appearanceReady) return;
        var selectedPages = SettingsRailPageCheckBoxes()
            .Where(checkBox => checkBox.IsChecked == true && checkBox.Tag is string)
            .Select(checkBox => (string)checkBox.Tag)
            .ToArray();
        if (selectedPages.Length == 0 && sender is CheckBox checkBox)
        {
            // Keep at least one page pinned by re-checking the box that was just cleared.
            _appearanceReady = false;
            checkBox.IsChecked = true;
            _appearanceReady = true;
            return;
        }
        // The comparison is ordinal and order-sensitive, so an identical list causes no commit.
        if (_appearance.PinnedSettingsPages.SequenceEqual(selectedPages, StringComparer.Ordinal)) return;
        Commit(_appearance with { PinnedSettingsPages = selectedPages });
    }

    /// <summary>
    /// Sets text for the first min(Items.Count, keys.Length) items. A fallback entry at the same
    /// index wins over the key lookup, and items that are not ComboBoxItem are left alone. For
    /// example, with two keys and a one-element fallback, item 0 gets fallback[0] and item 1 gets
    /// _text(keys[1]).
    /// </summary>
    private void SetItemText(ComboBox comboBox, string[] keys, string[] fallback = null)
    {
        for (var index = 0; index < comboBox.Items.Count && index < keys.Length; index++)
        {
            if (comboBox.Items[index] is ComboBoxItem item)
                item.Content = fallback is not null && index < fallback.Length
                    ? fallback[index]
                    : _text(keys[index]);
        }
    }

    /// <summary>
    /// Copies _appearance into the controls with _appearanceReady false, so no handler commits the
    /// echoed values. The flag is set back to true before UpdateThemePackControls runs.
    /// </summary>
    private void UpdateAppearanceControls()
    {
        _appearanceReady = false;
        // Any theme other than Light or Dark selects index 2, the System item.
        ThemeComboBox.SelectedIndex = _appearance.Theme switch { AppearanceTheme.Light => 0, AppearanceTheme.Dark => 1, _ => 2 };
        WindowStyleComboBox.SelectedIndex = _appearance.WindowStyle == AppearanceWindowStyle.Windows11 ? 1 : 0;
        ApplyThemeColorOptions();
        // Any material not listed falls to index 4, the Solid item.
        MaterialComboBox.SelectedIndex = _appearance.Material switch
        {
            AppearanceMaterial.Mica => 0,
            AppearanceMaterial.MicaAlt => 1,
            AppearanceMaterial.AcrylicThin => 2,
            AppearanceMaterial.AcrylicBase => 3,
            _ => 4
        };
        MotionEffectsComboBox.SelectedIndex = _appearance.MotionEffects == AppearanceMotionEffects.Speed ? 1 : 0;
        // The material box can be edited only when motion effects are Full.
        MaterialComboBox.IsEnabled = _appearance.MotionEffects == AppearanceMotionEffects.Full;
        // Ratio16x10 selects 1 and Free selects 2; any other ratio selects item 0.
        WindowRatioComboBox.SelectedIndex = _appearance.WindowRatio switch
        {
            AppearanceAspectRatio.Ratio16x10 => 1,
            AppearanceAspectRatio.Free => 2,
            _ => 0
        };
        RememberWindowBoundsToggle.IsOn = _appearance.RememberWindowBounds;
        SettingsRailToggle.IsOn = _appearance.EnableSettingsRail;
        SyncTrayCloseToggle();
        // Uses an ordinal set to match the ordinal comparison used when the list is saved. A box
        // without a string Tag always ends up unchecked.
        var pinnedPages = _appearance.PinnedSettingsPages.ToHashSet(StringComparer.Ordinal);
        foreach (var checkBox in SettingsRailPageCheckBoxes())
        {
            var page = checkBox.Tag as string;
            checkBox.IsChecked = page is not null && pinnedPages.Contains(page);
        }
        UiScaleModeComboBox.SelectedIndex = _appearance.ScaleMode switch
        {
            AppearanceScaleMode.Adaptive => 1,
            AppearanceScaleMode.Custom => 2,
            _ => 0
        };
        // Assigns only when a scale is stored and differs from the box's value. When UiScale is
        // null, the box keeps whatever it already shows.
        if (_appearance.UiScale is { } scale && UiScaleNumberBox.Value != scale)
            UiScaleNumberBox.Value = scale;
        SetScaleFieldVisibility(_appearance.ScaleMode == AppearanceScaleMode.Custom);
        _appearanceReady = true;
        UpdateThemePackControls();
    }

    // The content surface brushes cascade from the root. ContentArea carries
    // its own copies of the detail accent resources, so those are retinted
    // there too.
    private void SetPaletteResources(LauncherPalette palette, bool highContrast)
    {
        var surface = palette.Surface;
        // CardBrush gets a mix of Surface and Background, weighted 0.160 on dark palettes and
        // 0.045 on light ones. Under high contrast it gets Surface unchanged.
        var navigation = highContrast
            ? palette.Surface
            : LauncherPalette.Mix(palette.Surface, palette.Background, palette.IsDark ? 0.160 : 0.045);
        var background = palette.Background;
        SetBrush("SurfaceBrush", surface);
        SetBrush("SecondaryNavigationBrush", background);
        SetBrush("CardBrush", navigation);
        SetBrush("TitleBrush", palette.Text);
        SetBrush("TextBrush", palette.Text);
        SetBrush("MutedBrush", palette.Muted);
        SetBrush("LineBrush", palette.Line);
        SetBrush("AccentBrush", palette.Accent);
        // ContentArea must be a FrameworkElement; otherwise the cast yields null and reading
        // Resources throws.
        var detailResources = ((ContentArea as FrameworkElement)!).Resources;
        TintDetailResource(detailResources, "DetailAccent", palette.Accent);
        // Hover and pressed accents mix Accent with the card color at weights 0.100 and 0.200.
        // High contrast keeps the plain accent for both.
        TintDetailResource(detailResources, "DetailAccentHover", highContrast ? palette.Accent : LauncherPalette.Mix(palette.Accent, navigation, 0.100));
        TintDetailResource(detailResources, "DetailAccentPressed", highContrast ? palette.Accent : LauncherPalette.Mix(palette.Accent, navigation, 0.200));
        TintDetailResource(detailResources, "DetailOnAccent", palette.AccentText);
        SetBrush("AccentStrongBrush", palette.AccentStrong);
        SetBrush("AccentSoftBrush", palette.AccentSoft);
        SetBrush("OnAccentSoftBrush", palette.OnAccentSoft);
        // default(Color) has all channels zero, so it is fully transparent and category buttons
        // get no fill at rest.
        SetBrush("CategoryButtonBrush", default);
        // Hover mixes Surface with Accent (0.260 dark, 0.180 light), then replaces alpha with 0x88
        // or 0x98, which is about 53% or 60% opacity. The pressed brush below uses stronger
        // weights and 0xA8 or 0xB8, about 66% or 72%. High contrast uses AccentSoft for both.
        SetBrush("CategoryHoverBrush", highContrast
            ? palette.AccentSoft
            : WithAlpha(LauncherPalette.Mix(palette.Surface, palette.Accent, palette.IsDark ? 0.260 : 0.180), palette.IsDark ? (byte)0x88 : (byte)0x98));
        SetBrush("CategoryPressedBrush", highContrast
            ? palette.AccentSoft
            : WithAlpha(LauncherPalette.Mix(palette.Surface, palette.Accent, palette.IsDark ? 0.380 : 0.280), palette.IsDark ? (byte)0xA8 : (byte)0xB8));
        SetBrush("SelectedCategoryBrush", palette.AccentSoft);
        SetBrush("CategoryTextBrush", palette.Muted);
        SetBrush("SelectedCategoryTextBrush", highContrast ? palette.OnAccentSoft : palette.Text);
        SetBrush("CategoryMarkerBrush", palette.AccentStrong);
    }

    /// <summary>
    /// Changes the Color of the existing brush object in place rather than storing a new brush
    /// under the key. Any value that is not a SolidColorBrush is left unchanged.
    /// </summary>
    private void SetBrush(string key, Color color)
    {
        if (Resources[key] is SolidColorBrush brush) brush.Color = color;
    }

    private static SolidColorBrush Brush(Color color) => new(color);

    /// <summary>
    /// Keeps RGB and replaces only alpha. For example, alpha 0x88 gives the same color at 136/255
    /// opacity.
    /// </summary>
    private static Color WithAlpha(Color color, byte alpha) => Color.FromArgb(alpha, color.R, color.G, color.B);
}
