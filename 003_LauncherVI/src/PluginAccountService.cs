using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using LauncherVI.Engine;
using LauncherVI.Plugins;

namespace LauncherVI;

/// <summary>
/// The signed-in account as plugins see it. MainWindow attaches the current account through
/// <see cref="LauncherPluginHost.AttachAccount"/> and calls <see cref="Publish"/> when it changes.
/// </summary>
internal sealed class PluginAccountService : IPluginAccount
{
    private const string PreferencesPath = "/api/launcher/preferences";

    private Func<LauncherAccount?> _current = static () => null;
    private Func<string, CancellationToken, Task<bool>>? _onAuthRejected;

    public event EventHandler? Changed;

    /// <summary>Raised after a plugin saved the account's shared appearance preferences through its authorized
    /// client, so the launcher can reload them.</summary>
    internal event EventHandler? PreferencesUpdated;

    /// <summary>onAuthRejected gets the token the server refused and answers whether a retry is worth it (the
    /// session was renewed).</summary>
    internal void SetSource(Func<LauncherAccount?> current, Func<string, CancellationToken, Task<bool>>? onAuthRejected)
    {
        _current = current;
        _onAuthRejected = onAuthRejected;
        Publish();
    }

    /// <summary>Tells plugins the account changed. A throwing handler is logged, never rethrown.</summary>
    internal void Publish()
    {
        var handler = Changed;
        if (handler is null)
        {
            return;
        }
        foreach (EventHandler single in handler.GetInvocationList())
        {
            try
            {
                single(this, EventArgs.Empty);
            }
            catch (Exception error)
            {
                LauncherLog.Write("plugins", "账号变更回调失败：" + error.Message);
            }
        }
    }

    private LauncherAccount? Current
    {
        get
        {
            try
            {
                return _current();
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }
    }

    public bool SignedIn => Current is not null;

    public string DisplayName => Current is { } account && SignedIn
        ? account.Nickname.Length > 0 ? account.Nickname : account.Username
        : string.Empty;

    public string AvatarUrl => Current is { } account && SignedIn ? account.Avatar ?? string.Empty : string.Empty;

    public string BadgeId => Current is { RankTags: { Length: > 0 } tags } && SignedIn ? tags[0] ?? string.Empty : string.Empty;

    public HttpClient? CreateAuthorizedClient()
    {
        // An account whose session holds no token has no authorized channel.
        if (!SignedIn || !LauncherAuth.IsSignedIn)
        {
            return null;
        }
        var routed = LauncherConnectionHttp.CreateHandler(
            LauncherConnectionRuntime.Settings, LauncherNetworkScope.PublicWebsite);
        routed.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli;
        var client = new HttpClient(new AuthorizingHandler(this) { InnerHandler = routed }, disposeHandler: true)
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("VIAllInOneLauncher/1.0 (+https://vi.solvovik.top)");
        return client;
    }

    /// <summary>Puts the current token on every request, so a client a plugin keeps follows renewals. On a 401
    /// it asks the launcher to renew once and repeats the request with the new token.</summary>
    private sealed class AuthorizingHandler(PluginAccountService owner) : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var token = LauncherAuth.AccessToken;
            if (token is not null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            if (request.Content is not null)
            {
                // Buffered so the same content can be sent again after a renewal.
                await request.Content.LoadIntoBufferAsync(cancellationToken).ConfigureAwait(false);
            }
            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized && token is not null
                && owner._onAuthRejected is { } renew
                && await renew(token, cancellationToken).ConfigureAwait(false)
                && LauncherAuth.AccessToken is { } renewed)
            {
                response.Dispose();
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", renewed);
                response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }
            if (response.IsSuccessStatusCode && request.Method != HttpMethod.Get
                && request.RequestUri?.AbsolutePath.TrimEnd('/').EndsWith(PreferencesPath, StringComparison.OrdinalIgnoreCase) == true)
            {
                owner.PreferencesUpdated?.Invoke(owner, EventArgs.Empty);
            }
            return response;
        }
    }
}
