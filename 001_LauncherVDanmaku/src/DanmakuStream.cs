/*
 * Keeps one long-lived server-sent-events GET open against the URL the supplied delegate returns,
 * splits the text/event-stream lines into frames, and turns each frame into a typed event. Start
 * launches RunAsync on the thread pool. RunAsync calls ReadOnceAsync once per connection and, when
 * a connection ends, waits out a growing backoff; network-change notifications or Dispose can cut
 * that wait short through the shared _backoffWakeup source. ReadOnceAsync assembles frames and
 * passes them to Dispatch, which sends named events to the Raise* parsers and unnamed ones to
 * DanmakuMessage.TryParse. The last event id, the clock offset and the counters are kept across
 * reconnects, and Dispose cancels everything and detaches every subscriber.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LauncherVI.Plugins;

namespace LauncherV.Danmaku
{
    /// <summary>
    /// 长连 SSE 订阅弹幕流。
    /// </summary>
    internal sealed partial class DanmakuStream : System.IDisposable
    {
        private readonly IPluginLog _log;
        private readonly IHttpAccess _http;
        /// <summary>
        /// Called again on every connection attempt, so a changed URL takes effect at the next
        /// reconnect.
        /// </summary>
        private readonly Func<string> _url;
        /// <summary>
        /// Cancellation source of the backoff wait now in progress, or null when no wait is
        /// running; it is read and written only under _lifecycleGate, so WakeReconnect and Dispose
        /// can end the wait early.
        /// </summary>
        private CancellationTokenSource _backoffWakeup;
        private bool _networkSubscribed;
        /// <summary>
        /// Volatile because SetPaused may run on a different thread from the read loop that checks
        /// the flag in Dispatch.
        /// </summary>
        private volatile bool _paused;
        /// <summary>
        /// Number of danmaku messages delivered; it is updated with Interlocked and kept across
        /// reconnects.
        /// </summary>
        private int _received;
        private int _skippedWhilePaused;
        /// <summary>
        /// Last id field seen; it is sent as Last-Event-ID on the next connection and kept across
        /// reconnects.
        /// </summary>
        private string _lastEventId;
        private bool _retryHintLogged;
        /// <summary>
        /// Server Date minus local UTC time, in milliseconds, measured at each handshake; the value
        /// is positive when the server clock is ahead.
        /// </summary>
        private long _serverClockOffsetMs;
        private volatile bool _disposed;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly object _lifecycleGate = new object();
        /// <summary>
        /// Starts as a completed task, so the IsCompleted check in Start lets the first call
        /// through.
        /// </summary>
        private Task _loop = Task.CompletedTask;
        /// <summary>
        /// Last availability payload; it is compared only so the same state is not logged twice.
        /// </summary>
        private string _availability = string.Empty;

        internal DanmakuStream(IPluginLog log, IHttpAccess http, Func<string> url)
        {
            _log = log;
            _http = http;
            _url = url;
        }

        internal event Action<DanmakuMessage> Received;
        internal event Action<DanmakuLikeCount> LikeReceived;
        internal event Action<DanmakuThinkingState> ThinkingChanged;
        internal event Action<string> Removed;
        internal event Action<bool> AvailabilityChanged;
        internal event Action<bool> ConnectionChanged;
        internal event Action<DanmakuMuteState> MuteChanged;
        internal int ReceivedCount => Volatile.Read(in _received);

        internal void Start()
        {
            lock (_lifecycleGate)
            {
                // Does nothing after Dispose or while an earlier loop is still running, so at most
                // one read loop exists per instance.
                if (_disposed || !_loop.IsCompleted) return;
                // NetworkChange events are static, so the handlers are attached once and the flag
                // records it for Dispose to undo; on platforms without them the stream still
                // works, but without early reconnects.
                if (!_networkSubscribed)
                {
                    try
                    {
                        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
                        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
                        _networkSubscribed = true;
                    }
                    catch (System.Exception error) when (error is NetworkInformationException
                        || error is PlatformNotSupportedException)
                    {
                    }
                }
                try
                {
                    // The token is taken from _cts; if _cts has already been disposed, the call
                    // quietly does nothing.
                    _loop = Task.Run(() => RunAsync(_cts.Token));
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs args)
        {
            // Only a change to available triggers a reconnect; going offline leaves the current
            // wait alone.
            if (args.IsAvailable) WakeReconnect();
        }

        private void OnNetworkAddressChanged(object sender, System.EventArgs args) => WakeReconnect();

        private void WakeReconnect()
        {
            CancellationTokenSource wakeup;
            lock (_lifecycleGate)
            {
                if (_disposed) return;
                // The source is read under the lock but cancelled outside it, so callbacks that
                // Cancel runs synchronously never execute while _lifecycleGate is held.
                wakeup = _backoffWakeup;
            }
            try
            {
                wakeup?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // 等待窗口正好结束并释放 wakeup；下一轮会读取新的 CancellationToken。
            }
        }

        private void RaiseConnectionChanged(bool connected)
        {
            // Handler exceptions are logged and swallowed, so a faulty subscriber cannot break the
            // read loop.
            var handler = ConnectionChanged;
            if (handler == null) return;
            try
            {
                handler(connected);
            }
            catch (System.Exception error)
            {
                _log.Error("连接状态投递失败", error);
            }
        }

        /// <summary>
        /// 窗口完全隐藏时只停止解析/投递，连接保持；恢复后继续读取。暂停期间的弹幕
        /// 丢弃不补。
        /// </summary>
        internal void SetPaused(bool paused)
        {
            // Repeating the current value is ignored, so only real changes are logged;
            // _skippedWhilePaused is never reset, so the resume message reports the total since
            // construction.
            if (_paused == paused) return;
            _paused = paused;
            _log.Info(paused
                ? "窗口最小化：暂停解析弹幕，连接保持"
                : $"窗口恢复：继续解析弹幕（期间跳过 {Volatile.Read(in _skippedWhilePaused)} 条）");
        }

        private async Task RunAsync(CancellationToken token)
        {
            // attempt indexes Backoff; it grows with each round that gets no data and returns to 0
            // after a connection that produced data or after a network-change wake.
            var attempt = 0;
            while (!token.IsCancellationRequested)
            {
                var gotData = false;
                try
                {
                    gotData = await ReadOnceAsync(token);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    break;
                }
                catch (System.Exception error)
                {
                    // Any other exception is logged and falls through to the reconnect path, like
                    // a normal disconnect.
                    _log.Warn("弹幕流中断：" + error.GetType().Name + " — " + error.Message);
                }

                if (token.IsCancellationRequested) break;
                // Raised after every ended connection, including a failed handshake that never
                // raised RaiseConnectionChanged(true).
                RaiseConnectionChanged(false);
                if (gotData) attempt = 0;

                // Example: if no data ever arrives, the delays run 1, 2, 4, 8, 15, 25, 25…
                // seconds; attempt stops at 5, the last index, so the counter in the log stops at
                // 5 too.
                var delay = Backoff[System.Math.Min(attempt, Backoff.Length - 1)];
                attempt = System.Math.Min(attempt + 1, Backoff.Length - 1);
                _log.Info($"{delay.TotalSeconds:0} 秒后重连弹幕流（第 {attempt} 次）");
                // A fresh wakeup source for each wait, linked with the shutdown token, so either a
                // network change or Dispose ends the Task.Delay.
                using var wakeup = new CancellationTokenSource();
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, wakeup.Token);
                lock (_lifecycleGate)
                {
                    // Checked under the lock so Dispose cannot miss a wakeup source published
                    // after it took its snapshot.
                    if (_disposed) break;
                    _backoffWakeup = wakeup;
                }
                try
                {
                    await Task.Delay(delay, linked.Token);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    break;
                }
                catch (OperationCanceledException)
                {
                    // Only the wakeup source can have cancelled here, so the network changed; the
                    // next attempt starts at once and uses the shortest backoff afterwards.
                    attempt = 0;
                    _log.Info("检测到网络变化，立即重连弹幕流");
                }
                finally
                {
                    lock (_lifecycleGate)
                    {
                        // Cleared only if it is still this iteration's source; the using
                        // declarations then dispose it, and a WakeReconnect that races with this
                        // gets an ObjectDisposedException, which it ignores.
                        if (ReferenceEquals(_backoffWakeup, wakeup)) _backoffWakeup = null;
                    }
                }
            }
            _log.Info($"已断开弹幕流（本次累计收到 {ReceivedCount} 条）");
        }

        /// <summary>一次连接的读取。返回是否收到过消息或心跳，供退避清零判定。</summary>
        private async Task<bool> ReadOnceAsync(CancellationToken token)
        {
            var url = _url();
            // A new client for each connection, disposed when that connection ends.
            using var client = _http.CreateClient();
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            // 断线续传：携带上次收到的事件 id。
            var lastId = _lastEventId;
            // A null or empty stored id sends no header, so no resume is requested.
            if (lastId != null && lastId.Length > 0) request.Headers.TryAddWithoutValidation("Last-Event-ID", lastId);

            // ResponseHeadersRead returns once the headers arrive; waiting for the whole body
            // would never finish on an endless event stream.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            // A non-success status returns false, so a server that keeps rejecting the handshake
            // keeps climbing the backoff steps.
            if (!response.IsSuccessStatusCode)
            {
                _log.Warn($"弹幕流握手失败：HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
                return false;
            }
            _log.Info($"已连接弹幕流：{url} · HTTP {(int)response.StatusCode} · " +
                $"{response.Content.Headers.ContentType} · 路由={_http.DescribeRoute()}");
            var serverDate = response.Headers.Date;
            // Example: server Date 10:00:05 and local time 10:00:02 give +3000 ms; a response
            // without Date resets the offset to 0. Date has one-second resolution, so the offset
            // is no finer than that.
            var clockOffset = serverDate is { } date
                ? (long)(date - System.DateTimeOffset.UtcNow).TotalMilliseconds
                : 0L;
            System.Threading.Interlocked.Exchange(ref _serverClockOffsetMs, clockOffset);
            // Reset runs on every successful handshake and before RaiseConnectionChanged(true), so
            // subscribers told of the new connection already see the hub reset.
            DanmakuMuteHub.Reset();
            RaiseConnectionChanged(true);

            using var body = await response.Content.ReadAsStreamAsync(token);
            // The reader owns the body stream and disposes it (leaveOpen is false); 4096 is the
            // buffer size.
            using var reader = new StreamReader(body, Encoding.UTF8, false, 4096, false);
            var data = new StringBuilder();
            var hasData = false;
            // Set when a frame's data would pass MaxFrameDataChars; the rest of that frame is
            // ignored until the blank line that ends it.
            var frameOversized = false;
            string eventName = null;
            // Set to true on any heartbeat comment or delivered message; the caller uses it to
            // reset the backoff.
            var gotData = false;
            var firstLine = true;
            // Linked to the shutdown token, so one token covers both the idle timeout and Dispose;
            // the catch filter below tells them apart.
            using var idleCts = CancellationTokenSource.CreateLinkedTokenSource(token);

            while (!token.IsCancellationRequested)
            {
                // Re-arms the timer before every line, so the 60-second limit applies to the gap
                // between lines, not to the whole connection.
                idleCts.CancelAfter(ReadIdleTimeout);
                string line;
                try
                {
                    line = await reader.ReadLineAsync(idleCts.Token);
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    _log.Warn($"弹幕流超过 {ReadIdleTimeout.TotalSeconds:0} 秒无数据或心跳，主动重连");
                    break;
                }
                // null means end of stream, so the server has closed the response.
                if (line == null)
                {
                    _log.Warn("弹幕流被服务端关闭");
                    break;
                }
                // 首行 BOM 只认这一处。
                if (firstLine)
                {
                    firstLine = false;
                    if (line.Length > 0 && line[0] == '\uFEFF') line = line[1..];
                }

                if (line.Length == 0)
                {
                    // 事件边界。无 data 的帧（纯注释心跳）不投递。
                    if (hasData && !frameOversized && Dispatch(eventName, data.ToString())) gotData = true;
                    // All per-frame state resets here, including the oversize flag, so one bad
                    // frame never affects the next.
                    eventName = null;
                    data.Clear();
                    hasData = false;
                    frameOversized = false;
                    continue;
                }
                if (line[0] == ':') { gotData = true; continue; }   // 注释 = 心跳

                // Example: "data: a:b" splits at the first colon into field "data" and value
                // "a:b"; a line with no colon is a field name with an empty value.
                var colon = line.IndexOf(':');
                var field = colon < 0 ? line : line[..colon];
                var value = colon < 0 ? string.Empty : line[(colon + 1)..];
                if (value.StartsWith(' ')) value = value[1..];      // 只去一个前导空格

                // Field names not listed here fall through the switch and are ignored.
                switch (field)
                {
                    case "event":
                        eventName = value;
                        break;
                    case "data":
                        // 累积 data 行；单帧设硬上限。
                        if (frameOversized) break;
                        // The +1 counts the newline separator. Example: 65530 buffered chars plus
                        // a 6-char value gives 65537 > 65536, so the whole frame is dropped.
                        if (data.Length + value.Length + 1 > MaxFrameDataChars)
                        {
                            frameOversized = true;
                            data.Clear();
                            _log.Warn("弹幕流单帧数据超限，已丢弃");
                            break;
                        }
                        // Several data lines are joined with a newline between them and none at
                        // the end.
                        if (hasData) data.Append('\n');
                        data.Append(value);
                        hasData = true;
                        break;
                    case "id":
                        // 含 NUL 的 id 按 SSE 规范忽略。
                        if (!value.Contains('\0')) _lastEventId = value.Length > 0 ? value : null;
                        break;
                    case "retry":
                        // The server's retry value is logged once per instance and otherwise
                        // ignored; the wait always comes from Backoff.
                        if (!_retryHintLogged)
                        {
                            _retryHintLogged = true;
                            _log.Info("服务端建议重连间隔 " + value + "ms（插件按 2/4/8/16/30 秒退避）");
                        }
                        break;
                }
            }
            return gotData;
        }

        /// <summary>一条事件；返回值表示它是不是一条真实消息（用于退避判定）。</summary>
        private bool Dispatch(string eventName, string payload)
        {
            // Returns true for any known control event, even with no handler or an invalid
            // payload, so such frames still reset the backoff; returns false for an empty payload,
            // an unknown name, pausing, or a danmaku that fails to parse.
            if (payload.Length == 0) return false;
            // message 与未命名事件同为弹幕。
            if (string.IsNullOrEmpty(eventName) || string.Equals(eventName, "message", System.StringComparison.Ordinal)) eventName = null;
            if (eventName == "availability")
            {
                if (payload != _availability) { _availability = payload; _log.Info("实时区状态：" + payload); }
                RaiseAvailability(payload);
                return true;
            }
            if (eventName == "like") { RaiseLike(payload); return true; }
            if (eventName == "ai-thinking") { RaiseThinking(payload); return true; }
            if (eventName == "mute") { RaiseMute(payload); return true; }
            if (eventName == "remove")
            {
                RaiseRemove(payload);
                return true;
            }
            // 未知事件名忽略，不进入弹幕解析路径。
            if (eventName != null) return false;

            // Pausing affects only plain danmaku; the control events above are still delivered
            // while paused.
            if (_paused)
            {
                System.Threading.Interlocked.Increment(ref _skippedWhilePaused);
                return false;
            }

            DanmakuMessage message;
            if (!DanmakuMessage.TryParse(payload, out message) || message == null)
            {
                _log.Warn("弹幕解析失败，已跳过（字段不认识或不是 JSON）");
                return false;
            }

            var count = System.Threading.Interlocked.Increment(ref _received);
            // Logs the 1st, 10th, 20th and each later tenth message, to keep the log short.
            if (count == 1 || count % 10 == 0) _log.Info($"收到 {count} 条弹幕");
            try
            {
                // A subscriber exception is logged, and the message still counts as received and
                // returns true.
                Received?.Invoke(message);
            }
            catch (System.Exception error)
            {
                _log.Error("弹幕投递失败", error);
            }
            return true;
        }

        /// <summary>
        /// 解析 `activity`；未知阶段或时间不合法时返回 null。
        /// </summary>
        internal static DanmakuActivitySnapshot ReadActivity(JsonElement root)
        {
            // Every check returns null at the first failure rather than a partial snapshot.
            if (!root.TryGetProperty("activity", out var activityElement)
                || activityElement.ValueKind != JsonValueKind.Object) return null;
            var phase = activityElement.TryGetProperty("phase", out var phaseElement)
                && phaseElement.ValueKind == JsonValueKind.String
                    ? (phaseElement.GetString() ?? string.Empty).Trim().ToLowerInvariant()
                    : string.Empty;
            if (!DanmakuActivity.IsKnownPhase(phase)) return null;
            // Times must be whole numbers; a non-integer or negative turnStartedAt rejects the
            // snapshot.
            if (!activityElement.TryGetProperty("turnStartedAt", out var turnElement)
                || !turnElement.TryGetInt64(out var turnStartedAt) || turnStartedAt < 0) return null;
            // Example: turnStartedAt 1000 with phaseStartedAt 126000 is a gap of 125000 and
            // passes; 126001 exceeds ThinkingTimeoutMs and rejects the snapshot.
            if (!activityElement.TryGetProperty("phaseStartedAt", out var phaseTimeElement)
                || !phaseTimeElement.TryGetInt64(out var phaseStartedAt)
                || phaseStartedAt < turnStartedAt
                || phaseStartedAt - turnStartedAt > ThinkingTimeoutMs) return null;
            // rateLimited is read only in the retry phase and firstThinking only in the thinking
            // phase; in other phases both are false even if the JSON carries them.
            var retryRateLimited = phase == "retry"
                && activityElement.TryGetProperty("rateLimited", out var rateLimitedElement)
                && rateLimitedElement.ValueKind == JsonValueKind.True;
            // instantSpeed is the fallback when tps is missing, not a number, or outside 0–400;
            // for example, tps 500 with instantSpeed 42 gives 42.
            var tps = TryReadBoundedDouble(activityElement, "tps", 0, 400)
                      ?? TryReadBoundedDouble(activityElement, "instantSpeed", 0, 400);
            var cps = TryReadBoundedDouble(activityElement, "cps", 0, 240);
            int? level = null;
            // level must be an integer from 0 to 4; values such as 2.5 or 7 leave it null.
            if (activityElement.TryGetProperty("level", out var levelElement)
                && levelElement.ValueKind == JsonValueKind.Number
                && levelElement.TryGetInt32(out var levelInt) && levelInt is >= 0 and <= 4) level = levelInt;
            var firstThinking = phase == "thinking"
                                && activityElement.TryGetProperty("firstThinking", out var firstElement)
                                && firstElement.ValueKind == JsonValueKind.True;
            var toolName = string.Empty;
            // toolName is kept only in the tool phase and only when IsSafeToolIdentifier accepts
            // it; otherwise it stays empty, not null.
            if (phase == "tool"
                && activityElement.TryGetProperty("toolName", out var toolElement)
                && toolElement.ValueKind == JsonValueKind.String)
            {
                var raw = (toolElement.GetString() ?? string.Empty).Trim();
                if (IsSafeToolIdentifier(raw)) toolName = raw;
            }
            return new DanmakuActivitySnapshot(
                phase, turnStartedAt, phaseStartedAt, retryRateLimited, cps, firstThinking, toolName, tps, level);
        }

        private static double? TryReadBoundedDouble(JsonElement obj, string name, double min, double max)
        {
            // NaN and infinities are rejected before the inclusive range check.
            if (obj.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.Number
                && element.TryGetDouble(out var value) && double.IsFinite(value)
                && value >= min && value <= max) return value;
            return null;
        }

        private static bool IsSafeToolIdentifier(string raw)
        {
            // Accepts 1–32 ASCII characters that begin with a letter or digit and continue with
            // letters, digits, '-' or '_'. Example: "web_search" passes, while "_x", "a b" and any
            // 33-character name fail.
            if (raw.Length is 0 or > 32 || !char.IsAsciiLetterOrDigit(raw[0])) return false;
            foreach (var ch in raw)
            {
                if (!(char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_')) return false;
            }
            return true;
        }

        /// <summary>
        /// `ai-thinking`：{messageId, pending, phase, activity{…}}。带上握手时记下的服务端时钟差，
        /// 让转圈的计时和服务端对齐。
        /// </summary>
        private void RaiseThinking(string payload)
        {
            // With no subscriber the payload is not parsed at all; like, remove and availability
            // frames work the same way.
            var handler = ThinkingChanged;
            if (handler == null) return;
            try
            {
                using var document = JsonDocument.Parse(payload);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return;
                var id = root.TryGetProperty("messageId", out var idElement) && idElement.ValueKind == JsonValueKind.String
                    ? (idElement.GetString() ?? string.Empty).Trim()
                    : string.Empty;
                // Frames without a non-blank messageId are dropped.
                if (id.Length == 0) return;
                var pending = root.TryGetProperty("pending", out var pendingElement)
                    && pendingElement.ValueKind == JsonValueKind.True;
                var phase = root.TryGetProperty("phase", out var phaseElement) && phaseElement.ValueKind == JsonValueKind.String
                    ? (phaseElement.GetString() ?? string.Empty).Trim().ToLowerInvariant()
                    : string.Empty;
                var activity = ReadActivity(root);
                // A top-level phase wins; the activity's phase fills in only when the top-level
                // one is absent or empty.
                if (phase.Length == 0 && activity is not null) phase = activity.Phase;
                // Carries the clock offset measured at the current connection's handshake.
                handler(new DanmakuThinkingState(id, pending, phase, activity,
                    System.Threading.Interlocked.Read(ref _serverClockOffsetMs)));
            }
            catch (JsonException) { _log.Warn("思考帧解析失败，已跳过"); }
            catch (System.Exception error) { _log.Error("思考帧投递失败", error); }
        }

        private void RaiseMute(string payload)
        {
            // Unlike the other Raise* methods, the mute state goes to DanmakuMuteHub whether or
            // not a MuteChanged subscriber exists.
            if (!DanmakuMuteState.TryParse(payload, out var state))
            {
                _log.Warn("禁言帧解析失败，已跳过（字段不认识或不是 JSON）");
                return;
            }
            _log.Info("禁言状态：" + state.Describe());
            DanmakuMuteHub.Publish(state);
            var handler = MuteChanged;
            if (handler == null) return;
            try
            {
                handler(state);
            }
            catch (System.Exception error)
            {
                _log.Error("禁言状态投递失败", error);
            }
        }

        private void RaiseLike(string payload)
        {
            var handler = LikeReceived;
            if (handler == null) return;
            try
            {
                using var document = JsonDocument.Parse(payload);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return;
                var id = root.TryGetProperty("id", out var idElement) && idElement.ValueKind == JsonValueKind.String
                    ? idElement.GetString() ?? string.Empty
                    : string.Empty;
                if (id.Length == 0) return;
                // count must be an integer from 1 to 10000; any other value drops the frame
                // without logging.
                if (!root.TryGetProperty("count", out var countElement)
                    || countElement.ValueKind != JsonValueKind.Number
                    || !countElement.TryGetInt32(out var count)
                    || count < 1 || count > 10000) return;
                handler(new DanmakuLikeCount(id, count));
            }
            catch (JsonException) { _log.Warn("点赞帧解析失败，已跳过"); }
            catch (System.Exception error) { _log.Error("点赞帧投递失败", error); }
        }

        private void RaiseRemove(string payload)
        {
            var handler = Removed;
            if (handler == null) return;
            try
            {
                using var document = JsonDocument.Parse(payload);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return;
                // Collects both a single id and an ids array; when both are present they are
                // delivered in that order, and duplicates are not removed.
                var ids = new System.Collections.Generic.List<string>();
                if (root.TryGetProperty("id", out var only) && only.ValueKind == JsonValueKind.String)
                {
                    var id = only.GetString()?.Trim() ?? string.Empty;
                    if (id.Length > 0) ids.Add(id);
                }
                if (root.TryGetProperty("ids", out var many) && many.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in many.EnumerateArray())
                    {
                        if (item.ValueKind != JsonValueKind.String) continue;
                        var id = item.GetString()?.Trim() ?? string.Empty;
                        if (id.Length > 0) ids.Add(id);
                    }
                }
                foreach (var id in ids)
                {
                    // Each id gets its own try, so one failing subscriber call does not stop the
                    // others.
                    try { handler(id); }
                    catch (System.Exception error) { _log.Error("撤回帧投递失败", error); }
                }
            }
            catch (JsonException) { _log.Warn("撤回帧解析失败，已跳过"); }
            catch (System.Exception error) { _log.Error("撤回帧处理失败", error); }
        }

        private void RaiseAvailability(string payload)
        {
            var handler = AvailabilityChanged;
            if (handler == null) return;
            try
            {
                using var document = JsonDocument.Parse(payload);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return;
                // Only a JSON boolean is accepted for active; a string such as "true" drops the
                // frame.
                if (!root.TryGetProperty("active", out var active)
                    || active.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return;
                handler(active.GetBoolean());
            }
            catch (JsonException) { _log.Warn("实时区状态帧解析失败，已跳过"); }
            catch (System.Exception error) { _log.Error("实时区状态投递失败", error); }
        }

        public void Dispose()
        {
            CancellationTokenSource wakeup;
            bool unsubscribeNetwork;
            // State changes happen under the lock, so Start, WakeReconnect and the backoff wait
            // all see _disposed consistently; unsubscribing and cancelling the wakeup happen after
            // the lock is released.
            lock (_lifecycleGate)
            {
                if (_disposed) return;
                _disposed = true;
                // Later Raise* calls find no subscribers, but a handler already copied by a Raise*
                // call in progress may still be invoked once.
                Received = null;
                LikeReceived = null;
                ThinkingChanged = null;
                Removed = null;
                AvailabilityChanged = null;
                ConnectionChanged = null;
                MuteChanged = null;
                wakeup = _backoffWakeup;
                _backoffWakeup = null;
                unsubscribeNetwork = _networkSubscribed;
                _networkSubscribed = false;
                // Cancelling _cts stops RunAsync and the current read; the loop task is not
                // awaited.
                try { _cts.Cancel(); }
                catch (ObjectDisposedException) { }
            }
            if (unsubscribeNetwork)
            {
                try
                {
                    NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
                    NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
                }
                catch (System.Exception error) when (error is NetworkInformationException
                    || error is PlatformNotSupportedException)
                {
                }
            }
            try
            {
                wakeup?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // Backoff 自己先清空并释放 wakeup；取消请求无剩余目标。
            }
            DanmakuMuteHub.Reset();
            // _cts is disposed last, and Start cannot reach it again because _disposed is already
            // set.
            _cts.Dispose();
        }

        /// <summary>退避 1/2/4/8/15/25 秒；收到数据后清零。</summary>
        private static readonly TimeSpan[] Backoff =
        {
            TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4),
            TimeSpan.FromSeconds(8), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(25)
        };
        private static readonly TimeSpan ReadIdleTimeout = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Limit on the joined data of one frame, in UTF-16 characters, with the newline separators
        /// counted.
        /// </summary>
        private const int MaxFrameDataChars = 65536;
        /// <summary>
        /// Upper limit on how long after a turn's start a phase may begin, in the same units as
        /// turnStartedAt.
        /// </summary>
        private const long ThinkingTimeoutMs = 125000;
    }
}
