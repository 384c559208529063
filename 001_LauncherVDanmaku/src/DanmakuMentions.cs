/*
 * Immutable records that carry the results of danmaku calls: mention candidates, loading and
 * saving preferences, mention lookups and admin nonce requests. Every result record pairs a
 * success flag or outcome with a Detail string.
 */
namespace LauncherV.Danmaku;

internal sealed record DanmakuMention(
    int Uid,
    string Nickname,
    string Type,
    bool Online,
    string UnavailableReason,
    string Avatar = "",
    string RoleBadge = "")
{
    /// <summary>
    /// A Uid of 0 marks a bot whatever Type says, and the Type match ignores case.
    /// </summary>
    internal bool IsBot => Uid == 0 || string.Equals(Type, "bot", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Both checks must pass: an empty reason means none was given.
    /// </summary>
    internal bool Available => Online && UnavailableReason.Length == 0;
    /// <summary>
    /// An explicit RoleBadge wins, so a bot with no RoleBadge shows "bot".
    /// </summary>
    internal string Badge => RoleBadge.Length > 0 ? RoleBadge : IsBot ? "bot" : string.Empty;
}

internal sealed record DanmakuPreferencesResult(
    bool Ok,
    IReadOnlyList<string> Colors,
    IReadOnlyList<string> RankTags,
    IReadOnlyList<string> Bundles,
    string SelectedColor,
    IReadOnlyList<string> SelectedRankTags,
    string Detail);

internal sealed record DanmakuPreferencesSaveResult(bool Ok, string Detail)
{
    internal bool Reached { get; init; } = true;
    internal int Status { get; init; }
    internal bool Retryable { get; init; }
    internal bool Queued { get; init; }
    internal string SavedColor { get; init; } = string.Empty;
    /// <summary>
    /// With no initializer, this stays null unless it is set.
    /// </summary>
    internal IReadOnlyList<string> SavedRankTags { get; init; }
}

internal sealed record DanmakuMentionsResult(
    DanmakuMentionsOutcome Outcome,
    IReadOnlyList<DanmakuMention> Entries,
    string Detail);

internal sealed record DanmakuAdminNonceResult(
    bool Ok,
    string Nonce,
    string Detail,
    DanmakuAdminOutcome Outcome);
