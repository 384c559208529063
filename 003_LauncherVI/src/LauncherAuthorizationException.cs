using System;

namespace LauncherVI;

/// <summary>
/// Base of the sign-in failures (denied, failed, unavailable), so callers can catch any of them at
/// once.
/// </summary>
internal abstract class LauncherAuthorizationException : Exception
{
    protected LauncherAuthorizationException() : base()
    {
    }
}
