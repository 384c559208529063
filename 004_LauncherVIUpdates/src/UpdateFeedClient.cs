/*
 * Reads a signed update manifest from a fixed list of feeds, checks its RSA-PSS signature and
 * fields, and turns it into an UpdateRelease that keeps the exact signed bytes. CheckAsync tries
 * the feeds in order and returns the first verified release that is newer than the installed
 * version. DownloadVerifiedAsync and ApplyZipAsync do not trust a passed release's properties:
 * they verify its stored envelope again before streaming or installing. CheckAsync,
 * DownloadVerifiedAsync and VerifyConfiguredEnvelope call EnsureConfigured first (ApplyZipAsync
 * reaches it through VerifyConfiguredEnvelope), and all network calls share one HttpClient that
 * has no timeout of its own.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;
namespace LauncherVI.Updates;

/// <summary>
/// Immutable result of VerifyEnvelope. The constructor is internal, so code outside the assembly
/// cannot build one with fields that were never signed.
/// </summary>
public sealed class UpdateRelease
{
    internal UpdateRelease(string version, string comparableVersion, string channel, string packageFile, Uri feedUri, string runtime, string sha256, long sizeBytes, byte[] envelope)
    {
        Version = version; ComparableVersion = comparableVersion; Channel = channel; PackageFile = packageFile;
        FeedUri = feedUri; Runtime = runtime; Sha256 = sha256; SizeBytes = sizeBytes; Envelope = envelope;
    }
    public string Version { get; }
    /// <summary>
    /// Form of Version produced by UpdateVersion.Comparable. It is what gets compared against the
    /// installed version.
    /// </summary>
    internal string ComparableVersion { get; }
    public string Channel { get; }
    public string PackageFile { get; }
    public Uri FeedUri { get; }
    public string Runtime { get; }
    public string Sha256 { get; }
    public long SizeBytes { get; }
    internal byte[] Envelope { get; }
    /// <summary>
    /// Returns a copy, so a caller who changes the array cannot alter the Envelope bytes that later
    /// steps verify again.
    /// </summary>
    public byte[] ExportSignedManifest() => (byte[])Envelope.Clone();
}

public sealed class UpdateFeedClient : IDisposable
{
    private readonly string _trustedRsaPublicKeyPem;
    private readonly string _expectedChannel;
    private readonly Uri[] _feedUris;
    private HttpClient _http;

    public UpdateFeedClient() : this(UpdateTrustConfiguration.Compiled) { }
    public UpdateFeedClient(HttpMessageHandler handler) : this(UpdateTrustConfiguration.Compiled, handler ?? throw new ArgumentNullException(nameof(handler))) { }

    /// <summary>
    /// The trust profile's channel is fixed to "stable", so the constructor below throws for any
    /// other non-null channel, such as "beta".
    /// </summary>
    internal UpdateFeedClient(HttpMessageHandler handler, string publicKeyPem, string channel, IEnumerable<Uri> feeds)
        : this(UpdateTrustConfiguration.ForTesting(publicKeyPem, feeds, "stable"), handler, channel)
    {
    }

    internal UpdateFeedClient(UpdateTrustConfiguration trust, HttpMessageHandler handler = null, string channel = null)
    {
        // The timeout is infinite because each request gets its own deadline from a linked
        // CancellationTokenSource: 6 seconds per manifest and 15 minutes per package.
        _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = Timeout.InfiniteTimeSpan };
        _trustedRsaPublicKeyPem = trust.ManifestPublicKeyPem;
        // A null channel takes the profile's channel. Any other value must match it exactly by
        // ordinal comparison.
        _expectedChannel = channel ?? trust.Channel;
        if (!StringComparer.Ordinal.Equals(_expectedChannel, trust.Channel))
            throw new InvalidDataException("Configured update channel does not match the compiled trust profile.");
        // The order of this array is the order in which CheckAsync tries the feeds.
        _feedUris = trust.FeedUris.ToArray();
        if (handler is not null)
        {
            // A supplied handler replaces the default client, and the first client is disposed so
            // it is not leaked.
            _http.Dispose();
            _http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        }
    }

    public async Task<UpdateRelease?> CheckAsync(string installedVersion, CancellationToken cancellationToken = default)
    {
        EnsureConfigured();
        if (!UpdateVersion.IsValid(installedVersion)) throw new ArgumentException("Invalid installed version.", nameof(installedVersion));
        var errors = new List<string>();
        bool trustedResponse = false;
        foreach (Uri feedUri in _feedUris)
        {
            // Each feed gets a fresh 6-second deadline that is also cancelled when the caller's
            // token is cancelled.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(TimeSpan.FromSeconds(6));
            try
            {
                using HttpResponseMessage response = await GetAsync(feedUri, deadline.Token);
                // Rejects early on a declared length over 262,144 bytes. ReadBoundedAsync enforces
                // the same limit when the header is absent or lower than the real body.
                if (response.Content.Headers.ContentLength is > 256 * 1024) throw new InvalidDataException("Update manifest exceeds the size limit.");
                UpdateRelease candidate = VerifyEnvelope(await ReadBoundedAsync(response.Content, 256 * 1024, deadline.Token), _trustedRsaPublicKeyPem, feedUri);
                if (!StringComparer.Ordinal.Equals(candidate.Channel, _expectedChannel)) throw new InvalidDataException("Update feed channel does not match the configured channel.");
                // Set once a manifest passes its signature and channel checks, even if it is not
                // newer, so a verified feed leads to null rather than an error.
                trustedResponse = true;
                // The first newer release wins and later feeds are skipped. For example, with
                // 1.2.0 installed, if feed A signs 1.2.0 and feed B signs 1.3.0, B's release is
                // returned.
                if (UpdateVersion.Compare(candidate.ComparableVersion, installedVersion) > 0) return candidate;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { errors.Add($"{feedUri.Host}: timed out"); }
            catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException or CryptographicException or InvalidDataException or FormatException or KeyNotFoundException or InvalidOperationException) { errors.Add($"{feedUri.Host}: {ex.GetType().Name}"); }
        }
        // If the caller cancelled while a caught error was being recorded, cancellation is
        // reported instead of a null or an aggregated error.
        cancellationToken.ThrowIfCancellationRequested();
        if (trustedResponse) return null;
        throw new InvalidOperationException("No trusted update feed could be read. " + string.Join(" | ", errors));
    }

    public async Task<string> DownloadVerifiedAsync(UpdateRelease release, string stagingDirectory, CancellationToken cancellationToken = default, Action<long, long> progress = null)
    {
        EnsureConfigured();
        // The release is rebuilt from its signed bytes, and its FeedUri must be one of the
        // configured feeds.
        release = VerifyConfiguredEnvelope(release.Envelope, release.FeedUri);
        string fullDirectory = Path.GetFullPath(stagingDirectory);
        // The check runs both before and after CreateDirectory, so a directory that did not exist
        // yet is also checked once it does.
        UpdateInstallTransaction.EnsureNoReparsePoints(fullDirectory);
        Directory.CreateDirectory(fullDirectory);
        UpdateInstallTransaction.EnsureNoReparsePoints(fullDirectory);
        // One random name is shared by every feed attempt. The "N" format gives 32 hex digits with
        // no dashes.
        string destination = Path.Combine(fullDirectory, $"{Guid.NewGuid():N}-{release.PackageFile}");
        // The release's own feed is tried first and then the rest, without repeats. For example,
        // with feeds [A, B] and a release from B, the order is B, A.
        foreach (Uri feedUri in _feedUris.Prepend(release.FeedUri).Distinct())
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(TimeSpan.FromMinutes(15));
            // The package path is resolved against the feed URI by the usual Uri base rules.
            try { return await DownloadFromAsync(release, new Uri(feedUri, "packages/" + release.PackageFile), destination, deadline.Token, progress); }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { }
            catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException) { }
        }
        cancellationToken.ThrowIfCancellationRequested();
        throw new IOException("No trusted node delivered the verified update package.");
    }
    public UpdateRelease VerifyConfiguredEnvelope(ReadOnlySpan<byte> envelope, Uri feedUri)
    {
        EnsureConfigured();
        // Membership uses Uri equality against the configured feeds.
        if (!_feedUris.Contains(feedUri)) throw new ArgumentException("Unknown feed URI.", nameof(feedUri));
        UpdateRelease verified = VerifyEnvelope(envelope, _trustedRsaPublicKeyPem, feedUri);
        if (verified.Channel != _expectedChannel) throw new InvalidDataException("Wrong update channel.");
        return verified;
    }
    private void EnsureConfigured()
    {
        // Requires exactly two feeds and a non-empty public key. Any other count turns self-update
        // off.
        if (_feedUris.Length != 2 || string.IsNullOrEmpty(_trustedRsaPublicKeyPem))
            throw new InvalidOperationException("Self-update is disabled until an approved signing key and both production HTTPS feeds are embedded.");
    }

    public Task<string> ApplyZipAsync(UpdateRelease release, string packagePath, string installDirectory, string installedVersion,
        Func<string, CancellationToken, Task<bool>> confirmNewVersionStartedAsync, CancellationToken cancellationToken = default)
    {
        UpdateRelease verified = VerifyConfiguredEnvelope(release.Envelope, release.FeedUri);
        // An equal or older version is refused, so reinstalling the same version is not possible.
        if (UpdateVersion.Compare(verified.ComparableVersion, installedVersion) <= 0) throw new InvalidOperationException("Update must be newer than the installed version.");
        return UpdateInstallTransaction.ApplyZipAsync(verified, packagePath, installDirectory, confirmNewVersionStartedAsync, cancellationToken, null);
    }

    private async Task<HttpResponseMessage> GetAsync(Uri uri, CancellationToken ct)
    {
        // Reading only the headers lets the size limits act before the body is buffered.
        HttpResponseMessage response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
        // A redirect fails here because its status is not 200. Any content encoding is refused, so
        // the bytes counted and hashed are the body exactly as sent.
        if (response.StatusCode == System.Net.HttpStatusCode.OK && response.Content.Headers.ContentEncoding.Count == 0) return response;
        response.Dispose();
        // The response is disposed here because the caller's using never receives it.
        throw new HttpRequestException("Expected HTTP 200 without redirect or content encoding.");
    }

    private async Task<string> DownloadFromAsync(UpdateRelease release, Uri packageUri, string destination, CancellationToken cancellationToken, Action<long, long> progress)
    {
        string partial = destination + "." + Guid.NewGuid().ToString("N") + ".partial";
        // This becomes true only after CreateNew succeeds, so the finally block never deletes a
        // file that this call did not create.
        bool ownsPartial = false;
        try
        {
            using HttpResponseMessage response = await GetAsync(packageUri, cancellationToken);
            // A declared length that differs from the signed size fails before anything is
            // written. With no header, the byte count below decides.
            if (response.Content.Headers.ContentLength is long contentLength && contentLength != release.SizeBytes)
                throw new InvalidDataException("Package length does not match the signed manifest.");
            await using Stream source = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using FileStream target = new(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.WriteThrough | FileOptions.Asynchronous);
            ownsPartial = true;
            using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            byte[] buffer = new byte[128 * 1024]; long total = 0, lastReported = 0;
            // Progress is reported about every 1% of the signed size. For example, 5,000,000 bytes
            // gives a step of 50,000, and a size under 100 gives a step of 1.
            long reportStep = Math.Max(1, release.SizeBytes / 100);
            progress?.Invoke(0, release.SizeBytes);
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) != 0)
            {
                total += read;
                // The check runs before hashing and writing, so no more than SizeBytes bytes ever
                // reach the file.
                if (total > release.SizeBytes) throw new InvalidDataException("Package exceeds the signed size.");
                hash.AppendData(buffer, 0, read);
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                // The final report always fires when total reaches the signed size, even if a full
                // step has not passed.
                if (total == release.SizeBytes || total - lastReported >= reportStep)
                {
                    lastReported = total;
                    progress?.Invoke(total, release.SizeBytes);
                }
            }
            await target.FlushAsync(cancellationToken);
            byte[] actual = hash.GetHashAndReset();
            byte[] expected = Convert.FromHexString(release.Sha256);
            // The total check catches a body that ended early. The fixed-time comparison checks
            // the 32-byte digests.
            if (total != release.SizeBytes || !CryptographicOperations.FixedTimeEquals(actual, expected)) throw new InvalidDataException("Package SHA-256 does not match the signed manifest.");
            // The handle is closed before the move, so the file is free to rename.
            target.Close();
            // File.Move without overwrite throws if the destination already exists. On success the
            // finally block's delete targets a path that no longer exists, which File.Delete
            // ignores.
            File.Move(partial, destination);
            return destination;
        }
        finally { if (ownsPartial) File.Delete(partial); }
    }

    private static UpdateRelease VerifyEnvelope(ReadOnlySpan<byte> envelopeBytes, string publicKeyPem, Uri feedUri)
    {
        // The same 262,144-byte limit applies to envelopes that callers pass in directly.
        if (envelopeBytes.Length > 256 * 1024) throw new InvalidDataException("Update manifest exceeds the size limit.");
        using JsonDocument envelopeDocument = JsonDocument.Parse(envelopeBytes.ToArray());
        var root = envelopeDocument.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("payload", out var payloadElement) || !root.TryGetProperty("signature", out var signatureElement)
            || payloadElement.ValueKind != JsonValueKind.String || signatureElement.ValueKind != JsonValueKind.String)
            throw new InvalidDataException("Signed manifest envelope is malformed.");
        byte[] payload = Convert.FromBase64String(payloadElement.GetString()!), signature = Convert.FromBase64String(signatureElement.GetString()!);
        // Decoding and encoding again must give back the same text, which rejects base64 with
        // whitespace or any other noncanonical form.
        if (Convert.ToBase64String(payload) != payloadElement.GetString() || Convert.ToBase64String(signature) != signatureElement.GetString()) throw new InvalidDataException("Noncanonical manifest envelope.");
        using RSA rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem);
        // Needs a key of at least 2048 bits and an SHA-256 PSS signature over the decoded payload
        // bytes. The payload is parsed as JSON only after this check passes.
        if (rsa.KeySize < 2048 || !rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) throw new CryptographicException("Update manifest signature is invalid.");
        using JsonDocument payloadDocument = JsonDocument.Parse(payload);
        JsonElement data = payloadDocument.RootElement;
        string version = RequiredString(data, "version", 64), comparable = ComparableVersionOf(version), channel = RequiredString(data, "channel", 24), packageFile = RequiredString(data, "packageFile", 128);
        // Runtime is optional and becomes empty when absent, but a value that is present and not a
        // string is rejected.
        var runtime = data.TryGetProperty("runtime", out var runtimeElement) ? runtimeElement.ValueKind == JsonValueKind.String ? runtimeElement.GetString()! : throw new InvalidDataException("Manifest field 'runtime' must be a string.") : string.Empty;
        string digest = RequiredString(data, "sha256", 64);
        // A missing or non-integer sizeBytes throws KeyNotFoundException,
        // InvalidOperationException or FormatException, which CheckAsync records as a feed
        // failure.
        long size = data.GetProperty("sizeBytes").GetInt64();
        // Only the exact UTC format with milliseconds and a trailing Z is accepted. That format is
        // 24 characters long, which matches the length cap.
        if (!DateTimeOffset.TryParseExact(RequiredString(data, "publishedAt", 24), "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var published))
            throw new InvalidDataException("Invalid manifest timestamp.");
        var now = DateTimeOffset.UtcNow;
        // Schema must be 1 and the file name must follow the version: for example, version 1.4.0
        // requires LauncherVI-1.4.0.zip. The size must be between 1 and 2,147,483,648 bytes, and
        // the timestamp must be no more than 10 minutes ahead of now and no more than 90 days old.
        if (data.GetProperty("schema").GetInt32() != 1 || !Regex.IsMatch(channel, "\\A[a-z0-9-]{1,24}\\z") || packageFile != "LauncherVI-" + version + ".zip"
            || (runtime.Length != 0 && !Regex.IsMatch(runtime, "\\Anet=[0-9.]+;winui=[0-9.]+;sdk=[0-9.]+\\z"))
            || !Regex.IsMatch(digest, "\\A[a-f0-9]{64}\\z") || size is < 1 or > 2147483648L || published > now.AddMinutes(10) || published < now.AddDays(-90))
            throw new InvalidDataException("Signed manifest fields are invalid.");
        // A copy of the exact signed bytes is stored so the release can be verified again later.
        return new UpdateRelease(version, comparable, channel, packageFile, feedUri, runtime, digest, size, envelopeBytes.ToArray());
    }

    private static string ComparableVersionOf(string version)
    {
        // The ArgumentException is turned into InvalidDataException so it falls within the
        // exception types that callers catch.
        try { return UpdateVersion.Comparable(version); }
        catch (ArgumentException) { throw new InvalidDataException("Signed manifest version is invalid."); }
    }

    private static string RequiredString(JsonElement data, string name, int maxLength)
    {
        if (!data.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String) throw new InvalidDataException($"Manifest field '{name}' is missing.");
        string text = value.GetString()!;
        // An empty string counts as invalid, the same as one that is too long.
        if (text.Length == 0 || text.Length > maxLength) throw new InvalidDataException($"Manifest field '{name}' has invalid length.");
        return text;
    }

    private static async Task<byte[]> ReadBoundedAsync(HttpContent content, int limit, CancellationToken cancellationToken)
    {
        await using Stream stream = await content.ReadAsStreamAsync(cancellationToken); using MemoryStream buffer = new();
        byte[] chunk = new byte[8192]; int read;
        // The limit is checked before each write. For example, 260,000 buffered bytes plus an
        // 8,192-byte chunk goes over 262,144 and throws.
        while ((read = await stream.ReadAsync(chunk, cancellationToken)) != 0) { if (buffer.Length + read > limit) throw new InvalidDataException("Update manifest exceeds the size limit."); buffer.Write(chunk, 0, read); }
        return buffer.ToArray();
    }

    public void Dispose() => _http.Dispose();
}
