/*
 * Draws a set of draggable cards on a canvas: a playability ranking card, an FPS estimate card,
 * and one card for each enabled plugin widget. All data comes from delegates the caller passes in:
 * a port-watch snapshot, the selected repository, brush lookup by resource key, the plugin widget
 * list and an ordered list of FPS estimate sources. Each public entry point moves itself onto the
 * UI thread. A refresh rebuilds a card body only when a structure key built from its data changes,
 * and it re-runs layout only when a card's visibility or structure changed. Layout flows cards
 * left to right and wraps into rows, unless a saved position overrides it; saved positions are
 * ratios of the free space. Settings are loaded from LauncherWidgetSettingsStore at construction
 * and on reload, and are written back after each drag and each layout reset.
 */
using LauncherVI.Engine;
using LauncherVI.Plugins;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LauncherVI;

/// <summary>
/// A Grid whose only child is a Canvas stage. The cards are absolutely positioned on that stage, so
/// they can overlap and be dragged anywhere inside the surface.
/// </summary>
internal sealed class LauncherWidgetsSurface : Grid
{
    /// <summary>
    /// Card keys index both the saved positions in settings and the drag state. Plugin cards use
    /// "PluginId/WidgetId" keys in the same slash form.
    /// </summary>
    internal const string PlayabilityCardKey = "builtin/playability";
    internal const string FpsCardKey = "builtin/fps";

    private const double OuterPaddingX = 24;
    private const double OuterPaddingTop = 16;
    /// <summary>
    /// Height kept free at the bottom when choosing default positions. A card's default top is
    /// capped at height minus this minus the card height, but never above OuterPaddingTop.
    /// </summary>
    private const double BottomReserved = 188;
    /// <summary>
    /// Used as the gap between cards, the card's bottom padding, and the minimum margin the clamp
    /// keeps from the right and bottom edges.
    /// </summary>
    private const double CardGap = 12;

    private readonly Canvas _stage = new();
    private readonly Border _playabilityCard;
    private readonly Border _fpsCard;
    private readonly StackPanel _playabilityBody = new() { Spacing = 8 };
    private readonly StackPanel _fpsBody = new() { Spacing = 6 };
    private readonly Func<PortWatchSnapshot> _getSnapshot;
    private readonly Func<string> _getSelectedRepo;
    private readonly Func<string, Brush> _brush;
    private readonly Func<IReadOnlyList<HostWidgetContribution>> _getPluginWidgets;
    private readonly Func<string, IPluginSettings>? _getPluginSettings;
    private readonly Func<ILauncherInfo>? _getLauncherInfo;
    private readonly Func<string, string>? _getLauncherText;
    private readonly IReadOnlyList<IFpsEstimateSource> _fpsSources;
    /// <summary>
    /// Case-insensitive, matching the active-key set in SyncPluginWidgetCards, so "A/B" and "a/b"
    /// share one card.
    /// </summary>
    private readonly Dictionary<string, PluginCardEntry> _pluginCards = new(StringComparer.OrdinalIgnoreCase);

    private LauncherWidgetSettings _settings;
    private string _selectedRepo;
    private string _language;
    /// <summary>
    /// An empty key means no body has been built yet. The next render compares the new key
    /// ordinally against this one to decide whether to rebuild.
    /// </summary>
    private string _playabilityStructureKey = string.Empty;
    private string _fpsStructureKey = string.Empty;
    /// <summary>
    /// Kept so the live viewer count can be updated in place without rebuilding the playability
    /// body. It is null whenever the current body has no live line.
    /// </summary>
    private TextBlock? _playabilityLiveBlock;
    /// <summary>
    /// Drag state is shared by every card, so only one card can be dragged at a time. Each handler
    /// checks _dragTarget against its own card.
    /// </summary>
    private bool _dragging;
    private Border? _dragTarget;
    private Point _dragPointerStart;
    private double _dragCardStartX;
    private double _dragCardStartY;
    private string _dragCardKey = string.Empty;
    /// <summary>
    /// Raised on each press, so the last pressed card, built-in or plugin, is drawn above the
    /// others.
    /// </summary>
    private int _zCounter = 10;

    /// <summary>
    /// The three optional delegates may be null. RenderPluginWidgetCard then substitutes an
    /// identity text lookup and the empty settings and launcher-info objects.
    /// </summary>
    public LauncherWidgetsSurface(
        Func<PortWatchSnapshot> getSnapshot,
        Func<string> getSelectedRepo,
        string initialLanguage,
        Func<string, Brush> brush,
        Func<IReadOnlyList<HostWidgetContribution>> getPluginWidgets,
        IReadOnlyList<IFpsEstimateSource> fpsSources,
        Func<string, IPluginSettings>? getPluginSettings = null,
        Func<ILauncherInfo>? getLauncherInfo = null,
        Func<string, string>? getLauncherText = null)
    {
        _getSnapshot = getSnapshot;
        _getSelectedRepo = getSelectedRepo;
        // Reads the selection once here. A null value becomes an empty string, and later changes
        // arrive through SetSelectedRepo.
        _selectedRepo = (getSelectedRepo() ?? string.Empty).Trim();
        // A blank language falls back to "zh-CN". It must be set before CreateCard runs below,
        // because the context menu text is picked by language.
        _language = string.IsNullOrWhiteSpace(initialLanguage) ? "zh-CN" : initialLanguage;
        _brush = brush;
        _getPluginWidgets = getPluginWidgets;
        _fpsSources = fpsSources;
        _getPluginSettings = getPluginSettings;
        _getLauncherInfo = getLauncherInfo;
        _getLauncherText = getLauncherText;
        _settings = LauncherWidgetSettingsStore.Load();

        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        // With a null background the grid's empty area takes no pointer input, so only the cards
        // themselves react.
        Background = null;

        _playabilityCard = CreateCard(PlayabilityCardKey, _playabilityBody);
        _fpsCard = CreateCard(FpsCardKey, _fpsBody);
        _stage.Children.Add(_playabilityCard);
        _stage.Children.Add(_fpsCard);
        Children.Add(_stage);

        // ApplyResponsiveLayout returns early while ActualWidth or ActualHeight is 0. Loaded
        // therefore renders content first and then lays it out, and later resizes relayout on
        // their own.
        SizeChanged += (_, _) => ApplyResponsiveLayout();
        Loaded += (_, _) =>
        {
            RefreshContent();
            ApplyResponsiveLayout();
        };
    }

    /// <summary>
    /// The parameterless form also syncs plugin cards. RefreshPortWatch refreshes only the two
    /// built-in cards and never calls plugin render delegates.
    /// </summary>
    public void RefreshContent() => RefreshContent(false, true);
    public void RefreshPortWatch() => RefreshContent(false, false);

    /// <summary>
    /// Central refresh. It updates menus and brushes, decides each built-in card's visibility,
    /// rebuilds bodies whose data changed, optionally syncs plugin cards, and re-runs layout only
    /// if something changed. forceRebuild skips every structure-key shortcut.
    /// </summary>
    public void RefreshContent(bool forceRebuild, bool refreshPlugins = true)
    {
        // When called from another thread, the call re-posts itself with the same arguments and
        // returns. With no dispatcher queue it runs on the current thread.
        var dq = DispatcherQueue;
        if (dq is not null && !dq.HasThreadAccess)
        {
            dq.TryEnqueue(DispatcherQueuePriority.Normal, () => RefreshContent(forceRebuild, refreshPlugins));
            return;
        }

        // Menu text and brushes are reapplied on every refresh, so a language or brush change
        // shows up even when no body is rebuilt.
        UpdateCardContextMenu(_playabilityCard);
        UpdateCardContextMenu(_fpsCard);
        ApplyCardBrushes(_playabilityCard);
        ApplyCardBrushes(_fpsCard);

        // Visibility is recorded before the update, so a show or hide counts as a layout change
        // even if the body itself was not rebuilt.
        var playabilityVisibilityBefore = _playabilityCard.Visibility;
        var fpsVisibilityBefore = _fpsCard.Visibility;
        var layoutChanged = forceRebuild;
        _playabilityCard.Visibility = _settings.EnablePlayability ? Visibility.Visible : Visibility.Collapsed;
        if (_playabilityCard.Visibility != playabilityVisibilityBefore)
            layoutChanged = true;

        // When playability is disabled the card is collapsed but its old body is left in place.
        // Re-enabling it goes through the structure-key check again.
        if (_settings.EnablePlayability)
        {
            layoutChanged |= RenderPlayabilityCard(forceRebuild);
        }

        bool fpsRebuilt = false;
        // The && short-circuits: with FPS disabled, RenderFpsCard is not called and fpsRebuilt
        // stays false. The card is visible only when it is enabled and an estimate with data was
        // found.
        var fpsVisible = _settings.EnableFps && RenderFpsCard(forceRebuild, out fpsRebuilt);
        _fpsCard.Visibility = fpsVisible ? Visibility.Visible : Visibility.Collapsed;
        if (_fpsCard.Visibility != fpsVisibilityBefore || fpsRebuilt)
            layoutChanged = true;

        // A forced rebuild also syncs plugin cards, even when the caller asked for a
        // port-watch-only refresh.
        if (refreshPlugins || forceRebuild)
        {
            layoutChanged |= SyncPluginWidgetCards();
        }

        if (layoutChanged)
            ApplyResponsiveLayout();
    }

    /// <summary>
    /// Reloads settings from the store and forces a full rebuild, which resyncs plugin cards
    /// against the new enable flags.
    /// </summary>
    public void ReloadSettings()
    {
        var dq = DispatcherQueue;
        if (dq is not null && !dq.HasThreadAccess)
        {
            dq.TryEnqueue(DispatcherQueuePriority.Normal, ReloadSettings);
            return;
        }

        _settings = LauncherWidgetSettingsStore.Load();
        RefreshContent(forceRebuild: true);
    }

    /// <summary>
    /// Clears every saved position, built-in and plugin, saves, and relays out, so all cards go
    /// back to their flow positions. Card bodies are not rebuilt.
    /// </summary>
    public void ResetLayout()
    {
        var dq = DispatcherQueue;
        if (dq is not null && !dq.HasThreadAccess)
        {
            dq.TryEnqueue(DispatcherQueuePriority.Normal, ResetLayout);
            return;
        }

        _settings.Positions.Clear();
        LauncherWidgetSettingsStore.Save(_settings);
        ApplyResponsiveLayout();
    }

    /// <summary>
    /// The repository is trimmed and null becomes empty. The ordinal comparison means only a real
    /// change triggers a refresh.
    /// </summary>
    public void SetSelectedRepo(string repo)
    {
        var normalized = (repo ?? string.Empty).Trim();
        if (string.Equals(_selectedRepo, normalized, StringComparison.Ordinal))
            return;
        _selectedRepo = normalized;
        RefreshContent();
    }

    /// <summary>
    /// A blank language falls back to "zh-CN" here too. Unlike the constructor, this path trims the
    /// value before comparing.
    /// </summary>
    public void SetLanguage(string lang)
    {
        var normalized = string.IsNullOrWhiteSpace(lang) ? "zh-CN" : lang.Trim();
        if (string.Equals(_language, normalized, StringComparison.Ordinal))
            return;
        _language = normalized;
        RefreshContent();
    }

    /// <summary>
    /// Wraps a body in a bordered card and wires drag handling under cardKey. Built-in and plugin
    /// cards go through this same path.
    /// </summary>
    private Border CreateCard(string cardKey, StackPanel body)
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 11, 14, CardGap),
            Child = body,
        };

        ApplyCardBrushes(card);
        UpdateCardContextMenu(card);

        card.PointerPressed += (_, e) =>
        {
            // A press starts nothing when the layout is locked, when it lands on an interactive
            // control inside the card, or when it is not a left-button press.
            if (_settings.LockLayout) return;
            if (IsInsideInteractiveControl(e.OriginalSource as DependencyObject, card)) return;
            var p = e.GetCurrentPoint(_stage);
            if (!p.Properties.IsLeftButtonPressed) return;

            _dragging = true;
            _dragTarget = card;
            _dragCardKey = cardKey;
            _dragPointerStart = p.Position;
            // Canvas.GetLeft and GetTop return NaN for a card that was never placed. The drag then
            // starts from the padding origin instead.
            _dragCardStartX = Canvas.GetLeft(card);
            _dragCardStartY = Canvas.GetTop(card);
            if (double.IsNaN(_dragCardStartX)) _dragCardStartX = OuterPaddingX;
            if (double.IsNaN(_dragCardStartY)) _dragCardStartY = OuterPaddingTop;
            Canvas.SetZIndex(card, ++_zCounter);
            // Capturing the pointer keeps move and release events coming to this card even after
            // the pointer leaves it.
            card.CapturePointer(e.Pointer);
            e.Handled = true;
        };

        card.PointerMoved += (_, e) =>
        {
            if (!_dragging || _dragTarget != card) return;
            var p = e.GetCurrentPoint(_stage).Position;
            var dx = p.X - _dragPointerStart.X;
            var dy = p.Y - _dragPointerStart.Y;
            // New position is the starting position plus the pointer delta, snapped to a 4 px grid
            // and then clamped. For example, a start of 24 with dx 13 gives 37 / 4 = 9.25, which
            // rounds to 9, so x = 36.
            double x = Math.Round((_dragCardStartX + dx) / 4.0) * 4.0;
            double y = Math.Round((_dragCardStartY + dy) / 4.0) * 4.0;
            var clamped = ClampPosition(card, x, y);
            Canvas.SetLeft(card, clamped.X);
            Canvas.SetTop(card, clamped.Y);
            e.Handled = true;
        };

        // Only a release ends the drag with a save. EndDrag ignores releases on cards that are not
        // being dragged.
        card.PointerReleased += (_, e) =>
        {
            EndDrag(card, e);
        };

        // Losing capture clears the drag without saving. The card stays where it was moved until
        // the next layout, which places it from its previously saved position or its default.
        card.PointerCaptureLost += (_, _) =>
        {
            if (_dragging && _dragTarget == card)
            {
                _dragging = false;
                _dragTarget = null;
            }
        };

        return card;
    }

    /// <summary>
    /// Reuses an existing flyout whose first entry is a menu item and only re-translates it.
    /// Otherwise it builds a one-item flyout that calls ResetLayout.
    /// </summary>
    private void UpdateCardContextMenu(Border card)
    {
        if (card.ContextFlyout is MenuFlyout existing && existing.Items.Count > 0 && existing.Items[0] is MenuFlyoutItem item)
        {
            item.Text = PortWatchStrings.Pick(_language, "resetLayout");
            return;
        }

        var flyout = new MenuFlyout();
        var reset = new MenuFlyoutItem { Text = PortWatchStrings.Pick(_language, "resetLayout") };
        reset.Click += (_, _) => ResetLayout();
        flyout.Items.Add(reset);
        card.ContextFlyout = flyout;
    }

    /// <summary>
    /// Walks up from the pressed element to the card, not including the card itself. Returns true
    /// at the first button-based control, text box, toggle switch, slider or combo box, so those
    /// controls keep their input instead of starting a drag. A null source returns false.
    /// </summary>
    private static bool IsInsideInteractiveControl(DependencyObject? source, DependencyObject stopAt)
    {
        for (var current = source; current is not null && !ReferenceEquals(current, stopAt); current = VisualTreeHelper.GetParent(current))
        {
            if (current is ButtonBase || current is TextBox || current is ToggleSwitch || current is Slider || current is ComboBox)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Turns the card's final canvas position into ratios of the range it can move in, so the
    /// position scales with later resizes. For example, a width of 839 and a card width of 280 give
    /// maxRx = 839 - 280 - 24 = 535, and left 291 gives (291 - 24) / 535 ≈ 0.499.
    /// </summary>
    private void EndDrag(Border card, PointerRoutedEventArgs e)
    {
        if (!_dragging.Equals(true) || _dragTarget != card)
            return;

        _dragging = false;
        _dragTarget = null;
        card.ReleasePointerCapture(e.Pointer);
        e.Handled = true;

        // These fallback sizes apply while the surface or card has not been measured. PositionCard
        // uses the same formula, so a saved ratio maps back to the same spot at the same sizes.
        var width = ActualWidth > 0 ? ActualWidth : 839;
        var height = ActualHeight > 0 ? ActualHeight : 472;
        var cardW = card.Width > 0 ? card.Width : 280;
        var cardH = card.ActualHeight > 0 ? card.ActualHeight : 120;
        // Floored at 1 so the division below stays finite when the card is as wide as the surface
        // or wider.
        var maxRx = Math.Max(1.0, width - cardW - OuterPaddingX);
        var maxRy = Math.Max(1.0, height - cardH - OuterPaddingTop);
        var left = Canvas.GetLeft(card);
        var top = Canvas.GetTop(card);
        if (double.IsNaN(left)) left = OuterPaddingX;
        if (double.IsNaN(top)) top = OuterPaddingTop;

        // The entry is stored under the key captured on press and marked Custom, so layout uses it
        // instead of the flow position.
        _settings.Positions[_dragCardKey] = new WidgetCardPosition
        {
            Custom = true,
            XRatio = Math.Clamp((left - OuterPaddingX) / maxRx, 0, 1),
            YRatio = Math.Clamp((top - OuterPaddingTop) / maxRy, 0, 1),
        };
        LauncherWidgetSettingsStore.Save(_settings);
    }

    /// <summary>
    /// Returns true only when the body was rebuilt. If the structure key is unchanged and a body
    /// exists, only the live viewer text is updated.
    /// </summary>
    private bool RenderPlayabilityCard(bool forceRebuild)
    {
        var snap = _getSnapshot();
        // The pattern is false both for null and for 0, so the live line appears only for a
        // positive count.
        var hasLive = snap.LiveViewers is > 0;
        // The key leaves out the viewer count, so a changing count alone never rebuilds the card.
        var structureKey = BuildPlayabilityStructureKey(snap, hasLive);
        if (!forceRebuild && string.Equals(structureKey, _playabilityStructureKey, StringComparison.Ordinal) && _playabilityBody.Children.Count > 0)
        {
            if (hasLive && _playabilityLiveBlock is not null)
            {
                // The format string from PortWatchStrings receives the count with group
                // separators, for example 12345 becomes "12,345" under en-US.
                var newLive = string.Format(CultureInfo.CurrentCulture, PortWatchStrings.Pick(_language, "watchingFormat"), snap.LiveViewers!.Value.ToString("N0", CultureInfo.CurrentCulture));
                if (!string.Equals(_playabilityLiveBlock.Text, newLive, StringComparison.Ordinal))
                    _playabilityLiveBlock.Text = newLive;
            }

            return false;
        }

        _playabilityStructureKey = structureKey;
        // Cleared before rebuilding so that a body without a live line holds no reference to a
        // removed text block.
        _playabilityLiveBlock = null;
        _playabilityBody.Children.Clear();

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        header.Children.Add(MakeHeader("\uE9D2", PortWatchStrings.Pick(_language, "playabilityTitle")));
        if (hasLive)
        {
            string liveText = string.Format(CultureInfo.CurrentCulture, PortWatchStrings.Pick(_language, "watchingFormat"), snap.LiveViewers!.Value.ToString("N0", CultureInfo.CurrentCulture));
            var liveBlock = MakeText(liveText, 11.5, "muted");
            _playabilityLiveBlock = liveBlock;
            header.Children.Add(liveBlock);
        }
        _playabilityBody.Children.Add(header);

        // With no builds the card shows "offline" text when LastError is non-empty, and "loading"
        // text otherwise. It still returns true because the body was rebuilt.
        if (snap.TopBuilds.Count == 0)
        {
            var p = snap.LastError.Length > 0 ? PortWatchStrings.Pick(_language, "offline") : PortWatchStrings.Pick(_language, "loading");
            _playabilityBody.Children.Add(MakeText(p, 12, "muted"));
            return true;
        }

        // The top build gets a hero row: crown and name in a star column that is trimmed first,
        // with the score and optional FPS in an auto column on the right, then a 6 px bar below.
        var first = snap.TopBuilds[0];
        var heroGrid = new StackPanel { Spacing = 4 };
        var nameRow = new Grid();
        nameRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        nameRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var nameLeft = new Grid { ColumnSpacing = 6 };
        nameLeft.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        nameLeft.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var crownPath = CreateCrownIcon();
        Grid.SetColumn(crownPath, 0);
        nameLeft.Children.Add(crownPath);
        var nameText = MakeText(first.Name, 13, "text", FontWeights.Bold);
        Grid.SetColumn(nameText, 1);
        nameLeft.Children.Add(nameText);
        Grid.SetColumn(nameLeft, 0);
        nameRow.Children.Add(nameLeft);
        // For example, Score 87.3 and Fps 59.96 render as "87.3% · 60 FPS", and a null Fps renders
        // as "87.3%".
        var pct = first.Fps is { } f1
            ? $"{first.Score:0.#}% · {f1:0.#} FPS"
            : $"{first.Score:0.#}%";
        var scoreRight = MakeText(pct, 11.5, "accent", FontWeights.SemiBold);
        scoreRight.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(scoreRight, 1);
        nameRow.Children.Add(scoreRight);
        heroGrid.Children.Add(nameRow);
        heroGrid.Children.Add(MakeWideProgressBar(first.Score, height: 6));

        _playabilityBody.Children.Add(heroGrid);

        // The second and third builds share two equal columns, and the right column stays empty
        // when there are only two. Builds after the third are not drawn, although they still count
        // in the structure key.
        if (snap.TopBuilds.Count > 1)
        {
            var runnerUpRow = new Grid { ColumnSpacing = CardGap, Margin = new Thickness(0, 2, 0, 0) };
            runnerUpRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            runnerUpRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var second = CreateRunnerUpColumn(rank: 2, snap.TopBuilds[1]);
            Grid.SetColumn(second, 0);
            runnerUpRow.Children.Add(second);

            if (snap.TopBuilds.Count > 2)
            {
                var third = CreateRunnerUpColumn(rank: 3, snap.TopBuilds[2]);
                Grid.SetColumn(third, 1);
                runnerUpRow.Children.Add(third);
            }

            _playabilityBody.Children.Add(runnerUpRow);
        }

        return true;
    }

    /// <summary>
    /// Encodes language, live flag, error flag, build count and each build's name, score and FPS.
    /// Numbers use the invariant culture so the key does not depend on the current culture. For
    /// example: "en|1|O|2|Alpha:87.3:60|Beta:70:-".
    /// </summary>
    private string BuildPlayabilityStructureKey(PortWatchSnapshot snap, bool hasLive)
    {
        var sb = new StringBuilder();
        sb.Append(_language).Append('|').Append(hasLive ? '1' : '0').Append('|').Append(snap.LastError.Length > 0 ? 'E' : 'O');
        sb.Append('|').Append(snap.TopBuilds.Count);
        foreach (var build in snap.TopBuilds)
        {
            // Score and FPS are written with "0.#", so changes too small to show at one decimal do
            // not change the key or cause a rebuild.
            sb.Append('|')
              .Append(build.Name)
              .Append(':')
              .Append(build.Score.ToString("0.#", CultureInfo.InvariantCulture))
              .Append(':')
              .Append(build.Fps?.ToString("0.#", CultureInfo.InvariantCulture) ?? "-");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Builds a runner-up column: a 16 px rank badge, the name, a score subtitle and a 5 px bar.
    /// The badge number is accent-coloured for rank 2 and muted otherwise.
    /// </summary>
    private FrameworkElement CreateRunnerUpColumn(int rank, PlayabilityBuildEntry build)
    {
        var col = new StackPanel { Spacing = 4 };

        var nameRow = new Grid { ColumnSpacing = 5 };
        nameRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        nameRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var badge = new Border
        {
            Width = 16,
            Height = 16,
            CornerRadius = new CornerRadius(4),
            Background = ResolveBrush("soft"),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = rank.ToString(CultureInfo.InvariantCulture),
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = ResolveBrush(rank == 2 ? "accent" : "muted"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        Grid.SetColumn(badge, 0);
        nameRow.Children.Add(badge);

        var nameText = MakeText(build.Name, 11.5, "text", FontWeights.SemiBold);
        Grid.SetColumn(nameText, 1);
        nameRow.Children.Add(nameText);
        col.Children.Add(nameRow);

        // FPS is shown with no decimals here, while the hero row shows one.
        var subText = build.Fps is { } fps
            ? $"{build.Score:0.#}% · {fps:0} FPS"
            : $"{build.Score:0.#}%";
        col.Children.Add(MakeText(subText, 10.5, "muted"));
        col.Children.Add(MakeWideProgressBar(build.Score, height: 5));

        return col;
    }

    /// <summary>绘制一个迷你皇冠图形。</summary>
    private Microsoft.UI.Xaml.Shapes.Path CreateCrownIcon()
    {
        // A closed, filled outline of seven points drawn in a roughly 14×11 unit space.
        // Stretch.Uniform scales it into the 14×12 element.
        var figure = new PathFigure
        {
            StartPoint = new Point(1.2, 10.5),
            IsClosed = true,
            IsFilled = true,
        };
        figure.Segments.Add(new LineSegment { Point = new Point(0.4, 3.2) });
        figure.Segments.Add(new LineSegment { Point = new Point(4.2, 6.2) });
        figure.Segments.Add(new LineSegment { Point = new Point(7.0, 1.2) });
        figure.Segments.Add(new LineSegment { Point = new Point(9.8, 6.2) });
        figure.Segments.Add(new LineSegment { Point = new Point(13.6, 3.2) });
        figure.Segments.Add(new LineSegment { Point = new Point(12.8, 10.5) });

        var geom = new PathGeometry();
        geom.Figures.Add(figure);

        return new Microsoft.UI.Xaml.Shapes.Path
        {
            Width = 14,
            Height = 12,
            Stretch = Stretch.Uniform,
            Data = geom,
            Fill = ResolveBrush("accent"),
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>构建 FPS 卡片，返回是否有可显示的数据。</summary>
    private bool RenderFpsCard(bool forceRebuild, out bool rebuilt)
    {
        rebuilt = false;
        // Uses the cached selection, or asks the delegate again when the cache is empty.
        var repo = _selectedRepo.Length > 0 ? _selectedRepo : (_getSelectedRepo() ?? string.Empty).Trim();
        var gpu = _settings.GpuOverride;
        var snap = _getSnapshot();
        // The card can show only if the snapshot has lab samples, any builds or site stats.
        // Otherwise the body and key are cleared, so fresh data always rebuilds, and rebuilt is
        // set only if something was actually cleared.
        var hasAny = snap.LabSamples is not null || snap.AllBuilds.Count > 0 || snap.SiteStats is not null;
        if (!hasAny)
        {
            if (_fpsBody.Children.Count > 0 || !string.IsNullOrEmpty(_fpsStructureKey))
            {
                _fpsBody.Children.Clear();
                _fpsStructureKey = string.Empty;
                rebuilt = true;
            }
            return false;
        }

        RepoFpsEstimate? est = null;
        // Sources are tried in order and the first result with HasData wins. Null results are
        // skipped, and a non-null result without data is kept only until a later source returns
        // something.
        foreach (var source in _fpsSources)
        {
            var r = source.TryEstimate(repo, gpu);
            if (r is null) continue;
            est = r;
            if (r.HasData) break;
            // 当前来源返回空 → 继续尝试下一个来源
        }

        // No source produced usable data, so the body is cleared the same way as when the snapshot
        // is empty.
        if (est is null || !est.HasData)
        {
            if (_fpsBody.Children.Count > 0 || !string.IsNullOrEmpty(_fpsStructureKey))
            {
                _fpsBody.Children.Clear();
                _fpsStructureKey = string.Empty;
                rebuilt = true;
            }
            return false;
        }

        // The matched GPU name is preferred over the detected one, and an empty result drops the
        // GPU line.
        var gpuLine = est.MatchedGpu.Length > 0 ? est.MatchedGpu : est.DetectedGpu;
        // The key includes the GPU override, so changing the override rebuilds the card even when
        // the numbers are the same.
        var structureKey = string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2:0.#}|{3}|{4}|{5}|{6}|{7}",
            _language, repo, est.MedianFps!.Value, est.MedianLow1?.ToString("0.#", CultureInfo.InvariantCulture) ?? "-", gpuLine, est.TestersCount, est.SampleCount, gpu);
        // If the key is unchanged and a body exists, the card stays visible without touching its
        // children.
        if (!forceRebuild && string.Equals(structureKey, _fpsStructureKey, StringComparison.Ordinal) && _fpsBody.Children.Count > 0)
            return true;

        _fpsStructureKey = structureKey;
        _fpsBody.Children.Clear();
        rebuilt = true;

        // Body order: header, repository label (or a "no repo" text), large median FPS with an
        // optional 1% low, GPU line, then the tester and sample counts.
        _fpsBody.Children.Add(MakeHeader("\uE950", PortWatchStrings.Pick(_language, "fpsTitle")));
        var repoLabel = repo.Length > 0 ? repo : PortWatchStrings.Pick(_language, "noRepoSelected");
        _fpsBody.Children.Add(MakeText(repoLabel, 11.5, "muted", FontWeights.SemiBold));
        var fpsRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Bottom };
        fpsRow.Children.Add(MakeText($"~{est.MedianFps!.Value:0.#} FPS", 20, "accent", FontWeights.Bold));
        if (est.MedianLow1 is { } low1)
        {
            var bottomTxt = MakeText($"1% Low {low1:0.#}", 11.5, "muted", FontWeights.SemiBold);
            bottomTxt.VerticalAlignment = VerticalAlignment.Bottom;
            bottomTxt.Margin = new Thickness(0, 0, 0, 3);
            fpsRow.Children.Add(bottomTxt);
        }
        _fpsBody.Children.Add(fpsRow);
        if (gpuLine.Length > 0)
            _fpsBody.Children.Add(MakeText(gpuLine, 11.5, "text"));

        // Only positive counts are listed. For example, 12 testers and 0 samples give just "12"
        // plus the translated testers word; two parts are joined with " · ".
        var parts = new List<string>();
        if (est.TestersCount > 0) parts.Add($"{est.TestersCount:N0} {PortWatchStrings.Pick(_language, "testers")}");
        if (est.SampleCount > 0) parts.Add($"{est.SampleCount:N0} {PortWatchStrings.Pick(_language, "samples")}");
        if (parts.Count > 0)
            _fpsBody.Children.Add(MakeText(string.Join(" · ", parts), 11.0, "muted"));

        return true;
    }

    /// <summary>
    /// Reconciles plugin cards with the current contributions. It creates cards for newly enabled
    /// widgets, updates and re-renders existing ones, and removes cards no longer listed or
    /// enabled. If the delegate throws, the list is treated as empty, which removes every plugin
    /// card. Returns true whenever any enabled widget exists, because each one is re-rendered on
    /// every sync.
    /// </summary>
    private bool SyncPluginWidgetCards()
    {
        IReadOnlyList<HostWidgetContribution> widgets;
        try { widgets = _getPluginWidgets(); }
        catch { widgets = Array.Empty<HostWidgetContribution>(); }

        bool structural = false;
        var activeKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var contribution in widgets)
        {
            // Contributions that share a key, ignoring case, share one card, and the last one
            // processed supplies its content.
            var key = contribution.PluginId + "/" + contribution.WidgetId;
            if (!_settings.IsPluginWidgetEnabled(key)) continue;
            activeKeys.Add(key);

            if (!_pluginCards.TryGetValue(key, out var entry))
            {
                var body = new StackPanel { Spacing = 6 };
                var card = CreateCard(key, body);
                entry = new PluginCardEntry(key, card, body, contribution);
                _pluginCards[key] = entry;
                _stage.Children.Add(card);
                structural = true;
            }
            else
            {
                // The card and body persist; only the contribution is swapped and the brushes and
                // menu text are refreshed.
                entry.Contribution = contribution;
                ApplyCardBrushes(entry.Card);
                UpdateCardContextMenu(entry.Card);
            }

            RenderPluginWidgetCard(entry);
            structural = true;
        }

        // The keys are copied with ToList before entries are removed from the dictionary being
        // enumerated. Saved positions of removed cards stay in settings.
        foreach (var key in _pluginCards.Keys.Where(k => !activeKeys.Contains(k)).ToList())
        {
            if (_pluginCards.Remove(key, out var entry))
            {
                _stage.Children.Remove(entry.Card);
                structural = true;
            }
        }
        return structural;
    }

    /// <summary>渲染单个插件小组件卡片：标题 + UI 树（有声明式树则解释渲染，否则 Body 回退）。</summary>
    private void RenderPluginWidgetCard(PluginCardEntry entry)
    {
        var c = entry.Contribution;
        entry.Body.Children.Clear();
        entry.Body.Children.Add(MakeHeader(
            string.IsNullOrWhiteSpace(c.Glyph) ? "\uE8A5" : c.Glyph,
            string.IsNullOrWhiteSpace(c.Title) ? c.WidgetId : c.Title));

        // A Render delegate gets a context built from the optional delegates or their empty
        // fallbacks. If it throws, the error is logged and the static Body is used instead. A null
        // tree leaves only the header.
        UiNode? tree = null;
        if (c.Render is not null)
        {
            try
            {
                var info = _getLauncherInfo?.Invoke() ?? EmptyLauncherInfo.Instance;
                // With no text delegate, Text returns its key unchanged.
                var widgetCtx = new BuiltInWidgetContext(
                    _language,
                    _getLauncherText ?? (k => k),
                    _getPluginSettings?.Invoke(c.PluginId) ?? EmptyPluginSettings.Instance,
                    info,
                    new WidgetPlacement
                    {
                        InstanceId = entry.Key,
                        PluginId = c.PluginId,
                        WidgetId = c.WidgetId,
                        Width = c.PreferredWidth,
                        Height = c.PreferredHeight,
                    });
                tree = c.Render(widgetCtx);
            }
            catch (Exception ex)
            {
                LauncherLog.Write("widgets", "插件小组件渲染失败 (" + entry.Key + ")：" + ex.Message);
                tree = c.Body;
            }
        }
        else
        {
            tree = c.Body;
        }

        if (tree is not null)
        {
            // Tones in the tree resolve through ResolveUiToneBrush, and commands go to the
            // contribution's ExecuteCommand.
            var renderer = new UiNodeRenderer(ResolveUiToneBrush, c.ExecuteCommand);
            var rendered = renderer.Render(tree);
            if (rendered is not null) entry.Body.Children.Add(rendered);
        }
    }

    /// <summary>
    /// Sizes the stage to the surface, picks card widths from the available width, and places every
    /// visible card. A saved custom position overrides the default one. Does nothing until the
    /// surface has a size.
    /// </summary>
    private void ApplyResponsiveLayout()
    {
        var width = ActualWidth;
        var height = ActualHeight;
        if (width <= 0 || height <= 0) return;
        if (double.IsNaN(_stage.Width) || Math.Abs(_stage.Width - width) > 0.01) _stage.Width = width;
        if (double.IsNaN(_stage.Height) || Math.Abs(_stage.Height - height) > 0.01) _stage.Height = height;

        // The available width is the surface minus both side paddings, but at least 240. Below 540
        // the layout is compact and both built-in cards take the full width up to 380. For
        // example, a width of 1000 gives 952 available: playability 952 × 0.44 ≈ 418.9, and FPS
        // 952 × 0.36 ≈ 342.7, clamped to 340.
        var availableWidth = Math.Max(240, width - OuterPaddingX * 2);
        var compact = availableWidth < 540;
        var nativeWidth = compact ? Math.Clamp(availableWidth, 240, 380) : Math.Clamp(availableWidth * 0.44, 260, 420);
        var fpsNativeWidth = compact ? Math.Clamp(availableWidth, 240, 380) : Math.Clamp(availableWidth * 0.36, 220, 340);
        var playabilityVisible = _playabilityCard.Visibility == Visibility.Visible;
        var fpsVisible = _fpsCard.Visibility == Visibility.Visible;
        if (playabilityVisible && fpsVisible && !compact && nativeWidth + fpsNativeWidth + CardGap > availableWidth)
        {
            var fitScale = (availableWidth - CardGap) / (nativeWidth + fpsNativeWidth);
            nativeWidth = Math.Floor(nativeWidth * fitScale);
            fpsNativeWidth = Math.Floor(fpsNativeWidth * fitScale);
        }

        var cards = new List<(string Key, Border Card, double Width, double Height)>();
        if (playabilityVisible)
        {
            if (double.IsNaN(_playabilityCard.Width) || Math.Abs(_playabilityCard.Width - nativeWidth) > 0.01)
                _playabilityCard.Width = nativeWidth;
            // 148 and 136 are fallback heights, used only if the card is not laid out and
            // measuring it fails.
            cards.Add((PlayabilityCardKey, _playabilityCard, nativeWidth, 148));
        }

        if (fpsVisible)
        {
            if (double.IsNaN(_fpsCard.Width) || Math.Abs(_fpsCard.Width - fpsNativeWidth) > 0.01)
                _fpsCard.Width = fpsNativeWidth;
            cards.Add((FpsCardKey, _fpsCard, fpsNativeWidth, 136));
        }

        foreach (var entry in _pluginCards.Values)
        {
            // A plugin card uses its preferred width, or 260 by default, clamped between 220 and
            // the smaller of 360 and the available width. The available width is at least 240, so
            // the clamp range is never inverted. The height is the preferred height, or 110.
            var w = Math.Clamp(entry.Contribution.PreferredWidth > 0 ? entry.Contribution.PreferredWidth : 260, 220, Math.Min(360, availableWidth));
            var h = entry.Contribution.PreferredHeight > 0 ? entry.Contribution.PreferredHeight : 110;
            if (double.IsNaN(entry.Card.Width) || Math.Abs(entry.Card.Width - w) > 0.01)
                entry.Card.Width = w;
            cards.Add((entry.Key, entry.Card, w, h));
        }

        var defaultX = OuterPaddingX;
        var defaultY = OuterPaddingTop;
        double rowHeight = 0;
        // Cards are placed in order: playability, FPS, then plugin cards in dictionary order. A
        // card wraps to a new row only if it would overflow and is not the first in its row.
        foreach (var (key, card, cardW, fallbackH) in cards)
        {
            var cardH = card.ActualHeight > 0 ? card.ActualHeight : MeasureCardHeight(card, cardW, fallbackH);
            if (defaultX > OuterPaddingX && defaultX + cardW > OuterPaddingX + availableWidth + 0.5)
            {
                defaultX = OuterPaddingX;
                defaultY += rowHeight + CardGap;
                rowHeight = 0;
            }

            var x = defaultX;
            // The top is capped so the card ends above the bottom reserved band. For example,
            // height 472 and card height 148 give max(16, 472 - 188 - 148) = 136, so a second row
            // at 176 is drawn at 136.
            var y = Math.Min(defaultY, Math.Max(OuterPaddingTop, height - BottomReserved - cardH));
            // A missing key leaves pos null, and the card keeps its flow position.
            _settings.Positions.TryGetValue(key, out var pos);
            PositionCard(card, pos, x, y, cardW, cardH);

            defaultX += cardW + CardGap;
            rowHeight = Math.Max(rowHeight, cardH);
        }
    }

    /// <summary>按指定宽度实测卡片高度，供尚未布局的卡片使用。</summary>
    private static double MeasureCardHeight(Border card, double width, double fallback)
    {
        try
        {
            card.Measure(new Size(width, double.PositiveInfinity));
            // Heights of 20 or less are treated as not measured, and measuring exceptions are
            // ignored, so either case returns the fallback.
            if (card.DesiredSize.Height > 20d) return card.DesiredSize.Height;
        }
        catch { }
        return fallback;
    }

    /// <summary>
    /// Maps a saved ratio back to canvas coordinates, or uses the default position, then clamps it.
    /// For example, width 839, card width 280 and XRatio 0.5 give 24 + 0.5 × 535 = 291.5.
    /// Coordinates are written only when they differ by more than 0.01, which avoids needless
    /// layout passes.
    /// </summary>
    private void PositionCard(Border card, WidgetCardPosition? ratio, double defaultX, double defaultY, double cardW, double cardH)
    {
        double x = defaultX;
        double y = defaultY;
        if (ratio is not null && ratio.Custom)
        {
            var width = ActualWidth > 0 ? ActualWidth : 839;
            var height = ActualHeight > 0 ? ActualHeight : 472;
            var maxRx = Math.Max(1.0, width - cardW - OuterPaddingX);
            var maxRy = Math.Max(1.0, height - cardH - OuterPaddingTop);
            x = OuterPaddingX + Math.Clamp(ratio.XRatio, 0, 1) * maxRx;
            y = OuterPaddingTop + Math.Clamp(ratio.YRatio, 0, 1) * maxRy;
        }

        var clamped = ClampPosition(card, x, y);
        var prevLeft = Canvas.GetLeft(card);
        var prevTop = Canvas.GetTop(card);
        if (double.IsNaN(prevLeft) || Math.Abs(prevLeft - clamped.X) > 0.01)
            Canvas.SetLeft(card, clamped.X);
        if (double.IsNaN(prevTop) || Math.Abs(prevTop - clamped.Y) > 0.01)
            Canvas.SetTop(card, clamped.Y);
    }

    /// <summary>
    /// Keeps the card CardGap from the left, right and bottom edges and 10 from the top. For
    /// example, width 839 and card width 280 allow x from 12 to 547. When the card is larger than
    /// the surface, the maximum collapses to the minimum and the card is pinned near the top-left.
    /// </summary>
    private Point ClampPosition(Border card, double x, double y)
    {
        var width = ActualWidth > 0 ? ActualWidth : 839;
        var height = ActualHeight > 0 ? ActualHeight : 472;
        var cardW = card.Width > 0 ? card.Width : 280;
        var cardH = card.ActualHeight > 0 ? card.ActualHeight : 140;
        double minX = CardGap;
        double maxX = Math.Max(minX, width - cardW - CardGap);
        double minY = 10;
        double maxY = Math.Max(minY, height - cardH - CardGap);
        return new Point(Math.Clamp(x, minX, maxX), Math.Clamp(y, minY, maxY));
    }

    private FrameworkElement MakeHeader(string glyph, string title)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, VerticalAlignment = VerticalAlignment.Center };
        // The font family lists two icon fonts; the second is used where the first is unavailable.
        var icon = new FontIcon { Glyph = glyph, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 13, Foreground = ResolveBrush("accent"), VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(icon);
        row.Children.Add(MakeText(title, 13, "text", FontWeights.SemiBold));
        return row;
    }

    /// <summary>
    /// Draws a track whose two star columns are proportional to the score clamped to 0–100, with
    /// the fill in the first column. For example, 75 gives 75* and 25*. A score of 0 still gives
    /// the fill 0.5* against 100*.
    /// </summary>
    private UIElement MakeWideProgressBar(double scorePercent, double height)
    {
        var clamped = Math.Clamp(scorePercent, 0, 100);
        var radius = height / 2.0;

        var track = new Grid { Height = height, HorizontalAlignment = HorizontalAlignment.Stretch, CornerRadius = new CornerRadius(radius), Background = ResolveBrush("soft") };
        track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.5, clamped), GridUnitType.Star) });
        track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0, 100.0 - clamped), GridUnitType.Star) });

        var fill = new Border { CornerRadius = new CornerRadius(radius), Background = ResolveBrush("accent"), HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
        Grid.SetColumn(fill, 0);
        track.Children.Add(fill);

        return track;
    }

    /// <summary>
    /// Every text is a single line trimmed with an ellipsis, so long names never grow a card's
    /// height.
    /// </summary>
    private TextBlock MakeText(string text, double fontSize, string tone, Windows.UI.Text.FontWeight? weight = null)
    {
        var tb = new TextBlock
        {
            Text = text,
            FontSize = fontSize,
            FontWeight = weight ?? FontWeights.Normal,
            Foreground = ResolveBrush(tone),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1,
            VerticalAlignment = VerticalAlignment.Center,
        };
        return tb;
    }

    /// <summary>
    /// Brushes are compared by reference and assigned only when the lookup returns a different
    /// instance, so repeated refreshes leave unchanged cards alone.
    /// </summary>
    private void ApplyCardBrushes(Border card)
    {
        var bg = _brush("SurfaceBrush");
        var border = _brush("LineBrush");
        if (!ReferenceEquals(card.Background, bg)) card.Background = bg;
        if (!ReferenceEquals(card.BorderBrush, border)) card.BorderBrush = border;
    }

    /// <summary>
    /// Maps the built-in tone names to resource keys. The match is case-sensitive, and any other
    /// name falls back to TextBrush.
    /// </summary>
    private Brush ResolveBrush(string tone) => tone switch
    {
        "muted" => _brush("MutedBrush"),
        "accent" => _brush("GreetingAccentBrush"),
        "soft" => _brush("BadgeBrush"),
        "line" => _brush("LineBrush"),
        _ => _brush("TextBrush"),
    };

    /// <summary>
    /// Tones coming from plugin UI trees are matched case-insensitively, a null tone is accepted,
    /// and "danger" is added. Unknown tones fall back to TextBrush.
    /// </summary>
    private Brush ResolveUiToneBrush(string tone) => (tone ?? string.Empty).ToLowerInvariant() switch
    {
        "muted" => _brush("MutedBrush"),
        "accent" => _brush("GreetingAccentBrush"),
        "danger" => _brush("RepositoryNewBadgeBrush"),
        "line" => _brush("LineBrush"),
        "soft" => _brush("BadgeBrush"),
        _ => _brush("TextBrush"),
    };

    /// <summary>
    /// Contribution is settable because each sync replaces it, while the card and body built on
    /// first sight stay in place.
    /// </summary>
    private sealed class PluginCardEntry
    {
        public string Key { get; }
        public Border Card { get; }
        public StackPanel Body { get; }
        public HostWidgetContribution Contribution { get; set; }

        public PluginCardEntry(string key, Border card, StackPanel body, HostWidgetContribution contribution)
        {
            Key = key; Card = card; Body = body; Contribution = contribution;
        }
    }

    /// <summary>
    /// Context passed to a plugin's Render delegate. It is built fresh on every render, holding the
    /// language, text lookup, plugin settings, launcher info and this card's placement.
    /// </summary>
    private sealed class BuiltInWidgetContext : IWidgetContext
    {
        private readonly Func<string, string> _text;

        public BuiltInWidgetContext(
            string language,
            Func<string, string> text,
            IPluginSettings settings,
            ILauncherInfo launcher,
            WidgetPlacement placement)
        {
            Language = language;
            _text = text;
            Settings = settings;
            Launcher = launcher;
            Placement = placement;
        }

        public string Language { get; }
        public string Text(string key) => _text(key);
        public IPluginSettings Settings { get; }
        public ILauncherInfo Launcher { get; }
        public WidgetPlacement Placement { get; }
    }

    /// <summary>
    /// Used when no settings delegate is given: every read returns its default value and every
    /// write or save is discarded.
    /// </summary>
    private sealed class EmptyPluginSettings : IPluginSettings
    {
        public static EmptyPluginSettings Instance { get; } = new();
        public string Get(string key, string defaultValue = "") => defaultValue;
        public double GetNumber(string key, double defaultValue = 0) => defaultValue;
        public bool GetFlag(string key, bool defaultValue = false) => defaultValue;
        public void Set(string key, string value) { }
        public void SetNumber(string key, double value) { }
        public void SetFlag(string key, bool value) { }
        public void Save() { }
    }

    /// <summary>
    /// Used when no launcher-info delegate is given. It returns empty strings, zero counts, a null
    /// progress, empty lists, ArchiveIsStale as true and a machine load of (-1, -1, -1).
    /// </summary>
    private sealed class EmptyLauncherInfo : ILauncherInfo
    {
        public static EmptyLauncherInfo Instance { get; } = new();
        public string Version => string.Empty;
        public string Language => "zh-CN";
        public int RepositoryCount => 0;
        public int DeployedCount => 0;
        public string SelectedRepository => string.Empty;
        public double? ProjectProgress => null;
        public string ProgressMilestone => string.Empty;
        public string LatestEventTitle => string.Empty;
        public string LatestEventDate => string.Empty;
        public int ProjectCount => 0;
        public int ActiveThisWeek => 0;
        public bool ArchiveIsStale => true;
        public IReadOnlyList<SaveSlotInfo> SaveSlots => Array.Empty<SaveSlotInfo>();
        public IReadOnlyList<JobInfo> ActiveJobs => Array.Empty<JobInfo>();
        public string Greeting => string.Empty;
        public MachineLoad ReadMachineLoad() => new(-1, -1, -1);
    }
}
