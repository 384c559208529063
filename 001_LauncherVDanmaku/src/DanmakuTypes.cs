using System;
using System.Collections.Generic;
using System.Text.Json;

namespace LauncherV.Danmaku;

/// <summary>Outcome of an admin (moderation) request, read from the HTTP status and error code.</summary>
internal enum DanmakuAdminOutcome
{
    Ok,
    Conflict,
    NotDeployed,
    NotFound,
    NotHandled,
    NotPermitted,
    Offline,
    RateLimited,
    Rejected,
    StaleRequest,
    Unauthorized,
    Unavailable,
}

internal enum DanmakuSendOutcome
{
    Sent,
    Disabled,
    GuestBotUsed,
    MentionUnavailable,
    Muted,
    Offline,
    PendingReview,
    RateLimited,
    Rejected,
    ReplyUnavailable,
    StaleRequest,
    Unavailable,
}

internal enum DanmakuLikeOutcome
{
    Success,
    AlreadyDirection,
    AlreadyLiked,
    Blocked,
    Expired,
    Invalid,
    Liked,
    Offline,
    RateLimited,
    ThrottledLocally,
    Unavailable,
}

internal enum DanmakuMentionsOutcome
{
    Ok,
    Failed,
    Offline,
    Superseded,
    Unavailable,
}

internal enum DanmakuModerationStreamMode
{
    Idle,
    Connecting,
    Polling,
    Streaming,
}

internal enum DanmakuModerationTargetKind
{
    Message,
    WordReview,
}

internal enum DanmakuPreferenceChangeOrigin
{
    Local,
    Server,
}

/// <summary>Reads loose fields of the admin API's JSON records.</summary>
internal static class DanmakuAdminJson
{
    /// <summary>The string property <paramref name="name"/>, or "" when it is missing or not a string.</summary>
    internal static string Text(JsonElement obj, string name)
        => obj.ValueKind == JsonValueKind.Object
           && obj.TryGetProperty(name, out var value)
           && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? string.Empty
            : string.Empty;

    internal static DateTimeOffset? Time(JsonElement obj, string name)
        => Text(obj, name) is { Length: > 0 } raw && DanmakuMuteState.TryParseTimestamp(raw, out var parsed)
            ? parsed
            : null;
}

/// <summary>One record of the word-review queue (<c>admin/word-review</c>): a message held for a matched word.</summary>
internal sealed record DanmakuWordReview(
    string Id,
    string Author,
    string MatchedWord,
    string MessageText,
    string Status,
    bool BanWithoutMute,
    bool Permanent,
    DateTimeOffset? ReceivedAt,
    DateTimeOffset? SanctionExpiresAt)
{
    internal bool IsPending => string.Equals(Status, "pending", StringComparison.Ordinal);
    internal bool IsBanned => string.Equals(Status, "banned", StringComparison.Ordinal);
    internal bool IsReleased => string.Equals(Status, "released", StringComparison.Ordinal);

    /// <summary>
    /// Succeeds for an object with a non-empty id (the message UUID). The sanction, when present,
    /// says whether the ban muted the author and until when; a muted sanction without expiresAt is
    /// permanent.
    /// </summary>
    internal static bool TryParse(JsonElement entry, out DanmakuWordReview? record)
    {
        record = null;
        if (entry.ValueKind != JsonValueKind.Object) return false;
        var id = DanmakuAdminJson.Text(entry, "id");
        if (id.Length == 0) id = DanmakuAdminJson.Text(entry, "messageId");
        if (id.Length == 0) return false;

        var text = DanmakuAdminJson.Text(entry, "text");
        if (text.Length == 0) text = DanmakuAdminJson.Text(entry, "messageText");
        var word = DanmakuAdminJson.Text(entry, "matchedWord");
        if (word.Length == 0) word = DanmakuAdminJson.Text(entry, "word");
        var received = DanmakuAdminJson.Time(entry, "createdAt") ?? DanmakuAdminJson.Time(entry, "receivedAt");
        var status = DanmakuAdminJson.Text(entry, "status");
        if (status.Length == 0) status = "pending";

        var muted = false;
        var permanent = false;
        DateTimeOffset? expires = null;
        if (entry.TryGetProperty("sanction", out var sanction) && sanction.ValueKind == JsonValueKind.Object)
        {
            muted = sanction.TryGetProperty("muted", out var m) ? m.ValueKind == JsonValueKind.True
                : DanmakuAdminJson.Text(sanction, "duration").Length > 0;
            expires = DanmakuAdminJson.Time(sanction, "expiresAt");
            permanent = muted && (expires is null
                || string.Equals(DanmakuAdminJson.Text(sanction, "duration"), "permanent", StringComparison.Ordinal));
        }
        record = new DanmakuWordReview(
            id,
            DanmakuAdminJson.Text(entry, "author"),
            word,
            text,
            status,
            BanWithoutMute: string.Equals(status, "banned", StringComparison.Ordinal) && !muted,
            permanent,
            received,
            expires);
        return true;
    }
}

internal sealed record DanmakuWordReviewPage(
    bool Ok,
    IReadOnlyList<DanmakuWordReview> Records,
    string NextCursor,
    bool HasMore,
    string Detail,
    DanmakuAdminOutcome Outcome);

/// <summary>Result of an unlike: whether the server took it and the message's new count.</summary>
internal sealed record DanmakuLikeSyncResult(bool Ok, int Count);

/// <summary>A moderator's ban decision on a held message.</summary>
internal sealed class DanmakuWordDecisionRequest(string reviewId, string duration, string decisionSource = "word.review")
{
    internal string ReviewId { get; } = reviewId;
    internal string Duration { get; } = duration;
    internal string DecisionSource { get; } = decisionSource;
}

/// <summary>A moderator's mute of the author of a message.</summary>
internal sealed class DanmakuMuteUserRequest(string subjectId, string source, string duration, string reason)
{
    internal string SubjectId { get; } = subjectId;
    internal string Source { get; } = source;
    internal string Duration { get; } = duration;
    internal string Reason { get; } = reason;
}
