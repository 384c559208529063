/*
 * Keeps a moderator's review queue live by reading a server-sent event stream, and falls back to
 * polling when streaming can't work. Start creates a cancellation source under _gate and runs
 * RunAsync on a background task. RunAsync calls ReadOnceAsync for each connection, waits between
 * attempts, and raises ReviewArrived for each word-review frame. Failed attempts add to _failures.
 * Three in a row, a missing client, or a 404/405 set _degraded, and RunAsync then hands control to
 * PollLoopAsync for the rest of that run, which raises QueuePolled. Stop cancels the run, and the
 * loop's finally releases _cts only if the source is still its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LauncherVI.Plugins;

namespace LauncherV.Danmaku
{
    /// <summary>
    /// 管理员复核实时订阅。
    ///
    /// <list type="bullet">
    /// <item><b>Streaming</b>：优先。订阅 GET &lt;origin&gt;/api/launcher/danmaku/admin/events（SSE：
    /// 注释行是握手/心跳，`event: word-review` / `event: ready`，`data:` 是 JSON 记录）。
    /// 断线自动重连（3→6→12→30 秒退避）；连续几次连不上就降级。
    /// </item>
    /// <item><b>Polling</b>：降级兜底。SSE 端点缺失（404/405）或连续连不上时退回每 20 秒拉一次
    /// 待复核列表；安静时 60 秒一次。
    /// </item>
    /// </list>
    ///
    /// 401/403 时作废管理身份并停下。
    /// </summary>
    internal sealed class DanmakuModerationStream : IDisposable
    {
        // 连续几次连不上就降级为轮询。
        private const int DegradeAfterFailures = 3;

        // 单帧数据上限；超过就丢弃这一帧，不为救单帧继续吃内存。
        private const int MaxFrameDataChars = 64 * 1024;

        // 轮询只盯第一屏。
        private const int PollLimit = 30;

        // 重连退避序列。上限 30 秒。
        private static readonly TimeSpan[] Backoff =
        {
            TimeSpan.FromSeconds(3),
            TimeSpan.FromSeconds(6),
            TimeSpan.FromSeconds(12),
            TimeSpan.FromSeconds(30),
        };

        // 连着但静悄悄：45 秒没有任何一行（含心跳）就假死——强制重连，别挂着一根死流装没事。
        private static readonly TimeSpan ReadIdleTimeout = TimeSpan.FromSeconds(45);

        /// <summary>
        /// Each poll round picks between these two intervals by asking _quiet. PollQuiet is also
        /// the 429 wait when the server sends no Retry-After delta.
        /// </summary>
        private static readonly TimeSpan PollActive = TimeSpan.FromSeconds(20);
        private static readonly TimeSpan PollQuiet = TimeSpan.FromSeconds(60);

        private readonly DanmakuActions _actions;
        private readonly IPluginAccount _account;
        private readonly IPluginLog _log;
        /// <summary>
        /// Asked once per poll round. True selects the 60-second interval instead of 20 seconds.
        /// </summary>
        private readonly Func<bool> _quiet;

        /// <summary>
        /// Guards _cts. A non-null _cts means some background loop owns the current run.
        /// </summary>
        private readonly object _gate = new();
        /// <summary>
        /// Each Start creates a new source and passes it to RunAsync. RunAsync compares against it
        /// so a finished old loop never clears a newer run.
        /// </summary>
        private CancellationTokenSource? _cts;
        private Task _loop = Task.CompletedTask;
        /// <summary>
        /// Counts connection attempts that got no data. It is reset by a ready frame, a successful
        /// poll, Degrade, Start and Stop.
        /// </summary>
        private int _failures;
        /// <summary>
        /// Once set during a run, the run stays on polling. Only Start or Stop clears it, so
        /// streaming is tried again only after a restart.
        /// </summary>
        private bool _degraded;
        private DanmakuModerationStreamMode _mode = DanmakuModerationStreamMode.Idle;
        private volatile bool _disposed;

        internal DanmakuModerationStream(
            DanmakuActions actions,
            IPluginAccount account,
            IPluginLog log,
            Func<bool> quiet)
        {
            _actions = actions;
            _account = account;
            _log = log;
            _quiet = quiet;
        }

        /// <summary>收到一条复核任务推送。在订阅线程上触发；接收方自己上 UI 线程刷新。</summary>
        internal event Action<DanmakuWordReview>? ReviewArrived;

        /// <summary>轮询拿到了一屏复核队列。在轮询线程上触发；接收方自己上 UI 线程刷新。</summary>
        internal event Action<IReadOnlyList<DanmakuWordReview>>? QueuePolled;

        /// <summary>形态变了。在后台线程上触发；接收方自己上 UI 线程刷新。</summary>
        internal event Action<DanmakuModerationStreamMode>? ModeChanged;

        /// <summary>当前形态。</summary>
        internal DanmakuModerationStreamMode Mode => _mode;

        /// <summary>后台循环是否在跑。</summary>
        internal bool IsRunning
        {
            get { lock (_gate) return _cts is not null; }
        }

        /// <summary>开始订阅。</summary>
        internal void Start()
        {
            lock (_gate)
            {
                // Does nothing after dispose or while a run exists, so calling Start twice never
                // spawns two loops.
                if (_disposed || _cts is not null) return;
                _failures = 0;
                _degraded = false;
                var cts = new CancellationTokenSource();
                _cts = cts;
                try
                {
                    // Cancellation reaches RunAsync through cts, not through Task.Run. If
                    // scheduling throws, _cts is cleared so a later Start can try again.
                    _loop = Task.Run(() => RunAsync(cts), CancellationToken.None);
                }
                catch (Exception ex) when (ex is InvalidOperationException or TaskCanceledException)
                {
                    _cts = null;
                    return;
                }
            }
            _log.Info("人工复核实时订阅：已启动（优先 SSE）");
        }

        /// <summary>停掉订阅/轮询，幂等。</summary>
        internal void Stop(string reason = "")
        {
            CancellationTokenSource? cts;
            lock (_gate)
            {
                // The swap happens under the lock, so only one concurrent Stop sees a non-null
                // source. That caller cancels and logs; the others return early, which makes Stop
                // idempotent.
                cts = _cts;
                _cts = null;
                _degraded = false;
                _failures = 0;
            }
            if (cts is null) return;
            try { cts.Cancel(); } catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException) { }
            // RunAsync's finally also sets Idle, but SetMode ignores a repeat, so ModeChanged
            // fires once.
            SetMode(DanmakuModerationStreamMode.Idle);
            _log.Info(reason.Length > 0 ? $"人工复核实时订阅：已停止（{reason}）" : "人工复核实时订阅：已停止");
        }

        // ------------------------------------------------------------
        // 内部：主循环。
        // ------------------------------------------------------------

        private async Task RunAsync(CancellationTokenSource cts)
        {
            // attempt indexes Backoff and is tracked separately from _failures. Any attempt that
            // saw data sends it back to the first 3-second step.
            var token = cts.Token;
            var attempt = 0;
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // Checked before every attempt: losing sign-in or moderation rights ends the
                    // run without an error.
                    if (_disposed || !_actions.IsSignedIn || !_actions.CanModerate)
                    {
                        break;
                    }

                    if (_degraded)
                    {
                        // Polling runs until it stops itself or is cancelled, and then the whole
                        // run ends.
                        await PollLoopAsync(token).ConfigureAwait(false);
                        break;
                    }

                    SetMode(DanmakuModerationStreamMode.Connecting);
                    bool gotData;
                    try
                    {
                        gotData = await ReadOnceAsync(token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Any other exception counts as an attempt without data, exactly like a
                        // false result.
                        _log.Warn($"人工复核订阅中断：{ex.GetType().Name} — {ex.Message}");
                        gotData = false;
                    }

                    if (token.IsCancellationRequested)
                    {
                        break;
                    }

                    if (gotData)
                    {
                        // 这次连上并收到过数据：重置退避。
                        attempt = 0;
                    }
                    else if (++_failures >= DegradeAfterFailures)
                    {
                        // Degrade reset _failures, and continue skips the backoff, so the next
                        // iteration starts polling at once.
                        Degrade($"连续 {_failures} 次没连上");
                        continue;
                    }

                    // Trace for back-to-back attempts: attempt goes 0,1,2,3,3, so the delays are
                    // 3,6,12,30,30 seconds. The delay also applies after a good connection closes,
                    // so reconnecting always waits at least 3 seconds.
                    var delay = Backoff[Math.Min(attempt, Backoff.Length - 1)];
                    attempt = Math.Min(attempt + 1, Backoff.Length - 1);
                    try
                    {
                        await Task.Delay(delay, token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }
            catch (OperationCanceledException) { }
            finally
            {
                lock (_gate)
                {
                    // If Stop and a new Start happened while this loop was ending, _cts belongs to
                    // the newer loop and must be left alone.
                    if (_cts == cts) _cts = null;
                }
                SetMode(DanmakuModerationStreamMode.Idle);
            }
        }

        private async Task<bool> ReadOnceAsync(CancellationToken token)
        {
            // Each attempt gets its own client and disposes it through owned when the attempt
            // ends.
            var client = _account?.CreateAuthorizedClient();
            if (client is null)
            {
                // Returning false still makes RunAsync count a failure and wait one backoff step
                // before the next iteration starts polling. The same happens for 404/405.
                Degrade("拿不到带账号身份的客户端");
                return false;
            }

            var url = $"{_actions.ConsoleOrigin}/api/launcher/danmaku/admin/events";
            using var owned = client;
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };

            // Linked to the run token. Re-arming CancelAfter before each ReadLineAsync restarts
            // the 45-second idle window on every line.
            using var idleCts = CancellationTokenSource.CreateLinkedTokenSource(token);

            using var response = await owned.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);

            var status = (int)response.StatusCode;
            if (status is 404 or 405)
            {
                Degrade($"服务端没有管理实时接口（HTTP {status}）");
                return false;
            }
            if (status is 401 or 403)
            {
                // 当前账号不是管理员：作废管理身份并停下。
                _actions.InvalidateModeration($"管理实时订阅被拒（HTTP {status}）");
                // RunAsync counts this as a failure and sets Connecting again if it loops.
                SetMode(DanmakuModerationStreamMode.Idle);
                return false;
            }
            if (status == 429)
            {
                // 限流：安静等这一窗过去再重连。
                var wait = response.Headers.RetryAfter?.Delta ?? PollQuiet;
                _log.Info($"管理实时订阅被限流（429）：{(int)wait.TotalSeconds} 秒后再试");
                try { await Task.Delay(wait, token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return false; }
                return true; // 不算失败——只是在等
            }
            if (!response.IsSuccessStatusCode)
            {
                _log.Warn($"管理实时订阅握手失败：HTTP {status} {response.ReasonPhrase}");
                return false;
            }

            _log.Info($"已连接人工复核实时订阅：{url} · HTTP {status}");
            using var body = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            using var reader = new StreamReader(body, Encoding.UTF8, false, 4096, leaveOpen: false);

            var data = new StringBuilder();
            var hasData = false;
            var frameOversized = false;
            string? eventName = null;
            var gotData = false;
            var firstLine = true;
            while (!token.IsCancellationRequested)
            {
                idleCts.CancelAfter(ReadIdleTimeout);
                string? line;
                try
                {
                    line = await reader.ReadLineAsync(idleCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    _log.Warn($"管理实时订阅 {ReadIdleTimeout.TotalSeconds:0} 秒没有数据或心跳，主动重连");
                    break;
                }

                if (line is null)
                {
                    _log.Info("管理实时订阅被服务端关闭");
                    break;
                }

                if (firstLine)
                {
                    firstLine = false;
                    // SSE 规范：首行开头的 UTF-8 BOM 去掉
                    if (line.Length > 0 && line[0] == '\uFEFF') line = line[1..];
                }

                // A blank line ends a frame. Frames with no data, frames that were too large,
                // unnamed frames and unknown event names are all dropped.
                if (line.Length == 0)
                {
                    // 帧边界
                    if (hasData && !frameOversized)
                    {
                        switch (eventName)
                        {
                            case "word-review":
                                DispatchWordReview(data.ToString());
                                gotData = true;
                                break;
                            // Only ready resets _failures and switches to Streaming. A connection
                            // that sends nothing but heartbeats stays in Connecting.
                            case "ready":
                                gotData = true;
                                _failures = 0;
                                SetMode(DanmakuModerationStreamMode.Streaming);
                                break;
                        }
                    }
                    eventName = null;
                    data.Clear();
                    hasData = false;
                    frameOversized = false;
                    continue;
                }

                // A comment line still marks the attempt as having data, so an open connection
                // carrying only heartbeats never counts as a failure.
                if (line[0] == ':')
                {
                    // 注释行：握手 / 心跳，证明流还通着。
                    gotData = true;
                    continue;
                }

                // Example: "data: {}" gives field "data" and value "{}". A bare "data" gives an
                // empty value. "data:x:y" splits only at the first colon, giving "x:y".
                var colon = line.IndexOf(':');
                var field = colon < 0 ? line : line[..colon];
                var value = colon < 0 ? string.Empty : line[(colon + 1)..];
                if (value.StartsWith(' ')) value = value[1..]; // SSE 规范：冒号后第一个空格去掉

                // Other fields, such as id or retry, are ignored.
                switch (field)
                {
                    case "event":
                        eventName = value;
                        break;
                    case "data":
                        if (frameOversized) break;
                        // The +1 covers the newline used to join lines. Example: with 65,000 chars
                        // buffered, a 600-char line makes 65,601, which exceeds 65,536. The frame
                        // is then discarded, and its later data lines are skipped until the blank
                        // line.
                        if (data.Length + value.Length + 1 > MaxFrameDataChars)
                        {
                            frameOversized = true;
                            data.Clear();
                            _log.Warn("管理实时订阅单帧数据超限，已丢弃");
                        }
                        else
                        {
                            // Several data lines in one frame are joined with newlines before
                            // dispatch.
                            if (hasData) data.Append('\n');
                            data.Append(value);
                            hasData = true;
                        }
                        break;
                }
            }
            // False only when the stream ended before any comment, ready or word-review line
            // arrived. RunAsync counts that as a failed attempt.
            return gotData;
        }

        private void DispatchWordReview(string payload)
        {
            // Copies the handler so the null check and the call see the same delegate.
            var cb = ReviewArrived;
            if (payload.Length == 0 || cb is null) return;
            try
            {
                // Bad JSON or an unrecognised record skips only this frame; the stream keeps
                // reading.
                using var doc = JsonDocument.Parse(payload);
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return;
                if (!DanmakuWordReview.TryParse(doc.RootElement, out var record) || record is null)
                {
                    _log.Warn("人工复核推送解析失败，已跳过（字段不认识）");
                    return;
                }
                cb(record);
            }
            catch (JsonException)
            {
                _log.Warn("人工复核推送不是合法 JSON，已跳过");
            }
            catch (Exception ex) when (ex is InvalidOperationException)
            {
            }
        }

        private void Degrade(string reason)
        {
            // Only the first call logs and switches mode; later calls return at once.
            if (_degraded) return;
            _degraded = true;
            _failures = 0;
            _log.Info($"人工复核实时订阅降级为轮询（{reason}）");
            SetMode(DanmakuModerationStreamMode.Polling);
        }

        private async Task PollLoopAsync(CancellationToken token)
        {
            SetMode(DanmakuModerationStreamMode.Polling);
            while (!token.IsCancellationRequested)
            {
                if (_disposed || !_actions.IsSignedIn || !_actions.CanModerate)
                {
                    break;
                }

                var page = await _actions.ListWordReviewsAsync(
                        "pending", PollLimit, null, token)
                    .ConfigureAwait(false);
                if (token.IsCancellationRequested)
                {
                    break;
                }

                switch (page.Outcome)
                {
                    case DanmakuAdminOutcome.Ok:
                        _failures = 0;
                        // An InvalidOperationException thrown by a handler is swallowed, so
                        // polling continues.
                        try { QueuePolled?.Invoke(page.Records); }
                        catch (Exception ex) when (ex is InvalidOperationException)
                        {
                        }
                        break;
                    case DanmakuAdminOutcome.NotDeployed:
                        // 服务端端点消失：别空转——停在 Idle。
                        _log.Info("管理接口未开放：暂停复核轮询（打开管理面板时会按需拉一次）");
                        // Returns without another request. Polling resumes only after a later
                        // Start.
                        SetMode(DanmakuModerationStreamMode.Idle);
                        return;
                    case DanmakuAdminOutcome.Unauthorized:
                    case DanmakuAdminOutcome.NotPermitted:
                        // 当前账号不是管理员：作废管理身份并停下。
                        _actions.InvalidateModeration("复核轮询被拒：" + page.Detail);
                        SetMode(DanmakuModerationStreamMode.Idle);
                        return;
                    case DanmakuAdminOutcome.Unavailable:
                    case DanmakuAdminOutcome.Offline:
                        // Repeated failures here are only counted and logged; polling keeps its
                        // normal interval and never stops for them.
                        _log.Warn($"复核轮询失败（第 {++_failures} 次）：{page.Detail}");
                        break;
                    default:
                        // 记一行，这一轮丢掉。
                        _log.Warn($"复核轮询失败：{page.Detail}");
                        break;
                }

                var wait = _quiet() ? PollQuiet : PollActive;
                try
                {
                    await Task.Delay(wait, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
            // Reached on cancellation or when rights are lost. Returns taken from inside the
            // switch set Idle themselves.
            SetMode(DanmakuModerationStreamMode.Idle);
        }

        private void SetMode(DanmakuModerationStreamMode mode)
        {
            // Repeated modes are suppressed. Exceptions from a handler other than
            // InvalidOperationException reach whichever thread called SetMode.
            if (_mode == mode) return;
            _mode = mode;
            try { ModeChanged?.Invoke(mode); }
            catch (Exception ex) when (ex is InvalidOperationException)
            {
            }
        }

        public void Dispose()
        {
            // A second Dispose does nothing. _disposed is set before Stop, so a later Start
            // refuses, and a running loop exits at its next check.
            if (_disposed) return;
            _disposed = true;
            Stop("插件关闭");
            // Cleared after Stop, so events the loop raises while winding down find no subscriber.
            ReviewArrived = null;
            QueuePolled = null;
            ModeChanged = null;
        }
    }
}
