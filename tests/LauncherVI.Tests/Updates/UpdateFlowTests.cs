/*
 * Runs the update client against an in-memory HTTP handler and a fresh RSA key. The tests cover
 * signed envelope checks, package download with size and hash checks, and applying a zip into a
 * temporary install folder with rollback. They also cover refusal on a changed runtime, helper
 * staging and stale cleanup, the health-report pipe, the helper handoff, and the UI state after a
 * failed install. Sign builds each envelope as a base64 JSON payload plus a PSS SHA-256 signature
 * over its exact bytes. The client checks it against the public key passed through
 * UpdateTrustConfiguration.ForTesting together with the two feeds. xunit creates a new instance
 * for each test, so every test gets its own key and temporary root, and Dispose removes them.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LauncherVI.Updates;
using Xunit;

namespace LauncherVI.Tests.Updates;

public sealed class UpdateFlowTests : IDisposable
{
    /// <summary>
    /// The trust configuration accepts these two feeds, and each verified release records the feed
    /// it came from.
    /// </summary>
    private static readonly Uri[] Feeds =
    [
        new("https://updates.test/api/launcher/updates/stable/latest"),
        new("https://mirror.test/api/launcher/updates/stable/latest")
    ];

    private readonly RSA _key = RSA.Create(2048);
    private readonly string _root = Path.Combine(Path.GetTempPath(), "lvi-upd-" + Guid.NewGuid().ToString("N"));
    private readonly string _install;

    public UpdateFlowTests()
    {
        // The install folder sits one level under the root, so the sibling
        // .launchervi-update-runtime folder also lands under the root and is deleted in Dispose.
        _install = Path.Combine(_root, "LauncherVI");
        Directory.CreateDirectory(_install);
    }

    public void Dispose()
    {
        _key.Dispose();
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task CheckAcceptsSignedEnvelopeAndRefusesChangedPayload()
    {
        // Passing a null runtime leaves the runtime field out of the payload.
        var envelope = Sign("1.2.3", new byte[10], runtime: null);
        using (var client = Client(_ => Ok(envelope)))
        {
            var release = await client.CheckAsync("1.0.0.0");
            Assert.Equal("1.2.3", release!.Version);
            Assert.Equal(Feeds[0], release.FeedUri);
        }

        using var doc = JsonDocument.Parse(envelope);
        var payload = Convert.FromBase64String(doc.RootElement.GetProperty("payload").GetString()!);
        // The version is changed in the payload while the old signature is kept, so verification
        // must fail and CheckAsync must throw instead of returning a release.
        var changed = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(payload).Replace("1.2.3", "1.2.4"));
        var tampered = JsonSerializer.SerializeToUtf8Bytes(new
        {
            payload = Convert.ToBase64String(changed),
            signature = doc.RootElement.GetProperty("signature").GetString()
        });
        using var refused = Client(_ => Ok(tampered));
        await Assert.ThrowsAsync<InvalidOperationException>(() => refused.CheckAsync("1.0.0.0"));
    }

    [Fact]
    public async Task DownloadChecksSignedSizeAndHash()
    {
        var package = RandomNumberGenerator.GetBytes(4096);
        Uri? asked = null;
        using var client = Client(uri => { asked = uri; return Ok(package); });
        // Verifies an envelope already in hand, without fetching it, and binds the release to the
        // given feed.
        var release = client.VerifyConfiguredEnvelope(Sign("1.2.3", package, runtime: null), Feeds[0]);
        var path = await client.DownloadVerifiedAsync(release, Path.Combine(_root, "dl"));
        Assert.Equal(package, File.ReadAllBytes(path));
        // The package URL is built from the feed URL by replacing the final "latest" with
        // packages/ and the signed package file name.
        Assert.Equal("/api/launcher/updates/stable/packages/LauncherVI-1.2.3.zip", asked!.AbsolutePath);

        var forged = (byte[])package.Clone();
        // One flipped bit keeps the length but breaks the SHA-256, and one missing byte breaks the
        // signed size. Both must end in IOException.
        forged[0] ^= 1;
        using var forgedClient = Client(_ => Ok(forged));
        await Assert.ThrowsAsync<IOException>(() => forgedClient.DownloadVerifiedAsync(release, Path.Combine(_root, "dl")));
        using var shortClient = Client(_ => Ok(package[..^1]));
        await Assert.ThrowsAsync<IOException>(() => shortClient.DownloadVerifiedAsync(release, Path.Combine(_root, "dl")));
    }

    [Fact]
    public async Task ApplyReplacesFilesAndRollsBackWithoutConfirmation()
    {
        // The runtime identity is captured from the install folder after these files exist, and
        // the signed release carries that same identity, so the runtime check passes.
        foreach (var runtimeFile in new[] { "coreclr.dll", "Microsoft.ui.xaml.dll", "Microsoft.Windows.SDK.NET.dll" })
            File.Copy(typeof(object).Assembly.Location, Path.Combine(_install, runtimeFile));
        File.WriteAllText(Path.Combine(_install, "LauncherVI.exe"), "old");
        // A user file the package does not contain, which must survive the update.
        File.WriteAllText(Path.Combine(_install, "keep.txt"), "user");
        var zip = Path.Combine(_root, "LauncherVI-1.2.3.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            Write(archive, "LauncherVI.exe", "new");
            Write(archive, "lib/added.dll", "added");
        }
        var bytes = File.ReadAllBytes(zip);
        // The handler throws, so any network call would fail the test. Apply works only from the
        // local zip.
        using var client = Client(_ => throw new InvalidOperationException());
        var release = client.VerifyConfiguredEnvelope(Sign("1.2.3", bytes, UpdateRuntimeIdentity.Capture(_install)), Feeds[0]);
        // The transaction folder sits beside the install. It being empty after both rollback and
        // commit shows each transaction is cleared away.
        var transactions = Path.Combine(_root, ".launchervi-update-runtime", "transactions");

        string? started = null;
        // The callback gets the path of the new executable and reports whether the new build
        // confirmed its health. Returning false makes the apply restore the old files and throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.ApplyZipAsync(release, zip, _install, "1.0.0.0",
            (exe, _) => { started = File.ReadAllText(exe); return Task.FromResult(false); }));
        // Reading "new" proves the new files were in place while the callback ran.
        Assert.Equal("new", started);
        Assert.Equal("old", File.ReadAllText(Path.Combine(_install, "LauncherVI.exe")));
        Assert.False(File.Exists(Path.Combine(_install, "lib", "added.dll")));
        Assert.Empty(Directory.GetDirectories(transactions));

        // With confirmation, the apply returns the new version, keeps the new executable, adds the
        // file in a new subfolder and leaves keep.txt as it was.
        Assert.Equal("1.2.3", await client.ApplyZipAsync(release, zip, _install, "1.0.0.0", (_, _) => Task.FromResult(true)));
        Assert.Equal("new", File.ReadAllText(Path.Combine(_install, "LauncherVI.exe")));
        Assert.Equal("added", File.ReadAllText(Path.Combine(_install, "lib", "added.dll")));
        Assert.Equal("user", File.ReadAllText(Path.Combine(_install, "keep.txt")));
        Assert.Empty(Directory.GetDirectories(transactions));
    }

    [Fact]
    public async Task ApplyRefusesAChangedRuntime()
    {
        File.WriteAllText(Path.Combine(_install, "LauncherVI.exe"), "old");
        var zip = Path.Combine(_root, "LauncherVI-1.2.3.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            Write(archive, "LauncherVI.exe", "new");
        using var client = Client(_ => throw new InvalidOperationException());
        // The signed runtime string differs from the identity of this bare install, so the apply
        // throws UpdateRuntimeChangedException with the required value and leaves the old
        // executable in place.
        var release = client.VerifyConfiguredEnvelope(Sign("1.2.3", File.ReadAllBytes(zip), "net=9.0;winui=1.8;sdk=10.0"), Feeds[0]);
        var error = await Assert.ThrowsAsync<UpdateRuntimeChangedException>(() =>
            client.ApplyZipAsync(release, zip, _install, "1.0.0.0", (_, _) => Task.FromResult(true)));
        Assert.Equal("net=9.0;winui=1.8;sdk=10.0", error.Required);
        Assert.Equal("old", File.ReadAllText(Path.Combine(_install, "LauncherVI.exe")));
    }

    [Fact]
    public async Task HelperStagingCopiesExactlyTheListedFiles()
    {
        string[] listed =
        [
            "LauncherVI.UpdateHelper.exe", "LauncherVI.UpdateHelper.dll", "LauncherVI.UpdateHelper.deps.json",
            "LauncherVI.UpdateHelper.runtimeconfig.json", "runtimes/win/helper-native.dll"
        ];
        // LauncherVI.exe is written but left off the list, so staging must not copy it.
        foreach (var file in listed.Append("LauncherVI.exe"))
        {
            var path = Path.Combine(_install, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, file);
        }
        // The .files manifest names one relative path per line, and staging copies exactly those
        // paths.
        File.WriteAllLines(Path.Combine(_install, "LauncherVI.UpdateHelper.files"), listed);
        var parent = Path.Combine(_root, ".launchervi-update-runtime", "staging");

        var staging = await UpdateHelperStaging.CreateAsync(_install, parent);

        Assert.Equal(listed, staging.Files);
        var copied = Directory.GetFiles(staging.DirectoryPath, "*", SearchOption.AllDirectories)
            .Select(path => Path.GetRelativePath(staging.DirectoryPath, path).Replace('\\', '/'))
            .Order(StringComparer.Ordinal);
        // Staging holds the listed files plus the .active.lock marker. Comparing ordinal-sorted,
        // forward-slash paths makes the check independent of file order and path separator.
        Assert.Equal(listed.Append(".active.lock").Order(StringComparer.Ordinal), copied);
        Assert.Equal("runtimes/win/helper-native.dll", File.ReadAllText(Path.Combine(staging.DirectoryPath, "runtimes", "win", "helper-native.dll")));
        // Cleanup with the same prefix removes the staging folder.
        UpdateHelperStaging.CleanupAfterUse(parent, staging.DirectoryPath, "helper-");
        Assert.False(Directory.Exists(staging.DirectoryPath));
    }

    [Fact]
    public void StaleCleanupPassesOverASlotWithoutItsMarkerAndClearsTheOthers()
    {
        var parent = Path.Combine(_root, ".launchervi-update-runtime", "staging");
        // Both folders carry the helper prefix, but only the second gets the active-lock marker.
        var bare = Directory.CreateDirectory(Path.Combine(parent, "helper-" + Guid.NewGuid().ToString("N"))).FullName;
        var marked = Directory.CreateDirectory(Path.Combine(parent, "helper-" + Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllText(Path.Combine(marked, UpdateHelperStaging.ActiveLockFileName), "");

        // With a zero age threshold, every slot that has a marker counts as stale at once. The
        // slot without one is passed over.
        UpdateHelperStaging.CleanupStale(parent, "helper-", TimeSpan.Zero);

        Assert.True(Directory.Exists(bare));
        Assert.False(Directory.Exists(marked));
    }

    [Fact]
    public async Task HealthReportReachesTheWaitingHelper()
    {
        var pipe = UpdateHealthReporter.NewPipeName();
        using var server = UpdateHealthReporter.CreateServer(pipe);
        using var self = Process.GetCurrentProcess();
        // Waits up to 20 seconds for a report, watching the current process, and yields true when
        // one arrives.
        var waiting = UpdateHealthReporter.WaitForReportAsync(server, self, TimeSpan.FromSeconds(20), CancellationToken.None);
        // The reporter finds its argument by prefix and ignores the others.
        await UpdateHealthReporter.ReportIfRequestedAsync(["--other", UpdateHealthReporter.ArgumentPrefix + pipe], CancellationToken.None);
        Assert.True(await waiting);
        // A pipe name with path characters is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() =>
            UpdateHealthReporter.ReportIfRequestedAsync([UpdateHealthReporter.ArgumentPrefix + "../x"], CancellationToken.None));
    }

    [Fact]
    public void HelperHandoffTakesEveryPackageNameTheFeedSigns()
    {
        using var client = Client(_ => throw new InvalidOperationException());
        // Covers four-part versions and pre-release suffixes, including a dotted one, in the
        // package file name.
        foreach (var version in new[] { "1.2.3", "1.2.3.4", "1.2.3-rc", "1.2.3-alpha.2" })
        {
            var release = client.VerifyConfiguredEnvelope(Sign(version, new byte[10], runtime: null), Feeds[0]);
            // The handoff record is serialised to JSON and read back through the helper protocol,
            // and the package name must pass that protocol's check for every version form.
            var handoff = new UpdateHelperRequest(1, _install, "1.0.0.0", release.FeedUri.AbsoluteUri,
                Convert.ToBase64String(release.ExportSignedManifest()), release.PackageFile, "42", "1");
            Assert.Equal("LauncherVI-" + version + ".zip", UpdateHelperProtocol.Read(JsonSerializer.SerializeToUtf8Bytes(handoff)).PackageFile);
        }
    }

    [Fact]
    public void AFailedInstallKeepsItsReasonBesideTheOffer()
    {
        using var client = Client(_ => throw new InvalidOperationException());
        var release = client.VerifyConfiguredEnvelope(Sign("1.2.3", new byte[10], runtime: null), Feeds[0]);
        // A failed install keeps its reason while the offer stays open, so the user can still
        // press install again.
        var shown = UpdateUiSnapshot.AfterInstall(release, false, UpdateUiSnapshot.Failed("Update failed\nDisk full"));
        // The key function returns its input, which shows the status text is the stored reason
        // rather than a looked-up key.
        Assert.Equal("Update failed\nDisk full", shown.StatusText(key => key));
        Assert.Equal(UpdateUiActivity.Failed, shown.Activity);
        Assert.True(shown.CanInstall);
        Assert.Equal("1.2.3", shown.Version);
    }

    private UpdateFeedClient Client(Func<Uri, HttpResponseMessage> respond)
        => new(UpdateTrustConfiguration.ForTesting(_key.ExportSubjectPublicKeyInfoPem(), Feeds), new Handler(respond));

    private byte[] Sign(string version, byte[] package, string? runtime)
    {
        // The Where drops null values, so a null runtime leaves that field out of the payload. The
        // hash is lower-case hex SHA-256, and the size is the package length in bytes.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
        {
            ["schema"] = 1,
            ["version"] = version,
            ["channel"] = "stable",
            ["packageFile"] = "LauncherVI-" + version + ".zip",
            ["runtime"] = runtime,
            ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(package)),
            ["sizeBytes"] = package.LongLength,
            ["publishedAt"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'")
        }.Where(pair => pair.Value is not null).ToDictionary());
        // Signs the exact payload bytes that get base64-encoded, so any change to them breaks
        // verification.
        var signature = _key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        return JsonSerializer.SerializeToUtf8Bytes(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) });
    }

    private static HttpResponseMessage Ok(byte[] body) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };

    private static void Write(ZipArchive archive, string name, string text)
    {
        using var writer = new StreamWriter(archive.CreateEntry(name).Open());
        writer.Write(text);
    }

    private sealed class Handler(Func<Uri, HttpResponseMessage> respond) : HttpMessageHandler
    {
        /// <summary>
        /// Answers synchronously with whatever respond returns; an exception from respond surfaces
        /// from the send.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(respond(request.RequestUri!));
    }
}
