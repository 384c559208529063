/*
 * Checks which of several mirror URLs can serve one pinned file intact, and picks a download
 * source from the results. ProbeAsync fetches that file from every route at once under one shared
 * deadline. Each fetch counts as Available only if the body matches an expected byte length and
 * SHA-256 digest, and then its latency is recorded. Resolve then either keeps the manually chosen
 * source or, in automatic mode, picks the fastest Available route, falling back to the manual
 * source when none is available.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace LauncherVI;

internal static class LauncherConnectionRoutes
{
    private const string Repository = "JalneNo/GTA6PC-PortTracker";
    /// <summary>
    /// Pinning a fixed revision and file means every mirror should return identical bytes, so
    /// ProbeLength and ProbeDigest can check each response exactly.
    /// </summary>
    private const string ProbeRevision = "00fac86450620e7fbe2e37e761c78e0bde661602";
    private const string ProbePath = "package.json";
    private const int ProbeLength = 414;
    private const string GitHubRaw = "https://raw.githubusercontent.com/";
    private static readonly byte[] ProbeDigest = Convert.FromHexString(
        "B585C29B27B36CA214CBFED47FAB6BE846B5BB1F58D504F3DD483933872A3627");

    /// <summary>
    /// The order matters: Resolve only replaces its pick on a strictly lower latency, so when two
    /// routes tie the earlier entry here wins.
    /// </summary>
    internal static readonly IReadOnlyList<LauncherConnectionRoute> All = Array.AsReadOnly(new[]
    {
        Route(LauncherConnectionSource.GitHub, "GitHub", GitHubRaw),
        Route(LauncherConnectionSource.GhproxyNet, "ghproxy.net", "https://ghproxy.net/" + GitHubRaw),
        Route(LauncherConnectionSource.GhProxyCom, "gh-proxy.com", "https://gh-proxy.com/" + GitHubRaw),
        Route(LauncherConnectionSource.Ghfast, "ghfast.top", "https://ghfast.top/" + GitHubRaw),
        new LauncherConnectionRoute(LauncherConnectionSource.JsDelivr, "jsDelivr",
            new Uri($"https://cdn.jsdelivr.net/gh/{Repository}@{ProbeRevision}/{ProbePath}"))
    });

    /// <summary>
    /// Builds raw-layout URLs of the form prefix + repository/revision/path; the jsDelivr entry
    /// uses a different path layout ("gh/repo@revision/path") and so is built by hand.
    /// </summary>
    private static LauncherConnectionRoute Route(LauncherConnectionSource source, string label, string prefix) =>
        new(source, label, new Uri($"{prefix}{Repository}/{ProbeRevision}/{ProbePath}"));

    internal static LauncherConnectionSource Select(
        LauncherConnectionSettings settings,
        IReadOnlyDictionary<LauncherConnectionSource, LauncherProbeResult> results) =>
        Resolve(settings, results).EffectiveSource;

    internal static LauncherRouteDecision Resolve(
        LauncherConnectionSettings settings,
        IReadOnlyDictionary<LauncherConnectionSource, LauncherProbeResult> results)
    {
        if (!settings.AutomaticSource)
        {
            // In manual mode the probe results are ignored entirely, and the final flag reports
            // that no route was confirmed.
            return new LauncherRouteDecision(settings.ManualSource, settings.ManualSource, false, false);
        }
        // Starts from the manual source so that if no route probed Available, the manual choice is
        // still returned as the effective source.
        var selected = settings.ManualSource;
        var best = int.MaxValue;
        foreach (var route in All)
        {
            // Routes missing from the results, not Available, or with negative timings are
            // skipped; for example, with 120 ms and 80 ms Available results, the 80 ms route ends
            // up selected.
            if (results.TryGetValue(route.Source, out var result) &&
                result.State == LauncherProbeState.Available &&
                result.Milliseconds >= 0 &&
                result.Milliseconds < best)
            {
                selected = route.Source;
                best = result.Milliseconds;
            }
        }
        // The last flag is true only when at least one route passed, detected by best having moved
        // off int.MaxValue.
        return new LauncherRouteDecision(settings.ManualSource, selected, true, best != int.MaxValue);
    }

    internal static async Task<IReadOnlyDictionary<LauncherConnectionSource, LauncherProbeResult>> ProbeAsync(
        LauncherConnectionSettings settings, CancellationToken cancellation)
    {
        // The handler comes from the settings' Download scope, so probes go through the same proxy
        // choice as downloads; the client timeout is infinite so that only the 5-second linked
        // deadline limits the probes.
        using var client = new HttpClient(
            LauncherConnectionHttp.CreateHandler(settings, LauncherNetworkScope.Download))
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
        return await ProbeAsync(client, TimeSpan.FromSeconds(5), cancellation).ConfigureAwait(false);
    }

    internal static Task<IReadOnlyDictionary<LauncherConnectionSource, LauncherProbeResult>> ProbeAsync(
        HttpClient client, TimeSpan totalTimeout, CancellationToken cancellation) =>
        ProbeAsync(client, All, ProbeLength, ProbeDigest, totalTimeout, cancellation);

    internal static async Task<IReadOnlyDictionary<LauncherConnectionSource, LauncherProbeResult>> ProbeAsync(
        HttpClient client,
        IReadOnlyList<LauncherConnectionRoute> routes,
        int expectedLength,
        byte[] expectedDigest,
        TimeSpan totalTimeout,
        CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(routes);
        ArgumentNullException.ThrowIfNull(expectedDigest);
        // Any invalid argument here (no routes, a length outside 1..65536, a digest that isn't 32
        // bytes, or a non-positive timeout) raises ArgumentOutOfRangeException.
        if (routes.Count == 0 || expectedLength is < 1 or > 65_536 ||
            expectedDigest.Length != 32 || totalTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(expectedLength));
        }

        // One linked source gives all probes a single shared deadline that also fires if the
        // caller cancels.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(totalTimeout);

        var results = await Task.WhenAll(routes.Select(async route =>
        {
            var result = await ProbeOneAsync(
                client,
                route.ProbeUri,
                expectedLength,
                expectedDigest,
                deadline.Token).ConfigureAwait(false);
            return new KeyValuePair<LauncherConnectionSource, LauncherProbeResult>(route.Source, result);
        })).ConfigureAwait(false);
        // A caller cancellation turns into TimedOut results inside each probe, so it is rethrown
        // here rather than returned as a normal result.
        cancellation.ThrowIfCancellationRequested();
        // Two routes with the same Source would make this throw on the duplicate key.
        return results.ToDictionary();
    }

    private static async Task<LauncherProbeResult> ProbeOneAsync(
        HttpClient client, Uri uri, int expectedLength, byte[] expectedDigest,
        CancellationToken cancellation)
    {
        // The timing covers the whole exchange, both the headers and the full body read.
        var elapsed = Stopwatch.GetTimestamp();
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            using var response = await client.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
            // A compressed body is rejected because the digest is checked against raw bytes; a
            // missing Content-Length is allowed, and then only the byte count read below decides.
            if (response.StatusCode != System.Net.HttpStatusCode.OK ||
                response.Content.Headers.ContentEncoding.Count != 0 ||
                (response.Content.Headers.ContentLength is { } headerLength &&
                 headerLength != expectedLength))
            {
                return new LauncherProbeResult(LauncherProbeState.Unavailable, 0);
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
            // One extra byte of room lets an oversized body show up: a longer body reads
            // expectedLength + 1 bytes and then fails the length check.
            var bytes = new byte[expectedLength + 1];
            var length = await stream.ReadAtLeastAsync(
                bytes, bytes.Length, false, cancellation).ConfigureAwait(false);
            // Reads until the buffer is full or the stream ends. Latency is rounded and clamped to
            // at least 1, so an Available result never carries 0 ms.
            return length != expectedLength ||
                   !SHA256.HashData(bytes.AsSpan(0, length)).AsSpan().SequenceEqual(expectedDigest)
                ? new LauncherProbeResult(LauncherProbeState.Unavailable, 0)
                : new LauncherProbeResult(LauncherProbeState.Available, Math.Max(1,
                    (int)Math.Round(Stopwatch.GetElapsedTime(elapsed).TotalMilliseconds)));
        }
        catch (OperationCanceledException)
        {
            // Covers both the shared deadline and caller cancellation; ProbeAsync tells the two
            // apart afterwards.
            return new LauncherProbeResult(LauncherProbeState.TimedOut, 0);
        }
        catch (HttpRequestException ex) when (cancellation.IsCancellationRequested ||
                                             ex.InnerException is TimeoutException)
        {
            // Request failures raised after cancellation, or wrapping a timeout, are reported as
            // timeouts rather than as unavailability.
            return new LauncherProbeResult(LauncherProbeState.TimedOut, 0);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or
                                        InvalidOperationException or NotSupportedException)
        {
            // Other exception types are not caught here; they propagate and fault the Task.WhenAll
            // in ProbeAsync.
            return new LauncherProbeResult(LauncherProbeState.Unavailable, 0);
        }
    }
}
