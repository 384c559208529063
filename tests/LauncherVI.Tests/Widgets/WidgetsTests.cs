/*
 * Checks the widget data sources. These are the FPS fallback built from console text, the
 * community and lab sample parser with its per-repository FPS estimate, and the dashboard snapshot
 * fetched from a loopback HTTP server. They also include the widget settings file and the JSON of
 * telemetry reports. LoopbackServer takes an environment variable name as its last argument; the
 * origin named there points the client at the local server for the test. The shared collection
 * keeps these tests from running alongside others that change the same data folder.
 */
using System.Text.Json;
using LauncherVI.Engine;
using LauncherVI.Tests.Account;
using LauncherVI.Tests.Engine;
using Xunit;

namespace LauncherVI.Tests.Widgets;

[Collection("Engine data dir")]
public sealed class WidgetsTests
{
    private const string Json = "application/json";

    [Fact]
    public void ConsoleTextGivesFpsUpscalerAndResolutionOnlyWhilePlaying()
    {
        var collector = new FallbackFpsCollector();
        var playing = false;
        // While the gate returns false, FPS readings are ignored, so "menu 200 fps" never counts.
        // The upscaler line seen before play is still detected.
        collector.AttachActivityGate(() => playing);

        // Colour escape codes around the line must not stop the render size, output size and
        // quality level from being read.
        collector.ObserveText("\x1b[32mDLSS: feature made render=1280x720 output=2560x1440 perf_quality=2\x1b[0m");
        collector.ObserveText("menu 200 fps");
        playing = true;
        // Three readings: 60 fps, a 20 ms frame time (1000 / 20 = 50 fps) and 40 fps. The average
        // is 50, the 1% low is the lowest reading, 40, and the count is 3.
        foreach (var line in new[] { "present 60 fps", "frame time: 20 ms", "overlay fps: 40" })
        {
            collector.ObserveText(line);
            // Spaces the readings out in time; the assertions expect all three to count.
            Thread.Sleep(520);
        }
        var stats = collector.TryFinalize();

        Assert.Equal(("dlss-quality", "1280x720", "2560x1440"),
            (collector.DetectedUpscaler, collector.DetectedRenderResolution, collector.DetectedOutputResolution));
        Assert.NotNull(stats);
        Assert.Equal((50.0, 40.0, 3), (stats.AverageFps, stats.Low1PercentFps!.Value, stats.FrameCount));
    }

    [Fact]
    public void CommunityAndLabSamplesGiveTheRepositoryFpsOnTheMatchedCard()
    {
        var snapshot = new PortWatchSnapshot();
        // The entry with zero testers is left out of TopBuilds, which keeps Port A ahead of Old.
        PortWatchParser.ParseCommunity("""
            { "totals": { "testers": 30, "reports": 90 },
              "builds": {
                "vi-port-a": { "name": "Port A", "repo": "owner/port-a", "status": "active", "lab": { "score": 72.5, "reached": "intro" }, "testers": 12 },
                "old": { "name": "Old", "repo": "owner/old", "status": "retired", "siteScore": 90, "testers": 1 },
                "empty": { "name": "Empty", "testers": 0 } } }
            """, snapshot);
        // In each sample row, the first value indexes the gpus list, the sixth is FPS and the
        // optional seventh is the 1% low. The expected count of 3 shows that the second GPU's row
        // and the 999 row are not counted.
        PortWatchParser.ParseSamples("""
            { "gpus": ["NVIDIA GeForce RTX 4070", "AMD Radeon RX 7800 XT"],
              "builds": [ { "id": "vi-port-a", "name": "Port A", "modes": { "off": [
                [0, 0, 0, 0, 0, 50, 40], [0, 0, 0, 0, 0, 70], [0, 0, 0, 0, 0, 60, 44], [1, 0, 0, 0, 0, 90, 80], [0, 0, 0, 0, 0, 999] ] } } ] }
            """, snapshot);
        IFpsEstimateSource source = new PortWatchFpsSource(() => snapshot);

        // The repository is matched to the community build, which links to the samples by build
        // id. The median of 50, 60 and 70 is 60, the median of the lows 40 and 44 is 42, and the
        // tester count of 12 comes from the community entry.
        var estimate = source.TryEstimate("owner/port-a", "NVIDIA GeForce RTX 4070");

        Assert.Equal(["Port A", "Old"], snapshot.TopBuilds.Select(b => b.Name));
        Assert.NotNull(estimate);
        Assert.Equal(("NVIDIA GeForce RTX 4070", "Port A", 60.0, 42.0, 3, 12),
            (estimate.MatchedGpu, estimate.MatchedBuildName, estimate.MedianFps!.Value, estimate.MedianLow1!.Value, estimate.SampleCount, estimate.TestersCount));
    }

    [Fact]
    public async Task DashboardSnapshotIsBuiltFromTheSiteDocument()
    {
        EngineDataDir.Use();
        // Serves the dashboard document on /api/dashboard and a 404 everywhere else.
        using var server = new LoopbackServer((request, _) => request.Url!.AbsolutePath == "/api/dashboard"
            ? (200, Json, """
                { "generatedAt": "2020-01-01T00:00:00Z",
                  "progress": { "score": 41.5, "furthestMilestoneLabel": "", "leaderReachedLabel": "Intro", "rankedCount": 7 },
                  "stats": { "total": 3, "activeWeek": 9 },
                  "timeline": [ { "title": "Build out", "date": "2026-05-01", "url": "https://example.org/n/1",
                                  "translations": { "en": { "title": "Build released" } } }, { "title": " " } ],
                  "projects": [ { "slug": "port-a", "summary": "60%", "statusLabel": "Active" } ],
                  "privateRepositories": [ { "id": "secret", "title": "Secret" } ] }
                """)
            : (404, Json, "{}"), "LAUNCHER_SITE_ORIGIN");

        var snapshot = await LauncherDashboardCardsClient.FetchAsync("en", CancellationToken.None);

        // The generatedAt timestamp is old, so the snapshot is marked stale.
        Assert.True(snapshot.IsStale);
        // The empty furthest milestone falls back to leaderReachedLabel, and the project count
        // comes from stats.total.
        Assert.Equal((41.5m, "Intro", 7, 3, (int?)null), (snapshot.ProgressScore, snapshot.FurthestMilestone, snapshot.RankedCount, snapshot.ProjectCount, snapshot.ActiveThisWeek));
        // The English translation replaces the event title, and the event whose title is only
        // whitespace is dropped.
        Assert.Equal(new LauncherDashboardEvent("Build released", "2026-05-01", "https://example.org/n/1"), Assert.Single(snapshot.Timeline));
        // A project with no title uses its slug as the title, and private repositories follow as
        // projects with their own title and no summary or status.
        Assert.Equal([new LauncherDashboardProject("port-a", "port-a", "60%", "Active"), new LauncherDashboardProject("secret", "Secret", null, null)], snapshot.Projects);
        // A timestamp one hour old is not stale.
        Assert.False(LauncherDashboardFreshness.IsStale(DateTimeOffset.UtcNow.AddHours(-1).ToString("O")));

        Assert.True(LauncherDashboardCardsPreferences.Save(new LauncherDashboardCardOptions(true, false, true)));
        Assert.Equal(new LauncherDashboardCardOptions(true, false, true), LauncherDashboardCardsPreferences.Load());
    }

    [Fact]
    public void WidgetSettingsRoundTripWithKeysIgnoringCase()
    {
        EngineDataDir.Use();
        var fresh = LauncherWidgetSettingsStore.Load();
        // A fresh store has every widget on, and any plugin widget counts as enabled.
        Assert.True(fresh.EnablePlayability && fresh.EnableFps && fresh.IsPluginWidgetEnabled("danmaku/chat"));

        fresh.LockLayout = true;
        fresh.EnableFps = false;
        fresh.GpuOverride = "RTX 4070";
        // The different casing shows that plugin widget ids are matched without regard to case.
        fresh.SetPluginWidgetEnabled("Danmaku/Chat", false);
        fresh.Positions[LauncherWidgetsSurface.FpsCardKey] = new WidgetCardPosition { Custom = true, XRatio = 0.25, YRatio = 1 };
        LauncherWidgetSettingsStore.Save(fresh);
        var loaded = LauncherWidgetSettingsStore.Load();

        Assert.Equal((true, false, "RTX 4070"), (loaded.LockLayout, loaded.EnableFps, loaded.GpuOverride));
        Assert.False(loaded.IsPluginWidgetEnabled("danmaku/chat"));
        // The upper-case key still finds the position saved under the FPS card key after
        // reloading.
        Assert.Equal(0.25, loaded.Positions["BUILTIN/FPS"].XRatio);

        // Broken JSON loads as default settings instead of throwing.
        File.WriteAllText(LauncherWidgetSettingsStore.FilePath, "{ broken");
        Assert.False(LauncherWidgetSettingsStore.Load().LockLayout);
    }

    [Fact]
    public async Task TelemetryReportsAreSentAsCamelCaseJsonWithoutAbsentValues()
    {
        EngineDataDir.Use();
        // Answers the hardware path with a body and every other path with an empty object.
        using var server = new LoopbackServer((request, _) => (200, Json, request.Url!.AbsolutePath.EndsWith("/hardware") ? """{"starScout":{"alreadyGranted":true}}""" : "{}"),
            "LAUNCHER_TELEMETRY_ORIGIN");
        var benchmark = new BenchmarkTelemetryPayload
        {
            MachineHash = LauncherTelemetryClient.MachineHash,
            Repo = "owner/port-a",
            LauncherVersion = "1.0.0",
            TelemetryMode = "log",
            AverageFps = 58.4,
            Low1PercentFps = 41,
            FrameCount = 120,
            Upscaler = "dlss-quality",
        };

        Assert.True(await LauncherTelemetryClient.ReportBenchmarkAsync(benchmark, "tok-9"));
        Assert.True(await LauncherTelemetryClient.ReportHardwareAsync(LauncherBenchmarkCollector.GetHardwareSpec(), null));

        // Seen records the requests in order, and the benchmark report is the first.
        var (_, path, authorization, body) = server.Seen[0];
        Assert.Equal(("/api/launcher/telemetry/benchmark", "Bearer tok-9"), (path, authorization));
        var sent = JsonDocument.Parse(body).RootElement;
        Assert.Equal(("owner/port-a", 58.4, "dlss-quality"), (sent.GetProperty("repo").GetString(), sent.GetProperty("averageFps").GetDouble(), sent.GetProperty("upscaler").GetString()));
        // Properties that were never set are left out of the JSON, not written as null.
        Assert.False(sent.TryGetProperty("low01PercentFps", out _));
        var hardware = JsonDocument.Parse(server.Seen[1].Body).RootElement;
        Assert.Equal(64, hardware.GetProperty("machineHash").GetString()!.Length);
        Assert.Equal(Environment.ProcessorCount, hardware.GetProperty("logicalCores").GetInt32());
        // A null token sends no Authorization header.
        Assert.Null(server.Seen[1].Authorization);
    }
}
