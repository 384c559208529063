/*
 * Describes a launcher protocol activation with an optional target, version, build and repo; Open
 * sets only the activation.
 */
using Microsoft.Win32.SafeHandles;

namespace LauncherVI;

internal sealed record LauncherProtocolRequest(
    LauncherProtocolActivation Activation,
    string? Target = null,
    string? Version = null,
    string? Build = null,
    string? Repo = null)
{
    internal static readonly LauncherProtocolRequest Open = new(LauncherProtocolActivation.Open);
}
