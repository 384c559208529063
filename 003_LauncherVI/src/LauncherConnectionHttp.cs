/*
 * Builds the launcher's HTTP handlers and decides which outgoing requests count as plain
 * public-website traffic. CreateHandler starts from the direct handler and, by the proxy mode the
 * settings give for a network scope, wraps an explicit or the system proxy in AnonymousProxy.
 * IsPublicWebsiteRequest checks only a request's URI, headers, method and body against a fixed
 * allowlist. The records at the end carry route probe results and route choices.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace LauncherVI;

internal static class LauncherConnectionHttp
{
    /// <summary>
    /// With redirects off, a 3xx response reaches the caller instead of being followed; HTTP/2
    /// keep-alive pings go out every 25 seconds even on idle connections.
    /// </summary>
    internal static SocketsHttpHandler CreateDirectHandler() => new()
    {
        UseProxy = false,
        UseCookies = false,
        AllowAutoRedirect = false,
        ConnectTimeout = TimeSpan.FromSeconds(5),
        KeepAlivePingDelay = TimeSpan.FromSeconds(25),
        KeepAlivePingTimeout = TimeSpan.FromSeconds(10),
        KeepAlivePingPolicy = HttpKeepAlivePingPolicy.Always
    };

    internal static SocketsHttpHandler CreateHandler(LauncherConnectionSettings settings, LauncherNetworkScope scope)
    {
        var handler = CreateDirectHandler();
        var (mode, proxyUri) = settings.ProxyFor(scope);
        // Disabled returns the direct handler as is, so UseProxy stays false.
        if (mode == LauncherProxyMode.Disabled) return handler;
        // Any mode other than System and Disabled uses the explicit proxy URI, which must then be
        // non-null.
        IWebProxy inner = mode != LauncherProxyMode.System
            ? new WebProxy(proxyUri!)
            : WebRequest.GetSystemWebProxy();
        handler.Proxy = new AnonymousProxy(inner);
        handler.UseProxy = true;
        return handler;
    }

    internal static bool IsPublicWebsiteRequest(HttpRequestMessage request)
    {
        var uri = request.RequestUri;
        // A Host override or any credential or cookie header disqualifies the request before its
        // host or path is looked at.
        if (uri is null || !uri.IsAbsoluteUri
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Fragment)
            || request.Headers.Host is not null
            || request.Headers.Contains("Authorization")
            || request.Headers.Contains("Proxy-Authorization")
            || request.Headers.Contains("Cookie"))
            return false;
        var website = uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort
            && uri.Host is "vi.portal.example" or "launcher.vi.portal.example";
        // Loopback counts only on a non-default port, so plain port 80 is rejected. It stands in for
        // either site host, so it passes for the same paths.
        var loopback = uri.Scheme == Uri.UriSchemeHttp && uri.Host == "127.0.0.1" && !uri.IsDefaultPort;
        if (!website && !loopback) return false;
        bool Site(string host) => loopback || uri.Host == host;
        var path = uri.AbsolutePath;
        // These prefixes are matched case-insensitively, so "/API/Auth/x" and also
        // "/api/authority" are rejected.
        if (path.StartsWith("/api/launcher/auth", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/api/auth", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/api/account", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/admin", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/console", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/launcher/personal", StringComparison.OrdinalIgnoreCase))
            return false;
        // Any body disqualifies the request, including the allowed POST.
        if (request.Content is not null) return false;
        if (request.Method == HttpMethod.Post)
            return Site("vi.portal.example") && path == "/api/traffic" && string.IsNullOrEmpty(uri.Query);
        if (request.Method != HttpMethod.Get) return false;
        // Query includes its leading '?', so "?id=5" counts as 5 of the 64 characters.
        return (Site("vi.portal.example") && path == "/api/content" && uri.Query.Length <= 64)
            || (Site("vi.portal.example") && path == "/api/traffic" && uri.Query == "?scope=combined")
            || (Site("launcher.vi.portal.example") && path == "/api/launcher/config" && string.IsNullOrEmpty(uri.Query));
    }

    private sealed class AnonymousProxy(IWebProxy inner) : IWebProxy
    {
        public ICredentials? Credentials { get => null; set { if (value is not null) throw new NotSupportedException("Proxy credentials are not supported."); } }
        /// <summary>
        /// Returning the destination itself tells the handler to connect directly, so loopback
        /// traffic never goes through the inner proxy.
        /// </summary>
        public Uri GetProxy(Uri destination) => destination.IsLoopback ? destination : inner.GetProxy(destination);
        public bool IsBypassed(Uri host) => host.IsLoopback || inner.IsBypassed(host);
    }
}

/// <summary>The result of one measured launcher route.</summary>
internal readonly record struct LauncherProbeResult(LauncherProbeState State,
    int Milliseconds = 0);

/// <summary>One measurable connection route.</summary>
internal sealed record LauncherConnectionRoute(LauncherConnectionSource Source,
    string Label, Uri ProbeUri);

/// <summary>A choice between a manual and an effective connection source.</summary>
internal readonly record struct LauncherRouteDecision(
    LauncherConnectionSource ManualSource,
    LauncherConnectionSource EffectiveSource, bool Automatic, bool Measured);
