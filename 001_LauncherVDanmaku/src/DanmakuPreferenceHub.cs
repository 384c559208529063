/*
 * Caches the signed-in account's appearance preferences, a color and rank tags, that it reads and
 * writes through DanmakuActions. Reads reuse a snapshot for 15 seconds, and concurrent callers
 * share one in-flight request. A successful save updates the snapshot at once, and a retryable
 * failed save is held as a single pending write for FlushPendingAsync or RefreshBeforeSendAsync to
 * send again. All shared fields are read and written under _gate, while network calls are awaited
 * outside it. Changed is raised outside the lock whenever a local write lands or a server read
 * brings a different selection.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LauncherVI.Plugins;

namespace LauncherV.Danmaku;

/// <summary>
/// 账号外观偏好的唯一枢纽。
/// 读取、缓存、写回、失败补发和「带着当前这笔取数据」全走这里。
/// 三处互不知道的读者（管理员面板的颜色行、个人页的颜色行、弹幕批次的挂标）
/// 都来问这一件斋，谁也不用去猜另外两处的状态。
/// </summary>
internal sealed partial class DanmakuPreferenceHub
{
    /// <summary>远端快照的有效期（秒）。过了就算「陈旧」，读之前先问一次服务器，问不通沿用本地。</summary>
    internal const int CacheTtlSeconds = 15;
    /// <summary>
    /// Compared against Environment.TickCount64 differences: 15 seconds becomes 15000 ms.
    /// </summary>
    private const int CacheTtlMs = CacheTtlSeconds * 1000;

    private readonly DanmakuActions _actions;
    private readonly IPluginLog _log;
    private readonly object _gate = new();

    private DanmakuPreferencesResult? _snapshot;
    /// <summary>
    /// A TickCount64 reading in milliseconds. It is 0 after Invalidate, but a null snapshot already
    /// counts as stale.
    /// </summary>
    private long _fetchedAtMs;
    /// <summary>
    /// Invalidate bumps the generation. Each fetch and save carries the generation it started
    /// under, and ApplyRemote, MarkLocal and QueuePending drop the result if it has since moved on.
    /// </summary>
    private int _generation;
    /// <summary>
    /// The read that later callers join instead of sending their own request. AwaitFlightAsync
    /// clears it when the read finishes, and Invalidate clears it too.
    /// </summary>
    private Task<DanmakuPreferencesResult>? _inFlight;
    /// <summary>
    /// Holds at most one write waiting to be resent.
    /// </summary>
    private PendingWrite? _pending;

    internal DanmakuPreferenceHub(DanmakuActions actions, IPluginLog log)
    {
        _actions = actions;
        _log = log;
    }

    /// <summary>快照换了一笔（本地改 / 远端新推 / 补发成功）。桌面只认这一条。</summary>
    internal event EventHandler<DanmakuPreferenceChangedEventArgs>? Changed;

    /// <summary>当前缓存（没有就 null）。只读不发起网络。</summary>
    internal DanmakuPreferencesResult? Snapshot { get { lock (_gate) return _snapshot; } }

    /// <summary>超过缓存期了吗？</summary>
    internal bool IsStale
    {
        get
        {
            lock (_gate)
            {
                // Example: fetched at 100000 and now 115000 gives a difference of 15000, which is
                // at least 15000, so the snapshot is stale. TickCount64 is monotonic, so changes
                // to the wall clock do not affect this.
                return _snapshot is null || Environment.TickCount64 - _fetchedAtMs >= CacheTtlMs;
            }
        }
    }

    /// <summary>
    /// 换账号 / 退出 / 令牌轮转：一切缓存作废，进行中的那一笔读取的结果也不许写回去。
    /// </summary>
    internal void Invalidate(string reason)
    {
        lock (_gate)
        {
            // A fetch already running still completes, but ApplyRemote sees the old generation and
            // drops it. The next GetAsync starts a fresh read for the new account. Pending is
            // cleared so that the old account's write is never resent.
            _generation++;
            _snapshot = null;
            _fetchedAtMs = 0;
            _inFlight = null;
            _pending = null;
        }
        _log.Info("账号外观偏好缓存已失效：" + reason);
    }

    /// <summary>
    /// 读偏好。默认只在缓存过期时才回源；force=true 无条件回源。
    /// 同一时刻只认一笔进行中的读取——并发的管理员面板和弹幕批次共用它，
    /// 不会各发一个请求互相覆盖、谁后回来就把新的冲掉。
    /// </summary>
    internal Task<DanmakuPreferencesResult> GetAsync(bool force, CancellationToken cancel = default)
    {
        DanmakuPreferencesResult? fresh;
        Task<DanmakuPreferencesResult>? flight;
        lock (_gate)
        {
            // Three outcomes: a fresh cached snapshot is returned without network, otherwise a
            // read in flight is joined, otherwise a new one starts under the current generation.
            // force=true skips the cache but still joins a read already in flight.
            fresh = !force && _snapshot is { } cached && Environment.TickCount64 - _fetchedAtMs < CacheTtlMs
                ? cached
                : null;
            flight = fresh is null ? _inFlight : null;
            if (fresh is null && flight is null)
            {
                // The caller that starts the fetch supplies its token, so cancelling it cancels
                // the shared read for everyone who joined.
                flight = FetchAsync(_generation, cancel);
                _inFlight = flight;
            }
        }
        // flight is non-null here because it was either joined or just created.
        return fresh is not null ? Task.FromResult(fresh) : AwaitFlightAsync(flight!);
    }

    private async Task<DanmakuPreferencesResult> AwaitFlightAsync(Task<DanmakuPreferencesResult> flight)
    {
        try
        {
            return await flight.ConfigureAwait(false);
        }
        finally
        {
            lock (_gate)
            {
                // Each awaiter runs this block, and only the first one clears the field. The
                // ReferenceEquals check keeps an older read from wiping a newer flight started
                // after Invalidate. Failed results are never cached, so the next GetAsync tries
                // again.
                if (ReferenceEquals(_inFlight, flight)) _inFlight = null;
            }
        }
    }

    private async Task<DanmakuPreferencesResult> FetchAsync(int generation, CancellationToken cancel)
    {
        DanmakuPreferencesResult result;
        try
        {
            result = await _actions.GetPreferencesAsync(cancel).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _log.Warn("读取账号外观偏好异常（" + error.GetType().Name + "）：" + error.Message);
            return new DanmakuPreferencesResult(false, Array.Empty<string>(), Array.Empty<string>(),
                Array.Empty<string>(), "default", null, "读取账号外观偏好异常");
        }
        if (!result.Ok)
        {
            _log.Info("读取账号外观偏好失败：" + result.Detail);
            return result;
        }
        // Only a successful read reaches the snapshot.
        ApplyRemote(result, generation);
        return result;
    }

    private void ApplyRemote(DanmakuPreferencesResult result, int generation)
    {
        DanmakuPreferencesResult? previous;
        lock (_gate)
        {
            // 上一笔写到一半作废了（换了账号）——拿着上一个账号的值覆盖新账号，那才真是事故。
            if (generation != _generation) return;
            previous = _snapshot;
            _snapshot = result;
            _fetchedAtMs = Environment.TickCount64;
        }
        // Only color and tags are compared. A refresh that returns the same selection just renews
        // the timestamp without raising Changed, while the first read or a different selection
        // raises it with Server origin.
        if (previous is not null && SameSelection(previous, result))
        {
            _log.Info($"账号外观偏好已同步（颜色 {result.SelectedColor} · 标签 {DescribeTags(result.SelectedRankTags)}）");
        }
        else
        {
            _log.Info($"账号外观偏好已读取（颜色 {result.SelectedColor} · 标签 {DescribeTags(result.SelectedRankTags)}）");
            RaiseChanged(new DanmakuPreferenceChangedEventArgs(result, DanmakuPreferenceChangeOrigin.Server));
        }
    }

    /// <summary>
    /// 写偏好。成功即在这里就地变快照，不会把刚点选的那笔冲回去；
    /// 可重试失败排队，之后补发。
    /// </summary>
    internal async Task<DanmakuPreferencesSaveResult> SaveAsync(
        string color, IReadOnlyList<string>? rankTags, CancellationToken cancel = default)
    {
        // A signed-out call fails at once and is never queued.
        if (!_actions.IsSignedIn) return new DanmakuPreferencesSaveResult(false, DanmakuLocale.PreferenceSignInRequired(null));
        int generation;
        // Captured before the await so that an account switch during the request can be detected
        // afterwards.
        lock (_gate) generation = _generation;
        DanmakuPreferencesSaveResult result;
        try
        {
            result = await _actions.SavePreferencesAsync(color, rankTags, cancel).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _log.Warn("保存账号外观偏好异常（" + error.GetType().Name + "）：" + error.Message);
            return new DanmakuPreferencesSaveResult(false, "保存账号外观偏好异常") { Retryable = true };
        }
        if (result.Ok)
        {
            // The snapshot takes the values the server reports as saved, not the arguments.
            // Because this newer write succeeded, any older queued write is dropped.
            MarkLocal(result.SavedColor, result.SavedRankTags, generation);
            ClearPending("已同步到账号");
            return result;
        }
        // Only one pending write is kept. A newer failure replaces the older queued value; a write
        // whose account has switched meanwhile is not queued for the new one.
        if (result.Retryable && QueuePending(color, rankTags, result.Detail, generation))
        {
            // A non-retryable failure is returned unchanged and nothing is queued.
            return result with { Queued = true };
        }
        return result;
    }

    /// <summary>补发之前排队的那一笔（没有就什么也不做）。</summary>
    internal async Task<bool> FlushPendingAsync(CancellationToken cancel = default)
    {
        PendingWrite pending;
        int generation;
        lock (_gate)
        {
            // The queued write stays in _pending while the request runs. It is removed only on
            // success or on a non-retryable failure, so a retryable failure leaves it for the next
            // flush.
            if (_pending is not { } queued || !_actions.IsSignedIn) return false;
            pending = queued;
            generation = _generation;
        }
        DanmakuPreferencesSaveResult result;
        try
        {
            result = await _actions.SavePreferencesAsync(pending.Color, pending.RankTags, cancel).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _log.Warn("补发账号外观偏好异常（" + error.GetType().Name + "）：" + error.Message);
            return false;
        }
        if (result.Ok)
        {
            MarkLocal(result.SavedColor, result.SavedRankTags, generation);
            ClearPending("排队的那一笔已补发");
            return true;
        }
        if (!result.Retryable)
        {
            // 校验拒绝重试也不会变好——扔掉，别永远卡在那里。
            ClearPending("补发失败且不可重试：" + result.Detail);
        }
        return false;
    }

    /// <summary>
    /// 发一笔弹幕之前的临阵刷新：未登录或读取失败都返回 false，调用方照常放行；
    /// 服务器承认的值才允许改变即将发送的标记。
    /// </summary>
    internal async Task<bool> RefreshBeforeSendAsync(CancellationToken cancel = default)
    {
        if (!_actions.IsSignedIn) return false;
        // The pending write is flushed before the read so that a forced read can see the value
        // just sent. A flush that fails does not stop the steps after it.
        if (HasPendingWrite) await FlushPendingAsync(cancel).ConfigureAwait(false);
        // A fresh cache returns true without any network call.
        if (!IsStale) return true;
        var result = await GetAsync(force: true, cancel).ConfigureAwait(false);
        // On failure the snapshot is left as it was, and the caller keeps the last value it read.
        if (!result.Ok) _log.Info("发送前刷新账号外观失败（" + result.Detail + "）：沿用上一次读到的值");
        return result.Ok;
    }

    private void MarkLocal(string color, IReadOnlyList<string>? rankTags, int generation)
    {
        DanmakuPreferencesResult updated;
        lock (_gate)
        {
            // As in ApplyRemote, a write that finishes after an account switch is the old account's.
            if (generation != _generation) return;
            var current = _snapshot;
            // A blank color becomes "default" and any other color is trimmed, so " red " becomes
            // "red".
            var normalized = string.IsNullOrWhiteSpace(color) ? "default" : color.Trim();
            // With no snapshot, a new one is built whose available colors list holds only the
            // chosen color and whose other lists are empty. Otherwise the existing lists are kept
            // and only the selection changes. The timestamp reset makes the result count as fresh
            // for 15 seconds.
            updated = current is null
                ? new DanmakuPreferencesResult(true, new[] { normalized }, Array.Empty<string>(),
                    Array.Empty<string>(), normalized, rankTags, string.Empty)
                : current with { Ok = true, SelectedColor = normalized, SelectedRankTags = rankTags, Detail = string.Empty };
            _snapshot = updated;
            _fetchedAtMs = Environment.TickCount64;
        }
        // Unlike ApplyRemote, this raises Changed even when the selection did not change, always
        // with Local origin.
        RaiseChanged(new DanmakuPreferenceChangedEventArgs(updated, DanmakuPreferenceChangeOrigin.Local));
    }

    /// <summary>有一笔没同步上去、等着补发的写入。</summary>
    internal bool HasPendingWrite { get { lock (_gate) return _pending is not null; } }

    private void ClearPending(string reason)
    {
        bool had;
        lock (_gate)
        {
            had = _pending is not null;
            _pending = null;
        }
        // Logs only when a write was actually removed.
        if (had) _log.Info("排队的账号外观偏好已清除：" + reason);
    }

    private bool QueuePending(string color, IReadOnlyList<string>? rankTags, string reason, int generation)
    {
        lock (_gate)
        {
            if (generation != _generation) return false;
            // Uses the same color normalization as MarkLocal. The tags are copied into a new list,
            // so the caller changing its own list afterwards does not alter the queued write. Null
            // stays null, which is distinct from an empty list.
            _pending = new PendingWrite(
                string.IsNullOrWhiteSpace(color) ? "default" : color.Trim(),
                rankTags is null ? null : new List<string>(rankTags));
        }
        _log.Warn("保存账号外观偏好没成功（" + reason + "）：这一笔已排队，恢复后自动同步");
        return true;
    }

    private void RaiseChanged(DanmakuPreferenceChangedEventArgs args)
    {
        try
        {
            // Runs outside the lock. Because the awaits use ConfigureAwait(false), handlers may
            // run on a thread-pool thread.
            Changed?.Invoke(this, args);
        }
        catch (Exception error)
        {
            // 观察者自己的故障不许串进写入路径——缓存和服务器那边已经是新的了。
            _log.Warn("账号外观偏好变更通知失败（" + error.GetType().Name + "）：" + error.Message);
        }
    }

    /// <summary>
    /// Ordinal and case-sensitive. Tags are compared in order, so ["a","b"] and ["b","a"] count as
    /// different.
    /// </summary>
    private static bool SameSelection(DanmakuPreferencesResult left, DanmakuPreferencesResult right) =>
        string.Equals(left.SelectedColor, right.SelectedColor, StringComparison.Ordinal)
        && SameTags(left.SelectedRankTags, right.SelectedRankTags);

    private static bool SameTags(IReadOnlyList<string>? left, IReadOnlyList<string>? right)
    {
        // Null equals only null. An empty list is a different selection.
        if (left is null || right is null) return left is null && right is null;
        if (left.Count != right.Count) return false;
        for (var index = 0; index < left.Count; index++)
        {
            if (!string.Equals(left[index], right[index], StringComparison.Ordinal)) return false;
        }
        return true;
    }

    /// <summary>
    /// Null gives "自动档", an empty list gives "不挂", and ["a","b"] gives "a+b".
    /// </summary>
    private static string DescribeTags(IReadOnlyList<string>? tags) =>
        tags is null ? "自动档" : tags.Count == 0 ? "不挂" : string.Join('+', tags);

    private readonly record struct PendingWrite(string Color, IReadOnlyList<string>? RankTags);
}

/// <summary>偏好快照的变更通知。Origin 说明这一笔来自本地写入还是服务器。</summary>
internal sealed class DanmakuPreferenceChangedEventArgs : EventArgs
{
    internal DanmakuPreferenceChangedEventArgs(DanmakuPreferencesResult preferences,
        DanmakuPreferenceChangeOrigin origin)
    {
        Preferences = preferences;
        Origin = origin;
    }

    internal DanmakuPreferencesResult Preferences { get; }

    internal DanmakuPreferenceChangeOrigin Origin { get; }
}
