namespace LauncherVI.Engine;

/// <summary>
/// Terminal public-catalog authorization failure. Retrying cannot help.
/// </summary>
internal sealed class RepositoryAuthorizationException : Exception
{
    /// <summary>
    /// Carries only a message; unlike quota exhaustion, there is no retry delay.
    /// </summary>
    internal RepositoryAuthorizationException(string message) : base(message)
    {
    }
}
