/*
 * Sends best-effort anonymous reports from the launcher to a telemetry service and reads one
 * public count back. Reports carry or are keyed by a salted SHA-256 device hash that is computed
 * once per process. That hash comes from the Windows machine GUID, or from the machine and domain
 * names when the GUID cannot be read. Each network method builds its own handler and HttpClient
 * for the public-website scope and sets a versioned User-Agent. Every failure becomes a quiet
 * default (false, 0 or nothing) with at most a log line, so callers need no try block.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using LauncherVI.Engine;

namespace LauncherVI;

/// <summary>无账号发行版的本机匿名遥测上报客户端（GIT-05）。</summary>
internal static class LauncherTelemetryClient
{
    // LAUNCHER_TELEMETRY_ORIGIN may point these at a loopback development server, like the other
    // launcher services.
    private static string InstallEndpoint => Endpoint("/api/launcher/telemetry/install");
    private static string RepoDeployEndpoint => Endpoint("/api/launcher/telemetry/repo-deploy");
    private static string HardwareEndpoint => Endpoint("/api/launcher/telemetry/hardware");
    private static string BenchmarkEndpoint => Endpoint("/api/launcher/telemetry/benchmark");
    private static string ConsentEndpoint => Endpoint("/api/launcher/telemetry/consent");
    private static string StatsSummaryEndpoint => Endpoint("/api/stats/summary");

    /// <summary>
    /// Because each path starts with a slash, the Uri constructor replaces any path already on the
    /// origin and yields origin plus /api/.... The endpoint properties above call this on every
    /// access, so the origin is re-read for each request.
    /// </summary>
    private static string Endpoint(string path) =>
        new Uri(LauncherData.ServiceOrigin("LAUNCHER_TELEMETRY_ORIGIN", "https://telemetry.example"), path).AbsoluteUri;
    /// <summary>
    /// Prefixed to the normalized source before hashing, so the reported hash differs from a plain
    /// SHA-256 of the machine identifier.
    /// </summary>
    private const string Salt = "LauncherVI.Telemetry.v1:";

    /// <summary>
    /// Lazy limits the registry read and the hash to one computation per process, and its default
    /// mode keeps first access from concurrent reports thread-safe.
    /// </summary>
    private static readonly Lazy<string> s_machineHash = new(ComputeMachineHash);

    /// <summary>当前机器的匿名哈希（64 位小写 SHA-256 十六进制）。</summary>
    internal static string MachineHash => s_machineHash.Value;

    /// <summary>基于 MachineGuid 或机器名/账户域计算匿名设备哈希。</summary>
    internal static string ComputeMachineHash()
    {
        // An empty or whitespace result selects the fallback below, including a registry failure
        // that ReadMachineGuid reports as empty.
        var source = ReadMachineGuid();
        if (string.IsNullOrWhiteSpace(source))
        {
            // The fallback joins the two names with a pipe: machine PC1 in domain WORK is hashed
            // as pc1|work after the lowering below.
            source = Environment.MachineName + "|" + Environment.UserDomainName;
        }

        // Trimming and lower-casing first means the same GUID in any letter case yields the same
        // hash.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(Salt + source.Trim().ToLowerInvariant()));
        // Convert.ToHexString emits upper-case hex, so lowering gives the 64 lower-case characters
        // that MachineHash promises for the 32-byte digest.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Web defaults produce camelCase property names. Nulls are dropped, so optional payload fields
    /// are absent from the posted JSON rather than sent as null.
    /// </summary>
    private static readonly JsonSerializerOptions s_jsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private static string ReadMachineGuid()
    {
        try
        {
            // Opens the key read-only. A missing key gives null, and a MachineGuid value that is
            // not a string becomes the empty string through the as-cast.
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", writable: false);
            return key?.GetValue("MachineGuid") as string ?? string.Empty;
        }
        catch
        {
            // Any failure, such as denied access or running off Windows, degrades to empty, so
            // hashing falls back instead of throwing.
            return string.Empty;
        }
    }

    /// <summary>尽力上报安装事件；失败或被取消时静默忽略。</summary>
    internal static Task ReportInstallAsync(string version, CancellationToken cancellation)
    {
        // The anonymous type already uses camelCase names, so the shared options are not needed. A
        // blank version is sent as 0.0.0 rather than omitted.
        var body = JsonSerializer.Serialize(new { machineHash = MachineHash, version = string.IsNullOrWhiteSpace(version) ? "0.0.0" : version.Trim() });
        // Install events carry no token, and PostQuietlyAsync absorbs network failures so the
        // returned task does not fault on them.
        return PostQuietlyAsync(InstallEndpoint, body, "install", accessToken: null, cancellation);
    }

    /// <summary>尽力上报一仓库一次的部署去重事件。</summary>
    internal static Task ReportRepoDeployAsync(string repositoryId, CancellationToken cancellation)
    {
        // A blank id sends nothing, so no deduplication record is created for it.
        if (string.IsNullOrWhiteSpace(repositoryId))
        {
            return Task.CompletedTask;
        }

        var id = repositoryId.Trim();
        // The same trimmed id is sent under both the repo and repositoryId field names.
        var body = JsonSerializer.Serialize(new { machineHash = MachineHash, repo = id, repositoryId = id });
        // The id is part of the log label, so failures can be traced to a repository.
        return PostQuietlyAsync(RepoDeployEndpoint, body, "repo-deploy:" + id, accessToken: null, cancellation);
    }

    /// <summary>上报硬件快照（尽力而为，最多 ~10s）；返回是否获授 Star Scout。</summary>
    internal static async Task<bool> ReportHardwareAsync(
        HardwareTelemetryPayload payload,
        string? accessToken,
        CancellationToken ct = default)
    {
        // A null payload returns false without making any request.
        if (payload is null)
        {
            return false;
        }

        var body = JsonSerializer.Serialize(payload, s_jsonOptions);
        try
        {
            using var handler = LauncherConnectionHttp.CreateHandler(LauncherConnectionRuntime.Settings, LauncherNetworkScope.PublicWebsite);
            // With ResponseContentRead, this ten-second timeout bounds the whole exchange,
            // including reading the reply body.
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
            using var request = new HttpRequestMessage(HttpMethod.Post, HardwareEndpoint)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            };
            request.Headers.UserAgent.ParseAdd("LauncherVI/" + LauncherBuildInfo.DisplayVersion);
            // Anonymous posts are allowed; a token only adds a Bearer header, trimmed of
            // surrounding whitespace.
            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken.Trim());
            }

            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct)
                .ConfigureAwait(false);
            // Non-2xx replies are logged with their numeric status and treated as not granted; the
            // body is never inspected.
            if (!response.IsSuccessStatusCode)
            {
                LauncherLog.Write("telemetry", $"hardware failed HTTP {(int)response.StatusCode}");
                return false;
            }

            var responseBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // True only when the reply succeeded and its body matches one of the grant shapes that
            // ParseStarScoutGranted accepts.
            return ParseStarScoutGranted(responseBody);
        }
        catch (OperationCanceledException)
        {
            // Both cancellation and an HttpClient timeout surface as OperationCanceledException
            // here, and neither is logged.
            return false;
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, so messages and payload content stay out of
            // the log.
            LauncherLog.Write("telemetry", "hardware skipped: " + ex.GetType().Name);
            return false;
        }
    }

    /// <summary>上报单仓库 FPS 基准记录（尽力而为，最多 ~10s）。</summary>
    internal static async Task<bool> ReportBenchmarkAsync(
        BenchmarkTelemetryPayload payload,
        string? accessToken,
        CancellationToken ct = default)
    {
        // Without a repository name the record has no key, so nothing is sent.
        if (payload is null || string.IsNullOrWhiteSpace(payload.Repo))
        {
            return false;
        }

        var body = JsonSerializer.Serialize(payload, s_jsonOptions);
        try
        {
            using var handler = LauncherConnectionHttp.CreateHandler(LauncherConnectionRuntime.Settings, LauncherNetworkScope.PublicWebsite);
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
            using var request = new HttpRequestMessage(HttpMethod.Post, BenchmarkEndpoint)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            };
            request.Headers.UserAgent.ParseAdd("LauncherVI/" + LauncherBuildInfo.DisplayVersion);
            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken.Trim());
            }

            // Only the status code matters here, so reading headers alone avoids buffering a reply
            // body.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                LauncherLog.Write("telemetry", $"benchmark:{payload.Repo.Trim()} failed HTTP {(int)response.StatusCode}");
                return false;
            }

            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            LauncherLog.Write("telemetry", "benchmark:" + payload.Repo.Trim() + " skipped: " + ex.GetType().Name);
            return false;
        }
    }

    /// <summary>上报 Star Scout 同意状态（POST /api/launcher/telemetry/consent）；无访问令牌时跳过。</summary>
    internal static async Task<bool> UpdateStarScoutConsentAsync(bool consented, string? accessToken, CancellationToken ct = default)
    {
        // Consent is tied to an account, so unlike the other reports this one is skipped entirely
        // when there is no token.
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return false;
        }

        // Serializes to a single consented field holding true or false.
        var body = JsonSerializer.Serialize(new { consented }, s_jsonOptions);
        try
        {
            using var handler = LauncherConnectionHttp.CreateHandler(LauncherConnectionRuntime.Settings, LauncherNetworkScope.PublicWebsite);
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
            using var request = new HttpRequestMessage(HttpMethod.Post, ConsentEndpoint)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            };
            request.Headers.UserAgent.ParseAdd("LauncherVI/" + LauncherBuildInfo.DisplayVersion);
            // The token is known to be non-blank at this point, so the header is always set.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken.Trim());
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                LauncherLog.Write("telemetry", $"consent({consented}) failed HTTP {(int)response.StatusCode}");
                return false;
            }

            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            LauncherLog.Write("telemetry", $"consent({consented}) skipped: {ex.GetType().Name}");
            return false;
        }
    }

    /// <summary>拉取公开 Star Scout 总数（GET /api/stats/summary）；失败或字段缺失返回 0。</summary>
    internal static async Task<int> FetchStarScoutCountAsync(CancellationToken ct = default)
    {
        try
        {
            using var handler = LauncherConnectionHttp.CreateHandler(LauncherConnectionRuntime.Settings, LauncherNetworkScope.PublicWebsite);
            // Eight seconds, shorter than the reporting calls, since this only feeds a displayed
            // count.
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(8) };
            using var request = new HttpRequestMessage(HttpMethod.Get, StatsSummaryEndpoint);
            request.Headers.UserAgent.ParseAdd("LauncherVI/" + LauncherBuildInfo.DisplayVersion);
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return 0;
            }

            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // An empty body returns early, before JsonDocument.Parse would throw on it and land in
            // the catch.
            if (string.IsNullOrWhiteSpace(body))
            {
                return 0;
            }

            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return 0;
            }

            // Only a top-level totals object is read; any other shape yields 0.
            if (root.TryGetProperty("totals", out var totals) && totals.ValueKind == JsonValueKind.Object)
            {
                // A value counts only if it is a JSON number that fits in Int32 and is positive.
                // For example, starScouts 0 with devices 42 returns 42, while both absent returns
                // 0.
                if (totals.TryGetProperty("starScouts", out var scouts) && scouts.ValueKind == JsonValueKind.Number
                    && scouts.TryGetInt32(out var count) && count > 0)
                {
                    return count;
                }

                // devices is consulted only when starScouts is missing, not a number or not
                // positive.
                if (totals.TryGetProperty("devices", out var devices) && devices.ValueKind == JsonValueKind.Number
                    && devices.TryGetInt32(out var deviceCount) && deviceCount > 0)
                {
                    return deviceCount;
                }
            }

            return 0;
        }
        catch
        {
            // Parse errors, timeouts and cancellation all map to 0 instead of surfacing to the
            // caller.
            return 0;
        }
    }

    /// <summary>解读顶层 starScoutGranted 为真（或嵌套 starScout 子对象 granted/alreadyGranted）。</summary>
    private static bool ParseStarScoutGranted(string responseBody)
    {
        if (string.IsNullOrWhiteSpace(responseBody))
        {
            return false;
        }

        try
        {
            using var doc = JsonDocument.Parse(responseBody);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // Only the JSON literal true counts; the string "true" or the number 1 does not.
            if (root.TryGetProperty("starScoutGranted", out var granted) && granted.ValueKind == JsonValueKind.True)
            {
                return true;
            }

            // The nested form is checked second, so even a top-level starScoutGranted of false
            // still lets a nested granted or alreadyGranted true return true.
            if (root.TryGetProperty("starScout", out var starScout) && starScout.ValueKind == JsonValueKind.Object)
            {
                if (starScout.TryGetProperty("granted", out var inner) && inner.ValueKind == JsonValueKind.True)
                {
                    return true;
                }

                if (starScout.TryGetProperty("alreadyGranted", out var already) && already.ValueKind == JsonValueKind.True)
                {
                    return true;
                }
            }

            return false;
        }
        catch
        {
            // Malformed JSON is treated as not granted.
            return false;
        }
    }

    /// <summary>
    /// Used by the fire-and-forget reports, which have no result: it posts, and only a non-2xx
    /// status or a thrown error produces a log line tagged with label.
    /// </summary>
    private static async Task PostQuietlyAsync(string url, string jsonBody, string label, string? accessToken, CancellationToken cancellation)
    {
        try
        {
            using var handler = LauncherConnectionHttp.CreateHandler(LauncherConnectionRuntime.Settings, LauncherNetworkScope.PublicWebsite);
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(8) };
            using var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
            request.Headers.UserAgent.ParseAdd("LauncherVI/" + LauncherBuildInfo.DisplayVersion);
            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken.Trim());
            }

            // Reading headers alone is enough because the reply body is never examined.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                LauncherLog.Write("telemetry", $"{label} failed HTTP {(int)response.StatusCode}");
            }
        }
        catch (OperationCanceledException)
        {
            // 退出时取消在途上报，静默忽略。
        }
        catch (Exception ex)
        {
            LauncherLog.Write("telemetry", label + " skipped: " + ex.GetType().Name);
        }
    }
}
