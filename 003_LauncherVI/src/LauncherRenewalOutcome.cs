namespace LauncherVI;

/// <summary>Result of a silent token renewal.</summary>
internal enum LauncherRenewalOutcome
{
    /// <summary>A new token was issued and stored.</summary>
    Success,
    /// <summary>The server refused the token; the user must sign in again.</summary>
    Rejected,
    /// <summary>Network, timeout or a malformed reply; the token is kept for a later attempt.</summary>
    TransientFailure,
}
