/*
 * Turns danmaku user actions into HTTP calls and maps each reply onto a small result type rather
 * than an exception. The actions are liking, sending, review polling, mention lookup, history
 * reads, appearance preferences, presence, status and moderation. Requests run through CallAsync
 * on one of two lazily built clients: an anonymous one from the host HTTP access and an account
 * one from the host account, both cached under the shared _gate lock. Send, review, status and
 * presence use the console account routes while the account channel is active. After a
 * route-not-deployed 404 they fall back to the public base URL for a timed back-off. Account
 * changes and useAccount toggles drop the account client, the back-offs and the mention cache, and
 * Dispose unhooks the account event and releases both clients.
 */
using LauncherVI.Plugins;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LauncherV.Danmaku;

/// <summary>
/// 弹幕的“能做什么”层：点赞、发送、复核、提及候选、历史、外观偏好与管理动作。
/// 每个动作自己组请求、自己把回复翻成有限的结果类型。
/// </summary>
internal sealed partial class DanmakuActions : IDisposable
{
    /// <summary>
    /// Uid written into the mentions array to address the bot; AskBotAsync sends a list holding
    /// exactly this one value.
    /// </summary>
    internal const int BotUid = 0;

    /// <summary>插件设置里的发送开关名。</summary>
    internal const string SendSettingKey = "allowSend";

    /// <summary>
    /// <c>true</c>（默认）且已登录时，发送走启动器账号通道；否则走公开通道。
    /// </summary>
    internal const string UseAccountSettingKey = "useAccount";

    /// <summary>点赞身份（32 位十六进制）。</summary>
    internal const string ClientIdSettingKey = "reactionClientId";

    /// <summary>界面没要求时的条数。</summary>
    internal const int MaxHistory = 50;

    /// <summary>站点 <c>/api/danmaku/recent</c> 的上限。</summary>
    internal const int MaxRecent = 640;

    /// <summary>
    /// Like throttle: at most LikeWindowLimit (30) likes in any sliding 1,000 ms window, and a
    /// caller waits at most LikeMaxWaitMs (3,000 ms) for a free slot before the like is refused
    /// locally without a request.
    /// </summary>
    private const int LikeWindowMs = 1_000;
    private const int LikeWindowLimit = 30;
    private const int LikeMaxWaitMs = 3_000;

    /// <summary>站点把查询截到 48 个字符；更长的没必要发。</summary>
    private const int MentionQueryLimit = 48;

    /// <summary>
    /// Bound on cached mention results; when it is reached, StoreCachedMentions empties the whole
    /// cache rather than evicting one entry.
    /// </summary>
    private const int MentionCacheEntries = 32;

    /// <summary>正文的码位上限。</summary>
    private const int MaxTextCodepoints = 60;

    /// <summary>
    /// Response size ceiling of 512 × 1024 = 524,288 bytes.
    /// </summary>
    private const int MaxResponseBytes = 512 * 1024;

    /// <summary>
    /// Base URL returned by ResolveBaseUrl when the stream URL is not an absolute http or https
    /// address.
    /// </summary>
    private const string FallbackBaseUrl = "https://danmaku-site.example/api/danmaku";
    /// <summary>
    /// Console origin used when the LAUNCHER_AUTH_ORIGIN environment variable is absent or not a
    /// valid http(s) URL.
    /// </summary>
    private const string DefaultConsoleOrigin = "https://console.danmaku-site.example";

    /// <summary>
    /// Shared by TryBlockAdmin and ReadAdminStatus, so an admin call blocked during the back-off
    /// and one that has just discovered the missing route give the same text.
    /// </summary>
    private const string AdminUnavailableDetail = "弹幕管理接口尚未在服务端开放（已记录，稍后自动重试）";

    /// <summary>
    /// Per-request time limit of 15 seconds.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Mention results stay cached 8 s; results for an empty query, whose cache key ends in "|",
    /// only 5 s, as chosen in StoreCachedMentions.
    /// </summary>
    private static readonly TimeSpan MentionCacheLifetime = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan MentionCacheLifetimeEmpty = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Host services handed in by the constructor; _streamUrl is invoked on every BaseUrl read, so
    /// a changed stream address takes effect on the next request without rebuilding this object.
    /// </summary>
    private readonly IPluginLog _log;
    private readonly IHttpAccess _http;
    private readonly IPluginSettings _store;
    private readonly Func<string> _streamUrl;

    /// <summary>
    /// 宿主提供的账号能力；缺席时匿名通道就是唯一的通道。
    /// </summary>
    private readonly IPluginAccount? _account;
    /// <summary>
    /// Kept so Dispose can unsubscribe the exact delegate the constructor attached to the account's
    /// Changed event.
    /// </summary>
    private readonly EventHandler? _accountChanged;

    /// <summary>
    /// Created lazily in ResolveClient and read or replaced only under _gate; setting
    /// _accountClient to null makes the next account request build a client for whoever is signed
    /// in now.
    /// </summary>
    private HttpClient? _anonClient;
    private HttpClient? _accountClient;
    /// <summary>
    /// Reaction identity, loaded from settings or generated once by the ClientId getter, then
    /// reused for every like.
    /// </summary>
    private string? _clientId;
    /// <summary>
    /// Counter bumped by every mention search and every cache reset; a search whose captured value
    /// no longer matches when its reply arrives reports Superseded and does not store its result.
    /// </summary>
    private int _mentionGeneration;
    /// <summary>
    /// Last seen useAccount value, so OnSettingsChanged rebuilds the account client only when the
    /// flag actually flips.
    /// </summary>
    private bool _lastUseAccount;
    /// <summary>
    /// Makes the missing-token warning in ResolveClient appear once per account client lifetime;
    /// ResetAccountClient re-arms it.
    /// </summary>
    private bool _accountFallbackLogged;

    /// <summary>
    /// 启动器账号弹幕接口返回“未部署”的 404 后的退让截止时间（<c>TickCount64</c>）；
    /// 退让期内不再试账号通道，直接走公开通道。
    /// </summary>
    private long _launcherDanmakuEndpoint404Until;

    /// <summary>管理接口未部署时的退让截止时间（<c>TickCount64</c>）。</summary>
    private long _adminEndpointUnavailableUntil;

    /// <summary>
    /// Moderation snapshot written only by ApplyModerationCapability; every admin action checks
    /// CanModerate through TryBlockAdmin before touching the network.
    /// </summary>
    private volatile bool _canModerate;
    private bool _gold;
    /// <summary>
    /// Set once by Dispose; afterwards ResolveClient throws ObjectDisposedException for any new
    /// request.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>
    /// Guards the two clients, the client id, the like stamps, the liked ids and the mention cache;
    /// no await happens while it is held.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// TickCount64 timestamps (ms) of likes granted in the current window, oldest first, so Peek
    /// returns the slot that frees up next.
    /// </summary>
    private readonly Queue<long> _likeStamps = new();

    /// <summary>本会话已经点过的弹幕 uuid。</summary>
    private readonly HashSet<string> _likedIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys have the form "baseUrl|accountActive|query", so a cached result never crosses a change
    /// of service address or of channel.
    /// </summary>
    private readonly Dictionary<string, MentionCacheEntry> _mentionCache = new(StringComparer.Ordinal);
    private string _staffRole = string.Empty;

    /// <summary>
    /// The initial useAccount value is captured before any settings event can arrive. The account
    /// handler drops the client and revokes moderation, logs the channel and only then raises
    /// AccountChanged, so listeners already see the cleared state.
    /// </summary>
    internal DanmakuActions(
        IPluginLog log,
        IHttpAccess http,
        IPluginSettings store,
        Func<string> streamUrl,
        IPluginAccount? account = null)
    {
        _log = log;
        _http = http;
        _store = store;
        _streamUrl = streamUrl;
        _account = account;
        _lastUseAccount = UseAccount;
        if (account is not null)
        {
            _accountChanged = (_, _) =>
            {
                ResetAccountClient();
                ApplyModerationCapability(false, string.Empty, false, "账号变化");
                LogAccountChannel("账号变化");
                AccountChanged?.Invoke(this, EventArgs.Empty);
            };
            account.Changed += _accountChanged;
        }
        // Logs at construction which channel sends will use, including the case where the host
        // supplies no account at all.
        LogAccountChannel("账号通道");
    }

    internal event EventHandler? AccountChanged;

    internal event EventHandler? ModerationCapabilityChanged;

    /// <summary>
    /// Both back-offs compare monotonic Environment.TickCount64 milliseconds against a stored
    /// deadline; a stored 0 means no back-off because the current tick count is always larger.
    /// </summary>
    private bool IsLauncherEndpointMarked404 =>
        Environment.TickCount64 < Volatile.Read(ref _launcherDanmakuEndpoint404Until);

    private bool AdminEndpointUnavailable =>
        Environment.TickCount64 < Volatile.Read(ref _adminEndpointUnavailableUntil);

    /// <summary>
    /// Launcher route back-off lasts 300,000 ms, that is five minutes, from the moment the 404 was
    /// seen.
    /// </summary>
    private void MarkLauncherEndpoint404() =>
        Volatile.Write(ref _launcherDanmakuEndpoint404Until, Environment.TickCount64 + 300_000L);

    /// <summary>
    /// Admin route back-off lasts 600,000 ms, ten minutes; ClearAdminEndpointMarker or
    /// ResetAccountClient ends it early.
    /// </summary>
    private void MarkAdminEndpointsUnavailable() =>
        Volatile.Write(ref _adminEndpointUnavailableUntil, Environment.TickCount64 + 600_000L);

    /// <summary>
    /// A missing route is told apart from a missing record by requiring both status 404 and error
    /// "not_found". A 404 without that error, such as a missing mute in ReadAdminStatus, is not
    /// treated as an undeployed endpoint.
    /// </summary>
    private static bool IsEndpointNotDeployed(HttpReply reply) =>
        reply.Status == (int)HttpStatusCode.NotFound
        && string.Equals(ReadString(reply.Body, "error"), "not_found", StringComparison.Ordinal);

    /// <summary>
    /// A missing setting reads as true, so signed-in users send with their identity unless they
    /// switch it off.
    /// </summary>
    internal bool UseAccount => _store.GetFlag(UseAccountSettingKey, defaultValue: true);

    /// <summary>
    /// False when the host supplies no account capability.
    /// </summary>
    internal bool IsSignedIn => _account?.SignedIn == true;
    internal string AccountDisplayName => _account?.DisplayName ?? string.Empty;

    /// <summary>
    /// Needs both the setting and a signed-in account; with no account host it is always false.
    /// </summary>
    internal bool AccountChannelActive =>
        UseAccount && _account?.SignedIn == true;

    /// <summary>
    /// Last value applied by ApplyModerationCapability; it turns false on any account change until
    /// the next status refresh says otherwise.
    /// </summary>
    internal bool CanModerate => _canModerate;

    internal string StaffRole => _staffRole;

    internal bool Gold => _gold;

    /// <summary>
    /// Re-read from the environment on every access, so changing LAUNCHER_AUTH_ORIGIN affects the
    /// next request.
    /// </summary>
    internal string ConsoleOrigin => ResolveConsoleOrigin();

    /// <summary>
    /// 当前发送通道是启动器账号通道：已登录、没关账号发送，且弹幕服务地址是
    /// 官方站点或本地回环。
    /// </summary>
    internal bool UseLauncherDanmakuChannel =>
        AccountChannelActive && IsOfficialOrLoopback(BaseUrl);

    /// <summary>
    /// 在设置里拨动 <c>useAccount</c> 就刷新一次账号客户端，下一次发送走的就是新开关。
    /// </summary>
    internal void OnSettingsChanged()
    {
        // The cache is cleared on every settings change, even when useAccount did not flip,
        // because any setting edit may change what the search should return.
        ClearMentionCache();
        var useAccount = UseAccount;
        // Unrelated setting edits return here, without rebuilding the client or writing a channel
        // log line.
        if (useAccount == _lastUseAccount)
            return;
        _lastUseAccount = useAccount;
        ResetAccountClient();
        LogAccountChannel("设置变化");
    }

    /// <summary>
    /// 作废缓存里全部的提及候选结果，同时让已经发出去还没回来的那些请求也失效。
    /// </summary>
    private void ClearMentionCache()
    {
        // Incrementing before clearing makes any search already in flight see a different
        // generation and drop its reply instead of refilling the cleared cache.
        Interlocked.Increment(ref _mentionGeneration);
        lock (_gate) _mentionCache.Clear();
    }

    /// <summary>
    /// 丢掉账号客户端，下次按当前登录状态重新建。
    /// </summary>
    private void ResetAccountClient()
    {
        // Clearing the field makes the next ResolveClient(true) ask the account host for a fresh
        // client, and resetting the flag lets the one-time fallback warning log again for the new
        // session.
        lock (_gate)
        {
            _accountClient = null;
            _accountFallbackLogged = false;
            _mentionCache.Clear();
        }
        // 旧会话拿回来的结论不能再代表现状：端点退让、在途的提及查询一并作废。
        Interlocked.Increment(ref _mentionGeneration);
        // Writing 0 ends both back-offs at once, so the new session probes the launcher and admin
        // routes again on its next call.
        Volatile.Write(ref _launcherDanmakuEndpoint404Until, 0);
        Volatile.Write(ref _adminEndpointUnavailableUntil, 0);
    }

    /// <summary>
    /// 释放客户端，吞掉释放时的 <see cref="InvalidOperationException"/>。
    /// </summary>
    private static void DisposeClientSafe(HttpClient? client)
    {
        if (client is null) return;
        // An InvalidOperationException from Dispose is ignored so Dispose can still release the
        // second client after the first.
        try { client.Dispose(); }
        catch (InvalidOperationException) { }
    }

    private void LogAccountChannel(string reason)
    {
        // The branch order mirrors AccountChannelActive: no account host, then signed out, then
        // the setting off, and only otherwise the identity line with the display name and badge.
        if (_account is null) _log.Info(reason + "：宿主没有提供账号能力，弹幕按匿名发送");
        else if (!_account.SignedIn) _log.Info(reason + "：未登录 → 弹幕按匿名发送");
        else if (!UseAccount) _log.Info(reason + "：已登录，但设置里 useAccount 关着 → 强制匿名");
        else _log.Info(
            $"{reason}：已登录（{_account.DisplayName}，徽章 {BadgeText()}） " +
            "→ 发送带账号身份");
    }

    /// <summary>
    /// An empty or missing badge id is logged as a placeholder word instead of an empty gap.
    /// </summary>
    private string BadgeText() => _account?.BadgeId is { Length: > 0 } badge ? badge : "无";

    /// <summary>
    /// 点赞身份。首次使用时生成一次，写进插件自己的设置（<c>reactionClientId</c>）。
    /// </summary>
    internal string ClientId
    {
        get
        {
            // Lazy loading under _gate stops two concurrent first likes from each generating and
            // saving a different id.
            lock (_gate)
                return _clientId ??= LoadOrCreateClientId();
        }
    }

    /// <summary>发送开关，默认放行。</summary>
    internal bool SendEnabled => _store.GetFlag(SendSettingKey, defaultValue: true);

    /// <summary>由事件流地址推出的弹幕服务基础地址。</summary>
    internal string BaseUrl => ResolveBaseUrl(_streamUrl());

    // --------------------------------------------------------------- 点赞 --

    /// <summary>
    /// 点赞：<c>POST {base}/like</c>，body <c>{"id":"&lt;uuid&gt;","clientId":"&lt;32 hex&gt;"}</c>。
    /// 同一 uuid 再点服务端幂等返回 200，本机据此标成“已点过”。
    /// </summary>
    internal async Task<DanmakuLikeResult> LikeAsync(
        string messageId, CancellationToken cancel = default)
    {
        // Only the hyphenated 36-character GUID form "D" is accepted; braces or a bare 32-hex id
        // fail before throttling or any request.
        if (!Guid.TryParseExact(messageId, "D", out _))
            return new DanmakuLikeResult(DanmakuLikeOutcome.Invalid, 0, 0, "弹幕编号不是 UUID");

        bool alreadySeen;
        // Read before the request, because a 200 below adds the id; a hit here turns that 200 into
        // AlreadyLiked.
        lock (_gate) alreadySeen = _likedIds.Contains(messageId);

        // A refused slot reports one second to wait and sends nothing; the window stamp is taken
        // only when a slot is granted.
        if (!await WaitForLikeSlotAsync(cancel).ConfigureAwait(false))
            return new DanmakuLikeResult(
                DanmakuLikeOutcome.ThrottledLocally, 0, 1,
                $"本地节流：{LikeWindowMs}ms 内已点 {LikeWindowLimit} 次");

        // The client id is read inside the writer callback, which may generate and save it on the
        // first like of the install.
        var payload = WriteJson(w =>
        {
            w.WriteString("id", messageId);
            w.WriteString("clientId", ClientId);
        });
        // Called without the account flag, the same form the history fetch uses for its anonymous
        // request.
        var reply = await CallAsync(
            HttpMethod.Post, BaseUrl + "/like", payload, cancel).ConfigureAwait(false);
        // No HTTP status came back, so the transport failure text is reported as Offline with a
        // zero count.
        if (!reply.Reached)
            return new DanmakuLikeResult(
                DanmakuLikeOutcome.Offline, 0, 0, reply.Failure);

        switch (reply.Status)
        {
            case (int)HttpStatusCode.OK:
                // A missing or non-integer count reads as 0.
                var count = ReadInt(reply.Body, "count", fallback: 0);
                lock (_gate)
                {
                    // Size bound: once more than 2,000 ids are remembered the set is emptied, so a
                    // like from before the reset is afterwards reported as Liked rather than
                    // AlreadyLiked.
                    if (_likedIds.Count > 2000) _likedIds.Clear();
                    _likedIds.Add(messageId);
                }
                // 200 可能是幂等回放，那就标成 已点过。
                return new DanmakuLikeResult(
                    alreadySeen ? DanmakuLikeOutcome.AlreadyLiked : DanmakuLikeOutcome.Liked,
                    count,
                    0,
                    alreadySeen ? "本机已经点过（服务端幂等）" : "已点赞");
            // On this route a 404 means the message itself is gone, so Expired is reported and no
            // endpoint back-off is started.
            case (int)HttpStatusCode.NotFound:
                return new DanmakuLikeResult(
                    DanmakuLikeOutcome.Expired,
                    0,
                    0,
                    ErrorText(reply.Body, "这条弹幕已过期或已下架"));
            case (int)HttpStatusCode.Forbidden:
                return new DanmakuLikeResult(
                    DanmakuLikeOutcome.Blocked,
                    0,
                    0,
                    ErrorText(reply.Body, "这条弹幕不能点赞（系统消息）"));
            case (int)HttpStatusCode.BadRequest:
                return new DanmakuLikeResult(
                    DanmakuLikeOutcome.Invalid,
                    0,
                    0,
                    ErrorText(reply.Body, "点赞请求格式有误"));
            // With no usable Retry-After value the caller is told to wait 1 second.
            case 429:
                return new DanmakuLikeResult(
                    DanmakuLikeOutcome.RateLimited,
                    0,
                    reply.RetryAfterSeconds > 0 ? reply.RetryAfterSeconds : 1,
                    ErrorText(reply.Body, "点赞太快，稍后再试"));
            // Any other status, including every 5xx, becomes Unavailable with the HTTP code
            // appended to the text.
            default:
                return new DanmakuLikeResult(
                    DanmakuLikeOutcome.Unavailable,
                    0,
                    0,
                    $"{ErrorText(reply.Body, "点赞暂时不可用")}（HTTP {reply.Status}）");
        }
    }

    /// <summary>
    /// Sliding-window limiter that drops stamps at least 1,000 ms old and takes a free slot at
    /// once. When all 30 slots are taken it sleeps until the oldest stamp expires and tries again.
    /// Example: with 30 stamps and the oldest taken 400 ms ago, waitMs = 1000 − 400 = 600.
    /// </summary>
    private async Task<bool> WaitForLikeSlotAsync(CancellationToken cancel)
    {
        // The deadline is fixed once per call, so repeated waits add up to at most about 3
        // seconds.
        var deadline = Environment.TickCount64 + LikeMaxWaitMs;
        while (true)
        {
            int waitMs;
            lock (_gate)
            {
                var now = Environment.TickCount64;
                while (_likeStamps.Count > 0 && now - _likeStamps.Peek() >= LikeWindowMs)
                    _likeStamps.Dequeue();

                if (_likeStamps.Count < LikeWindowLimit)
                {
                    _likeStamps.Enqueue(now);
                    return true;
                }

                // The clamp keeps the sleep between 1 and 1,000 ms, so the loop never sleeps for
                // zero or a negative time.
                waitMs = (int)Math.Clamp(LikeWindowMs - (now - _likeStamps.Peek()), 1, LikeWindowMs);
            }

            // Gives up before sleeping if the wake-up would land past the deadline, rather than
            // sleeping and then failing.
            if (Environment.TickCount64 + waitMs > deadline)
                return false;

            try
            {
                await Task.Delay(waitMs, cancel).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation returns false, which LikeAsync reports as local throttling instead
                // of letting the exception escape.
                return false;
            }
        }
    }

    // ------------------------------------------------------------- 发送 --

    internal async Task<DanmakuSendResult> SendAsync(
        string text,
        IReadOnlyList<int>? mentions = null,
        string? replyTo = null,
        string? color = null,
        IReadOnlyList<string>? rankTags = null,
        int groupTag = 0,
        bool? sponsorTagFollowColor = null,
        CancellationToken cancel = default)
    {
        // 发送开关放最前面：关着的时候连 nonce 都不取。
        if (!SendEnabled)
        {
            _log.Warn("发送弹幕被拦下：设置里 allowSend 已关闭");
            return Failure(
                DanmakuSendOutcome.Disabled,
                "发送已关闭（设置 → 插件 → 弹幕 → 允许发送）");
        }

        // Null text is treated as empty and whitespace is trimmed before counting, so
        // whitespace-only text is rejected as empty_text.
        var body = (text ?? string.Empty).Trim();
        // Counts Unicode scalar values, not UTF-16 chars: an emoji outside the BMP counts 1 toward
        // the 60 limit though it takes 2 chars.
        var length = body.EnumerateRunes().Count();
        if (length == 0)
            return Failure(DanmakuSendOutcome.Rejected, "正文为空", code: "empty_text");
        if (length > MaxTextCodepoints)
            return Failure(
                DanmakuSendOutcome.Rejected,
                $"正文最多 {MaxTextCodepoints} 个码位（当前 {length}）",
                code: "text_too_long");
        // An empty replyTo means no quote; anything else must be a "D"-form GUID.
        if (!string.IsNullOrEmpty(replyTo) && !Guid.TryParseExact(replyTo, "D", out _))
            return Failure(DanmakuSendOutcome.Rejected, "引用的弹幕编号不是 UUID", code: "reply_invalid");

        // Both addresses are resolved once, so every pass of this send targets the same hosts even
        // if the environment changes meanwhile.
        var baseUrl = BaseUrl;
        var consoleOrigin = ConsoleOrigin;
        // The account channel needs an active account, a base URL on loopback, the official host
        // or the configured site host, and no running 404 back-off; otherwise the public nonce and
        // post routes are used.
        var useLauncherChannel = AccountChannelActive && IsOfficialOrLoopback(baseUrl)
                                 && !IsLauncherEndpointMarked404;
        // The log records hosts, length and counts, never the message text itself.
        _log.Info(string.Format(CultureInfo.InvariantCulture,
            "准备发送弹幕：{0} · 长度 {1} 字{2}{3}{4} · 通道={5} · 路由={6}",
            useLauncherChannel ? HostOf(consoleOrigin) : HostOf(baseUrl),
            length,
            mentions is { Count: > 0 } ? $" · @{mentions.Count} 人" : string.Empty,
            string.IsNullOrEmpty(replyTo) ? string.Empty : " · 引用 1 条",
            groupTag is >= 1 and <= 8 ? $" · {groupTag}群" : string.Empty,
            useLauncherChannel ? "启动器账号" : "公开游客",
            _http.DescribeRoute()));

        // retried allows a single stale_request retry, and fellBackFrom404 limits the switch from
        // account to public routes to one per send. Three passes leave room for one fallback plus
        // one retry.
        var retried = false;
        var fellBackFrom404 = false;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var nonceUrl = useLauncherChannel
                ? consoleOrigin + "/api/launcher/danmaku/nonce"
                : baseUrl + "/nonce";
            // A fresh nonce is fetched on every pass, so a retry or channel switch never reuses
            // the previous one.
            var nonceReply = await CallAsync(HttpMethod.Get, nonceUrl, null, cancel, useLauncherChannel)
                .ConfigureAwait(false);
            // If the account nonce route is undeployed, the back-off starts and the public nonce
            // is fetched in the same pass. Later sends then skip the account route for five
            // minutes.
            if (useLauncherChannel && IsEndpointNotDeployed(nonceReply))
            {
                MarkLauncherEndpoint404();
                useLauncherChannel = false;
                fellBackFrom404 = true;
                _log.Warn("启动器账号弹幕接口返回 HTTP 404（" + nonceUrl + "）：无缝回落到公开通道 " + baseUrl);
                nonceReply = await CallAsync(HttpMethod.Get, baseUrl + "/nonce", null, cancel)
                    .ConfigureAwait(false);
            }
            // From here on the nonce reply is checked in order: transport failure, muted, expired
            // login, any other non-200, then the nonce shape.
            if (!nonceReply.Reached)
                return Failure(DanmakuSendOutcome.Offline, nonceReply.Failure) with { Retried = retried };
            // 取 nonce 时就被告知禁言 → 与发送 403 muted 同款结果。
            if (nonceReply.Status == (int)HttpStatusCode.Forbidden
                && ReadString(nonceReply.Body, "code") == "muted")
                return MutedResult(nonceReply, "muted") with { Retried = retried };
            // 401 is treated as an expired login only on the account channel; on the public
            // channel it falls to the generic nonce_failed below.
            if (nonceReply.Status == (int)HttpStatusCode.Unauthorized && useLauncherChannel)
                return Failure(DanmakuSendOutcome.Rejected,
                    "账号登录已过期，请重新登录启动器账号", code: "auth_expired") with { Retried = retried };
            if (nonceReply.Status != (int)HttpStatusCode.OK)
                return Failure(DanmakuSendOutcome.Unavailable, $"取 nonce 失败：HTTP {nonceReply.Status}",
                        code: "nonce_failed")
                    with { Retried = retried };

            var nonce = ReadString(nonceReply.Body, "nonce");
            // The nonce must be exactly 48 lowercase hex characters; uppercase or any other length
            // stops the send with nonce_invalid.
            if (!IsLowerHex(nonce, 48))
                return Failure(DanmakuSendOutcome.Unavailable, "nonce 结构不认识（不是 48 位十六进制）",
                        code: "nonce_invalid")
                    with { Retried = retried };

            // The JSON body is rebuilt on each pass because the nonce and the channel, and so the
            // allowed fields, may differ between passes.
            var payload = WriteJson(w =>
            {
                w.WriteString("text", body);
                w.WriteString("nonce", nonce);
                // An empty mentions list writes no key at all rather than an empty array.
                if (mentions is { Count: > 0 })
                {
                    w.WriteStartArray("mentions");
                    foreach (var uid in mentions)
                        w.WriteNumberValue(uid);
                    w.WriteEndArray();
                }
                if (!string.IsNullOrEmpty(replyTo))
                    w.WriteString("replyTo", replyTo);
                // 颜色、段位标志与赞助标签跟色只随账号通道发送。
                if (useLauncherChannel)
                {
                    if (!string.IsNullOrWhiteSpace(color))
                        w.WriteString("color", color.Trim());
                    if (rankTags is not null)
                    {
                        w.WriteStartArray("rankTags");
                        foreach (var tag in rankTags)
                            w.WriteStringValue(tag);
                        w.WriteEndArray();
                    }
                    if (sponsorTagFollowColor is true)
                        w.WriteBoolean("sponsorTagFollowColor", true);
                }
                // groupTag：范围 1..8，越界或缺省都当未选。
                if (groupTag is >= 1 and <= 8)
                    w.WriteNumber("groupTag", groupTag);
            });

            // Public posts go to the base URL itself; account posts go to the console messages
            // route.
            var postUrl = useLauncherChannel
                ? consoleOrigin + "/api/launcher/danmaku/messages"
                : baseUrl;
            var reply = await CallAsync(HttpMethod.Post, postUrl, payload, cancel, useLauncherChannel)
                .ConfigureAwait(false);
            // Post-stage fallback: the back-off starts and the loop restarts, so the next pass
            // fetches a new nonce from the public route before posting there without the
            // account-only fields.
            if (useLauncherChannel && IsEndpointNotDeployed(reply) && !fellBackFrom404)
            {
                MarkLauncherEndpoint404();
                useLauncherChannel = false;
                fellBackFrom404 = true;
                _log.Warn("启动器账号发送接口返回 HTTP 404（" + postUrl + "）：无缝回落到公开通道 " + baseUrl);
                continue;
            }

            // After the fallback check, a transport failure ends the send as Offline with the
            // retry flag so far.
            if (!reply.Reached)
                return Failure(DanmakuSendOutcome.Offline, reply.Failure) with { Retried = retried };

            // Only the first stale_request 409 loops back; a second one reaches InterpretSend and
            // comes back as StaleRequest.
            if (reply.Status == (int)HttpStatusCode.Conflict
                && ReadString(reply.Body, "code") == "stale_request"
                && !retried)
            {
                retried = true;
                _log.Info("发送被判定为 stale_request：重新取 nonce 再试一次");
                continue;
            }

            // The retry flag, the channel actually used and the cooldown header are stamped over
            // whatever InterpretSend returns, failures included.
            return InterpretSend(reply, useLauncherChannel) with
            {
                Retried = retried,
                UsedLauncherChannel = useLauncherChannel,
                CooldownSeconds = reply.CooldownSeconds,
            };
        }

        return Failure(DanmakuSendOutcome.StaleRequest, "nonce 连续失效（重试一次仍然失败）", code: "stale_request")
            with { Retried = true };
    }

    /// <summary>
    /// @哦鲸鲸 的便捷入口：<c>mentions=[0]</c>。
    /// </summary>
    internal Task<DanmakuSendResult> AskBotAsync(
        string question,
        string? replyTo = null,
        CancellationToken cancel = default)
        => SendAsync(question, new[] { BotUid }, replyTo, cancel: cancel);

    /// <summary>
    /// 待复核弹幕的结果：<c>POST .../review</c>，正文 <c>{"token":"&lt;48 hex&gt;"}</c>。
    /// </summary>
    internal async Task<DanmakuReviewResult> GetReviewAsync(
        string reviewToken,
        bool useLauncherChannel = false,
        CancellationToken cancel = default)
    {
        // Checked before any request; it is the same 48-hex shape as the ReviewToken a 202 send
        // reply carries.
        if (!IsLowerHex(reviewToken, 48))
            return new DanmakuReviewResult(
                false, string.Empty, null, "token_invalid", 0, "复核编号不是 48 位十六进制");

        var payload = WriteJson(w => w.WriteString("token", reviewToken));
        // The caller's channel hint is honoured only while the account channel is still active and
        // not backed off, so a review begun on the account route may be polled on the public one.
        var usesLauncherChannel = useLauncherChannel && AccountChannelActive && !IsLauncherEndpointMarked404;
        var url = usesLauncherChannel
            ? ConsoleOrigin + "/api/launcher/danmaku/review"
            : BaseUrl + "/review";
        var reply = await CallAsync(HttpMethod.Post, url, payload, cancel, usesLauncherChannel)
            .ConfigureAwait(false);
        // Transport failure leaves state and code empty, which marks the result as not known.
        if (!reply.Reached)
            return new DanmakuReviewResult(false, string.Empty, null, string.Empty, 0, reply.Failure);
        // 404 is reported as a finished review in state "rejected" with code review_not_found, not
        // as a transport error.
        if (reply.Status == (int)HttpStatusCode.NotFound)
            return new DanmakuReviewResult(
                false, "rejected", null, "review_not_found", 0, ErrorText(reply.Body, "链接审核已过期或不存在"));
        if (reply.Status != (int)HttpStatusCode.OK)
            return new DanmakuReviewResult(false, string.Empty, null, string.Empty, 0, $"HTTP {reply.Status}");

        // Each field is read independently; missing ones become empty strings, 0, or a null
        // message.
        var state = ReadString(reply.Body, "state");
        var code = ReadString(reply.Body, "code");
        var retryAfter = ReadInt(reply.Body, "retryAfter", 0);
        var message = TryReadMessage(reply.Body, "message");
        var detail = ErrorText(reply.Body, string.Empty);
        // The first flag is true whenever the reply carries any non-empty state string.
        return new DanmakuReviewResult(
            state.Length > 0, state, message, code, retryAfter, detail);
    }

    #region appearance

    /// <summary>
    /// 读取站点账号的外观偏好：<c>GET /api/launcher/preferences</c>（账号客户端）。
    /// 没登录时不等网络，直接返回未读取。
    /// </summary>
    internal async Task<DanmakuPreferencesResult> GetPreferencesAsync(CancellationToken cancel = default)
    {
        // No request is made while signed out; the "default" color and empty lists mirror the
        // shape of an empty successful read.
        if (!IsSignedIn)
            return new DanmakuPreferencesResult(
                false, System.Array.Empty<string>(), System.Array.Empty<string>(),
                System.Array.Empty<string>(), "default", null,
                "尚未登录启动器账号");
        // Preferences always go through the account client to the console origin, whatever the
        // useAccount setting says.
        var reply = await CallAsync(HttpMethod.Get,
            ConsoleOrigin + "/api/launcher/preferences",
            null, cancel, useAccount: true).ConfigureAwait(false);
        if (!reply.Reached)
            return new DanmakuPreferencesResult(
                false, System.Array.Empty<string>(), System.Array.Empty<string>(),
                System.Array.Empty<string>(), "default", null, reply.Failure);
        if (reply.Status != (int)HttpStatusCode.OK)
            return new DanmakuPreferencesResult(
                false, System.Array.Empty<string>(), System.Array.Empty<string>(),
                System.Array.Empty<string>(), "default", null,
                $"{ErrorText(reply.Body, "读取外观偏好失败")}（HTTP {reply.Status}）");
        try
        {
            // The body is parsed once here, and the element-based helpers read from this root
            // instead of re-parsing per field.
            using var doc = JsonDocument.Parse(reply.Body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return new DanmakuPreferencesResult(
                    false, System.Array.Empty<string>(), System.Array.Empty<string>(),
                    System.Array.Empty<string>(), "default", null, "偏好响应格式异常");
            // Missing lists become empty arrays; non-string or empty items are skipped.
            var colors = ReadStringArray(root, "colors");
            var rankTags = ReadStringArray(root, "rankTags");
            var bundles = ReadStringArray(root, "bundles");
            var selectedColor = "default";
            // Stays null unless preferences.rankTags is an array, so callers can tell an absent
            // key from an empty array.
            IReadOnlyList<string>? selectedRankTags = null;
            if (root.TryGetProperty("preferences", out var prefs) && prefs.ValueKind == JsonValueKind.Object)
            {
                var c = ReadString(prefs, "color");
                // An empty or missing color keeps "default".
                if (c.Length > 0) selectedColor = c;
                if (prefs.TryGetProperty("rankTags", out var rt) && rt.ValueKind == JsonValueKind.Array)
                    selectedRankTags = ReadStringArray(prefs, "rankTags");
            }
            // The empty detail string marks a successful read.
            return new DanmakuPreferencesResult(true, colors, rankTags, bundles,
                selectedColor, selectedRankTags, string.Empty);
        }
        catch (JsonException)
        {
            return new DanmakuPreferencesResult(
                false, System.Array.Empty<string>(), System.Array.Empty<string>(),
                System.Array.Empty<string>(), "default", null, "偏好 JSON 解析失败");
        }
    }

    /// <summary>
    /// 从保存偏好的响应正文里取当前色与段位标志。
    /// </summary>
    private static (string Color, IReadOnlyList<string>? RankTags) ReadSavedPreferences(string json)
    {
        // Missing or non-object preferences give an empty color and null tags; a missing or
        // non-array rankTags keeps the color and gives null tags.
        if (!TryReadProperty(json, "preferences", out var prefs) || prefs.ValueKind != JsonValueKind.Object)
            return (string.Empty, null);
        var color = ReadString(prefs, "color");
        if (!prefs.TryGetProperty("rankTags", out var rt) || rt.ValueKind != JsonValueKind.Array)
            return (color, null);
        return (color, ReadStringArray(prefs, "rankTags"));
    }

    /// <summary>
    /// 保存外观偏好：<c>PUT /api/launcher/preferences</c>，
    /// 正文 <c>{"color":"…","rankTags":[…] / null}</c>。
    /// </summary>
    internal async Task<DanmakuPreferencesSaveResult> SavePreferencesAsync(
        string color, IReadOnlyList<string>? rankTags, CancellationToken cancel = default)
    {
        if (!IsSignedIn)
            return new DanmakuPreferencesSaveResult(
                false, DanmakuLocale.PreferenceSignInRequired(null));
        // Blank color is sent as "default"; null rankTags is written as JSON null rather than
        // omitted, which lets a caller send an explicit cleared value.
        var payload = WriteJson(w =>
        {
            w.WriteString("color", string.IsNullOrWhiteSpace(color) ? "default" : color.Trim());
            if (rankTags is null) w.WriteNull("rankTags");
            else
            {
                w.WriteStartArray("rankTags");
                foreach (var tag in rankTags) w.WriteStringValue(tag);
                w.WriteEndArray();
            }
        });
        // PUT always uses the account client, like the read above.
        var reply = await CallAsync(HttpMethod.Put,
            ConsoleOrigin + "/api/launcher/preferences",
            payload, cancel, useAccount: true).ConfigureAwait(false);
        // Transport failure counts as retryable unless the caller's own token was cancelled.
        if (!reply.Reached)
            return new DanmakuPreferencesSaveResult(false, reply.Failure)
            { Reached = false, Retryable = !cancel.IsCancellationRequested };
        // Any 2xx counts as saved, and the preferences the server echoes back are returned so the
        // UI can show what was stored.
        if (reply.Status is >= (int)HttpStatusCode.OK and < (int)HttpStatusCode.MultipleChoices)
        {
            var (savedColor, savedRankTags) = ReadSavedPreferences(reply.Body);
            return new DanmakuPreferencesSaveResult(true, "已保存")
            { Reached = true, Status = reply.Status, SavedColor = savedColor, SavedRankTags = savedRankTags };
        }
        // 401 is never retryable; the user has to sign in again first.
        if (reply.Status == (int)HttpStatusCode.Unauthorized)
            return new DanmakuPreferencesSaveResult(
                false, ErrorText(reply.Body, "账号登录已过期，请重新登录启动器账号"))
            { Reached = true, Status = reply.Status, Retryable = false };
        // Example: HTTP 503 gives Retryable true and HTTP 404 false; the body's error text, when
        // present, replaces the generic text.
        return new DanmakuPreferencesSaveResult(
            false, $"{ErrorText(reply.Body, "保存外观偏好失败")}（HTTP {reply.Status}）")
        {
            Reached = true, Status = reply.Status,
            // 其余 4xx 重试也不会变；408/429/5xx 可重试。
            Retryable = reply.Status is >= 500 or 408 or 429,
        };
    }

    #endregion

    // --------------------------------------------- 状态端点 / presence --

    /// <summary>
    /// 账号状态：<c>GET /api/launcher/danmaku/status</c>。顺带更新管理权限，
    /// 读到禁言状态时发布给订阅者。
    /// </summary>
    internal async Task<DanmakuMuteState?> RefreshStatusAsync(CancellationToken cancel = default)
    {
        // With no account host or signed out, moderation is cleared right away and no request is
        // made.
        if (_account is null || !_account.SignedIn)
        {
            ApplyModerationCapability(false, string.Empty, false, "未登录");
            return null;
        }
        // During the back-off the status request is skipped and moderation revoked, because the
        // account route is treated as absent.
        if (IsLauncherEndpointMarked404)
        {
            ApplyModerationCapability(false, string.Empty, false, "启动器弹幕接口未部署");
            return null;
        }
        // The status request always uses the account client.
        var reply = await CallAsync(
            HttpMethod.Get, ConsoleOrigin + "/api/launcher/danmaku/status",
            null, cancel, useAccount: true).ConfigureAwait(false);
        // The route-not-deployed test runs before the Reached test and starts the five-minute
        // back-off shared with sending and presence.
        if (IsEndpointNotDeployed(reply))
        {
            MarkLauncherEndpoint404();
            ApplyModerationCapability(false, string.Empty, false, "启动器弹幕接口未部署（404）");
            _log.Info("启动器账号弹幕状态接口返回 404（服务端未部署），跳过账号禁言预检");
            return null;
        }
        // A transport failure changes nothing: moderation stays as it was and no mute state is
        // published.
        if (!reply.Reached)
            return null;
        // 401 and 403 revoke moderation; other non-200 statuses, such as 500, leave the current
        // capability until the next heartbeat.
        if (reply.Status == (int)HttpStatusCode.Unauthorized)
        {
            ApplyModerationCapability(false, string.Empty, false, "登录已过期（401）");
            return null;
        }
        if (reply.Status == (int)HttpStatusCode.Forbidden)
        {
            ApplyModerationCapability(false, string.Empty, false, "无管理权限（403）");
            return null;
        }
        if (reply.Status != (int)HttpStatusCode.OK)
        {
            _log.Info($"状态接口暂时不可用（HTTP {reply.Status}）：保持当前管理权限，等下次心跳对账");
            return null;
        }
        // A 200 always re-applies all three moderation fields, defaulting missing ones to false or
        // empty, before the mute state is parsed.
        ApplyModerationCapability(
            ReadBool(reply.Body, "canModerate", fallback: false),
            ReadString(reply.Body, "staff"),
            ReadBool(reply.Body, "gold", fallback: false),
            "status");
        // An unparsable mute state returns null, but the moderation update above still stands.
        if (!DanmakuMuteState.TryParse(reply.Body, out var state))
            return null;
        DanmakuMuteHub.Publish(state);
        return state;
    }

    /// <summary>
    /// Alias of RefreshStatusAsync, so checking the mute status also refreshes the moderation
    /// capability.
    /// </summary>
    internal Task<DanmakuMuteState?> GetAccountMuteStatusAsync(CancellationToken cancel = default)
        => RefreshStatusAsync(cancel);

    private void ApplyModerationCapability(bool canModerate, string staff, bool gold, string reason)
    {
        // Null staff becomes empty and is trimmed, so " admin " and "admin" count as the same
        // role.
        var role = (staff ?? string.Empty).Trim();
        // The change test runs before assignment; the log line and the event fire only on a real
        // change, so repeated identical answers stay silent.
        var changed = _canModerate != canModerate
                      || !string.Equals(_staffRole, role, StringComparison.Ordinal)
                      || _gold != gold;
        _canModerate = canModerate;
        _staffRole = role;
        _gold = gold;
        if (!changed) return;
        _log.Info(canModerate
            ? $"弹幕管理权限：已开启（角色 {role}{(_gold ? " · 金色" : string.Empty)}，来源 {reason}）"
            : "弹幕管理权限：已关闭（来源 " + reason + "）");
        try
        {
            // An InvalidOperationException from a subscriber is swallowed so a capability update
            // cannot fail the request that triggered it.
            ModerationCapabilityChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Revokes moderation through the same path as a status reply, so subscribers are notified if
    /// it was on.
    /// </summary>
    internal void InvalidateModeration(string reason) =>
        ApplyModerationCapability(false, string.Empty, false, reason);

    /// <summary>
    /// Ends the admin back-off at once, so the next admin call goes to the network again.
    /// </summary>
    internal void ClearAdminEndpointMarker() =>
        Volatile.Write(ref _adminEndpointUnavailableUntil, 0);

    /// <summary>
    /// 在线心跳：<c>POST /api/launcher/danmaku/presence</c>，正文 <c>{}</c>。
    /// </summary>
    /// <remarks>
    /// 返回值：<c>true</c>/<c>false</c> = 服务端给出的 <c>active</c>；<c>null</c> = 这次没有
    /// 可读结论（没走账号通道/接口未部署/传输失败）——不要把 null 当 false。
    /// </remarks>
    internal async Task<bool?> SendPresenceAsync(CancellationToken cancel = default)
    {
        // Without the account channel or during the back-off there is no answer to give, hence
        // null rather than false.
        if (!UseLauncherDanmakuChannel || IsLauncherEndpointMarked404)
            return null;
        // The body is the literal empty JSON object.
        var reply = await CallAsync(
            HttpMethod.Post, ConsoleOrigin + "/api/launcher/danmaku/presence",
            "{}", cancel, useAccount: true).ConfigureAwait(false);
        // An undeployed presence route starts the shared back-off, which also pauses account sends
        // and status refreshes for five minutes.
        if (IsEndpointNotDeployed(reply))
        {
            MarkLauncherEndpoint404();
            _log.Info("启动器账号弹幕在线心跳接口返回 404（服务端未部署），暂停心跳");
            return null;
        }
        if (!reply.Reached || reply.Status != (int)HttpStatusCode.OK)
            return null;
        // Only a JSON boolean "active" yields a value; a number, string or missing key yields
        // null.
        return TryReadProperty(reply.Body, "active", out var activeEl)
               && activeEl.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? activeEl.GetBoolean()
            : null;
    }

    #region 禁言 / 复核

    /// <summary>
    /// Every admin route lives under the console origin, never under the public base URL.
    /// </summary>
    private string AdminUrl(string suffix) => ConsoleOrigin + "/api/launcher/danmaku/admin/" + suffix;

    /// <summary>
    /// 管理动作的前置检查：接口未部署、未登录或没有管理权限时挡下。
    /// </summary>
    private bool TryBlockAdmin(out DanmakuAdminOutcome outcome, out string detail)
    {
        // Check order: missing route first, then sign-in, then permission; the first failing check
        // decides the outcome and detail.
        if (AdminEndpointUnavailable)
        {
            outcome = DanmakuAdminOutcome.NotDeployed;
            detail = AdminUnavailableDetail;
            return true;
        }
        if (!IsSignedIn)
        {
            outcome = DanmakuAdminOutcome.NotPermitted;
            detail = "尚未登录启动器账号";
            return true;
        }
        if (!CanModerate)
        {
            outcome = DanmakuAdminOutcome.NotPermitted;
            detail = "当前账号没有弹幕管理权限";
            return true;
        }
        outcome = DanmakuAdminOutcome.Ok;
        detail = string.Empty;
        return false;
    }

    /// <summary>
    /// Maps an admin reply status to an outcome and a user detail, preferring the server's error
    /// text when present. A 405 or a route-not-deployed 404 also starts the ten-minute admin
    /// back-off.
    /// </summary>
    private DanmakuAdminOutcome ReadAdminStatus(HttpReply reply, out string detail)
    {
        var code = ReadString(reply.Body, "code");
        var error = ErrorText(reply.Body, string.Empty);
        switch (reply.Status)
        {
            case 200:
            case 201:
                detail = string.Empty;
                return DanmakuAdminOutcome.Ok;
            case 400:
                detail = error.Length > 0 ? error : "管理请求无效";
                return DanmakuAdminOutcome.Rejected;
            case 401:
                detail = "账号登录已过期，请重新登录启动器账号";
                return DanmakuAdminOutcome.Unauthorized;
            case 402:
                detail = error.Length > 0 ? error : "账号权限不足（HTTP 402），请确认这个账号已开通弹幕管理";
                return DanmakuAdminOutcome.NotPermitted;
            case 403:
                detail = error.Length > 0 ? error : "当前账号无弹幕管理权限。";
                return DanmakuAdminOutcome.NotPermitted;
            case 404:
                // A 404 carrying error "not_found" means the route is missing; any other 404 means
                // the record is gone.
                if (IsEndpointNotDeployed(reply))
                {
                    MarkAdminEndpointsUnavailable();
                    detail = AdminUnavailableDetail;
                    return DanmakuAdminOutcome.NotDeployed;
                }
                detail = error.Length > 0 ? error : "这条记录已不存在";
                return DanmakuAdminOutcome.NotFound;
            // 405 is handled like a missing route, so admin calls pause for ten minutes.
            case 405:
                MarkAdminEndpointsUnavailable();
                detail = "管理接口不接受这个请求方法（HTTP 405）";
                return DanmakuAdminOutcome.NotDeployed;
            case 409:
                detail = error.Length > 0 ? error : "这条记录已被其他操作处理";
                // A 409 is a stale nonce only when code is "stale_request"; the mute and review
                // actions retry that once with a new nonce.
                return code == "stale_request"
                    ? DanmakuAdminOutcome.StaleRequest
                    : DanmakuAdminOutcome.Conflict;
            case 415:
                detail = error.Length > 0 ? error : "管理请求的 Content-Type 不被接受";
                return DanmakuAdminOutcome.Rejected;
            case 429:
                detail = error.Length > 0 ? error : "管理操作太频繁，稍后再试";
                return DanmakuAdminOutcome.RateLimited;
            default:
                detail = error.Length > 0
                    ? $"{error}（HTTP {reply.Status}）"
                    : $"弹幕管理暂时不可用（HTTP {reply.Status}）";
                return DanmakuAdminOutcome.Unavailable;
        }
    }

    /// <summary>
    /// 申请一次性管理 nonce（<c>GET /api/launcher/danmaku/admin/nonce?action=&lt;verb&gt;</c>）。
    /// 每次禁言/复核之前各调一次。
    /// </summary>
    internal async Task<DanmakuAdminNonceResult> GetAdminNonceAsync(
        string action, CancellationToken cancel = default)
    {
        // Null becomes empty and fails the check; the verb is validated before the block checks,
        // so a wrong verb never reaches the network.
        var wanted = (action ?? string.Empty).Trim();
        if (wanted is not ("mute" or "review"))
            return new DanmakuAdminNonceResult(
                false, string.Empty, "管理操作只能是 mute 或 review", DanmakuAdminOutcome.Rejected);
        // Blocked calls return the outcome and detail chosen by TryBlockAdmin without a request.
        if (TryBlockAdmin(out var blocked, out var blockedDetail))
            return new DanmakuAdminNonceResult(false, string.Empty, blockedDetail, blocked);

        // The verb is already one of two fixed words, so it is appended without escaping.
        var reply = await CallAsync(
            HttpMethod.Get, AdminUrl("nonce") + "?action=" + wanted, null, cancel, useAccount: true)
            .ConfigureAwait(false);
        if (!reply.Reached)
            return new DanmakuAdminNonceResult(false, string.Empty, reply.Failure, DanmakuAdminOutcome.Offline);
        var outcome = ReadAdminStatus(reply, out var detail);
        if (outcome != DanmakuAdminOutcome.Ok)
            return new DanmakuAdminNonceResult(false, string.Empty, detail, outcome);
        var nonce = ReadString(reply.Body, "nonce");
        // Only a length of 8 to 128 is checked here, looser than the strict 48-hex test on send
        // nonces.
        if (nonce.Length is < 8 or > 128)
            return new DanmakuAdminNonceResult(
                false, string.Empty, "服务端给的 nonce 结构不认识", DanmakuAdminOutcome.Unavailable);
        return new DanmakuAdminNonceResult(true, nonce, string.Empty, DanmakuAdminOutcome.Ok);
    }

    /// <summary>
    /// 封禁一条弹幕并把发送者禁言（<c>POST /api/launcher/danmaku/admin/mutes</c>，
    /// 正文 <c>{"nonce","messageId","duration"}</c>）。
    /// nonce 已失效只重试一次，再失败就把原因交给界面。
    /// </summary>
    internal async Task<DanmakuMuteActionResult> MuteMessageAsync(
        string messageId, string duration, CancellationToken cancel = default)
    {
        // messageId must be a "D"-form GUID and duration must pass
        // DanmakuMuteDuration.IsValidToken, both before any nonce is requested.
        if (!Guid.TryParseExact(messageId, "D", out _))
            return new DanmakuMuteActionResult(
                false, null, "弹幕编号不是 UUID", DanmakuAdminOutcome.Rejected);
        var span = (duration ?? string.Empty).Trim();
        if (!DanmakuMuteDuration.IsValidToken(span))
            return new DanmakuMuteActionResult(
                false, null, "禁言时长无效", DanmakuAdminOutcome.Rejected);

        // Each attempt takes a new nonce; a StaleRequest on the first attempt loops, and on the
        // second it is returned to the caller as is.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var nonce = await GetAdminNonceAsync("mute", cancel).ConfigureAwait(false);
            if (!nonce.Ok)
                return new DanmakuMuteActionResult(false, null, nonce.Detail, nonce.Outcome);

            var payload = WriteJson(w =>
            {
                w.WriteString("nonce", nonce.Nonce);
                w.WriteString("messageId", messageId);
                w.WriteString("duration", span);
            });
            var reply = await CallAsync(
                HttpMethod.Post, AdminUrl("mutes"), payload, cancel, useAccount: true)
                .ConfigureAwait(false);
            // Transport failure is reported as Offline with the failure text.
            if (!reply.Reached)
                return new DanmakuMuteActionResult(false, null, reply.Failure, DanmakuAdminOutcome.Offline);
            var outcome = ReadAdminStatus(reply, out var detail);
            if (outcome == DanmakuAdminOutcome.StaleRequest && attempt == 0)
                continue;
            if (outcome != DanmakuAdminOutcome.Ok)
                return new DanmakuMuteActionResult(false, null, detail, outcome);

            // A success whose body has no readable mute object still reports success, with a null
            // record.
            var record = TryReadMute(reply.Body, "mute");
            _log.Info($"管理禁言成功：{messageId} · {span}");
            return new DanmakuMuteActionResult(true, record, "已封禁这条弹幕并对发送者禁言", DanmakuAdminOutcome.Ok);
        }
        return new DanmakuMuteActionResult(
            false, null, "管理请求已失效，请重试一次", DanmakuAdminOutcome.StaleRequest);
    }

    /// <summary>列出当前禁言（<c>GET /api/launcher/danmaku/admin/mutes</c>）。</summary>
    internal async Task<DanmakuMutesResult> ListMutesAsync(CancellationToken cancel = default)
    {
        // Listing needs no nonce; only the block checks run before the GET.
        if (TryBlockAdmin(out var blocked, out var blockedDetail))
            return new DanmakuMutesResult(
                false, System.Array.Empty<DanmakuMuteRecord>(), blockedDetail, blocked);

        var reply = await CallAsync(
            HttpMethod.Get, AdminUrl("mutes"), null, cancel, useAccount: true).ConfigureAwait(false);
        if (!reply.Reached)
            return new DanmakuMutesResult(
                false, System.Array.Empty<DanmakuMuteRecord>(), reply.Failure, DanmakuAdminOutcome.Offline);
        var outcome = ReadAdminStatus(reply, out var detail);
        if (outcome != DanmakuAdminOutcome.Ok)
            return new DanmakuMutesResult(
                false, System.Array.Empty<DanmakuMuteRecord>(), detail, outcome);

        var list = new List<DanmakuMuteRecord>();
        // Entries that are not objects or do not parse are skipped, so a partly malformed list
        // still returns its valid records.
        if (TryReadProperty(reply.Body, "mutes", out var mutes) && mutes.ValueKind == JsonValueKind.Array)
            foreach (var entry in mutes.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.Object) continue;
                if (DanmakuMuteRecord.TryParse(entry, out var record) && record is not null)
                    list.Add(record);
            }
        return new DanmakuMutesResult(true, list, string.Empty, DanmakuAdminOutcome.Ok);
    }

    /// <summary>解除禁言（<c>DELETE /api/launcher/danmaku/admin/mutes/:muteId</c>）。</summary>
    internal async Task<DanmakuLiftMuteResult> LiftMuteAsync(
        string muteId, CancellationToken cancel = default)
    {
        // Trimmed before the GUID check and lowercased for the path, so an uppercase id ends up on
        // the same URL.
        var raw = (muteId ?? string.Empty).Trim();
        if (!Guid.TryParseExact(raw, "D", out _))
            return new DanmakuLiftMuteResult(false, "禁言编号不是 UUID", DanmakuAdminOutcome.Rejected);
        var id = raw.ToLowerInvariant();
        if (TryBlockAdmin(out var blocked, out var blockedDetail))
            return new DanmakuLiftMuteResult(false, blockedDetail, blocked);

        var reply = await CallAsync(
            HttpMethod.Delete, AdminUrl($"mutes/{id}"), null, cancel, useAccount: true).ConfigureAwait(false);
        if (!reply.Reached)
            return new DanmakuLiftMuteResult(false, reply.Failure, DanmakuAdminOutcome.Offline);
        var outcome = ReadAdminStatus(reply, out var detail);
        // A NotFound here is shown as an already ended mute rather than a generic missing record.
        if (outcome == DanmakuAdminOutcome.NotFound) detail = "这条禁言已经结束了";
        _log.Info(outcome == DanmakuAdminOutcome.Ok ? $"已解除禁言 {id}" : $"解除禁言失败：{detail}");
        return new DanmakuLiftMuteResult(outcome == DanmakuAdminOutcome.Ok, detail, outcome);
    }

    /// <summary>列出复核队列（<c>GET /api/launcher/danmaku/admin/word-review</c>）。
    /// <paramref name="status"/> 只接受 <c>pending</c>/<c>released</c>/<c>banned</c>/<c>all</c>。</summary>
    internal async Task<DanmakuWordReviewPage> ListWordReviewsAsync(
        string status = "pending",
        int limit = 50,
        string? cursor = null,
        CancellationToken cancel = default)
    {
        // Null status defaults to pending; anything outside the four filters is rejected before
        // the network.
        var filter = (status ?? "pending").Trim();
        if (filter is not ("pending" or "released" or "banned" or "all"))
            return new DanmakuWordReviewPage(
                false, System.Array.Empty<DanmakuWordReview>(), string.Empty, false,
                "复核状态无效", DanmakuAdminOutcome.Rejected);

        // The limit is clamped to 1..100: 0 becomes 1 and 500 becomes 100.
        var take = Math.Clamp(limit, 1, 100);
        if (TryBlockAdmin(out var blocked, out var blockedDetail))
            return new DanmakuWordReviewPage(
                false, System.Array.Empty<DanmakuWordReview>(), string.Empty, false, blockedDetail, blocked);

        var query = new StringBuilder();
        query.Append("?status=").Append(filter).Append("&limit=").Append(take.ToString(CultureInfo.InvariantCulture));
        // A cursor longer than 128 chars is dropped without notice, so the first page is requested
        // instead; accepted cursors are URL-escaped.
        if (!string.IsNullOrEmpty(cursor) && cursor!.Length <= 128)
            query.Append("&cursor=").Append(Uri.EscapeDataString(cursor));

        var reply = await CallAsync(
            HttpMethod.Get, AdminUrl("word-review") + query, null, cancel, useAccount: true)
            .ConfigureAwait(false);
        if (!reply.Reached)
            return new DanmakuWordReviewPage(
                false, System.Array.Empty<DanmakuWordReview>(), string.Empty, false, reply.Failure,
                DanmakuAdminOutcome.Offline);
        var outcome = ReadAdminStatus(reply, out var detail);
        if (outcome != DanmakuAdminOutcome.Ok)
            return new DanmakuWordReviewPage(
                false, System.Array.Empty<DanmakuWordReview>(), string.Empty, false, detail, outcome);

        var records = new List<DanmakuWordReview>();
        if (TryReadProperty(reply.Body, "records", out var array) && array.ValueKind == JsonValueKind.Array)
            foreach (var entry in array.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.Object) continue;
                if (DanmakuWordReview.TryParse(entry, out var record) && record is not null)
                    records.Add(record);
            }
        // nextCursor is empty when absent; hasMore is true only for a JSON true on a non-empty
        // body.
        var next = ReadString(reply.Body, "nextCursor");
        var hasMore = reply.Body.Length > 0
                      && TryReadProperty(reply.Body, "hasMore", out var more)
                      && more.ValueKind == JsonValueKind.True;
        return new DanmakuWordReviewPage(true, records, next, hasMore, string.Empty, DanmakuAdminOutcome.Ok);
    }

    /// <summary>人工复核决定（<c>POST /api/launcher/danmaku/admin/word-review</c>）。
    /// <c>ban</c> 时 <paramref name="duration"/> 必须是合法时长词。</summary>
    internal async Task<DanmakuWordDecisionResult> DecideWordReviewAsync(
        string messageId, string action, string duration, CancellationToken cancel = default)
    {
        if (!Guid.TryParseExact(messageId, "D", out _))
            return new DanmakuWordDecisionResult(
                false, string.Empty, false, false, null, string.Empty, string.Empty,
                "弹幕编号不是 UUID", DanmakuAdminOutcome.Rejected);
        var verb = (action ?? string.Empty).Trim();
        if (verb is not ("release" or "ban"))
            return new DanmakuWordDecisionResult(
                false, string.Empty, false, false, null, string.Empty, string.Empty,
                "复核动作只能是 release 或 ban", DanmakuAdminOutcome.Rejected);
        // A duration is kept only for ban; for release it is empty and no duration key is written.
        var span = verb == "ban" ? (duration ?? string.Empty).Trim() : string.Empty;
        if (verb == "ban" && !DanmakuMuteDuration.IsValidToken(span))
            return new DanmakuWordDecisionResult(
                false, string.Empty, false, false, null, string.Empty, string.Empty,
                "封禁时长无效", DanmakuAdminOutcome.Rejected);

        // Same two-attempt nonce pattern as MuteMessageAsync, using the "review" nonce.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var nonce = await GetAdminNonceAsync("review", cancel).ConfigureAwait(false);
            if (!nonce.Ok)
                return new DanmakuWordDecisionResult(
                    false, string.Empty, false, false, null, string.Empty, string.Empty,
                    nonce.Detail, nonce.Outcome);

            var payload = WriteJson(w =>
            {
                w.WriteString("nonce", nonce.Nonce);
                w.WriteString("messageId", messageId);
                w.WriteString("action", verb);
                if (span.Length > 0) w.WriteString("duration", span);
            });
            var reply = await CallAsync(
                HttpMethod.Post, AdminUrl("word-review"), payload, cancel, useAccount: true)
                .ConfigureAwait(false);
            if (!reply.Reached)
                return new DanmakuWordDecisionResult(
                    false, string.Empty, false, false, null, string.Empty, string.Empty, reply.Failure,
                    DanmakuAdminOutcome.Offline);
            var outcome = ReadAdminStatus(reply, out var detail);
            if (outcome == DanmakuAdminOutcome.StaleRequest && attempt == 0)
                continue;
            if (outcome != DanmakuAdminOutcome.Ok)
                return new DanmakuWordDecisionResult(
                    false, string.Empty, false, false, null, string.Empty, string.Empty, detail,
                    outcome);

            // muted and status default to false and empty when missing.
            var muted = ReadBool(reply.Body, "muted", fallback: false);
            var status = ReadString(reply.Body, "status");
            var permanent = false;
            DateTimeOffset? expiresAt = null;
            // A null expiresAt means permanent only when muted is true, and a string is parsed as
            // a timestamp. A missing or unparsable value leaves expiresAt null and permanent
            // false.
            if (TryReadProperty(reply.Body, "expiresAt", out var until))
            {
                if (until.ValueKind == JsonValueKind.Null)
                    permanent = muted;
                else if (until.ValueKind == JsonValueKind.String
                         && DanmakuMuteState.TryParseTimestamp(until.GetString() ?? string.Empty, out var parsed))
                    expiresAt = parsed;
            }
            var sanctionSpan = ReadString(reply.Body, "sanction", "duration");
            // Example: muted true, expiresAt null and no sanction.duration give sanctionSpan
            // "permanent".
            if (permanent && sanctionSpan.Length == 0) sanctionSpan = "permanent";
            var note = ReadString(reply.Body, "sanction", "reason");
            _log.Info($"人工复核：{messageId} → {status}" +
                      $"（{verb}{(span.Length > 0 ? " · " + span : string.Empty)}）");
            // matchedWord is read separately and set through the initializer; it is empty when
            // absent.
            return new DanmakuWordDecisionResult(
                true, status, muted, permanent, expiresAt, sanctionSpan, note, string.Empty,
                DanmakuAdminOutcome.Ok) { Word = ReadString(reply.Body, "matchedWord") };
        }
        return new DanmakuWordDecisionResult(
            false, string.Empty, false, false, null, string.Empty, string.Empty,
            "复核请求已失效，请重试一次", DanmakuAdminOutcome.StaleRequest);
    }

    /// <summary>打开一条管理状态流。</summary>
    internal DanmakuModerationStream CreateModerationStream(Func<bool> quiet)
        => new(this, _account, _log, quiet);

    /// <summary>
    /// Returns null when the named property is missing, is not an object, or fails
    /// DanmakuMuteRecord.TryParse.
    /// </summary>
    private static DanmakuMuteRecord? TryReadMute(string json, string name)
    {
        if (!TryReadProperty(json, name, out var element) || element.ValueKind != JsonValueKind.Object)
            return null;
        return DanmakuMuteRecord.TryParse(element, out var record) ? record : null;
    }

    #endregion

    /// <summary>
    /// Maps a send reply to a DanmakuSendResult. 201 is Sent with the parsed message and 202 is
    /// PendingReview with a review token. Error statuses become Rejected, Muted, StaleRequest,
    /// RateLimited, GuestBotUsed or Unavailable according to status and code.
    /// </summary>
    private DanmakuSendResult InterpretSend(HttpReply reply, bool usedAccount)
    {
        var code = ReadString(reply.Body, "code");
        switch (reply.Status)
        {
            case (int)HttpStatusCode.Created:
                // On 201 the whole body is parsed as the message; a body that does not parse turns
                // the success into Rejected with code unknown_message.
                var message = TryReadMessage(reply.Body, string.Empty);
                if (message is null)
                    return Failure(DanmakuSendOutcome.Rejected, "服务端说发布成功，但消息结构不认识", "unknown_message");
                // botReply.status is only logged and passed through; a "cooldown" status also logs
                // botReply.retryAfter seconds.
                var botStatus = ReadString(reply.Body, "botReply", "status");
                if (botStatus.Length > 0)
                    _log.Info("哦鲸鲸：" + botStatus +
                              (botStatus == "cooldown"
                                  ? $"（{ReadInt(reply.Body, "botReply", "retryAfter", 0)} 秒后可再问）"
                                  : string.Empty));
                // A missing badge after an account send is only logged as a warning and does not
                // change the outcome.
                var badge = IdentityBadgeOf(message);
                if (badge.Length > 0)
                    _log.Info($"服务端回执带账号身份：{badge}（自己的弹幕会按该身份显示）");
                else if (usedAccount)
                    _log.Warn("账号通道已带身份，但回执里没有身份标记：站点可能还按游客处理");
                // UsedAccount reflects the channel the post actually went to, after any 404
                // fallback.
                return new DanmakuSendResult(DanmakuSendOutcome.Sent, "已发布")
                {
                    Message = message,
                    CooldownSeconds = reply.CooldownSeconds,
                    BotReplyStatus = botStatus,
                    UsedAccount = usedAccount,
                    AccountBadge = badge,
                };

            case (int)HttpStatusCode.Accepted:
                // The token returned here is what GetReviewAsync expects for polling the review.
                return new DanmakuSendResult(DanmakuSendOutcome.PendingReview, "正文含链接，正在复核")
                {
                    ReviewToken = ReadString(reply.Body, "token"),
                    CooldownSeconds = reply.CooldownSeconds,
                };

            case (int)HttpStatusCode.BadRequest:
                // A missing code falls back to "invalid_request"; likewise 401 falls back to
                // "auth_expired" and 422 to "blocked".
                return Failure(DanmakuSendOutcome.Rejected, ErrorText(reply.Body, "发送请求有误"), code.Length > 0 ? code : "invalid_request");

            // On the account channel a 401 always shows the expired-login text, ignoring the
            // server's error text.
            case (int)HttpStatusCode.Unauthorized:
                return Failure(
                    DanmakuSendOutcome.Rejected,
                    usedAccount ? "账号登录已过期，请重新登录启动器账号" : ErrorText(reply.Body, "身份认证失败"),
                    code.Length > 0 ? code : "auth_expired");

            case (int)HttpStatusCode.Forbidden:
                // 403 code=muted：发送者此刻被禁言。
                return code != "muted"
                    ? Failure(DanmakuSendOutcome.Rejected, ErrorText(reply.Body, "这条弹幕不让发"), code)
                    : MutedResult(reply, code);

            case (int)HttpStatusCode.Conflict:
                // Each 409 code maps to its own outcome; unknown codes become a plain rejection.
                return code switch
                {
                    "stale_request" => Failure(DanmakuSendOutcome.StaleRequest, ErrorText(reply.Body, "弹幕请求已失效"), code),
                    "mention_unavailable" => Failure(DanmakuSendOutcome.MentionUnavailable, ErrorText(reply.Body, "@ 的对象已不可用"), code),
                    "reply_unavailable" => Failure(DanmakuSendOutcome.ReplyUnavailable, ErrorText(reply.Body, "引用的弹幕已不可用"), code),
                    _ => Failure(DanmakuSendOutcome.Rejected, ErrorText(reply.Body, "发送被拒绝"), code),
                };

            case (int)HttpStatusCode.UnprocessableEntity:
                return Failure(DanmakuSendOutcome.Rejected, ErrorText(reply.Body, "内容被拦下（屏蔽词或离线镜像）"), code.Length > 0 ? code : "blocked");

            case 429:
                // The guest daily bot limit gets its own outcome and a reset time from resetAt;
                // other 429s are plain rate limits with the Retry-After seconds.
                if (code == "guest_bot_daily_limit")
                    return Failure(DanmakuSendOutcome.GuestBotUsed, ErrorText(reply.Body, "游客每天只能 @ 哦鲸鲸 一次"), code,
                        retryAfter: reply.RetryAfterSeconds)
                    with { BlockedUntil = ReadBlockedUntil(reply.Body, "resetAt") };
                return Failure(DanmakuSendOutcome.RateLimited, ErrorText(reply.Body, "发得太快（站点限 2 条/分钟）"), code,
                    retryAfter: reply.RetryAfterSeconds);

            // 503 becomes Unavailable; other unlisted statuses fall to Rejected with the HTTP code
            // appended.
            case (int)HttpStatusCode.ServiceUnavailable:
                return Failure(DanmakuSendOutcome.Unavailable, ErrorText(reply.Body, "服务暂时不可用"), code);

            default:
                return Failure(DanmakuSendOutcome.Rejected, $"{ErrorText(reply.Body, "发送失败")}（HTTP {reply.Status}）", code);
        }
    }

    /// <summary>
    /// Shared by the nonce-stage 403 and the post-stage 403. A parsable expiresAt gives
    /// BlockedUntil, and any other value marks the mute permanent. A source of "community" sets
    /// BlockedCommunity in both cases.
    /// </summary>
    private DanmakuSendResult MutedResult(HttpReply reply, string code)
    {
        var failure = Failure(DanmakuSendOutcome.Muted, ErrorText(reply.Body, "已被禁言"), code);
        var community = string.Equals(
            ReadString(reply.Body, "source"), "community", StringComparison.Ordinal);
        return ReadBlockedUntil(reply.Body, "expiresAt") is { } until
            ? failure with { BlockedUntil = until, BlockedCommunity = community }
            : failure with { BlockedPermanent = true, BlockedCommunity = community };
    }

    /// <summary>读出解禁时间点；读不出来就返回 null，不猜。</summary>
    private static DateTimeOffset? ReadBlockedUntil(string body, string name)
    {
        var text = ReadString(body, name);
        return DanmakuMuteState.TryParseTimestamp(text, out var parsed) ? parsed : null;
    }

    // --------------------------------------------------------- 历史 / 排队 --

    /// <summary>
    /// 历史：<c>GET {base}/history</c>。<c>partial=true</c> 只说明有来源坏了，条目仍然可用。
    /// </summary>
    internal Task<DanmakuHistoryResult> GetHistoryAsync(int limit = MaxHistory, CancellationToken cancel = default)
        => FetchHistoryAsync(cancel: cancel, endpoint: "history", limit: limit, cap: MaxHistory, newestFirstAlready: true);

    /// <summary>
    /// 最近弹幕：<c>GET {base}/recent</c>，返回条数不超过 <paramref name="limit"/>。
    /// </summary>
    internal Task<DanmakuHistoryResult> GetRecentAsync(int limit = 120, CancellationToken cancel = default)
        => FetchHistoryAsync(cancel: cancel, endpoint: "recent", limit: limit, cap: MaxRecent, newestFirstAlready: false);

    /// <summary>
    /// Shared by history and recent: clamps the count, fetches without the account flag, parses the
    /// messages array and returns entries newest first.
    /// </summary>
    private async Task<DanmakuHistoryResult> FetchHistoryAsync(
        string endpoint, int limit, int cap, bool newestFirstAlready, CancellationToken cancel)
    {
        // take is cap when limit ≤ 0, else min(limit, cap); e.g. history with limit 80 gives 50
        // and recent with limit 120 gives 120.
        var take = limit <= 0 ? cap : Math.Min(limit, cap);
        // 历史一直走匿名客户端。
        var reply = await CallAsync(HttpMethod.Get, BaseUrl + "/" + endpoint, null, cancel).ConfigureAwait(false);
        if (!reply.Reached)
            return new DanmakuHistoryResult(false, System.Array.Empty<DanmakuMessage>(), false, reply.Failure);
        if (reply.Status != (int)HttpStatusCode.OK)
            return new DanmakuHistoryResult(
                false, System.Array.Empty<DanmakuMessage>(), false,
                $"{ErrorText(reply.Body, "取历史失败")}（HTTP {reply.Status}）");

        // history already arrives newest first, so parsing stops after take entries; recent is
        // parsed in full so its newest tail can be kept.
        if (!TryReadMessages(reply.Body, newestFirstAlready ? take : int.MaxValue, out var messages, out var partial))
            return new DanmakuHistoryResult(false, System.Array.Empty<DanmakuMessage>(), false, "响应结构不认识（没有 messages 数组）");

        // recent arrives oldest first, so it keeps the last take entries in server order and
        // then flips them to newest first.
        if (!newestFirstAlready)
        {
            // Example: 500 parsed recent entries with take 120 drop the first 380 and keep 120.
            if (messages.Count > take) messages.RemoveRange(0, messages.Count - take);
            messages.Reverse();
        }
        // partial is logged as lowercase "true" or "false".
        _log.Info($"{endpoint}：{messages.Count} 条（partial={partial.ToString().ToLowerInvariant()}）");
        return new DanmakuHistoryResult(true, messages, partial, string.Empty);
    }

    /// <summary>
    /// 只在根是对象、且 <c>messages</c> 正好是一个数组时才接受。
    /// </summary>
    private static bool TryReadMessages(string json, int take, out List<DanmakuMessage> messages, out bool partial)
    {
        // Outputs are set up front, so every false return hands back an empty list.
        messages = new List<DanmakuMessage>();
        partial = false;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return false;
            // The root must be an object whose messages property is an array; anything else is
            // reported as an unknown shape.
            if (!root.TryGetProperty("messages", out var array) || array.ValueKind != JsonValueKind.Array)
                return false;
            // partial 缺省就是“没被标成半截”。
            partial = root.TryGetProperty("partial", out var flag) && flag.ValueKind == JsonValueKind.True;

            foreach (var element in array.EnumerateArray())
            {
                // Stops once take valid messages are collected; elements that fail to parse do not
                // count toward the limit.
                if (messages.Count >= take) break;
                if (DanmakuMessage.TryParse(element.GetRawText(), out var message) && message is not null)
                    messages.Add(message);
            }
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// 输入 <c>@</c> 时补全候选：<c>GET {base}/mentions?q=&lt;48 字以内&gt;</c>。
    ///
    /// 结果缓存几秒，输入快时只取最后一次。
    /// </summary>
    internal async Task<DanmakuMentionsResult> SearchMentionsAsync(string query, CancellationToken cancel = default)
    {
        var q = (query ?? string.Empty).Trim();
        // Over-long queries return Ok with an empty list rather than calling the site.
        if (q.Length > MentionQueryLimit)
            return new DanmakuMentionsResult(
                DanmakuMentionsOutcome.Ok, System.Array.Empty<DanmakuMention>(),
                $"查询超过 {MentionQueryLimit} 字，站点只会返回空");

        // The generation is taken before the cache lookup, so even a cache hit supersedes any
        // slower search still in flight.
        var generation = Interlocked.Increment(ref _mentionGeneration);
        // Example key: "<base>|True|al". An empty query yields a key ending in "|", which gets the
        // shorter cache lifetime.
        var cacheKey = $"{BaseUrl}|{AccountChannelActive}|{q}";
        if (TryGetCachedMentions(cacheKey, out var cached) && cached is not null)
            return cached;

        var reply = await CallAsync(
            HttpMethod.Get,
            BaseUrl + "/mentions?q=" + Uri.EscapeDataString(q),
            null,
            cancel).ConfigureAwait(false);

        // If a later search or a reset bumped the counter meanwhile, this reply is dropped and not
        // cached.
        if (Volatile.Read(ref _mentionGeneration) != generation)
            return new DanmakuMentionsResult(
                DanmakuMentionsOutcome.Superseded, System.Array.Empty<DanmakuMention>(), "被更新的一次输入取代");

        if (!reply.Reached)
            return new DanmakuMentionsResult(
                DanmakuMentionsOutcome.Offline, System.Array.Empty<DanmakuMention>(), reply.Failure);
        if (reply.Status != (int)HttpStatusCode.OK)
            return new DanmakuMentionsResult(
                DanmakuMentionsOutcome.Unavailable, System.Array.Empty<DanmakuMention>(),
                $"{ErrorText(reply.Body, "提及候选暂时不可用")}（HTTP {reply.Status}）");

        if (!TryReadMentions(reply.Body, out var entries))
            return new DanmakuMentionsResult(
                DanmakuMentionsOutcome.Unavailable, System.Array.Empty<DanmakuMention>(), "响应结构不认识（没有 entries 数组）");

        // Only successful parses are cached; offline, HTTP and shape failures are asked for again
        // on the next keystroke.
        var result = new DanmakuMentionsResult(DanmakuMentionsOutcome.Ok, entries, string.Empty);
        StoreCachedMentions(cacheKey, result);
        return result;
    }

    /// <summary>
    /// 提及候选。每条是 <c>{uid,nickname,type,online,[unavailableReason],[avatar],[roleBadge]}</c>；
    /// avatar 不是 32 位小写十六进制时当不存在。
    /// </summary>
    private static bool TryReadMentions(string json, out List<DanmakuMention> entries)
    {
        // Returns false only for unparsable JSON or a missing entries array; bad individual
        // entries are skipped instead.
        entries = new List<DanmakuMention>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return false;
            if (!doc.RootElement.TryGetProperty("entries", out var array)
                || array.ValueKind != JsonValueKind.Array)
                return false;

            foreach (var element in array.EnumerateArray())
            {
                if (element.ValueKind != JsonValueKind.Object) continue;
                // Entries with a missing or negative uid or an empty nickname are skipped; uid 0,
                // the bot, is kept.
                var uid = ReadInt(element, "uid", -1);
                var nickname = ReadString(element, "nickname");
                if (uid < 0 || nickname.Length == 0) continue;
                var avatar = ReadString(element, "avatar");
                // The avatar must be exactly 32 lowercase hex chars or it becomes empty.
                var normalizedAvatar = IsLowerHex(avatar, 32) ? avatar : string.Empty;
                entries.Add(new DanmakuMention(
                    uid, nickname, ReadString(element, "type"),
                    element.TryGetProperty("online", out var online) && online.ValueKind == JsonValueKind.True,
                    ReadString(element, "unavailableReason"), normalizedAvatar,
                    ReadString(element, "roleBadge")));
            }
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads under _gate; an expired entry is removed during the lookup and reported as a miss.
    /// </summary>
    private bool TryGetCachedMentions(string query, out DanmakuMentionsResult? result)
    {
        lock (_gate)
        {
            if (_mentionCache.TryGetValue(query, out var entry))
            {
                if (Environment.TickCount64 < entry.ExpiresAt)
                {
                    result = entry.Result;
                    return true;
                }
                _mentionCache.Remove(query);
            }
        }
        result = null;
        return false;
    }

    /// <summary>
    /// The lifetime is chosen from the key suffix, then the entry is stored with an absolute
    /// TickCount64 deadline.
    /// </summary>
    private void StoreCachedMentions(string query, DanmakuMentionsResult result)
    {
        var lifetime = query.EndsWith("|", StringComparison.Ordinal)
            ? MentionCacheLifetimeEmpty
            : MentionCacheLifetime;
        lock (_gate)
        {
            // At 32 entries the whole cache is emptied before inserting, a simple size bound
            // rather than least-recently-used eviction.
            if (_mentionCache.Count >= MentionCacheEntries)
                _mentionCache.Clear();
            _mentionCache[query] = new MentionCacheEntry(result, Environment.TickCount64 + (long)lifetime.TotalMilliseconds);
        }
    }

    /// <summary>
    /// Runs under _gate and throws after Dispose. For the account path it returns the cached
    /// client, otherwise asks the host for one, otherwise logs once and returns null. The anonymous
    /// client is created once and reused.
    /// </summary>
    private HttpClient? ResolveClient(bool useAccount)
    {
        lock (_gate)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(DanmakuActions));
            if (useAccount)
            {
                if (_account is null) return null;
                if (_accountClient is not null) return _accountClient;
                var fresh = _account.CreateAuthorizedClient();
                if (fresh is not null)
                {
                    _accountClient = fresh;
                    return fresh;
                }
                if (!_accountFallbackLogged)
                {
                    _accountFallbackLogged = true;
                    _log.Warn("账号通道：拿不到带账号身份的客户端（未登录 / 会话没有令牌）");
                }
                return null;
            }
            // The anonymous client lives until Dispose; account changes never replace it.
            return _anonClient ??= _http.CreateClient();
        }
    }

    /// <summary>
    /// Reads Retry-After as seconds: a delta is used directly and an absolute date is measured from
    /// now, both clamped to 0..3600. A missing header gives 0; e.g. a date 90 s ahead gives 90.
    /// </summary>
    private static int ReadRetryAfter(HttpResponseMessage response)
    {
        var retryAfter = response.Headers.RetryAfter;
        if (retryAfter?.Delta is { } delta)
            return (int)Math.Clamp(delta.TotalSeconds, 0, 3600);
        if (retryAfter?.Date is { } date)
            return (int)Math.Clamp((date - DateTimeOffset.UtcNow).TotalSeconds, 0, 3600);
        return 0;
    }

    /// <summary>
    /// Reads the first X-Danmaku-Cooldown value as integer seconds clamped to 0..300; a missing or
    /// non-numeric value gives 0, and "900" gives 300.
    /// </summary>
    private static int ReadCooldown(HttpResponseMessage response)
    {
        return response.Headers.TryGetValues("X-Danmaku-Cooldown", out var values)
            && int.TryParse(
                values.FirstOrDefault(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? Math.Clamp(parsed, 0, 300)
            : 0;
    }

    /// <summary><c>reactionClientId</c> 要么已经存过有效值，要么本次生成并存进来。</summary>
    private string LoadOrCreateClientId()
    {
        // The stored value is trimmed and lowercased first, so an id saved in uppercase is still
        // accepted.
        var existing = _store.Get(ClientIdSettingKey, string.Empty).Trim().ToLowerInvariant();
        if (IsLowerHex(existing, 32))
            return existing;

        // 16 random bytes give 32 lowercase hex chars; they are saved at once so the same id
        // survives restarts.
        var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        _store.Set(ClientIdSettingKey, id);
        _store.Save();
        _log.Info("已生成点赞用的 clientId（32 位十六进制，已写进插件设置）");
        return id;
    }

    /// <summary>
    /// 由事件流地址推出基础 URL：截掉 <c>/events</c> 及之后的部分，或截到 <c>/api/danmaku</c>；
    /// 地址不可用时回落到官方地址。
    /// </summary>
    private static string ResolveBaseUrl(string streamUrl)
    {
        // Stream URLs that are not absolute or not http(s) fall back to the fixed base.
        if (!Uri.TryCreate(streamUrl, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return FallbackBaseUrl;

        var path = uri.AbsolutePath;
        var index = path.IndexOf("/events", StringComparison.OrdinalIgnoreCase);
        if (index > 0)
            path = path.Substring(0, index);
        else
        {
            index = path.IndexOf("/api/danmaku", StringComparison.OrdinalIgnoreCase);
            path = index >= 0 ? path.Substring(0, index + "/api/danmaku".Length) : "/api/danmaku";
        }
        var trimmed = path.TrimEnd('/');
        // Only scheme, host and port come from the original URL; an empty trimmed path falls back
        // to "/api/danmaku".
        return uri.GetLeftPart(UriPartial.Authority) + (trimmed.Length > 0 ? trimmed : "/api/danmaku");
    }

    /// <summary>
    /// 账号服务地址：优先环境变量 <c>LAUNCHER_AUTH_ORIGIN</c>，拿不到才回落默认值。
    /// </summary>
    private static string ResolveConsoleOrigin()
    {
        // Only the authority of the configured value is kept, so any path in it is ignored.
        var configured = Environment.GetEnvironmentVariable("LAUNCHER_AUTH_ORIGIN")?.Trim();
        if (!string.IsNullOrEmpty(configured)
            && Uri.TryCreate(configured, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
            return uri.GetLeftPart(UriPartial.Authority);
        return DefaultConsoleOrigin;
    }

    /// <summary>
    /// 弹幕服务地址是本地回环、官方站点，或与 <c>LAUNCHER_SITE_ORIGIN</c> 同主机时才算可信。
    /// </summary>
    private static bool IsOfficialOrLoopback(string baseUrl)
    {
        // Host comparisons ignore case; ports and schemes are not compared.
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
            return false;
        if (uri.IsLoopback)
            return true;
        if (string.Equals(uri.Host, "danmaku-site.example", StringComparison.OrdinalIgnoreCase))
            return true;
        // The site origin is read from the environment on every call.
        var site = Environment.GetEnvironmentVariable("LAUNCHER_SITE_ORIGIN")?.Trim();
        return !string.IsNullOrEmpty(site)
               && Uri.TryCreate(site, UriKind.Absolute, out var siteUri)
               && string.Equals(uri.Host, siteUri.Host, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A missing or non-array property gives an empty array; non-string and empty items are
    /// skipped.
    /// </summary>
    private static IReadOnlyList<string> ReadStringArray(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var array) || array.ValueKind != JsonValueKind.Array)
            return System.Array.Empty<string>();
        var list = new List<string>();
        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String && item.GetString() is { Length: > 0 } value)
                list.Add(value);
        }
        return list;
    }

    /// <summary>
    /// Used only in log lines; an unparsable URL is logged as given.
    /// </summary>
    private static string HostOf(string baseUrl)
        => Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) ? uri.Host : baseUrl;

    /// <summary>
    /// Exact length, and only '0'-'9' or 'a'-'f'; any uppercase letter fails.
    /// </summary>
    private static bool IsLowerHex(string value, int length)
    {
        if (value.Length != length) return false;
        foreach (var ch in value)
        {
            var ok = ch is >= '0' and <= '9' or >= 'a' and <= 'f';
            if (!ok) return false;
        }
        return true;
    }

    /// <summary>
    /// 用 <c>Utf8JsonWriter</c> 把一个 JSON 对象写成字符串。
    /// </summary>
    private static string WriteJson(Action<Utf8JsonWriter> write)
    {
        using MemoryStream stream = new();
        // The writer is disposed, and so flushed, before the stream is read, so the returned
        // string holds the complete object.
        using (Utf8JsonWriter writer = new(stream))
        {
            writer.WriteStartObject();
            write(writer);
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Each string-based reader parses the body anew through TryReadProperty; missing, wrong-typed
    /// or unparsable values give the fallback.
    /// </summary>
    private static string ReadString(string json, string name)
        => TryReadProperty(json, name, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString() ?? string.Empty
            : string.Empty;

    private static string ReadString(string json, string parent, string name)
    {
        if (!TryReadProperty(json, parent, out var obj)
            || obj.ValueKind != JsonValueKind.Object
            || !obj.TryGetProperty(name, out var el)
            || el.ValueKind != JsonValueKind.String)
            return string.Empty;
        return el.GetString() ?? string.Empty;
    }

    /// <summary>
    /// TryGetInt32 fails for fractions or values outside the int range, which also gives the
    /// fallback.
    /// </summary>
    private static int ReadInt(string json, string name, int fallback)
        => TryReadProperty(json, name, out var el) && el.ValueKind == JsonValueKind.Number
           && el.TryGetInt32(out var value) ? value : fallback;

    private static bool ReadBool(string json, string name, bool fallback)
        => TryReadProperty(json, name, out var el)
           && (el.ValueKind is JsonValueKind.True or JsonValueKind.False)
            ? el.GetBoolean() : fallback;

    /// <summary>
    /// Nested form: parent must be an object holding an integer child, e.g. botReply.retryAfter.
    /// </summary>
    private static int ReadInt(string json, string parent, string name, int fallback)
    {
        if (!TryReadProperty(json, parent, out var obj)
            || obj.ValueKind != JsonValueKind.Object
            || !obj.TryGetProperty(name, out var el)
            || el.ValueKind != JsonValueKind.Number
            || !el.TryGetInt32(out var value))
            return fallback;
        return value;
    }

    /// <summary>
    /// Element-based forms read from an already parsed element without re-parsing.
    /// </summary>
    private static int ReadInt(JsonElement root, string name, int fallback)
        => root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number
           && el.TryGetInt32(out var value) ? value : fallback;

    private static string ReadString(JsonElement root, string name)
        => root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString() ?? string.Empty : string.Empty;

    /// <summary>
    /// Top-level lookup on a JSON object; a non-object root or invalid JSON returns false.
    /// </summary>
    private static bool TryReadProperty(string json, string name, out JsonElement element)
    {
        element = default;
        // An empty body returns false without attempting a parse.
        if (json.Length == 0) return false;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return false;
            if (!doc.RootElement.TryGetProperty(name, out var value)) return false;
            // Clone detaches the element from the document disposed at the end of the using block,
            // so callers can keep reading it.
            element = value.Clone();
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// An empty name parses the whole body as a message, the 201 send case; otherwise only the
    /// named property is parsed.
    /// </summary>
    private static DanmakuMessage? TryReadMessage(string json, string name)
    {
        if (name.Length > 0)
        {
            if (!TryReadProperty(json, name, out var el)) return null;
            return DanmakuMessage.TryParse(el.GetRawText(), out var message) ? message : null;
        }
        return DanmakuMessage.TryParse(json, out var root) ? root : null;
    }

    /// <summary>
    /// The server's "error" string wins when non-empty; an empty fallback makes missing error text
    /// read as empty.
    /// </summary>
    private static string ErrorText(string json, string fallback)
    {
        var message = ReadString(json, "error");
        return message.Length > 0 ? message : fallback;
    }

    /// <summary>
    /// Every send failure carries its outcome, a detail, an optional machine code and retry
    /// seconds.
    /// </summary>
    private static DanmakuSendResult Failure(
        DanmakuSendOutcome outcome, string detail, string code = "", int retryAfter = 0)
        => new(outcome, detail) { Code = code, RetryAfterSeconds = retryAfter };

    /// <summary>
    /// 回执里的身份标记：staff 角色优先，其次 admin、sponsor、member。
    /// </summary>
    private static string IdentityBadgeOf(DanmakuMessage message)
    {
        // Precedence example: staff "mod" with admin true gives "mod"; admin with sponsor gives
        // "admin".
        if (message.Staff.Length > 0) return message.Staff;
        if (message.Admin) return "admin";
        if (message.Sponsor) return "sponsor";
        if (message.Member) return "member";
        return string.Empty;
    }

    /// <summary>
    /// Dispose runs only once, guarded by the _disposed flag.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_account is not null && _accountChanged is not null)
        {
            // Unsubscribing stops later account changes from reaching this instance.
            try { _account.Changed -= _accountChanged; }
            catch (InvalidOperationException) { }
        }

        HttpClient? anon;
        HttpClient? account;
        // Fields are swapped out and collections cleared under the lock; the clients are disposed
        // after it is released.
        lock (_gate)
        {
            anon = _anonClient;
            account = _accountClient;
            _anonClient = null;
            _accountClient = null;
            _likeStamps.Clear();
            _likedIds.Clear();
            _mentionCache.Clear();
        }
        DisposeClientSafe(anon);
        DisposeClientSafe(account);
    }

    /// <summary>
    /// Transport outcome of one request; Reached is true when Failure is empty, and only then are
    /// Status and Body meaningful.
    /// </summary>
    private readonly record struct HttpReply(
        int Status, string Body, int RetryAfterSeconds, int CooldownSeconds, string Failure)
    {
        internal bool Reached => Failure.Length == 0;
    }

    /// <summary>
    /// ExpiresAt is a TickCount64 deadline in milliseconds.
    /// </summary>
    private readonly record struct MentionCacheEntry(DanmakuMentionsResult Result, long ExpiresAt);
}
