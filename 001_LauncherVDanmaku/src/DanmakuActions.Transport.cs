/*
 * Sends every HTTP request the danmaku actions make and turns each outcome, including failures,
 * into an HttpReply instead of an exception. CallAsync picks a client (the public channel or the
 * account channel), limits the call with a timeout linked to the caller's token, and reads the
 * body through ReadCappedAsync so no body grows past the cap. It also reads the rate-limit
 * headers. The management-dialog entry points pass straight through to the review and mute
 * actions. The like methods keep a locked local set of liked ids and send unlike requests through
 * the same transport.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LauncherV.Danmaku;

/// <summary>
/// 传输层：每个动作都经 <see cref="CallAsync"/> 发请求。客户端来自宿主的 <c>IHttpAccess</c>
/// （公开通道）或账号的授权客户端（账号通道）；超时、正文上限和限流头都在这里统一处理。
/// </summary>
internal sealed partial class DanmakuActions
{
    /// <summary>
    /// Failures never throw for the cases caught below: each returns status 0, an empty body and a
    /// reason in the last field. A response that arrives always carries its real status code, even
    /// a non-success one, with an empty reason.
    /// </summary>
    private async Task<HttpReply> CallAsync(
        HttpMethod method, string url, string? jsonBody, CancellationToken cancel, bool useAccount = false)
    {
        HttpClient? client;
        try
        {
            // ResolveClient may throw ObjectDisposedException once the actions are disposed;
            // catching it here turns a late call into an ordinary failed reply.
            client = ResolveClient(useAccount);
        }
        catch (ObjectDisposedException)
        {
            return new HttpReply(0, string.Empty, 0, 0, "弹幕动作已释放");
        }
        if (client is null)
            return new HttpReply(0, string.Empty, 0, 0, useAccount ? "账号通道不可用（未登录）" : "没有可用的网络客户端");

        // The linked source fires on either the caller's token or the timeout. The catch filters
        // below tell the two apart by checking only the caller's token.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(RequestTimeout);
        try
        {
            using var request = new HttpRequestMessage(method, url);
            if (jsonBody is not null)
                request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
            // ResponseHeadersRead returns as soon as the headers arrive, so HttpClient does not
            // buffer the whole body and ReadCappedAsync controls how much is read.
            using var response = await client
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                .ConfigureAwait(false);
            // The body is read under the same timeout token, so a slow body counts against
            // RequestTimeout as well.
            var body = await ReadCappedAsync(response, timeout.Token).ConfigureAwait(false);
            return new HttpReply(
                (int)response.StatusCode, body, ReadRetryAfter(response), ReadCooldown(response), string.Empty);
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            return new HttpReply(0, string.Empty, 0, 0, $"请求超时（{RequestTimeout.TotalSeconds:0} 秒）");
        }
        catch (OperationCanceledException)
        {
            return new HttpReply(0, string.Empty, 0, 0, "请求已取消");
        }
        catch (Exception error) when (error is HttpRequestException or IOException or InvalidOperationException or ObjectDisposedException)
        {
            return new HttpReply(0, string.Empty, 0, 0, "网络不通：" + error.Message);
        }
    }

    /// <summary>Reads at most <see cref="MaxResponseBytes"/>; the rest of a larger body is dropped.</summary>
    private static async Task<string> ReadCappedAsync(HttpResponseMessage response, CancellationToken cancel)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
        // A buffer of the full cap is allocated on every call, whatever the body's size.
        var buffer = new byte[MaxResponseBytes];
        var total = 0;
        // Reads loop because one ReadAsync may return fewer bytes than asked. The loop stops when
        // the buffer is full or the stream returns 0 at its end.
        while (total < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(total), cancel).ConfigureAwait(false);
            if (read == 0) break;
            total += read;
        }
        // Decoding covers only the bytes read. A cut at the cap can split a multi-byte UTF-8
        // character, which GetString turns into a replacement character.
        return Encoding.UTF8.GetString(buffer, 0, total);
    }

    // ------------------------------------------------------- 管理弹窗入口 --

    /// <summary>弹窗里的封禁决定：走人工复核的 <see cref="DecideWordReviewAsync"/>。</summary>
    internal Task<DanmakuWordDecisionResult> SubmitWordDecisionAsync(
        DanmakuWordDecisionRequest request, CancellationToken cancel)
        => DecideWordReviewAsync(request.ReviewId, "ban", request.Duration, cancel);

    /// <summary>弹窗里的禁言：按弹幕编号禁言发送者（<see cref="MuteMessageAsync"/>）。</summary>
    internal Task<DanmakuMuteActionResult> SubmitMuteUserAsync(
        DanmakuMuteUserRequest request, CancellationToken cancel)
        => MuteMessageAsync(request.SubjectId, request.Duration, cancel);

    // -------------------------------------------------------------- 取消赞 --

    /// <summary>Marks a message liked or not on this machine and returns the liked set.</summary>
    internal IReadOnlyCollection<string> TrackLocalLikeState(string messageId, bool liked)
    {
        // The set changes only under _gate. The returned list is a copy taken inside the lock, so
        // callers can enumerate it while others change the set.
        lock (_gate)
        {
            if (liked) _likedIds.Add(messageId);
            else _likedIds.Remove(messageId);
            return new List<string>(_likedIds);
        }
    }

    /// <summary>
    /// 取消赞：<c>POST {base}/like</c>，body 带 <c>"direction":"unlike"</c>。
    /// 服务端说已经是这个方向（409 already_direction）也算成功。
    /// </summary>
    internal async Task<DanmakuLikeSyncResult> ClearLikedAsync(
        ISet<string> ids, string messageId, CancellationToken cancel)
    {
        // No request is sent unless the id parses as a hyphenated GUID ("D" format, 8-4-4-4-12 hex
        // groups) and is in the caller's set. A braced or bare 32-digit form fails here and
        // returns (false, 0).
        if (!Guid.TryParseExact(messageId, "D", out _) || !ids.Contains(messageId))
            return new DanmakuLikeSyncResult(false, 0);
        var payload = WriteJson(w =>
        {
            w.WriteString("id", messageId);
            w.WriteString("clientId", ClientId);
            w.WriteString("direction", "unlike");
        });
        // useAccount is left false, so an unlike always goes through the public channel.
        var reply = await CallAsync(HttpMethod.Post, BaseUrl + "/like", payload, cancel).ConfigureAwait(false);
        if (!reply.Reached) return new DanmakuLikeSyncResult(false, 0);
        // A 409 counts as success only when its body's "code" is "already_direction". The returned
        // count comes from the body's "count", or 0 when that field is absent.
        if (reply.Status == (int)HttpStatusCode.OK
            || (reply.Status == (int)HttpStatusCode.Conflict && ReadString(reply.Body, "code") == "already_direction"))
            return new DanmakuLikeSyncResult(true, ReadInt(reply.Body, "count", fallback: 0));
        // Only a reply that arrived with an unexpected status is logged; an unreachable server
        // returns failure without a log line.
        _log.Warn($"取消赞失败：HTTP {reply.Status}");
        return new DanmakuLikeSyncResult(false, 0);
    }
}
