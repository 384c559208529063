/*
 * Maps a rank string, plus a color string for sponsors, to a Foil record of badge colors: text,
 * stroke, base, a set of gradient stops kept as packed 0xRRGGBB values, and four translucent
 * overlay colors. Fixed styles are built once from hex literals through Style, while sponsor tints
 * are computed on each call by TintedSponsor, which mixes a fixed palette toward an accent color.
 * Offsets supplies the gradient positions that go with the stops. Every style here has ten stops,
 * which matches CommonOffsets, except vice-city, whose seven stops match ViceCityOffsets.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI;
using Windows.UI;

namespace LauncherVI;

internal static class LauncherRankBadgeStyles
{
    /// <summary>
    /// Ten positions from 0 to 1, one for each stop in every style except vice-city.
    /// </summary>
    private static readonly float[] CommonOffsets = new[] { 0f, .12f, .24f, .3f, .38f, .5f, .62f, .7f, .84f, 1f };
    /// <summary>
    /// Seven positions, one for each stop in the vice-city entry.
    /// </summary>
    private static readonly float[] ViceCityOffsets = new[] { 0f, .23f, .39f, .46f, .58f, .76f, 1f };

    /// <summary>
    /// Keys use ordinal comparison, so lookups are case-sensitive and must match these strings
    /// exactly.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Foil> ByRank = new Dictionary<string, Foil>(StringComparer.Ordinal)
    {
        ["owner"] = Style(0xFFF7F3, 0xD98985, 0x801E32,
            new uint[] { 0x4C101E, 0x77182E, 0x9E263F, 0xAB4B48, 0x8E1B32, 0x651424, 0xA22640, 0xA94C48, 0x78172B, 0x9A2943 },
            0x12FFBFB5, 0x94FFAA9E, 0xB82D000D, 0xAD2D000D),
        ["admin"] = Style(0x10243A, 0xD4E6F2, 0x9FC5E2,
            new uint[] { 0x6F98BD, 0x86B1D8, 0xC7DEEF, 0xEAF5FB, 0xA9CBE5, 0x7398BC, 0x9FC5E2, 0xD9EBF6, 0x6B91B8, 0xA6C8E2 },
            0x1FFFFFFF, 0xD1FFFFFF, 0x3D1B3750, 0x94FFFFFF),
        ["moderator"] = Style(0x2A1B38, 0xE5D6EF, 0xB8A0CA,
            new uint[] { 0x9B82AE, 0xB39CC3, 0xD6C5E1, 0xF4EEF8, 0xB8A0CA, 0xA28AB5, 0xDECEE8, 0xF0E8F5, 0x9A80AF, 0xC8B5D7 },
            0x21FFFFFF, 0xD6FFFFFF, 0x383B244D, 0x9EFFFFFF),
        ["sponsor"] = Style(0x2B1A00, 0xF7E3A1, 0xD9A93B,
            new uint[] { 0xB9852D, 0xC9942C, 0xF6DD8A, 0xFFF4C4, 0xD9A93B, 0xBB8831, 0xF3D47A, 0xFFE9A6, 0xB07D12, 0xE8BD55 },
            0x1AFFF8CD, 0xB8FFF1C0, 0x994A2A00, 0x66FFF8CD),
        ["star-scout"] = Style(0xFFF0FF, 0xE9A6FF, 0x702B9D,
            new uint[] { 0x3F145F, 0x63228B, 0xB65BE0, 0xF0B6FF, 0x7E30AD, 0x4B176D, 0xCF73EE, 0xF6C9FF, 0x5C1D83, 0xA948CA },
            0x14FFFFFF, 0xC7FFE5FF, 0xA82D0842, 0xA82D0842),
        ["vice-city"] = Style(0x74334B, 0xF3D17F, 0xF4A1C0,
            new uint[] { 0xDC7699, 0xF4A1C0, 0xFFE7A0, 0xFFF4D1, 0xE994B1, 0xF6C86F, 0xDA7899 },
            0x33FFF8E6, 0xDBFFFFFF, 0x3864233B, 0x73FFFFFF),
        ["ai"] = Style(0xFFF1C7, 0xD9AD65, 0x213993,
            new uint[] { 0x131F59, 0x243D9B, 0x3955BF, 0x5E472A, 0x2D468E, 0x192E76, 0x364FBA, 0x694F32, 0x243D9B, 0x182A70 },
            0x24FFCD74, 0xA3FFE092, 0xA3040D37, 0xA3040D37)
    };

    /// <summary>
    /// Both sponsor variants are built once and reused, unlike the tinted ones.
    /// </summary>
    private static readonly Foil SponsorTeal = Style(0x103B38, 0x8EE9DF, 0x39C5BB,
        new uint[] { 0x238E88, 0x39C5BB, 0x8EE9DF, 0xC4F7F0, 0x55D3C9, 0x21847F, 0x71DFD5, 0xB5F1EA, 0x207A76, 0x5FD6CD },
        0x1AFFFFFF, 0xC7FFFFFF, 0x8F05413D, 0x7AD7FFFA);
    private static readonly Foil SponsorRed = Style(0x3A101C, 0xF2C879, 0xC83E5B,
        new uint[] { 0x64162C, 0x9D263F, 0xD34B61, 0xF0BD78, 0xC83E5B, 0x78203A, 0xE27A70, 0xF3CE85, 0x7D1C37, 0xCF4C60 },
        0x2EFFE5B2, 0xC7FFEABE, 0xB3360816, 0x80FFE6BE);

    /// <summary>
    /// Non-sponsor ranks come straight from the table. For sponsors, the color string picks a fixed
    /// variant, a tinted variant, or the plain sponsor style.
    /// </summary>
    internal static Foil Get(string rank, string color)
    {
        if (rank != "sponsor")
        {
            // An unknown rank returns null rather than throwing, so callers must handle a missing
            // style.
            return ByRank.GetValueOrDefault(rank);
        }

        switch (color)
        {
            case "hatsune-green": return SponsorTeal;
            case "kotori-red": return SponsorRed;
            // The literal string "default" is one tint like the others. It is not the fallback
            // below.
            case "default": return TintedSponsor(0x756690);
            case "mint": return TintedSponsor(0x4FA980);
            case "sky": return TintedSponsor(0x548FC6);
            case "rose": return TintedSponsor(0xAE6CB5);
            case "lemon": return TintedSponsor(0xA4B24A);
            case "star-scout": return TintedSponsor(0xF3C0FF);
            case "owner-red": return TintedSponsor(0xC55F76);
            case "admin-teal": return TintedSponsor(0x527FAD);
            case "moderator-teal": return TintedSponsor(0x8666A3);
            case "orange": return TintedSponsor(0xCF6C39);
            case "vice-city-pink": return TintedSponsor(0xF4A1C0);
            // Any color not listed, including null, falls back to the table's sponsor entry.
            default: return ByRank["sponsor"];
        }
    }

    /// <summary>
    /// Builds a new Foil on every call, pulling each color of a fixed base palette toward the
    /// accent by the given amount through LauncherPalette.Mix. Text color and the white overlays
    /// stay fixed, so only stroke, base, stops and the bottom overlay follow the accent.
    /// </summary>
    private static Foil TintedSponsor(uint value)
    {
        var accent = Rgb(value);

        Windows.UI.Color Mix(uint other, double amount)
        {
            return LauncherPalette.Mix(Rgb(other), accent, amount);
        }

        // Repacks a mixed Color into 0xRRGGBB and drops alpha, so tinted stops take the same
        // packed form as the literals passed to Style.
        uint MixRgb(uint other, double amount)
        {
            var color = Mix(other, amount);
            return (uint)color.R << 16 | (uint)color.G << 8 | color.B;
        }

        return new Foil(
            Rgb(0x2A1B38),
            Mix(0xF7F2FB, 0.58),
            Mix(0x33263D, 0.58),
            new[]
            {
                MixRgb(0x2B2136, 0.7),
                MixRgb(0xF5F0FA, 0.78),
                MixRgb(0xFFFFFF, 0.82),
                MixRgb(0xFFFFFF, 0.66),
                MixRgb(0x3A2A43, 0.76),
                MixRgb(0x211A2C, 0.78),
                MixRgb(0xF8F4FC, 0.84),
                MixRgb(0xFFFFFF, 0.68),
                MixRgb(0x2B2037, 0.72),
                MixRgb(0xEFE9F6, 0.78)
            },
            Argb(0x1FFFFFFF),
            Argb(0xB8FFFFFF),
            Mix(0x261C31, 0.42),
            Argb(0x70FFFFFF));
    }

    /// <summary>
    /// The first three colors and the stops are given without alpha and become opaque. The last
    /// four carry alpha in their top byte.
    /// </summary>
    private static Foil Style(uint text, uint stroke, uint @base, uint[] stops, uint grain, uint top, uint bottom, uint shadow)
    {
        return new(
            Rgb(text),
            Rgb(stroke),
            Rgb(@base),
            stops,
            Argb(grain),
            Argb(top),
            Argb(bottom),
            Argb(shadow));
    }

    /// <summary>
    /// Forces alpha to 0xFF, so Rgb(0x801E32) becomes the ARGB value 0xFF801E32.
    /// </summary>
    internal static Color Rgb(uint rgb) => Argb(0xFF000000 | rgb);
    /// <summary>
    /// Splits the value by shifting, and each byte cast keeps only the low eight bits. For example,
    /// 0x94FFAA9E gives A=0x94, R=0xFF, G=0xAA, B=0x9E.
    /// </summary>
    internal static Color Argb(uint argb) => ColorHelper.FromArgb(
        (byte)(argb >> 24),
        (byte)(argb >> 16),
        (byte)(argb >> 8),
        (byte)argb);

    /// <summary>
    /// Only "vice-city" gets the seven-point set, and every other rank, sponsor included, gets the
    /// ten-point set.
    /// </summary>
    internal static IReadOnlyList<float> Offsets(string rank) => rank == "vice-city" ? ViceCityOffsets : CommonOffsets;
    internal sealed record Foil(Color Text, Color Stroke, Color Base, uint[] Stops, Color Grain, Color Top, Color Bottom, Color TextShadow);
}
