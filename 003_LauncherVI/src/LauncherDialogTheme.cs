/*
 * Holds the colors and flags that the dialog and markdown helpers read. A theme is built either
 * from a LauncherPalette or from arbitrary brushes. FromPalette uses the palette's Text color for
 * both title and body. FromBrushes derives the OnAccent color and IsDark from luminance.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;

namespace LauncherVI;

internal readonly record struct LauncherDialogTheme(
    Windows.UI.Color Surface,
    Windows.UI.Color Line,
    Windows.UI.Color Title,
    Windows.UI.Color Text,
    Windows.UI.Color Muted,
    Windows.UI.Color Accent,
    Windows.UI.Color OnAccent,
    bool IsDark,
    bool Rounded)
{
    internal static LauncherDialogTheme FromPalette(LauncherPalette palette, bool rounded) => new(
        palette.Surface, palette.Line, palette.Text, palette.Text, palette.Muted,
        palette.AccentStrong, palette.AccentText, palette.IsDark, rounded);

    internal static LauncherDialogTheme FromBrushes(Brush surface, Brush line, Brush title, Brush text, Brush muted, Brush accent, bool rounded)
    {
        // Luminance is a 0–1 weighted sum, so a white surface gives 1.0 and is not dark. A surface
        // counts as dark only below 0.45.
        var surfaceColor = ColorOf(surface, Colors.White);
        // With the fallback color DodgerBlue (30,144,255), luminance is (8.97 + 84.528 + 29.07) /
        // 255 ≈ 0.48, which is not above 0.55, so ContrastOn picks white text.
        var accentColor = ColorOf(accent, Colors.DodgerBlue);
        return new(surfaceColor, ColorOf(line, Colors.Gray), ColorOf(title, Colors.Black), ColorOf(text, Colors.Black),
            ColorOf(muted, Colors.Gray), accentColor, ContrastOn(accentColor), Luminance(surfaceColor) < 0.45, rounded);
    }

    /// <summary>
    /// Returns true only when ControlCornerRadius exists, is a CornerRadius, and has a top-left
    /// value above zero. A missing or mistyped resource gives square corners.
    /// </summary>
    internal static bool RoundedFromResources()
        => Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue("ControlCornerRadius", out var value)
           && value is Microsoft.UI.Xaml.CornerRadius radius && radius.TopLeft > 0;

    /// <summary>
    /// A null brush, or any brush that is not a SolidColorBrush (for example a gradient), yields
    /// the fallback color.
    /// </summary>
    internal static Windows.UI.Color ColorOf(Brush brush, Windows.UI.Color fallback)
        => brush is SolidColorBrush solid ? solid.Color : fallback;

    internal static Windows.UI.Color ContrastOn(Windows.UI.Color background)
        => Luminance(background) > 0.55 ? Colors.Black : Colors.White;

    internal static double Luminance(Windows.UI.Color color)
        => (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) / 255.0;
}
