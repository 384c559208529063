/*
 * Fetches text, JSON and files over HTTP through the shared LauncherHttpAccess.Client, keeps a
 * dashboard snapshot on disk and wraps a few GitHub REST calls. Text fetches send conditional
 * headers from a previous HttpCacheMeta and return fresh metadata, which DashboardCache.Write can
 * persist and ReadMeta can feed back into the next request. Downloads stream into a ".part" file
 * beside the destination, resume from its length with a Range request and are capped in size. They
 * are also guarded by an idle timeout and optionally checked against a SHA-256 digest before the
 * file is moved into place. Each request is sent in headers-read mode under its own linked
 * cancellation source, so a timeout cancels only that attempt and not the caller's token.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LauncherVI.Engine;

/// <summary>
/// HTTP access shared by the launcher.
///
/// <para>
/// <see cref="SendAsync"/> derives every request from a per-attempt linked
/// cancellation source.
/// </para>
/// </summary>
internal static class LauncherNet
{
    internal const string UserAgent = "VIAllInOneLauncher/1.0 (+https://launcher.example)";

    internal static bool IsHttpsUrl(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && string.IsNullOrEmpty(uri.UserInfo);

    internal static async Task<HttpDocument> GetTextAsync(
        string url,
        HttpCacheMeta? meta,
        int maxBytes,
        CancellationToken cancellation,
        TimeSpan? timeout = null,
        IReadOnlyDictionary<string, string>? headers = null)
    {
        // The 20-second default bounds the whole fetch, headers and body together; SendAsync's own
        // 30-second header limit runs inside it, so the shorter one wins.
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        attempt.CancelAfter(timeout ?? TimeSpan.FromSeconds(20));
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // Caller headers go in first and unvalidated; the cache validators are added afterwards.
        foreach (var (name, value) in headers ?? new Dictionary<string, string>())
        {
            request.Headers.TryAddWithoutValidation(name, value);
        }
        if (meta != null && !string.IsNullOrWhiteSpace(meta.ETag))
        {
            request.Headers.TryAddWithoutValidation("If-None-Match", meta.ETag);
        }

        // If-Modified-Since is sent only when there is no ETag, so at most one validator goes out
        // and the ETag takes precedence.
        if (meta != null && string.IsNullOrWhiteSpace(meta.ETag) && !string.IsNullOrWhiteSpace(meta.LastModified))
        {
            request.Headers.TryAddWithoutValidation("If-Modified-Since", meta.LastModified);
        }

        using var response = await SendAsync(request, attempt.Token).ConfigureAwait(false);
        // A 304 returns no body and hands back the caller's metadata unchanged, so the stored
        // validators stay valid for the next request.
        if (response.StatusCode == System.Net.HttpStatusCode.NotModified)
        {
            return new HttpDocument(false, string.Empty, meta ?? new HttpCacheMeta());
        }

        if (!response.IsSuccessStatusCode)
        {
            // The status code is attached to the exception so callers can branch on it.
            throw new HttpRequestException(
                $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}",
                null,
                response.StatusCode);
        }

        var bytes = await ReadCappedAsync(response, maxBytes, attempt.Token).ConfigureAwait(false);
        var body = DecodeText(bytes, response.Content.Headers.ContentType?.CharSet);
        // The new metadata fully replaces the old; a missing ETag or Last-Modified becomes an
        // empty string, so the next request sends no validator for it. LastModified uses the RFC
        // 1123 "R" format, and FetchedAt uses the round-trip "o" format that
        // DashboardCache.IsFresh parses.
        var nextMeta = new HttpCacheMeta
        {
            ETag = response.Headers.ETag?.Tag ?? string.Empty,
            LastModified = response.Content.Headers.LastModified?.ToString("R") ?? string.Empty,
            FetchedAt = DateTime.UtcNow.ToString("o"),
            Url = url
        };
        return new HttpDocument(true, body, nextMeta);
    }

    internal static async Task<JsonNode?> GetJsonAsync(string url, int maxBytes, CancellationToken cancellation, TimeSpan? timeout = null)
    {
        // No cache metadata is passed, so no conditional headers are sent; a body-less result
        // still maps to null.
        var document = await GetTextAsync(url, null, maxBytes, cancellation, timeout).ConfigureAwait(false);
        if (!document.HasBody)
        {
            return null;
        }

        try
        {
            // MaxDepth 64 limits nesting depth; a body that is the literal "null" also yields
            // null.
            return JsonNode.Parse(document.Body, documentOptions: new JsonDocumentOptions { MaxDepth = 64 });
        }
        catch (JsonException exception)
        {
            // Parse errors are rethrown as InvalidDataException, the same type that size-cap
            // failures use, so callers can handle bad content with one catch.
            throw new InvalidDataException("响应不是有效的 JSON：" + exception.Message, exception);
        }
    }

    internal static async Task<DownloadResult> DownloadAsync(
        string url,
        string destination,
        long maxBytes,
        IProgress<(long Received, long Total)>? progress,
        CancellationToken cancellation,
        string? expectedSha256 = null,
        TimeSpan? idleTimeout = null)
    {
        // From here on idleTimeout is non-null; it bounds both the wait for response headers and
        // each gap between body chunks.
        idleTimeout ??= TimeSpan.FromSeconds(30);
        LauncherPaths.EnsureDir(Path.GetDirectoryName(destination) ?? LauncherPaths.DownloadDir);
        // Partial data lives in "<destination>.part"; its current length becomes the resume
        // offset, and if that length can't be read the download restarts from 0.
        var part = destination + ".part";
        var start = 0L;
        try
        {
            if (File.Exists(part))
            {
                start = new FileInfo(part).Length;
            }
        }
        catch (IOException)
        {
            start = 0;
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (start > 0)
        {
            // Sends "bytes=start-" to ask only for the remainder.
            request.Headers.Range = new RangeHeaderValue(start, null);
        }

        using var idle = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        try
        {
            var headerTimeout = idleTimeout ?? TimeSpan.FromMinutes(5);
            using var rangeResponse = await SendAsync(request, cancellation, headerTimeout).ConfigureAwait(false);
            // A 416 reply to a resume means the offset is at or past the end, which usually means
            // the .part file is already complete.
            var rangeRejected = start > 0 && rangeResponse.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable;
            // The existing .part is accepted as finished only when it is within the cap and an
            // expected hash is given and matches; otherwise a fresh GET without Range is made.
            if (rangeRejected && (maxBytes <= 0 || start <= maxBytes) && !string.IsNullOrWhiteSpace(expectedSha256)
                && string.Equals(await Sha256Async(part, cancellation).ConfigureAwait(false), expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                progress?.Report((start, start));
                File.Move(part, destination, true);
                return new DownloadResult(destination, start);
            }
            HttpResponseMessage? freshResponse = null;
            using var freshRequest = rangeRejected ? new HttpRequestMessage(HttpMethod.Get, url) : null;
            if (freshRequest != null)
            {
                freshResponse = await SendAsync(freshRequest, cancellation, headerTimeout).ConfigureAwait(false);
            }

            // The chosen response is disposed here and rangeResponse by its own using; disposing
            // it twice is harmless.
            using var response = freshResponse ?? rangeResponse;
            if (response.StatusCode is not System.Net.HttpStatusCode.OK and not System.Net.HttpStatusCode.PartialContent)
            {
                throw new HttpRequestException($"下载失败 HTTP {(int)response.StatusCode}", null, response.StatusCode);
            }

            // Appending happens only when the server honoured the range with 206 and there was
            // data to resume. A 200 reply to a Range request rewrites the file from zero.
            var received = rangeRejected ? 0L : start;
            var total = response.Content.Headers.ContentLength ?? 0L;
            var append = response.StatusCode == System.Net.HttpStatusCode.PartialContent && received > 0;
            if (response.StatusCode == System.Net.HttpStatusCode.PartialContent)
            {
                var contentRange = response.Content.Headers.ContentRange;
                // The Content-Range must start at the resume offset and end at the last byte. For
                // example, start 1000 on a 5000-byte file requires "bytes 1000-4999/5000", and
                // total then becomes 5000, the full size, not the 4000-byte ContentLength.
                if (contentRange is not { From: { } from, To: { } to, Length: { } length } || from != received || to != length - 1)
                {
                    throw new IOException("下载源返回的续传范围不正确。");
                }

                total = length;
            }

            // Known sizes are checked against the cap before anything is written; an unknown size
            // (0) is only caught while streaming.
            if (total > maxBytes && maxBytes > 0)
            {
                throw new InvalidDataException("发布包体积 " + LauncherPaths.FormatBytes(total) + " 超过上限 " + LauncherPaths.FormatBytes(maxBytes));
            }

            received = append ? start : 0L;
            await using (var target = new FileStream(
                             part,
                             append ? FileMode.Append : FileMode.Create,
                             FileAccess.Write,
                             FileShare.None,
                             bufferSize: 81920,
                             FileOptions.Asynchronous))
            {
                // The idle timer starts before the stream opens and restarts after every chunk.
                // Any stall longer than idleTimeout cancels the idle token, but the total download
                // time is unbounded.
                if (idleTimeout is { } initialTimeout)
                {
                    idle.CancelAfter(initialTimeout);
                }

                await using var source = await response.Content.ReadAsStreamAsync(idle.Token).ConfigureAwait(false);
                var buffer = new byte[81920];
                long reported = -1;
                int count;
                while ((count = await source.ReadAsync(buffer, idle.Token).ConfigureAwait(false)) > 0)
                {
                    if (idleTimeout is { } activityTimeout)
                    {
                        idle.CancelAfter(activityTimeout);
                    }

                    received += count;
                    if (maxBytes > 0 && received > maxBytes)
                    {
                        throw new InvalidDataException("下载体积超过上限 " + LauncherPaths.FormatBytes(maxBytes));
                    }

                    // Writes use only the caller's token, so an idle timeout can't interrupt a
                    // write halfway.
                    await target.WriteAsync(buffer.AsMemory(0, count), cancellation).ConfigureAwait(false);
                    // Progress is throttled. With a known total it reports whenever the integer
                    // percent changes, for example total 10,000,000 and received 150,000 gives 1%.
                    // With an unknown total it reports after more than 2 MiB since the last
                    // report, and reported then holds a byte count. Starting reported at -1 makes
                    // the first chunk report.
                    var percent = total > 0 ? received * 100 / total : 0L;
                    if (total > 0 ? percent != reported : received - reported > 2 * 1024 * 1024)
                    {
                        reported = total > 0 ? percent : received;
                        progress?.Report((received, total));
                    }
                }
            }

            progress?.Report((received, total));
            // A short body keeps the .part file so the next call resumes from its length.
            if (total > 0 && received != total)
            {
                throw new IOException("下载未完成，已保留可续传的数据。");
            }

            if (!string.IsNullOrWhiteSpace(expectedSha256))
            {
                var actual = await Sha256Async(part, cancellation).ConfigureAwait(false);
                if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
                {
                    // A hash mismatch deletes the .part file, so a corrupt prefix is never
                    // resumed.
                    try { File.Delete(part); } catch (IOException) { }
                    throw new InvalidDataException("下载内容校验失败：SHA-256 不匹配");
                }
            }

            File.Move(part, destination, true);
            return new DownloadResult(destination, received);
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested && idleTimeout != null)
        {
            // A cancellation that did not come from the caller's token is a header or idle
            // timeout; it is reported as a retryable IOException and the .part data is kept.
            throw new IOException("下载连接超时，可以从已保存的进度重试。");
        }
    }

    internal static async Task<string> Sha256Async(string file, CancellationToken cancellation)
    {
        await using var stream = File.OpenRead(file);
        var hash = await SHA256.HashDataAsync(stream, cancellation).ConfigureAwait(false);
        // Returns lowercase hex; comparisons elsewhere ignore case anyway.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    internal static async Task<HttpResponseMessage> HeadAsync(string url, CancellationToken cancellation)
    {
        using var request = new HttpRequestMessage(HttpMethod.Head, url);
        // The caller owns the returned response and must dispose it.
        return await SendAsync(request, cancellation, TimeSpan.FromSeconds(15)).ConfigureAwait(false);
    }

    /// <summary>
    /// In headers-read mode the timeout bounds only the wait for headers, and the linked source is
    /// disposed on return. Body reads depend on whatever token the caller passes later.
    /// </summary>
    private static async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation, TimeSpan? timeout = null)
    {
        var client = LauncherHttpAccess.Client;
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        attempt.CancelAfter(timeout ?? TimeSpan.FromSeconds(30));
        return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, attempt.Token).ConfigureAwait(false);
    }

    private static async Task<byte[]> ReadCappedAsync(HttpResponseMessage response, int maxBytes, CancellationToken cancellation)
    {
        // A declared Content-Length over the cap is rejected before reading; the streaming check
        // below still applies because the header can be absent or wrong.
        if (response.Content.Headers.ContentLength is { } declared && declared > maxBytes)
        {
            throw new InvalidDataException("响应体积超过上限 " + LauncherPaths.FormatBytes(maxBytes));
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
        using var memory = new MemoryStream();
        var buffer = new byte[16384];
        int read;
        while ((read = await stream.ReadAsync(buffer, cancellation).ConfigureAwait(false)) > 0)
        {
            // Exactly maxBytes is allowed. For example, with maxBytes 1000, reads of 600 and then
            // 600 reach 1200 and throw before the second write.
            if (memory.Length + read > maxBytes)
            {
                throw new InvalidDataException("响应体积超过上限 " + LauncherPaths.FormatBytes(maxBytes));
            }

            memory.Write(buffer, 0, read);
        }

        return memory.ToArray();
    }

    private static string DecodeText(byte[] bytes, string? charset)
    {
        if (!string.IsNullOrWhiteSpace(charset))
        {
            try
            {
                // The charset comes from Content-Type with any quotes trimmed. An unknown name
                // makes GetEncoding throw ArgumentException, which falls back to UTF-8, and this
                // StreamReader constructor still honours a byte order mark.
                return new StreamReader(new MemoryStream(bytes), Encoding.GetEncoding(charset.Trim('"'))).ReadToEnd();
            }
            catch (ArgumentException)
            {
                // fall through to UTF-8
            }
        }

        // The UTF-8 fallback doesn't skip a BOM itself, so a leading U+FEFF is stripped by hand.
        return new UTF8Encoding(false).GetString(bytes).TrimStart('\uFEFF');
    }
}

/// <summary>
/// HasBody is false when the server reported no change; Meta then carries the validators to keep.
/// </summary>
internal readonly record struct HttpDocument(bool HasBody, string Body, HttpCacheMeta Meta)
{
    /// <summary>
    /// Unlike GetTextAsync's 304 path, this carries empty metadata.
    /// </summary>
    internal static HttpDocument NotModified => new HttpDocument(false, string.Empty, new HttpCacheMeta());
}

/// <summary>
/// Bytes is the size in bytes of the finished file at File.
/// </summary>
internal readonly record struct DownloadResult(string File, long Bytes);

/// <summary>Dashboard snapshot cache whose <c>FetchedAt</c> is a fixed-format UTC timestamp.</summary>
internal sealed class DashboardCache
{
    /// <summary>
    /// Both paths default to the LauncherPaths locations and can be overridden, for example to
    /// point at temporary files.
    /// </summary>
    private readonly string _bodyFile;
    private readonly string _metaFile;

    internal DashboardCache(string? bodyFile = null, string? metaFile = null)
    {
        _bodyFile = bodyFile ?? LauncherPaths.DashboardCacheFile;
        _metaFile = metaFile ?? LauncherPaths.DashboardMetaFile;
    }

    /// <summary>
    /// Returns empty metadata when the file is missing, unreadable or malformed, so callers never
    /// see those failures. The Web defaults read camelCase names case-insensitively.
    /// </summary>
    internal HttpCacheMeta ReadMeta()
    {
        try
        {
            if (!File.Exists(_metaFile))
            {
                return new HttpCacheMeta();
            }

            return JsonSerializer.Deserialize<HttpCacheMeta>(File.ReadAllText(_metaFile), new JsonSerializerOptions(JsonSerializerDefaults.Web))
                ?? new HttpCacheMeta();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return new HttpCacheMeta();
        }
    }

    /// <summary>
    /// Null means no usable snapshot, whether the file is missing or couldn't be read.
    /// </summary>
    internal string? ReadBody()
    {
        try
        {
            return File.Exists(_bodyFile) ? File.ReadAllText(_bodyFile) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// For example, FetchedAt "…T10:00:00Z" checked at 10:04 UTC with a 5-minute ttl is fresh. An
    /// empty or unparseable FetchedAt counts as stale.
    /// </summary>
    internal bool IsFresh(TimeSpan ttl)
    {
        var meta = ReadMeta();
        return !string.IsNullOrWhiteSpace(meta.FetchedAt)
            && DateTime.TryParse(meta.FetchedAt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var fetchedAt)
            && DateTime.UtcNow - fetchedAt.ToUniversalTime() < ttl;
    }

    /// <summary>
    /// The body is written before the metadata, each replaced atomically. An interruption between
    /// the two leaves the new body paired with the old metadata.
    /// </summary>
    internal void Write(string body, HttpCacheMeta meta)
    {
        LauncherPaths.WriteAllTextAtomic(_bodyFile, body);
        LauncherPaths.WriteAllTextAtomic(
            _metaFile,
            JsonSerializer.Serialize(meta, new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true }));
    }
}

/// <summary>GitHub REST access for the release dashboard: one client, a 4&#160;MiB
/// JSON cap, a bounded deadline and clean cancellation.</summary>
internal static class GithubApi
{
    /// <summary>
    /// Bodies are rejected once they exceed 4 MiB while streaming.
    /// </summary>
    private const int MaxJsonBytes = 4 * 1024 * 1024;

    /// <summary>
    /// The owner has 1–39 letters, digits or hyphens, not starting or ending with a hyphen, and the
    /// name has 1–100 letters, digits, "_", "." or "-". For example, "a-b/c.d" passes and "-a/b"
    /// fails.
    /// </summary>
    internal static bool IsValidRepo(string? repo) => repo != null && RepoPattern.IsMatch(repo);

    internal static async Task<JsonNode?> GetAsync(string path, string? token, CancellationToken cancellation)
    {
        // A path that begins with "http" is used as a complete URL; anything else is joined to the
        // API root with exactly one slash.
        var url = path.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? path
            : "https://api.github.com" + (path.StartsWith('/') ? path : "/" + path);
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The 25-second deadline covers headers, body and parsing together.
        attempt.CancelAfter(TimeSpan.FromSeconds(25));
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Accept.ParseAdd("application/vnd.github+json");
        request.Headers.TryAddWithoutValidation("X-GitHub-Api-Version", "2022-11-28");
        if (!string.IsNullOrWhiteSpace(token))
        {
            // The token is trimmed so stray whitespace doesn't corrupt the header.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Trim());
        }

        using var response = await LauncherHttpAccess.Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, attempt.Token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"GitHub 返回 HTTP {(int)response.StatusCode}", null, response.StatusCode);
        }

        await using var stream = await response.Content.ReadAsStreamAsync(attempt.Token).ConfigureAwait(false);
        using var memory = new MemoryStream();
        var buffer = new byte[16384];
        int read;
        while ((read = await stream.ReadAsync(buffer, attempt.Token).ConfigureAwait(false)) > 0)
        {
            if (memory.Length + read > MaxJsonBytes)
            {
                throw new InvalidDataException("GitHub 响应过大");
            }

            memory.Write(buffer, 0, read);
        }

        // The buffer is rewound so parsing starts at the first byte.
        memory.Position = 0;
        return await JsonNode.ParseAsync(memory, cancellationToken: attempt.Token).ConfigureAwait(false);
    }

    internal static Task<JsonNode?> ReleasesAsync(string repo, string? token, CancellationToken cancellation)
        => GetAsync("/repos/" + repo + "/releases?per_page=30", token, cancellation);

    internal static Task<JsonNode?> ReleaseByTagAsync(string repo, string tag, string? token, CancellationToken cancellation)
        => GetAsync("/repos/" + repo + "/releases/tags/" + Uri.EscapeDataString(tag), token, cancellation);

    internal static Task<JsonNode?> RepoAsync(string repo, string? token, CancellationToken cancellation)
        => GetAsync("/repos/" + repo, token, cancellation);

    private static readonly System.Text.RegularExpressions.Regex RepoPattern = new(
        @"^[A-Za-z0-9](?:[A-Za-z0-9-]{0,37}[A-Za-z0-9])?/[A-Za-z0-9_.-]{1,100}$",
        System.Text.RegularExpressions.RegexOptions.Compiled);
}

/// <summary>
/// A plain news entry; every string defaults to a non-null value, and Kind and KindLabel have
/// non-empty defaults.
/// </summary>
internal sealed class NewsItem
{
    internal string Id { get; init; } = string.Empty;
    internal string Date { get; init; } = string.Empty;
    internal string Timestamp { get; init; } = string.Empty;
    internal string Title { get; init; } = string.Empty;
    internal string Repo { get; init; } = string.Empty;
    internal string Kind { get; init; } = "milestone";
    internal string KindLabel { get; init; } = "动态";
    internal string Url { get; init; } = string.Empty;
    internal string DateLabel { get; init; } = string.Empty;
    internal bool Correction { get; init; }
}
