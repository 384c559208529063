namespace LauncherVI.Engine;

/// <summary>
/// Distinguishes repository quota exhaustion from other download
/// failures; carries the retry delay and the reported quota.
/// </summary>
internal sealed class RepositoryQuotaException : Exception
{
    internal RepositoryQuotaException(
        int retryAfterSeconds,
        RepositoryQuota? quota,
        string message)
        : base(message)
    {
        // Quota may be null, since Parse returns null for unreadable replies.
        RetryAfterSeconds = retryAfterSeconds;
        Quota = quota;
    }

    internal int RetryAfterSeconds { get; }
    internal RepositoryQuota? Quota { get; }
}
