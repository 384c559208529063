using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace LauncherVI;

/// <summary>
/// Fetches the launcher theme catalogue and downloads verified theme packs.
///
/// The client is cancel-safe: a cancelled download never leaves a file with the
/// download's own name, so completion detection cannot mistake a
/// cancelled-but-finished save for a finished one (Lesson L3004). Downloads write to
/// a <c>.vitheme.part</c> file and are renamed into place only once the declared
/// length and SHA-256 have both been verified, so a pack that reaches its final name
/// is always whole.
///
/// Every request carries its own deadline (Lesson L3013): a stalled catalogue or pack
/// host fails the attempt instead of wedging the UI's in-flight guard.
///
/// Large packs are fetched over ranged connections in parallel where the host proves
/// it supports byte ranges; otherwise, or for small packs, the download is a single
/// sequential stream. This is bounded parallelism (Lesson L3005) — a fixed smaller
/// connection count — not unbounded fire-at-once fan-out.
/// </summary>
internal sealed class LauncherThemeCatalogClient
{
    /// <summary>The number of downloaded bytes between two progress reports.</summary>
    private const int ProgressStepBytes = 256 * 1024;

    /// <summary>The connection count for a parallel download (Lesson L3005).</summary>
    private const int ParallelConnections = 4;

    /// <summary>A pack this large or larger is worth fetching over parallel connections.</summary>
    private const long ParallelThreshold = 6L * 1024 * 1024;

    /// <summary>
    /// The catalogue deadline covers both the request and reading its capped body, because both use
    /// the same linked token.
    /// </summary>
    private static readonly TimeSpan CatalogTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// The pack deadline also covers the range probe, every ranged part and the SHA-256 pass,
    /// because all of them run on the same linked token.
    /// </summary>
    private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(30);

    private readonly HttpClient _client;
    private readonly Uri _catalogUrl;

    /// <summary>
    /// Constructor Summary: the client never builds its own <see cref="HttpClient"/>,
    /// so tests and the hosting shell control the handler and the proxy behaviour.
    /// </summary>
    internal LauncherThemeCatalogClient(HttpClient client, string? catalogUrl = null)
    {
        // The caller owns the handler, the proxy and the lifetime of this HttpClient.
        _client = client ?? throw new ArgumentNullException(nameof(client));

        // A null or blank argument falls back to LauncherThemeCatalog.ResolveUrl. Any other value
        // is trimmed and then validated like the resolved one.
        var resolved = string.IsNullOrWhiteSpace(catalogUrl)
            ? LauncherThemeCatalog.ResolveUrl()
            : catalogUrl.Trim();
        // Only absolute http or https URIs with no user-info part are accepted, so credentials
        // written into the URL are refused.
        if (!Uri.TryCreate(resolved, UriKind.Absolute, out var uri)
            || uri.UserInfo.Length > 0
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            throw new ArgumentException("The theme catalogue URL must be an absolute http(s) URI.", nameof(catalogUrl));
        }

        _catalogUrl = uri;
    }

    internal string CatalogUrl => _catalogUrl.AbsoluteUri;

    /// <summary>
    /// User-Journey-Step: theme manager catalogue refresh.
    ///
    /// Fetches and parses the launcher theme catalogue over HTTPS, capped at one
    /// megabyte and bounded by a deadline independent of <paramref name="cancellation"/>
    /// (Lesson L3013). A timeout is reported as a <see cref="LauncherThemeCatalogException"/>
    /// distinct from a user cancellation.
    /// </summary>
    internal async Task<LauncherThemeCatalog> FetchAsync(CancellationToken cancellation)
    {
        // The linked source fires on either the caller's cancellation or the deadline. The
        // exception filters below tell the two apart.
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        attempt.CancelAfter(CatalogTimeout);

        using var request = new HttpRequestMessage(HttpMethod.Get, _catalogUrl);
        HttpResponseMessage response;
        try
        {
            response = await _client
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, attempt.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            throw new LauncherThemeCatalogException("The theme catalogue request timed out.");
        }
        catch (HttpRequestException e)
        {
            throw new LauncherThemeCatalogException("The theme catalogue request failed: " + e.Message, e);
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                throw new LauncherThemeCatalogException(
                    $"The theme catalogue returned HTTP {(int)response.StatusCode}.");
            }

            byte[] bytes;
            try
            {
                // This is a 1 MiB cap (1,048,576 bytes), read under the same deadline as the
                // headers.
                bytes = await ReadCappedAsync(response, LauncherThemeCatalog.MaxDocumentBytes, attempt.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
            {
                throw new LauncherThemeCatalogException("The theme catalogue request timed out.");
            }

            var body = DecodeText(bytes, response.Content.Headers.ContentType?.CharSet);
            try
            {
                return LauncherThemeCatalog.Parse(body, _catalogUrl);
            }
            catch (InvalidDataException e)
            {
                throw new LauncherThemeCatalogException("The theme catalogue is invalid: " + e.Message, e);
            }
        }
    }

    /// <summary>
    /// User-Journey-Step: theme pack download.
    ///
    /// Downloads a catalogue entry's pack into <paramref name="directory"/> as
    /// <c>{id}-{version}.vitheme</c>: the bytes land in a <c>.vitheme.part</c> file,
    /// are checked against the declared length and SHA-256 (case-insensitively, because
    /// Compress-Archive emits upper-case hex), and only then replace any previous
    /// download under the final name. On cancellation or failure the file under the
    /// final name is left untouched and the .part file is deleted.
    ///
    /// The 30-minute <see cref="DownloadTimeout"/> is deliberately far above any
    /// plausible pack size over household bandwidth.
    /// </summary>
    internal async Task<string> DownloadAsync(
        LauncherThemeCatalogEntry entry,
        string directory,
        IProgress<LauncherThemeDownloadProgress>? progress,
        CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        // Checked before the directory is created, so an already-cancelled call touches nothing on
        // disk.
        cancellation.ThrowIfCancellationRequested();

        string directoryPath;
        try
        {
            directoryPath = Path.GetFullPath(directory);
            Directory.CreateDirectory(directoryPath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            throw new LauncherThemeDownloadException(
                LauncherThemeDownloadFailure.Storage,
                "Could not prepare the download directory: " + e.Message, e);
        }

        // The .part file and the final file share the {id}-{version} stem, so a retry of the same
        // entry overwrites its own leftover .part file.
        var partialPath = Path.Combine(directoryPath, entry.Id + "-" + entry.Version + ".vitheme.part");
        var finalPath = Path.Combine(directoryPath, entry.Id + "-" + entry.Version + ".vitheme");
        progress?.Report(new LauncherThemeDownloadProgress(0, entry.SizeBytes));

        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        attempt.CancelAfter(DownloadTimeout);
        try
        {
            var received = await DownloadBodyAsync(entry, partialPath, progress, attempt.Token)
                .ConfigureAwait(false);
            // Without a Content-Length, the sequential stream can end short. This check is what
            // catches a truncated body.
            if (received != entry.SizeBytes)
            {
                throw new LauncherThemeDownloadException(
                    LauncherThemeDownloadFailure.SizeMismatch,
                    $"Received {received} bytes but the catalogue says {entry.SizeBytes}.");
            }

            progress?.Report(new LauncherThemeDownloadProgress(received, entry.SizeBytes));
            // Hashing runs on the attempt token, so a user cancel or the deadline can stop
            // verification too.
            await VerifyAsync(partialPath, entry.SizeBytes, entry.Sha256, attempt.Token).ConfigureAwait(false);

            // The rename happens only after the length and the hash have both passed, so the final
            // name never holds an unverified pack. Overwriting replaces an earlier download of the
            // same id and version.
            File.Move(partialPath, finalPath, overwrite: true);
            return finalPath;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // The file handles are already closed here, because the callee's using declarations
            // dispose before the exception leaves them.
            TryDelete(partialPath);
            throw;
        }
        catch (OperationCanceledException e)
        {
            TryDelete(partialPath);
            throw new LauncherThemeDownloadException(
                LauncherThemeDownloadFailure.Network, "The theme pack download timed out.", e);
        }
        catch (HttpRequestException e)
        {
            TryDelete(partialPath);
            throw new LauncherThemeDownloadException(
                LauncherThemeDownloadFailure.Network, "The theme pack download failed: " + e.Message, e);
        }
        catch (LauncherThemeDownloadException)
        {
            TryDelete(partialPath);
            throw;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            TryDelete(partialPath);
            throw new LauncherThemeDownloadException(
                LauncherThemeDownloadFailure.Storage,
                "Could not write the theme pack: " + e.Message, e);
        }
    }

    /// <summary>
    /// Streams the pack body to the .part file. Large packs probe the host for byte
    /// ranges with a single one-byte ranged request and split when the answer is
    /// proven: a 206 carrying a Content-Range whose total matches the catalogue.
    /// Anything else, including a server that answers with the whole file, falls back
    /// to the single sequential stream; the range path is an optimization, never a
    /// requirement.
    /// </summary>
    private async Task<long> DownloadBodyAsync(
        LauncherThemeCatalogEntry entry,
        string partialPath,
        IProgress<LauncherThemeDownloadProgress>? progress,
        CancellationToken token)
    {
        // The probe runs only for packs of at least 6 MiB, so small packs cost a single request.
        var parallel = entry.SizeBytes >= ParallelThreshold
            && await SupportsRangesAsync(entry.Url, entry.SizeBytes, token).ConfigureAwait(false);
        return parallel
            ? await DownloadParallelAsync(entry, partialPath, progress, token).ConfigureAwait(false)
            : await DownloadStreamAsync(entry, partialPath, progress, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Range probe: ask for the first byte only and read the status line. A 206
    /// whose Content-Range total equals the catalogue length is the server
    /// demonstrating that byte ranges work and naming the expected file size. The
    /// body is never read.
    ///
    /// A refusal, a whole-file 200 or a failed probe all mean "fall back to the
    /// stream".
    /// </summary>
    private async Task<bool> SupportsRangesAsync(Uri url, long total, CancellationToken token)
    {
        try
        {
            using var probe = new HttpRequestMessage(HttpMethod.Get, url);
            probe.Headers.Range = new RangeHeaderValue(0, 0);
            using var response = await _client
                .SendAsync(probe, HttpCompletionOption.ResponseHeadersRead, token)
                .ConfigureAwait(false);
            // The parallel split is trusted only on a 206 whose Content-Range total equals the
            // catalogue size.
            return response.StatusCode == System.Net.HttpStatusCode.PartialContent
                && response.Content.Headers.ContentRange is { HasLength: true, Length: > 0 } range
                && range.Length == total;
        }
        catch (Exception e) when (e is HttpRequestException or IOException or OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// The single sequential stream, byte for byte the launcher's established shape:
    /// a declared Content-Length must agree with the catalogue, the stream is copied
    /// into the .part file in 80 KiB slices, and exceeding the declared length is a
    /// size mismatch rather than extra bytes on disk. Returns the bytes received; the
    /// caller owns the comparison against the declared length.
    /// </summary>
    private async Task<long> DownloadStreamAsync(
        LauncherThemeCatalogEntry entry,
        string partialPath,
        IProgress<LauncherThemeDownloadProgress>? progress,
        CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, entry.Url);
        using var response = await _client
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new LauncherThemeDownloadException(
                LauncherThemeDownloadFailure.Network,
                $"The theme pack returned HTTP {(int)response.StatusCode}.");
        }

        // A missing Content-Length is allowed. The read loop below and the caller's length check
        // then guard the size instead.
        if (response.Content.Headers.ContentLength is { } declared
            && declared != entry.SizeBytes)
        {
            throw new LauncherThemeDownloadException(
                LauncherThemeDownloadFailure.SizeMismatch,
                $"The server declared {declared} bytes but the catalogue says {entry.SizeBytes}.");
        }

        long received = 0;
        long lastReported = -1;
        // FileMode.Create truncates any stale .part file, and FileShare.None keeps other writers
        // out during the download.
        await using var target = new FileStream(
            partialPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
        await using (var source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
        {
            var buffer = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
            {
                received += read;
                // The size is checked before the write, so bytes beyond the declared size never
                // reach the disk.
                if (received > entry.SizeBytes)
                {
                    throw new LauncherThemeDownloadException(
                        LauncherThemeDownloadFailure.SizeMismatch,
                        $"The download exceeded the {entry.SizeBytes} bytes the catalogue declares.");
                }

                await target.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                // Progress is throttled to roughly one report per 262,144 bytes.
                if (received - lastReported >= ProgressStepBytes)
                {
                    lastReported = received;
                    progress?.Report(new LauncherThemeDownloadProgress(received, entry.SizeBytes));
                }
            }
        }
        return received;
    }

    /// <summary>
    /// Parallel path: each part pulls its own byte range over its own connection and
    /// writes at its own offset into one pre-sized handle, so no writer lock is
    /// needed. Disjoint offset ranges with a single owner each means no byte can be
    /// written twice — the write counter therefore equals bytes on disk exactly,
    /// with no save-completion count to reconcile (Lesson L3004). The connection
    /// count is one part per 4 MiB, kept between two and a fixed cap, so a pack just
    /// over the threshold still gets a worthwhile split.
    /// </summary>
    private async Task<long> DownloadParallelAsync(
        LauncherThemeCatalogEntry entry,
        string partialPath,
        IProgress<LauncherThemeDownloadProgress>? progress,
        CancellationToken token)
    {
        // The split is one part per 4 MiB, clamped to the range 2..4. For example, a 6 MiB pack
        // gives 6/4 = 1, clamped to 2 parts; a 20 MiB pack gives 5, capped at 4.
        var parts = (int)Math.Clamp(entry.SizeBytes / (4L << 20), 2, ParallelConnections);
        // The last part takes the division remainder. For example, 10,485,761 bytes over 2 parts
        // gives 5,242,880 bytes for part 0 and 5,242,881 bytes for part 1.
        var chunk = entry.SizeBytes / parts;
        using SafeFileHandle handle = File.OpenHandle(
            partialPath, FileMode.Create, FileAccess.Write, FileShare.None, FileOptions.Asynchronous);
        // The file is pre-sized so every part can write at its offset in any order. As a result
        // the file length always equals the declared size, so VerifyAsync's length check cannot
        // see a short part. The end-of-chunk check below covers that case.
        RandomAccess.SetLength(handle, entry.SizeBytes);
        long received = 0;
        long reported = -1;
        var gate = new object();

        var tasks = new List<Task>(parts);
        for (int i = 0; i < parts; i++)
        {
            // Ranges are inclusive and contiguous. Part i covers [i*chunk, (i+1)*chunk-1], and the
            // last part ends at SizeBytes-1.
            long start = i * chunk;
            long end = i == parts - 1 ? entry.SizeBytes - 1 : start + chunk - 1;
            tasks.Add(DownloadRangeAsync(start, end));
        }
        // WhenAll waits for every part to finish, so no writer still uses the handle when the
        // using declaration disposes it.
        await Task.WhenAll(tasks).ConfigureAwait(false);
        progress?.Report(new LauncherThemeDownloadProgress(entry.SizeBytes, entry.SizeBytes));
        // Every part passed its end check, so this total equals SizeBytes.
        return received;

        async Task DownloadRangeAsync(long start, long end)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, entry.Url);
            request.Headers.Range = new RangeHeaderValue(start, end);
            using var response = await _client
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token)
                .ConfigureAwait(false);
            if (response.StatusCode != System.Net.HttpStatusCode.PartialContent)
            {
                throw new LauncherThemeDownloadException(
                    LauncherThemeDownloadFailure.Network,
                    $"A ranged request returned HTTP {(int)response.StatusCode}.");
            }

            var buffer = new byte[81920];
            await using var source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            long at = start;
            int read;
            while ((read = await source.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
            {
                // The write is capped at this part's end, so a server that returns more than the
                // requested range cannot spill into the next part's bytes.
                if (at + read - 1 > end)
                {
                    read = (int)(end - at + 1);
                }
                await RandomAccess.WriteAsync(handle, buffer.AsMemory(0, read), at, token).ConfigureAwait(false);
                at += read;

                // The parts run concurrently. The lock serialises updates to the shared counter
                // and keeps the reported values rising.
                lock (gate)
                {
                    received += read;
                    var snapshot = received;
                    // The equality test guarantees one report at exactly the full size, even when
                    // the last step is smaller than 256 KiB.
                    if (snapshot - reported >= ProgressStepBytes || snapshot == entry.SizeBytes)
                    {
                        reported = snapshot;
                        progress?.Report(new LauncherThemeDownloadProgress(snapshot, entry.SizeBytes));
                    }
                }
            }

            // A part that ended early would leave zero-filled bytes in the pre-sized file. This
            // check reports that as a size mismatch.
            if (at != end + 1)
            {
                throw new LauncherThemeDownloadException(
                    LauncherThemeDownloadFailure.SizeMismatch,
                    $"A chunk ended at {at} instead of {end + 1}.");
            }
        }
    }

    /// <summary>
    /// Checks a file against both declared properties. The hash comparison is
    /// case-insensitive deliberately: Compress-Archive emits upper-case SHA256
    /// (Lesson L3016). A wrong length is reported without hashing the whole file.
    /// </summary>
    internal static async Task VerifyAsync(string file, long expectedBytes, string expectedSha256, CancellationToken cancellation)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(file);

        long actualBytes;
        try
        {
            actualBytes = new FileInfo(file).Length;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            throw new LauncherThemeDownloadException(
                LauncherThemeDownloadFailure.Storage, "Could not read the downloaded theme pack: " + e.Message, e);
        }

        // The length is compared first, so a wrong-sized file is rejected without reading it
        // through SHA-256.
        if (actualBytes != expectedBytes)
        {
            throw new LauncherThemeDownloadException(
                LauncherThemeDownloadFailure.SizeMismatch,
                $"The downloaded theme pack is {actualBytes} bytes; the catalogue declares {expectedBytes}.");
        }

        string actual;
        try
        {
            await using var stream = File.OpenRead(file);
            // The hex digest is lower-cased for the message. The comparison below ignores case
            // either way.
            actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellation).ConfigureAwait(false))
                .ToLowerInvariant();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new LauncherThemeDownloadException(
                LauncherThemeDownloadFailure.Storage, "Could not hash the downloaded theme pack: " + e.Message, e);
        }

        if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new LauncherThemeDownloadException(
                LauncherThemeDownloadFailure.HashMismatch,
                $"The downloaded theme pack hashes to {actual}; the catalogue declares {expectedSha256}.");
        }
    }

    /// <summary>
    /// Reads a response body into memory, capped at <paramref name="maxBytes"/>,
    /// rejecting a larger declared Content-Length without reading it.
    /// </summary>
    private static async Task<byte[]> ReadCappedAsync(HttpResponseMessage response, int maxBytes, CancellationToken cancellation)
    {
        // A declared Content-Length over the cap is rejected before any body byte is read.
        if (response.Content.Headers.ContentLength is { } declared && declared > maxBytes)
        {
            throw new LauncherThemeCatalogException($"The theme catalogue exceeds {maxBytes} bytes.");
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
        using var memory = new MemoryStream();
        var buffer = new byte[16 * 1024];
        int read;
        while ((read = await stream.ReadAsync(buffer, cancellation).ConfigureAwait(false)) > 0)
        {
            // The cap is checked before the write, so the buffer never holds more than maxBytes.
            // This is the only guard when no Content-Length is declared.
            if (memory.Length + read > maxBytes)
            {
                throw new LauncherThemeCatalogException($"The theme catalogue exceeds {maxBytes} bytes.");
            }

            memory.Write(buffer, 0, read);
        }

        return memory.ToArray();
    }

    /// <summary>
    /// Decodes catalogue bytes honouring the server's declared charset, strips a UTF-8
    /// byte-order mark, and lets the caller's JSON parser reject whatever is left.
    /// </summary>
    private static string DecodeText(byte[] bytes, string? charset)
    {
        if (!string.IsNullOrWhiteSpace(charset))
        {
            try
            {
                // Charset parameters may arrive quoted. StreamReader also drops a byte-order mark
                // it recognises.
                using var reader = new StreamReader(new MemoryStream(bytes), Encoding.GetEncoding(charset.Trim('"')));
                return reader.ReadToEnd();
            }
            catch (ArgumentException)
            {
                // Unknown charset: fall through to UTF-8.
            }
        }

        // GetString keeps a leading U+FEFF, so the BOM is trimmed explicitly before the JSON
        // parser sees it.
        return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)
            .GetString(bytes)
            .TrimStart('\uFEFF');
    }

    /// <summary>
    /// Deletes a partial file, ignoring one already gone and one whose
    /// name is held open elsewhere (a transient window, not a fault here).
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            // A path that is already gone is simply skipped. A file held open elsewhere is left
            // behind rather than masking the original failure.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }
}
