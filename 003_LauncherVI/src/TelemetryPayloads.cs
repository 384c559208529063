namespace LauncherVI;

/// <summary>
/// The hardware report sent once per Star Scout consent (camelCase JSON, absent values left out).
/// </summary>
internal sealed record HardwareTelemetryPayload
{
    public required string MachineHash { get; init; }
    public required string LauncherVersion { get; init; }
    /// <summary>Windows version, e.g. "10.0.22631".</summary>
    public string? OsVersion { get; init; }
    public string? Cpu { get; init; }
    public int LogicalCores { get; init; }
    public long? MemoryMiB { get; init; }
    /// <summary>The card with the most dedicated memory.</summary>
    public string? Gpu { get; init; }
    public string? GpuVendor { get; init; }
    public string? GpuArchitecture { get; init; }
    public long? GpuMemoryMiB { get; init; }
    public string? GpuDriver { get; init; }
    /// <summary>Every card found, by display name.</summary>
    public IReadOnlyList<string>? Gpus { get; init; }
}

/// <summary>
/// One play session of one repository build: frame rate, how it was measured, and the graphics
/// settings and memory the game reported.
/// </summary>
internal sealed record BenchmarkTelemetryPayload
{
    public required string MachineHash { get; init; }
    public required string Repo { get; init; }
    public string? Version { get; init; }
    public required string LauncherVersion { get; init; }
    /// <summary>"etw" for measured frame intervals, "log" for rates read from the game's console.</summary>
    public required string TelemetryMode { get; init; }
    public double AverageFps { get; init; }
    public double? Low1PercentFps { get; init; }
    public double? Low01PercentFps { get; init; }
    public int FrameCount { get; init; }
    public double? LongFrameRatioPercent { get; init; }
    public int ActiveGameplaySeconds { get; init; }
    public string? Gpu { get; init; }
    public double? GpuBusyPercent { get; init; }
    public long? PeakVramBytes { get; init; }
    public long? PeakSharedVramBytes { get; init; }
    public bool? VramStreamPressure { get; init; }
    public string? Upscaler { get; init; }
    public string? RenderResolution { get; init; }
    public string? OutputResolution { get; init; }
    public bool? Hdr { get; init; }
    public string? WindowMode { get; init; }
    public string? ConsoleProfile { get; init; }
    public string? FrameGenType { get; init; }
    public string? RayTracing { get; init; }
    public int? FpsCap { get; init; }
}
