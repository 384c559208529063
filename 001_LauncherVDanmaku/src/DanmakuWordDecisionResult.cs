namespace LauncherV.Danmaku;

/// <summary>
/// Only Ok and Status are required; Outcome defaults to NotHandled.
/// </summary>
internal sealed record DanmakuWordDecisionResult(
    bool Ok,
    string Status,
    bool Muted = false,
    bool Permanent = false,
    DateTimeOffset? ExpiresAt = null,
    string Duration = "",
    string Note = "",
    string? Detail = null,
    DanmakuAdminOutcome Outcome = DanmakuAdminOutcome.NotHandled);
