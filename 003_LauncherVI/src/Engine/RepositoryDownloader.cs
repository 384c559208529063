/*
 * Talks to the repository service over a shared HttpClient: it fetches and parses the catalog, and
 * downloads one build asset into a validated location. A download first checks whether a matching
 * file already exists and reuses it. Otherwise it streams the body into a .part file while hashing
 * and counting bytes, checks size and SHA-256, and only then moves the file into place. HTTP
 * status codes map to distinct exception types, so callers can tell quota exhaustion, lost
 * authorization and other failures apart, and text bodies are read under a size cap.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace LauncherVI.Engine;

/// <summary>
/// 本站仓库服务的客户端：取仓库目录，按资产下载构建。资产从控制台源站
/// <c>/api/launcher/repository/assets/{assetId}</c> 下载，登录时带 Bearer 令牌；
/// 控制台源站可由 LAUNCHER_REPOSITORY_ORIGIN 指到本机（见 <see cref="LauncherData.ServiceOrigin" />）。
/// </summary>
internal sealed class RepositoryDownloader
{
    /// <summary>
    /// Caps on buffered text bodies: 16 MiB for the catalog and 64 KiB for a 429 body. BufferSize
    /// sizes both the network chunks and the file streams.
    /// </summary>
    private const int MaxCatalogBytes = 16 * 1024 * 1024;
    private const int MaxErrorBodyBytes = 64 * 1024;
    private const int BufferSize = 81920;

    private readonly HttpClient _http;
    private readonly Uri _consoleOrigin;
    private readonly string _catalogUrl;

    internal RepositoryDownloader(HttpClient http, string consoleOrigin, string catalogUrl)
    {
        _http = http;
        // Resolved once here, and every asset URL is built from this origin, whereas the catalog
        // URL is used exactly as passed.
        _consoleOrigin = LauncherData.ServiceOrigin("LAUNCHER_REPOSITORY_ORIGIN", consoleOrigin);
        _catalogUrl = catalogUrl;
    }

    /// <summary>取仓库目录并解析。非 2xx（含 401/403）抛 HttpRequestException，各处调用方都接这一种。</summary>
    internal async Task<RepositoryCatalog> FetchCatalogAsync(CancellationToken cancellation)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, _catalogUrl);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // ResponseHeadersRead lets the status be checked before any body bytes are read.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"仓库目录请求失败 HTTP {(int)response.StatusCode}", null, response.StatusCode);
        }
        // Reading throws InvalidDataException once the body passes 16 MiB, so an oversized catalog
        // never reaches Parse.
        var body = await ReadTextAsync(response, MaxCatalogBytes, cancellation).ConfigureAwait(false);
        return RepositoryCatalog.Parse(body);
    }

    /// <summary>
    /// 把资产下载到 directory（资产声明了 StoragePath 时改放到 portsRoot 下的该路径），校验体积与 SHA-256。
    /// 目标处已有体积与校验都对得上的文件时直接复用。429 抛 RepositoryQuotaException，401/403 抛
    /// RepositoryAuthorizationException，校验不符抛 InvalidDataException。
    /// </summary>
    internal async Task<RepositoryDownloadOutcome> DownloadAsync(
        RepositoryBuildAsset asset,
        string directory,
        string? accessToken,
        IProgress<(long Done, long Total)>? progress,
        CancellationToken cancellation,
        string portsRoot)
    {
        if (!asset.IsUsable)
        {
            throw new InvalidDataException("构建资产不完整，无法下载");
        }
        var targetDir = directory;
        // A non-empty StoragePath replaces the caller's directory with a path resolved inside
        // portsRoot; if TryResolveInside fails, the path would leave that root and the download
        // stops.
        if (asset.StoragePath.Length > 0)
        {
            if (!LauncherPaths.TryResolveInside(portsRoot, asset.StoragePath, out targetDir))
            {
                throw new InvalidDataException("构建资产的存放路径越出了仓库目录：" + asset.StoragePath);
            }
        }
        // Reached with a blank directory when no StoragePath redirected it.
        if (string.IsNullOrWhiteSpace(targetDir))
        {
            throw new IOException("没有可用的仓库目录（尚未选择游戏目录）");
        }
        var destination = Path.Combine(targetDir, asset.FileName);
        var configFile = string.Empty;
        // ConfigFile is resolved against the final target directory and must stay inside it; with
        // no ConfigFile, configFile stays empty and PrepareConfig does nothing.
        if (asset.ConfigFile.Length > 0 && !LauncherPaths.TryResolveInside(targetDir, asset.ConfigFile, out configFile))
        {
            throw new InvalidDataException("构建资产的配置文件路径越出了构建目录：" + asset.ConfigFile);
        }

        // Reuse path: the existing file passed the size and hash checks, so progress jumps
        // straight to complete and the outcome is flagged as reused with the catalog size.
        if (await IsPresentAsync(destination, asset, cancellation).ConfigureAwait(false))
        {
            PrepareConfig(configFile);
            progress?.Report((asset.SizeBytes, asset.SizeBytes));
            LauncherLog.Write("repository", $"复用已下载的构建：{destination}");
            return new RepositoryDownloadOutcome(destination, asset.SizeBytes, true);
        }

        // EscapeDataString keeps an asset id containing '/' or '?' inside one path segment; the
        // leading slash replaces any path on the origin.
        var url = new Uri(_consoleOrigin, "/api/launcher/repository/assets/" + Uri.EscapeDataString(asset.AssetId));
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // The bearer header is added only when a token is present, so anonymous requests carry no
        // Authorization header.
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
        // 429 is handled first; its body is read under the small cap and parsed for quota details
        // that feed the retry delay.
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            var body = await ReadTextAsync(response, MaxErrorBodyBytes, cancellation).ConfigureAwait(false);
            var quota = RepositoryQuota.Parse(body);
            throw new RepositoryQuotaException(RetryAfterSeconds(response, quota), quota, "下载额度已用完");
        }
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            throw new RepositoryAuthorizationException($"下载被拒绝（HTTP {(int)response.StatusCode}），请重新登录");
        }
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"下载失败 HTTP {(int)response.StatusCode}", null, response.StatusCode);
        }
        // A declared Content-Length that disagrees with the catalog fails before anything is
        // written. A missing length is allowed; the running byte count polices it instead.
        if (response.Content.Headers.ContentLength is long announced && announced != asset.SizeBytes)
        {
            throw new InvalidDataException($"下载体积 {LauncherPaths.FormatBytes(announced)} 与目录记录的 {LauncherPaths.FormatBytes(asset.SizeBytes)} 不符");
        }

        Directory.CreateDirectory(targetDir);
        // Bytes go to destination plus ".part", so a failed or cancelled download never sits under
        // the real name; the overwrite move replaces an older copy only after every check passes.
        var part = destination + ".part";
        long received = 0;
        string digest;
        try
        {
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            await using (var source = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false))
            await using (var target = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, true))
            {
                var buffer = new byte[BufferSize];
                int read;
                while ((read = await source.ReadAsync(buffer, cancellation).ConfigureAwait(false)) > 0)
                {
                    received += read;
                    // Stops as soon as the running total passes the catalog size, before writing
                    // that chunk; for example, a 10-byte asset fails on the chunk that brings the
                    // count to 11 or more.
                    if (received > asset.SizeBytes)
                    {
                        throw new InvalidDataException("下载内容超过目录记录的体积");
                    }
                    hash.AppendData(buffer, 0, read);
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellation).ConfigureAwait(false);
                    progress?.Report((received, asset.SizeBytes));
                }
                // The digest is taken before the streams are disposed; the comparison below
                // ignores case anyway.
                digest = Convert.ToHexStringLower(hash.GetHashAndReset());
            }
            // The loop only guards against too many bytes, so a short body is caught here.
            if (received != asset.SizeBytes)
            {
                throw new InvalidDataException($"下载不完整：收到 {LauncherPaths.FormatBytes(received)}，应为 {LauncherPaths.FormatBytes(asset.SizeBytes)}");
            }
            // Checked only when the catalog gave a hash; otherwise size alone decides.
            if (asset.Sha256.Length > 0 && !string.Equals(digest, asset.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("下载内容校验失败：SHA-256 不匹配");
            }
            File.Move(part, destination, true);
        }
        finally
        {
            // After a successful move the .part name no longer exists, so this cleans up only
            // after failures; an IOException while deleting is ignored so it does not replace the
            // exception already in flight.
            if (File.Exists(part))
            {
                try { File.Delete(part); } catch (IOException) { }
            }
        }
        PrepareConfig(configFile);
        LauncherLog.Write("repository", $"已下载构建 {asset.FileName}（{LauncherPaths.FormatBytes(received)}）");
        // The earlier check makes received equal SizeBytes here; false marks a fresh download.
        return new RepositoryDownloadOutcome(destination, received, false);
    }

    /// <summary>文件在场、体积一致，且（目录给了校验值时）SHA-256 一致。</summary>
    private static async Task<bool> IsPresentAsync(string path, RepositoryBuildAsset asset, CancellationToken cancellation)
    {
        try
        {
            // An I/O or access error anywhere in this check counts as not present, which sends the
            // caller down the download path.
            if (!File.Exists(path) || new FileInfo(path).Length != asset.SizeBytes)
            {
                return false;
            }
            // Without a catalog hash, a matching size is enough to reuse the file.
            if (asset.Sha256.Length == 0)
            {
                return true;
            }
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, true);
            var digest = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellation).ConfigureAwait(false));
            return string.Equals(digest, asset.Sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>构建声明的配置文件所在目录先建好，端口首次运行可直接写入。</summary>
    private static void PrepareConfig(string configFile)
    {
        if (configFile.Length > 0)
        {
            // A null directory name is passed on as an empty string.
            LauncherPaths.EnsureDir(Path.GetDirectoryName(configFile) ?? string.Empty);
        }
    }

    /// <summary>Retry-After（秒或时间）优先，其次额度的重置时间；都没有为 0。</summary>
    private static int RetryAfterSeconds(HttpResponseMessage response, RepositoryQuota? quota)
    {
        // A Retry-After delta is rounded up (1.2 s becomes 2); a Retry-After date gives the
        // seconds until then; otherwise the quota's ResetAt is used, read as UTC when it has no
        // offset. Past times clamp to 0.
        var retry = response.Headers.RetryAfter;
        if (retry?.Delta is TimeSpan delta)
        {
            return (int)Math.Max(0, Math.Ceiling(delta.TotalSeconds));
        }
        if (retry?.Date is DateTimeOffset date)
        {
            return (int)Math.Max(0, Math.Ceiling((date - DateTimeOffset.UtcNow).TotalSeconds));
        }
        if (quota is not null && DateTimeOffset.TryParse(quota.ResetAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var reset))
        {
            return (int)Math.Max(0, Math.Ceiling((reset - DateTimeOffset.UtcNow).TotalSeconds));
        }
        return 0;
    }

    private static async Task<string> ReadTextAsync(HttpResponseMessage response, int maxBytes, CancellationToken cancellation)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[BufferSize];
        int read;
        while ((read = await stream.ReadAsync(chunk, cancellation).ConfigureAwait(false)) > 0)
        {
            // The cap is checked before each chunk is written, so a body of exactly maxBytes is
            // accepted and one byte more throws.
            if (buffer.Length + read > maxBytes)
            {
                throw new InvalidDataException("响应超过 " + LauncherPaths.FormatBytes(maxBytes));
            }
            buffer.Write(chunk, 0, read);
        }
        // Decodes only the used part of the buffer as UTF-8, then strips leading BOM characters;
        // invalid sequences become replacement characters rather than throwing.
        return new System.Text.UTF8Encoding(false).GetString(buffer.GetBuffer(), 0, (int)buffer.Length).TrimStart('\uFEFF');
    }
}
