/*
 * Fetches the dashboard JSON and reduces it to a bounded snapshot for the launcher's dashboard
 * cards. FetchAsync makes one GET request under a timeout and a payload cap, parses the payload at
 * limited depth, and hands the root to Parse. Parse reads the optional progress and stats objects,
 * and ReadTimeline and ReadProjects copy capped lists. Every text value goes through ReadString,
 * which prefers a localized translation packet and converts it to Traditional Chinese when that
 * language is active. Missing, mistyped or out-of-range values become null or are skipped rather
 * than failing the whole parse.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace LauncherVI;

internal static class LauncherDashboardCardsClient
{
    /// <summary>
    /// The timeout applies to the linked source in FetchAsync, so the request ends at whichever
    /// comes first: 15 seconds or the caller's cancellation.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Passed to LauncherData.RequestAsync as the payload byte limit (1 MiB).
    /// </summary>
    private const int MaximumPayloadBytes = 1048576;
    /// <summary>
    /// Upper bound for every count read from the payload: ranked count, project total and
    /// active-week count.
    /// </summary>
    private const int MaximumEventCount = 100000;
    private const int TraditionalChineseLocaleId = 1028;

    internal static async Task<LauncherDashboardCardsSnapshot> FetchAsync(
        string language, CancellationToken cancellation)
    {
        // The linked source lets the caller's token and the local timeout cancel the same request,
        // and disposing it releases the timer.
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(
            cancellation);
        attempt.CancelAfter(RequestTimeout);
        var baseUri = LauncherData.ServiceOrigin("LAUNCHER_SITE_ORIGIN",
            "https://dashboard.example");
        using var request = new HttpRequestMessage(HttpMethod.Get,
            new Uri(baseUri, "/api/dashboard"));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(
            "application/json"));
        var payload = await LauncherData.RequestAsync(request,
            MaximumPayloadBytes, attempt.Token).ConfigureAwait(false);
        // Nesting is limited to 32 levels.
        using var document = JsonDocument.Parse(payload,
            new JsonDocumentOptions { MaxDepth = 32 });
        return Parse(document.RootElement, language);
    }

    /// <summary>Parses only a bounded public dashboard contract.</summary>
    internal static LauncherDashboardCardsSnapshot Parse(JsonElement root, string language)
    {
        // A non-object root gives the Empty snapshot, which is not marked stale and has empty
        // lists.
        if (root.ValueKind != JsonValueKind.Object)
            return Empty;
        // When progress is missing or not an object, it stays a default element, and TryProperty
        // then fails for every field read from it, so those fields come out null.
        var progress = TryProperty(root, "progress",
            out var progressValue) &&
            progressValue.ValueKind == JsonValueKind.Object
            ? progressValue
            : default;
        // The score is kept only when it is between 0 and 100 inclusive; 100.5 or -1 become null.
        decimal? score = TryNumber(progress, "score", out var decimalValue) &&
            decimalValue >= 0 && decimalValue <= 100
            ? decimalValue
            : null;
        var milestone = ReadString(progress, "furthestMilestoneLabel",
            language);
        // The leader label is used only when the furthest-milestone label is missing or blank.
        if (string.IsNullOrWhiteSpace(milestone))
            milestone = ReadString(progress, "leaderReachedLabel", language);
        int? rankedCount = TryInt(progress, "rankedCount", out var rankedValue) &&
            rankedValue <= MaximumEventCount
            ? rankedValue
            : null;
        var stats = TryProperty(root, "stats", out var statsValue) &&
            statsValue.ValueKind == JsonValueKind.Object
            ? statsValue
            : default;
        int? totalProjects = TryInt(stats, "total", out var totalValue) &&
            totalValue <= MaximumEventCount
            ? totalValue
            : null;
        // The projects array length stands in only when stats.total is missing or invalid. It
        // counts every element, including ones AddProjects later skips, and does not include
        // privateRepositories.
        if (!totalProjects.HasValue &&
            TryProperty(root, "projects", out var projectsValue) &&
            projectsValue.ValueKind == JsonValueKind.Array)
        {
            totalProjects = Math.Min(projectsValue.GetArrayLength(),
                MaximumEventCount);
        }
        // The active-week count is dropped when it exceeds the known total. For example,
        // activeWeek 12 with total 10 gives null.
        int? activeWeek = TryInt(stats, "activeWeek", out var weekValue) &&
            weekValue <= MaximumEventCount &&
            (!totalProjects.HasValue || weekValue <= totalProjects.Value)
            ? weekValue
            : null;
        var generated = ReadString(root, "generatedAt", language);
        bool stale = LauncherDashboardFreshness.IsStale(generated);
        var timeline = ReadTimeline(root, language);
        var projects = ReadProjects(root, language);
        return new LauncherDashboardCardsSnapshot(stale, score,
            EmptyToNull(milestone), rankedCount, timeline, totalProjects,
            activeWeek, projects);
    }

    private static IReadOnlyList<LauncherDashboardEvent> ReadTimeline(
        JsonElement root, string language)
    {
        // A missing or non-array timeline gives an empty list, not null.
        if (!TryProperty(root, "timeline", out var events) ||
            events.ValueKind != JsonValueKind.Array)
            return Array.Empty<LauncherDashboardEvent>();
        var result = new List<LauncherDashboardEvent>();
        // At most the first 400 array elements are examined, so skipped elements still use up that
        // allowance.
        foreach (var entry in events.EnumerateArray().Take(400))
        {
            if (entry.ValueKind != JsonValueKind.Object)
                continue;
            var title = EmptyToNull(ReadString(entry, "title", language));
            if (title is null)
                continue;
            var date = EmptyToNull(ReadString(entry, "date", language));
            var url = EmptyToNull(ReadString(entry, "url", language));
            result.Add(new LauncherDashboardEvent(
                BoundText(title, 500), date is null ? null : BoundText(date, 80),
                url is null ? null : BoundText(url, 500)));
        }
        return result;
    }

    private static IReadOnlyList<LauncherDashboardProject> ReadProjects(
        JsonElement root, string language)
    {
        var result = new List<LauncherDashboardProject>();
        // Both arrays share a budget of 500. If projects has 500 elements and 20 of them are
        // skipped, 480 are added and privateRepositories gets a limit of 20.
        AddProjects(root, "projects", language, result, 500);
        AddProjects(root, "privateRepositories", language, result,
            500 - result.Count);
        return result;
    }

    private static void AddProjects(JsonElement root, string property,
        string language, List<LauncherDashboardProject> entries, int limit)
    {
        // A limit of zero or less returns without adding anything, which is how a full first array
        // suppresses the second.
        if (limit <= 0 || !TryProperty(root, property, out var projects) ||
            projects.ValueKind != JsonValueKind.Array)
            return;
        foreach (var item in projects.EnumerateArray().Take(limit))
        {
            if (item.ValueKind != JsonValueKind.Object)
                continue;
            var title = EmptyToNull(ReadString(item, "title", language));
            // The identifier falls back from repo to slug to id and then to the title. An entry
            // with none of these is skipped, and an entry with no title shows its identifier as
            // the title.
            var repository = EmptyToNull(ReadString(item, "repo", language)) ??
                EmptyToNull(ReadString(item, "slug", language)) ??
                EmptyToNull(ReadString(item, "id", language)) ?? title;
            if (repository is null)
                continue;
            title ??= repository;
            var summary = EmptyToNull(ReadString(item, "progress", language)) ??
                EmptyToNull(ReadString(item, "summary", language));
            var status = EmptyToNull(ReadString(item, "statusLabel", language));
            entries.Add(new LauncherDashboardProject(
                BoundText(repository, 180), BoundText(title, 300),
                summary is null ? null : BoundText(summary, 400),
                status is null ? null : BoundText(status, 80)));
        }
    }

    /// <summary>
    /// Long values are cut to maxLength - 1 characters with trailing spaces trimmed, then an
    /// ellipsis is appended. A 600-character title with a limit of 500 becomes at most 500
    /// characters.
    /// </summary>
    private static string BoundText(string value, int maxLength)
    {
        // Keep each presentation value within its bound even if the source
        // supplies an unexpectedly long value.
        return value.Length <= maxLength
            ? value
            : value[..(maxLength - 1)].TrimEnd() + "…";
    }

    private static string? ReadString(JsonElement element, string property,
        string language)
    {
        // A string in a matching translation packet wins, even if it is empty. EmptyToNull later
        // turns an empty string into null, and the direct property is read only when no listed
        // language has the property.
        if (TryProperty(element, "translations", out var translations) &&
            translations.ValueKind == JsonValueKind.Object)
        {
            // Simplified Chinese is the last fallback for every language, and it is the only code
            // tried for unlisted languages.
            string[] languages = language switch
            {
                "zh-Hant" => ["zh-Hant", "zh-TW", "zh-CN"],
                "en" => ["en", "zh-CN"],
                "ja" => ["ja", "zh-CN"],
                _ => ["zh-CN"]
            };
            foreach (var code in languages)
            {
                if (TryProperty(translations, code, out var packet) &&
                    packet.ValueKind == JsonValueKind.Object &&
                    TryProperty(packet, property, out var value) &&
                    value.ValueKind == JsonValueKind.String)
                {
                    // When zh-Hant is active, text found under zh-CN is also converted here.
                    return TranslateChinese(value.GetString() ?? string.Empty,
                        language);
                }
            }
        }
        if (!TryProperty(element, property, out var direct) ||
            direct.ValueKind != JsonValueKind.String)
            return null;
        return TranslateChinese(direct.GetString() ?? string.Empty, language);
    }

    private static bool TryNumber(JsonElement element, string property,
        out decimal number)
    {
        number = 0m;
        return TryProperty(element, property, out var value) &&
            value.ValueKind == JsonValueKind.Number &&
            value.TryGetDecimal(out number);
    }

    /// <summary>
    /// Fails for non-numbers, fractions, values beyond Int32 and negative values; number may still
    /// hold the parsed negative value when false is returned.
    /// </summary>
    private static bool TryInt(JsonElement element, string property, out int number)
    {
        number = 0;
        return TryProperty(element, property, out var value) &&
            value.ValueKind == JsonValueKind.Number &&
            value.TryGetInt32(out number) && number >= 0;
    }

    /// <summary>
    /// Allows lookups on default or non-object elements without throwing, because
    /// JsonElement.TryGetProperty requires an object.
    /// </summary>
    private static bool TryProperty(JsonElement element, string property,
        out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object)
            return element.TryGetProperty(property, out value);
        value = default;
        return false;
    }

    /// <summary>
    /// Returns the trimmed value, so callers store text without surrounding whitespace.
    /// </summary>
    private static string? EmptyToNull(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Converts text to Traditional Chinese when the Traditional Chinese
    /// interface language is active; other languages are left unchanged.
    /// </summary>
    private static string TranslateChinese(string value, string language) =>
        language == "zh-Hant"
            ? Microsoft.VisualBasic.Strings.StrConv(value,
                Microsoft.VisualBasic.VbStrConv.TraditionalChinese,
                TraditionalChineseLocaleId) ?? value
            : value;

    /// <summary>
    /// Shared result for a non-object root.
    /// </summary>
    private static LauncherDashboardCardsSnapshot Empty { get; } =
        new(false, null, null, null,
            Array.Empty<LauncherDashboardEvent>(), null, null,
            Array.Empty<LauncherDashboardProject>());
}
