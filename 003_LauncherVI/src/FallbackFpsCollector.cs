/*
 * Turns free-form log lines from a running title into frame-rate samples and graphics-setting
 * hints, then reduces the samples to an average and a low-percentile rate. Each line goes through
 * ObserveText, which strips ANSI color codes and updates the volatile hint fields through
 * ObserveGraphicsHints. Only when the optional activity gate allows and IsInWorld holds does it
 * record GPU-busy, present-p99 and throttled FPS samples, all under one shared lock. TryFinalize
 * reads those lists under the same lock, drops warmup samples and builds a BenchmarkFrameStats,
 * while the Detected properties can be read at any time.
 */
namespace LauncherVI;

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.RegularExpressions;


internal sealed partial class FallbackFpsCollector
{
    /// <summary>
    /// Caps each sample list at 4000 entries. At the 500 ms throttle that is about 33 minutes of
    /// FPS samples; after that, new values are dropped rather than older ones evicted.
    /// </summary>
    private const int MaxSamples = 4000;
    /// <summary>
    /// Minimum gap between recorded FPS samples, so a log that prints several FPS lines per second
    /// adds at most two samples per second.
    /// </summary>
    private const long MinSampleIntervalMs = 500;

    // Early samples (menus, loading) overstate what the game delivers in play.
    // Two guards: a warmup window that is skipped when no activity gate is
    // attached, and the log's draws-per-frame count, which marks whether a
    // world is loaded.
    private const double WarmupSeconds = 15.0;

    /// <summary>
    /// Guards the three sample lists and _lastRecordedTick; the hint fields are not covered by it
    /// and rely on volatile instead.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Each FPS sample is paired with seconds since construction; the time is used only for the
    /// warmup cut in TryFinalize.
    /// </summary>
    private readonly List<(double Seconds, double Fps)> _samples = new(128);
    /// <summary>
    /// Present p99 times in milliseconds, accepted only in 2..2000; TryFinalize prefers their
    /// median over the FPS-derived tail once three exist.
    /// </summary>
    private readonly List<double> _p99FrameTimeMsSamples = new(128);
    /// <summary>
    /// GPU busy percentages, accepted only in 0..100 and averaged by ComputeAverageGpuBusyPct.
    /// </summary>
    private readonly List<double> _gpuBusyPctSamples = new(128);

    // Host-side clock: sample times are measured from construction.
    private readonly long _startedTick = Environment.TickCount64;
    /// <summary>
    /// While this gate returns false, ObserveText still reads hints but records no samples. Whether
    /// a gate is attached also decides whether TryFinalize applies the warmup cut.
    /// </summary>
    private Func<bool>? _isRecordingActive;
    /// <summary>
    /// Tick of the last accepted FPS sample; zero means none yet, so the first sample always passes
    /// the throttle check.
    /// </summary>
    private long _lastRecordedTick;

    // Fields below are written on the output thread and read on the UI thread
    // via the live readout. Volatile keeps the readout fresh.
    private volatile string _detectedUpscaler = string.Empty;
    private volatile string _detectedRenderResolution = string.Empty;
    private volatile string _detectedOutputResolution = string.Empty;
    private volatile int _detectedHdrState; // 0 = unknown, 1 = no, 2 = yes
    private volatile string _detectedWindowMode = string.Empty;
    private volatile string _detectedConsoleProfile = string.Empty;
    private volatile string _detectedFrameGenType = string.Empty;
    private volatile string _detectedRayTracing = string.Empty;
    private volatile int _detectedFpsCap; // 0 = unknown
    /// <summary>
    /// Starts true so samples count until a draws-per-frame line arrives; it is only consulted once
    /// _hasDrawCountSignal is set.
    /// </summary>
    private volatile bool _inWorld = true;

    internal string DetectedUpscaler => _detectedUpscaler;
    internal string DetectedRenderResolution => _detectedRenderResolution;
    internal string DetectedOutputResolution => _detectedOutputResolution;
    internal string DetectedWindowMode => _detectedWindowMode;
    internal string DetectedConsoleProfile => _detectedConsoleProfile;
    internal string DetectedFrameGenType => _detectedFrameGenType;
    internal string DetectedRayTracing => _detectedRayTracing;
    /// <summary>
    /// Maps the 0/1/2 state to null, false or true, so callers see null until a context line has
    /// carried hdr=.
    /// </summary>
    internal bool? DetectedHdr => _detectedHdrState == 1 ? false : _detectedHdrState == 2 ? true : null;
    internal int? DetectedFpsCap => _detectedFpsCap > 0 ? _detectedFpsCap : null;
    /// <summary>
    /// Converts the MiB peak to bytes in 64-bit math, e.g. 8192 MiB gives 8,589,934,592 bytes; zero
    /// means the log never reported it.
    /// </summary>
    internal long DetectedPeakVramBytes => _detectedPeakVramMb > 0 ? (long)_detectedPeakVramMb * 1024L * 1024L : 0L;
    internal long DetectedPeakSharedVramBytes => _detectedPeakSharedVramMb > 0 ? (long)_detectedPeakSharedVramMb * 1024L * 1024L : 0L;
    /// <summary>
    /// Reports only true or null: once pressure is seen it stays set, and its absence is treated as
    /// unknown rather than false.
    /// </summary>
    internal bool? DetectedVramStreamPressure => _detectedVramStreamPressure ? true : null;

    // Memory signals: set only when the log reports them.
    private volatile int _detectedPeakVramMb;      // VRAM share peak, MiB
    private volatile int _detectedPeakSharedVramMb; // shared-memory share peak, MiB
    private volatile bool _detectedVramStreamPressure;
    /// <summary>
    /// Set by the first parsed draws/frame line and never cleared; from then on IsInWorld also
    /// requires _inWorld.
    /// </summary>
    private volatile bool _hasDrawCountSignal;
    /// <summary>
    /// Latest count from a `(N being made)` line; above 50 it keeps IsInWorld false regardless of
    /// draw counts.
    /// </summary>
    private volatile int _pipelinesBeingMade;

    /// <summary>
    /// Averages every accepted busy sample and rounds to one decimal, or returns null when none
    /// were recorded. For example, 80, 85 and 91 give 256 / 3 = 85.33, reported as 85.3.
    /// </summary>
    internal double? ComputeAverageGpuBusyPct()
    {
        lock (_gate)
        {
            if (_gpuBusyPctSamples.Count == 0) return null;
            double sum = 0;
            for (var index = 0; index < _gpuBusyPctSamples.Count; index++) sum += _gpuBusyPctSamples[index];
            return Math.Round(sum / _gpuBusyPctSamples.Count, 1);
        }
    }

    /// <summary>
    /// Replaces any earlier gate. TryFinalize only checks whether a gate is present when it runs,
    /// so attaching one late still disables the warmup cut for all samples.
    /// </summary>
    internal void AttachActivityGate(Func<bool> isRecordingActive) => _isRecordingActive = isRecordingActive;

    /// <summary>
    /// Matches SGR color sequences such as ESC[1;32m, so coloring cannot split tokens like `60 fps`
    /// that the later patterns look for.
    /// </summary>
    [GeneratedRegex(@"\x1b\[[0-9;]*m", RegexOptions.None)]
    private static partial Regex AnsiEscapeRegex();

    /// <summary>
    /// Entry point for each line of log output. Blank or whitespace-only lines are ignored
    /// entirely.
    /// </summary>
    internal void ObserveText(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        // The cheap character check runs first, so lines without an escape character never pay for
        // the regex replace.
        if (text.IndexOf(AnsiEscapeChar) >= 0) text = AnsiEscapeRegex().Replace(text, string.Empty);

        // Hints are read before the gate and world checks, so settings printed in menus or loading
        // screens are still captured.
        ObserveGraphicsHints(text);

        // A gate returning false stops all sample recording for this line, including GPU busy and
        // present p99 samples.
        if (_isRecordingActive is not null && !_isRecordingActive()) return;
        if (!IsInWorld) return; // not counted while no world is loaded

        // GPU busy percentage and p99 time between presents. Neither is FPS,
        // so they are kept in their own sample lists.
        ObserveInWorldMetrics(text);

        // FPS lines: `N fps`, `fps: N`, `frame time: N ms` or `N ms/frame`.
        // At most one sample is recorded every MinSampleIntervalMs.
        if (!TryExtractFps(text, out var fps)) return;

        // The tick is read once and used both for the throttle check and for the sample's time
        // offset.
        var nowTick = Environment.TickCount64;
        lock (_gate)
        {
            // Once full, new samples are dropped, so the earliest 4000 are kept.
            if (_samples.Count >= MaxSamples) return;
            // Example: the last sample was at tick 10,000 and a line arrives at 10,400; 400 < 500,
            // so it is dropped. A line at 10,500 is kept and becomes the new reference.
            if (_lastRecordedTick != 0 && nowTick - _lastRecordedTick < MinSampleIntervalMs) return;

            _lastRecordedTick = nowTick;
            // Seconds since construction: a tick of 20,000 with a start of 3,000 gives 17.0 s,
            // which passes the 15 s warmup.
            var seconds = (nowTick - _startedTick) / 1000.0;
            _samples.Add((seconds, fps));
        }
    }

    /// <summary>
    /// True when either no draws/frame line has been parsed or the last one reported at least 500
    /// draws, and no more than 50 pipelines are still being made. Before any such lines, both parts
    /// hold by default.
    /// </summary>
    internal bool IsInWorld => (!_hasDrawCountSignal || _inWorld) && _pipelinesBeingMade <= 50;

    /// <summary>
    /// Returns null with fewer than three FPS samples. Otherwise it returns the rounded average
    /// FPS, a low-percentile FPS capped at the average, and the number of samples used.
    /// </summary>
    internal BenchmarkFrameStats? TryFinalize()
    {
        List<double> windowed;
        lock (_gate)
        {
            // Everything below indexes the sorted window, which needs at least three samples.
            if (_samples.Count < 3) return null;

            windowed = new List<double>(_samples.Count);
            // With a gate attached every sample is kept; without one, a sample at 14.9 s is
            // skipped and one at 15.0 s is kept.
            var afterAttach = _isRecordingActive is not null;
            foreach (var (seconds, fps) in _samples)
                if (afterAttach || seconds >= WarmupSeconds) windowed.Add(fps);
            // When the warmup cut leaves fewer than three samples, the first fifth is dropped
            // instead. With 10 samples all before 15 s, the loop starts at index 2 and keeps 8;
            // with 3 samples it keeps all 3.
            if (windowed.Count < 3)
            {
                windowed.Clear();
                for (var index = Math.Max(0, _samples.Count / 5); index < _samples.Count; index++)
                    windowed.Add(_samples[index].Fps);
            }
        }

        if (windowed.Count < 3) return null;

        // Sorted ascending, so the slowest samples sit at the front for the tail calculation
        // below.
        windowed.Sort();
        double sum = 0;
        for (var index = 0; index < windowed.Count; index++) sum += windowed[index];

        // With samples 50, 60 and 70, the sum is 180 and the average is 60.0.
        var averageFps = Math.Round(sum / windowed.Count, 1);
        // Median of the observed p99 frame times when at least three exist;
        // otherwise the mean of the slowest 5% of FPS samples.
        List<double>? p99ObservedCopy = null;
        // The list is copied under the lock, so the sort below runs outside it and never reorders
        // the shared list.
        lock (_gate)
        {
            if (_p99FrameTimeMsSamples.Count >= 3)
                p99ObservedCopy = new List<double>(_p99FrameTimeMsSamples);
        }
        double p99Fps;
        if (p99ObservedCopy is not null)
        {
            p99ObservedCopy.Sort();
            // Takes the upper middle for even counts: from 14, 16, 20 and 33 ms it picks index 2,
            // which is 20 ms.
            var medianMs = p99ObservedCopy[p99ObservedCopy.Count / 2];
            // Converts milliseconds to frames per second, e.g. 20 ms gives 1000 / 20 = 50.0,
            // clamped to 0.1..500.
            p99Fps = medianMs > 0 ? Math.Round(Math.Clamp(1000.0 / medianMs, 0.1, 500.0), 1) : averageFps;
        }
        else
        {
            // Takes 5% of the window rounded up, with a minimum of one: 40 samples give 2 and 3
            // samples give 1.
            var slowerSampleCount = Math.Max(1, (int)Math.Ceiling(windowed.Count * 0.05d));
            double slowSum = 0;
            // The window is sorted ascending, so these are the lowest rates; 42 and 48 average to
            // 45.0.
            for (var index = 0; index < slowerSampleCount; index++) slowSum += windowed[index];
            p99Fps = Math.Round(slowSum / slowerSampleCount, 1);
        }

        // The low-percentile rate never exceeds the average.
        if (p99Fps > averageFps) p99Fps = averageFps;

        // The third and fifth arguments are left null; windowed.Count reports how many samples fed
        // the average.
        return new BenchmarkFrameStats(averageFps, p99Fps, null, windowed.Count, null);
    }

    // In-world lines carry `the card about X% busy` (GPU load) and
    // `99th percentile N` alongside `times between presents` (frame-time tail).
    // Both are kept for the launch trace, not in the FPS sample pool.
    private void ObserveInWorldMetrics(string text)
    {
        // The substring pre-check keeps the regex off lines that cannot contain a busy figure.
        if (text.Contains("% busy", StringComparison.OrdinalIgnoreCase))
        {
            // Takes the first match, e.g. `the card about 87.5% busy` yields 87.5.
            var busyMatch = GpuBusyRegex().Match(text);
            if (busyMatch.Success
                && double.TryParse(busyMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var busyPct)
                && busyPct is >= 0.0 and <= 100.0)
            {
                lock (_gate)
                {
                    // Beyond the cap, new busy samples are dropped and the existing ones kept.
                    if (_gpuBusyPctSamples.Count < MaxSamples) _gpuBusyPctSamples.Add(busyPct);
                }
            }
        }

        if (text.Contains("times between presents", StringComparison.OrdinalIgnoreCase))
        {
            // Takes the number after `99th` or `99th percentile`, e.g. `99th percentile 16.7`
            // yields 16.7 ms.
            var presentMatch = PresentP99Regex().Match(text);
            if (presentMatch.Success
                && double.TryParse(presentMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var presentP99Ms)
                && presentP99Ms is >= 2 and <= 2000)
            {
                lock (_gate)
                {
                    if (_p99FrameTimeMsSamples.Count < MaxSamples) _p99FrameTimeMsSamples.Add(presentP99Ms);
                }
            }
        }
    }

    // Graphics hints taken straight from the log's own words.
    [GeneratedRegex(@"render=(\d{3,5})x(\d{3,5})\s+output=(\d{3,5})x(\d{3,5})\s+perf_quality=(\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex DlssFeatureMadeRegex();

    /// <summary>
    /// Group 1 is the upscaler kind, group 2 an optional hdr flag, groups 3 and 4 the max render
    /// size, and groups 5 and 6 the max upscale size. The lazy gaps let other fields sit between
    /// them.
    /// </summary>
    [GeneratedRegex(@"upscaler=""([^""]+)"".*?(?:hdr=(true|false).*?)?max_render=(\d{3,5})x(\d{3,5})\s+max_upscale=(\d{3,5})x(\d{3,5})", RegexOptions.IgnoreCase)]
    private static partial Regex FidelityFxContextRegex();

    // FPS cap from a frame interval: `... asked by the title interval=2.500ms` -
    // round(1000/interval) = FPS cap between 15 and 360.
    [GeneratedRegex(@"interval=(\d{1,3}(?:\.\d{1,3})?)ms\b", RegexOptions.IgnoreCase)]
    private static partial Regex FrameIntervalRegex();

    // Menu line naming frame_generator followed by `-> <value>`.
    [GeneratedRegex(@"frame_generator\b.*?->\s*([a-zA-Z0-9_-]+)", RegexOptions.IgnoreCase)]
    private static partial Regex MenuFrameGenRegex();

    // Settings readout: frame_rate label followed by an integer FPS cap.
    [GeneratedRegex(@"\bframe_rate\s*[:=]?\s*(\d{2,3})\b", RegexOptions.IgnoreCase)]
    private static partial Regex FrameRateCapRegex();

    // In-world counters: draws per frame and pipelines still being made.
    [GeneratedRegex(@"\b(\d{1,6})\s+draws/frame\b", RegexOptions.IgnoreCase)]
    private static partial Regex DrawsPerFrameRegex();

    /// <summary>
    /// Captures N from `(N being made)`, stored as the pipelines-in-progress count.
    /// </summary>
    [GeneratedRegex(@"\((\d{1,7})\s+being made\)", RegexOptions.IgnoreCase)]
    private static partial Regex PipelinesBeingMadeRegex();

    [GeneratedRegex(@"the card about\s+(\d{1,3}(?:\.\d{1,2})?)%\s+busy", RegexOptions.IgnoreCase)]
    private static partial Regex GpuBusyRegex();

    [GeneratedRegex(@"\b99th(?:\s+percentile)?\s+(\d{1,4}(?:\.\d{1,2})?)\b", RegexOptions.IgnoreCase)]
    private static partial Regex PresentP99Regex();

    /// <summary>
    /// Dedicated video memory figure in MiB, compared against the running peak.
    /// </summary>
    [GeneratedRegex(@"the card's own in use\s+(\d{1,6})\b", RegexOptions.IgnoreCase)]
    private static partial Regex SessionWatchVramRegex();

    /// <summary>
    /// Shared memory figure in MiB, tracked separately from the dedicated peak.
    /// </summary>
    [GeneratedRegex(@"shared with the card in use\s+(\d{1,6})\b", RegexOptions.IgnoreCase)]
    private static partial Regex SharedVramRegex();

    /// <summary>
    /// Captures the refusal count; any value above zero marks stream pressure.
    /// </summary>
    [GeneratedRegex(@"streamed memory:\s*(\d+)\s+refusals\b", RegexOptions.IgnoreCase)]
    private static partial Regex StreamedRefusalsRegex();

    // Session-watch counters for ray tracing and frame generation.
    [GeneratedRegex(@"(?:光线追踪|ray\s*tracing)\s+(\d{1,6})\b", RegexOptions.IgnoreCase)]
    private static partial Regex SessionWatchRtRegex();

    /// <summary>
    /// Accepts `frame gen` or `frame generation` among its labels, with the count in group 1.
    /// </summary>
    [GeneratedRegex(@"(?:帧生成|frame\s*gen(?:eration)?)\s+(\d{1,6})\b", RegexOptions.IgnoreCase)]
    private static partial Regex SessionWatchFgRegex();

    /// <summary>
    /// Runs every check against every line; the checks are independent, so one line can set several
    /// hints. Most hints are overwritten by later lines, except where a branch writes only while
    /// the field is still empty.
    /// </summary>
    private void ObserveGraphicsHints(string text)
    {
        // Window mode from a `display mode:` line.
        if (text.Contains("display mode:", StringComparison.OrdinalIgnoreCase))
        {
            // Borderless is tested first, so `display mode: borderless fullscreen` records
            // borderless.
            if (text.Contains("borderless", StringComparison.OrdinalIgnoreCase))
                _detectedWindowMode = "borderless";
            else if (text.Contains("fullscreen", StringComparison.OrdinalIgnoreCase))
                _detectedWindowMode = "fullscreen";
            else if (text.Contains("windowed", StringComparison.OrdinalIgnoreCase))
                _detectedWindowMode = "windowed";
        }

        // Upscaler: a "none available" line sets off only if nothing was seen yet;
        // positive lines need activation wording and reject not-there /
        // not-available / falls-back wording.
        if (text.Contains("neither DLSS, FSR nor DittoSR is there", StringComparison.OrdinalIgnoreCase)
            || text.Contains("falls back to title TAA2", StringComparison.OrdinalIgnoreCase))
        {
            // A later DLSS or FSR activation line still overwrites "off", because those branches
            // assign unconditionally.
            if (_detectedUpscaler.Length == 0) _detectedUpscaler = "off";
        }
        else if ((text.Contains("dlss", StringComparison.OrdinalIgnoreCase)
                && (text.Contains("enabled", StringComparison.OrdinalIgnoreCase) || text.Contains("active", StringComparison.OrdinalIgnoreCase))
                && !text.Contains("not there", StringComparison.OrdinalIgnoreCase) && !text.Contains("not available", StringComparison.OrdinalIgnoreCase)))
        {
            // A line naming both dlss and fsr with activation wording resolves to dlss, because
            // this branch is tested first.
            _detectedUpscaler = "dlss";
        }
        else if (text.Contains("fsr", StringComparison.OrdinalIgnoreCase)
            && (text.Contains("enabled", StringComparison.OrdinalIgnoreCase) || text.Contains("active", StringComparison.OrdinalIgnoreCase))
            && !text.Contains("not there", StringComparison.OrdinalIgnoreCase) && !text.Contains("falls back", StringComparison.OrdinalIgnoreCase))
        {
            _detectedUpscaler = "fsr";
        }

        // Console profile: explicit console lines always win; otherwise a
        // mention elsewhere sets it only once.
        if (text.Contains("console=", StringComparison.OrdinalIgnoreCase)
            || (text.Contains("settings menu:", StringComparison.OrdinalIgnoreCase) && text.Contains("console", StringComparison.OrdinalIgnoreCase)))
        {
            // Series S wording is tested before Series X, so a line naming both records series-s.
            if (text.Contains("series_s", StringComparison.OrdinalIgnoreCase)
                || text.Contains("series-s", StringComparison.OrdinalIgnoreCase)
                || text.Contains("series s", StringComparison.OrdinalIgnoreCase)
                || text.Contains("lockhart", StringComparison.OrdinalIgnoreCase))
            {
                _detectedConsoleProfile = "series-s";
            }
            else if (text.Contains("series_x", StringComparison.OrdinalIgnoreCase)
                || text.Contains("series-x", StringComparison.OrdinalIgnoreCase)
                || text.Contains("series x", StringComparison.OrdinalIgnoreCase)
                || text.Contains("anaconda", StringComparison.OrdinalIgnoreCase))
            {
                _detectedConsoleProfile = "series-x";
            }
        }
        else if (_detectedConsoleProfile.Length == 0)
        {
            // This looser match only fills an empty profile and never replaces one set by an
            // explicit console line.
            if (text.Contains("Series S", StringComparison.OrdinalIgnoreCase)
                || text.Contains("series_s", StringComparison.OrdinalIgnoreCase)
                || text.Contains("lockhart", StringComparison.OrdinalIgnoreCase))
            {
                _detectedConsoleProfile = "series-s";
            }
            else if (text.Contains("Series X", StringComparison.OrdinalIgnoreCase)
                || text.Contains("series_x", StringComparison.OrdinalIgnoreCase)
                || text.Contains("anaconda", StringComparison.OrdinalIgnoreCase))
            {
                _detectedConsoleProfile = "series-x";
            }
        }

        // Frame generation kind from general log wording, only while unknown.
        if (_detectedFrameGenType.Length == 0)
        {
            // dlssg wording wins over the FSR test; lines saying disabled leave the type unknown
            // so a later line can fill it.
            if ((text.Contains("dlssg", StringComparison.OrdinalIgnoreCase) || text.Contains("dlss-g", StringComparison.OrdinalIgnoreCase))
                && !text.Contains("not available", StringComparison.OrdinalIgnoreCase) && !text.Contains("disabled", StringComparison.OrdinalIgnoreCase))
            {
                _detectedFrameGenType = "dlss";
            }
            else if (text.Contains("frame generation", StringComparison.OrdinalIgnoreCase) && text.Contains("fsr", StringComparison.OrdinalIgnoreCase) && !text.Contains("disabled", StringComparison.OrdinalIgnoreCase))
            {
                _detectedFrameGenType = "fsr";
            }
        }

        // Fills the cap only while it is unknown; an interval line further down can still
        // overwrite it.
        if (_detectedFpsCap == 0 && text.Contains("frame_rate", StringComparison.OrdinalIgnoreCase))
        {
            var capMatch = FrameRateCapRegex().Match(text);
            if (capMatch.Success && int.TryParse(capMatch.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var cap)
                && cap is >= 15 and <= 360)
            {
                _detectedFpsCap = cap;
            }
        }

        // Maps the perf_quality number to a preset tag; any value outside 0..5 gives plain "dlss".
        string DlssPresetTag(string quality)
        {
            var qualityToken = quality.Trim().ToLowerInvariant();
            return qualityToken switch
            {
                "0" => "dlss-performance",
                "1" => "dlss-balanced",
                "2" => "dlss-quality",
                "3" => "dlss-ultra-performance",
                "4" => "dlss-ultra-quality",
                "5" => "dlss-dlaa",
                _ => "dlss",
            };
        }
        // `DLSS: feature made ... render=WxH output=WxH perf_quality=N`.
        if (text.Contains("DLSS: feature made", StringComparison.OrdinalIgnoreCase))
        {
            // This match overwrites both resolutions unconditionally, so they win over
            // context-line values; e.g. perf_quality=2 sets dlss-quality.
            var featureMadeMatch = DlssFeatureMadeRegex().Match(text);
            if (featureMadeMatch.Success)
            {
                _detectedRenderResolution = featureMadeMatch.Groups[1].Value + "x" + featureMadeMatch.Groups[2].Value;
                _detectedOutputResolution = featureMadeMatch.Groups[3].Value + "x" + featureMadeMatch.Groups[4].Value;
                _detectedUpscaler = DlssPresetTag(featureMadeMatch.Groups[5].Value);
            }
        }
        // Context line: names the upscaler kind and carries optional `hdr=`
        // plus render/output resolution.
        else if (text.Contains("max_render=", StringComparison.OrdinalIgnoreCase))
        {
            var contextMatch = FidelityFxContextRegex().Match(text);
            if (contextMatch.Success)
            {
                var kindToken = contextMatch.Groups[1].Value.Trim().ToLowerInvariant();
                // Overwrites only an empty or generic kind, so a preset tag such as dlss-quality,
                // or "off", set earlier is kept.
                if (_detectedUpscaler.Length == 0 || _detectedUpscaler is ("dlss" or "fsr" or "xess"))
                {
                    if (kindToken.Contains("dlss")) _detectedUpscaler = "dlss";
                    else if (kindToken.Contains("fsr")) _detectedUpscaler = "fsr";
                    else if (kindToken.Contains("xess")) _detectedUpscaler = "xess";
                }
                // Resolutions fill only while empty, so values from a feature-made line are never
                // replaced here.
                if (_detectedRenderResolution.Length == 0) _detectedRenderResolution = contextMatch.Groups[3].Value + "x" + contextMatch.Groups[4].Value;
                if (_detectedOutputResolution.Length == 0) _detectedOutputResolution = contextMatch.Groups[5].Value + "x" + contextMatch.Groups[6].Value;
                // Without an hdr= field the state stays as it was; true stores 2 and false stores
                // 1.
                if (contextMatch.Groups[2].Success) _detectedHdrState = contextMatch.Groups[2].Value.Equals("true", StringComparison.OrdinalIgnoreCase) ? 2 : 1;
            }
        }

        // Menu frame generation row: `frame_generator ... -> <value>`:
        // off, fsr or dlss.
        if (text.Contains("frame_generator", StringComparison.OrdinalIgnoreCase)
            && text.Contains("->", StringComparison.Ordinal))
        {
            var menuMatch = MenuFrameGenRegex().Match(text);
            if (menuMatch.Success)
            {
                var v = menuMatch.Groups[1].Value.Trim().ToLowerInvariant();
                // An explicit off clears the type to empty, so later general wording or
                // session-watch counts can fill it again. A value matching none of these leaves it
                // unchanged.
                if (v is "off" or "none" or "0" or "false") _detectedFrameGenType = string.Empty;
                else if (v.Contains("dlss")) _detectedFrameGenType = "dlss";
                else if (v.Contains("fsr")) _detectedFrameGenType = "fsr";
            }
        }

        // Only exact on/off wording sets the value; anything else after the label leaves it as it
        // was.
        if (text.Contains("host ray tracing:", StringComparison.OrdinalIgnoreCase))
        {
            if (text.Contains("host ray tracing: on", StringComparison.OrdinalIgnoreCase)) _detectedRayTracing = "on";
            else if (text.Contains("host ray tracing: off", StringComparison.OrdinalIgnoreCase)) _detectedRayTracing = "off";
        }

        if (text.Contains("asked by the title interval=", StringComparison.OrdinalIgnoreCase))
        {
            var intervalMatch = FrameIntervalRegex().Match(text);
            if (intervalMatch.Success && double.TryParse(intervalMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var intervalMs)
                && intervalMs is >= 2.5 and <= 100.0)
            {
                // For example, interval=6.944ms gives 144, which is accepted. A 2.5 ms interval
                // gives 400 and fails the 15..360 check, so intervals must be about 2.78..66.7 ms
                // to take effect.
                var roundedFps = (int)Math.Round(1000.0 / intervalMs);
                if (roundedFps is >= 15 and <= 360) _detectedFpsCap = roundedFps;
            }
        }

        if (text.Contains("draws/frame", StringComparison.OrdinalIgnoreCase))
        {
            var drawsMatch = DrawsPerFrameRegex().Match(text);
            if (drawsMatch.Success && int.TryParse(drawsMatch.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var drawsPerFrame))
            {
                _hasDrawCountSignal = true;
                // Below 500 draws per frame the title counts as not in a world, and sampling
                // pauses until a higher count arrives.
                _inWorld = drawsPerFrame >= 500;
            }

            // The pipeline count is parsed only on lines that also contain draws/frame.
            var pipelineMatch = PipelinesBeingMadeRegex().Match(text);
            if (pipelineMatch.Success && int.TryParse(pipelineMatch.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pipelines))
                _pipelinesBeingMade = pipelines;
        }

        // `the card's own in use N  shared with the card in use N` (MiB):
        // peaks of dedicated and shared video memory.
        if (text.Contains("the card's own in use", StringComparison.OrdinalIgnoreCase))
        {
            var ownMatch = SessionWatchVramRegex().Match(text);
            if (ownMatch.Success && int.TryParse(ownMatch.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ownMib)
                && ownMib > _detectedPeakVramMb && ownMib <= 262144)
            {
                _detectedPeakVramMb = ownMib;
            }

            var sharedMatch = SharedVramRegex().Match(text);
            if (sharedMatch.Success && int.TryParse(sharedMatch.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var sharedMib)
                && sharedMib > _detectedPeakSharedVramMb && sharedMib <= 524288)
            {
                _detectedPeakSharedVramMb = sharedMib;
            }
        }

        // `streamed memory: N refusals`: the first non-zero count marks
        // VRAM pressure for the launch.
        if (!_detectedVramStreamPressure && text.Contains("streamed memory:", StringComparison.OrdinalIgnoreCase))
        {
            // The flag is checked first, so this parsing stops once pressure has been recorded.
            var refusalsMatch = StreamedRefusalsRegex().Match(text);
            if (refusalsMatch.Success && long.TryParse(refusalsMatch.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var refusals)
                && refusals > 0)
            {
                _detectedVramStreamPressure = true;
            }
        }

        // `session watch ... ray tracing N  frame gen N`: a non-zero count
        // fills ray tracing or frame generation when still unknown.
        if (text.Contains("session watch", StringComparison.OrdinalIgnoreCase))
        {
            // Session counts can only set ray tracing to "on", and only when no host ray tracing
            // line has already set it.
            if (_detectedRayTracing.Length == 0)
            {
                var rtMatch = SessionWatchRtRegex().Match(text);
                if (rtMatch.Success && int.TryParse(rtMatch.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var rtOn) && rtOn > 0)
                {
                    _detectedRayTracing = "on";
                }
            }

            if (_detectedFrameGenType.Length == 0)
            {
                var fgMatch = SessionWatchFgRegex().Match(text);
                if (fgMatch.Success && int.TryParse(fgMatch.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var fgOn) && fgOn > 0)
                {
                    // A non-zero count here yields "lossless", distinct from the dlss and fsr
                    // values set elsewhere.
                    _detectedFrameGenType = "lossless";
                }
            }
        }

    }

    private const char AnsiEscapeChar = '\x1b';

    /// <summary>
    /// Tries `N fps`, then `fps: N`, then frame time. A rate outside 1..500 falls through to
    /// frame-time parsing, so `frame time: 16.67 ms` gives 1000 / 16.67 ≈ 59.99.
    /// </summary>
    internal static bool TryExtractFps(string text, out double fps)
    {
        fps = 0;

        var suffixMatch = FpsSuffixRegex().Match(text);
        // The prefix form is tried only when no suffix form appears on the line.
        if (!suffixMatch.Success) suffixMatch = FpsPrefixRegex().Match(text);

        if (suffixMatch.Success
            && double.TryParse(suffixMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedFps)
            && parsedFps is >= 1.0 and <= 500.0)
        {
            fps = parsedFps;
            return true;
        }

        // Frame time accepts 2..1000 ms, mapping to 500..1 FPS, the same range as the direct FPS
        // forms.
        var frameTimeMatch = FrameTimeRegex().Match(text);
        if (frameTimeMatch.Success)
        {
            // Group 1 holds the `frame time` form and group 2 the `ms/frame` form; exactly one
            // succeeds on a match.
            var millisecondsToken = frameTimeMatch.Groups[1].Success ? frameTimeMatch.Groups[1].Value : frameTimeMatch.Groups[2].Value;
            if (double.TryParse(millisecondsToken, NumberStyles.Float, CultureInfo.InvariantCulture, out var milliseconds)
                && milliseconds is >= 2.0 and <= 1000.0)
            {
                fps = 1000.0 / milliseconds;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The lookbehind stops a match inside a longer number, so `1234 fps` yields no match rather
    /// than 234.
    /// </summary>
    [GeneratedRegex(@"(?<!\d)(\d{1,3}(?:\.\d{1,2})?)\s*fps\b", RegexOptions.IgnoreCase)]
    private static partial Regex FpsSuffixRegex();

    /// <summary>
    /// Matches `fps: 60` or `fps=60`; at most three integer digits and two decimals are captured.
    /// </summary>
    [GeneratedRegex(@"\bfps\s*[:=]\s*(\d{1,3}(?:\.\d{1,2})?)", RegexOptions.IgnoreCase)]
    private static partial Regex FpsPrefixRegex();

    /// <summary>
    /// Frame time may carry an optional colon or equals sign before the value; `ms/frame` needs the
    /// number directly before it.
    /// </summary>
    [GeneratedRegex(@"(?:frame\s*time|frametime)\s*[:=]?\s*(\d{1,4}(?:\.\d{1,2})?)\s*ms\b|(\d{1,4}(?:\.\d{1,2})?)\s*ms/frame\b", RegexOptions.IgnoreCase)]
    private static partial Regex FrameTimeRegex();
}
