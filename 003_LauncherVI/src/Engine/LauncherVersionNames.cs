/*
 * Pulls a calendar date and same-day ordinal out of a version name, and turns timestamp text into
 * UTC, for ordering versions; DateOf prefers the name's date and falls back to the build time.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace LauncherVI.Engine;

/// <summary>版本名里的日期与当天序号，例如 "2024.05.01.3" 为 2024-05-01 第 3 个。</summary>
internal readonly record struct LauncherVersionStamp(DateTime Date, int Ordinal);

/// <summary>仓库版本名的解析：名字里的构建日期（yyyy.MM.dd、yyyy-MM-dd 或 yyyyMMdd）和其后的序号。</summary>
internal static class LauncherVersionNames
{
    /// <summary>
    /// A date is a four-digit year, month and day split by . - _ or /, or eight packed digits. An
    /// optional ordinal of up to six digits may follow, after separators and an optional build,
    /// rev, b, r, n or # tag; for example, "v2024.05.01-rev3" gives 2024, 05, 01 and 3. The
    /// lookarounds stop matches inside longer digit runs.
    /// </summary>
    private static readonly Regex Stamp = new(
        @"(?<!\d)(?:(?<y>\d{4})[.\-_/](?<m>\d{1,2})[.\-_/](?<d>\d{1,2})|(?<y>\d{4})(?<m>\d{2})(?<d>\d{2}))" +
        @"(?:[.\-_+ ]*(?:build|rev|b|r|n|#)?[.\-_ ]*(?<n>\d{1,6}))?(?!\d)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>名字里有合法日期（2000 年及以后）时解析出日期与序号；没有序号时序号为 0。</summary>
    internal static bool TryParse(string name, out LauncherVersionStamp stamp)
    {
        stamp = default;
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }
        foreach (Match match in Stamp.Matches(name))
        {
            var year = int.Parse(match.Groups["y"].Value, CultureInfo.InvariantCulture);
            var month = int.Parse(match.Groups["m"].Value, CultureInfo.InvariantCulture);
            var day = int.Parse(match.Groups["d"].Value, CultureInfo.InvariantCulture);
            // Impossible dates such as 2023.02.30 are skipped, so a later match can still succeed;
            // the month check runs first because DaysInMonth throws outside 1 to 12.
            if (year < 2000 || month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year, month))
            {
                continue;
            }
            var ordinal = match.Groups["n"].Success ? int.Parse(match.Groups["n"].Value, CultureInfo.InvariantCulture) : 0;
            // Midnight UTC keeps name dates comparable with ParseTime results.
            stamp = new LauncherVersionStamp(new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Utc), ordinal);
            return true;
        }
        return false;
    }

    /// <summary>ISO 或其它可解析的时间文本转为 UTC；解析不了返回 DateTime.MinValue。</summary>
    internal static DateTime ParseTime(string text) =>
        !string.IsNullOrWhiteSpace(text)
        && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed)
            ? parsed
            : DateTime.MinValue;

    /// <summary>版本的日期：名字里能解析出日期就用它，否则用构建时间（都没有为 MinValue）。</summary>
    internal static DateTime DateOf(string name, string builtAt) =>
        TryParse(name, out var stamp) ? stamp.Date : ParseTime(builtAt);
}
