namespace LauncherVI;

/// <summary>
/// Frame-rate figures of one play session. The 0.1% low and the long-frame share need frame
/// intervals, so only the ETW sampler fills them.
/// </summary>
internal sealed record BenchmarkFrameStats(
    double AverageFps,
    double? Low1PercentFps,
    double? Low01PercentFps,
    int FrameCount,
    double? LongFrameRatioPercent);

/// <summary>Measures a running game's frames until TryFinalize.</summary>
internal interface IBenchmarkFrameSampler : IDisposable
{
    /// <summary>How the frames were measured, as sent with the benchmark report ("etw").</summary>
    string TelemetryMode { get; }

    /// <summary>Stops measuring; null when too little was measured.</summary>
    BenchmarkFrameStats? TryFinalize();
}
