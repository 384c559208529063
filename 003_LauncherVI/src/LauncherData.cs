/*
 * Holds the launcher's shared JSON settings and HTTP helpers: reading embedded resources, choosing
 * a service origin, and GET requests with a size cap. Ordinary requests use the one shared Http
 * client. Each public website request gets a fresh handler and client built from
 * LauncherConnectionRuntime.Settings, and both are disposed when the request ends. Both paths end
 * in RequestWithClientAsync, which throws on a non-success status and on any body larger than
 * maxBytes, whether Content-Length announces it or reading finds it.
 */
using System.Text.Json;

namespace LauncherVI;

internal static class LauncherData
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching; MaxDepth 16 makes deeper
    /// nesting fail to deserialize.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { MaxDepth = 16 };
    /// <summary>
    /// Shared client for requests that do not go through the proxy: redirects are not followed,
    /// cookies are not kept, and connecting gives up after 5 seconds.
    /// </summary>
    internal static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        ConnectTimeout = TimeSpan.FromSeconds(5)
    });

    /// <summary>
    /// Reads an embedded JSON resource of the launcher assembly with <see cref="Json" />. A missing
    /// or empty resource throws InvalidOperationException.
    /// </summary>
    internal static T ReadResource<T>(string manifestResourceName)
    {
        using var stream = typeof(LauncherData).Assembly.GetManifestResourceStream(manifestResourceName)
            ?? throw new InvalidOperationException("Embedded resource missing: " + manifestResourceName);
        return JsonSerializer.Deserialize<T>(stream, Json)
            ?? throw new InvalidOperationException("Embedded resource is empty: " + manifestResourceName);
    }

    internal static Uri ServiceOrigin(string variable, string production)
    {
        var candidate = Environment.GetEnvironmentVariable(variable);
        // The final string comparisons reject any candidate whose text differs from its parsed
        // authority, so only that exact spelling passes.
        return Uri.TryCreate(candidate, UriKind.Absolute, out var uri) &&
            uri.Scheme == Uri.UriSchemeHttp &&
            uri.Host == "127.0.0.1" &&
            !uri.IsDefaultPort &&
            uri.Port > 0 &&
            uri.GetComponents(UriComponents.UserInfo | UriComponents.Path | UriComponents.Query | UriComponents.Fragment, UriFormat.UriEscaped) == "/" &&
            (candidate == uri.GetLeftPart(UriPartial.Authority) ||
                candidate == uri.GetLeftPart(UriPartial.Authority) + "/")
            ? uri
            : new Uri(production);
    }

    internal static async Task<byte[]> GetAsync(Uri uri, int maxBytes, CancellationToken cancellation)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        return await RequestAsync(request, maxBytes, cancellation).ConfigureAwait(false);
    }

    internal static async Task<byte[]> GetPublicAsync(Uri uri, int maxBytes, CancellationToken cancellation)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        return await RequestPublicAsync(request, maxBytes, cancellation).ConfigureAwait(false);
    }

    internal static Task<byte[]> RequestPublicAsync(
        HttpRequestMessage request,
        int maxBytes,
        CancellationToken cancellation)
    {
        // This method is not async, so an ineligible request throws straight to the caller before
        // any handler is created.
        if (!LauncherConnectionHttp.IsPublicWebsiteRequest(request))
            throw new InvalidOperationException("This request is not eligible for the public website proxy.");
        // SocketsHttpHandler and its connections can survive disposal of an
        // HttpClient instance. Every foreground website proxy request therefore
        // owns one handler/client pair, guaranteeing that a newly selected proxy
        // cannot reuse the connection that was opened by a previous request.
        var handler = LauncherConnectionHttp.CreateHandler(
            LauncherConnectionRuntime.Settings,
            LauncherNetworkScope.PublicWebsite);
        // With an infinite timeout, the cancellation token is the client-level limit on how long
        // the request runs.
        var client = new HttpClient(handler, disposeHandler: true)
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
        return RequestPublicOwnedAsync(client, request, maxBytes, cancellation);
    }

    private static async Task<byte[]> RequestPublicOwnedAsync(
        HttpClient client,
        HttpRequestMessage request,
        int maxBytes,
        CancellationToken cancellation)
    {
        // Disposing the client also disposes its handler, because of disposeHandler: true, and
        // this happens only after the body has been read.
        using (client)
            return await RequestWithClientAsync(client, request, maxBytes, cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses the shared client; the caller keeps ownership of request.
    /// </summary>
    internal static Task<byte[]> RequestAsync(
        HttpRequestMessage request,
        int maxBytes,
        CancellationToken cancellation) =>
        RequestWithClientAsync(Http, request, maxBytes, cancellation);

    private static async Task<byte[]> RequestWithClientAsync(
        HttpClient client,
        HttpRequestMessage request,
        int maxBytes,
        CancellationToken cancellation)
    {
        // Returning at headers lets the body be streamed and checked against maxBytes instead of
        // being buffered whole first.
        using var response = await client.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellation).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                "Launcher service request failed.",
                null,
                response.StatusCode);
        }

        // Rejects early when the server declares the size; a missing Content-Length compares as
        // false and falls through to the running check.
        if (response.Content.Headers.ContentLength > maxBytes)
            throw new InvalidDataException("Launcher response exceeded the size limit.");
        await using var source = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
        using var bytes = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await source.ReadAsync(buffer, cancellation).ConfigureAwait(false)) > 0)
        {
            // The running total catches bodies with no length or an understated one. With maxBytes
            // 10000, a read of 8192 bytes followed by a chunk of 2000 makes 10192 and throws,
            // while a body of exactly 10000 is accepted.
            if (bytes.Length + read > maxBytes)
                throw new InvalidDataException("Launcher response exceeded the size limit.");
            bytes.Write(buffer, 0, read);
        }
        return bytes.ToArray();
    }
}
