/*
 * Tests download route handling: each route is probed and rated by the bytes it returns, remote
 * configuration is fetched from a loopback server, and the effective source is chosen from
 * settings and probe results. RouteHandler answers every request from its host name alone, so
 * ProbeAsync never leaves the process.
 */
using System.Net;
using System.Security.Cryptography;
using LauncherVI.Tests.Account;
using LauncherVI.Tests.Engine;
using Xunit;

namespace LauncherVI.Tests.Settings;

[Collection("Engine data dir")]
public sealed class ConnectionRouteTests
{
    /// <summary>
    /// The probe payload; a route counts as working only if it returns this length and this SHA-256
    /// hash.
    /// </summary>
    private static readonly byte[] Probe = "{\"name\":\"probe\"}"u8.ToArray();

    /// <summary>Answers each route by its host: the pinned bytes, other bytes, or a 404.</summary>
    private sealed class RouteHandler : HttpMessageHandler
    {
        /// <summary>
        /// gh-proxy.com returns a buffer of the right length but the wrong content, so only the
        /// hash check can reject it.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(request.RequestUri!.Host switch
            {
                "ghfast.top" or "raw.githubusercontent.com" => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Probe) },
                "gh-proxy.com" => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[Probe.Length]) },
                _ => new HttpResponseMessage(HttpStatusCode.NotFound)
            });
    }

    [Fact]
    public async Task ProbeRatesEachRouteByTheBytesItReturns()
    {
        using var client = new HttpClient(new RouteHandler());

        // ProbeAsync is given the expected length and hash, with a 5-second limit per probe.
        var results = await LauncherConnectionRoutes.ProbeAsync(
            client, LauncherConnectionRoutes.All, Probe.Length, SHA256.HashData(Probe), TimeSpan.FromSeconds(5), CancellationToken.None);

        Assert.Equal(LauncherProbeState.Available, results[LauncherConnectionSource.Ghfast].State);
        Assert.Equal(LauncherProbeState.Available, results[LauncherConnectionSource.GitHub].State);
        Assert.Equal(LauncherProbeState.Unavailable, results[LauncherConnectionSource.GhProxyCom].State);
        // JsDelivr's host is not matched, so it gets a 404 and is rated unavailable.
        Assert.Equal(LauncherProbeState.Unavailable, results[LauncherConnectionSource.JsDelivr].State);
        // With routes available, Resolve reports the decision as measured; compare the
        // all-timed-out case below.
        Assert.True(LauncherConnectionRoutes.Resolve(new LauncherConnectionSettings(), results).Measured);
    }

    [Fact]
    public async Task RemoteConfigurationIsFetchedFromALoopbackOrigin()
    {
        EngineDataDir.Use();
        // Only /api/launcher/config answers 200; the last argument names LAUNCHER_CONFIG_ORIGIN,
        // the variable the server is tied to.
        using var server = new LoopbackServer((request, _) => request.Url!.PathAndQuery == "/api/launcher/config"
            ? (200, "application/json", """
                { "version": 1, "repositories": [],
                  "greetings": [ { "id": "all-day", "text": "欢迎回来", "days": [], "start": "", "end": "", "enabled": true } ],
                  "background": { "color": "#102030", "imageUrl": "" } }
                """)
            : (404, "application/json", "{}"), "LAUNCHER_CONFIG_ORIGIN");

        var configuration = await LauncherConfiguration.FetchAsync(CancellationToken.None);

        Assert.Equal("#102030", configuration!.Background.Color);
        // A greeting with empty days, start and end matches the current time.
        Assert.True(Assert.Single(configuration.Greetings).Matches(DateTime.Now));
    }

    [Fact]
    public void AutomaticPicksTheFastestAvailableRoute()
    {
        var results = new Dictionary<LauncherConnectionSource, LauncherProbeResult>
        {
            [LauncherConnectionSource.GitHub] = new(LauncherProbeState.Available, 300),
            [LauncherConnectionSource.GhproxyNet] = new(LauncherProbeState.Unavailable),
            [LauncherConnectionSource.Ghfast] = new(LauncherProbeState.Available, 120),
            [LauncherConnectionSource.JsDelivr] = new(LauncherProbeState.TimedOut)
        };

        // JsDelivr is the chosen source and automatic selection is left on; Ghfast at 120 beats
        // GitHub at 300, and the others did not answer.
        var decision = LauncherConnectionRoutes.Resolve(new LauncherConnectionSettings(LauncherConnectionSource.JsDelivr), results);

        // The decision keeps the chosen JsDelivr and takes the fastest available route, Ghfast, as
        // the effective source.
        Assert.Equal(new LauncherRouteDecision(LauncherConnectionSource.JsDelivr, LauncherConnectionSource.Ghfast, true, true), decision);
    }

    [Fact]
    public void ManualSourceIsKeptWhenAutomaticIsOffOrNothingAnswered()
    {
        var fast = new Dictionary<LauncherConnectionSource, LauncherProbeResult>
        {
            [LauncherConnectionSource.Ghfast] = new(LauncherProbeState.Available, 50)
        };
        var manual = new LauncherConnectionSettings(LauncherConnectionSource.GhProxyCom, AutomaticSource: false);
        // With automatic selection off, the manual source is kept even though Ghfast answered.
        Assert.Equal(LauncherConnectionSource.GhProxyCom, LauncherConnectionRoutes.Select(manual, fast));

        var none = new Dictionary<LauncherConnectionSource, LauncherProbeResult>
        {
            [LauncherConnectionSource.Ghfast] = new(LauncherProbeState.TimedOut)
        };
        // Automatic selection is on, but no route answered, so the manual source stays effective
        // and the decision is not measured.
        var decision = LauncherConnectionRoutes.Resolve(manual with { AutomaticSource = true }, none);
        Assert.Equal(LauncherConnectionSource.GhProxyCom, decision.EffectiveSource);
        Assert.False(decision.Measured);
    }
}
