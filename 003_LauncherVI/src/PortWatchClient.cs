/*
 * Keeps a background-refreshed snapshot of live-viewer, community, lab-sample and site-stats data
 * and feeds it to FPS estimate sources. Start first restores the snapshot from on-disk cache
 * files, then starts a loop that waits 600 ms, fetches everything once, and after that fetches
 * every 60 seconds. Each round copies the current snapshot, fills the copy from fresh responses,
 * and publishes it as a whole before calling the host callback. Live viewers are fetched every
 * round, while the three heavier sources are fetched only once the host interval has passed, and
 * each accepted response is written back to the cache. The estimate sources read the snapshot
 * through a delegate, so they always use whichever snapshot was published last.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using LauncherVI.Engine;

namespace LauncherVI;

/// <summary>
/// Owns the HTTP access, the cancellation source and the fetch gate; Dispose cancels the loop that
/// Start launches.
/// </summary>
internal sealed class PortWatchClient : IDisposable
{
    private const string BaseUrl = "https://portwatch-vi.xyz";
    private const string SiteStatsUrl = "https://sitestats.example/api/stats/summary";
    /// <summary>
    /// The three cache file names are used both by LoadDiskCache when reading and by FetchAllAsync
    /// when writing, so each source keeps one cache file.
    /// </summary>
    private const string CommunityFile = "community.json";
    private const string SamplesFile = "samples.json";
    private const string SiteStatsFile = "site-stats.json";

    private readonly Func<TimeSpan> _refreshInterval;
    private readonly Action _onUpdated;

    /// <summary>
    /// Volatile reference: each round publishes a new object instead of mutating this one, so
    /// readers of Current see either the old or the new snapshot in full.
    /// </summary>
    private volatile PortWatchSnapshot _snapshot = new();
    private readonly PluginHttpAccess _http = new();
    private readonly CancellationTokenSource _cts = new();
    // 单 flight 门闩：同一时刻只允许一轮拉取。
    private readonly SemaphoreSlim _fetchGate = new(1, 1);
    /// <summary>
    /// MinValue makes the first interval check pass; it is advanced only when at least one heavy
    /// source succeeds, so a fully offline round retries on the next tick.
    /// </summary>
    private DateTimeOffset _lastDataFetch = DateTimeOffset.MinValue;

    /// <summary>注入的间隔提供器在每轮拉取时读取，支持热更新间隔。</summary>
    public PortWatchClient(Func<TimeSpan> refreshInterval, Action onUpdated)
    {
        _refreshInterval = refreshInterval;
        _onUpdated = onUpdated;
    }

    public PortWatchSnapshot Current => _snapshot;

    /// <summary>磁盘缓存目录（data/portwatch-cache）。</summary>
    private static string CacheDir => Path.Combine(LauncherPaths.DataDir, "portwatch-cache");

    public void Start()
    {
        // The cache is read synchronously before the loop exists, so Current already holds cached
        // data when Start returns; the loop task is not awaited and catches its own exceptions.
        LoadDiskCache();
        _ = RunLoopAsync(_cts.Token);
    }

    /// <summary>首帧前同步地从磁盘缓存回填快照，有数据时通知宿主更新。</summary>
    private void LoadDiskCache()
    {
        var snap = new PortWatchSnapshot { FromCache = true };
        bool any = false;

        // Texts of two characters or fewer, such as "{}", are treated as having no data and are
        // skipped.
        if (TryReadCache(CommunityFile, out var communityText) && communityText!.Length > 2)
        {
            try { PortWatchParser.ParseCommunity(communityText, snap); any = true; }
            catch { /* 缓存损坏则忽略 */ }
        }

        if (TryReadCache(SamplesFile, out var samplesText) && samplesText!.Length > 2)
        {
            try { PortWatchParser.ParseSamples(samplesText, snap); any = true; }
            catch { /* 缓存损坏则忽略 */ }
        }

        if (TryReadCache(SiteStatsFile, out var siteStatsText) && siteStatsText!.Length > 2)
        {
            try
            {
                snap.SiteStats = PortWatchParser.ParseSiteStats(siteStatsText);
                // The flag is raised only when parsing returned a non-null result; otherwise it
                // keeps whatever the earlier files set.
                any |= snap.SiteStats != null;
            }
            catch { }
        }

        // When no cache file contributed, the initial empty snapshot stays and the host is not
        // notified.
        if (any)
        {
            _snapshot = snap;
            _onUpdated();
        }
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        try
        {
            // 首帧优先：带外拉取延后 ~600ms。
            await Task.Delay(TimeSpan.FromMilliseconds(600), ct).ConfigureAwait(false);
            // forceData ignores the interval, so the first round always fetches all four sources.
            await FetchAllAsync(forceData: true, ct).ConfigureAwait(false);
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(60));
            // Each round is awaited before the next tick is awaited, so this loop never overlaps
            // itself.
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
                await FetchAllAsync(forceData: false, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { LauncherLog.Write("widgets", "PortWatch 后台刷新循环异常：" + ex.Message); }
    }

    private async Task FetchAllAsync(bool forceData, CancellationToken ct)
    {
        // 单 flight：上一轮未完成则跳过本轮，绝不发出第二个并发请求。
        if (!await _fetchGate.WaitAsync(0, ct).ConfigureAwait(false))
            return;
        try
        {
            var now = DateTimeOffset.UtcNow;
            // 实时数据 60s/次；社区聚合等数据按宿主提供的间隔节流。
            // forceData 时无视间隔立即拉取。
            bool fetchData = forceData || now - _lastDataFetch >= _refreshInterval();

            // One client per round, disposed when the round ends.
            using var client = _http.CreateClient();
            // Parsers write into this copy, so the published snapshot is never changed in place.
            var next = CloneBase(_snapshot);
            bool changed = false;

            var liveTask = FetchTextAsync(client, "/api/live", ct);
            var commTask = fetchData ? FetchTextAsync(client, "/data/community.json", ct) : null;
            var smpTask = fetchData ? FetchTextAsync(client, "/api/lab/samples", ct) : null;
            var siteStatsTask = fetchData ? FetchAbsoluteTextAsync(client, SiteStatsUrl, ct) : null;
            // All three tasks are non-null exactly when fetchData is true; otherwise only the live
            // request is awaited.
            if (commTask is not null && smpTask is not null && siteStatsTask is not null)
                await Task.WhenAll(liveTask, commTask, smpTask, siteStatsTask).ConfigureAwait(false);
            else
                await liveTask.ConfigureAwait(false);

            // The task has already completed here, so Result does not block.
            var liveText = liveTask.Result;
            if (liveText is { Length: > 2 })
            {
                try
                {
                    var v = PortWatchParser.ParseLiveViewers(liveText);
                    // An unchanged or missing count leaves changed false, so a round with nothing
                    // new triggers no callback.
                    if (v.HasValue && v != next.LiveViewers) { next.LiveViewers = v; changed = true; }
                }
                catch { /* 保留上一次的值 */ }
            }

            if (fetchData && commTask is not null && smpTask is not null)
            {
                int okCount = 0;
                var communityText = commTask.Result;
                if (communityText is { Length: > 2 })
                {
                    try
                    {
                        PortWatchParser.ParseCommunity(communityText, next);
                        SaveCache(CommunityFile, communityText);
                        okCount++;
                    }
                    catch { /* 保留上一次的值 */ }
                }

                var samplesText = smpTask.Result;
                if (samplesText is { Length: > 2 })
                {
                    try
                    {
                        PortWatchParser.ParseSamples(samplesText, next);
                        SaveCache(SamplesFile, samplesText);
                        okCount++;
                    }
                    catch { /* 保留上一次的值 */ }
                }

                var siteStatsText = siteStatsTask?.Result;
                if (siteStatsText is { Length: > 2 })
                {
                    try
                    {
                        var parsed = PortWatchParser.ParseSiteStats(siteStatsText);
                        if (parsed is not null)
                        {
                            next.SiteStats = parsed;
                            SaveCache(SiteStatsFile, siteStatsText);
                            okCount++;
                        }
                    }
                    catch { /* 保留上一次的值 */ }
                }

                // Even one success counts; any source that failed keeps the values copied from the
                // previous snapshot.
                if (okCount > 0)
                {
                    _lastDataFetch = now;
                    next.UpdatedAt = now;
                    next.FromCache = false;
                    next.LastError = string.Empty;
                }
                else
                {
                    // When all three fail, previous data stays, _lastDataFetch is not advanced,
                    // and the next tick tries again.
                    next.LastError = "offline";
                }

                // Set after every data round so the host sees the new UpdatedAt or LastError even
                // when no values changed.
                changed = true;
            }

            if (changed)
            {
                _snapshot = next;
                _onUpdated();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { LauncherLog.Write("widgets", "PortWatch 数据拉取失败：" + ex.Message); }
        finally { _fetchGate.Release(); }
    }

    private Task<string?> FetchTextAsync(HttpClient client, string path, CancellationToken ct)
    {
        return FetchAbsoluteTextAsync(client, BaseUrl + path, ct);
    }

    private static async Task<string?> FetchAbsoluteTextAsync(HttpClient client, string url, CancellationToken ct)
    {
        try
        {
            // The linked source adds a 12-second per-request limit on top of the loop's
            // cancellation; a timeout, a non-success status or any other failure returns null,
            // which callers treat like empty text.
            using var reqCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            reqCts.CancelAfter(TimeSpan.FromSeconds(12));
            using var response = await client.GetAsync(url, reqCts.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return null;
            return await response.Content.ReadAsStringAsync(reqCts.Token).ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>读取一份磁盘缓存（不存在或读取异常则返回 false）。</summary>
    private static bool TryReadCache(string fileName, out string? content)
    {
        // content is set even when returning false; callers read it only after a true result.
        content = string.Empty;
        try
        {
            var path = Path.Combine(CacheDir, fileName);
            if (!File.Exists(path))
                return false;
            content = File.ReadAllText(path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>原子写入一份磁盘缓存（写失败静默忽略，绝不向上抛）。
    /// 以 <see cref="LauncherPaths.DataDir"/> 本地路径为准，不使用工作目录相对路径。</summary>
    private static void SaveCache(string fileName, string content)
    {
        string? tmp = null;
        try
        {
            var dir = CacheDir;
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, fileName);
            // Each write gets its own temporary file next to the target, so a failed write never
            // touches the existing cache file.
            tmp = $"{path}.{Guid.NewGuid():N}.tmp";
            File.WriteAllText(tmp, content);
            // 先写临时文件再覆盖式移动，避免留下写了一半的缓存。
            File.Move(tmp, path, overwrite: true);
            // Clearing tmp marks the move as done so the finally block does not delete the new
            // cache.
            tmp = null;
        }
        catch
        {
            // 缓存仅作加速，目录不可写绝不影响主功能。
        }
        finally
        {
            // Reached with a path only when the write or the move failed after the name was
            // chosen.
            if (tmp is not null)
            {
                try { File.Delete(tmp); }
                catch { /* 已移走或尚未创建 */ }
            }
        }
    }

    /// <summary>
    /// The build lists are copied into new lists, while the LabSamples and SiteStats objects are
    /// shared with the source snapshot, not copied.
    /// </summary>
    private static PortWatchSnapshot CloneBase(PortWatchSnapshot src) => new()
    {
        UpdatedAt = src.UpdatedAt,
        LiveViewers = src.LiveViewers,
        TotalTesters = src.TotalTesters,
        TotalReports = src.TotalReports,
        TopBuilds = [.. src.TopBuilds],
        AllBuilds = [.. src.AllBuilds],
        LabSamples = src.LabSamples,
        SiteStats = src.SiteStats,
        LastError = src.LastError,
        FromCache = src.FromCache,
    };

    /// <summary>
    /// Cancelling ends RunLoopAsync through OperationCanceledException, which it swallows.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
        _fetchGate.Dispose();
    }
}

/// <summary>
/// UpdatedAt stays null until a data round succeeds; FromCache is true after a cache load and
/// cleared by a successful fetch; LastError holds "offline" after a data round in which every
/// source failed.
/// </summary>
internal sealed class PortWatchSnapshot
{
    public DateTimeOffset? UpdatedAt { get; set; }
    public int? LiveViewers { get; set; }

    public int TotalTesters { get; set; }
    public int TotalReports { get; set; }
    public List<PlayabilityBuildEntry> TopBuilds { get; set; } = [];
    public List<PlayabilityBuildEntry> AllBuilds { get; set; } = [];
    public LabSamplesData? LabSamples { get; set; }
    public SiteStatsSnapshot? SiteStats { get; set; }

    public string LastError { get; set; } = string.Empty;
    public bool FromCache { get; set; }
}

internal sealed class PlayabilityBuildEntry
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Repo { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Reached { get; set; } = string.Empty;
    public double Score { get; set; }
    public double? Fps { get; set; }
    public int Testers { get; set; }
}

internal sealed class LabSamplesData
{
    public List<string> Gpus { get; set; } = [];
    public List<LabBuildSamples> Builds { get; set; } = [];
}

internal sealed class LabBuildSamples
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public List<(int Gpu, double Fps, double? Low1)> Points { get; set; } = [];
}

internal sealed class RepoFpsEstimate
{
    public string SelectedRepo { get; set; } = string.Empty;
    public string DetectedGpu { get; set; } = string.Empty;
    public string MatchedGpu { get; set; } = string.Empty;
    public string MatchedBuildName { get; set; } = string.Empty;
    public double? MedianFps { get; set; }
    public double? MedianLow1 { get; set; }
    public int SampleCount { get; set; }
    public int TestersCount { get; set; }

    /// <summary>
    /// True exactly when MedianFps has a value, whatever SampleCount or TestersCount hold.
    /// </summary>
    public bool HasData => MedianFps.HasValue;
}

internal sealed class PortWatchFpsSource : IFpsEstimateSource
{
    private readonly Func<PortWatchSnapshot> _snapshot;

    /// <summary>传入当前快照的访问器（快照刷新后估算自动跟进）。</summary>
    public PortWatchFpsSource(Func<PortWatchSnapshot> snapshot) => _snapshot = snapshot;

    public RepoFpsEstimate? TryEstimate(string? selectedRepo, string? gpuName)
    {
        // The delegate is called on every estimate, so it always reads the latest published
        // snapshot.
        return PortWatchParser.EstimateForSelectedRepo(_snapshot(), selectedRepo, gpuName);
    }
}

internal sealed class SiteStatsSnapshot
{
    public int TotalDevices { get; set; }
    public int TotalSamples { get; set; }
    public int StarScouts { get; set; }
    public List<SiteRepoStatsEntry> Repos { get; set; } = [];
}

internal sealed class SiteRepoStatsEntry
{
    public string Repo { get; set; } = string.Empty;
    public string Build { get; set; } = string.Empty;
    public double? AvgFps { get; set; }
    public double? Low1Fps { get; set; }
    public double? RefFps { get; set; }
    public double? RefLow1Fps { get; set; }
    public int Samples { get; set; }
    public int Testers { get; set; }
    public List<SiteRepoGpuStatsEntry> ByGpu { get; set; } = [];
}

internal sealed class SiteRepoGpuStatsEntry
{
    public string Gpu { get; set; } = string.Empty;
    public double AvgFps { get; set; }
    public double? Low1Fps { get; set; }
    public int Samples { get; set; }
}

internal sealed class SiteStatsFpsSource : IFpsEstimateSource
{
    private readonly Func<PortWatchSnapshot> _snapshot;

    /// <summary>site-stats/summary 预聚合估算源；从 PortWatchClient 快照取值。</summary>
    public SiteStatsFpsSource(Func<PortWatchSnapshot> snapshot) => _snapshot = snapshot;

    public RepoFpsEstimate? TryEstimate(string? selectedRepo, string? gpuName)
    {
        // Uses only the SiteStats part of the snapshot, which is null until a cache load or fetch
        // has parsed it.
        return PortWatchParser.EstimateFromSiteStats(_snapshot().SiteStats, selectedRepo, gpuName);
    }
}
