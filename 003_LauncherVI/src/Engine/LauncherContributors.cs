/*
 * Builds the contributor list from GitHub's public contributors API. The list is cached for a day
 * in a JSON file, and a stale cache or a fixed creator list is used when fetching fails. LoadAsync
 * chooses between cache and network; FetchAsync reads one page of contributors, puts declared
 * creators first, and enriches only the top entries with user profiles. Every request goes through
 * GetJsonAsync, which tries the direct URL and then, after an error status, a proxy-prefixed copy.
 * Avatars are downloaded once per login into a cache directory.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LauncherVI.Engine;

//
// 贡献者名单来自 GitHub 的公开 API：不维护一份必然过时的硬编码名单。
//
internal sealed record LauncherContributor(
    string Login,
    string Name,
    string AvatarUrl,
    int Contributions,
    [property: JsonIgnore] bool IsCreator)
{
    /// <summary>
    /// Name and AvatarUrl stay empty until a user profile fills them, so DisplayName shows the
    /// login when no name is known.
    /// </summary>
    internal string DisplayName => string.IsNullOrWhiteSpace(Name) ? Login : Name;
}

internal static class LauncherContributors
{
    private const string Owner = "sample-owner";
    private const string Repository = "LauncherVI";
    /// <summary>
    /// How many non-creator contributors get profile lookups on top of the creators.
    /// </summary>
    private const int ContributorLimit = 5;

    private static string CacheFile => Path.Combine(LauncherPaths.CacheDir, "contributors.json");
    private static string AvatarDirectory => Path.Combine(LauncherPaths.CacheDir, "avatars");

    /// <summary>
    /// The order here is the creators' display order; matching against logins ignores case.
    /// </summary>
    internal static readonly IReadOnlyList<string> CreatorLogins = [Owner, "creator-two", "creator-three", "creator-four", "creator-five"];
    private static readonly TimeSpan Ttl = TimeSpan.FromDays(1);

    /// <summary>
    /// Returned only when there is no readable cache and the fetch fails: the creators with no
    /// name, avatar or contributions.
    /// </summary>
    private static readonly IReadOnlyList<LauncherContributor> Fallback =
    [
        new(Owner, string.Empty, string.Empty, 0, true),
        new("creator-two", string.Empty, string.Empty, 0, true),
        new("creator-three", string.Empty, string.Empty, 0, true),
        new("creator-four", string.Empty, string.Empty, 0, true),
        new("creator-five", string.Empty, string.Empty, 0, true)
    ];

    /// <summary>
    /// Fresh is true for a cache under a day old or a successful fetch; otherwise a stale cache, or
    /// Fallback when there is none, comes back with Fresh false. For example, a cache written 30
    /// hours ago triggers a fetch, and if that throws one of the listed errors, the same
    /// 30-hour-old list is returned. An empty fetch result also takes this path without rewriting
    /// the cache.
    /// </summary>
    internal static async Task<(IReadOnlyList<LauncherContributor> People, bool Fresh)> LoadAsync(
        HttpClient http,
        CancellationToken cancellation)
    {
        var cached = ReadCache(out var fetchedAt);

        // 贡献者墙不能每打开一次就消耗 GitHub 的匿名请求数：一天内的缓存直接用。
        if (cached is { Count: > 0 } && DateTimeOffset.UtcNow - fetchedAt < Ttl)
        {
            return (cached, Fresh: true);
        }

        try
        {
            var fetched = await FetchAsync(http, cancellation).ConfigureAwait(false);
            if (fetched.Count > 0)
            {
                WriteCache(fetched);
                return (fetched, Fresh: true);
            }
        }
        catch (Exception error) when (error is HttpRequestException or IOException or JsonException or InvalidOperationException or TaskCanceledException or UriFormatException)
        {
            LauncherLog.Write("about", "贡献者名单获取失败：" + error.Message);
        }

        return (cached ?? Fallback, Fresh: false);
    }

    private static async Task<List<LauncherContributor>> FetchAsync(HttpClient http, CancellationToken cancellation)
    {
        var people = new List<LauncherContributor>();
        using (var document = await GetJsonAsync(http, $"https://api.github.com/repos/{Owner}/{Repository}/contributors?per_page=100", cancellation).ConfigureAwait(false))
        {
            // 贡献者 API 默认只返回 30 条；100 是 GitHub 单页上限。
            foreach (var entry in document.RootElement.EnumerateArray())
            {
                // Entries that are not objects, or lack a non-empty login string, are skipped.
                if (entry.ValueKind != System.Text.Json.JsonValueKind.Object
                    || !entry.TryGetProperty("login", out var loginElement)
                    || loginElement.GetString() is not { Length: > 0 } login)
                {
                    continue;
                }

                if (login.Equals("github-actions[bot]", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A missing or non-Int32 count becomes 0.
                var contributions = entry.TryGetProperty("contributions", out var contributionElement)
                    && contributionElement.TryGetInt32(out var value) ? value : 0;

                var creator = CreatorLogins.Contains(login, StringComparer.OrdinalIgnoreCase);
                people.Add(new LauncherContributor(login, string.Empty, string.Empty, contributions, creator));
            }

            // 创作者按声明顺序排在前面；其余的人紧跟其后，按贡献数降序。
            var ordered = people
                .OrderBy(person => creatorIndex(person.Login))
                .ThenByDescending(person => person.Contributions)
                .ToList();

            // 资料只花在创作者行和启动器会展示的那几个贡献者上。名单很长时逐个请求用户 API 纯浪费。
            var detailBudget = Math.Min(ordered.Count, CreatorLogins.Count + ContributorLimit);
            // The budget is at most creators plus ContributorLimit, 5 + 5 = 10. With 40
            // contributors only the first 10 after sorting get a profile request; with 3
            // contributors all 3 do. The rest are returned with login and count only.
            for (var index = 0; index < detailBudget; index++)
            {
                var person = ordered[index];
                try
                {
                    using var user = await GetJsonAsync(http, "https://api.github.com/users/" + person.Login, cancellation).ConfigureAwait(false);
                    // A JSON null name or avatar reads back as null from GetString and is stored
                    // as an empty string.
                    var name = user.RootElement.TryGetProperty("name", out var nameElement)
                        ? nameElement.GetString() ?? string.Empty
                        : string.Empty;
                    var avatar = user.RootElement.TryGetProperty("avatar_url", out var avatarElement)
                        ? avatarElement.GetString() ?? string.Empty
                        : string.Empty;
                    // The with-copy replaces the entry in place, so the sorted order stays.
                    ordered[index] = person with { Name = name, AvatarUrl = avatar };
                }
                catch (Exception error) when (error is HttpRequestException or IOException or JsonException or TaskCanceledException)
                {
                    // 资料缺失时保留只有登录名的条目，不使用假资料。
                    LauncherLog.Write("about", "账号资料获取失败（" + person.Login + "）：" + error.Message);
                }
            }

            return ordered;
        }
    }

    /// <summary>
    /// Creators get their position in CreatorLogins, 0 to 4, and everyone else gets 5. All
    /// non-creators therefore tie and fall through to ordering by contribution count, with OrderBy
    /// keeping API order among equal counts.
    /// </summary>
    private static int creatorIndex(string login)
    {
        for (var index = 0; index < CreatorLogins.Count; index += 1)
        {
            if (CreatorLogins[index].Equals(login, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }
        return CreatorLogins.Count;
    }

    /// <summary>
    /// Only a non-success status moves on to the next candidate, after logging the status and the
    /// remaining rate-limit header. An exception from SendAsync leaves the loop and reaches the
    /// caller, and when every candidate answers with an error status an HttpRequestException is
    /// thrown. The caller owns the returned document and must dispose it.
    /// </summary>
    private static async Task<System.Text.Json.JsonDocument> GetJsonAsync(HttpClient http, string url, CancellationToken cancellation)
    {
        foreach (var candidate in Candidates(url))
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, candidate);
            // A new request carries no User-Agent of its own, and GitHub's API rejects requests
            // without one, so the repository name is sent.
            if (!request.Headers.UserAgent.Any())
            {
                request.Headers.TryAddWithoutValidation("User-Agent", Repository);
            }
            // 访问令牌只发给 GitHub 本身；经代理前缀转发的请求以匿名身份发出。
            var token = LauncherAuth.AccessToken;
            if (token is { Length: > 0 } && string.Equals(candidate, url, StringComparison.Ordinal))
            {
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            }
            request.Headers.Accept.ParseAdd("application/vnd.github+json");
            request.Headers.TryAddWithoutValidation("X-GitHub-Api-Version", "2022-11-28");

            using var response = await http.SendAsync(request, cancellation).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var remaining = response.Headers.TryGetValues("X-RateLimit-Remaining", out var values)
                    ? string.Join('/', values)
                    : "?";
                LauncherLog.Write("about", $"贡献者请求失败：HTTP {(int)response.StatusCode}（剩余额度 {remaining}）{candidate}");
                continue;
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
            // The document is fully parsed before the response is disposed, so it stays usable
            // after return.
            return await System.Text.Json.JsonDocument.ParseAsync(stream, cancellationToken: cancellation).ConfigureAwait(false);
        }

        throw new HttpRequestException("GitHub API 不可用：" + url);
    }

    /// <summary>
    /// Enumeration is lazy: MirrorPrefix runs only when GetJsonAsync asks for a second candidate,
    /// which happens after the direct URL returned an error status.
    /// </summary>
    private static IEnumerable<string> Candidates(string url)
    {
        yield return url;

        // 官方 API 在部分网络里会失败；只扩展已知代理前缀，绝不回落到无来源数据。
        var mirror = MirrorPrefix();
        if (mirror is not null)
        {
            yield return mirror + url;
        }
    }

    /// <summary>
    /// The returned prefix is placed in front of the full GitHub URL; any other effective
    /// connection source, or a failure to resolve one, means direct requests only.
    /// </summary>
    private static string? MirrorPrefix()
    {
        try
        {
            var decision = LauncherConnectionRoutes.Resolve(
                LauncherConnectionRuntime.Settings,
                LauncherConnectionRuntime.LastProbeResults);
            return decision.EffectiveSource switch
            {
                LauncherConnectionSource.GhproxyNet => "https://ghproxy.net/",
                LauncherConnectionSource.GhProxyCom => "https://gh-proxy.com/",
                LauncherConnectionSource.Ghfast => "https://ghfast.top/",
                _ => null
            };
        }
        catch (Exception error) when (error is InvalidOperationException or IOException)
        {
            return null;
        }
    }

    internal static async Task<string?> AvatarPathAsync(HttpClient http, LauncherContributor person, CancellationToken cancellation)
    {
        // 同一用户再次访问必须复用缓存，不能为每张头像无限新增文件。
        if (string.IsNullOrWhiteSpace(person.AvatarUrl))
        {
            return null;
        }

        try
        {
            Directory.CreateDirectory(AvatarDirectory);
            // The file name is the uppercase hex SHA-256 of the UTF-8 login, 64 characters, so it
            // is valid on disk and stable per login; the login's case changes the hash.
            var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(person.Login)));
            var file = Path.Combine(AvatarDirectory, hash + ".jpg");
            // A zero-length file counts as missing and is downloaded again; an existing non-empty
            // avatar is never refreshed.
            if (File.Exists(file) && new FileInfo(file).Length > 0)
            {
                return file;
            }

            // The size parameter joins with '&' when the URL already has a query string, otherwise
            // with '?'.
            var bytes = await http.GetByteArrayAsync(person.AvatarUrl + (person.AvatarUrl.Contains('?') ? "&s=112" : "?s=112"), cancellation).ConfigureAwait(false);
            await File.WriteAllBytesAsync(file, bytes, cancellation).ConfigureAwait(false);
            return file;
        }
        catch (Exception error) when (error is IOException or HttpRequestException or OperationCanceledException)
        {
            LauncherLog.Write("about", "贡献者头像缓存失败（" + person.Login + "）：" + error.Message);
            return null;
        }
    }

    private static List<LauncherContributor>? ReadCache(out DateTimeOffset fetchedAt)
    {
        // A missing or unparsable timestamp stays at MinValue, so LoadAsync treats the cache as
        // stale while still using it as a fallback.
        fetchedAt = DateTimeOffset.MinValue;
        try
        {
            if (!File.Exists(CacheFile))
            {
                return null;
            }

            var document = System.Text.Json.JsonSerializer.Deserialize<CacheDocument>(File.ReadAllText(CacheFile));
            // An empty list counts as no cache, so LoadAsync never returns an empty cached list.
            if (document is null || document.People.Count == 0)
            {
                return null;
            }
            if (!DateTimeOffset.TryParse(document.FetchedAt, out fetchedAt))
            {
                fetchedAt = DateTimeOffset.MinValue;
            }

            // 创作者的登录名固定在启动器里；从 JSON 读回时重新判定，旧版本缓存也能得到同一份分区。
            return document.People.Select(person => person with { IsCreator = CreatorLogins.Contains(person.Login, StringComparer.OrdinalIgnoreCase) }).ToList();
        }
        catch (Exception error) when (error is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writing a .tmp file and then moving it over the cache replaces the file in one step, so a
    /// reader never parses a half-written document. The "o" round-trip timestamp parses back in
    /// ReadCache.
    /// </summary>
    private static void WriteCache(List<LauncherContributor> people)
    {
        try
        {
            Directory.CreateDirectory(LauncherPaths.CacheDir);
            var document = new CacheDocument { FetchedAt = DateTimeOffset.UtcNow.ToString("o"), People = people };
            var temporary = CacheFile + ".tmp";
            File.WriteAllText(temporary, System.Text.Json.JsonSerializer.Serialize(document));
            File.Move(temporary, CacheFile, overwrite: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            LauncherLog.Write("about", "贡献者名单写入缓存失败：" + error.Message);
        }
    }

    /// <summary>
    /// The on-disk shape is a timestamp string plus the contributor records, with IsCreator left
    /// out of the JSON.
    /// </summary>
    private sealed class CacheDocument
    {
        [JsonPropertyName("fetchedAt")]
        public string FetchedAt { get; set; } = string.Empty;

        [JsonPropertyName("people")]
        public List<LauncherContributor> People { get; set; } = new();
    }
}
