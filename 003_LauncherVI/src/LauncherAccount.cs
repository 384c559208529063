/*
 * Records for account data and preference responses, several meant for System.Text.Json
 * deserialization, plus event args for a chosen color and rank tags. LauncherDanmakuStyle turns a
 * style id into a label key and checks itself against it. LauncherPreferenceLabels maps color,
 * rank and bundle ids to label keys, falling back when an id is unknown.
 */
using System;
using System.Text.Json.Serialization;

namespace LauncherVI;

internal sealed record LauncherAccount(
    string Username,
    string Nickname,
    string Avatar,
    string[] RankTags)
{
    /// <summary>
    /// Accepts Uid as a JSON number or a numeric string, so "42" and 42 both read as 42.
    /// </summary>
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public long Uid { get; init; }

    public LauncherDanmakuStyle DanmakuStyle { get; init; }
}

internal sealed record LauncherAccountPreferencesResponse(
    string[] Colors,
    string[] RankTags,
    string[] Bundles,
    LauncherAccountPreferences Preferences);

internal sealed record LauncherAccountPreferences(
    string Color,
    string[] RankTags);

internal sealed record LauncherPreferenceSaveResponse(
    LauncherAccountPreferences Preferences,
    LauncherDanmakuStyle DanmakuStyle);

internal sealed record LauncherDanmakuStyle(
    string Id,
    string Accent,
    bool Limited)
{
    /// <summary>
    /// Unknown ids give null, which makes IsValid false.
    /// </summary>
    internal string? LabelKey => Id switch
    {
        "default" => "styleDefault",
        "mint" => "styleMint",
        "sky" => "styleSky",
        "rose" => "styleRose",
        "lemon" => "styleLemon",
        "star-scout" => "styleStarScout",
        "owner-red" => "styleRed",
        "admin-teal" => "styleAdminBlue",
        "moderator-teal" => "styleModeratorViolet",
        "hatsune-green" => "styleMiku",
        "gold" => "styleGold",
        "orange" => "styleOrange",
        "kotori-red" => "styleKotoriRed",
        "vice-city-pink" => "styleViceCityPink",
        _ => null
    };

    /// <summary>
    /// Needs a known id and an Accent that TryParseColor accepts. "vice-city-pink" must also be
    /// Limited with accent #F4A1C0 in any case, so "#f4a1c0" passes. Other ids ignore Limited.
    /// </summary>
    internal bool IsValid => LabelKey is not null
        && LauncherPalette.TryParseColor(Accent, out _)
        && (Id != "vice-city-pink" || (Limited && Accent.Equals("#F4A1C0", StringComparison.OrdinalIgnoreCase)));
}

/// <summary>
/// Event args carrying the color and rank tags a user picked.
/// </summary>
internal sealed class LauncherAccountPreferenceSelection(string color, string[] rankTags) : EventArgs
{
    internal string Color { get; } = color;
    internal string[] RankTags { get; } = rankTags;
}

public sealed record LauncherPreferenceOption(string Id, string Label);

internal static class LauncherPreferenceLabels
{
    /// <summary>
    /// Same mapping as LabelKey, but unknown ids give "styleUnavailable" instead of null.
    /// </summary>
    internal static string Color(string id) => id switch
    {
        "default" => "styleDefault",
        "mint" => "styleMint",
        "sky" => "styleSky",
        "rose" => "styleRose",
        "lemon" => "styleLemon",
        "star-scout" => "styleStarScout",
        "owner-red" => "styleRed",
        "admin-teal" => "styleAdminBlue",
        "moderator-teal" => "styleModeratorViolet",
        "hatsune-green" => "styleMiku",
        "gold" => "styleGold",
        "orange" => "styleOrange",
        "kotori-red" => "styleKotoriRed",
        "vice-city-pink" => "styleViceCityPink",
        _ => "styleUnavailable"
    };

    /// <summary>
    /// True only for ids Title maps, since any other id yields "accountNoRank".
    /// </summary>
    internal static bool IsTitle(string id) => Title(id) != "accountNoRank";

    internal static string Title(string id) => id switch
    {
        "owner" => "rankOwner",
        "admin" => "rankAdmin",
        "moderator" => "rankModerator",
        "sponsor" => "rankSponsor",
        "star-scout" => "rankStarScout",
        "vice-city" => "rankViceCity",
        _ => "accountNoRank"
    };

    /// <summary>
    /// Only "star-scout" and "vice-city" have bundle keys. Any other id gives null.
    /// </summary>
    internal static string? Bundle(string id) => id switch
    {
        "star-scout" => "bundleStarScout",
        "vice-city" => "bundleViceCity",
        _ => null
    };
}
