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
    DanmakuAdminOutcome Outcome = DanmakuAdminOutcome.NotHandled)
{
    /// <summary>The flagged word the decision was about, when the server names it.</summary>
    internal string Word { get; init; } = string.Empty;
}
