/*
 * Builds the About page's people section and holds smaller helpers for the connection,
 * general-settings focus, repository icon, language and port-update parts of the settings pane.
 * RefreshAboutPeople starts a single background load that fetches the contributor catalog. The
 * load splits the catalog into creators and at most 30 contributors, builds one card per person
 * and places the cards into equal-width grids whose partial last row is centered. Failures of the
 * listed exception kinds are logged and fall back to the empty-state message. The language
 * selector is repopulated with _languageReady cleared, so SelectionChanged only forwards user
 * choices that differ from the current override.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using LauncherVI.Engine;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using UiColors = Microsoft.UI.Colors;
using Windows.System;

namespace LauncherVI;

public sealed partial class SettingsPane : UserControl
{
    // About 页面两个人员板块的共用行为：卡片按窗口宽度自适应列数、Grid 分批排列、样式/背景取值、归一化刷新。
    private int AboutPeopleColumns(double fallbackWidth)
    {
        // Uses the host's measured width once it has been laid out; before that, the caller's
        // fallback width is used (both callers pass 360).
        var width = AboutPeopleHost.ActualWidth > 0 ? AboutPeopleHost.ActualWidth : fallbackWidth;
        // Allows about 118 px per card, clamped to 3–6 columns. For example, 360/118 = 3.05 gives
        // 3, 500 gives 4, and 900 (7.6) gives 6. A zero width gives 3.
        return width <= 0 ? 3 : Math.Clamp((int)(width / 118), 3, 6);
    }

    internal void RefreshAboutPeople()
    {
        // 板块只在首次访问时加载一次；LoadAboutPeopleAsync 失败时回到“空状态”提示。
        if (_aboutPeopleStarted)
        {
            return;
        }

        // The flag is set before the load starts, so repeated calls never start a second load.
        // Nothing here resets it, so a load that failed is not retried by this method.
        _aboutPeopleStarted = true;
        // Runs fire-and-forget. The load catches and reports its own listed exception types.
        _ = LoadAboutPeopleAsync();
    }

    private static Grid BuildPeopleGrid(int cols, int rows, double rowSpacing)
    {
        // Column spacing is fixed at 10, while the row spacing is chosen by the caller (10 for
        // creators, 8 for contributors).
        var grid = new Grid { ColumnSpacing = 10, RowSpacing = rowSpacing };
        // Math.Max guarantees at least one column and one row even if 0 is passed. Columns are
        // star-sized so they share the width equally, and rows size to their content.
        for (var c = 0; c < Math.Max(1, cols); c++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        for (var r = 0; r < Math.Max(1, rows); r++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        return grid;
    }

    // 同行不足列的末行用内层 StackPanel 居中收纳（列宽仍按等分宽度定），其余行直接落格。
    private static void PlaceInRow(Grid grid, FrameworkElement card, int index, int cols, int total)
    {
        var perRow = Math.Max(1, cols);
        // Worked example: cols = 4, total = 6, index = 5 gives row 1, inRow = min(4, 6 − 4) = 2
        // and col 1. Because 2 < 4, the card goes into that row's centered panel instead of column
        // 1.
        var row = index / perRow;
        var inRow = Math.Min(perRow, total - row * perRow);
        var col = index % perRow;
        if (inRow == perRow)
        {
            Grid.SetRow(card, row);
            Grid.SetColumn(card, col);
            grid.Children.Add(card);
            return;
        }

        // Cards are Borders, so the only StackPanels that are direct grid children are these row
        // panels. Later cards in the same short row are appended to the panel that already exists
        // for it.
        var rowPanel = grid.Children.OfType<StackPanel>().FirstOrDefault(panel => Grid.GetRow(panel) == row);
        if (rowPanel is null)
        {
            rowPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            Grid.SetRow(rowPanel, row);
            // Spanning every column lets the horizontal centering use the full grid width.
            Grid.SetColumnSpan(rowPanel, perRow);
            grid.Children.Add(rowPanel);
        }

        rowPanel.Children.Add(card);
    }

    private async Task LoadAboutPeopleAsync()
    {
        try
        {
            ShowAboutPeopleState(_text("aboutPeopleLoading"));
            // ConfigureAwait(true) resumes on the UI thread, which is required because
            // AboutPeopleHost is changed right after. The second tuple element is ignored.
            var (catalog, _) = await LauncherContributors.LoadAsync(LauncherHttpAccess.Client, System.Threading.CancellationToken.None).ConfigureAwait(true);
            // Removes the loading message before any headings or grids are added.
            AboutPeopleHost.Children.Clear();
            if (catalog.Count == 0)
            {
                ShowAboutPeopleState(_text("aboutPeopleEmpty"));
                return;
            }

            // 创作者在前（竖向头像卡片），贡献者其后（横向紧凑行，最多 30 人）。
            var creators = catalog.Where(person => person.IsCreator).ToList();
            // Only the first 30 non-creators in catalog order are shown.
            var contributors = catalog.Where(person => !person.IsCreator).Take(30).ToList();

            if (creators.Count > 0)
            {
                AboutPeopleHost.Children.Add(SectionHeading(_text("aboutCreatorsHeading")));
                var cols = AboutPeopleColumns(360);
                // The row count is a ceiling division, for example 7 creators and 3 columns give
                // (7 + 2) / 3 = 3 rows.
                var creatorGrid = BuildPeopleGrid(cols, (creators.Count + cols - 1) / cols, 10);
                for (var i = 0; i < creators.Count; i++)
                {
                    // Each avatar is awaited before the next card is built, so cards keep catalog
                    // order, but the download times add up.
                    var card = await CreatorCardAsync(creators[i]).ConfigureAwait(true);
                    PlaceInRow(creatorGrid, card, i, cols, creators.Count);
                }

                AboutPeopleHost.Children.Add(creatorGrid);
            }

            // The contributors heading is always added, even when there are no creators.
            AboutPeopleHost.Children.Add(SectionHeading(_text("aboutContributorsHeading")));
            if (contributors.Count == 0)
            {
                AboutPeopleHost.Children.Add(new TextBlock { Text = _text("aboutContributorsEmpty"), FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("MutedBrush") });
            }
            else
            {
                var cols = AboutPeopleColumns(360);
                var grid = BuildPeopleGrid(cols, (contributors.Count + cols - 1) / cols, 8);
                for (var i = 0; i < contributors.Count; i++)
                {
                    var card = await ContributorCardAsync(contributors[i]).ConfigureAwait(true);
                    PlaceInRow(grid, card, i, cols, contributors.Count);
                }

                AboutPeopleHost.Children.Add(grid);
            }

            // Runs once, after every card is in the host, so the corner style reaches all of them.
            LauncherCornerStyle.Sweep(AboutPeopleHost);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidOperationException or OperationCanceledException or KeyNotFoundException)
        {
            // 加载失败时回到空状态提示，确保加载不静默挂起。
            LauncherLog.Write("about", "贡献者板块加载失败：" + ex.Message);
            // Exceptions outside the filter are not caught here and end up in the discarded task
            // from RefreshAboutPeople.
            ShowAboutPeopleState(_text("aboutPeopleEmpty"));
        }
    }

    private void ShowAboutPeopleState(string text)
    {
        // Replaces the whole host content with a single muted message.
        AboutPeopleHost.Children.Clear();
        AboutPeopleHost.Children.Add(new TextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("MutedBrush") });
    }

    private Style? CardStyle()
    {
        // Looks in the pane's own resources first, then in the application's. Returns null if
        // neither has a Style under that key.
        return (Resources.TryGetValue("AppearanceCardStyle", out var style) ? style : null) as Style
            ?? (Application.Current.Resources.TryGetValue("AppearanceCardStyle", out var found) ? found : null) as Style;
    }

    private Brush BrushOf(string key)
    {
        // Ends in a transparent brush, so callers never receive null.
        return (Resources.TryGetValue(key, out var brush) ? brush : null) as Brush
            ?? (Application.Current.Resources.TryGetValue(key, out var found) ? found : null) as Brush
            ?? new SolidColorBrush(UiColors.Transparent);
    }

    private TextBlock SectionHeading(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = BrushOf("TitleBrush"),
            Margin = new Thickness(0, 6, 0, 0),
        };
    }

    private static async Task<PersonPicture> AvatarAsync(LauncherContributor person, double size)
    {
        // 无图或下载失败时得到 null，留空头像。
        var picture = new PersonPicture { Width = size, Height = size, DisplayName = person.DisplayName };
        // When the path is null or empty, ProfilePicture is left unset and the picture only
        // carries DisplayName.
        var path = await LauncherContributors.AvatarPathAsync(LauncherHttpAccess.Client, person, System.Threading.CancellationToken.None).ConfigureAwait(true);
        if (path?.Length > 0)
        {
            try
            {
                // An unusable path that makes Uri or BitmapImage throw one of these types is
                // swallowed, leaving the avatar without an image.
                picture.ProfilePicture = new BitmapImage(new Uri(path));
            }
            catch (Exception ex) when (ex is UriFormatException or ArgumentException)
            {
            }
        }

        return picture;
    }

    // 创作者：竖向头像卡片（AppearanceCardStyle 卡片样式）。
    private async Task<Border> CreatorCardAsync(LauncherContributor person)
    {
        var avatar = await AvatarAsync(person, 44).ConfigureAwait(true);
        avatar.HorizontalAlignment = HorizontalAlignment.Center;
        var column = new StackPanel { Spacing = 5, HorizontalAlignment = HorizontalAlignment.Center };
        column.Children.Add(avatar);
        column.Children.Add(new TextBlock { Text = person.DisplayName, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = BrushOf("TitleBrush"), HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 136 });
        // The @login line appears only when the two strings differ ordinally, so a display name
        // that differs only in case still shows it.
        if (!string.Equals(person.DisplayName, person.Login, StringComparison.Ordinal))
        {
            column.Children.Add(new TextBlock { Text = "@" + person.Login, FontSize = 11, Foreground = BrushOf("MutedBrush"), HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 136 });
        }

        var card = new Border { Style = CardStyle(), Padding = new Thickness(14, 14, 14, 14), HorizontalAlignment = HorizontalAlignment.Stretch, Child = column };
        // The automation id is built from Login, so UI tests can find a card by account name.
        AutomationProperties.SetAutomationId(card, "Creator_" + person.Login);
        AutomationProperties.SetName(card, person.DisplayName);
        return card;
    }

    // 贡献者：横向紧凑行（小头像 + 双行文字），与创作者区使用不同布局形式。
    private async Task<Border> ContributorCardAsync(LauncherContributor person)
    {
        var avatar = await AvatarAsync(person, 28).ConfigureAwait(true);
        avatar.VerticalAlignment = VerticalAlignment.Center;
        var text = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = person.DisplayName, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = BrushOf("TitleBrush"), TextTrimming = TextTrimming.CharacterEllipsis });
        if (!string.Equals(person.DisplayName, person.Login, StringComparison.Ordinal))
        {
            text.Children.Add(new TextBlock { Text = "@" + person.Login, FontSize = 11, Foreground = BrushOf("MutedBrush") });
        }

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        row.Children.Add(avatar);
        row.Children.Add(text);
        var card = new Border { Style = CardStyle(), Padding = new Thickness(10, 8, 10, 8), Child = row };
        AutomationProperties.SetAutomationId(card, "Contributor_" + person.Login);
        AutomationProperties.SetName(card, person.DisplayName);
        return card;
    }

    internal void CancelPendingConnectionProbe() => ConnectionSettingsControl.CancelPendingProbe();

    private void ApplyConnectionPalette()
    {
        // Uses the pane's Resources indexer directly, with no application-level fallback, unlike
        // BrushOf.
        ConnectionSettingsControl.ApplyPalette(
            (Brush)Resources["CardBrush"],
            (Brush)Resources["LineBrush"],
            (Brush)Resources["TextBrush"],
            (Brush)Resources["MutedBrush"],
            (Brush)Resources["AccentStrongBrush"],
            (Brush)Resources["AccentSoftBrush"]);
    }
    private Control[] ConnectionFocusStops()
    {
        return ConnectionSettingsControl.FocusStops();
    }
    private Control[] GeneralSettingsFocusStops()
    {
        var zenToggle = SettingsRailToggle;
        // The array order is the focus order. The rail page checkboxes are spread in between the
        // zen toggle and the tray combo box.
        Control[] stops =
        [
            LanguageSelector,
            zenToggle,
            .. SettingsRailPageCheckBoxes(),
            TrayCloseComboBox,
            WindowRatioComboBox,
            RememberWindowBoundsToggle,
            UiScaleModeComboBox,
            UiScaleNumberBox,
        ];
        // Disabled or non-visible controls are removed, so focus movement never stops on them.
        return stops.Where(control => control.IsEnabled && control.Visibility == Visibility.Visible).ToArray();
    }

    // 设置页不提供卡片间的横向焦点链。
    private static Control? FindGeneralHorizontalStop(Control focused, int direction) => null;
    private static Control? FindSettingsFocusStop(object? focused, IEnumerable<Control> stops)
    {
        // Materializes the sequence once, so it is not enumerated again for every ancestor checked
        // below.
        var stopArray = stops as IReadOnlyCollection<Control> ?? stops.ToArray();
        // Walks from the focused element up the visual tree, so focus on a part inside a stop's
        // template resolves to the nearest enclosing stop. A focused object that is not a
        // DependencyObject yields null.
        for (var current = focused as DependencyObject; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is Control control && stopArray.Contains(control))
            {
                return control;
            }
        }

        return null;
    }

    internal void RefreshRepositoryIcons()
    {
        try
        {
            // The icon memo is cleared first so the row reloads below look up their icons again.
            LauncherIcons.ResetMemo();
            RepositorySettingsControl.ReloadRepositoryRows();
            RepositoryManageControl.ReloadRows();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            // Only the listed exception kinds are caught, and they are logged without further
            // action.
            LauncherLog.Write("icons", "图标刷新失败：" + ex.Message);
        }
    }

    internal event Action<string>? LanguageChangeRequested;

    private void UpdateLanguageControls()
    {
        if (LanguageSelector is null)
        {
            return;
        }

        LanguageLabel.Text = _text("settingsLanguage");
        LanguageDescription.Text = _text("settingsLanguageDescription");
        AutomationProperties.SetName(LanguageSelector, _text("settingsLanguage"));
        AutomationProperties.SetLabeledBy(LanguageSelector, LanguageLabel);
        // With no text service the list is empty, leaving only the follow-system entry.
        var languages = _launcherText?.AvailableLanguages() ?? Array.Empty<(string Code, string Name)>();
        // The selector should hold one follow-system item plus one per language. For example, 3
        // languages and 4 items keep the existing items, while 2 items would force a rebuild.
        var rebuilt = LanguageSelector.Items.Count != languages.Count + 1;
        // Clearing the flag makes SelectionChanged ignore the clearing and refilling of items and
        // the SelectedIndex assignment. The finally block restores it even if something here
        // throws.
        _languageReady = false;
        try
        {
            if (rebuilt)
            {
                LanguageSelector.Items.Clear();
                // An empty Tag marks the follow-system choice, which matches an override of null
                // or empty.
                LanguageSelector.Items.Add(new ComboBoxItem { Content = _text("settingsLanguageFollowSystem"), Tag = string.Empty });
                foreach (var (code, name) in languages)
                {
                    LanguageSelector.Items.Add(new ComboBoxItem { Content = name, Tag = code });
                }
            }
            else
            {
                // 结构没变（自动检测项在 XAML 里就占一格）：只刷新首项的当前文案，别每次都 Clear 重建。
                if (LanguageSelector.Items.Count > 0 && LanguageSelector.Items[0] is ComboBoxItem autoItem)
                {
                    autoItem.Content = _text("settingsLanguageFollowSystem");
                }
            }

            var selected = _launcherText?.LanguageOverride ?? string.Empty;
            // An override that matches no item falls back to index 0, the follow-system entry.
            LanguageSelector.SelectedIndex = IndexOfLanguage(selected);
        }
        finally
        {
            _languageReady = true;
        }
    }

    private int IndexOfLanguage(string code)
    {
        for (var i = 0; i < LanguageSelector.Items.Count; i++)
        {
            // Tags are compared case-insensitively when choosing which item to select.
            if (LanguageSelector.Items[i] is ComboBoxItem item && item.Tag is string tag && string.Equals(tag, code, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        return 0;
    }

    private void LanguageSelector_SelectionChanged(object sender, SelectionChangedEventArgs args)
    {
        if (!_languageReady || LanguageSelector.SelectedItem is not ComboBoxItem item || item.Tag is not string code)
        {
            return;
        }

        // Selecting the language that is already active (compared ordinally, with null treated as
        // empty) raises no event.
        if (string.Equals(code, _launcherText?.LanguageOverride ?? string.Empty, StringComparison.Ordinal))
        {
            return;
        }

        LanguageChangeRequested?.Invoke(code);
    }

    internal event EventHandler? PortUpdateCheckRequested;
    internal event EventHandler? PortUpdateApplyAllRequested;
    internal event Action<string>? PortUpdateApplyRequested;
    internal event Action<bool>? PortAutoCheckChanged;
    internal event Action<bool>? PortAutoApplyChanged;
    internal event Action<int>? PortIntervalChanged;

    internal void ApplyPortUpdatePalette(Brush surface, Brush line, Brush text, Brush muted, Brush accentSoft, Brush onAccentSoft)
    {
        _portRowSurface = surface;
        _portRowLine = line;
        _portRowText = text;
        _portRowMuted = muted;
        // The fields store onAccentSoft as _portRowAccent and accentSoft as _portRowAccentSoft,
        // which is a different order from the parameters.
        _portRowAccent = onAccentSoft;
        _portRowAccentSoft = accentSoft;
    }

    private Brush RowBrush(Brush? value, string key, Windows.UI.Color fallback)
    {
        // Order of precedence: an explicit brush, then an application resource with that key, then
        // a new solid brush in the fallback color.
        return value ?? (Application.Current.Resources.TryGetValue(key, out var found) && found is Brush brush
            ? brush
            : new SolidColorBrush(fallback));
    }
}
