using LauncherVI.Plugins;

namespace LauncherVI;

/// <summary>
/// Gives plugins the same network routing as the main UI, instead of a bare
/// <see cref="HttpClient"/> that always goes direct.
///
/// Resolved per call: a plugin can outlive a settings change, and a cached route
/// would keep using the old proxy. Cookies stay per-client; a routed handler
/// simply owns its own container.
/// </summary>
internal sealed class PluginHttpAccess : IHttpAccess
{
    public HttpClient CreateClient()
    {
        // The route is fixed when the client is created; a plugin must create a new client to pick
        // up changed settings.
        var handler = LauncherConnectionHttp.CreateHandler(
            LauncherConnectionRuntime.Settings, LauncherNetworkScope.PublicWebsite);
        handler.UseCookies = true;
        // Each client gets its own container, so cookies are never shared between clients.
        handler.CookieContainer = new System.Net.CookieContainer();
        handler.AutomaticDecompression = System.Net.DecompressionMethods.GZip
                                         | System.Net.DecompressionMethods.Deflate
                                         | System.Net.DecompressionMethods.Brotli;

        // With no timeout, callers must cancel hung requests themselves; disposing the client also
        // disposes the handler.
        var client = new HttpClient(handler, disposeHandler: true) { Timeout = Timeout.InfiniteTimeSpan };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("VIAllInOneLauncher/1.0 (+https://vi.solvovik.top)");
        client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("*/*"));
        return client;
    }

    public string DescribeRoute()
    {
        var (mode, custom) = LauncherConnectionRuntime.Settings.ProxyFor(LauncherNetworkScope.PublicWebsite);
        // These labels are fixed Simplified Chinese and do not go through LauncherConnectionText.
        // Custom mode without proxy details shows "?".
        string route = mode switch
        {
            LauncherProxyMode.System => "系统代理",
            LauncherProxyMode.Custom => "手动代理 " + (custom?.Authority ?? "?"),
            _ => "直连（连接设置里未为站点流量开代理）",
        };
        return route;
    }
}
