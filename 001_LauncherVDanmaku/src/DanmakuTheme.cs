/*
 * Resolves a fixed set of brushes from the overlay context by key and falls back to solid colours
 * when a lookup throws. From those brushes it derives card colours, group-tag colours and corner
 * radii, using relative-luminance and contrast-ratio math. Change notices come from three sources
 * and all go into ScheduleRefresh: callbacks on the watched solid brushes, the host panel's
 * ActualThemeChanged, and a hidden sentinel Border's CornerRadius. ScheduleRefresh merges them
 * through one pending flag and raises Changed. Attach must be called with the overlay panel before
 * theme and corner changes are tracked, and Dispose undoes every registration. Colour getters
 * recompute on each read, so callers resolve again after Changed.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using LauncherVI.Plugins;
using Windows.UI;

namespace LauncherV.Danmaku;

/// <summary>
///     The launcher's dynamic UI tokens. Brushes are resolved from the launcher
///     context, with built-in fallbacks, and derived card colours are computed
///     from them on demand.
/// </summary>
internal sealed class DanmakuTheme : IDisposable
{
    /// <summary>
    /// Shared by every instance; IconFont chooses between the two on each read.
    /// </summary>
    private static readonly FontFamily FluentIconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    private static readonly FontFamily LegacyIconFont = new("Segoe MDL2 Assets");
    private readonly IOverlayContext _context;
    private readonly DispatcherQueue? _dispatcher;
    /// <summary>
    /// UnregisterPropertyChangedCallback needs the object, the property and the token together, so
    /// each registration is recorded here and Dispose walks this list.
    /// </summary>
    private readonly List<(DependencyObject Object, DependencyProperty Property, long Token)> _callbacks = [];
    /// <summary>
    /// Set by the first Attach; while it is non-null, later Attach calls return early.
    /// </summary>
    private FrameworkElement? _hostRoot;
    private Border? _cornerSentinel;
    /// <summary>
    /// True from the moment ScheduleRefresh queues a flush until Flush starts, so a burst of brush,
    /// theme and corner changes yields one Changed.
    /// </summary>
    private bool _refreshQueued;
    private bool _disposed;

    internal DanmakuTheme(IOverlayContext context)
    {
        _context = context;
        // Captured on the constructing thread; when that thread has no queue this is null and
        // ScheduleRefresh flushes synchronously.
        _dispatcher = DispatcherQueue.GetForCurrentThread();
        // Only the base surface, accent, line and text brushes are watched for
        // live colour changes.
        SurfaceBrush = ResolveBrush("SurfaceBrush", Color.FromArgb(255, 33, 27, 39));
        // Each fallback colour is used only when the context lookup throws one of the two
        // exception types caught in ResolveBrush.
        SurfaceHoverBrush = ResolveBrush("SurfaceHoverBrush", Color.FromArgb(255, 45, 37, 53));
        SurfacePressedBrush = ResolveBrush("SurfacePressedBrush", Color.FromArgb(255, 56, 45, 66));
        SurfaceHoverBorderBrush = ResolveBrush("SurfaceHoverBorderBrush", Color.FromArgb(255, 122, 91, 118));
        LineBrush = ResolveBrush("LineBrush", Color.FromArgb(255, 62, 49, 71));
        TextBrush = ResolveBrush("TextBrush", Color.FromArgb(255, 251, 242, 247));
        MutedBrush = ResolveBrush("MutedBrush", Color.FromArgb(255, 188, 166, 182));
        AccentBrush = ResolveBrush("AccentBrush", Color.FromArgb(255, 255, 92, 157));
        AccentLabelBrush = ResolveBrush("AccentLabelBrush", Microsoft.UI.Colors.White);
        LaunchHoverBrush = ResolveBrush("LaunchHoverBrush", Color.FromArgb(255, 255, 115, 171));
        LaunchPressedBrush = ResolveBrush("LaunchPressedBrush", Color.FromArgb(255, 217, 69, 128));
        LaunchBorderBrush = ResolveBrush("LaunchBorderBrush", Color.FromArgb(255, 240, 106, 159));
        // The strong accent comes from the launcher's GreetingAccentBrush.
        AccentStrongBrush = ResolveBrush("GreetingAccentBrush", Color.FromArgb(255, 255, 92, 157));
        BadgeBrush = ResolveBrush("BadgeBrush", Color.FromArgb(255, 61, 38, 58));
        BadgeLabelBrush = ResolveBrush("BadgeLabelBrush", Color.FromArgb(255, 255, 180, 210));
        FocusBrush = ResolveBrush("FocusBrush", Color.FromArgb(255, 255, 92, 157));
        FocusHaloBrush = ResolveBrush("FocusHaloBrush", Color.FromArgb(255, 22, 18, 26));
        // WatchBrushColor skips anything that is not a SolidColorBrush, so a non-solid brush from
        // the context never triggers a refresh.
        WatchBrushColor(SurfaceBrush);
        WatchBrushColor(AccentBrush);
        WatchBrushColor(LineBrush);
        WatchBrushColor(TextBrush);
    }

    /// <summary>Raised (after debouncing) when the host or a watched brush changes.</summary>
    internal event EventHandler? Changed;

    internal Brush SurfaceBrush { get; }
    internal Brush SurfaceHoverBrush { get; }
    internal Brush SurfacePressedBrush { get; }
    internal Brush SurfaceHoverBorderBrush { get; }
    internal Brush LineBrush { get; }
    internal Brush TextBrush { get; }
    internal Brush MutedBrush { get; }
    internal Brush AccentBrush { get; }
    internal Brush AccentLabelBrush { get; }
    internal Brush LaunchHoverBrush { get; }
    internal Brush LaunchPressedBrush { get; }
    internal Brush LaunchBorderBrush { get; }
    internal Brush AccentStrongBrush { get; }
    internal Brush BadgeBrush { get; }
    internal Brush BadgeLabelBrush { get; }
    internal Brush FocusBrush { get; }
    internal Brush FocusHaloBrush { get; }

    /// <summary>
    /// Colour getters read the brush's current colour on every access and use the fallback only
    /// when the brush is not solid. For example, with the default surface (33,27,39) and accent
    /// (255,92,157), SurfaceHoverColor's fallback moves 8% toward the accent: 33+222×0.08=50.76→51,
    /// 27+65×0.08=32.2→32, 39+118×0.08=48.44→48, giving (51,32,48).
    /// </summary>
    internal Color SurfaceColor => ColorOf(SurfaceBrush, Color.FromArgb(255, 33, 27, 39));
    internal Color SurfaceHoverColor => ColorOf(SurfaceHoverBrush, Mix(SurfaceColor, AccentColor, 0.08));
    internal Color SurfacePressedColor => ColorOf(SurfacePressedBrush, Mix(SurfaceColor, AccentColor, 0.16));
    internal Color SurfaceHoverBorderColor => ColorOf(SurfaceHoverBorderBrush, Mix(LineColor, AccentColor, 0.35));
    internal Color LineColor => ColorOf(LineBrush, Color.FromArgb(255, 62, 49, 71));
    internal Color TextColor => ColorOf(TextBrush, Color.FromArgb(255, 251, 242, 247));
    internal Color MutedColor => ColorOf(MutedBrush, Color.FromArgb(255, 188, 166, 182));
    internal Color AccentColor => ColorOf(AccentBrush, Color.FromArgb(255, 255, 92, 157));
    internal Color AccentLabelColor => ColorOf(AccentLabelBrush, Microsoft.UI.Colors.White);
    /// <summary>
    /// Falls back to AccentColor, and BadgeLabelColor in turn falls back to this, so a non-solid
    /// strong-accent brush also shifts badge label ink.
    /// </summary>
    internal Color AccentStrongColor => ColorOf(AccentStrongBrush, AccentColor);
    internal Color BadgeColor => ColorOf(BadgeBrush, Mix(SurfaceColor, AccentColor, 0.16));
    internal Color BadgeLabelColor => ColorOf(BadgeLabelBrush, AccentStrongColor);
    /// <summary>
    /// The default surface (33,27,39) has a luminance of about 0.01, well below the 0.5 threshold,
    /// so the built-in fallbacks count as dark.
    /// </summary>
    internal bool IsDark => Luminance(SurfaceColor) < 0.5;

    internal bool IsHighContrast
    {
        get
        {
            try
            {
                // A new AccessibilitySettings is created on every read; if creating or querying it
                // throws either caught type, high contrast counts as off.
                return new Windows.UI.ViewManagement.AccessibilitySettings().HighContrast;
            }
            catch (Exception ex) when (ex is InvalidOperationException or COMException)
            {
                return false;
            }
        }
    }

    /// <summary>
    ///     True while the application's ControlCornerRadius resource has a top-left
    ///     radius of 0: every rounded shape and pill then collapses to square corners.
    /// </summary>
    internal bool SquareCorners =>
        Application.Current.Resources.TryGetValue("ControlCornerRadius", out var radius) &&
        radius is CornerRadius { TopLeft: <= 0 };

    /// <summary>Segoe Fluent Icons, falling back to Segoe MDL2 Assets in square-corner mode.</summary>
    internal FontFamily IconFont => SquareCorners ? LegacyIconFont : FluentIconFont;

    /// <summary>
    /// The base radius is scaled by zoom and rounded to one decimal, so zoom 1.25 gives 12.5.
    /// Square-corner mode forces 0 whatever the zoom, and the same holds for the radius methods
    /// below.
    /// </summary>
    internal CornerRadius CardRadius(double zoom = 1) => SquareCorners
        ? new CornerRadius(0)
        : new CornerRadius(Math.Round(10 * zoom, 1));

    internal CornerRadius ControlRadius(double zoom = 1) => SquareCorners
        ? new CornerRadius(0)
        : new CornerRadius(Math.Round(6 * zoom, 1));

    internal CornerRadius SmallRadius(double zoom = 1) => SquareCorners
        ? new CornerRadius(0)
        : new CornerRadius(Math.Round(4 * zoom, 1));

    /// <summary>
    /// Half the height gives a full pill, so the default 22 gives 11; negative heights clamp to 0.
    /// </summary>
    internal CornerRadius PillRadius(double height = 22) => SquareCorners
        ? new CornerRadius(0)
        : new CornerRadius(Math.Round(Math.Max(0, height) / 2, 1));

    internal void Attach(Panel overlayRoot)
    {
        // After Dispose, or once a panel is attached, further calls do nothing, so only the first
        // panel is ever tracked.
        if (_disposed || _hostRoot is not null)
        {
            return;
        }

        _hostRoot = overlayRoot;
        // Removed again in Dispose through the stored _hostRoot.
        overlayRoot.ActualThemeChanged += OnActualThemeChanged;
        // A zero-size, invisible, non-hit-testable sentinel whose CornerRadius
        // change triggers a refresh.
        _cornerSentinel = new Border { Width = 0, Height = 0, Opacity = 0, IsHitTestVisible = false, CornerRadius = new CornerRadius(8) };
        // The sentinel must be in the overlay's tree to take part there. Its callback token goes
        // into _callbacks with the brush callbacks, so Dispose releases it the same way.
        overlayRoot.Children.Add(_cornerSentinel);
        var token = _cornerSentinel.RegisterPropertyChangedCallback(
            Border.CornerRadiusProperty,
            (_, _) => ScheduleRefresh());
        _callbacks.Add((_cornerSentinel, Border.CornerRadiusProperty, token));
    }

    /// <summary>The complete card appearance for the selected theme.</summary>
    internal readonly record struct CardAppearance
    {
        /// <summary>
        /// Every member is required, so any object initializer must set all of them; ResolveCard
        /// fills the whole set.
        /// </summary>
        internal required Color Background { get; init; }
        internal required Color Border { get; init; }
        internal required Color HoverBorder { get; init; }
        /// <summary>
        /// Null for the default palette, both normally and under high contrast; every other palette
        /// carries its accent here.
        /// </summary>
        internal required Color? Stripe { get; init; }
        internal required Color NameInk { get; init; }
        internal required Color GuestNameInk { get; init; }
        internal required Color BodyInk { get; init; }
        internal required Color LinkInk { get; init; }
        internal required Color QuoteBackground { get; init; }
        internal required Color QuoteBorder { get; init; }
        internal required Color QuoteInk { get; init; }
        internal required Color LikeIdle { get; init; }
        internal required Color LikeActive { get; init; }
        internal required Color TimeInk { get; init; }
        internal required Color AvatarBackground { get; init; }
        internal required Color AvatarInk { get; init; }
        internal required Color ThinkingBackground { get; init; }
        internal required Color ThinkingBorder { get; init; }
        internal required Color ThinkingInk { get; init; }
        internal required Color AnswerPillBackground { get; init; }
        internal required Color AnswerPillBorder { get; init; }
        internal required Color AnswerPillInk { get; init; }

        /// <summary>True when the surface is dark.</summary>
        internal required bool IsDark { get; init; }

        /// <summary>True under Windows high contrast.</summary>
        internal required bool IsHighContrast { get; init; }
    }

    /// <summary>The wash, border and tag ink for a group colour on the current surface.</summary>
    internal (Color Wash, Color Border, Color Tag) ResolveGroupTag(Color rawGroupColor)
    {
        if (IsHighContrast)
        {
            // Under high contrast only the system surface, line and text colours are used.
            return (SurfaceColor, LineColor, TextColor);
        }

        var surface = SurfaceColor;
        // On a light surface, a bright group colour (luminance above 0.56) is first pulled 36%
        // toward a deep tone. For example, yellow (255,255,0) becomes (175,173,14), so the wash,
        // border and tag do not fade into the surface.
        var source = !IsDark && Luminance(rawGroupColor) > 0.56
            ? Mix(rawGroupColor, Color.FromArgb(255, 32, 26, 40), 0.36)
            : rawGroupColor;
        // The wash only lightly tints the surface and the border tints the line colour. The tag
        // ink is checked against the wash itself, so the tag text stays readable on its own
        // background.
        var wash = Mix(surface, source, IsDark ? 0.18 : 0.13);
        var border = Mix(LineColor, source, IsDark ? 0.44 : 0.40);
        var tag = ReadableAccent(source, wash, TextColor);
        return (wash, border, tag);
    }

    /// <summary>The card appearance for a palette, applied through the current launcher tokens.</summary>
    internal CardAppearance ResolveCard(DanmakuPalette palette, double opacity, bool history)
    {
        // Each token is read once into a local, so the getters, which re-read brushes, are not
        // evaluated repeatedly, and every derived colour below comes from the same values.
        var surface = SurfaceColor;
        var line = LineColor;
        var text = TextColor;
        var muted = MutedColor;
        var accent = AccentColor;
        var heart = AccentStrongColor;
        var dark = IsDark;
        // High contrast also forces alpha 255. For live cards, opacity is clamped to 0..1 and the
        // alpha to 194..250: opacity 0 gives 0.76×255=193.8→194, 0.5 gives 221.85→222, and 1 gives
        // 249.9→250, so live cards are never fully opaque.
        var highContrast = IsHighContrast;

        // History cards are opaque; live cards follow the opacity setting within a near-solid range.
        var alpha = highContrast
            ? (byte)255
            : history
                ? (byte)255
                : (byte)Math.Clamp(Math.Round((0.76 + 0.22 * Math.Clamp(opacity, 0, 1)) * 255d), 194d, 250d);
        // Names are matched exactly and case-sensitively; any other name, including another casing
        // of these three, takes the custom-accent branch.
        var launcherTheme = string.Equals(palette.Name, "default", StringComparison.Ordinal);
        var moderation = string.Equals(palette.Name, "moderation", StringComparison.Ordinal);
        var aiBlue = string.Equals(palette.Name, "ai-blue", StringComparison.Ordinal);

        Color rawBackground;
        Color border;
        Color hoverBorder;
        Color? semanticAccent;
        Color nameInk;
        Color bodyInk;
        Color quoteBorder;
        // Checked before the palette names, so high contrast overrides every palette.
        if (highContrast)
        {
            // Under Windows high contrast every identity hue collapses to the
            // system accent; surface, line and text stay on the OS colours.
            rawBackground = surface;
            border = line;
            hoverBorder = accent;
            semanticAccent = launcherTheme ? null : accent;
            nameInk = text;
            bodyInk = text;
            quoteBorder = accent;
        }
        else if (launcherTheme)
        {
            // Default theme = the launcher's own surfaces, rim and ink. History
            // cards are lifted slightly toward the text ink.
            rawBackground = history ? Mix(surface, text, dark ? 0.04 : 0.025) : surface;
            border = line;
            hoverBorder = SurfaceHoverBorderColor;
            semanticAccent = null;
            nameInk = text;
            bodyInk = text;
            quoteBorder = heart;
        }
        else if (moderation)
        {
            // The badge colour depends only on dark versus light. Name and body ink both pass
            // through ReadableAccent against the tinted background, so the body text also carries
            // the badge hue when contrast allows.
            var badge = dark ? Color.FromArgb(255, 255, 107, 129) : Color.FromArgb(255, 201, 38, 63);
            rawBackground = Mix(surface, badge, dark ? 0.14 : 0.08);
            border = Mix(line, badge, dark ? 0.45 : 0.42);
            hoverBorder = badge;
            semanticAccent = badge;
            nameInk = ReadableAccent(badge, rawBackground, text);
            bodyInk = ReadableAccent(badge, rawBackground, text);
            quoteBorder = badge;
        }
        else if (aiBlue)
        {
            // The same two colours are reused below for thinking blocks and answer pills
            // regardless of palette.
            var assistant = dark ? Color.FromArgb(255, 91, 164, 255) : Color.FromArgb(255, 29, 107, 214);
            rawBackground = Mix(surface, assistant, dark ? 0.14 : 0.075);
            border = Mix(line, assistant, dark ? 0.44 : 0.36);
            hoverBorder = assistant;
            semanticAccent = assistant;
            nameInk = ReadableAccent(assistant, rawBackground, text);
            bodyInk = text;
            quoteBorder = assistant;
        }
        else
        {
            var custom = palette.Accent;
            // On light surfaces, custom accents brighter than luminance 0.62 are pulled 28% toward
            // a deep tone before any tinting, as in ResolveGroupTag.
            var reactionAccent = !dark && Luminance(custom) > 0.62
                ? Mix(custom, Color.FromArgb(255, 36, 30, 43), 0.28)
                : custom;
            rawBackground = Mix(surface, reactionAccent, dark ? 0.11 : 0.085);
            border = Mix(line, reactionAccent, dark ? 0.38 : 0.36);
            // The hover border mixes much further toward the accent than the resting border (about
            // 0.65 against 0.38 on dark), which gives the visible hover change.
            hoverBorder = Mix(line, reactionAccent, dark ? 0.65 : 0.62);
            semanticAccent = reactionAccent;
            nameInk = ReadableAccent(reactionAccent, rawBackground, text);
            bodyInk = text;  // WCAG body contrast is never subject to a vivid swatch
            quoteBorder = reactionAccent;
        }

        // Only the card background gets the computed alpha; every other colour here comes from Mix
        // and stays opaque.
        var calm = WithAlpha(rawBackground, alpha);

        // Thinking blocks and answer pills always use the assistant blue.
        var assistantBlue = dark ? Color.FromArgb(255, 91, 164, 255) : Color.FromArgb(255, 29, 107, 214);
        // These tints start from the opaque rawBackground rather than calm, so card translucency
        // does not carry into the nested blocks.
        var thinkingBackground = highContrast ? surface : Mix(rawBackground, assistantBlue, dark ? 0.22 : 0.1);
        var thinkingBorder = highContrast ? line : Mix(line, assistantBlue, dark ? 0.48 : 0.42);
        var thinkingInk = highContrast ? text : ReadableAccent(assistantBlue, thinkingBackground, text);
        var answerPillBackground = highContrast ? surface : Mix(rawBackground, assistantBlue, dark ? 0.18 : 0.09);
        var answerPillBorder = highContrast ? line : Mix(line, assistantBlue, dark ? 0.45 : 0.35);
        var answerPillInk = highContrast ? text : ReadableAccent(assistantBlue, answerPillBackground, text);
        // For the default palette semanticAccent is null, so the avatar uses the general accent
        // instead.
        var avatarBackground = highContrast
            ? accent
            : Mix(rawBackground, semanticAccent ?? accent, dark ? 0.32 : 0.22);
        var avatarInk = highContrast
            ? AccentLabelColor
            : ReadableAccent(semanticAccent ?? accent, avatarBackground, text);

        // LinkInk uses the name ink for ai-blue and the strong accent for the other palettes.
        // QuoteBackground is a slightly lifted, semi-transparent version of the card background
        // with alpha 210 on dark and 220 on light.
        return new CardAppearance
        {
            Background = calm,
            Border = border,
            HoverBorder = hoverBorder,
            Stripe = semanticAccent,
            NameInk = nameInk,
            GuestNameInk = highContrast ? text : muted,
            BodyInk = bodyInk,
            LinkInk = highContrast ? accent : aiBlue ? nameInk : heart,
            QuoteBackground = highContrast
                ? surface
                : WithAlpha(Mix(rawBackground, text, dark ? 0.06 : 0.045), dark ? (byte)210 : (byte)220),
            QuoteBorder = quoteBorder,
            QuoteInk = highContrast ? text : Mix(muted, text, 0.28),
            LikeIdle = highContrast ? text : muted,
            LikeActive = highContrast
                ? accent
                : dark ? Color.FromArgb(255, 255, 114, 148) : Color.FromArgb(255, 214, 43, 108),
            TimeInk = highContrast ? text : muted,
            AvatarBackground = avatarBackground,
            AvatarInk = avatarInk,
            ThinkingBackground = thinkingBackground,
            ThinkingBorder = thinkingBorder,
            ThinkingInk = thinkingInk,
            AnswerPillBackground = answerPillBackground,
            AnswerPillBorder = answerPillBorder,
            AnswerPillInk = answerPillInk,
            IsDark = dark,
            IsHighContrast = highContrast,
        };
    }

    /// <summary>
    /// Only InvalidOperationException and ArgumentException fall back; any other exception escapes
    /// the constructor. A fallback brush is a new instance owned here, so watching it reacts only
    /// to changes made to that instance.
    /// </summary>
    private Brush ResolveBrush(string key, Color fallback)
    {
        try
        {
            return _context.Brush(key);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            return new SolidColorBrush(fallback);
        }
    }

    /// <summary>
    /// A non-solid brush has no single Color property to watch, so it is skipped silently.
    /// </summary>
    private void WatchBrushColor(Brush brush)
    {
        if (brush is not SolidColorBrush solid)
        {
            return;
        }

        try
        {
            var token = solid.RegisterPropertyChangedCallback(
                SolidColorBrush.ColorProperty,
                (_, _) => ScheduleRefresh());
            _callbacks.Add((solid, SolidColorBrush.ColorProperty, token));
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            // The initial color still renders correctly; only live
            // recoloring is unavailable for this brush instance.
        }
    }

    private void OnActualThemeChanged(FrameworkElement sender, object args) => ScheduleRefresh();

    /// <summary>
    /// Returns early after Dispose or while a flush is already pending, which merges rapid notices.
    /// </summary>
    private void ScheduleRefresh()
    {
        if (_disposed || _refreshQueued)
        {
            return;
        }

        // Set before the synchronous path too; Flush clears it again right away.
        _refreshQueued = true;
        if (_dispatcher is null)
        {
            // Without a dispatcher the refresh runs synchronously.
            Flush();
            return;
        }

        try
        {
            // If the queue refuses or throws, the flag is cleared so a later change can schedule
            // again; the change that failed raises no event.
            if (!_dispatcher.TryEnqueue(Flush))
            {
                _refreshQueued = false;
            }
        }
        catch (InvalidOperationException)
        {
            _refreshQueued = false;
        }
    }

    private void Flush()
    {
        // Cleared before the handlers run, so a handler that changes a watched brush can schedule
        // the next refresh.
        _refreshQueued = false;
        if (_disposed)
        {
            return;
        }

        try
        {
            // Handler exceptions are logged through the context rather than propagated into the
            // dispatcher callback.
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _context.Log.Error("同步启动器个性化样式失败", ex);
        }
    }

    // ---- Colour math (pure, testable) -------------------------------------

    internal static Color ColorOf(Brush brush, Color fallback) =>
        brush is SolidColorBrush { Color: var c } ? c : fallback;

    /// <summary>
    /// Keeps the RGB channels and replaces only alpha.
    /// </summary>
    internal static Color WithAlpha(Color color, byte alpha) =>
        Color.FromArgb(alpha, color.R, color.G, color.B);

    /// <summary>
    /// Straight per-channel interpolation with the weight clamped to 0..1; input alphas are ignored
    /// and the result is always opaque. Math.Round rounds halves to even, so black mixed halfway to
    /// white gives 127.5→128 per channel.
    /// </summary>
    internal static Color Mix(Color from, Color to, double weight)
    {
        var k = Math.Clamp(weight, 0d, 1d);
        return Color.FromArgb(
            255,
            (byte)Math.Round(from.R + ((to.R - from.R) * k)),
            (byte)Math.Round(from.G + ((to.G - from.G) * k)),
            (byte)Math.Round(from.B + ((to.B - from.B) * k)));
    }

    /// <summary>
    ///     The semantic colour used AS INK: mixed toward the text colour (max 10
    ///     steps at 10%) until it reaches ≥ 4.5:1 contrast against the surface.
    /// </summary>
    internal static Color ReadableAccent(Color accent, Color surface, Color text)
    {
        // An accent that already reaches 4.5:1 against the surface is returned unchanged.
        if (Contrast(accent, surface) >= 4.5)
        {
            return accent;
        }

        // Tries 10%, 20% and so on up to 100% toward the text colour. Step 10 is the text colour
        // itself, so the final return is reached only when the text colour also fails 4.5:1.
        for (var step = 1; step <= 10; step++)
        {
            var candidate = Mix(accent, text, step / 10d);
            if (Contrast(candidate, surface) >= 4.5)
            {
                return candidate;
            }
        }

        return text;
    }

    /// <summary>
    /// Relative luminance weights green most and blue least, giving 0 for black and 1 for white;
    /// alpha plays no part.
    /// </summary>
    internal static double Luminance(Color c) =>
        (0.2126 * Linear(c.R)) + (0.7152 * Linear(c.G)) + (0.0722 * Linear(c.B));

    /// <summary>
    /// The order of the arguments does not matter; results range from 1 (same luminance) to 21
    /// (white against black: 1.05/0.05).
    /// </summary>
    internal static double Contrast(Color first, Color second)
    {
        var a = Luminance(first);
        var b = Luminance(second);
        var bright = Math.Max(a, b);
        var dark = Math.Min(a, b);
        return (bright + 0.05) / (dark + 0.05);
    }

    internal static double Linear(byte v)
    {
        var c = v / 255d;
        // Converts an sRGB channel to linear light. Values at or below 0.03928 use the straight
        // segment; for example, 128 gives c≈0.502 and linearises to about 0.216.
        return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Dropping every subscriber, together with the _disposed check in Flush, means a flush
        // already queued raises nothing.
        Changed = null;
        if (_hostRoot is not null)
        {
            try
            {
                _hostRoot.ActualThemeChanged -= OnActualThemeChanged;
            }
            catch (InvalidOperationException)
            {
                // The callbacks below are still released.
            }

            _hostRoot = null;
        }

        // Covers the brush callbacks and the sentinel's CornerRadius callback; a failure on one
        // entry does not stop the rest.
        foreach (var (dependencyObject, property, token) in _callbacks)
        {
            try
            {
                dependencyObject.UnregisterPropertyChangedCallback(property, token);
            }
            catch (InvalidOperationException)
            {
                // The element may already be unloaded.
            }
        }

        _callbacks.Clear();
        _cornerSentinel = null;
    }
}
