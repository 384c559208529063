/*
 * Validates and labels mute-duration tokens, formats moderation times at a fixed UTC+8 offset, and
 * carries moderation targets and outcomes as records. A token is either a preset or a count ending
 * in h or d within fixed bounds; Hours and Days build such tokens by clamping, and Label turns any
 * token into text for one of four languages.
 */
namespace LauncherV.Danmaku;

using System;
using System.Collections.Generic;
using System.Globalization;

internal static class DanmakuMuteDuration
{
    internal const string DefaultToken = "30m";
    internal const int MinimumHours = 1;
    /// <summary>
    /// 4320 hours equals 180 days, so both units reach the same span.
    /// </summary>
    internal const int MaximumHours = 4320;
    internal const int MinimumDays = 1;
    internal const int MaximumDays = 180;

    /// <summary>
    /// (token, zh-CN, zh-TW, en, ja).
    /// </summary>
    internal static readonly (string Token, string ZhCn, string ZhTw, string En, string Ja)[] Presets =
    [
        ("10m", "10 分钟", "10 分鐘", "10 min", "10 分"),
        ("30m", "30 分钟", "30 分鐘", "30 min", "30 分"),
        ("24h", "24 小时", "24 小時", "24 h", "24 時間"),
        ("3d", "3 天", "3 天", "3 days", "3 日"),
        ("7d", "7 天", "7 天", "7 days", "7 日"),
        ("30d", "30 天", "30 天", "30 days", "30 日"),
        ("180d", "180 天", "180 天", "180 days", "180 日"),
        ("permanent", "永久", "永久", "Permanent", "永久"),
    ];

    /// <summary>
    /// Must match the Token column of Presets; minute and permanent tokens pass IsValidToken only
    /// through this set.
    /// </summary>
    private static readonly HashSet<string> Tokens = new(Presets.Length, StringComparer.Ordinal)
    {
        "10m", "30m", "24h", "3d", "7d", "30d", "180d", "permanent",
    };

    internal static bool IsValidToken(string token)
    {
        string value = (token ?? string.Empty).Trim();
        if (value.Length == 0) return false;
        if (Tokens.Contains(value)) return true;
        if (value.Length is < 2 or > 5) return false;
        char unit = value[^1];
        if (unit is not ('h' or 'd')) return false;
        string digits = value[..^1];
        // Leading zeros are refused and at most four ASCII digits remain, so int.Parse cannot
        // overflow. Example: "72h" passes; "072h", "4321h" and "15m" fail.
        if (digits.Length is < 1 or > 4 || digits[0] == '0') return false;
        foreach (char character in digits) if (!char.IsAsciiDigit(character)) return false;
        int count = int.Parse(digits, CultureInfo.InvariantCulture);
        return unit == 'h' ? count is >= MinimumHours and <= MaximumHours
            : count is >= MinimumDays and <= MaximumDays;
    }

    /// <summary>
    /// Clamps instead of rejecting: Hours(0) gives "1h", Days(365) gives "180d".
    /// </summary>
    internal static string Hours(int hours) => $"{Math.Clamp(hours, MinimumHours, MaximumHours)}h";

    internal static string Days(int days) => $"{Math.Clamp(days, MinimumDays, MaximumDays)}d";

    /// <summary>Localized wording for a duration token. Unknown tokens pass through verbatim.</summary>
    internal static string Label(string language, string token)
    {
        string value = (token ?? string.Empty).Trim();
        foreach ((string preset, string zhCn, string zhTw, string en, string ja) in Presets)
            if (string.Equals(preset, value, StringComparison.Ordinal))
                return DanmakuLocale.Pick(language, zhCn, zhTw, en, ja);
        // Skips the range checks of IsValidToken, so "5000h" still gets a label; variants go to
        // Pick in zh-CN, zh-TW, en, ja order.
        if (value.Length >= 2 && value[^1] is 'h' or 'd'
            && int.TryParse(value[..^1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int amount))
            return value[^1] == 'h'
                ? DanmakuLocale.Pick(language, $"{amount} 小时", $"{amount} 小時", $"{amount} h", $"{amount} 時間")
                : DanmakuLocale.Pick(language, $"{amount} 天", $"{amount} 天", $"{amount} days", $"{amount} 日");
        // Unmatched tokens return trimmed; empty or null input shows as "-".
        return value.Length > 0 ? value : "-";
    }
}

internal static class DanmakuModerationClock
{
    private static readonly TimeSpan Offset = TimeSpan.FromHours(8);

    internal static string Beijing(DateTimeOffset moment)
    {
        // No daylight rule applies; the year is left out only when the moment falls in the current
        // UTC+8 year.
        DateTimeOffset beijing = moment.ToOffset(Offset);
        DateTimeOffset now = DateTimeOffset.UtcNow.ToOffset(Offset);
        string format = beijing.Year == now.Year ? "MM-dd HH:mm" : "yyyy-MM-dd HH:mm";
        return beijing.ToString(format, CultureInfo.InvariantCulture);
    }
}

internal sealed record DanmakuModerationTarget(
    DanmakuModerationTargetKind Kind, string MessageId, string Author, string Text, string Rule, bool Guest)
{
    /// <summary>The message whose author is muted; for a word review the held message.</summary>
    internal string SubjectId => MessageId;
    /// <summary>
    /// Same value as SubjectId; only Source depends on Kind.
    /// </summary>
    internal string ReviewId => MessageId;
    internal string Source => Kind == DanmakuModerationTargetKind.WordReview ? "word.review" : "message";
}

internal sealed record DanmakuModerationOutcome(bool Ok, string Duration, string Detail);
