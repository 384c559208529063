/*
 * Authorization-unavailable exception, catchable apart from other LauncherAuthorizationException
 * subtypes.
 */
using System;

namespace LauncherVI;

internal sealed class LauncherAuthorizationUnavailableException : LauncherAuthorizationException
{
    public LauncherAuthorizationUnavailableException() : base()
    {
    }
}
