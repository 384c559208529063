/*
 * Builds the moderation flyout with two tabs (review and mutes), a refresh icon and a status row
 * with a retry button. The created controls are kept in fields so the render methods can restyle
 * them and rebuild the body later. Opening the flyout, switching tabs, choosing a filter chip,
 * refresh and retry all clear `_adminNote` and start `RefreshAdminAsync(force: true)` without
 * awaiting it. Each render clears the body and rebuilds it from `_adminTab`, `_adminFilter`,
 * `_adminLoading`, `_adminError` and the cached review and mute lists.
 */
using System;
using System.Text.Json;
using LauncherVI.Plugins;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace LauncherV.Danmaku;

// 管理员审词 Flyout:审词/静音两个页签,带刷新与重试。
internal sealed partial class DanmakuOverlay
{
    /// <summary>
    /// Creates the controls but does not attach the flyout to anything. `RenderAdminHeader` runs at
    /// the end so both tabs carry their selected or unselected look before the first open.
    /// </summary>
    private Flyout BuildAdminFlyout()
    {
        var zh = _context.Language;

        // The tab buttons get no background, border or foreground here. `StyleAdminTab`, called
        // from `RenderAdminHeader`, sets those from the theme on every header render.
        _adminTabReview = new Button
        {
            Content = DanmakuLocale.ModerationTabReview(zh),
            FontSize = 11.5,
            Padding = new Thickness(9, 3, 9, 3),
            MinHeight = 26,
            MinWidth = 0,
            BorderThickness = new Thickness(1),
        };
        _adminTabMutes = new Button
        {
            Content = DanmakuLocale.ModerationTabMutes(zh),
            FontSize = 11.5,
            Padding = new Thickness(9, 3, 9, 3),
            MinHeight = 26,
            MinWidth = 0,
            BorderThickness = new Thickness(1),
        };
        AutomationProperties.SetAutomationId(_adminTabReview, "DanmakuAdminTabReview");
        AutomationProperties.SetAutomationId(_adminTabMutes, "DanmakuAdminTabMutes");
        // Tab index 0 is the review tab and 1 is the mutes tab. `SwitchAdminTab` ignores a click
        // on the tab that is already active.
        _adminTabReview.Click += (_, _) => SwitchAdminTab(0);
        _adminTabMutes.Click += (_, _) => SwitchAdminTab(1);

        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        tabs.Children.Add(_adminTabReview);
        tabs.Children.Add(_adminTabMutes);

        // The icon's font family and colour are left unset here. `RenderAdminHeader` assigns the
        // theme's icon font and text brush.
        var refreshIcon = new FontIcon { Glyph = "\uE72C", FontSize = 12 };
        _adminRefreshButton = new Button
        {
            Width = 28,
            Height = 26,
            MinWidth = 28,
            MinHeight = 26,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(1),
            BorderBrush = _theme.LineBrush,
            Background = new SolidColorBrush(Colors.Transparent),
            Content = refreshIcon,
        };
        AutomationProperties.SetAutomationId(_adminRefreshButton, "DanmakuAdminRefresh");
        AutomationProperties.SetName(_adminRefreshButton, DanmakuLocale.ModerationRefresh(zh));
        ToolTipService.SetToolTip(_adminRefreshButton, DanmakuLocale.ModerationRefresh(zh));
        // Ignored after disposal. The endpoint marker is cleared before the forced refresh, and
        // the task is discarded so the click handler returns at once.
        _adminRefreshButton.Click += (_, _) =>
        {
            if (_disposed) return;
            _context.PlaySound("selected");
            _adminNote = string.Empty;
            _actions.ClearAdminEndpointMarker();   // 人手点刷新是对着当前线路判断的,顺手再探回去
            _ = RefreshAdminAsync(force: true);
        };

        // The tabs fill the star column and the refresh button sits in the auto-sized column at
        // the right edge.
        var header = new Grid { ColumnSpacing = 6 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(tabs, 0);
        Grid.SetColumn(_adminRefreshButton, 1);
        header.Children.Add(tabs);
        header.Children.Add(_adminRefreshButton);

        // The text wraps so a long status message grows the row's height instead of pushing the
        // retry button out of view.
        _adminStatus = new TextBlock
        {
            FontSize = 11,
            Foreground = _theme.MutedBrush,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetAutomationId(_adminStatus, "DanmakuAdminStatus");
        // Starts collapsed. `RenderAdminBody` shows it only while `_adminError` is non-empty.
        _adminRetryButton = new Button
        {
            Content = DanmakuLocale.ModerationRetry(zh),
            FontSize = 11,
            Padding = new Thickness(8, 2, 8, 2),
            MinHeight = 24,
            MinWidth = 0,
            BorderThickness = new Thickness(1),
            BorderBrush = _theme.LineBrush,
            Background = new SolidColorBrush(Colors.Transparent),
            Foreground = _theme.AccentStrongBrush,
            CornerRadius = _theme.SmallRadius(1),
            Visibility = Visibility.Collapsed,
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetAutomationId(_adminRetryButton, "DanmakuAdminRetry");
        // Runs the same steps as the refresh button: skip if disposed, clear the note and the
        // endpoint marker, then force a refresh.
        _adminRetryButton.Click += (_, _) =>
        {
            if (_disposed) return;
            _context.PlaySound("selected");
            _adminNote = string.Empty;
            _actions.ClearAdminEndpointMarker();
            _ = RefreshAdminAsync(force: true);
        };
        var statusRow = new Grid { ColumnSpacing = 8 };
        statusRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        statusRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_adminStatus, 0);
        Grid.SetColumn(_adminRetryButton, 1);
        statusRow.Children.Add(_adminStatus);
        statusRow.Children.Add(_adminRetryButton);

        _adminBody = new StackPanel { Spacing = 6 };
        // Height is capped at 460 and width is kept between 330 and `ControlPanelWidth`.
        // Horizontal scrolling is disabled, so cards must fit the viewer's width.
        _adminScroll = new ScrollViewer
        {
            Content = _adminBody,
            MaxHeight = 460,
            MinWidth = 330,
            MaxWidth = ControlPanelWidth,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollMode = ScrollMode.Enabled,
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };

        var root = new StackPanel { Spacing = 6 };
        root.Children.Add(header);
        root.Children.Add(_adminScroll);
        root.Children.Add(statusRow);

        var flyout = new Flyout { Placement = FlyoutPlacementMode.Top, Content = root };
        // `_adminOpen` is set before `UpdateThinkingDockVisibility` and `LayoutEverything` so both
        // see the open state. Every open forces a fresh load.
        flyout.Opened += (_, _) =>
        {
            _adminOpen = true;
            UpdateThinkingDockVisibility();
            LayoutEverything();
            _ = RefreshAdminAsync(force: true);
        };
        // The note is cleared on close so an old message is not shown the next time the flyout
        // opens.
        flyout.Closed += (_, _) =>
        {
            _adminOpen = false;
            _adminNote = string.Empty;
            UpdateThinkingDockVisibility();
            LayoutEverything();
        };
        RenderAdminHeader();

        return flyout;
    }

    /// <summary>
    /// Renders the new tab at once from cached data, then forces a refresh. For example, going from
    /// tab 0 to 1 shows the cached mutes, a loading hint, or the empty hint until the refresh
    /// finishes.
    /// </summary>
    private void SwitchAdminTab(int tab)
    {
        if (_disposed || _adminTab == tab) return;
        _adminTab = tab;
        _adminNote = string.Empty;
        _context.PlaySound("select");
        RenderAdminBody();
        _ = RefreshAdminAsync(force: true);
    }

    // ---------------- 渲染 ----------------

    private string ReadAdminFilter()
    {
        // The stored value is trimmed, and anything other than the three known filters falls back
        // to "pending". For example, " banned " gives "banned" and "all" gives "pending".
        var stored = _context.Settings.Get("moderationFilter", "pending").Trim();
        return stored is "pending" or "released" or "banned" ? stored : "pending";
    }

    private void SaveAdminFilter(string filter)
    {
        // Compares against the raw, untrimmed stored value with ordinal comparison, and skips both
        // the write and the `Save` call when they are equal.
        if (string.Equals(_context.Settings.Get("moderationFilter", "pending"), filter, StringComparison.Ordinal)) return;
        _context.Settings.Set("moderationFilter", filter);
        _context.Settings.Save();
    }

    /// <summary>
    /// Each control is null-checked so this can run before `BuildAdminFlyout` has created them.
    /// </summary>
    private void RenderAdminHeader()
    {
        var zh = _context.Language;
        if (_adminTabReview is not null)
        {
            var pending = _pendingReviews.Count;
            // The review tab shows a count only when reviews are pending. With 3 pending it reads
            // "label (3)"; with 0 it shows the plain label.
            _adminTabReview.Content = pending > 0 ? $"{DanmakuLocale.ModerationTabReview(zh)} ({pending})" : DanmakuLocale.ModerationTabReview(zh);
            StyleAdminTab(_adminTabReview, _adminTab == 0);
        }
        if (_adminTabMutes is not null)
        {
            _adminTabMutes.Content = DanmakuLocale.ModerationTabMutes(zh);
            StyleAdminTab(_adminTabMutes, _adminTab == 1);
        }
        if (_adminRefreshButton is not null)
        {
            _adminRefreshButton.CornerRadius = _theme.SmallRadius(1);
            _adminRefreshButton.Background = new SolidColorBrush(Colors.Transparent);
            _adminRefreshButton.BorderBrush = _theme.LineBrush;
            // Refresh is disabled while a load is running, which blocks a second forced refresh
            // from this button.
            _adminRefreshButton.IsEnabled = !_adminLoading;
            if (_adminRefreshButton.Content is FontIcon icon)
            {
                icon.FontFamily = _theme.IconFont;
                icon.Foreground = _theme.TextBrush;
            }
        }
    }

    private void StyleAdminTab(Button button, bool selected)
    {
        button.CornerRadius = _theme.SmallRadius(1);
        // The selected background mixes the surface colour toward the accent colour, by 0.3 in
        // dark themes and 0.18 in light ones. The filter chips use the same look.
        button.Background = new SolidColorBrush(selected ? DanmakuTheme.Mix(_theme.SurfaceColor, _theme.AccentColor, _theme.IsDark ? 0.3 : 0.18) : Colors.Transparent);
        button.BorderBrush = new SolidColorBrush(selected ? _theme.AccentColor : _theme.LineColor);
        button.Foreground = new SolidColorBrush(selected ? _theme.TextColor : _theme.MutedColor);
        button.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
    }

    /// <summary>
    /// Returns if disposed or if the body has not been built. Otherwise it refreshes the header
    /// first, so the tab styles and pending count match the body rebuilt below.
    /// </summary>
    private void RenderAdminBody()
    {
        if (_disposed || _adminBody is null) return;
        RenderAdminHeader();
        _adminBody.Children.Clear();
        // 「重试」只在出错时露出,平时收起。
        if (_adminRetryButton is not null) _adminRetryButton.Visibility = _adminError.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_adminTab == 0) RenderReviewTab();
        else RenderMuteTab();
    }

    private void RenderReviewTab()
    {
        if (_adminBody is null) return;
        var zh = _context.Language;
        // The chips are rebuilt on every render, so each chip's selected look follows
        // `_adminFilter` at render time.
        var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        (string Key, string Label)[] filters =
        {
            ("pending", DanmakuLocale.ModerationFilterPending(zh)),
            ("released", DanmakuLocale.ModerationFilterReleased(zh)),
            ("banned", DanmakuLocale.ModerationFilterBanned(zh)),
        };
        foreach (var (key, label) in filters)
        {
            var selected = string.Equals(_adminFilter, key, StringComparison.Ordinal);
            var chip = new Button
            {
                Content = label,
                FontSize = 11,
                Padding = new Thickness(8, 2, 8, 2),
                MinHeight = 24,
                MinWidth = 0,
                BorderThickness = new Thickness(1),
                CornerRadius = _theme.SmallRadius(1),
                Background = new SolidColorBrush(selected ? DanmakuTheme.Mix(_theme.SurfaceColor, _theme.AccentColor, _theme.IsDark ? 0.3 : 0.18) : Colors.Transparent),
                BorderBrush = new SolidColorBrush(selected ? _theme.AccentColor : _theme.LineColor),
                Foreground = new SolidColorBrush(selected ? _theme.TextColor : _theme.MutedColor),
            };
            AutomationProperties.SetAutomationId(chip, $"DanmakuAdminFilter_{key}");
            var captured = key;
            chip.Click += (_, _) =>
            {
                // A click on the current filter is ignored. Otherwise the filter is changed, saved
                // to settings, and a forced refresh is started.
                if (_disposed || string.Equals(_adminFilter, captured, StringComparison.Ordinal)) return;
                _adminFilter = captured;
                _adminNote = string.Empty;
                SaveAdminFilter(captured);
                _context.PlaySound("select");
                _ = RefreshAdminAsync(force: true);
            };
            chips.Children.Add(chip);
        }
        _adminBody.Children.Add(chips);

        // The loading hint appears only when the list is empty. If reviews are cached during a
        // load, the old cards stay visible until new data replaces them.
        if (_adminLoading && _adminReviews.Count == 0)
        {
            _adminBody.Children.Add(HintText(DanmakuLocale.ModerationLoading(zh)));
            return;
        }
        if (!_adminLoading && _adminReviews.Count == 0)
        {
            // An empty list gets the pending-empty message under the "pending" filter and the
            // decided-empty message under "released" or "banned".
            _adminBody.Children.Add(HintText(string.Equals(_adminFilter, "pending", StringComparison.Ordinal)
                ? DanmakuLocale.ModerationEmptyPending(zh)
                : DanmakuLocale.ModerationEmptyDecided(zh)));
            return;
        }
        foreach (var review in _adminReviews)
        {
            _adminBody.Children.Add(BuildReviewCard(review));
        }
    }

    /// <summary>
    /// Follows the same loading, empty and cards order as the review tab, but has no filter chips,
    /// so every cached mute record is shown.
    /// </summary>
    private void RenderMuteTab()
    {
        if (_adminBody is null) return;
        var zh = _context.Language;
        if (_adminLoading && _adminMutes.Count == 0)
        {
            _adminBody.Children.Add(HintText(DanmakuLocale.ModerationLoading(zh)));
            return;
        }
        if (!_adminLoading && _adminMutes.Count == 0)
        {
            _adminBody.Children.Add(HintText(DanmakuLocale.ModerationEmptyMutes(zh)));
            return;
        }
        foreach (var record in _adminMutes)
        {
            _adminBody.Children.Add(BuildMuteCard(record));
        }
    }
}
