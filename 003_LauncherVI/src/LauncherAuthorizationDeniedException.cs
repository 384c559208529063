/*
 * Authorization-denied exception, catchable apart from other LauncherAuthorizationException
 * subtypes.
 */
using System;

namespace LauncherVI;

internal sealed class LauncherAuthorizationDeniedException : LauncherAuthorizationException
{
    public LauncherAuthorizationDeniedException() : base()
    {
    }
}
