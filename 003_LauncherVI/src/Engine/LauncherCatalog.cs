/*
 * Keeps one dashboard JSON object in memory and turns it into sorted catalogue rows. The
 * constructor loads the embedded seed and then the disk cache, so a readable cache replaces the
 * seed before any network call. RefreshAsync fetches the dashboard with conditional validators and
 * swaps in a new parsed object. On any failure it leaves the held object alone. Projects, Find,
 * Summary and News all read that object, and each swap happens under _gate together with the label
 * maps taken from the same document. Every row query rebuilds the whole list from the current
 * dashboard and the registry's adapters.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LauncherVI.Engine;

/// <summary>
/// Merged view over the live dashboard snapshot and the built-in seed. Disk cache
/// is read at construction time so the library appears before any network round-trip.
/// </summary>
internal sealed class LauncherCatalog
{
    /// <summary>Refuse pathologically large dashboard bodies.</summary>
    private const int MaxDashboardBytes = 24 * 1024 * 1024;

    /// <summary>
    /// Source of local adapters, matched to station entries by repo without regard to case.
    /// </summary>
    private readonly LauncherAdapterRegistry _registry;
    /// <summary>
    /// Holds the last good response body plus its ETag and Last-Modified validators.
    /// </summary>
    private readonly DashboardCache _cache = new();
    /// <summary>
    /// Guards _dashboard, _dashboardFromSeed and the label-map swaps, so readers never see a
    /// dashboard paired with labels from another one.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Null until the seed, the cache or a refresh supplies an object root.
    /// </summary>
    private JsonObject _dashboard;
    /// <summary>
    /// True only while the held dashboard is the embedded seed.
    /// </summary>
    private bool _dashboardFromSeed;
    private string _dashboardError = string.Empty;

    internal LauncherCatalog(LauncherAdapterRegistry registry)
    {
        _registry = registry;
        // The order matters: the cache is loaded last so its newer data wins. If neither the seed
        // nor the cache loads, _dashboard stays null and Projects returns only adapter rows.
        LoadSeed();
        LoadCached();
    }

    internal string GeneratedAt
    {
        get { lock (_gate) { return _dashboard?["generatedAt"]?.GetValue<string>() ?? string.Empty; } }
    }

    internal bool UsingSeed
    {
        get { lock (_gate) { return _dashboardFromSeed; } }
    }

    internal string LastError
    {
        get { lock (_gate) { return _dashboardError; } }
    }

    internal bool HasDashboard
    {
        get { lock (_gate) { return _dashboard is not null; } }
    }

    /// <summary>
    /// Reads the validators straight from the cache without taking _gate.
    /// </summary>
    internal HttpCacheMeta CacheMeta() => _cache.ReadMeta();

    private void LoadSeed()
    {
        // A missing resource or a non-object root leaves everything unchanged.
        if (LauncherResources.ReadJson("LauncherVI.Engine.seed-dashboard.json") is not JsonObject seed)
        {
            return;
        }

        lock (_gate)
        {
            _dashboard = seed;
            _dashboardFromSeed = true;
            ApplyLabelMaps(seed);
        }

        LauncherLog.Write("catalog", "已载入内置云档案快照（离线可用）");
    }

    private void LoadCached()
    {
        // A blank or absent cache keeps whatever the seed provided.
        var cached = _cache.ReadBody();
        if (string.IsNullOrWhiteSpace(cached))
        {
            return;
        }

        try
        {
            // MaxDepth 64 limits nesting. A non-object root is ignored without logging, and a
            // parse error is logged with the seed kept.
            var node = JsonNode.Parse(cached, documentOptions: new JsonDocumentOptions { MaxDepth = 64 });
            if (node is JsonObject obj)
            {
                lock (_gate)
                {
                    _dashboard = obj;
                    _dashboardFromSeed = false;
                    ApplyLabelMaps(obj);
                }
            }
        }
        catch (JsonException ex)
        {
            LauncherLog.Write("catalog", $"缓存档案损坏：{ex.Message}");
        }
    }

    /// <summary>Fetch the station dashboard. Failure leaves the previous data in place.</summary>
    internal async Task<CatalogRefresh> RefreshAsync(bool force, CancellationToken cancellation)
    {
        // The URL is read from the current settings on every call, so a settings change takes
        // effect on the next refresh.
        var url = LauncherSettingsStore.Current.Cloud.DashboardUrl;
        // With force set, no validators are sent, so the server has to return the full body
        // instead of a not-modified answer.
        var validators = force ? null : _cache.ReadMeta();

        HttpDocument document;
        try
        {
            // The body is capped at MaxDashboardBytes and the request times out after 12 seconds.
            document = await LauncherNet
                .GetTextAsync(
                    url,
                    validators,
                    MaxDashboardBytes,
                    cancellation,
                    TimeSpan.FromSeconds(12))
                .ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            // Cached reports whether any dashboard is still held. Stale means what is held is only
            // the built-in seed. A non-2xx answer arrives here too.
            return new CatalogRefresh(Ok: false, Cached: HasDashboard, Stale: UsingSeed, Error: ex.Message);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as a failed result instead of being rethrown.
            return new CatalogRefresh(Ok: false, Cached: HasDashboard, Stale: UsingSeed, Error: "请求已取消");
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException)
        {
            // Only these two exception types are caught here; any other exception type reaches the
            // caller.
            return new CatalogRefresh(Ok: false, Cached: HasDashboard, Stale: UsingSeed, Error: ex.Message);
        }

        // A response without a body counts as not modified. The cached body is written again with
        // the new validators and FetchedAt, so the next conditional request uses the latest ones.
        // The in-memory dashboard is not touched.
        if (!document.HasBody)
        {
            var cachedBody = _cache.ReadBody();
            if (cachedBody is not null)
            {
                _cache.Write(cachedBody, new HttpCacheMeta
                {
                    ETag = document.Meta.ETag,
                    LastModified = document.Meta.LastModified,
                    FetchedAt = DateTime.UtcNow.ToString("o"),
                    Url = url
                });
            }
            LauncherLog.Write("catalog", "云档案未变化（304）");
            return new CatalogRefresh(Ok: true, Cached: true, Stale: false, Error: string.Empty);
        }

        // An empty or whitespace body counts as a failure, and the held data stays.
        if (string.IsNullOrWhiteSpace(document.Body))
        {
            return new CatalogRefresh(Ok: false, Cached: HasDashboard, Stale: UsingSeed, Error: "云档案为空");
        }

        JsonObject parsed;
        try
        {
            // An array or scalar root gives null from the cast and is turned into a JsonException,
            // so it is handled the same way as malformed text.
            parsed = JsonNode.Parse(document.Body, documentOptions: new JsonDocumentOptions { MaxDepth = 64 }) as JsonObject
                ?? throw new JsonException("档案根节点不是对象");
        }
        catch (JsonException ex)
        {
            LauncherLog.Write("catalog", $"云档案解析失败：{ex.Message}");
            return new CatalogRefresh(Ok: false, Cached: HasDashboard, Stale: UsingSeed, Error: $"档案格式异常：{ex.Message}");
        }

        // The dashboard and its label maps are replaced together inside one lock.
        lock (_gate)
        {
            _dashboard = parsed;
            _dashboardFromSeed = false;
            ApplyLabelMaps(parsed);
        }

        // The disk cache is written only after a successful parse, so a malformed body never
        // overwrites a good cached copy.
        _cache.Write(document.Body, document.Meta);
        LauncherLog.Write("catalog", $"云档案已更新（{(parsed["projects"] as JsonArray)?.Count ?? 0} 个项目）");
        // Cached false tells the caller that fresh data was downloaded.
        return new CatalogRefresh(Ok: true, Cached: false, Stale: false, Error: string.Empty);
    }

    /// <summary>Merges station data with adapters into renderable rows, deployable projects first.</summary>
    internal IReadOnlyList<CatalogProject> Projects()
    {
        var settings = LauncherSettingsStore.Current;
        var adapters = _registry.List();
        var byRepo = new Dictionary<string, LauncherAdapter>(StringComparer.OrdinalIgnoreCase);
        foreach (var adapter in adapters)
        {
            // If two adapters share a repo ignoring case, the later one wins.
            byRepo[adapter.Repo] = adapter;
        }

        var result = new List<CatalogProject>();
        var seenRepos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        JsonArray projects;
        lock (_gate)
        {
            // Only the array reference is taken under the lock. A refresh swaps in a whole new
            // object, and the loop below walks the array it captured here.
            projects = _dashboard?["projects"] as JsonArray;
        }

        // When there is no dashboard or no "projects" array, the loop runs on an empty array and
        // only adapter rows are produced.
        foreach (var node in projects ?? new JsonArray())
        {
            if (node is not JsonObject project)
            {
                continue;
            }

            var repo = project["repo"]?.GetValue<string>() ?? string.Empty;
            if (repo.Length == 0)
            {
                continue;
            }

            // Only entries whose type is "runner", ignoring case, are kept. An entry with no type
            // is skipped.
            if (!string.Equals(project["type"]?.GetValue<string>(), "runner", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            byRepo.TryGetValue(repo, out var adapter);
            // Only runner entries are recorded, so an adapter whose repo appears on the station
            // with another type still gets its own synthesised row below.
            seenRepos.Add(repo);
            result.Add(Decorate(project, adapter, settings));
        }

        foreach (var adapter in adapters)
        {
            if (seenRepos.Contains(adapter.Repo))
            {
                continue;
            }

            // An adapter with no station runner entry becomes a row from a synthetic entry. Its
            // status is "progress" and its title, summary and tags come from the adapter.
            result.Add(Decorate(new JsonObject
            {
                ["repo"] = adapter.Repo,
                ["title"] = adapter.Title,
                ["status"] = "progress",
                ["summary"] = adapter.Summary,
                ["tags"] = new JsonArray([.. adapter.Tags.Select(tag => JsonValue.Create(tag))])
            }, adapter, settings));
        }

        // Sort order: deployable rows first, then by status rank (progress 0, early 1, reference
        // 2, anything else such as "tool" 3), then by stars from high to low, then by repo
        // ignoring case. For example, a deployable "early" row with 500 stars comes after a
        // deployable "progress" row with 2 stars.
        return result
            .OrderByDescending(project => project.Deployable)
            .ThenBy(project => StatusRank.GetValueOrDefault(project.Status, 3))
            .ThenByDescending(project => project.Stars)
            .ThenBy(project => project.Repo, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Each field takes the station value first, then the adapter's, then a default. Tags keep the
    /// station order, and adapter tags not already present (ignoring case) are appended. A label is
    /// resolved in this order: a non-empty label on the entry, then the dashboard's map, then the
    /// built-in map, then the raw key. For example, status "tool" with no dashboard map becomes
    /// "辅助工具".
    /// </summary>
    private CatalogProject Decorate(JsonObject project, LauncherAdapter adapter, LauncherSettings settings)
    {
        var repo = project["repo"]?.GetValue<string>() ?? string.Empty;
        var status = project["status"]?.GetValue<string>() ?? "early";
        var type = project["type"]?.GetValue<string>() ?? "runner";
        // A null install record makes the row not installed, with an empty version.
        var installed = settings.FindInstalled(repo);
        var tags = ReadStrings(project["tags"]);
        if (adapter is not null)
        {
            foreach (var tag in adapter.Tags)
            {
                if (!tags.Contains(tag, StringComparer.OrdinalIgnoreCase))
                {
                    tags.Add(tag);
                }
            }
        }

        return new CatalogProject
        {
            Repo = repo,
            Title = project["title"]?.GetValue<string>() ?? adapter?.Title ?? repo,
            Status = status,
            StatusLabel = project["statusLabel"]?.GetValue<string>() is { Length: > 0 } label
                ? label
                : _statusLabels.GetValueOrDefault(status, StatusLabels.GetValueOrDefault(status, status)),
            TypeLabel = project["typeLabel"]?.GetValue<string>() is { Length: > 0 } typeLabel
                ? typeLabel
                : _typeLabels.GetValueOrDefault(type, TypeLabels.GetValueOrDefault(type, type)),
            Summary = project["summary"]?.GetValue<string>() ?? adapter?.Summary ?? string.Empty,
            Approach = project["approach"]?.GetValue<string>() ?? string.Empty,
            State = project["state"]?.GetValue<string>() ?? string.Empty,
            Progress = project["progress"]?.GetValue<string>() ?? string.Empty,
            Game = project["game"]?.GetValue<string>() ?? string.Empty,
            Tags = tags,
            Brands = LauncherRepositoryBrands.FromTags(tags),
            Url = project["url"]?.GetValue<string>() is { Length: > 0 } url ? url : $"https://github.com/{repo}",
            Logo = project["logo"]?.GetValue<string>() ?? string.Empty,
            Stars = ReadStars(project["github"] as JsonObject),
            DaysSincePush = project["daysSincePush"]?.GetValue<int>() ?? 0,
            Deployable = adapter?.Deployable ?? false,
            Buildable = adapter?.Buildable ?? false,
            SkipReason = adapter?.SkipReason is { Length: > 0 } reason ? reason : "站内档案没有对应的可部署仓库",
            Family = adapter?.Family ?? string.Empty,
            FamilyLabel = adapter?.FamilyLabel ?? string.Empty,
            Adapter = adapter,
            Installed = installed is not null,
            InstalledVersion = installed?.Version ?? string.Empty,
            IconPath = LauncherIcons.Resolve(repo, project["logo"]?.GetValue<string>() ?? adapter?.Logo ?? string.Empty)
        };
    }

    /// <summary>
    /// 移除本地端口的记录：设置里的安装记录和该仓库的全部已部署构建记录，然后保存。文件不动。
    /// </summary>
    internal static void RemovePort(LauncherSettings settings, string repo)
    {
        // The install mark is removed and every build record for the repo is forgotten, matched
        // ignoring case, before the settings are saved once at the end.
        settings.UnmarkInstalled(repo);
        foreach (var build in LauncherInstalledBuilds.Load()
                     .Where(item => string.Equals(item.Repo, repo, StringComparison.OrdinalIgnoreCase)))
        {
            LauncherInstalledBuilds.Forget(build.Repo, build.Version, build.BuildId);
        }
        LauncherSettingsStore.Save(settings);
    }

    /// <summary>
    /// This rebuilds and sorts the full list on every call, then filters it.
    /// </summary>
    internal IReadOnlyList<CatalogProject> DeployableProjects() =>
        Projects().Where(project => project.Deployable).ToList();

    /// <summary>
    /// These start as the built-in maps, and ApplyLabelMaps replaces them each time a dashboard is
    /// loaded.
    /// </summary>
    private IReadOnlyDictionary<string, string> _typeLabels = TypeLabels;
    private IReadOnlyDictionary<string, string> _statusLabels = StatusLabels;

    private static readonly Dictionary<string, string> TypeLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["runner"] = "运行与适配",
        ["tool"] = "工具",
        ["resource"] = "资料",
        ["adjacent"] = "其他游戏参考"
    };

    private static readonly Dictionary<string, string> StatusLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["progress"] = "开发中",
        ["early"] = "早期或暂停",
        ["tool"] = "辅助工具",
        ["reference"] = "参考资料"
    };

    /// <summary>
    /// "tool" has no entry here, so it falls to the default rank 3 used in Projects.
    /// </summary>
    private static readonly Dictionary<string, int> StatusRank = new(StringComparer.OrdinalIgnoreCase)
    {
        ["progress"] = 0,
        ["early"] = 1,
        ["reference"] = 2
    };

    private void ApplyLabelMaps(JsonNode document)
    {
        var root = document as JsonObject;
        // A missing map, or one with no usable labels, falls back to the built-in map. A non-empty
        // dashboard map replaces the built-in one completely, but Decorate still falls back to the
        // built-in map for keys the dashboard map lacks.
        _typeLabels = ReadLabelMap(root?["types"]) is { Count: > 0 } types ? types : TypeLabels;
        _statusLabels = ReadLabelMap(root?["statuses"]) is { Count: > 0 } statuses ? statuses : StatusLabels;
    }

    private static Dictionary<string, string> ReadLabelMap(JsonNode node)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (node is not JsonObject obj)
        {
            return map;
        }

        foreach (var (key, value) in obj)
        {
            // Only object values with a non-empty "label" string are kept. For example,
            // {"runner":{"label":"X"}} maps runner to X, while {"tool":"Y"} is dropped.
            if (value is JsonObject entry && entry["label"]?.GetValue<string>() is { Length: > 0 } label)
            {
                map[key] = label;
            }
        }

        return map;
    }

    private static int ReadStars(JsonObject github)
    {
        if (github is null)
        {
            return 0;
        }

        var node = github["stars"];
        if (node is null)
        {
            return 0;
        }

        try
        {
            // A stars value of the wrong JSON kind, or a number that does not fit an int, gives 0
            // instead of an exception.
            return node.GetValue<int>();
        }
        catch (InvalidOperationException)
        {
            return 0;
        }
        catch (FormatException)
        {
            return 0;
        }
    }

    private static List<string> ReadStrings(JsonNode node)
    {
        if (node is not JsonArray array)
        {
            return [];
        }

        // Null items and blank strings are dropped. The result is a new list that Decorate can
        // append to.
        return array
            .Select(item => item?.GetValue<string>())
            .Where(text => !string.IsNullOrWhiteSpace(text))
            .Select(text => text!)
            .ToList();
    }

    internal CatalogProject Find(string repo)
    {
        // A blank repo returns null without building the list.
        if (string.IsNullOrWhiteSpace(repo))
        {
            return null;
        }

        // Because the list is sorted, the first row with this repo, ignoring case, is the one
        // returned.
        return Projects().FirstOrDefault(project => string.Equals(project.Repo, repo, StringComparison.OrdinalIgnoreCase));
    }

    internal (int Total, int Deployable, int Installed, int TotalStars) Summary()
    {
        // A single Projects call means all four totals come from the same snapshot.
        var projects = Projects();
        return (
            projects.Count,
            projects.Count(project => project.Deployable),
            projects.Count(project => project.Installed),
            projects.Sum(project => project.Stars));
    }

    internal IReadOnlyList<NewsItem> News(int limit = 8, int days = 14)
    {
        JsonArray timeline;
        string generatedAt;
        lock (_gate)
        {
            // Both values are read inside one lock so the timeline and generatedAt come from the
            // same dashboard.
            timeline = _dashboard?["timeline"] as JsonArray;
            generatedAt = _dashboard?["generatedAt"]?.GetValue<string>() ?? string.Empty;
        }

        // By default at most 8 items covering 14 days are requested. Filtering relative to
        // generatedAt is left to the news builder.
        return LauncherNews.Build(timeline, limit, days, generatedAt);
    }
}

/// <summary>Result of a dashboard refresh.</summary>
internal readonly record struct CatalogRefresh(bool Ok, bool Cached, bool Stale, string Error);
