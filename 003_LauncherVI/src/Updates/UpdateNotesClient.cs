/*
 * Fetches release-notes text for one version, trying up to three sources in a fixed order: a
 * notes/{version}.md file resolved against the update feed, the Gtahub releases list, then an
 * optional GitHub releases list. FetchAsync walks the sources and returns the first non-null body.
 * FetchMarkdownAsync and FetchReleasesJsonAsync each report a (Body, Succeeded, Failed) triple,
 * which FetchAsync folds into one overall failure flag. Release lists are scanned by PickNotes,
 * which relies on Matches and TryNormalizeFourPart to pair tags such as v1.2.3 with versions such
 * as 1.2.3.0. Bodies are capped by bytes when read and by characters before return.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LauncherVI.Engine;

namespace LauncherVI.Updates;

internal static class UpdateNotesClient
{
    internal const string DefaultGtahubRepo = "example-owner/LauncherVI";

    private const string GtahubOrigin = "https://git.gtahub.st";
    /// <summary>
    /// MaxNotesChars caps returned text and MaxNotesBytes caps a raw markdown download. MaxReleases
    /// is both the page size requested from each API and the number of list entries PickNotes
    /// inspects.
    /// </summary>
    private const int MaxNotesChars = 8000;
    private const int MaxNotesBytes = 65536;
    private const int MaxReleases = 30;

    /// <summary>
    /// 拉取更新日志（Markdown）。先取 R2 前缀（`notes/{version}.md`），
    /// 其次一律回退 Gtahub releases 列表接口；
    /// <paramref name="githubRepo"/> 非空时再追加 GitHub releases 备用源。
    /// 任一源命中即返回；全空 / 失败返回 null + 是否失败，不影响主流程。
    /// </summary>
    internal static async Task<UpdateNotesResult> FetchAsync(string version, Uri? feedUri, string? githubRepo, CancellationToken cancellation)
    {
        // This overload creates and disposes its own client; the overload below uses a
        // caller-owned client and leaves it open.
        using var client = CreateClient();
        return await FetchAsync(client, version, feedUri, githubRepo, cancellation).ConfigureAwait(false);
    }

    internal static async Task<UpdateNotesResult> FetchAsync(HttpClient client, string version, Uri? feedUri, string? githubRepo, CancellationToken cancellation, string gtahubRepo = DefaultGtahubRepo)
    {
        // A blank version returns no notes and no failure, without any request.
        if (string.IsNullOrWhiteSpace(version))
        {
            return new UpdateNotesResult(null, false);
        }

        // Succeeded means a source answered usably even without notes, and Failed means a
        // transport error, bad status or unexpected body. A feed 404 sets neither. Example: feed
        // 404, Gtahub HTTP 500 and no GitHub repo give Succeeded false and Failed true, so the
        // result is Failed. Had the feed returned an empty 200 instead, the result would not be
        // Failed. If no source is attempted at all, Failed is false.
        var anyListSucceeded = false;
        var anyFailed = false;

        // 优先级 1：R2 前缀
        if (TryBuildFeedNotesUri(feedUri, version, out var feedNotesUri) && feedNotesUri is not null)
        {
            var (body, succeeded, failed) = await FetchMarkdownAsync(client, feedNotesUri, "R2", cancellation).ConfigureAwait(false);
            if (body is not null)
            {
                return new UpdateNotesResult(body, false);
            }
            anyListSucceeded |= succeeded;
            anyFailed |= failed;
        }

        // 优先级 2：Gtahub releases（一律回退）
        if (GithubApi.IsValidRepo(gtahubRepo))
        {
            var gtahubApi = $"{GtahubOrigin}/api/v1/repos/{gtahubRepo}/releases?limit={MaxReleases}";
            var (gtahubBody, succeeded, failed) = await FetchReleasesJsonAsync(client, gtahubApi, "gtahub", "application/json", version, cancellation).ConfigureAwait(false);
            if (gtahubBody is not null)
            {
                return new UpdateNotesResult(gtahubBody, false);
            }
            anyListSucceeded |= succeeded;
            anyFailed |= failed;
        }

        // 优先级 3：GitHub releases（可选备用源，R2 优先）
        if (!string.IsNullOrWhiteSpace(githubRepo) && GithubApi.IsValidRepo(githubRepo!))
        {
            var ghApi = BuildGitHubReleasesUrl(githubRepo!);
            var (ghBody, succeeded, failed) = await FetchReleasesJsonAsync(client, ghApi, "GitHub", "application/vnd.github+json", version, cancellation).ConfigureAwait(false);
            if (ghBody is not null)
            {
                return new UpdateNotesResult(ghBody, false);
            }
            anyListSucceeded |= succeeded;
            anyFailed |= failed;
        }

        // 整体失败语义：只要有一个源成功请求过就不视为整体失败；
        // 全部源均传输错误/非 2xx/畸形 JSON 才返回 Failed=true
        return new UpdateNotesResult(null, !anyListSucceeded && anyFailed);
    }

    /// <summary>
    /// Only an absolute https feed is accepted. The version is trimmed, limited to 64 characters
    /// and rejected if it contains a slash, a backslash or "..". It is then percent-escaped and
    /// resolved relative to the feed. Standard relative resolution means a feed path ending in
    /// /stable/ yields /stable/notes/1.2.3.md. A feed path ending in /stable without the slash
    /// yields /notes/1.2.3.md beside it.
    /// </summary>
    internal static bool TryBuildFeedNotesUri(Uri? feedUri, string version, out Uri? notesUri)
    {
        notesUri = null;
        if (feedUri is null || !feedUri.IsAbsoluteUri || !string.Equals(feedUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var trimmed = version.Trim();
        if (trimmed.Length == 0 || trimmed.Length > 64 || trimmed.Contains('/') || trimmed.Contains('\\') || trimmed.Contains(".."))
        {
            return false;
        }

        if (!Uri.TryCreate(feedUri, $"notes/{Uri.EscapeDataString(trimmed)}.md", out var candidate))
        {
            return false;
        }

        // 校验：防止编码后 host/port 被改变（feed 目录到子文件解析应保持同源）
        if (!string.Equals(candidate.Host, feedUri.Host, StringComparison.OrdinalIgnoreCase) || candidate.Port != feedUri.Port)
        {
            return false;
        }

        notesUri = candidate;
        return true;
    }

    internal static string BuildGitHubReleasesUrl(string repo)
    {
        // The repo is inserted unescaped; FetchAsync checks it with GithubApi.IsValidRepo before
        // calling this.
        return $"https://api.github.com/repos/{repo}/releases?per_page={MaxReleases}";
    }

    // 注：部分源会把 HTML 错误页以 200 返回，这里除 Content-Type 外还靠正文特征嗅探
    // （Trim() 后是否以 `<!doctype` / `<html` 起头）。
    // 响应读取加 64KB 长度上限，防止异常响应撑爆内存。
    private static async Task<(string? Body, bool Succeeded, bool Failed)> FetchMarkdownAsync(HttpClient client, Uri uri, string sourceName, CancellationToken cancellation)
    {
        // The linked source keeps caller cancellation and adds a 6-second limit that covers both
        // headers and body. The client from CreateClient has an infinite Timeout, so this token is
        // what bounds the request.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(6));
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.Accept.ParseAdd("text/markdown, text/plain;q=0.9");
            // ResponseHeadersRead lets status and headers be checked before any body is pulled,
            // which the byte cap in ReadBoundedUtf8Async depends on.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                // 远端无该版本 notes — 不是错误
                return (null, false, false);
            }
            if (!response.IsSuccessStatusCode)
            {
                // 非 404 的错误状态 — 视为失败
                LauncherLog.Write("update", $"{sourceName} 更新日志读取失败：HTTP {(int)response.StatusCode} ({response.ReasonPhrase})");
                return (null, false, true);
            }
            // HTML 错误页却伪装为 200 的源 → 视为非预期响应
            var responseContentType = response.Content.Headers.ContentType?.MediaType;
            if (responseContentType is not null && responseContentType.Contains("html", StringComparison.OrdinalIgnoreCase))
            {
                LauncherLog.Write("update", $"{sourceName} 更新日志返回了非预期的 HTML 响应，已忽略");
                return (null, false, true);
            }
            // Null comes back only when Content-Length declares more than 65536 bytes. A body
            // without that header is cut at 65536 bytes and still used.
            var body = await ReadBoundedUtf8Async(response.Content, MaxNotesBytes, timeout.Token).ConfigureAwait(false);
            if (body is null)
            {
                // notes 文件超过上限 → 视为非预期响应（与 HTML 错误页同等对待），触发 Failed
                return (null, false, true);
            }
            var trimmed = body.Trim();
            // 部分错误页把 HTML 返回到 markdown 文件名上；粗略嗅探避免把 HTML 当 markdown 展示
            if (trimmed.StartsWith("<!doctype", StringComparison.OrdinalIgnoreCase) || trimmed.StartsWith("<html", StringComparison.OrdinalIgnoreCase))
            {
                LauncherLog.Write("update", $"{sourceName} 更新日志内容为 HTML 页面，已忽略");
                return (null, false, true);
            }
            // A 2xx holding only whitespace counts as an answer with no notes. Later sources are
            // still tried, but this source does not push the overall result toward Failed.
            return trimmed.Length == 0 ? (null, true, false) : (Trim(trimmed), true, false);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Only cancellation by the caller propagates. When the local time limit fires, it
            // surfaces as TaskCanceledException and the next clause logs it and returns it as a
            // failure.
            throw;
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or TaskCanceledException or InvalidOperationException or ArgumentException)
        {
            LauncherLog.Write("update", $"{sourceName} 更新日志读取失败：{exception.Message}");
            return (null, false, true);
        }
    }

    /// <summary>
    /// The depth cap of 32 bounds nesting in the release-list JSON. Deeper input raises
    /// JsonException, which FetchReleasesJsonAsync treats as a failed source.
    /// </summary>
    private static readonly JsonDocumentOptions ParseOptions = new() { MaxDepth = 32 };

    private static async Task<(string? Body, bool Succeeded, bool Failed)> FetchReleasesJsonAsync(HttpClient client, string url, string sourceName, string acceptHeader, string version, CancellationToken cancellation)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(8));
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Accept.ParseAdd(acceptHeader);
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // A 403 whose X-RateLimit-Remaining header has a value of exactly "0" is logged as
                // rate limiting. Only the log text changes; the result is the same failure.
                var rateLimited = response.StatusCode == HttpStatusCode.Forbidden
                    && response.Headers.TryGetValues("X-RateLimit-Remaining", out var remaining)
                    && remaining is not null
                    && remaining.Contains("0", StringComparer.Ordinal);
                var hint = rateLimited ? "，已触发匿名速率限制" : string.Empty;
                LauncherLog.Write("update", $"{sourceName} 更新日志读取失败：HTTP {(int)response.StatusCode} ({response.ReasonPhrase}){hint}");
                return (null, false, true);
            }

            await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(stream, ParseOptions, timeout.Token).ConfigureAwait(false);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                LauncherLog.Write("update", $"{sourceName} 更新日志响应格式不是数组");
                return (null, false, true);
            }

            // 整体请求成功（包括没有匹配版本的 release），即使没有匹配行也视为对该源已查询，
            // 不进入整体失败语义（避免某个源 list 全是 draft 时误判为整体失败）
            return (PickNotes(document.RootElement, version), true, false);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or JsonException or TaskCanceledException or InvalidOperationException or ArgumentException)
        {
            LauncherLog.Write("update", $"{sourceName} 更新日志读取失败：{exception.Message}");
            return (null, false, true);
        }
    }

    /// <summary>
    /// 带长度上限的流式 UTF-8 读取：累加字节数到 <paramref name="maxBytes"/> 后立即停止并返回前缀。
    /// 检测到 <c>Content-Length</c> > maxBytes 时直接返回 null（不读流），
    /// 防止拿到完整响应后不得不丢弃却仍下载完整体。
    /// </summary>
    /// <param name="content">HTTP 响应 content</param>
    /// <param name="maxBytes">读取上限（含上限）</param>
    /// <param name="ct">取消令牌</param>
    /// <returns>UTF-8 解码字符串；本体大小未知（Content-Length 缺失）时按 maxBytes 上限截断</returns>
    private static async Task<string?> ReadBoundedUtf8Async(HttpContent content, int maxBytes, CancellationToken ct)
    {
        // 第一道防线：服务器报 Content-Length > maxBytes 就直接放弃，不读流
        // （无 Content-Length 的响应靠下面的累加上限兜底）
        if (content.Headers.ContentLength is { } contentLength && contentLength > maxBytes)
        {
            // A declared length of exactly maxBytes passes; only a larger one is refused.
            return null;
        }

        await using var stream = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[4096];
        int read;
        while ((read = await stream.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
        {
            // 第二道防线：边读边判断，超出 maxBytes 时只写入剩余空间就停止
            if (buffer.Length + read > maxBytes)
            {
                // Example with maxBytes 65536 and 4096-byte reads: after 16 full chunks the buffer
                // holds 65536, and the next non-empty read finds no room and stops. With 65000
                // bytes buffered and 4096 more read, only 536 are written.
                var remaining = maxBytes - (int)buffer.Length;
                if (remaining <= 0)
                {
                    break;
                }
                buffer.Write(chunk, 0, remaining);
                break;
            }
            buffer.Write(chunk, 0, read);
        }

        // The bytes are decoded as UTF-8 whatever charset the response headers name.
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>
    /// Scans at most MaxReleases entries in list order. It returns the first non-draft release
    /// whose tag Matches the version and whose body is not blank, passed through Trim. Non-object
    /// entries still count toward the limit. A matching tag with an empty body is skipped and the
    /// scan goes on, so a later entry with the same tag can still supply notes.
    /// </summary>
    internal static string? PickNotes(JsonElement releases, string version)
    {
        var checkedReleases = 0;
        foreach (var release in releases.EnumerateArray())
        {
            if (++checkedReleases > MaxReleases)
            {
                break;
            }

            if (release.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            if (release.TryGetProperty("draft", out var draftNode)
                && draftNode.ValueKind == JsonValueKind.True)
            {
                continue;
            }
            // A missing or null tag_name becomes empty, which Matches always rejects.
            var tag = release.TryGetProperty("tag_name", out var tagNode)
                ? tagNode.GetString() ?? string.Empty
                : string.Empty;
            var body = release.TryGetProperty("body", out var bodyNode)
                ? (bodyNode.GetString() ?? string.Empty)
                : string.Empty;

            if (body.Trim().Length == 0)
            {
                continue;
            }
            if (!Matches(tag, version))
            {
                continue;
            }
            return Trim(body);
        }
        return null;
    }

    internal static bool Matches(string tag, string version)
    {
        var normalizedTag = (tag ?? string.Empty).Trim().TrimStart('v', 'V');
        var normalizedVersion = (version ?? string.Empty).Trim().TrimStart('v', 'V');
        if (normalizedTag.Length == 0 || normalizedVersion.Length == 0)
        {
            return false;
        }
        if (string.Equals(normalizedTag, normalizedVersion, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var tagNormalized = TryNormalizeFourPart(normalizedTag);
        var versionNormalized = TryNormalizeFourPart(normalizedVersion);
        return tagNormalized is not null && versionNormalized is not null
            && string.Equals(tagNormalized, versionNormalized, StringComparison.Ordinal);
    }

    internal static string? TryNormalizeFourPart(string raw)
    {
        var fullMatch = FourPartPattern.Match(raw);
        if (fullMatch.Success)
        {
            return $"{int.Parse(fullMatch.Groups[1].Value, CultureInfo.InvariantCulture)}."
                + $"{int.Parse(fullMatch.Groups[2].Value, CultureInfo.InvariantCulture)}."
                + $"{int.Parse(fullMatch.Groups[3].Value, CultureInfo.InvariantCulture)}."
                + $"{int.Parse(fullMatch.Groups[4].Value, CultureInfo.InvariantCulture)}";
        }

        var threeMatch = ThreePartPattern.Match(raw);
        if (threeMatch.Success)
        {
            return $"{int.Parse(threeMatch.Groups[1].Value, CultureInfo.InvariantCulture)}."
                + $"{int.Parse(threeMatch.Groups[2].Value, CultureInfo.InvariantCulture)}."
                + $"{int.Parse(threeMatch.Groups[3].Value, CultureInfo.InvariantCulture)}.0";
        }

        var prereleaseMatch = PrereleasePattern.Match(raw);
        if (prereleaseMatch.Success)
        {
            var patch = prereleaseMatch.Groups[5].Success
                ? int.Parse(prereleaseMatch.Groups[5].Value, CultureInfo.InvariantCulture)
                : 1;
            if (patch == 0)
            {
                patch = 1;
            }
            return $"{int.Parse(prereleaseMatch.Groups[1].Value, CultureInfo.InvariantCulture)}."
                + $"{int.Parse(prereleaseMatch.Groups[2].Value, CultureInfo.InvariantCulture)}."
                + $"{int.Parse(prereleaseMatch.Groups[3].Value, CultureInfo.InvariantCulture)}."
                + $"{patch}";
        }

        return null;
    }

    /// <summary>
    /// Line endings become \n before trimming, and the cap counts UTF-16 chars. A 9000-char body
    /// returns its first 8000 chars plus "…", 8001 in total.
    /// </summary>
    private static string Trim(string body)
    {
        var normalized = body.Replace("\r\n", "\n").Trim();
        return normalized.Length <= MaxNotesChars
            ? normalized
            : normalized[..MaxNotesChars] + "…";
    }

    /// <summary>
    /// Builds on the handler LauncherConnectionHttp.CreateHandler returns for
    /// LauncherConnectionRuntime.Settings and the Download scope. It follows up to 4 redirects and
    /// decompresses gzip, deflate and Brotli. Timeout is infinite because each fetch applies its
    /// own linked timeout token.
    /// </summary>
    private static HttpClient CreateClient()
    {
        var handler = LauncherConnectionHttp.CreateHandler(LauncherConnectionRuntime.Settings, LauncherNetworkScope.Download);
        handler.AllowAutoRedirect = true;
        handler.MaxAutomaticRedirections = 4;
        handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli;
        var client = new HttpClient(handler)
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("VIAllInOneLauncher/1.0 (+https://launcher.example)");
        return client;
    }

    /// <summary>
    /// Each numeric part is 0, or up to ten digits with no leading zero. \A and \z anchor the whole
    /// string, so a trailing newline or extra text fails the match.
    /// </summary>
    private static readonly Regex FourPartPattern = new(
        @"\A(0|[1-9][0-9]{0,9})\.(0|[1-9][0-9]{0,9})\.(0|[1-9][0-9]{0,9})\.(0|[1-9][0-9]{0,9})\z",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex ThreePartPattern = new(
        @"\A(0|[1-9][0-9]{0,9})\.(0|[1-9][0-9]{0,9})\.(0|[1-9][0-9]{0,9})\z",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Case-insensitive, so "RC" and "Alpha" also match; the optional dotted number after the label
    /// is group 5.
    /// </summary>
    private static readonly Regex PrereleasePattern = new(
        @"\A(0|[1-9][0-9]{0,9})\.(0|[1-9][0-9]{0,9})\.(0|[1-9][0-9]{0,9})-(alpha|rc)(?:\.([0-9]{1,9}))?\z",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
