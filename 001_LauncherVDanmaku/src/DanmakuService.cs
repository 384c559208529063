/*
 * Immutable records that carry the results of danmaku like, send, review and history calls, each
 * with an Ok flag or check for callers to test before reading details.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace LauncherV.Danmaku
{
    /// <summary>
    /// Count, RetryAfterSeconds and Detail default to zero and empty, so a result can be built from
    /// the outcome alone.
    /// </summary>
    internal sealed record DanmakuLikeResult(DanmakuLikeOutcome Outcome, int Count = 0, int RetryAfterSeconds = 0, string Detail = "")
    {
        /// <summary>
        /// A like the server took (Liked, or AlreadyLiked for an idempotent repeat) is Ok, as are
        /// Success and AlreadyDirection.
        /// </summary>
        internal bool Ok => Outcome is DanmakuLikeOutcome.Success or DanmakuLikeOutcome.AlreadyDirection
            or DanmakuLikeOutcome.Liked or DanmakuLikeOutcome.AlreadyLiked;
    }

    internal sealed record DanmakuSendResult(
        DanmakuSendOutcome Outcome,
        string Detail)
    {
        internal DanmakuMessage? Message { get; init; }
        /// <summary>
        /// String extras default to empty rather than null, and the others keep their type defaults
        /// unless set in an initializer.
        /// </summary>
        internal string ReviewToken { get; init; } = string.Empty;
        internal string Code { get; init; } = string.Empty;
        internal int RetryAfterSeconds { get; init; }
        internal DateTimeOffset? BlockedUntil { get; init; }
        internal bool BlockedPermanent { get; init; }
        internal bool BlockedCommunity { get; init; }
        internal int CooldownSeconds { get; init; }
        internal string BotReplyStatus { get; init; } = string.Empty;
        internal bool UsedAccount { get; init; }
        internal bool UsedLauncherChannel { get; init; }
        internal string AccountBadge { get; init; } = string.Empty;
        internal bool Retried { get; init; }

        /// <summary>
        /// Only Sent counts as Ok.
        /// </summary>
        internal bool Ok => Outcome == DanmakuSendOutcome.Sent;
    }

    internal sealed record DanmakuReviewResult(bool Ok, string State, DanmakuMessage? Message, string Code, int RetryAfterSeconds, string Detail)
    {
        /// <summary>
        /// These comparisons are ordinal and case-sensitive, so "Pending" matches none of the
        /// three; Ok is passed in separately, not derived from State.
        /// </summary>
        internal bool IsPending => string.Equals(State, "pending", StringComparison.Ordinal);
        internal bool IsApproved => string.Equals(State, "approved", StringComparison.Ordinal);
        internal bool IsRejected => string.Equals(State, "rejected", StringComparison.Ordinal);
    }

    internal sealed record DanmakuHistoryResult(
        bool Ok,
        IReadOnlyList<DanmakuMessage> Messages,
        bool Partial,
        string Detail);
}
