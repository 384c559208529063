/*
 * Loads the release's update trust settings once from an embedded JSON resource and validates
 * them: the manifest RSA public key, the channel and two feed URIs. Load checks the size, the
 * exact field set, the schema and the channel. If both the key and the feeds are empty, it returns
 * an unconfigured instance; otherwise it passes them to Validate. Validate checks key strength and
 * that there are two distinct feeds, then checks each feed against the channel's path with
 * ValidateFeedUri. ForTesting goes through the same Validate.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LauncherVI.Updates;

/// <summary>
/// Release-local trust configuration embedded as a resource of this assembly. Empty fields produce an
/// unconfigured release.
/// </summary>
public sealed class UpdateTrustConfiguration
{
    /// <summary>
    /// Each channel maps to the only paths its feeds may use. \A and \z anchor the whole path, so
    /// alpha accepts just /launcher/manifest.json and /launcher/manifest-mirror.json.
    /// </summary>
    private static readonly Dictionary<string, Regex> FeedPaths = new(StringComparer.Ordinal)
    {
        ["stable"] = new(@"\A/api/launcher/updates/stable/latest\z", RegexOptions.CultureInvariant),
        ["alpha"] = new(@"\A/launcher/manifest(?:-mirror)?\.json\z", RegexOptions.CultureInvariant)
    };
    /// <summary>
    /// Load runs on first access to Compiled. Under the default Lazy thread safety, an exception
    /// from Load is cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<UpdateTrustConfiguration> Build = new(Load);

    private readonly string _manifestPublicKeyPem;
    private readonly string _channel;
    private readonly Uri[] _feedUris;

    private UpdateTrustConfiguration(string publicKeyPem, string channel, Uri[] feeds)
    {
        _manifestPublicKeyPem = publicKeyPem;
        _channel = channel;
        _feedUris = feeds;
    }

    public static UpdateTrustConfiguration Compiled => Build.Value;
    /// <summary>
    /// False for the unconfigured instance that Load returns when the resource has neither a key
    /// nor feeds.
    /// </summary>
    public bool IsConfigured => _feedUris.Length == 2 && _manifestPublicKeyPem.Length > 0;
    public IReadOnlyList<Uri> FeedUris => Array.AsReadOnly(_feedUris.ToArray());
    public string Channel => _channel;
    internal string ManifestPublicKeyPem => _manifestPublicKeyPem;

    internal static UpdateTrustConfiguration ForTesting(
        string publicKeyPem,
        IEnumerable<Uri> feedUris,
        string channel = "stable")
    {
        return Validate(publicKeyPem, channel, feedUris);
    }

    private static UpdateTrustConfiguration Load()
    {
        using var stream = typeof(UpdateTrustConfiguration).Assembly.GetManifestResourceStream(
            "LauncherVI.Updates.Trust.json")
            ?? throw new InvalidOperationException("The release does not contain its compiled update trust resource.");
        if (stream.Length is < 1 or > 32768)
        {
            throw new InvalidDataException("Compiled update trust resource has an invalid size.");
        }
        using var document = JsonDocument.Parse(stream);
        var value = document.RootElement;
        RequireExactProperties(value, "schema", "channel", "manifestPublicKeyPem", "feedUris");
        var channel = value.GetProperty("channel").GetString() ?? string.Empty;
        if (value.GetProperty("schema").GetInt32() != 1 || !FeedPaths.ContainsKey(channel))
        {
            throw new InvalidDataException("Compiled update trust schema or channel is unsupported.");
        }
        if (value.GetProperty("feedUris").ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("Compiled feed list is invalid.");
        }
        var publicKey = value.GetProperty("manifestPublicKeyPem").GetString() ?? string.Empty;
        var feeds = value.GetProperty("feedUris").EnumerateArray().Select(item => item.GetString() ?? string.Empty).ToArray();
        // The key and the feeds must be all present or all absent. A key without feeds, feeds
        // without a key, or a count other than two throws.
        if (publicKey.Length == 0 && feeds.Length == 0)
        {
            return new UpdateTrustConfiguration(string.Empty, channel, []);
        }
        if (publicKey.Length == 0 || feeds.Length != 2 || feeds.Any(string.IsNullOrEmpty))
        {
            throw new InvalidDataException("Update trust must contain both the public key and exactly two feeds, or remain fully unconfigured.");
        }
        // UriKind.Absolute makes new Uri throw UriFormatException for a relative or malformed feed
        // string before Validate runs.
        return Validate(publicKey, channel, feeds.Select(value => new Uri(value, UriKind.Absolute)));
    }

    private static UpdateTrustConfiguration Validate(
        string publicKeyPem,
        string channel,
        IEnumerable<Uri> feeds)
    {
        var feedPath = FeedPath(channel);
        using var key = System.Security.Cryptography.RSA.Create();
        key.ImportFromPem(publicKeyPem);
        if (key.KeySize < 2048)
        {
            throw new InvalidDataException("Update manifest RSA key must be at least 2048 bits.");
        }
        // Distinct uses Uri equality, so the same feed listed twice fails the count of two.
        var unique = feeds.ToArray();
        if (unique.Length != 2 || unique.Distinct().Count() != 2)
        {
            throw new InvalidDataException("Exactly two different trusted update feeds are required.");
        }
        foreach (var uri in unique)
        {
            ValidateFeedUri(uri, feedPath);
        }
        return new UpdateTrustConfiguration(publicKeyPem, channel, unique);
    }

    /// <summary>
    /// Lets callers check a URI against a channel by name, stable by default. An unknown channel
    /// throws InvalidDataException from FeedPath.
    /// </summary>
    internal static Uri ValidateFeedUri(Uri uri, string channel = "stable")
    {
        return ValidateFeedUri(uri, FeedPath(channel));
    }
    private static Uri ValidateFeedUri(Uri uri, Regex feedPath)
    {
        // A feed must be absolute HTTPS with no user info, query or fragment. For stable, only the
        // path /api/launcher/updates/stable/latest is accepted.
        if (!uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps
            || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment)
            || !feedPath.IsMatch(uri.AbsolutePath))
        {
            throw new InvalidDataException("Trusted feeds must be the exact HTTPS endpoints of the configured channel.");
        }
        return uri;
    }

    private static Regex FeedPath(string channel)
    {
        if (!FeedPaths.TryGetValue(channel, out var pattern))
        {
            throw new InvalidDataException("Unsupported update channel.");
        }
        return pattern;
    }

    private static void RequireExactProperties(JsonElement value, params string[] names)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Trust resource must be a JSON object.");
        }
        // Each property name must remove one entry from this set. A repeated or unlisted name
        // finds nothing to remove and throws, and any entry left over afterwards is a missing
        // field.
        var required = new HashSet<string>(names, StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
        {
            if (!required.Remove(property.Name))
            {
                throw new InvalidDataException("Trust resource contains unknown or duplicate fields.");
            }
        }
        if (required.Count != 0)
        {
            throw new InvalidDataException("Trust resource is missing required fields.");
        }
    }
}
