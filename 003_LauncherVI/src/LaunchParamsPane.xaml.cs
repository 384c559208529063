/*
 * Edits the launch parameters for the currently selected repository and shows a preview of the
 * command line they produce. Every edit handler writes into the params object that CurrentParams
 * resolves at that moment. It then calls SaveParams, which syncs the launch profile, persists the
 * settings and rebuilds the preview. The _loading flag is raised whenever code fills controls, so
 * their change events do not write the loaded values back. ApplyLocalization fills the selectors
 * before Refresh selects items in them by Tag. UpdatePreview may start one background catalog
 * fetch, which calls UpdatePreview again when it succeeds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using LauncherVI.Engine;
using Windows.Graphics;
using WinRT.Interop;

namespace LauncherVI
{
    public sealed partial class LaunchParamsPane : UserControl
    {
        /// <summary>
        /// Until ApplyLocalization supplies LauncherText.Get, this lookup returns the key itself,
        /// so labels show raw keys.
        /// </summary>
        private Func<string, string> _loc = key => key;
        /// <summary>
        /// While true, every Toggled, Changed and TextChanged handler returns early instead of
        /// saving. It starts true, so events raised before the first load are ignored.
        /// </summary>
        private bool _loading = true;
        /// <summary>
        /// Kept so that a repeated AnimateEntrance call can stop the running storyboard before it
        /// starts a new one.
        /// </summary>
        Storyboard? _entranceStoryboard;
        /// <summary>
        /// Set by ApplyLocalization; RepositoryOptions_Click does nothing while this is null,
        /// because the dialogs need it.
        /// </summary>
        LauncherText? _text;
        /// <summary>
        /// Local copy of the repository catalog. It adopts LauncherRuntime.RepositoryCatalog
        /// whenever that is set and is filled by a fetch otherwise.
        /// </summary>
        RepositoryCatalog? _optionCatalog;
        /// <summary>
        /// True while EnsurePreviewCatalogAsync has a fetch in flight, so repeated UpdatePreview
        /// calls start at most one fetch.
        /// </summary>
        bool _fetchingPreviewCatalog;

        /// <summary>
        /// These are (localization key, stored value) tables. FillSelectors shows the key's text
        /// and keeps the value in each ComboBoxItem's Tag; the multiplier table holds int values,
        /// which GetFramegenMultiplier reads back.
        /// </summary>
        static readonly (string Id, string Value)[] Resolutions = LauncherOptionSets.Resolutions;
        static readonly (string Id, string Value)[] DlssModes = LauncherOptionSets.DlssModes;
        static readonly (string Id, string Value)[] RayTracingModes = LauncherOptionSets.RayTracingModes;
        static readonly (string Id, string Value)[] TextureQualityModes = LauncherOptionSets.TextureQualityModes;
        static readonly (string Id, string Value)[] VSyncModes = LauncherOptionSets.VSyncModes;
        static readonly (string Id, string Value)[] FramegenModes = LauncherOptionSets.FgTypes;
        static readonly (string Id, int Value)[] FramegenMultipliers = LauncherOptionSets.FramegenMultipliers;

        private void ApplySeriesSRetryLocalization()
        {
            SeriesSRetryHint.Text = _loc("seriesSRetryHint");
            AutomationProperties.SetName(SeriesSRetryToggle, _loc("seriesSRetryHint"));
        }

        /// <summary>
        /// The retry flag lives in the global Launch settings, not in the per-repo params. The
        /// _loading bracket stops SeriesSRetry_Toggled from saving the value just loaded.
        /// </summary>
        private void SyncSeriesSRetry()
        {
            _loading = true;
            SeriesSRetryToggle.IsOn = LauncherRuntime.Settings.Launch.AutoRetrySeriesS;
            _loading = false;
        }

        /// <summary>
        /// Writes straight to the Launch settings and saves. Because it does not go through
        /// SaveParams, the preview is not rebuilt.
        /// </summary>
        private void SeriesSRetry_Toggled(object sender, RoutedEventArgs args)
        {
            if (_loading) return;
            LauncherRuntime.Settings.Launch.AutoRetrySeriesS = SeriesSRetryToggle.IsOn;
            LauncherRuntime.Save();
        }

        /// <summary>
        /// Resolved again on every access. After the selected repo or the per-repo override
        /// changes, handlers write into whichever object EffectiveParamsFor now returns, so do not
        /// hold this value across those changes.
        /// </summary>
        static LaunchParamsSettings CurrentParams
            => LauncherRuntime.Settings.EffectiveParamsFor(LauncherRuntime.Settings.Ui.SelectedRepo);

        public LaunchParamsPane()
        {
            InitializeComponent();
            // Reloads every time the control enters the visual tree, picking up settings that may
            // have changed elsewhere.
            Loaded += (_, _) => Refresh();
        }

        /// <summary>
        /// Stores the text source, sets labels and accessible names, then refills the selectors,
        /// whose item text depends on _loc. Refresh comes last because it selects items by Tag and
        /// needs the lists filled.
        /// </summary>
        internal void ApplyLocalization(LauncherText text)
        {
            _text = text;
            _loc = text.Get;
            RepositoryOptionsTitle.Text = _loc("repositoryOptionsTitle");
            RepositoryOptionsHint.Text = _loc("repositoryOptionsHint");
            RepositoryOptionsButton.Content = _loc("repositoryOptionsEdit");
            UpdateRepositoryOptionsState();
            PictureTitle.Text = _loc("launchParamsPictureTitle");
            PictureHint.Text = _loc("launchParamsPictureHint");
            OverrideGameSettingsTitle.Text = _loc("launchParamsOverrideTitle");
            OverrideGameSettingsHint.Text = _loc("launchParamsOverrideHint");
            PerRepoTitle.Text = _loc("launchParamsPerRepoTitle");
            PerRepoHint.Text = _loc("launchParamsPerRepoHint");
            ResLabel.Text = _loc("launchParamsResolution");
            DlssLabel.Text = _loc("launchParamsDlss");
            RayTracingLabel.Text = _loc("launchParamsRayTracing");
            TextureQualityLabel.Text = _loc("launchParamsTextureQuality");
            VSyncLabel.Text = _loc("launchParamsVSync");
            FramegenLabel.Text = _loc("launchParamsFramegen");
            FramegenMultiplierLabel.Text = _loc("launchParamsFramegenMultiplier");
            FpsLabel.Text = _loc("launchParamsFpsLimit");
            SeriesSTitle.Text = _loc("launchParamsSeriesSTitle");
            SeriesSHint.Text = _loc("launchParamsSeriesSHint");
            ExtraSetsTitle.Text = _loc("launchParamsSetsTitle");
            ExtraSetsHint.Text = _loc("launchParamsSetsHint");
            ExtraArgsTitle.Text = _loc("launchParamsArgsTitle");
            ExtraArgsHint.Text = _loc("launchParamsArgsHint");
            PreviewTitle.Text = _loc("launchParamsPreviewTitle");
            AddSetButton.Content = _loc("launchParamsAddSet");
            AutomationProperties.SetName(OverrideGameSettingsToggle, _loc("launchParamsOverrideTitle"));
            AutomationProperties.SetName(PerRepoToggle, _loc("launchParamsPerRepoTitle"));
            AutomationProperties.SetName(RayTracingSelector, _loc("launchParamsRayTracing"));
            AutomationProperties.SetName(TextureQualitySelector, _loc("launchParamsTextureQuality"));
            AutomationProperties.SetName(VSyncSelector, _loc("launchParamsVSync"));
            AutomationProperties.SetName(FramegenMultiplierSelector, _loc("launchParamsFramegenMultiplier"));
            ApplySeriesSRetryLocalization();
            FillSelectors();
            Refresh();
        }

        /// <summary>
        /// Rebuilds each ComboBox from its table under _loading, so selection changes caused by
        /// clearing are not written back. No item is selected afterwards until Refresh runs
        /// SelectByValue.
        /// </summary>
        private void FillSelectors()
        {
            _loading = true;
            ResSelector.Items.Clear();
            foreach (var (id, value) in Resolutions)
                ResSelector.Items.Add(new ComboBoxItem { Content = _loc(id), Tag = value });
            DlssSelector.Items.Clear();
            foreach (var (id, value) in DlssModes)
                DlssSelector.Items.Add(new ComboBoxItem { Content = _loc(id), Tag = value });
            RayTracingSelector.Items.Clear();
            foreach (var (id, value) in RayTracingModes)
                RayTracingSelector.Items.Add(new ComboBoxItem { Content = _loc(id), Tag = value });
            TextureQualitySelector.Items.Clear();
            foreach (var (id, value) in TextureQualityModes)
                TextureQualitySelector.Items.Add(new ComboBoxItem { Content = _loc(id), Tag = value });
            VSyncSelector.Items.Clear();
            foreach (var (id, value) in VSyncModes)
                VSyncSelector.Items.Add(new ComboBoxItem { Content = _loc(id), Tag = value });
            FramegenSelector.Items.Clear();
            foreach (var (id, value) in FramegenModes)
                FramegenSelector.Items.Add(new ComboBoxItem { Content = _loc(id), Tag = value });
            FramegenMultiplierSelector.Items.Clear();
            foreach (var (id, value) in FramegenMultipliers)
                FramegenMultiplierSelector.Items.Add(new ComboBoxItem { Content = _loc(id), Tag = value });
            _loading = false;
        }

        /// <summary>
        /// Copies colors into the pane's own brush resources instead of replacing the brushes, so
        /// elements that use those resources update in place. Every argument must be a
        /// SolidColorBrush, or the casts throw.
        /// </summary>
        internal void ApplyPalette(
            Brush surface,
            Brush line,
            Brush text,
            Brush muted,
            Brush accent,
            Brush accentSoft)
        {
            ((SolidColorBrush)Resources["PaneCardBrush"]).Color = ((SolidColorBrush)surface).Color;
            ((SolidColorBrush)Resources["PaneLineBrush"]).Color = ((SolidColorBrush)line).Color;
            ((SolidColorBrush)Resources["PaneTextBrush"]).Color = ((SolidColorBrush)text).Color;
            ((SolidColorBrush)Resources["PaneMutedBrush"]).Color = ((SolidColorBrush)muted).Color;
            ((SolidColorBrush)Resources["PaneAccentBrush"]).Color = ((SolidColorBrush)accent).Color;
            ((SolidColorBrush)Resources["PaneAccentSoftBrush"]).Color = ((SolidColorBrush)accentSoft).Color;
        }

        /// <summary>
        /// Keyboard focus order, top to bottom. Disabled or hidden controls are filtered out, so
        /// with the override off the preset selectors, FpsBox and SeriesSToggle drop from the list.
        /// </summary>
        internal Control[] FocusStops() => new Control[]
        {
            RepositoryOptionsButton,
            OverrideGameSettingsToggle,
            PerRepoToggle,
            ResSelector,
            DlssSelector,
            RayTracingSelector,
            TextureQualitySelector,
            VSyncSelector,
            FramegenSelector,
            FramegenMultiplierSelector,
            FpsBox,
            SeriesSToggle,
            SeriesSRetryToggle,
            NewSetName,
            NewSetValue,
            AddSetButton,
            ExtraArgsBox
        }.Where(control => control.IsEnabled && control.Visibility == Visibility.Visible).ToArray();

        /// <summary>
        /// Reloads every control from the params now in effect for the selected repo. Values are
        /// assigned under _loading, and the dependent views are rebuilt only after the flag is
        /// cleared.
        /// </summary>
        internal void Refresh()
        {
            UpdateRepositoryOptionsState();
            var settings = LauncherRuntime.Settings;
            var repoId = settings.Ui.SelectedRepo;
            var p = CurrentParams;
            _loading = true;
            OverrideGameSettingsToggle.IsOn = p.OverrideGameSettings;
            // The per-repo toggle is usable only for repos that support an override; its on state
            // reports whether one already exists.
            PerRepoToggle.IsEnabled = LauncherSettings.SupportsRepoParamsOverride(repoId);
            PerRepoToggle.IsOn = settings.HasRepoParamsOverride(repoId);
            ApplyPresetControlsEnabled(p.OverrideGameSettings);
            SelectByValue(ResSelector, p.Res);
            SelectByValue(DlssSelector, p.Dlss);
            SelectByValue(RayTracingSelector, p.RayTracing);
            SelectByValue(TextureQualitySelector, p.TextureQuality);
            SelectByValue(VSyncSelector, p.VSync);
            SelectByValue(FramegenSelector, p.FgType);
            // FindIndex returns -1 when the stored multiplier is not in the table, and Math.Max
            // maps that to the first item; a stored value missing from the table therefore shows
            // index 0.
            FramegenMultiplierSelector.SelectedIndex = Math.Max(0, Array.FindIndex(FramegenMultipliers, m => m.Value == p.Framegen));
            FpsBox.Value = p.Fps;
            SeriesSToggle.IsOn = p.SeriesS;
            // One argument per line, matching the way CommitExtraArgs splits the text back.
            ExtraArgsBox.Text = string.Join(Environment.NewLine, p.ExtraArgs);
            _loading = false;
            RebuildSets();
            SyncSeriesSRetry();
            // Hints read the selectors' current items, so they must follow the SelectByValue calls
            // above.
            UpdateAdvisoryHints();
            UpdatePreview();
        }

        /// <summary>
        /// Only the preset controls depend on the override flag; the extra sets, extra arguments
        /// and retry toggle stay editable either way.
        /// </summary>
        private void ApplyPresetControlsEnabled(bool enabled)
        {
            ResSelector.IsEnabled = enabled;
            DlssSelector.IsEnabled = enabled;
            RayTracingSelector.IsEnabled = enabled;
            TextureQualitySelector.IsEnabled = enabled;
            VSyncSelector.IsEnabled = enabled;
            FramegenSelector.IsEnabled = enabled;
            FramegenMultiplierSelector.IsEnabled = enabled;
            FpsBox.IsEnabled = enabled;
            SeriesSToggle.IsEnabled = enabled;
        }

        private void OverrideGameSettings_Toggled(object sender, RoutedEventArgs args)
        {
            if (_loading) return;
            // The flag is stored before the controls are enabled; SaveParams then persists it and
            // rebuilds the preview.
            CurrentParams.OverrideGameSettings = OverrideGameSettingsToggle.IsOn;
            ApplyPresetControlsEnabled(OverrideGameSettingsToggle.IsOn);
            SaveParams();
        }

        /// <summary>
        /// Matches Tag against the stored value, ignoring case, and stops at the first match. When
        /// nothing matches, including an empty or unknown stored value, the first item is selected.
        /// </summary>
        private static void SelectByValue(ComboBox selector, string value)
        {
            for (int i = 0; i < selector.Items.Count; i++)
            {
                if (selector.Items[i] is ComboBoxItem item
                    && item.Tag is string tag
                    && string.Equals(tag, value, StringComparison.OrdinalIgnoreCase))
                {
                    selector.SelectedIndex = i;
                    return;
                }
            }
            selector.SelectedIndex = 0;
        }

        /// <summary>
        /// Regenerates the rows from the current ExtraSets. Each row's handlers capture that row's
        /// entry object, so edits change the entry in place. An empty list shows a muted hint
        /// instead of rows.
        /// </summary>
        private void RebuildSets()
        {
            SetsList.Children.Clear();
            var sets = CurrentParams.ExtraSets;
            if (sets.Count == 0)
            {
                SetsList.Children.Add(new TextBlock
                {
                    Text = _loc("launchParamsSetsEmpty"),
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = (Brush)Resources["PaneMutedBrush"]
                });
                return;
            }
            // Iterates over a copy of the list.
            foreach (var entry in sets.ToList())
            {
                var row = new Grid { ColumnSpacing = 6 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var toggle = new CheckBox { IsChecked = entry.Enabled, MinWidth = 0 };
                // The name is read-only; changing a name means deleting the row and adding a new
                // one.
                var name = new TextBox { Text = entry.Name, IsReadOnly = true };
                var value = new TextBox { Text = entry.Value };
                var del = new Button
                {
                    Content = new FontIcon { Glyph = "\uE711", FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 12 },
                    Padding = new Thickness(8, 2, 8, 2),
                    MinHeight = 30
                };
                // Checking or unchecking saves at once; a null IsChecked counts as disabled.
                toggle.Click += (_, _) => { entry.Enabled = toggle.IsChecked == true; SaveParams(); };
                // Each keystroke stores the value and saves, unless controls are being loaded.
                value.TextChanged += (_, _) =>
                {
                    if (_loading) return;
                    entry.Value = value.Text;
                    SaveParams();
                };
                // Losing focus stores the value again, even when _loading blocked the TextChanged
                // handler.
                value.LostFocus += (_, _) => { entry.Value = value.Text; SaveParams(); };
                del.Click += (_, _) =>
                {
                    // Removes the entry by reference from the params in effect at click time, then
                    // rebuilds every row.
                    CurrentParams.ExtraSets.Remove(entry);
                    SaveParams();
                    RebuildSets();
                };
                // The checkbox is announced by the set's name.
                AutomationProperties.SetName(toggle, entry.Name);
                AutomationProperties.SetName(del, _loc("close"));
                Grid.SetColumn(name, 1);
                Grid.SetColumn(value, 2);
                Grid.SetColumn(del, 3);
                row.Children.Add(toggle);
                row.Children.Add(name);
                row.Children.Add(value);
                row.Children.Add(del);
                LauncherCornerStyle.Sweep(row);
                SetsList.Children.Add(row);
            }
        }

        /// <summary>
        /// Turning the per-repo override on or off changes which object CurrentParams resolves to.
        /// A full Refresh then reloads every control from the newly effective settings.
        /// </summary>
        private void PerRepo_Toggled(object sender, RoutedEventArgs args)
        {
            if (_loading) return;
            var s = LauncherRuntime.Settings;
            s.SetRepoParamsOverride(s.Ui.SelectedRepo, PerRepoToggle.IsOn);
            LauncherRuntime.Save();
            Refresh();
        }

        /// <summary>
        /// Reads the selectors' current items rather than the stored params, so it can run right
        /// after a selection changes. DLSS counts as wanted when its mode is non-empty and not
        /// "off". Each hint collapses when its text is empty.
        /// </summary>
        private void UpdateAdvisoryHints()
        {
            var dlssMode = (DlssSelector.SelectedItem as ComboBoxItem)?.Tag as string;
            var dlssWants = !string.IsNullOrEmpty(dlssMode)
                && !string.Equals(dlssMode, "off", StringComparison.OrdinalIgnoreCase);
            var dlssAdvisory = LauncherLaunch.CombineAdvisoryWithExtraReadiness(
                LauncherGpuInventory.DlssAdvisoryKey(dlssMode),
                "dlss",
                dlssWants,
                _loc);
            DlssHint.Text = dlssAdvisory;
            DlssHint.Visibility = dlssAdvisory.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

            var fgType = (FramegenSelector.SelectedItem as ComboBoxItem)?.Tag as string;
            // A null extra id means the frame generation type needs no extra. It is passed on as
            // an empty id with wants set to false.
            var fgExtra = LauncherLaunch.ExtraIdForFramegenType(fgType);
            var fgAdvisory = LauncherLaunch.CombineAdvisoryWithExtraReadiness(
                LauncherGpuInventory.FgTypeAdvisoryKey(fgType),
                fgExtra ?? string.Empty,
                fgExtra is not null,
                _loc);
            FgTypeHint.Text = fgAdvisory;
            FgTypeHint.Visibility = fgAdvisory.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

            // A multiplier of 0, or no selection, picks between two hints. The "needed" hint shows
            // when a type other than "auto" is chosen; for example, type "auto" with 0 gives the
            // "off" hint. A positive multiplier is formatted into one of two texts, depending on
            // LauncherGpuVendors.HasBlackwell.
            var mul = GetFramegenMultiplier();
            if (mul <= 0)
            {
                var wants = !string.IsNullOrEmpty(fgType) && !string.Equals(fgType, "auto", StringComparison.OrdinalIgnoreCase);
                FramegenMultiplierHint.Text = _loc(wants ? "launchParamsFgMultiplierNeededHint" : "launchParamsFgMultiplierOffHint");
            }
            else
            {
                var ok = LauncherGpuVendors.HasBlackwell;
                FramegenMultiplierHint.Text = ok
                    ? string.Format(CultureInfo.CurrentCulture, _loc("launchParamsFgMultiplierOkFormat"), mul)
                    : string.Format(CultureInfo.CurrentCulture, _loc("launchParamsFgMultiplierLimitedFormat"), mul);
            }
        }

        /// <summary>
        /// Returns the int Tag of the selected item, or 0 when nothing is selected or the Tag is
        /// not an int.
        /// </summary>
        private int GetFramegenMultiplier() => FramegenMultiplierSelector.SelectedItem is ComboBoxItem { Tag: int multiplier }
            ? multiplier
            : 0;

        private void Res_Changed(object sender, SelectionChangedEventArgs args)
        {
            if (_loading) return;
            // An empty Tag is not stored and Res keeps its old value, but SaveParams still runs.
            if (ResSelector.SelectedItem is ComboBoxItem item && item.Tag is string value && value.Length > 0)
                CurrentParams.Res = value;
            SaveParams();
        }

        private void Dlss_Changed(object sender, SelectionChangedEventArgs args)
        {
            if (_loading) return;
            if (DlssSelector.SelectedItem is ComboBoxItem item && item.Tag is string value)
                CurrentParams.Dlss = value;
            // Hints are updated before saving, because the DLSS advisory depends on the new mode.
            UpdateAdvisoryHints();
            SaveParams();
        }

        private void RayTracing_Changed(object sender, SelectionChangedEventArgs args)
        {
            if (_loading) return;
            if (RayTracingSelector.SelectedItem is ComboBoxItem item && item.Tag is string value)
            {
                CurrentParams.RayTracing = value;
            }
            SaveParams();
        }

        private void TextureQuality_Changed(object sender, SelectionChangedEventArgs args)
        {
            if (_loading) return;
            if (TextureQualitySelector.SelectedItem is ComboBoxItem item && item.Tag is string value)
                CurrentParams.TextureQuality = value;
            SaveParams();
        }

        private void VSync_Changed(object sender, SelectionChangedEventArgs args)
        {
            if (_loading) return;
            if (VSyncSelector.SelectedItem is ComboBoxItem item && item.Tag is string value)
                CurrentParams.VSync = value;
            SaveParams();
        }

        private void Framegen_Changed(object sender, SelectionChangedEventArgs args)
        {
            if (_loading) return;
            if (FramegenSelector.SelectedItem is ComboBoxItem item && item.Tag is string value)
                CurrentParams.FgType = value;
            UpdateAdvisoryHints();
            SaveParams();
        }

        private void FramegenMultiplier_Changed(object sender, SelectionChangedEventArgs args)
        {
            if (_loading) return;
            // The multiplier also drives FramegenReady: any positive value marks it ready and 0
            // clears it.
            var mul = GetFramegenMultiplier();
            var pa = CurrentParams;
            pa.Framegen = mul;
            pa.FramegenReady = mul > 0;
            UpdateAdvisoryHints();
            SaveParams();
        }

        private void Fps_Changed(NumberBox sender, NumberBoxValueChangedEventArgs args)
        {
            // A cleared NumberBox reports NaN, which is ignored so the stored value stays. Other
            // values are clamped to 0..100000 and truncated toward zero: 59.9 becomes 59 and -5
            // becomes 0.
            if (_loading || double.IsNaN(args.NewValue)) return;
            CurrentParams.Fps = (int)Math.Clamp(args.NewValue, 0, 100000);
            SaveParams();
        }

        private void SeriesS_Toggled(object sender, RoutedEventArgs args)
        {
            if (_loading) return;
            CurrentParams.SeriesS = SeriesSToggle.IsOn;
            SaveParams();
        }

        private void ExtraArgs_Changed(object sender, TextChangedEventArgs args)
        {
            if (_loading) return;
            // Commits on every keystroke outside loading; ExtraArgs_LostFocus also commits,
            // without the _loading check.
            CommitExtraArgs();
        }

        private void ExtraArgs_LostFocus(object sender, RoutedEventArgs args)
        {
            CommitExtraArgs();
        }

        /// <summary>
        /// Splits on CR and LF, trims each piece and drops blank ones, so "a\r\n\r\n  b " becomes
        /// ["a", "b"]. The stored list is replaced as a whole.
        /// </summary>
        private void CommitExtraArgs()
        {
            var extra = (ExtraArgsBox.Text ?? string.Empty)
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToList();
            CurrentParams.ExtraArgs = extra;
            SaveParams();
        }

        /// <summary>
        /// Common tail of every edit. It syncs the params into the launch profile before saving, so
        /// the saved file holds both, and then rebuilds the preview.
        /// </summary>
        private void SaveParams()
        {
            LauncherRuntime.Settings.SyncParamsToLaunchProfile(null);
            LauncherRuntime.Save();
            UpdatePreview();
        }

        /// <summary>
        /// A name is required, and the complaint appears in the preview status line. An empty value
        /// defaults to "1". The new set starts enabled, and the inputs are cleared after a
        /// successful add.
        /// </summary>
        private void AddSet_Click(object sender, RoutedEventArgs args)
        {
            var name = (NewSetName.Text ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                PreviewStatus.Text = _loc("launchParamsSetNameRequired");
                return;
            }
            var value = (NewSetValue.Text ?? string.Empty).Trim();
            CurrentParams.ExtraSets.Add(new LaunchSetEntry
            {
                Name = name,
                Value = value.Length > 0 ? value : "1",
                Enabled = true
            });
            LauncherRuntime.Save();
            NewSetName.Text = string.Empty;
            NewSetValue.Text = string.Empty;
            PreviewStatus.Text = string.Empty;
            RebuildSets();
            UpdatePreview();
        }

        /// <summary>
        /// First adopts any catalog already published on LauncherRuntime. It returns when a catalog
        /// exists or a fetch is already running; otherwise it fetches, publishes the result for
        /// other readers and redraws the preview. The listed network, IO and cancellation errors
        /// end the attempt quietly, and _optionCatalog stays null, so the next UpdatePreview starts
        /// a new fetch. ConfigureAwait(true) resumes on the UI thread, which the preview update
        /// needs.
        /// </summary>
        async Task EnsurePreviewCatalogAsync()
        {
            _optionCatalog = LauncherRuntime.RepositoryCatalog ?? _optionCatalog;
            if (_fetchingPreviewCatalog || _optionCatalog is not null) return;
            _fetchingPreviewCatalog = true;
            try
            {
                _optionCatalog ??= await new RepositoryDownloader(
                        LauncherHttpAccess.Client,
                        "https://console.launcher.example",
                        "https://api.launcher.example/repos")
                    .FetchCatalogAsync(CancellationToken.None)
                    .ConfigureAwait(true);
                LauncherRuntime.RepositoryCatalog = _optionCatalog;
                UpdatePreview();
            }
            catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or IOException or
                InvalidDataException or TaskCanceledException or UnauthorizedAccessException)
            {
            }
            finally
            {
                _fetchingPreviewCatalog = false;
            }
        }

        /// <summary>
        /// Writes the preview lines and the status line. The local source gets its own branch.
        /// Other repos resolve the adapter, the installed record and the catalog version whose name
        /// matches the installed version, ignoring case.
        /// </summary>
        private void UpdatePreview()
        {
            var settings = LauncherRuntime.Settings;
            var repoId = settings.Ui.SelectedRepo;
            // "@local" selects the custom-executable source, which does not use the catalog or an
            // adapter.
            if (repoId == "@local")
            {
                var executable = settings.Ui.CustomRepositoryExecutable;
                var gameDirectory = LauncherRuntime.Settings.GameDir;
                var gameExe = LauncherRuntime.GameExePath();
                var gameLabel = gameDirectory.Length > 0 ? gameDirectory : _loc("customRepositoryGamePathUnset");

                // Params are passed through only when the local source's option is on; otherwise
                // null is passed.
                var passThrough = settings.Ui.CustomRepositoryPassLaunchParams
                    ? LauncherLaunch.BuildLocalPassThrough(settings.Params)
                    : null;
                var (effectiveArgs, effectiveEnvironment) = LauncherLocalRepository.BuildEffectiveLaunch(
                    executable,
                    settings.Ui.CustomRepositoryArguments,
                    gameDirectory,
                    gameExe,
                    settings.Ui.CustomRepositoryEnvironment,
                    passThrough);

                // Line one names the game path, line two is the quoted executable with its
                // arguments, then one KEY=VALUE line follows per environment entry. A
                // non-executable path shows the missing message instead.
                PreviewValue.Text = LauncherLocalRepository.IsExecutable(executable)
                    ? string.Join(Environment.NewLine, new[]
                        {
                            _loc("customRepositoryGamePath") + ": " + gameLabel,
                            '"' + executable + "\" " + string.Join(' ', effectiveArgs.Select(Quote))
                        }
                        .Concat(effectiveEnvironment.Select(pair => pair.Key + "=" + pair.Value)))
                    : _loc("customRepositoryMissing");
                PreviewStatus.Text = string.Empty;
                return;
            }

            var adapter = LauncherRuntime.AdapterFor(repoId);
            var installed = LauncherRuntime.InstalledFor(repoId);
            _optionCatalog = LauncherRuntime.RepositoryCatalog ?? _optionCatalog;
            var record = _optionCatalog?.Find(repoId);
            var selectedVersion = installed is null || record is null
                ? null
                : record.Versions.FirstOrDefault(item => string.Equals(item.Name, installed.Version, StringComparison.OrdinalIgnoreCase));
            // Starts the fetch without waiting for it. This pass draws what is available now, and
            // a successful fetch redraws.
            if (repoId.Length > 0 && _optionCatalog is null) _ = EnsurePreviewCatalogAsync();
            // With no repo selected, or neither an adapter nor a catalog record, there is nothing
            // to preview.
            if (repoId.Length == 0 || (adapter is null && record is null))
            {
                PreviewValue.Text = _loc("launchParamsPreviewNoRepo");
                PreviewStatus.Text = string.Empty;
                return;
            }
            if (installed is null)
            {
                PreviewValue.Text = _loc("launchParamsPreviewNotInstalled");
                PreviewStatus.Text = string.Empty;
                return;
            }
            try
            {
                // Prefers a plan built from the matching catalog version and falls back to the
                // adapter's BuildLaunch when that gives null or no version matched. If both routes
                // give null, the no-repo message shows.
                var cacheDir = LauncherPrecompile.PortCacheDir(settings, repoId);
                LaunchPlan? plan = null;
                if (selectedVersion is not null)
                {
                    plan = LauncherLaunch.BuildContractLaunchPlan(selectedVersion, settings, installed, adapter, out _);
                }
                plan ??= adapter is null
                    ? null
                    : LauncherLaunch.BuildLaunch(
                        adapter,
                        settings,
                        installed,
                        LauncherRuntime.GameExePath(),
                        cacheDir);
                if (plan is null)
                {
                    PreviewValue.Text = _loc("launchParamsPreviewNoRepo");
                    PreviewStatus.Text = string.Empty;
                    return;
                }
                PreviewValue.Text = string.Join(Environment.NewLine, new[]
                    {
                        '"' + plan.Exe + "\" " + string.Join(' ', plan.Args.Select(Quote))
                    }
                    .Concat(plan.Env.Select(pair => pair.Key + "=" + pair.Value)));
                // Plan notes are joined with " · " into the status line.
                PreviewStatus.Text = plan.Notes.Count > 0
                    ? string.Join(" · ", plan.Notes)
                    : string.Empty;
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
            {
                // Builder errors of these two types are shown as the preview text; other exception
                // types propagate.
                PreviewValue.Text = ex.Message;
                PreviewStatus.Text = string.Empty;
            }
        }

        /// <summary>
        /// Adds double quotes only when the value is empty or contains whitespace: my game becomes
        /// "my game", and an empty value becomes "".
        /// </summary>
        static string Quote(string value) => value.Length == 0 || value.Any(char.IsWhiteSpace)
            ? '"' + value + '"'
            : value;

        // Fade and slide the pane in; reduceMotion snaps it to the final position.
        internal void AnimateEntrance(bool reduceMotion)
        {
            // Stopping the previous storyboard keeps two animations from driving the same
            // properties.
            _entranceStoryboard?.Stop();
            _entranceStoryboard = null;
            if (reduceMotion)
            {
                PaneBody.Opacity = 1;
                PaneMotion.Y = 0;
                return;
            }
            // Starts transparent and 8 px low. The fade takes 230 ms and the slide 290 ms, both
            // easing out, so the movement settles just after the fade ends.
            PaneBody.Opacity = 0;
            PaneMotion.Y = 8;
            var board = new Storyboard();
            var fade = new DoubleAnimation
            {
                To = 1,
                Duration = TimeSpan.FromMilliseconds(230),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(fade, PaneBody);
            Storyboard.SetTargetProperty(fade, "Opacity");
            board.Children.Add(fade);
            var settle = new DoubleAnimation
            {
                To = 0,
                Duration = TimeSpan.FromMilliseconds(290),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(settle, PaneMotion);
            Storyboard.SetTargetProperty(settle, "Y");
            board.Children.Add(settle);
            _entranceStoryboard = board;
            board.Begin();
        }

        /// <summary>Enables the repository options button and shows the selected repository,
        /// its version, or the state of the local source.</summary>
        internal void UpdateRepositoryOptionsState()
        {
            var settings = LauncherRuntime.Settings;
            var repoId = settings.Ui.SelectedRepo;
            var hasRepo = repoId.Length > 0;
            var localMode = repoId == "@local";
            var localReady = localMode && LauncherLocalRepository.IsExecutable(settings.Ui.CustomRepositoryExecutable);
            // In local mode the button needs an executable path; otherwise any selected repo
            // enables it.
            RepositoryOptionsButton.IsEnabled = localMode ? localReady : hasRepo;
            var version = settings.Ui.SelectedVersion;
            // With repo "abc" and version "1.2" the status reads "abc · 1.2"; without a version it
            // reads just "abc".
            RepositoryOptionsStatus.Text = localMode
                ? (localReady ? _loc("customRepositoryLocalMode") : _loc("customRepositoryMissing"))
                : hasRepo
                    ? (version.Length > 0 ? repoId + " · " + version : repoId)
                    : _loc("repositoryOptionsNoRepo");
        }

        /// <summary>
        /// Needs a selected repo, localization text and a XamlRoot, and quietly returns without any
        /// of them. The dialog palette is built from the pane's brushes, with the text brush passed
        /// twice.
        /// </summary>
        private async void RepositoryOptions_Click(object sender, RoutedEventArgs args)
        {
            var settings = LauncherRuntime.Settings;
            var repoId = settings.Ui.SelectedRepo;
            if (repoId.Length == 0 || _text is null)
                return;
            var xamlRoot = XamlRoot;
            if (xamlRoot is null)
                return;
            var palette = LauncherDialogTheme.FromBrushes(
                (Brush)Resources["PaneCardBrush"],
                (Brush)Resources["PaneLineBrush"],
                (Brush)Resources["PaneTextBrush"],
                (Brush)Resources["PaneTextBrush"],
                (Brush)Resources["PaneMutedBrush"],
                (Brush)Resources["PaneAccentBrush"],
                LauncherDialogTheme.RoundedFromResources());

            if (repoId == "@local")
            {
                // The local source edits its own arguments and pass-through option directly.
                var passThroughStack = RepositoryOptionDialog.CreateLocalArgumentsEditor(
                    _text,
                    palette,
                    settings.Ui.CustomRepositoryArguments,
                    out var argsBox,
                    settings.Ui.CustomRepositoryPassLaunchParams,
                    out var passThroughToggle);
                var localResult = await LauncherDialog.Create(
                        xamlRoot,
                        palette,
                        _loc("customRepositoryLocalMode"),
                        passThroughStack,
                        _loc("customRepositoryUse"),
                        null,
                        _loc("cancel"),
                        ContentDialogButton.Primary)
                    .ShowAsync();
                // Only the primary button saves. A checkbox left indeterminate counts as off, and
                // Refresh shows the new arguments in the preview.
                if (localResult == ContentDialogResult.Primary)
                {
                    settings.Ui.CustomRepositoryArguments = LauncherLocalRepository.ParseArguments(argsBox.Text);
                    settings.Ui.CustomRepositoryPassLaunchParams = passThroughToggle.IsChecked == true;
                    LauncherRuntime.Save();
                    Refresh();
                }
                return;
            }

            try
            {
                _optionCatalog = LauncherRuntime.RepositoryCatalog ?? _optionCatalog;
                // After this line _optionCatalog is non-null, or the catch below has returned.
                // Unlike the preview fetch, a failure here shows in the status text.
                _optionCatalog ??= await new RepositoryDownloader(
                        LauncherHttpAccess.Client,
                        "https://console.launcher.example",
                        "https://api.launcher.example/repos")
                    .FetchCatalogAsync(CancellationToken.None)
                    .ConfigureAwait(true);
                LauncherRuntime.RepositoryCatalog = _optionCatalog;
            }
            catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or IOException or
                InvalidDataException or TaskCanceledException or UnauthorizedAccessException)
            {
                RepositoryOptionsStatus.Text = _loc("repositoryOptionsUnavailable");
                return;
            }

            // Find may return null; the version lookup then gives null and the unavailable message
            // shows.
            var record = _optionCatalog.Find(repoId);
            var versionName = settings.Ui.SelectedVersion;
            // Without an explicit selected version, the installed version's name is used.
            if (versionName.Length == 0)
                versionName = LauncherRuntime.InstalledFor(repoId)?.Version ?? string.Empty;
            // An empty name picks the catalog's first version, and a named one is matched ignoring
            // case.
            var version = versionName.Length > 0
                ? record?.Versions.FirstOrDefault(item => string.Equals(item.Name, versionName, StringComparison.OrdinalIgnoreCase))
                : record?.Versions.FirstOrDefault();
            if (version is null)
            {
                RepositoryOptionsStatus.Text = _loc("repositoryOptionsUnavailable");
                return;
            }

            // The pane reloads only when the dialog reports a change.
            var changed = await RepositoryOptionDialog.ShowAsync(xamlRoot, repoId, version, _text, palette).ConfigureAwait(true);
            if (changed)
                Refresh();
        }
    }
}
