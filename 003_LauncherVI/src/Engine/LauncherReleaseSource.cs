/*
 * Turns an upstream address into a place to query for releases, then fetches and maps those
 * releases. Resolve picks the address from three candidates in order: the contract URL, then the
 * adapter URL, then github.com. Parse turns that address into a ReleaseSource, or into a skipped
 * source with a reason. QueryAsync calls the host's release API and maps the JSON into
 * AdapterRelease items. When the request fails, it returns a note instead of throwing. Separately,
 * ContractSourceUrlsAsync keeps a process-wide map from repository id to contract URL. That map
 * comes from a remote catalog, with a 12-hour lifetime and a 10-minute retry spacing, and falls
 * back to a disk copy. Its static fields are shared by all callers.
 */
namespace LauncherVI.Engine;

using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

// 适配清单上游地址 → 可以去查的发布位置。
//
// - github.com：走 GitHub 的 release API，只拿最近 30 个 release；
// - 其他主机：按 Gitea 风格的 /api/v1/repos/{owner}/{name}/releases 去查；
// - 地址解析不出来、不是 HTTPS、带账号信息、看不出 owner/repo：本轮跳过，并且说清楚跳过的理由。
//
// 对外用主机的网页作解释（release 页、仓库页），因为 API 对用户是不可见的。
internal sealed class ReleaseSource {
    internal string Repo { get; init; } = string.Empty;
    /// 清单上游地址的原文，拿去做处方的引用链。
    internal string Url { get; init; } = string.Empty;
    /// contract | adapter | default。
    internal string Origin { get; init; } = "default";
    /// 主机名，小写。
    internal string Host { get; init; } = string.Empty;
    /// 主机上的 owner：GitHub 是账号或组织，Gitea 上就是聚合库里的账号或组织，一样的词。
    internal string Owner { get; init; } = string.Empty;
    internal string Name { get; init; } = string.Empty;
    internal ReleaseHostKind Kind { get; init; }
    /// 主机上发布列表的接口地址。
    internal string ReleasesUrl { get; init; } = string.Empty;
    /// 主机侧页面前缀，release 页 = PageBase + "/releases/tag/" + tag。
    internal string PageBase { get; init; } = string.Empty;
    /// 跳过时给出的理由；为空表示可以去查。
    internal string SkipReason { get; init; } = string.Empty;
    /// <summary>
    /// A source built by Skipped always carries a reason. Every other source has an empty one.
    /// </summary>
    internal bool Supported => SkipReason.Length == 0;

    internal string OriginLabel => Origin switch {
        "contract" => "契约 source.url",
        "adapter" => "适配清单 url",
        _ => "默认 github.com",
    };

    /// 状态文案里的人话：给的是谁、按哪一格得出来的。
    internal string Describe() => Host.Length > 0 ? $"{Host}（{OriginLabel}）" : OriginLabel;
}

/// <summary>
/// Result of QueryAsync. When Ok is false, Releases stays empty and Note explains why.
/// </summary>
internal sealed class ReleaseQuery {
    internal bool Ok { get; init; }
    internal IReadOnlyList<AdapterRelease> Releases { get; init; } = Array.Empty<AdapterRelease>();
    /// 没查到时写清楚为什么。
    internal string Note { get; init; } = string.Empty;
}

internal static class LauncherReleaseSource {
    /// 上游地址的公开目录。默认走注册中心的免认证端点；环境变量可以换成自托管实例。
    private const string DefaultCatalogUrl = "https://api.launcher-catalog.example/repos";
    private const string CatalogUrlVariable = "LAUNCHER_REPOSITORY_CATALOG_URL";
    /// <summary>
    /// Passed to LauncherNet.GetTextAsync as the size limit for the catalog download.
    /// </summary>
    private const int MaxCatalogBytes = 8 * 1024 * 1024;
    /// release API 一次返回的量上限；超过说明读取的不是一个小型 release 端点。
    private const int MaxReleasesBytes = 4 * 1024 * 1024;
    /// 目录 12 小时刷一次就够了。
    private static readonly TimeSpan ContractTtl = TimeSpan.FromHours(12);
    /// 两次尝试拉取目录之间的间隔：10 分钟。
    private static readonly TimeSpan ContractRetryDelay = TimeSpan.FromMinutes(10);
    /// <summary>
    /// A single-slot semaphore rather than a lock, because the fetch awaits while holding it. Only
    /// one catalog fetch runs at a time.
    /// </summary>
    private static readonly SemaphoreSlim ContractGate = new(1, 1);
    /// 磁盘缓存的访问也得串行——并行写才有拿到一半的文件的风险。
    private static readonly object CacheGate = new();

    /// <summary>
    /// A blank or whitespace-only environment value falls back to the default endpoint.
    /// </summary>
    private static string CatalogUrl() {
        var value = Environment.GetEnvironmentVariable(CatalogUrlVariable)?.Trim() ?? string.Empty;
        return value.Length > 0 ? value : DefaultCatalogUrl;
    }

    /// <summary>
    /// Returned when no contract map is available yet. Lookups on it ignore case, like the real
    /// map.
    /// </summary>
    private static readonly Dictionary<string, string> Empty = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Accepts only ASCII letters, digits, underscore, dot and hyphen, so an owner or name cannot
    /// carry slashes, spaces or query characters into the API URL.
    /// </summary>
    private static readonly Regex SegmentPattern = new("^[A-Za-z0-9_.-]+$", RegexOptions.Compiled);
    private static IReadOnlyDictionary<string, string>? _contracts;
    private static DateTime _contractsFetchedAt = DateTime.MinValue;
    // 最近一次尝试拉目录的时刻——拉失败也算一次尝试，退避按它算。
    private static DateTime _contractsNextAttempt = DateTime.MinValue;

    /// 契约清单里声明的上游地址，按编号大小写不敏感。
    /// 目录拉不到时沿用上一次拿到的那份，再没有就用磁盘缓存。
    internal static async Task<IReadOnlyDictionary<string, string>> ContractSourceUrlsAsync(CancellationToken cancellation) {
        // Checked without the gate. Any attempt in the last 10 minutes, successful or not, serves
        // the current map directly. For example, after a failed fetch at t, calls at t+5 min
        // return at once, and the first call after t+10 min tries again. This path hands out the
        // shared instance, while the paths below return copies.
        if (DateTime.UtcNow - _contractsNextAttempt < ContractRetryDelay) {
            return _contracts ?? Empty;
        }
        await ContractGate.WaitAsync(cancellation).ConfigureAwait(false);
        try {
            // Rechecked inside the gate: another caller may have finished a fetch while this one
            // was waiting.
            if (DateTime.UtcNow - _contractsFetchedAt < ContractTtl && _contracts is not null) {
                return new Dictionary<string, string>(_contracts, StringComparer.OrdinalIgnoreCase);
            }
            // Recorded before the request, so a slow or failing fetch still starts the retry
            // spacing.
            _contractsNextAttempt = DateTime.UtcNow;
            string url = CatalogUrl();
            var headers = new Dictionary<string, string> { ["Accept"] = "application/json" };
            string? json = null;
            try {
                json = (await LauncherNet.GetTextAsync(url, null, MaxCatalogBytes, cancellation, headers: headers).ConfigureAwait(false)).Body;
                if (json is null) {
                    LauncherLog.Write("store", "拉取仓库目录失败，未收到有效响应（有 " + url + " 就检查网络和端点是否可用）");
                }
            } catch (Exception exc) when (exc is HttpRequestException or IOException or TaskCanceledException) {
                LauncherLog.Write("store", "拉取仓库目录失败：" + exc.Message
                    + "（有 " + url + " 就检查网络和端点是否可用）");
            }
            // A failed fetch leaves _contractsFetchedAt unchanged. The disk copy is read only when
            // nothing is held in memory, so an older in-memory map takes priority over the file.
            if (json is null) {
                if (_contracts is null) {
                    lock (CacheGate) {
                        _contracts = ReadCacheFile();
                    }
                }
                return _contracts ?? Empty;
            }
            // Even a catalog that parses to an empty map replaces the previous one and resets the
            // 12-hour lifetime.
            _contracts = ParseContracts(json);
            _contractsFetchedAt = DateTime.UtcNow;
            LauncherLog.Write("store", $"仓库目录：{_contracts.Count} 条上游契约地址");
            lock (CacheGate) {
                WriteCacheFile(_contracts);
            }
            return new Dictionary<string, string>(_contracts, StringComparer.OrdinalIgnoreCase);
        } finally {
            ContractGate.Release();
        }
    }

    /// <summary>
    /// Accepts either a top-level array or an object with a "repos" array. Blank or invalid JSON
    /// yields an empty map instead of an exception. For each repository, the first version with a
    /// non-empty source.url wins. A later repository with the same id, ignoring case, overwrites
    /// the earlier one.
    /// </summary>
    internal static Dictionary<string, string> ParseContracts(string json) {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(json)) {
            return map;
        }
        JsonNode? parsed;
        try {
            parsed = JsonNode.Parse(json, documentOptions: new JsonDocumentOptions { MaxDepth = 64 });
        } catch (JsonException) {
            return map;
        }
        JsonArray? repos = parsed switch {
            JsonArray array => array,
            JsonObject root when root["repos"] is JsonArray array => array,
            _ => null,
        };
        if (repos is null) {
            return map;
        }
        foreach (var item in repos) {
            if (item is not JsonObject repo) {
                continue;
            }
            var repoId = Text(repo["repo"]);
            if (repoId.Length == 0) {
                continue;
            }
            // 取第一个给出 source.url 的版本项。
            if (repo["versions"] is not JsonArray versions) {
                continue;
            }
            foreach (var version in versions) {
                if (version is not JsonObject entry) {
                    continue;
                }
                if (entry["source"] is not JsonObject source) {
                    continue;
                }
                var url = Text(source["url"]);
                if (url.Length == 0) {
                    continue;
                }
                map[repoId] = url;
                break;
            }
        }
        return map;
    }

    // 磁盘缓存就是拉目录的缓存：拿到过的那一份会记在缓存目录下面，下次
    // 连不上目录时照常用它。
    private static string CacheFile => Path.Combine(LauncherPaths.CacheDir, "release-sources.json");

    /// <summary>
    /// Expects an object with a "sources" object mapping ids to URL strings, and only that part is
    /// read. Non-string or empty values are dropped. A file with nothing usable returns null, so
    /// the caller sees no cache. If the root is not an object, the string indexer throws
    /// InvalidOperationException, which the catch turns into null.
    /// </summary>
    private static IReadOnlyDictionary<string, string>? ReadCacheFile() {
        try {
            var file = CacheFile;
            if (!File.Exists(file)) {
                return null;
            }
            var root = (JsonNode.Parse(File.ReadAllText(file), documentOptions: new JsonDocumentOptions { MaxDepth = 32 }))?["sources"] as JsonObject;
            if (root is null) {
                return null;
            }
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (key, node) in root) {
                if (node is JsonValue value && value.TryGetValue<string>(out var url) && url.Length > 0) {
                    map[key] = url;
                }
            }
            return map.Count > 0 ? map : null;
        } catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException) {
            return null;
        }
    }

    /// <summary>
    /// Keys are written in case-insensitive order so the file content stays stable between runs.
    /// Write failures are only logged, because the in-memory map is already updated.
    /// </summary>
    private static void WriteCacheFile(IReadOnlyDictionary<string, string> map) {
        try {
            var sources = new JsonObject();
            foreach (var pair in map.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)) {
                sources[pair.Key] = pair.Value;
            }
            var document = new JsonObject {
                ["fetchedAt"] = DateTime.UtcNow.ToString("o"),
                ["sources"] = sources,
            };
            LauncherPaths.EnsureDir(Path.GetDirectoryName(CacheFile) ?? LauncherPaths.CacheDir);
            LauncherPaths.WriteAllTextAtomic(CacheFile, document.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        } catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or NotSupportedException) {
            LauncherLog.Write("updates", "缓存上游地址失败：" + exc.Message);
        }
    }

    /// 清单取这条之前的那一段上游地址：契约优先（网上按它走），上游清单兜底，
    /// 最后才是默认的 github.com。
    internal static ReleaseSource Resolve(string repo, string contractUrl, string adapterUrl) {
        var contract = (contractUrl ?? string.Empty).Trim();
        if (contract.Length > 0) {
            return Parse(repo, contract, "contract");
        }
        var adapter = (adapterUrl ?? string.Empty).Trim();
        if (adapter.Length > 0) {
            return Parse(repo, adapter, "adapter");
        }
        return Parse(repo, "https://github.com/" + repo, "default");
    }

    /// 把上游地址解析成发布源；凡是解析不出来、不是 HTTPS、带账号信息、看不出 owner/repo 的，都是不支持——
    /// 这一轮直接跳过，并且给出跳过的理由。
    private static ReleaseSource Parse(string repo, string url, string origin) {
        // The checks run in order, and the first failure decides the skip reason. The owner/name
        // test comes last.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) {
            return Skipped(repo, url, origin, "上游地址不是合法 URL：" + url);
        }
        if (!IsAllowedScheme(uri)) {
            return Skipped(repo, url, origin, "上游地址不是 HTTPS：" + url);
        }
        if (uri.UserInfo.Length > 0) {
            // 不回传带账号信息的原文，字段保持空就行。
            return Skipped(repo, url, origin, "上游地址里带了账号信息，跳过");
        }
        var host = uri.Host.ToLowerInvariant();
        var github = host == "github.com" || host == "www.github.com";
        var (owner, name) = SplitOwnerName(uri, repo, github);
        if (owner.Length == 0 || name.Length == 0) {
            return Skipped(repo, url, origin, "上游地址里看不出 owner/repo：" + url);
        }
        return new ReleaseSource {
            Repo = repo,
            Url = url,
            Origin = origin,
            Host = host,
            Owner = owner,
            Name = name,
            // github.com 之外的主机一律按 Gitea 风格的接口去查。
            Kind = github ? ReleaseHostKind.GitHub : ReleaseHostKind.Gitea,
            ReleasesUrl = github
                ? $"https://api.github.com/repos/{owner}/{name}/releases?per_page=30"
                : $"{uri.GetLeftPart(UriPartial.Authority)}/api/v1/repos/{owner}/{name}/releases?limit=30",
            PageBase = $"{uri.GetLeftPart(UriPartial.Authority)}/{owner}/{name}",
        };
    }

    /// <summary>
    /// Plain HTTP is allowed only for loopback hosts such as localhost or 127.0.0.1.
    /// </summary>
    private static bool IsAllowedScheme(Uri uri)
        => uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);

    /// 从地址里拆出 owner/name；拆不出时退回 repo（形如 owner/name）。
    private static (string Owner, string Name) SplitOwnerName(Uri uri, string repo, bool github) {
        var path = uri.AbsolutePath.Trim('/');
        if (path.EndsWith(".git", StringComparison.OrdinalIgnoreCase)) {
            path = path[..^4];
        }
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (github && segments.Length >= 2 && IsSegment(segments[0]) && IsSegment(segments[1])) {
            return (segments[0], segments[1]);
        }
        if (!github && segments.Length >= 2 && IsSegment(segments[^2]) && IsSegment(segments[^1])) {
            return (segments[^2], segments[^1]);
        }
        var parts = repo.Split('/');
        if (parts.Length == 2 && IsSegment(parts[0]) && IsSegment(parts[1])) {
            return (parts[0], parts[1]);
        }
        return (string.Empty, string.Empty);
    }

    private static bool IsSegment(string value) => value.Length > 0 && SegmentPattern.IsMatch(value);

    /// <summary>
    /// Host, Owner, Name, ReleasesUrl and PageBase stay empty on a skipped source.
    /// </summary>
    private static ReleaseSource Skipped(string repo, string url, string origin, string reason)
        => new() { Repo = repo, Url = url, Origin = origin, SkipReason = reason };

    /// 查发布。网络抖一下不算坏——拿不到最新的就沿用上一次的盘点，不叫“失败”。
    internal static async Task<ReleaseQuery> QueryAsync(ReleaseSource source, CancellationToken cancellation) {
        try {
            var headers = new Dictionary<string, string> {
                ["Accept"] = "application/json, application/vnd.github+json",
                ["X-Github-Api-Version"] = "2022-11-28",
            };
            HttpDocument? result = null;
            System.Net.HttpStatusCode status;
            try {
                result = await LauncherNet.GetTextAsync(source.ReleasesUrl, null, MaxReleasesBytes, cancellation, headers: headers).ConfigureAwait(false);
                // A response without a body is read as not modified. Only a body counts as a 200
                // here.
                status = result.Value.HasBody ? System.Net.HttpStatusCode.OK : System.Net.HttpStatusCode.NotModified;
            } catch (HttpRequestException exc) {
                // No status at all is treated as 502 and reported as the host being temporarily
                // unavailable.
                status = exc.StatusCode ?? System.Net.HttpStatusCode.BadGateway;
            }
            if (status == System.Net.HttpStatusCode.NotModified) {
                return new ReleaseQuery { Ok = false, Note = "没有新版本（" + source.Describe() + "，ETag 没变）" };
            }
            if (status != System.Net.HttpStatusCode.OK) {
                return new ReleaseQuery { Ok = false, Note = DescribeStatus(source, status) };
            }
            // A body that parses to something other than a JSON array is treated as an empty list.
            // That gives Ok true with zero releases.
            var releases = MapReleases(JsonNode.Parse(result!.Value.Body) as JsonArray ?? new JsonArray(), source);
            return new ReleaseQuery { Ok = true, Releases = releases };
        } catch (Exception exc) when (exc is HttpRequestException or IOException or TaskCanceledException or JsonException) {
            return new ReleaseQuery { Ok = false, Note = source.Host + " 上的发布暂时没拿到（网络不通或返回不是预期格式）" };
        }
    }

    /// <summary>
    /// Any code of 500 or above, including the 502 used when a request carries no status, gets the
    /// "temporarily unavailable" wording. For example, 503 gives "{host} 暂时不可用（HTTP 503）".
    /// </summary>
    private static string DescribeStatus(ReleaseSource source, System.Net.HttpStatusCode status) => status switch {
        System.Net.HttpStatusCode.Unauthorized => source.Host + " 要求登录才能看发布（HTTP 401），本轮跳过",
        System.Net.HttpStatusCode.Forbidden => source.Host + " 拒绝访问（HTTP 403），本轮跳过",
        System.Net.HttpStatusCode.NotFound => source.Kind == ReleaseHostKind.GitHub
            ? $"GitHub 上没有 {source.Owner}/{source.Name}（HTTP 404），本轮跳过"
            : $"{source.Host} 上没有 {source.Owner}/{source.Name} 或没有 releases 接口（HTTP 404），本轮跳过",
        System.Net.HttpStatusCode.TooManyRequests => source.Host + " 限流了（HTTP 429），本轮跳过",
        _ when (int)status >= 500 => $"{source.Host} 暂时不可用（HTTP {(int)status}），本轮跳过",
        _ => $"{source.Host} 返回 HTTP {(int)status}，本轮跳过",
    };

    /// <summary>
    /// Releases keep the order the API returned them in. Non-object items and items without a
    /// tag_name are skipped.
    /// </summary>
    private static List<AdapterRelease> MapReleases(JsonArray array, ReleaseSource source) {
        var releases = new List<AdapterRelease>();
        foreach (var item in array) {
            if (item is not JsonObject release) {
                continue;
            }
            if (release["draft"]?.GetValue<bool>() == true) {
                continue; // 草稿不是发布，不进记录。
            }
            var tag = Text(release["tag_name"]);
            if (tag.Length == 0) {
                continue;
            }
            // Falls back to created_at when published_at is missing. It stays empty if both are
            // absent.
            var publishedAt = Text(release["published_at"]);
            if (publishedAt.Length == 0) {
                publishedAt = Text(release["created_at"]);
            }
            var page = Text(release["html_url"]);
            if (page.Length == 0) {
                // Builds the page link from PageBase when the API gives none. The tag is escaped,
                // so "v1.0 beta" becomes ".../releases/tag/v1.0%20beta".
                page = source.PageBase + "/releases/tag/" + Uri.EscapeDataString(tag);
            }
            // The display name falls back to the tag. Assets without a download URL are dropped. A
            // size that is missing or not an integer becomes 0.
            releases.Add(new AdapterRelease {
                Tag = tag,
                Name = Text(release["name"]) is { Length: > 0 } n ? n : tag,
                PublishedAt = publishedAt,
                Page = page,
                Assets = release["assets"] is JsonArray assets
                    ? assets.OfType<JsonObject>().Select(asset => new AdapterAsset {
                        Name = Text(asset["name"]),
                        Size = Number(asset["size"]),
                        Url = Text(asset["browser_download_url"]),
                        Kind = LauncherArchive.KindOf(Text(asset["name"])),
                    }).Where(asset => asset.Url.Length > 0).ToList()
                    : new List<AdapterAsset>(),
            });
        }
        return releases;
    }

    /// <summary>
    /// Only JSON string values count. Numbers, booleans, null and missing nodes all become empty.
    /// </summary>
    private static string Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var s) ? s ?? string.Empty : string.Empty;

    private static long Number(JsonNode? node) => node is JsonValue value && value.TryGetValue<long>(out var n) ? n : 0L;
}
