/*
 * Turns a JSON timeline array into news items ready for display, and groups them by day. Build
 * walks the entries once and drops non-objects, blank titles, entries older than the day window,
 * and repeated date-plus-title pairs. For each kept entry it fills in a repo checked against an
 * owner/repo shape, a fallback id and URL, a kind label, and a relative label from DateLabel. It
 * then sorts the items newest first and caps their number. Group buckets such a list by its Date
 * string, keeping the order in which dates first appear.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LauncherVI.Engine;

/// <summary>
/// 解析 umr_vi 的 timeline.json，生成可直接展示给 UI 的新闻项。
/// </summary>
internal static class LauncherNews
{
    /// <summary>新闻种类到显示标签的映射。</summary>
    private static readonly Dictionary<string, string> KindLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["milestone"] = "进展",
        ["release"] = "发布",
        ["correction"] = "更正",
        ["news"] = "动态",
        ["tool"] = "工具",
    };

    /// <summary>保留 owner/repo 结构，避免 URL 拼接时产生非 GitHub 的破损链接。</summary>
    private static readonly Regex RepoPattern = new("^[^/\\s]+/[^/\\s]+$", RegexOptions.Compiled);
    private static readonly Regex Whitespace = new(@"\s+", RegexOptions.Compiled);

    /// <summary>
    /// 从 timeline.json 中抽取最近动态，并按发布时间倒序输出。
    /// 标题为空时回退到 <c>zh</c> 翻译标题。
    /// </summary>
    internal static IReadOnlyList<NewsItem> Build(JsonArray? timeline, int limit, int days, string generatedAt = "")
    {
        List<NewsItem> items = [];
        if (timeline is null)
        {
            return items;
        }

        // The window is at least one day, so days of 0 or less still keeps the last 24 hours.
        DateTime threshold = DateTime.UtcNow.AddDays(-Math.Max(1, days));
        HashSet<string> seen = new(StringComparer.Ordinal);
        int index = 0;

        foreach (JsonNode? node in timeline)
        {
            // Counted before any skip, so index is the 1-based position in the whole array and
            // feeds the fallback id below.
            index++;
            if (node is not JsonObject entry) continue;

            string title = CleanTitle(entry);
            if (title.Length == 0) continue;

            string timestamp = entry["date"]?.GetValue<string>() ?? string.Empty;
            DateTime dateValue = ParseDate(timestamp);
            // An entry whose date is missing or unparseable yields default and is kept, not
            // dropped.
            if (dateValue != default && dateValue.ToUniversalTime() < threshold) continue;

            // For an ISO timestamp the first ten characters are the year-month-day part; shorter
            // strings are used whole.
            string date = timestamp.Length >= 10 ? timestamp[..10] : timestamp;
            string key = $"{date}|{title}";
            if (!seen.Add(key)) continue;

            string? repo = entry["repo"]?.GetValue<string>()?.Trim();
            if (repo is null || !RepoPattern.IsMatch(repo))
            {
                repo = string.Empty;
            }

            string kind = entry["kind"]?.GetValue<string>() ?? "milestone";
            // A missing or empty id becomes date plus position, e.g. the third array element dated
            // D gets "D-3".
            string snapshotId = entry["id"]?.GetValue<string>() is { Length: > 0 } id ? id : $"{date}-{index}";
            string url = entry["url"]?.GetValue<string>() is { Length: > 0 } itemUrl
                ? itemUrl
                : (repo.Length > 0 ? $"https://github.com/{repo}" : "https://news.launcher.example/");

            items.Add(new NewsItem
            {
                Id = snapshotId,
                Date = date,
                Timestamp = timestamp,
                Title = title,
                Repo = repo,
                Kind = kind,
                KindLabel = KindLabels.GetValueOrDefault(kind, "动态"),
                Url = url,
                Correction = entry["correction"]?.GetValue<bool>() ?? false,
                DateLabel = DateLabel(date),
            });
        }

        // Unparseable timestamps sort as the minimum DateTime and end up last; a limit of 0 or
        // less still returns one item.
        return items
            .OrderByDescending(item => ParseDate(item.Timestamp))
            .Take(Math.Max(1, limit))
            .ToList();
    }

    private static string CleanTitle(JsonObject entry)
    {
        string title = entry["title"]?.GetValue<string>() ?? string.Empty;
        if (title.Trim().Length == 0 && entry["translations"] is JsonObject translations && translations["zh"] is JsonObject zh)
        {
            title = zh["title"]?.GetValue<string>() ?? string.Empty;
        }

        // Trimming and collapsing whitespace runs turns "  A\n\t B " into "A B", which is then cut
        // to at most 220 characters.
        string normalized = Whitespace.Replace(title.Trim(), " ");
        return normalized.Length > 220 ? normalized[..220] : normalized;
    }

    private static DateTime ParseDate(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return default;
        // Strings without an offset are taken as UTC and results are converted to UTC, so all
        // timestamps compare on one clock.
        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime dt)
            ? dt
            : default;
    }

    internal static string DateLabel(string date)
    {
        if (DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime value))
        {
            // A future date gives a negative count, and like seven or more days it falls to the
            // MM-dd branch.
            int daysAgo = (int)(DateTime.Today - value.Date).TotalDays;
            return daysAgo switch
            {
                0 => "今天",
                1 => "昨天",
                > 1 and < 7 => $"{daysAgo} 天前",
                _ => value.ToString("MM-dd", CultureInfo.InvariantCulture),
            };
        }

        // Unparseable input, such as Group's unknown-date text, is returned unchanged.
        return date;
    }

    internal static IReadOnlyList<(string Date, string Label, List<NewsItem> Items)> Group(IEnumerable<NewsItem> items)
    {
        List<(string Date, string Label, List<NewsItem> Items)> grouped = [];
        Dictionary<string, int> lookup = new(StringComparer.Ordinal);
        foreach (NewsItem item in items)
        {
            var date = string.IsNullOrWhiteSpace(item.Date) ? "未知日期" : item.Date;
            if (!lookup.TryGetValue(date, out int index))
            {
                // The dictionary maps each date to its bucket's position, so buckets keep
                // first-appearance order; a list sorted newest first yields the newest group
                // first.
                index = grouped.Count;
                lookup[date] = index;
                grouped.Add((date, DateLabel(date), new List<NewsItem>()));
            }

            grouped[index].Items.Add(item);
        }

        return grouped;
    }
}
