using System.Runtime.InteropServices;
using LauncherVI.Plugins;

namespace LauncherVI;

/// <summary>Fixed machine facts plus the live load reading the launcher samples.</summary>
internal sealed class PluginSystemService : ISystemService
{
    private readonly Func<MachineLoad> _read;

    internal PluginSystemService(Func<MachineLoad> read) => _read = read;

    public int ProcessorCount => Environment.ProcessorCount;
    public string OsVersion => RuntimeInformation.OSDescription;
    public MachineLoad ReadLoad() => _read();
}

/// <summary>
/// Samples whole-system CPU load (between two calls) and physical memory in GiB. Unknown values are
/// -1; the first call has no earlier CPU reading and reports -1 for CPU.
/// </summary>
internal sealed class SystemMonitor
{
    private const double BytesPerGiB = 1024d * 1024d * 1024d;
    private readonly object _gate = new();
    private ulong _lastIdle;
    private ulong _lastTotal;

    internal MachineLoad Sample()
    {
        double cpu = -1;
        lock (_gate)
        {
            if (TryReadTimes(out var idle, out var total))
            {
                if (_lastTotal != 0 && total > _lastTotal)
                {
                    var busy = 1d - (double)(idle - _lastIdle) / (total - _lastTotal);
                    cpu = Math.Clamp(busy * 100d, 0d, 100d);
                }
                _lastIdle = idle;
                _lastTotal = total;
            }
        }
        double used = -1, memoryTotal = -1;
        var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        if (OperatingSystem.IsWindows() && GlobalMemoryStatusEx(ref status))
        {
            memoryTotal = status.TotalPhys / BytesPerGiB;
            used = (status.TotalPhys - status.AvailPhys) / BytesPerGiB;
        }
        return new MachineLoad(cpu, used, memoryTotal);
    }

    private static bool TryReadTimes(out ulong idle, out ulong total)
    {
        idle = total = 0;
        if (!OperatingSystem.IsWindows() || !GetSystemTimes(out var idleTime, out var kernelTime, out var userTime))
        {
            return false;
        }
        // Kernel time already includes idle time.
        idle = idleTime;
        total = kernelTime + userTime;
        return true;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetSystemTimes(out ulong idleTime, out ulong kernelTime, out ulong userTime);
}
