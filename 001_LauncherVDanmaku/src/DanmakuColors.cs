/*
 * Defines the fixed danmaku colour families, picks the family a message is drawn in, and measures
 * how readable each family's text is. Resolve checks the AI and moderation flags, then asks
 * CanDisplay whether role, sponsor flag or the shared member set permits the requested colour, and
 * otherwise falls back to the role's first listed colour, Gold for admins, or Default. For maps
 * names through a table built once from All, and ContrastReport composites the surface over black
 * and white to rate ink contrast.
 */
namespace LauncherV.Danmaku;

using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// One danmaku colour family: name, accent, ink, border and surface colours.
/// </summary>
internal readonly record struct DanmakuPalette(string Name, Windows.UI.Color Accent, Windows.UI.Color Ink, Windows.UI.Color Border, Windows.UI.Color Surface)
{
    /// <summary>
    /// Hex strings carry only red, green and blue, so the alpha of Border and Surface is dropped;
    /// Describe reports alpha separately.
    /// </summary>
    internal string AccentHex => Hex(Accent);
    internal string InkHex => Hex(Ink);
    internal string SurfaceHex => Hex(Surface);
    internal string BorderHex => Hex(Border);

    /// <summary>
    /// Produces uppercase #RRGGBB with invariant culture, e.g. Argb(219, 24, 19, 36) gives
    /// "#181324".
    /// </summary>
    internal static string Hex(Windows.UI.Color color)
        => string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", color.R, color.G, color.B);
}

internal static class DanmakuColors
{
    /// <summary>
    /// Each palette passes Argb(alpha, red, green, blue) for Accent, Ink, Border and Surface in
    /// that order; Name is the key that For and the permission sets compare against.
    /// </summary>
    internal static readonly DanmakuPalette Default = new(
        "default", Argb(255, 216, 208, 231), Argb(255, 255, 241, 227), Argb(64, 255, 222, 215), Argb(219, 24, 19, 36));
    internal static readonly DanmakuPalette Mint = new(
        "mint", Argb(255, 169, 231, 193), Argb(255, 200, 241, 215), Argb(143, 132, 213, 162), Argb(240, 24, 51, 39));
    internal static readonly DanmakuPalette Sky = new(
        "sky", Argb(255, 168, 213, 255), Argb(255, 201, 228, 255), Argb(148, 137, 184, 229), Argb(242, 25, 40, 57));
    internal static readonly DanmakuPalette Rose = new(
        "rose", Argb(255, 223, 182, 228), Argb(255, 239, 206, 241), Argb(148, 199, 148, 211), Argb(242, 49, 34, 55));
    internal static readonly DanmakuPalette Lemon = new(
        "lemon", Argb(255, 215, 230, 155), Argb(255, 230, 239, 187), Argb(148, 190, 207, 127), Argb(242, 43, 47, 32));
    internal static readonly DanmakuPalette StarScout = new(
        "star-scout", Argb(255, 214, 91, 255), Argb(255, 214, 91, 255), Argb(166, 214, 91, 255), Argb(245, 42, 17, 57));
    internal static readonly DanmakuPalette Gold = new(
        "gold", Argb(255, 244, 203, 125), Argb(255, 255, 225, 152), Argb(145, 255, 212, 125), Argb(240, 48, 32, 23));
    internal static readonly DanmakuPalette OwnerRed = new(
        "owner-red", Argb(255, 236, 162, 178), Argb(255, 255, 197, 205), Argb(173, 240, 126, 155), Argb(242, 58, 24, 40));
    internal static readonly DanmakuPalette KotoriRed = new(
        "kotori-red", Argb(255, 200, 62, 91), Argb(255, 255, 175, 189), Argb(194, 230, 112, 133), Argb(245, 69, 20, 36));
    internal static readonly DanmakuPalette Orange = new(
        "orange", Argb(255, 237, 158, 101), Argb(255, 254, 210, 175), Argb(158, 241, 154, 91), Argb(242, 58, 35, 23));
    internal static readonly DanmakuPalette AdminTeal = new(
        "admin-teal", Argb(255, 111, 152, 189), Argb(255, 216, 235, 247), Argb(189, 134, 177, 216), Argb(245, 27, 46, 66));
    internal static readonly DanmakuPalette ModeratorTeal = new(
        "moderator-teal", Argb(255, 162, 138, 181), Argb(255, 234, 223, 242), Argb(189, 179, 156, 195), Argb(245, 48, 38, 61));
    internal static readonly DanmakuPalette AiBlue = new(
        "ai-blue", Argb(255, 47, 128, 237), Argb(255, 208, 232, 255), Argb(255, 102, 170, 255), Argb(247, 13, 43, 88));
    internal static readonly DanmakuPalette ViceCityPink = new(
        "vice-city-pink", Argb(255, 244, 161, 192), Argb(255, 255, 216, 230), Argb(199, 244, 161, 192), Argb(245, 77, 29, 52));
    internal static readonly DanmakuPalette HatsuneGreen = new(
        "hatsune-green", Argb(255, 57, 197, 187), Argb(255, 185, 245, 237), Argb(199, 57, 197, 187), Argb(245, 12, 57, 54));
    internal static readonly DanmakuPalette Moderation = new(
        "moderation", Argb(255, 255, 104, 127), Argb(255, 255, 104, 127), Argb(173, 255, 88, 108), Argb(245, 43, 13, 25));

    /// <summary>Every family; the lookup table is built from this list.</summary>
    internal static readonly IReadOnlyList<DanmakuPalette> All =
    [
        Default, Mint, Sky, Rose, Lemon, StarScout, OwnerRed, AdminTeal, ModeratorTeal,
        HatsuneGreen, Gold, Orange, KotoriRed, ViceCityPink, AiBlue, Moderation,
    ];

    private static readonly HashSet<string> MemberColors = new(StringComparer.Ordinal)
    {
        "default", "mint", "sky", "rose", "lemon", "star-scout",
    };

    /// <summary>
    /// Colours each staff role may use. The first colour is the role's default.
    /// </summary>
    private static readonly Dictionary<string, string[]> StaffColors = new(StringComparer.Ordinal)
    {
        ["owner"] = ["owner-red", "admin-teal", "moderator-teal", "hatsune-green", "gold", "orange", "kotori-red"],
        ["admin"] = ["admin-teal", "gold", "orange"],
        ["moderator"] = ["moderator-teal", "orange"],
    };

    /// <summary>
    /// Consulted only after the role rules in CanDisplay have not already returned.
    /// </summary>
    private static readonly HashSet<string> SponsorColors = new(StringComparer.Ordinal)
    {
        "gold", "hatsune-green", "kotori-red",
    };

    // Staff roles missing from the table may use any staff colour.
    private static readonly HashSet<string> AnyStaffColor = BuildStaffUnion();

    /// <summary>
    /// Lookup is ordinal and case-sensitive, so callers must pass a lowercase name; an unknown name
    /// yields Default instead of failing.
    /// </summary>
    internal static DanmakuPalette For(string name)
        => Table.TryGetValue(name, out DanmakuPalette palette) ? palette : Default;

    /// <summary>
    /// Precedence runs AI reply (or an AI message asking for ai-blue), then moderation, then a
    /// permitted non-default request, then the staff role's first colour, then Gold for the Admin
    /// flag. Example: staff role admin requesting kotori-red without the sponsor flag fails
    /// CanDisplay and ends with AdminTeal.
    /// </summary>
    internal static DanmakuPalette Resolve(DanmakuMessage message)
    {
        // Normalising here lets For and CanDisplay compare ordinally.
        string requested = message.Color.Trim().ToLowerInvariant();
        if (message.IsAiReply || (message.IsAi && requested == "ai-blue")) return AiBlue;
        if (message.IsModeration) return Moderation;
        if (requested.Length > 0 && requested != "default" && CanDisplay(requested, message)) return For(requested);
        string staff = message.Staff.Trim().ToLowerInvariant();
        if (StaffColors.TryGetValue(staff, out string[]? allowed)) return For(allowed[0]);
        return message.Admin ? Gold : Default;
    }

    /// <summary>
    /// Expects an already normalised name. Member colours and vice-city-pink pass for everyone. For
    /// a role in StaffColors, owner may use any listed colour, while other roles pass here only
    /// with their first; a non-empty role absent from the table returns at once using the union of
    /// all staff colours, skipping the sponsor check. Otherwise the sponsor flag unlocks
    /// SponsorColors, so a moderator sending gold succeeds only as a sponsor.
    /// </summary>
    internal static bool CanDisplay(string color, DanmakuMessage message)
    {
        if (MemberColors.Contains(color)) return true;
        if (color is "star-scout" or "vice-city-pink") return true;
        string staff = message.Staff.Trim().ToLowerInvariant();
        if (StaffColors.TryGetValue(staff, out string[]? allowed))
        {
            if (staff == "owner" ? Array.IndexOf(allowed, color) >= 0
                : string.Equals(allowed[0], color, StringComparison.Ordinal)) return true;
        }
        else if (staff.Length > 0) return AnyStaffColor.Contains(color);
        return message.Sponsor && SponsorColors.Contains(color);
    }

    /// <summary>
    /// Invariant one-line diagnostic; alphas print as fractions, e.g. 219 becomes 0.86 (219/255 ≈
    /// 0.8588).
    /// </summary>
    internal static string Describe(DanmakuPalette palette, byte surfaceAlpha, byte borderAlpha)
        => string.Format(CultureInfo.InvariantCulture, "{0} 字={1} 底={2}@{3:0.##} 边={4}@{5:0.##} 主色={6}",
            palette.Name, palette.InkHex, palette.SurfaceHex, surfaceAlpha / 255d, palette.BorderHex, borderAlpha / 255d, palette.AccentHex);

    /// <summary>Contrast of the ink against the surface laid over black and over white.</summary>
    internal static (double, double) ContrastReport(DanmakuPalette palette, byte surfaceAlpha)
    {
        // Ink is treated as opaque, and only surfaceAlpha, not Surface.A, sets the surface's
        // transparency.
        double ink = Luminance(palette.Ink.R, palette.Ink.G, palette.Ink.B);
        (byte R, byte G, byte B) overBlack = Blend(palette.Surface, surfaceAlpha, 0, 0, 0);
        (byte R, byte G, byte B) overWhite = Blend(palette.Surface, surfaceAlpha, 255, 255, 255);
        // First ratio is over a black backdrop, second over white; each lies between 1 and 21.
        return (Ratio(ink, Luminance(overBlack.R, overBlack.G, overBlack.B)),
            Ratio(ink, Luminance(overWhite.R, overWhite.G, overWhite.B)));
    }

    private static (byte, byte, byte) Blend(Windows.UI.Color surface, byte alpha, byte backR, byte backG, byte backB)
    {
        // Per-channel alpha compositing: 255 keeps the surface, 0 gives the backdrop. Example: red
        // 24 at alpha 219 over white gives round(20.61 + 36.01) = 57.
        double weight = alpha / 255d;
        return ((byte)Math.Round(surface.R * weight + backR * (1d - weight)),
            (byte)Math.Round(surface.G * weight + backG * (1d - weight)),
            (byte)Math.Round(surface.B * weight + backB * (1d - weight)));
    }

    /// <summary>
    /// Rec. 709 weights sum to 1, so luminance spans 0 for black to 1 for white.
    /// </summary>
    private static double Luminance(byte r, byte g, byte b)
        => 0.2126 * Linearize(r) + 0.7152 * Linearize(g) + 0.0722 * Linearize(b);

    private static double Ratio(double first, double second)
    {
        double lighter = Math.Max(first, second);
        double darker = Math.Min(first, second);
        // The 0.05 offset keeps the ratio finite when the darker colour is pure black; argument
        // order does not matter.
        return (lighter + 0.05) / (darker + 0.05);
    }

    internal static double Linearize(byte value)
    {
        double channel = value / 255d;
        // Inverse sRGB curve: small values scale linearly, the rest follow the 2.4 power; 0 maps
        // to 0 and 255 to 1.
        return channel <= 0.03928 ? channel / 12.92 : Math.Pow((channel + 0.055) / 1.055, 2.4);
    }

    private static HashSet<string> BuildStaffUnion()
    {
        HashSet<string> union = new(StringComparer.Ordinal);
        // The set collapses duplicates, e.g. orange, listed under all three roles, appears once.
        foreach (string[] colors in StaffColors.Values) foreach (string color in colors) union.Add(color);
        return union;
    }

    private static Dictionary<string, DanmakuPalette> BuildTable()
    {
        Dictionary<string, DanmakuPalette> table = new(StringComparer.Ordinal);
        foreach (DanmakuPalette palette in All) table[palette.Name] = palette;
        return table;
    }

    /// <summary>
    /// Static initialisers run in textual order, so this must stay after All, and AnyStaffColor
    /// after StaffColors; moved earlier, BuildTable would iterate a still-null list.
    /// </summary>
    private static readonly Dictionary<string, DanmakuPalette> Table = BuildTable();

    private static Windows.UI.Color Argb(byte alpha, byte red, byte green, byte blue)
        => Windows.UI.Color.FromArgb(alpha, red, green, blue);
}
