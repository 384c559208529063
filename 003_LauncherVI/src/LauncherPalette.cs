/*
 * Builds the launcher's colour palette from system UI settings, a dark or light flag, and optional
 * accent sources. It also derives readable status colours from that palette. Create picks fixed
 * base colours, then chooses one accent from a preset, a local override, a danmaku style or a
 * built-in rose, in that order of priority. It then adjusts the accent until it reaches a 4.5:1
 * contrast ratio. Mix, Contrast and Luminance are shared helpers, and Contrast follows the WCAG
 * relative-luminance formula.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UWPColor = Windows.UI.Color;
using Windows.UI.ViewManagement;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace LauncherVI;

/// <summary>
/// Immutable colour set. AccentStrong is the accent adjusted for text on Surface, AccentSoft is a
/// light tint of the accent, and OnAccentSoft is readable on AccentSoft.
/// </summary>
internal readonly record struct LauncherPalette(
    UWPColor Background, UWPColor Surface, UWPColor Title,
    UWPColor Text, UWPColor Muted, UWPColor Line,
    UWPColor Accent, UWPColor AccentText, UWPColor AccentStrong, UWPColor AccentSoft, UWPColor OnAccentSoft,
    bool IsDark)
{
    /// <summary>
    /// Alpha used for status tint backgrounds. 34/255 is about 0.133 of the tint mixed into
    /// Surface.
    /// </summary>
    internal const byte StatusTintAlpha = 34;
    /// <summary>
    /// Preset ids map to "#RRGGBB" strings that TryParseColor can read. Keys are compared
    /// ordinally, so the ids are case-sensitive.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> AccentPresets = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["default"] = "#D8D0E7", ["mint"] = "#A9E7C1", ["sky"] = "#A8D5FF", ["rose"] = "#DFB6E4",
        ["lemon"] = "#D7E69B", ["star-scout"] = "#D65BFF", ["owner-red"] = "#ECA2B2", ["admin-teal"] = "#6F98BD",
        ["moderator-teal"] = "#A28AB5", ["hatsune-green"] = "#39C5BB", ["gold"] = "#F4CB7D", ["orange"] = "#ED9E65",
        ["kotori-red"] = "#C83E5B", ["vice-city-pink"] = "#FF5C9D"
    };
    internal static IReadOnlyList<string> AccentPresetIds { get; } = AccentPresets.Keys.ToArray();

    internal static bool IsValidAccentPreset(string? id) => id is not null && AccentPresets.ContainsKey(id);
    internal static bool TryGetAccentPresetColor(string? id, out UWPColor color)
        => id is not null && AccentPresets.TryGetValue(id, out var hex) && TryParseColor(hex, out color) || ReturnNoAccent(out color);
    private static bool ReturnNoAccent(out UWPColor color) { color = default; return false; }

    internal static LauncherPalette Create(UISettings ui, bool dark, bool highContrast, LauncherDanmakuStyle? style = null, string? localAccentOverride = null, string? launcherAccentId = null)
    {
        // In high-contrast mode the system colours are used directly and every custom accent is
        // ignored. Dark is inferred from background luminance below 0.5.
        if (highContrast)
        {
            var bg = ui.GetColorValue(UIColorType.Background);
            var fg = ui.GetColorValue(UIColorType.Foreground);
            var highlight = ui.UIElementColor(UIElementType.Highlight);
            var highlightText = ui.UIElementColor(UIElementType.HighlightText);
            return new LauncherPalette(bg, bg, bg, fg, fg, fg, highlight, highlightText, fg, highlight, highlightText, Luminance(bg) < .5);
        }
        var localAccent = TryParseColor(localAccentOverride, out var localAccentColor);
        var danmakuAccentColor = default(UWPColor);
        var hasDanmakuAccent = style is not null && TryParseColor(style.Accent, out danmakuAccentColor);
        // Base colours have two families: neutral greys when a valid local override exists, and
        // rose-tinted tones otherwise.
        var background = localAccent
            ? dark ? Rgb(0x181A1E) : Rgb(0xF6F7F8)
            : dark ? Rgb(0x16121A) : Rgb(0xF8F5F8);
        var surface = localAccent
            ? dark ? Rgb(0x23262B) : Colors.White
            : dark ? Rgb(0x211B27) : Colors.White;
        var stroke = localAccent
            ? dark ? Rgb(0x1D2025) : Rgb(0xFBFCFD)
            : dark ? Rgb(0x1B1620) : Rgb(0xFCF9FC);
        var text = localAccent
            ? dark ? Rgb(0xF1F3F5) : Rgb(0x24272B)
            : dark ? Rgb(0xFBF2F7) : Rgb(0x241822);
        var muted = localAccent
            ? dark ? Rgb(0xB4BBC3) : Rgb(0x606872)
            : dark ? Rgb(0xBCA6B6) : Rgb(0x6C5566);
        var line = localAccent
            ? dark ? Rgb(0x3F454D) : Rgb(0xDDE1E6)
            : dark ? Rgb(0x3E3147) : Rgb(0xE8D6E1);
        var accentPresetOklch = TryGetAccentPresetColor(launcherAccentId, out var presetAccent);
        var kotoriRose = dark ? Rgb(0xFF5C9D) : Rgb(0xD62B6C);
        // The "vice-city-pink" preset takes the theme-dependent kotoriRose instead of its table
        // hex, so it is darker in light mode.
        if (accentPresetOklch && string.Equals(launcherAccentId, "vice-city-pink", StringComparison.Ordinal))
            presetAccent = kotoriRose;
        var launcherAccent = accentPresetOklch ? presetAccent : localAccent ? localAccentColor : hasDanmakuAccent ? danmakuAccentColor : kotoriRose;
        // Only a danmaku accent, with no preset or override, tints the background, stroke and line
        // toward the accent.
        if (hasDanmakuAccent && !localAccent && !accentPresetOklch)
        {
            background = Mix(background, launcherAccent, dark ? .05 : .08);
            stroke = Mix(stroke, launcherAccent, .04);
            line = Mix(line, launcherAccent, dark ? .10 : .16);
        }
        var accentSoft = Mix(surface, launcherAccent, dark ? .20 : .14);
        // The accent is kept when it already reaches 4.5:1 against surface. Otherwise it is
        // blended toward text.
        var accent = Contrast(launcherAccent, surface) >= 4.5 ? launcherAccent : ReadableAccent(launcherAccent, surface, text);
        var readableWhite = Rgb(0x210F1B);
        // This prefers white text on the raw accent, then the dark readableWhite. If neither
        // reaches 4.5:1, it falls back to whichever of black or white contrasts more.
        var accentText = Contrast(UWPColor.FromArgb(255, 255, 255, 255), launcherAccent) >= 4.5 ? UWPColor.FromArgb(255, 255, 255, 255) :
            Contrast(readableWhite, launcherAccent) >= 4.5 ? readableWhite :
            Contrast(UWPColor.FromArgb(255,0,0,0), launcherAccent) > Contrast(UWPColor.FromArgb(255,255,255,255), launcherAccent) ? UWPColor.FromArgb(255,0,0,0) : UWPColor.FromArgb(255,255,255,255);
        return new(background, surface, stroke, text, muted, line, launcherAccent, accentText,
            accent, accentSoft, ReadableAccent(accent, accentSoft, text), dark);
    }

    internal UWPColor DeployableStatus => Semantic(AccentStrong);
    internal UWPColor InstalledStatus => Semantic(IsDark ? Rgb(0x4F9E78) : Rgb(0x2F6B4F));
    internal UWPColor NewBadge => Semantic(IsDark ? Rgb(0xF26B61) : Rgb(0xB3261E));

    /// <summary>
    /// Tries the seed, then blends of 10%, 20% and so on up to 90% toward Text. It returns the
    /// first blend that reaches 4.5:1 against a surface tinted by that same blend. If none
    /// qualifies, it returns Text itself.
    /// </summary>
    private UWPColor Semantic(UWPColor seed)
    {
        for (var step = 0; step < 10; step++)
        {
            var candidate = step == 0 ? seed : Mix(seed, Text, step / 10d);
            if (Contrast(candidate, TintedSurface(candidate)) >= 4.5) return candidate;
        }
        return Text;
    }
    private UWPColor TintedSurface(UWPColor tint) => Mix(Surface, tint, StatusTintAlpha / 255d);

    /// <summary>
    /// Same stepping as Semantic, but the blend is checked against a fixed surface. Step 0 returns
    /// the accent unchanged when it already passes.
    /// </summary>
    private static UWPColor ReadableAccent(UWPColor accent, UWPColor surface, UWPColor text)
    {
        for (var step = 0; step < 10; step++)
        {
            var candidate = Mix(accent, text, step / 10d);
            if (Contrast(candidate, surface) >= 4.5) return candidate;
        }
        return text;
    }
    internal static bool TryParseColor(string? hex, out UWPColor color)
    {
        // Only the exact form "#RRGGBB" is accepted. For example, "#A8D5FF" parses to R=0xA8,
        // G=0xD5, B=0xFF with alpha 255. Short or alpha forms are rejected.
        if (hex is { Length: 7 } && hex[0] == '#' &&
            uint.TryParse(hex.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var rgb))
        {
            color = Rgb(rgb);
            return true;
        }
        color = default;
        return false;
    }
    internal static UWPColor WithAlpha(UWPColor color, byte alpha) => ColorHelper.FromArgb(alpha, color.R, color.G, color.B);
    /// <summary>
    /// Opacity is clamped to 0..1 and scaled to a byte. For example, 0.5 gives 127.5, which
    /// Math.Round turns into 128.
    /// </summary>
    internal static UWPColor SpeedTint(AcrylicBrush acrylic) => WithAlpha(acrylic.TintColor, (byte)Math.Round(Math.Clamp(acrylic.TintOpacity, 0, 1) * 255));
    internal static UWPColor OpaqueSpeedTint(AcrylicBrush acrylic) => WithAlpha(acrylic.TintColor, 255);
    /// <summary>
    /// Linear per-channel blend that always returns an opaque colour. For example, mixing 0 toward
    /// 255 at 0.2 gives 51.
    /// </summary>
    internal static UWPColor Mix(UWPColor from, UWPColor to, double amount)
    {
        byte Channel(byte a, byte b) => (byte)Math.Round(a + (b - a) * amount);
        return ColorHelper.FromArgb(255, Channel(from.R, to.R), Channel(from.G, to.G), Channel(from.B, to.B));
    }
    /// <summary>
    /// Unpacks 0xRRGGBB. Casting to byte keeps the low 8 bits, so 0x181A1E becomes R=0x18, G=0x1A,
    /// B=0x1E.
    /// </summary>
    private static UWPColor Rgb(uint rgb) => ColorHelper.FromArgb(255, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    private static double Contrast(UWPColor a, UWPColor b)
    {
        var al = Luminance(a);
        var bl = Luminance(b);
        // The ratio ranges from 1 to 21. Pure white against black gives (1+0.05)/(0+0.05) = 21.
        return (Math.Max(al, bl) + .05) / (Math.Min(al, bl) + .05);
    }
    private static double Luminance(UWPColor color)
    {
        static double Linear(byte channel)
        {
            var value = channel / 255d;
            // Converts sRGB to linear light, with a linear segment at or below 0.04045 and a 2.4
            // power curve above it.
            return value <= .04045 ? value / 12.92 : Math.Pow((value + .055) / 1.055, 2.4);
        }
        return .2126 * Linear(color.R) + .7152 * Linear(color.G) + .0722 * Linear(color.B);
    }
}
