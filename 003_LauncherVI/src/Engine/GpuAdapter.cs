/*
 * Holds one graphics adapter's identity strings, plus memory size and driver version set only at
 * creation.
 */
using System.Runtime.InteropServices;

namespace LauncherVI.Engine;

internal sealed record GpuAdapter(string Vendor, string Model, string Architecture, string Name)
{
    internal long DedicatedMemoryMiB { get; init; }
    internal string DriverVersion { get; init; } = string.Empty;
    /// <summary>
    /// Only the name is kept; the other strings are empty and memory is zero.
    /// </summary>
    internal static GpuAdapter Unknown(string name) => new(string.Empty, string.Empty, string.Empty, name);
}
