/*
 * Turns rank ids into badge data and draws each badge as a bordered, bold label with an optional
 * layered composition "foil" behind the text. A DataContext change runs ApplyData: it tears down
 * any old foil, sizes the text, and picks a foil style or falls back to system colors. It then
 * calls UpdateFoilGeometry, which builds the foil the first time the control is loaded, styled and
 * large enough. After that it fits every gradient to the host's current pixel size and restarts
 * the animations. Loaded and host size changes rerun the geometry step, and Unloaded detaches the
 * visuals so they are rebuilt from scratch later.
 */
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace LauncherVI;

/// <summary>
/// FontSize defaults to 12 because Create never passes one, and ColorId is non-null only for the
/// "sponsor" rank.
/// </summary>
internal sealed record LauncherRankBadgeData(
    string Id,
    string Label,
    string? ColorId,
    bool HighContrast,
    bool ReduceMotion,
    double FontSize = 12)
{
    /// <summary>
    /// Duplicate ids are dropped by ordinal comparison, keeping first-occurrence order, and ids
    /// rejected by IsTitle are skipped; empty input yields an empty array.
    /// </summary>
    internal static LauncherRankBadgeData[] Create(
        IEnumerable<string> ranks,
        Func<string, string> text,
        string colorId,
        bool highContrast,
        bool reduceMotion) =>
        ranks.Distinct(StringComparer.Ordinal)
            .Where(LauncherPreferenceLabels.IsTitle)
            .Select(id => new LauncherRankBadgeData(
                id,
                text(LauncherPreferenceLabels.Title(id)),
                id == "sponsor" ? colorId : null,
                highContrast,
                reduceMotion))
            .ToArray();
}

public sealed class LauncherRankBadge : UserControl
{
    /// <summary>
    /// Added first to the grid so the foil paints beneath both text blocks, and made
    /// non-hit-testable so it never takes pointer input.
    /// </summary>
    private readonly Grid _foilHost = new() { IsHitTestVisible = false };
    private readonly TextBlock _text = CreateText();
    private readonly TextBlock _textShadow = CreateText();
    private readonly Border _frame = new() { CornerRadius = new(3), BorderThickness = new(1) };
    /// <summary>
    /// These composition objects exist only while a foil is attached; a null _layers is the signal
    /// that AttachFoil must run again.
    /// </summary>
    private ContainerVisual? _layers;
    private RectangleClip? _clip;
    private CompositionLinearGradientBrush? _drift;
    private CompositionLinearGradientBrush? _sweep;
    private CompositionLinearGradientBrush? _rim;
    private CompositionRadialGradientBrush? _firstGlint;
    private CompositionRadialGradientBrush? _secondGlint;
    /// <summary>
    /// Corner radius of the foil clip, kept one pixel smaller than the frame radius (minimum 1) so
    /// the foil sits inside the 1px border.
    /// </summary>
    private float _innerRadius = 2;
    private LauncherRankBadgeStyles.Foil? _style;

    public LauncherRankBadge()
    {
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Center;
        IsTabStop = false;
        // The shadow copy sits 1px lower and is hidden from the automation tree so screen readers
        // announce the label only once.
        _textShadow.RenderTransform = new TranslateTransform { Y = 1 };
        AutomationProperties.SetAccessibilityView(_textShadow, AccessibilityView.Raw);
        var content = new Grid();
        content.Children.Add(_foilHost);
        content.Children.Add(_textShadow);
        content.Children.Add(_text);
        _frame.Child = content;
        Content = _frame;
        DataContextChanged += (_, _) => ApplyData();
        Loaded += (_, _) => UpdateFoilGeometry();
        Unloaded += (_, _) => DetachFoil();
        _foilHost.SizeChanged += (_, _) => UpdateFoilGeometry();
    }

    private static TextBlock CreateText() => new()
    {
        Margin = new(3, 1, 3, 1),
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        FontSize = 12,
        FontWeight = FontWeights.Bold,
        LineHeight = 15,
        LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
        TextWrapping = TextWrapping.NoWrap
    };

    private void ApplySize(double requested)
    {
        // Non-positive sizes become 12 and results are clamped to 8..16; for 12 this gives margins
        // 3.4 by 1.3, line height 13.9, radius 3.4 and inner radius 2.4.
        var size = Math.Clamp(requested > 0 ? requested : 12, 8, 16);
        var horizontal = Math.Round(size * .28, 1);
        var vertical = Math.Round(size * .11, 1);
        var lineHeight = Math.Round(size * 1.16, 1);
        var radius = Math.Round(Math.Clamp(size * .28, 2, 3.5), 1);
        _text.FontSize = _textShadow.FontSize = size;
        _text.LineHeight = _textShadow.LineHeight = lineHeight;
        _text.Margin = _textShadow.Margin = new(horizontal, vertical, horizontal, vertical);
        _innerRadius = (float)Math.Max(1, radius - 1);
        LauncherCornerStyle.Apply(_frame, Border.CornerRadiusProperty, new CornerRadius(radius));
    }

    private void ApplyData()
    {
        // Detaching first keeps layers and animations built for a previous rank or size from
        // surviving the data change.
        DetachFoil();
        var data = DataContext as LauncherRankBadgeData;
        ApplySize(data?.FontSize ?? 12);
        // No data, high contrast, or a null lookup result leaves _style null, which selects the
        // system-color branch and suppresses the foil.
        _style = data is null || data.HighContrast ? null : LauncherRankBadgeStyles.Get(data.Id, data.ColorId);
        _text.Text = _textShadow.Text = data?.Label ?? string.Empty;
        AutomationProperties.SetName(this, _text.Text);

        if (_style is { } style)
        {
            _frame.Background = new SolidColorBrush(style.Base);
            _frame.BorderBrush = new SolidColorBrush(style.Stroke);
            _text.Foreground = new SolidColorBrush(style.Text);
            _textShadow.Foreground = new SolidColorBrush(style.TextShadow);
            _textShadow.Visibility = Visibility.Visible;
        }
        else
        {
            // The fallback shares one foreground brush between text and border and collapses the
            // shadow.
            var settings = new Windows.UI.ViewManagement.UISettings();
            _frame.Background = new SolidColorBrush(settings.GetColorValue(Windows.UI.ViewManagement.UIColorType.Background));
            var foreground = new SolidColorBrush(settings.GetColorValue(Windows.UI.ViewManagement.UIColorType.Foreground));
            _text.Foreground = _frame.BorderBrush = foreground;
            _textShadow.Visibility = Visibility.Collapsed;
        }
        UpdateFoilGeometry();
    }

    private void AttachFoil(LauncherRankBadgeStyles.Foil style, string rank, bool reduceMotion)
    {
        // Layers stack in insertion order: drift, grain, then glints or sweep; the rim is added
        // last, on top, by UpdateFoilGeometry.
        var compositor = ElementCompositionPreview.GetElementVisual(_foilHost).Compositor;
        _layers = compositor.CreateContainerVisual();
        _clip = compositor.CreateRectangleClip();
        _clip.TopLeftRadius = _clip.TopRightRadius = _clip.BottomLeftRadius = _clip.BottomRightRadius = new(_innerRadius);
        _layers.Clip = _clip;
        var offsets = LauncherRankBadgeStyles.Offsets(rank);
        _drift = Gradient(compositor);
        // Offsets(rank) must supply at least as many entries as style.Stops, or this indexing
        // throws.
        for (var i = 0; i < style.Stops.Length; i++) AddStop(_drift, offsets[i], LauncherRankBadgeStyles.Rgb(style.Stops[i]));
        AddLayer(_drift);
        var grain = Gradient(compositor);
        // With zero width and height and length 3, the gradient spans 3px around the origin at
        // 115°; Wrap repeats it, so a 1px grain stripe alternates with 2px of transparency.
        SetAngle(grain, 115, 0, 0, 3, 0, 0);
        grain.ExtendMode = CompositionGradientExtendMode.Wrap;
        AddStop(grain, 0, style.Grain);
        AddStop(grain, .333F, style.Grain);
        AddStop(grain, .334F, Colors.Transparent);
        AddStop(grain, 1, Colors.Transparent);
        AddLayer(grain);
        if (rank == "star-scout")
        {
            // Each glint is a solid core that fades to transparent at the edge; the core reaches
            // 1/1.5 ≈ 0.67 of the radius here and 0.8/1.35 ≈ 0.59 for the second glint.
            _firstGlint = AddGlint(1.5F, 1, LauncherRankBadgeStyles.Argb(0xF5FFFFFF));
            _secondGlint = AddGlint(1.35F, .8F, LauncherRankBadgeStyles.Argb(0xE0FFF4FF));
        }
        else if (rank == "vice-city")
        {
            _sweep = Gradient(compositor);
            AddStop(_sweep, .42F, Colors.Transparent);
            AddStop(_sweep, .46F, LauncherRankBadgeStyles.Argb(0x1FFFFFFF));
            AddStop(_sweep, .50F, LauncherRankBadgeStyles.Argb(0xE0FFF8DA));
            AddStop(_sweep, .54F, LauncherRankBadgeStyles.Argb(0x2EFFFFFF));
            AddStop(_sweep, .58F, Colors.Transparent);
            // Without motion the sweep stays still, so it is drawn fainter.
            AddLayer(_sweep, reduceMotion ? .18F : .72F);
        }
        // The rim gets only its two end stops here; its transparent middle stops and its layer are
        // added on the first geometry pass.
        _rim = Gradient(compositor);
        AddStop(_rim, 0, style.Top);
        AddStop(_rim, 1, style.Bottom);
        ElementCompositionPreview.SetElementChildVisual(_foilHost, _layers);
    }

    private void UpdateFoilGeometry()
    {
        // Height must exceed 2 so that 1/height stays below 1 - 1/height and the rim stops below
        // remain ordered.
        if (!IsLoaded || _style is not { } style || DataContext is not LauncherRankBadgeData data ||
            _foilHost.ActualWidth <= 1 || _foilHost.ActualHeight <= 2) return;
        if (_layers is null) AttachFoil(style, data.Id, data.ReduceMotion);
        var width = (float)_foilHost.ActualWidth;
        var height = (float)_foilHost.ActualHeight;
        _layers!.Size = new(width, height);
        _clip!.Right = width;
        _clip.Bottom = height;
        var compositor = _layers.Compositor;
        var gold = data.Id == "vice-city";
        SetAngle(_drift!, 115, 2.4F * width, height);
        // A running animation would override the assigned Offset, so it is stopped and restarted
        // on every pass with keyframes for the new width.
        _drift!.StopAnimation("Offset");
        // With reduced motion the drift rests at -0.7·width, the midpoint of the animated 0 to
        // -1.4·width travel.
        var driftStart = data.ReduceMotion ? -.7F * width : 0;
        _drift.Offset = new(driftStart, 0);
        if (!data.ReduceMotion)
        {
            var animation = compositor.CreateVector2KeyFrameAnimation();
            // Alternate plays forward and back forever, 5s per leg for "vice-city" and 4s
            // otherwise.
            animation.Duration = TimeSpan.FromSeconds(gold ? 5 : 4);
            animation.Direction = AnimationDirection.Alternate;
            animation.IterationBehavior = AnimationIterationBehavior.Forever;
            var easing = gold ? GoldEase(compositor) : compositor.CreateCubicBezierEasingFunction(new(.42F, 0), new(.58F, 1));
            animation.InsertKeyFrame(0, Vector2.Zero);
            animation.InsertKeyFrame(1, new(-1.4F * width, 0), easing);
            _drift.StartAnimation("Offset", animation);
        }
        if (_firstGlint is not null && _secondGlint is not null)
        {
            // For a 100×20 host the centers land at (14, 5.6) and (78, 13.2).
            _firstGlint.EllipseCenter = new(.14F * width, .28F * height);
            _secondGlint.EllipseCenter = new(.78F * width, .66F * height);
        }
        if (_sweep is not null)
        {
            SetAngle(_sweep, 105, 2.2F * width, 1.9F * height, left: -.6F * width, top: -.45F * height);
            _sweep.StopAnimation("Offset");
            // Over 3.8s the sweep holds at start until 18% (≈0.68s), eases to the mirrored end by
            // 72%, then holds there; it jumps back to start on each repeat.
            var start = new Vector2(-1.76F * width, 0);
            var end = -start;
            _sweep.Offset = data.ReduceMotion ? Vector2.Zero : start;
            if (!data.ReduceMotion)
            {
                var animation = compositor.CreateVector2KeyFrameAnimation();
                animation.Duration = TimeSpan.FromSeconds(3.8);
                animation.IterationBehavior = AnimationIterationBehavior.Forever;
                animation.InsertKeyFrame(0, start);
                animation.InsertKeyFrame(.18F, start);
                animation.InsertKeyFrame(.72F, end, GoldEase(compositor));
                animation.InsertKeyFrame(1, end);
                _sweep.StartAnimation("Offset", animation);
            }
        }
        _rim!.StartPoint = Vector2.Zero;
        _rim.EndPoint = new(0, height);
        var stops = _rim.ColorStops;
        // Two stops means this is the first pass since AttachFoil, so the middle stops and the rim
        // layer are added exactly once.
        if (stops.Count == 2)
        {
            stops.Insert(1, compositor.CreateColorGradientStop(.06F, Colors.Transparent));
            stops.Insert(2, compositor.CreateColorGradientStop(.94F, Colors.Transparent));
            AddLayer(_rim);
        }
        // A 1px fade at each edge: for height 20 the stops sit at 0.05 and 0.95.
        stops[1].Offset = 1 / height;
        stops[2].Offset = 1 - 1 / height;
    }

    /// <summary>
    /// RelativeSizeAdjustment makes every layer fill the container, and InsertAtTop stacks it above
    /// earlier layers.
    /// </summary>
    private void AddLayer(CompositionBrush brush, float opacity = 1)
    {
        var visual = _layers!.Compositor.CreateSpriteVisual();
        visual.RelativeSizeAdjustment = Vector2.One;
        visual.Brush = brush;
        visual.Opacity = opacity;
        _layers.Children.InsertAtTop(visual);
    }

    private CompositionRadialGradientBrush AddGlint(float radius, float brightRadius, Windows.UI.Color tint)
    {
        var brush = _layers!.Compositor.CreateRadialGradientBrush();
        brush.MappingMode = CompositionMappingMode.Absolute;
        brush.EllipseRadius = new(radius);
        AddStop(brush, 0, tint);
        AddStop(brush, brightRadius / radius, tint);
        AddStop(brush, 1, Colors.Transparent);
        AddLayer(brush);
        return brush;
    }

    /// <summary>
    /// Absolute mapping puts start and end points in the visual's pixels, which is why geometry is
    /// recomputed whenever the size changes.
    /// </summary>
    private static CompositionLinearGradientBrush Gradient(Compositor compositor)
    {
        var brush = compositor.CreateLinearGradientBrush();
        brush.MappingMode = CompositionMappingMode.Absolute;
        return brush;
    }

    private static void AddStop(CompositionGradientBrush brush, float offset, Windows.UI.Color color) =>
        brush.ColorStops.Add(brush.Compositor.CreateColorGradientStop(offset, color));

    /// <summary>
    /// The angle is measured clockwise from straight up: 90° points right. Unless a length is
    /// given, the gradient spans the box's projection onto that direction. For 90° and width 100 it
    /// runs from x=0 to x=100 through the vertical center.
    /// </summary>
    private static void SetAngle(
        CompositionLinearGradientBrush brush,
        double degrees,
        float width,
        float height,
        float length = 0,
        float left = 0,
        float top = 0)
    {
        var radians = degrees * Math.PI / 180;
        var direction = new Vector2((float)Math.Sin(radians), (float)-Math.Cos(radians));
        var distance = (length > 0 ? length : Math.Abs(width * direction.X) + Math.Abs(height * direction.Y)) / 2;
        var center = new Vector2(left + width / 2, top + height / 2);
        brush.StartPoint = center - distance * direction;
        brush.EndPoint = center + distance * direction;
    }

    /// <summary>
    /// Control points with y=1 make this curve reach nearly full progress early and then settle
    /// slowly.
    /// </summary>
    private static CubicBezierEasingFunction GoldEase(Compositor compositor) =>
        compositor.CreateCubicBezierEasingFunction(new(.22F, 1), new(.36F, 1));

    /// <summary>
    /// Does nothing when no foil is attached. Otherwise it stops both animations, removes the
    /// visual tree and clears every composition field so the next geometry pass rebuilds it; _style
    /// is left as is.
    /// </summary>
    private void DetachFoil()
    {
        if (_layers is null) return;
        _drift?.StopAnimation("Offset");
        _sweep?.StopAnimation("Offset");
        ElementCompositionPreview.SetElementChildVisual(_foilHost, null);
        _layers = null;
        _clip = null;
        _drift = _sweep = _rim = null;
        _firstGlint = _secondGlint = null;
    }
}
