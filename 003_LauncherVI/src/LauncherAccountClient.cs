/*
 * Signs the launcher into its web account through a browser redirect to a loopback listener, then
 * holds the resulting bearer token in static fields guarded by SessionLock and persists it through
 * LauncherAccountSession. SignInAsync probes the site, opens the authorization page, and accepts
 * the redirect through WaitForBrowserAsync, ReadHeadersAsync, ParseCallback and ReplyAsync. It
 * then exchanges the code, together with a locally kept verifier, for a token and profile. Later
 * calls for preferences, browser tickets, refresh and revocation build bearer requests from the
 * current token, and AuthorizedRequest throws when no token is held. Renewal, forgetting and
 * sign-out replace or clear the token and update the stored session.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using LauncherVI.Engine;
using Windows.Globalization;
using Windows.System;

namespace LauncherVI;

internal static class LauncherAccountClient
{
    /// <summary>
    /// This is the path the browser redirect must target. ParseCallback checks a literal
    /// request-line prefix rather than this constant, so the two must change together.
    /// </summary>
    private const string CallbackPath = "/launcher/callback";
    /// <summary>
    /// Upper bound on the callback request head. When no blank line ends the headers within this
    /// many bytes, ReadHeadersAsync returns an empty string, which ParseCallback then treats as a
    /// non-callback.
    /// </summary>
    private const int MaxRequestBytes = 8192;
    /// <summary>
    /// ResolveExpiry uses this lifetime when the server gives no usable expiresIn.
    /// </summary>
    private static readonly TimeSpan DefaultTokenLifetime = TimeSpan.FromHours(12);
    /// <summary>
    /// TokenNeedsRenewal turns true once less than this remains. A token expiring in 50 minutes
    /// needs renewal; one expiring in 2 hours does not.
    /// </summary>
    internal static readonly TimeSpan RenewalLeadTime = TimeSpan.FromHours(1);
    /// <summary>
    /// Maps a preference color key to its accent for StyleFromPreferences. Keys compare ordinally,
    /// so case must match exactly.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> DanmakuStyleAccents =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["default"] = "#D8D0E7", ["mint"] = "#A9E7C1", ["sky"] = "#A8D5FF",
            ["rose"] = "#DFB6E4", ["lemon"] = "#D7E69B", ["star-scout"] = "#D65BFF",
            ["owner-red"] = "#ECA2B2", ["admin-teal"] = "#6F98BD",
            ["moderator-teal"] = "#A28AB5", ["hatsune-green"] = "#39C5BB",
            ["gold"] = "#F4CB7D", ["orange"] = "#ED9E65", ["kotori-red"] = "#C83E5B",
            ["vice-city-pink"] = "#F4A1C0"
        };
    /// <summary>
    /// Guards _accessToken and _expiresAt as a pair. Readers that need only the token use
    /// Volatile.Read without taking the lock.
    /// </summary>
    private static readonly object SessionLock = new();
    /// <summary>
    /// Matches exactly 43 base64url characters, which is what Base64Url yields for 32 bytes: 44
    /// base64 characters minus one '=' of padding. It checks the returned state, the code and the
    /// browser ticket.
    /// </summary>
    private static readonly Regex AuthorizationValue = new(
        "\\A[A-Za-z0-9_-]{43}\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Null means signed out; SetToken never stores a blank token.
    /// </summary>
    private static string? _accessToken;
    /// <summary>
    /// Only meaningful while a token is held; TokenExpiresAt hides it otherwise.
    /// </summary>
    private static DateTimeOffset? _expiresAt;

    /// <summary>
    /// Returns null when the chosen color is empty, is missing from the accent table, or yields a
    /// style that fails its own validation. The third constructor argument is true only for the
    /// "vice-city-pink" key.
    /// </summary>
    internal static LauncherDanmakuStyle? StyleFromPreferences(
        LauncherAccountPreferencesResponse result)
    {
        var key = result.Preferences.Color;
        if (key is not { Length: > 0 } ||
            !DanmakuStyleAccents.TryGetValue(key, out var accent))
        {
            return null;
        }
        var style = new LauncherDanmakuStyle(key, accent, key == "vice-city-pink");
        return style.IsValid ? style : null;
    }

    internal static TimeSpan RefreshGracePeriod => LauncherAccountSession.RefreshGracePeriod;
    /// <summary>
    /// Checks only that a token is held, not that it is still unexpired.
    /// </summary>
    internal static bool CanEditPreferences => Volatile.Read(ref _accessToken) is not null;
    internal static string? CurrentAccessToken => Volatile.Read(ref _accessToken);

    internal static DateTimeOffset? TokenExpiresAt
    {
        // Reading under the lock keeps a concurrent SetToken from pairing a new token with an old
        // expiry.
        get { lock (SessionLock) return _accessToken is null ? null : _expiresAt; }
    }
    /// <summary>
    /// Negative once the token has expired, and null when no token or no expiry is held.
    /// </summary>
    internal static TimeSpan? TokenRemaining => TokenExpiresAt is { } expiry
        ? expiry - DateTimeOffset.UtcNow : null;
    /// <summary>
    /// True when there is nothing to measure (no token or no expiry) or when less than
    /// RenewalLeadTime is left.
    /// </summary>
    internal static bool TokenNeedsRenewal => TokenRemaining is not { } value ||
        value < RenewalLeadTime;

    internal static bool IsTokenWithinRefreshGrace(DateTimeOffset? expiresAt, DateTimeOffset nowUtc) =>
        LauncherAccountSession.IsTokenWithinRefreshGrace(expiresAt, nowUtc);

    internal static bool ShouldKeepSessionOnRestore(
        LauncherRenewalOutcome outcome, bool hasToken, DateTimeOffset? expiresAt, DateTimeOffset nowUtc) =>
        LauncherAccountSession.ShouldKeepSessionOnRestore(outcome, hasToken, expiresAt, nowUtc);

    internal static string DescribeMissingTokenLog(string? clearedReason) =>
        LauncherAccountSession.DescribeMissingTokenLog(clearedReason);

    /// <summary>
    /// Runs the whole browser sign-in. authorizationPageReady receives the page URI to open, for
    /// example through OpenAuthorizationPageAsync. On success it returns a validated, non-null
    /// profile; otherwise it throws on timeout, denial, a failed callback or an invalid response.
    /// </summary>
    internal static async Task<LauncherAccount?> SignInAsync(
        string language, string returnText, string returnLinkText,
        CancellationToken cancellation, Action<Uri> authorizationPageReady)
    {
        var origin = LauncherData.ServiceOrigin("LAUNCHER_AUTH_ORIGIN", "https://console.vi.solvovik.top");
        // Fails before any listener is opened or browser page is shown.
        await EnsureAuthorizationEndpointAsync(origin, cancellation).ConfigureAwait(false);
        cancellation.ThrowIfCancellationRequested();
        // state ties the redirect to this attempt. The verifier stays local and is sent only in
        // the token exchange, while the browser sees only its SHA-256 challenge.
        var state = Base64Url(RandomNumberGenerator.GetBytes(32));
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        // The challenge hashes the ASCII text of the encoded verifier, not its raw bytes.
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        using TcpListener listener = new(IPAddress.Loopback, 0);
        // Port 0 lets the system pick a free loopback port; the backlog of 4 limits queued
        // connections.
        listener.Start(backlog: 4);
        // ParseCallback requires this exact Host value, so a browser using "localhost" would not
        // match.
        var authority = $"127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        var redirectUri = $"http://{authority}{CallbackPath}";
        // state and challenge are base64url and need no escaping; the redirect URI and the
        // language are escaped.
        var authorization = new Uri(
            origin,
            $"/launcher/authorize?redirect_uri={Uri.EscapeDataString(redirectUri)}&state={state}&code_challenge={challenge}&lang={Uri.EscapeDataString(language)}");
        authorizationPageReady(authorization);
        string code;
        // The listener stops as soon as a code arrives or waiting fails, so no later browser
        // request reaches it.
        try { code = await WaitForBrowserAsync(listener, authority, state, returnText, returnLinkText, language, cancellation).ConfigureAwait(false); }
        finally { listener.Stop(); }
        using HttpRequestMessage request = new(
            HttpMethod.Post, new Uri(origin, "/api/launcher/auth/token"))
        { Content = JsonContent.Create(new { code, codeVerifier = verifier, redirectUri }) };
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // This timer bounds only the code exchange, while the linked source still honours caller
        // cancellation.
        timeout.CancelAfter(TimeSpan.FromSeconds(12));
        byte[] body;
        // The response is capped at 112 KiB. A cancellation caused only by the 12-second timer is
        // rethrown as TimeoutException, while caller cancellation propagates as is.
        try { body = await LauncherData.RequestAsync(request, 112 * 1024, timeout.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { throw new TimeoutException("The website did not finish the code exchange."); }
        var result = JsonSerializer.Deserialize<ProfileResponse>(body, LauncherData.Json);
        var profile = result?.Profile;
        // A missing token is accepted and yields a profile without a session. A token that is
        // present must be non-blank and at most 64 characters.
        if (result is null || result.AccessToken is { } token &&
            (string.IsNullOrWhiteSpace(token) || token.Length > 64))
        {
            throw new InvalidDataException("Invalid launcher authorization response.");
        }
        // The profile needs a non-blank username of at most 80 characters, a nickname of at most
        // 128, a positive uid and at most 6 rank tags.
        if (profile is null || string.IsNullOrWhiteSpace(profile.Username) || profile.Username.Length > 80 ||
            profile.Nickname is not { Length: <= 128 } || profile.Uid <= 0 ||
            profile.RankTags is not { Length: <= 6 })
        {
            throw new InvalidDataException("Invalid launcher account profile.");
        }
        // Checked again before any state is written, so a cancelled sign-in leaves no token
        // behind.
        cancellation.ThrowIfCancellationRequested();
        // An invalid danmaku style is dropped rather than failing the sign-in.
        var cleanProfile = profile.DanmakuStyle is not { IsValid: true }
            ? profile with { DanmakuStyle = null }
            : profile;
        // No expiry is recorded without a token.
        var expiresAt = result.AccessToken is null
            ? (DateTimeOffset?)null
            : ResolveExpiry(result.ExpiresIn);
        // The in-memory token is set first, then the persisted session is saved.
        SetToken(result.AccessToken, expiresAt);
        LauncherAccountSession.Save(result.AccessToken, cleanProfile, expiresAt);
        return cleanProfile;
    }

    /// <summary>
    /// Accepts 1 to 2,592,000 seconds. For example, 3600 gives now plus one hour, while null, 0, a
    /// negative value or 3,000,000 fall back to 12 hours.
    /// </summary>
    private static DateTimeOffset ResolveExpiry(long? expiresInSeconds) =>
        expiresInSeconds is > 0 and <= 2592000
            ? DateTimeOffset.UtcNow.AddSeconds(expiresInSeconds.Value)
            : DateTimeOffset.UtcNow + DefaultTokenLifetime;

    /// <summary>
    /// A blank token clears both fields, so an expiry is never held without a token.
    /// </summary>
    private static void SetToken(string? token, DateTimeOffset? expiresAt)
    {
        lock (SessionLock)
        {
            Volatile.Write(ref _accessToken, string.IsNullOrWhiteSpace(token) ? null : token);
            _expiresAt = string.IsNullOrWhiteSpace(token) ? null : expiresAt;
        }
    }

    /// <summary>
    /// Tries to exchange the token for a ticket so the page opens signed in. The listed failures, a
    /// missing token or the 4-second timer all fall back to the plain profile page, but caller
    /// cancellation still throws.
    /// </summary>
    internal static async Task<Uri> GetPersonalCenterUriAsync(string language, CancellationToken cancellation)
    {
        var origin = LauncherData.ServiceOrigin("LAUNCHER_AUTH_ORIGIN", "https://console.vi.solvovik.top");
        var fallback = new Uri(origin, "/admin/#/account/profile");
        if (!CanEditPreferences) return fallback;

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(4));
        try
        {
            using var request = AuthorizedRequest(HttpMethod.Post, "/api/launcher/auth/browser-ticket");
            request.Content = JsonContent.Create(new { lang = language });
            var body = await LauncherData.RequestAsync(request, 1024, timeout.Token).ConfigureAwait(false);
            var result = JsonSerializer.Deserialize<BrowserTicketResponse>(body, LauncherData.Json);
            // The ticket must match the 43-character pattern before it goes into the URL;
            // otherwise the fallback is used.
            if (result?.Ticket is { } ticket && AuthorizationValue.IsMatch(ticket))
            {
                // The ticket sits in the fragment, which browsers leave out of the request line
                // they send.
                return new Uri(origin, $"/launcher/personal#ticket={ticket}&lang={Uri.EscapeDataString(language)}");
            }
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { }
        catch (Exception ex) when (ex is LauncherAuthorizationUnavailableException or HttpRequestException or IOException or InvalidDataException or JsonException) { }
        return fallback;
    }

    /// <summary>
    /// Throws HttpRequestException on a non-success status. It throws InvalidDataException unless
    /// there are 1 to 32 colors, at most 6 rank tags, and either no bundles or at most 32.
    /// Preferences must also be present, with a color found ordinally in the color list.
    /// </summary>
    internal static async Task<LauncherAccountPreferencesResponse> GetPreferencesAsync(CancellationToken cancellation)
    {
        using var request = AuthorizedRequest(HttpMethod.Get, "/api/launcher/preferences");
        using var response = await LauncherData.Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var result = await response.Content.ReadFromJsonAsync<LauncherAccountPreferencesResponse>(
            LauncherData.Json, cancellation).ConfigureAwait(false);
        if (result is not
            {
                Colors.Length: > 0 and <= 32,
                RankTags.Length: <= 6,
                Bundles: null or { Length: <= 32 },
                Preferences: not null
            } || !result.Colors.Contains(result.Preferences.Color, StringComparer.Ordinal))
        {
            throw new InvalidDataException("Invalid launcher account preferences.");
        }
        // Keeps only bundle ids that LauncherPreferenceLabels recognises, without duplicates; null
        // bundles stay null.
        return result with
        {
            Bundles = result.Bundles?.Where(id => LauncherPreferenceLabels.Bundle(id) is not null)
                .Distinct(StringComparer.Ordinal).ToArray()
        };
    }

    /// <summary>
    /// Sends color and rank tags unchanged. Success requires a returned danmaku style that
    /// validates; otherwise it throws.
    /// </summary>
    internal static async Task<LauncherPreferenceSaveResponse> SavePreferencesAsync(
        string color, string[] rankTags, CancellationToken cancellation)
    {
        using var request = AuthorizedRequest(HttpMethod.Put, "/api/launcher/preferences");
        request.Content = JsonContent.Create(new { color, rankTags });
        using var response = await LauncherData.Http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var saved = await response.Content.ReadFromJsonAsync<LauncherPreferenceSaveResponse>(
            LauncherData.Json, cancellation).ConfigureAwait(false);
        if (saved?.DanmakuStyle is not { IsValid: true })
        {
            throw new InvalidDataException("Invalid saved launcher appearance.");
        }
        return saved;
    }

    /// <summary>
    /// Does nothing without a token. A 401 counts as already revoked, and other failures are only
    /// logged; the token itself is left in place here.
    /// </summary>
    internal static async Task RevokeAsync()
    {
        if (Volatile.Read(ref _accessToken) is not { } token) return;
        using var request = new HttpRequestMessage(
                HttpMethod.Delete,
                new Uri(LauncherData.ServiceOrigin("LAUNCHER_AUTH_ORIGIN", "https://console.vi.solvovik.top"),
                        "/api/launcher/auth/token"))
        { Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) } };
        try
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(4));
            using var response = await LauncherData.Http.SendAsync(request, timeout.Token).ConfigureAwait(false);
            // Success and 401 stay silent; any other status is logged with only its numeric code.
            if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.Unauthorized)
                LauncherLog.Write(
                    "account",
                    $"撤销令牌失败 status={(int)response.StatusCode}，保留本地会话以便稍后重试");
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or TimeoutException)
        {
            // Unconfirmed deletion must remain retryable.
            LauncherLog.Write(
                "account",
                $"撤销令牌请求异常 kind={LauncherActionLog.DescribeFailure(ex)}，保留本地会话以便稍后重试");
        }
    }

    /// <summary>
    /// Opens the personal centre in the browser: with a one-time browser ticket while signed in,
    /// else the plain profile page of the descriptor's site.
    /// </summary>
    internal static async Task<bool> OpenAccountPageAsync(AccountPersonalCenterDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        // Resumes on the caller's (UI) thread, where the browser launch is made.
        var uri = await GetPersonalCenterUriAsync(LauncherLanguageProvider.Current.Language, CancellationToken.None);
        // The URI's scheme and host are checked before the browser launch.
        return await OpenAuthorizationPageAsync(uri);
    }

    /// <summary>Sign-out: revokes the token on the server, then forgets it and the stored session.</summary>
    internal static async Task SignOutAsync()
    {
        // RevokeAsync logs the listed failure kinds itself, so local state is cleared afterwards
        // in those cases too.
        await RevokeAsync().ConfigureAwait(false);
        SetToken(null, null);
        LauncherAccountSession.Clear();
    }

    /// <summary>
    /// Throws LauncherAuthorizationUnavailableException when signed out, which
    /// GetPersonalCenterUriAsync catches to use its fallback.
    /// </summary>
    private static HttpRequestMessage AuthorizedRequest(HttpMethod method, string path)
    {
        var token = Volatile.Read(ref _accessToken) ?? throw new LauncherAuthorizationUnavailableException();
        return new(method, new Uri(LauncherData.ServiceOrigin("LAUNCHER_AUTH_ORIGIN", "https://console.vi.solvovik.top"), path))
        { Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) } };
    }

    /// <summary>
    /// Probes a stylesheet on the site. A 404 means authorization is unavailable, while any other
    /// error or a non-"text/css" type means failure. Only the 8-second timer becomes
    /// TimeoutException.
    /// </summary>
    private static async Task EnsureAuthorizationEndpointAsync(
        Uri origin, CancellationToken cancellation)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Get, new Uri(origin, "/launcher/authorize.css"));
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(8));
        try
        {
            using var response = await LauncherData.Http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                throw new LauncherAuthorizationUnavailableException();
            }
            if (!response.IsSuccessStatusCode ||
                response.Content.Headers.ContentType?.MediaType != "text/css")
            {
                throw new LauncherAuthorizationFailedException();
            }
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            throw new TimeoutException("The website did not respond to the authorization availability check.");
        }
    }

    internal static async Task<bool> OpenAuthorizationPageAsync(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        var allowedPublicHost = uri.IsAbsoluteUri
            && uri.Scheme == Uri.UriSchemeHttps;
        var allowedDebugLoopback = uri.IsAbsoluteUri
            && uri.Scheme == Uri.UriSchemeHttp
            && uri.Host == "127.0.0.1";
        if (!allowedPublicHost && !allowedDebugLoopback)
        {
            throw new InvalidOperationException(
                "The authorization page must use HTTPS or the configured loopback development host.");
        }
        return await Launcher.LaunchUriAsync(uri);
    }

    /// <summary>
    /// Loops over incoming connections until one carries a valid callback, and stray requests get a
    /// 400 page and are skipped. Each connection has 2 seconds to be read and answered. A read
    /// failure or that timer only skips the connection, and only caller cancellation ends the wait.
    /// </summary>
    private static async Task<string> WaitForBrowserAsync(
        TcpListener listener, string authority, string state,
        string returnText, string returnLinkText, string language,
        CancellationToken cancellation)
    {
        while (true)
        {
            using var client = await listener.AcceptTcpClientAsync(cancellation).ConfigureAwait(false);
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            attempt.CancelAfter(TimeSpan.FromSeconds(2));
            using var stream = client.GetStream();
            (bool IsCallback, string? Code, bool IsDenied) callback;
            try
            {
                var headers = await ReadHeadersAsync(stream, attempt.Token).ConfigureAwait(false);
                callback = ParseCallback(headers, authority, state);
            }
            catch (IOException) { continue; }
            catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { continue; }
            // The reply is best effort, so a browser that closes early does not lose a valid code.
            try
            {
                await ReplyAsync(stream, callback.IsCallback, callback.Code is not null,
                    returnText, returnLinkText, language, attempt.Token).ConfigureAwait(false);
            }
            catch (IOException) { }
            catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { }
            if (!callback.IsCallback) continue;
            // A denial throws LauncherAuthorizationDeniedException. Other accepted error callbacks
            // carry a null code and throw LauncherAuthorizationFailedException.
            if (callback.IsDenied) throw new LauncherAuthorizationDeniedException();
            return callback.Code
                ?? throw new LauncherAuthorizationFailedException();
        }
    }

    /// <summary>
    /// Reads until the blank line ending the head and returns the text before it, any body being
    /// ignored. Each pass searches the whole filled buffer, so a terminator split across reads is
    /// still found. End of stream or 8192 bytes without a terminator gives an empty string.
    /// </summary>
    private static async Task<string> ReadHeadersAsync(NetworkStream stream, CancellationToken cancellation)
    {
        var buffer = new byte[MaxRequestBytes];
        int total = 0;
        while (total < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(total), cancellation).ConfigureAwait(false);
            if (read == 0) break;
            total += read;
            var terminator = buffer.AsSpan(0, total).IndexOf("\r\n\r\n"u8);
            if (terminator >= 0) return Encoding.ASCII.GetString(buffer, 0, terminator);
        }
        return "";
    }

    /// <summary>
    /// Requires an exact GET request line for the callback over HTTP/1.1 and exactly one Host
    /// header equal to the listener authority. The query must hold exactly two distinct keys: state
    /// plus either code or error. Values are not URL-decoded, so only the plain 43-character form
    /// passes.
    /// </summary>
    private static (bool IsCallback, string? Code, bool IsDenied) ParseCallback(
        string headers, string authority, string state)
    {
        var lines = headers.Split("\r\n");
        if (!lines[0].StartsWith("GET /launcher/callback?", StringComparison.Ordinal) ||
            !lines[0].EndsWith(" HTTP/1.1", StringComparison.Ordinal))
        {
            return (false, null, false);
        }
        var hosts = lines.Skip(1).Where(line => line.StartsWith("Host:", StringComparison.OrdinalIgnoreCase)).ToArray();
        // [5..] drops the "Host:" prefix whatever its casing.
        if (hosts.Length != 1 ||
            !hosts[0][5..].Trim().Equals(authority, StringComparison.Ordinal))
            return (false, null, false);

        Dictionary<string, string> query = new(StringComparer.Ordinal);
        foreach (var pair in lines[0]["GET /launcher/callback?".Length..^" HTTP/1.1".Length].Split('&'))
        {
            var equals = pair.IndexOf('=');
            // An empty or repeated key rejects the whole request.
            if (equals <= 0 || !query.TryAdd(pair[..equals], pair[(equals + 1)..])) return (false, null, false);
        }

        // The pattern check ensures the returned state has the same 43-character length before the
        // constant-time comparison.
        if (query.Count != 2 ||
            !query.TryGetValue("state", out var returnedState) ||
            !AuthorizationValue.IsMatch(returnedState) ||
            !CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(state), Encoding.ASCII.GetBytes(returnedState)))
        {
            return (false, null, false);
        }
        // For example, "state=…&code=…" returns the code, while "state=…&error=access_denied"
        // returns a denied callback.
        if (query.TryGetValue("code", out var code) && AuthorizationValue.IsMatch(code))
            return (true, code, false);
        // Only these error values count as callbacks. An unknown value is treated as a stray
        // request, and the wait continues.
        return query.TryGetValue("error", out var error) && error is
            "access_denied" or "invalid_scope" or "invalid_request" or
            "unauthorized_client" or "unsupported_response_type" or
            "server_error" or "temporarily_unavailable"
            ? (true, null, error == "access_denied")
            : (false, null, false);
    }

    /// <summary>
    /// Writes one complete HTTP/1.1 response and relies on Connection: close. valid chooses between
    /// 200 and 400 and picks the caller's text. approved adds the return script and the success
    /// look, while a valid reply without a code shows the pending look.
    /// </summary>
    private static async Task ReplyAsync(
        NetworkStream stream, bool valid, bool approved,
        string returnText, string returnLinkText, string language, CancellationToken cancellation)
    {
        var status = valid ? "200 OK" : "400 Bad Request";
        // A fresh nonce for each reply ties the inline style and script to the policy header
        // below.
        var nonce = Base64Url(RandomNumberGenerator.GetBytes(16));
        // Encoded because the caller supplies the text.
        var message = WebUtility.HtmlEncode(valid ? returnText : "Invalid Launcher VI callback.");
        var state = approved ? "success" : valid ? "pending" : "error";
        var icon = approved ? "✓" : valid ? "…" : "!";
        var action = valid
            ? $"<a class=\"action\" href=\"solvovikvi://\">{WebUtility.HtmlEncode(returnLinkText)}</a>"
            : string.Empty;
        var redirect = approved
            ? $"<script nonce=\"{nonce}\">window.location.replace('solvovikvi://');</script>"
            : string.Empty;
        var stylesheet =
""":root{color-scheme:dark;font-family:Segoe UI,system-ui,sans-serif;background:#090d16;color:#f7f8fc}""" +
"""*{box-sizing:border-box}body{margin:0;min-height:100vh;display:grid;place-items:center;padding:24px;background:radial-gradient(circle at 15% 10%,#1f3158 0,#111a2c 34%,#090d16 72%)}""" +
"""main{width:min(100%,480px);position:relative;overflow:hidden;border:1px solid #34415b;border-radius:22px;background:rgba(18,25,41,.94);box-shadow:0 24px 70px #0008;animation:rise .5s cubic-bezier(.2,.8,.2,1)}""" +
"""main:before{content:"";display:block;height:5px;background:linear-gradient(90deg,#76b8ff,#b58cff,#ef8fb4)}.inner{padding:38px 36px 34px;text-align:center}""" +
""".brand{display:inline-flex;align-items:center;gap:10px;color:#dbe6ff;font-weight:700;letter-spacing:.08em;font-size:14px;text-transform:uppercase}""" +
""".mark{width:34px;height:34px;display:grid;place-items:center;border-radius:11px;background:linear-gradient(135deg,#78baff,#967cff);color:white;font-weight:800;box-shadow:0 8px 24px #6f9dff55}""" +
""".status{width:72px;height:72px;margin:28px auto 20px;display:grid;place-items:center;border-radius:50%;font-size:40px;font-weight:700;color:#fff;background:#34415b}.success .status{background:#2c9b7a}.pending .status{background:#b97938}.error .status{background:#b24c65}""" +
"""h1{margin:0;font-size:25px;line-height:1.25;letter-spacing:-.02em}p{margin:14px 0 0;color:#b8c2d6;line-height:1.65;font-size:15px}""" +
""".action{display:inline-flex;align-items:center;justify-content:center;margin-top:28px;min-height:46px;padding:0 22px;border-radius:13px;color:white;text-decoration:none;font-weight:700;background:linear-gradient(110deg,#5e9fff,#9576ef);box-shadow:0 10px 26px #628fff3d;transition:transform .2s ease,box-shadow .2s ease,filter .2s ease}""" +
""".action:hover,.action:focus-visible{transform:translateY(-2px);filter:brightness(1.08);box-shadow:0 14px 32px #628fff66}.action:focus-visible{outline:3px solid #c7d8ff;outline-offset:3px}""" +
""".hint{margin-top:18px;color:#7f8da8;font-size:12px}@keyframes rise{from{opacity:0;transform:translateY(14px)}to{opacity:1;transform:translateY(0)}}""" +
"""@media(max-width:520px){body{padding:16px}.inner{padding:32px 24px 28px}main{border-radius:18px}}""" +
"""@media(prefers-reduced-motion:reduce){*,*:before,*:after{animation:none!important;transition:none!important}}""";
        var text =
$"""<!doctype html><html lang="{WebUtility.HtmlEncode(language)}"><head><meta charset="utf-8">""" +
"""<meta name="viewport" content="width=device-width,initial-scale=1"><meta name="referrer" content="no-referrer">""" +
$"""<title>Launcher VI</title><style nonce="{nonce}">{stylesheet}</style></head>""" +
$"""<body><main class="{state}" aria-live="polite"><div class="inner"><div class="brand"><span class="mark">VI</span><span>Launcher VI</span></div>""" +
$"""<div class="status" aria-hidden="true">{icon}</div><h1>{message}</h1>{action}</div></main>{redirect}</body></html>""";
        var body = Encoding.UTF8.GetBytes(text);
        // Script is allowed only when the return script is actually emitted.
        var scriptSource = approved ? $"script-src 'nonce-{nonce}'; " : string.Empty;
        // default-src 'none' blocks anything the nonces do not cover.
        var policy = $"default-src 'none'; style-src 'nonce-{nonce}'; {scriptSource}frame-ancestors 'none'";
        // Content-Length is the UTF-8 byte count, which differs from the character count because
        // the icons are not ASCII.
        var header = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status}\r\nContent-Type: text/html; charset=utf-8\r\n" +
            $"Content-Length: {body.Length}\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer\r\n" +
            $"Content-Security-Policy: {policy}\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(header, cancellation).ConfigureAwait(false);
        await stream.WriteAsync(body, cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// Unpadded base64url; 32 bytes become 43 characters that match AuthorizationValue.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    internal static LauncherStoredSession? LoadStoredSession() => LauncherAccountSession.Load();

    /// <summary>
    /// A blank stored token leaves the client signed out.
    /// </summary>
    internal static void ResumeStoredToken(LauncherStoredSession stored) =>
        SetToken(stored.Token, stored.ExpiresAt);

    internal static async Task<bool> RenewAsync(
        LauncherAccount profile, CancellationToken cancellation)
    {
        var outcome = await RenewWithOutcomeAsync(profile, cancellation).ConfigureAwait(false);
        // Rejected and TransientFailure both map to false.
        return outcome == LauncherRenewalOutcome.Success;
    }

    /// <summary>
    /// On Success the new token and expiry are stored in memory and saved. Rejected comes only from
    /// HTTP 401. TransientFailure covers malformed responses, the listed exceptions, and caller
    /// cancellation after the response arrives. The current token is not cleared here.
    /// </summary>
    internal static async Task<LauncherRenewalOutcome> RenewWithOutcomeAsync(
        LauncherAccount profile, CancellationToken cancellation)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            using var request = AuthorizedRequest(
                HttpMethod.Post, "/api/launcher/auth/refresh");
            var body = await LauncherData.RequestAsync(
                    request, 64 * 1024, timeout.Token)
                .ConfigureAwait(false);
            var result = JsonSerializer.Deserialize<RenewalResponse>(body, LauncherData.Json);
            // Unlike sign-in, both fields are required here: a token of 1 to 64 characters and an
            // expiry of 1 to 2,592,000 seconds.
            if (result is not
                {
                    AccessToken.Length: > 0 and <= 64,
                    ExpiresIn: > 0 and <= 2592000
                })
            {
                return LauncherRenewalOutcome.TransientFailure;
            }
            // A cancelled caller gets no state change, even if the server has already issued the
            // new token.
            if (cancellation.IsCancellationRequested)
            {
                return LauncherRenewalOutcome.TransientFailure;
            }
            // ExpiresIn is already in range, so the 12-hour fallback is never taken here.
            var nextExpiry = ResolveExpiry(result.ExpiresIn);
            SetToken(result.AccessToken, nextExpiry);
            LauncherAccountSession.Save(
                result.AccessToken, profile, nextExpiry);
            return LauncherRenewalOutcome.Success;
        }
        catch (HttpRequestException rejected) when (rejected.StatusCode == HttpStatusCode.Unauthorized)
        {
            // The server no longer accepts this token, so only a new sign-in helps.
            LauncherLog.Write("account", "快速续期被拒绝 status=401");
            return LauncherRenewalOutcome.Rejected;
        }
        catch (Exception exception) when (
            exception is HttpRequestException or IOException or OperationCanceledException or
                InvalidDataException or TimeoutException)
        {
            // Only the exception type name is logged.
            var type = exception.GetType().Name;
            LauncherLog.Write("account", $"快速续期失败 type={type}");
            return LauncherRenewalOutcome.TransientFailure;
        }
    }

    /// <summary>
    /// The token is read and cleared under one lock, so the log message reflects the token actually
    /// removed; SetToken re-enters the same lock. With preserveProfile, the profile is saved
    /// without token or expiry, along with the reason.
    /// </summary>
    internal static void ForgetToken(
        LauncherAccount profile, bool preserveProfile = true, string? reason = null)
    {
        string? held;
        lock (SessionLock)
        {
            held = _accessToken;
            SetToken(null, null);
        }
        if (preserveProfile) LauncherAccountSession.Save(null, profile, null, reason);
        // This catch-all log must never carry a token or the signed-in identity.
        var message = reason is "rejected" or "expired"
            ? "上次登录令牌已失效，已保留账号资料，请重新授权登录"
            : held is null
                ? "账号会话里没有令牌，需要重新登录后才能带身份"
                : "账号令牌已失效，已保留资料并回到未登录状态";
        // The message is chosen first by a "rejected" or "expired" reason, then by whether a token
        // was held.
        LauncherLog.Write("account", message);
    }

    // JSON contract: { profile, accessToken, expiresIn(seconds) }.
    private sealed record ProfileResponse(LauncherAccount Profile, string? AccessToken, long? ExpiresIn);
    // JSON contract: { accessToken, expiresIn(seconds) }.
    private sealed record RenewalResponse(string? AccessToken, long? ExpiresIn);
    // JSON contract: { ticket }.
    private sealed record BrowserTicketResponse(string? Ticket);
}
