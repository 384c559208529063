using System.Text.Json;
using LauncherVI.Engine;

namespace LauncherVI;

/// <summary>
/// What the launcher remembers of the signed-in account between runs. Token is null once it was
/// given up (TokenClearedReason then says why), so the profile can still name the account.
/// </summary>
internal sealed record LauncherStoredSession(
    LauncherAccount Profile,
    string? Token,
    DateTimeOffset? ExpiresAt,
    string? TokenClearedReason);

/// <summary>
/// The account session file (account-session.json in the data directory) and the rules for keeping
/// it at startup. The token is stored here and nowhere else; it never goes into a log line.
/// </summary>
internal static class LauncherAccountSession
{
    private static readonly object Gate = new();

    /// <summary>
    /// How long after its expiry a token still counts as renewable, so a restore that meets only a
    /// network failure keeps the session for the next renewal attempt.
    /// </summary>
    internal static TimeSpan RefreshGracePeriod { get; } = TimeSpan.FromDays(7);

    internal static string FilePath => Path.Combine(LauncherPaths.DataDir, "account-session.json");

    /// <summary>The stored session, or null when there is none or the file cannot be read.</summary>
    internal static LauncherStoredSession? Load()
    {
        try
        {
            lock (Gate)
            {
                if (!File.Exists(FilePath)) return null;
                var stored = JsonSerializer.Deserialize<LauncherStoredSession>(File.ReadAllText(FilePath), LauncherData.Json);
                // A session without a usable profile is worth nothing: treat it as signed out.
                return stored?.Profile is { Uid: > 0 } ? stored : null;
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            LauncherLog.Write("account", "账号会话文件读取失败：" + error.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Writes the profile with its token (null when the token was given up, with clearedReason such
    /// as "rejected" or "expired").
    /// </summary>
    internal static void Save(string? token, LauncherAccount profile, DateTimeOffset? expiresAt, string? clearedReason = null)
    {
        var stored = new LauncherStoredSession(profile, string.IsNullOrWhiteSpace(token) ? null : token, expiresAt, clearedReason);
        try
        {
            lock (Gate)
            {
                LauncherPaths.WriteAllTextAtomic(FilePath, JsonSerializer.Serialize(stored, LauncherData.Json));
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            LauncherLog.Write("account", "账号会话文件保存失败：" + error.GetType().Name);
        }
    }

    /// <summary>Deletes the session file (sign-out).</summary>
    internal static void Clear()
    {
        try
        {
            lock (Gate)
            {
                File.Delete(FilePath);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            LauncherLog.Write("account", "账号会话文件删除失败：" + error.GetType().Name);
        }
    }

    /// <summary>True while the token is unexpired or expired less than RefreshGracePeriod ago.</summary>
    internal static bool IsTokenWithinRefreshGrace(DateTimeOffset? expiresAt, DateTimeOffset nowUtc) =>
        expiresAt is { } expiry && nowUtc < expiry + RefreshGracePeriod;

    /// <summary>
    /// A renewed token is kept and a rejected one dropped; after a transient failure the held token
    /// is kept only while it is still within the refresh grace.
    /// </summary>
    internal static bool ShouldKeepSessionOnRestore(
        LauncherRenewalOutcome outcome, bool hasToken, DateTimeOffset? expiresAt, DateTimeOffset nowUtc) =>
        hasToken && outcome switch
        {
            LauncherRenewalOutcome.Success => true,
            LauncherRenewalOutcome.TransientFailure => IsTokenWithinRefreshGrace(expiresAt, nowUtc),
            _ => false,
        };

    /// <summary>
    /// The log line for a stored session that holds no token. Only known reasons are named; any
    /// other stored text is left out, so nothing read from the file reaches the log.
    /// </summary>
    internal static string DescribeMissingTokenLog(string? clearedReason) => clearedReason switch
    {
        "rejected" => "上次登录令牌已被服务器拒绝，已保留账号资料，请重新授权登录",
        "expired" => "上次登录令牌已过期，已保留账号资料，请重新授权登录",
        _ => "账号会话里没有令牌，需要重新登录后才能带身份",
    };
}
