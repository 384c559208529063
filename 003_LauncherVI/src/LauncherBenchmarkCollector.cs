using Microsoft.Win32;
using LauncherVI.Engine;

namespace LauncherVI;

/// <summary>
/// Star Scout: the hardware report, and the frame-rate benchmark of one game run. The run is
/// measured by ETW DXGI present events when Windows allows the trace, else from the FPS lines of
/// the game's console output; either way only while PlayerActivityGate sees the player actually
/// playing. Dedicated video memory is sampled alongside.
/// </summary>
internal sealed class LauncherBenchmarkCollector : IDisposable
{
    private static readonly TimeSpan VramSampleInterval = TimeSpan.FromSeconds(2);
    /// <summary>ETW warmup when no activity gate could be started.</summary>
    private const double EtwWarmupSeconds = 15;

    private readonly string _repo;
    private readonly string? _version;
    private readonly PlayerActivityGate? _gate;
    private readonly FallbackFpsCollector _console = new();
    private readonly IBenchmarkFrameSampler? _frames;
    private readonly ProcessVramSampler? _vram;
    private readonly Timer? _vramTimer;
    private long _peakVramBytes;
    private bool _finished;

    private LauncherBenchmarkCollector(int pid, string repo, string? version)
    {
        _repo = repo.Trim();
        _version = string.IsNullOrWhiteSpace(version) ? null : version.Trim();
        _gate = PlayerActivityGate.Start(pid);
        if (_gate is { } gate)
        {
            _console.AttachActivityGate(() => gate.IsActive);
        }
        _frames = _gate is { } active
            ? EtwDxgiFrameSampler.TryStart(pid, EtwWarmupSeconds, () => active.IsActive, () => active.IsGameForeground, () => _console.IsInWorld)
            : EtwDxgiFrameSampler.TryStart(pid, EtwWarmupSeconds);
        if (_frames is null)
        {
            LauncherLog.Write("telemetry", "ETW 帧率采样不可用，改从游戏控制台输出估算帧率");
        }
        _vram = ProcessVramSampler.TryCreate(pid);
        if (_vram is not null)
        {
            _vramTimer = new Timer(_ => SampleVram(), null, VramSampleInterval, VramSampleInterval);
        }
    }

    /// <summary>
    /// Starts measuring a launched game, or returns null when Star Scout consent was not given, the
    /// process id is unusable or the repository is unknown.
    /// </summary>
    internal static LauncherBenchmarkCollector? Start(int pid, string repo, string? version)
    {
        if (pid <= 0 || string.IsNullOrWhiteSpace(repo) ||
            !string.Equals(LauncherRuntime.Settings.Telemetry.ConsentState, "accepted", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return new LauncherBenchmarkCollector(pid, repo, version);
    }

    /// <summary>Feeds one line of the game's console output (FPS lines, graphics settings).</summary>
    internal void ObserveOutput(string line) => _console.ObserveText(line);

    /// <summary>
    /// Ends the measurement and builds the report; null when too little was measured. Later calls
    /// return null.
    /// </summary>
    internal BenchmarkTelemetryPayload? Finish()
    {
        if (_finished) return null;
        _finished = true;
        _vramTimer?.Dispose();
        var measured = _frames?.TryFinalize();
        var stats = measured ?? _console.TryFinalize();
        var mode = measured is not null ? _frames!.TelemetryMode : "log";
        var activeSeconds = _gate?.ActiveGameplaySeconds ?? 0;
        Dispose();
        if (stats is null)
        {
            LauncherLog.Write("telemetry", $"benchmark:{_repo} 采样不足，不上报");
            return null;
        }

        var peakVram = Math.Max(Interlocked.Read(ref _peakVramBytes), _console.DetectedPeakVramBytes);
        var gpu = LauncherGpuInventory.Detect().OrderByDescending(adapter => adapter.DedicatedMemoryMiB).FirstOrDefault();
        return new BenchmarkTelemetryPayload
        {
            MachineHash = LauncherTelemetryClient.MachineHash,
            Repo = _repo,
            Version = _version,
            LauncherVersion = LauncherBuildInfo.DisplayVersion,
            TelemetryMode = mode,
            AverageFps = stats.AverageFps,
            Low1PercentFps = stats.Low1PercentFps,
            Low01PercentFps = stats.Low01PercentFps,
            FrameCount = stats.FrameCount,
            LongFrameRatioPercent = stats.LongFrameRatioPercent,
            ActiveGameplaySeconds = activeSeconds,
            Gpu = EmptyToNull(gpu?.Name),
            GpuBusyPercent = _console.ComputeAverageGpuBusyPct(),
            PeakVramBytes = peakVram > 0 ? peakVram : null,
            PeakSharedVramBytes = _console.DetectedPeakSharedVramBytes is > 0 and var shared ? shared : null,
            VramStreamPressure = _console.DetectedVramStreamPressure,
            Upscaler = EmptyToNull(_console.DetectedUpscaler),
            RenderResolution = EmptyToNull(_console.DetectedRenderResolution),
            OutputResolution = EmptyToNull(_console.DetectedOutputResolution),
            Hdr = _console.DetectedHdr,
            WindowMode = EmptyToNull(_console.DetectedWindowMode),
            ConsoleProfile = EmptyToNull(_console.DetectedConsoleProfile),
            FrameGenType = EmptyToNull(_console.DetectedFrameGenType),
            RayTracing = EmptyToNull(_console.DetectedRayTracing),
            FpsCap = _console.DetectedFpsCap,
        };
    }

    /// <summary>
    /// After the game exits: finishes the measurement and sends it, showing the steps in the Star
    /// Scout report window when the info host is there. True when the server took the report.
    /// </summary>
    internal async Task<bool> ReportAsync(string? accessToken, CancellationToken cancellation)
    {
        using var window = StarScoutReportHost.TryStart();
        window?.SendProgress(35, "收集零碎的帧数碎片...");
        var payload = Finish();
        window?.SendProgress(70, "翻日志查字典中...");
        if (payload is null)
        {
            window?.Complete(false, "这次收集到的帧数太少，下次再来");
            return false;
        }
        window?.SendProgress(94, "向星探总部发报中...");
        var sent = await LauncherTelemetryClient.ReportBenchmarkAsync(payload, accessToken, cancellation).ConfigureAwait(false);
        window?.Complete(sent, sent ? "已送达总部，感谢星探贡献！" : "总部信号微弱，下次再试");
        return sent;
    }

    /// <summary>The machine's processor, memory and graphics cards, for the hardware report.</summary>
    internal static HardwareTelemetryPayload GetHardwareSpec()
    {
        var adapters = LauncherGpuInventory.Detect();
        var gpu = adapters.OrderByDescending(adapter => adapter.DedicatedMemoryMiB).FirstOrDefault();
        var memory = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        return new HardwareTelemetryPayload
        {
            MachineHash = LauncherTelemetryClient.MachineHash,
            LauncherVersion = LauncherBuildInfo.DisplayVersion,
            OsVersion = OperatingSystem.IsWindows() ? Environment.OSVersion.Version.ToString(3) : null,
            Cpu = EmptyToNull(ReadProcessorName()),
            LogicalCores = Environment.ProcessorCount,
            MemoryMiB = memory > 0 ? memory / (1024 * 1024) : null,
            Gpu = EmptyToNull(gpu?.Name),
            GpuVendor = EmptyToNull(gpu?.Vendor),
            GpuArchitecture = EmptyToNull(gpu?.Architecture),
            GpuMemoryMiB = gpu is { DedicatedMemoryMiB: > 0 } ? gpu.DedicatedMemoryMiB : null,
            GpuDriver = EmptyToNull(gpu?.DriverVersion),
            Gpus = adapters.Count > 0 ? adapters.Select(adapter => adapter.Name).ToArray() : null,
        };
    }

    private static string? ReadProcessorName()
    {
        try
        {
            using var key = Registry.LocalMachine?.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", writable: false);
            return key?.GetValue("ProcessorNameString") as string;
        }
        catch (Exception error) when (error is System.Security.SecurityException or UnauthorizedAccessException or IOException or PlatformNotSupportedException)
        {
            return null;
        }
    }

    private void SampleVram()
    {
        var bytes = _vram?.SampleDedicatedBytes() ?? 0;
        long seen;
        do
        {
            seen = Interlocked.Read(ref _peakVramBytes);
            if (bytes <= seen) return;
        }
        while (Interlocked.CompareExchange(ref _peakVramBytes, bytes, seen) != seen);
    }

    private static string? EmptyToNull(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    public void Dispose()
    {
        _vramTimer?.Dispose();
        _frames?.Dispose();
        _vram?.Dispose();
        _gate?.Dispose();
    }
}
