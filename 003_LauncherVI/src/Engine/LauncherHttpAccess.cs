/*
 * Hands out one HttpClient for download traffic, shared by the whole process. Each read of Client
 * recomputes a signature from the download proxy mode and address. Under the lock, it builds a new
 * client when that signature differs from the one the current client was built with, so a proxy
 * change applies on the next access.
 */
using System.Net;

namespace LauncherVI.Engine;

internal static class LauncherHttpAccess
{
    private static readonly object Gate = new();
    private static HttpClient? _client;

    /// <summary>整个进程共用一个下载通道 + 一个连接池；代理设置变化时重建。</summary>
    internal static HttpClient Client
    {
        get
        {
            // Read outside the lock; if the settings cannot be read the signature is
            // "unavailable".
            var signature = Signature();
            lock (Gate)
            {
                if (_client is null || !string.Equals(_signature, signature, StringComparison.Ordinal))
                {
                    _client = Build();
                    _signature = signature;
                }

                return _client!;
            }
        }
    }

    private static string _signature = string.Empty;

    private static string Signature()
    {
        try
        {
            var (mode, address) = LauncherConnectionRuntime.Settings.ProxyFor(LauncherNetworkScope.Download);
            return $"{mode}|{address}";
        }
        catch (Exception ex) when (ex is InvalidOperationException or NullReferenceException)
        {
            return "unavailable";
        }
    }

    private static HttpClient Build()
    {
        var handler = LauncherConnectionHttp.CreateHandler(LauncherConnectionRuntime.Settings, LauncherNetworkScope.Download);
        handler.AllowAutoRedirect = true;
        handler.MaxAutomaticRedirections = 6;
        handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli;
        handler.ConnectTimeout = TimeSpan.FromSeconds(15);
        // Pooled connections are replaced after five minutes, so the long-lived shared client
        // still picks up DNS changes.
        handler.PooledConnectionLifetime = TimeSpan.FromMinutes(5);

        // There is no overall request timeout, so long downloads are not cut off; only connection
        // setup is bounded, at 15 seconds.
        var client = new HttpClient(handler)
        {
            Timeout = Timeout.InfiniteTimeSpan
        };

        client.DefaultRequestHeaders.UserAgent.ParseAdd("VIAllInOneLauncher/1.0 (+https://launcher-home.example)");
        return client;
    }
}
