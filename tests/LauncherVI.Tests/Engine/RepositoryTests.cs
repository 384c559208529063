/*
 * Drives the repository downloader, catalog parsing, version ordering, update detection,
 * installation, build records and clone memory against StubServer. StubServer is a handler whose
 * delegate answers each request and which counts how many arrived. The catalog JSON lists one
 * repository with two versions whose default builds share the same payload and SHA-256, so
 * download and install tests can check file bytes against a known hash. Tests that write files
 * share the process-wide data directory and so belong to the serial Engine data dir collection.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using LauncherVI.Engine;
using Xunit;

namespace LauncherVI.Tests.Engine;

/// <summary>Stands for the repository server: answers each request through a delegate and counts them.</summary>
internal sealed class StubServer(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    internal int Requests { get; private set; }

    /// <summary>
    /// The counter goes up before the delegate runs, so requests whose answer throws are counted
    /// too.
    /// </summary>
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests++;
        return Task.FromResult(answer(request));
    }

    internal static HttpResponseMessage Bytes(byte[] body, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new ByteArrayContent(body) };
}

[Collection("Engine data dir")]
public sealed class RepositoryTests
{
    private static readonly byte[] Payload = Encoding.UTF8.GetBytes("port executable bytes");
    /// <summary>
    /// Lower-case hex digest of the payload, the form the catalog's sha256 field carries here.
    /// </summary>
    private static readonly string PayloadSha = Convert.ToHexStringLower(SHA256.HashData(Payload));

    /// <summary>
    /// The $$ raw string keeps single braces as literal JSON while {{...}} interpolates. The two
    /// versions differ only in name and asset id.
    /// </summary>
    private static string CatalogJson(string sha) => $$"""
        { "repos": [ { "repo": "owner/port", "title": { "en": "Port" }, "versions": [
          { "name": "2024.05.01.1", "builds": [ { "id": "default", "executable": { "assetId": "a1", "fileName": "port.exe", "sizeBytes": {{Payload.Length}}, "sha256": "{{sha}}" } } ] },
          { "name": "2024.06.02.1", "builds": [ { "id": "default", "executable": { "assetId": "a2", "fileName": "port.exe", "sizeBytes": {{Payload.Length}}, "sha256": "{{sha}}" } } ] }
        ] } ] }
        """;

    /// <summary>
    /// The first address is the console base and the second is the catalog address, whose host the
    /// stubs use to route catalog requests.
    /// </summary>
    private static RepositoryDownloader Downloader(StubServer server) =>
        new(new HttpClient(server), "https://console.launcher.example", "https://api.launcher.example/repos");

    /// <summary>Serves the catalog from its address and the payload for any asset.</summary>
    private static RepositoryDownloader CatalogDownloader() => Downloader(new StubServer(request => StubServer.Bytes(
        request.RequestUri!.Host == "api.launcher.example" ? Encoding.UTF8.GetBytes(CatalogJson(PayloadSha)) : Payload)));

    /// <summary>
    /// Describes the newer version's asset, a2, with the expected hash supplied by the caller.
    /// </summary>
    private static RepositoryBuildAsset Asset(string sha) =>
        new() { AssetId = "a2", FileName = "port.exe", SizeBytes = Payload.Length, Sha256 = sha };

    [Fact]
    public async Task CatalogIsFetchedAndParsed()
    {
        // Only the exact catalog address is served, and anything else gets 404.
        var server = new StubServer(request => request.RequestUri!.AbsoluteUri == "https://api.launcher.example/repos"
            ? StubServer.Bytes(Encoding.UTF8.GetBytes(CatalogJson(PayloadSha)))
            : new HttpResponseMessage(HttpStatusCode.NotFound));

        var catalog = await Downloader(server).FetchCatalogAsync(CancellationToken.None);

        var record = Assert.Single(catalog.Repositories);
        Assert.Equal("owner/port", record.Repo);
        Assert.Equal(2, record.Versions.Count);
        // A refused catalog fails the way every caller catches it.
        var refused = new StubServer(_ => new HttpResponseMessage(HttpStatusCode.Unauthorized));
        // A 401 on the catalog surfaces as HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => Downloader(refused).FetchCatalogAsync(CancellationToken.None));
    }

    [Fact]
    public async Task DownloadWithWrongShaIsRefusedAndPresentFileIsReused()
    {
        var dir = Path.Combine(EngineDataDir.Use(), "ports", "build");
        var server = new StubServer(_ => StubServer.Bytes(Payload));
        var downloader = Downloader(server);

        // A hash that does not match the payload makes the download throw InvalidDataException and
        // leaves no file behind.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            downloader.DownloadAsync(Asset(new string('0', 64)), dir, null, null, CancellationToken.None, dir));
        Assert.False(File.Exists(Path.Combine(dir, "port.exe")));

        var fresh = await downloader.DownloadAsync(Asset(PayloadSha), dir, "token", null, CancellationToken.None, dir);
        Assert.False(fresh.Reused);
        // The second download finds the verified file and reuses it without a request. The server
        // therefore saw exactly two requests: the refused attempt and the first good one.
        var again = await downloader.DownloadAsync(Asset(PayloadSha), dir, "token", null, CancellationToken.None, dir);
        Assert.True(again.Reused);
        Assert.Equal(2, server.Requests);
    }

    [Fact]
    public async Task QuotaBodyOn429BecomesQuotaException()
    {
        var dir = Path.Combine(EngineDataDir.Use(), "ports", "build");
        var server = new StubServer(_ =>
        {
            // A 429 with a quota body and a Retry-After of 90 seconds must become
            // RepositoryQuotaException carrying both values.
            var response = StubServer.Bytes(Encoding.UTF8.GetBytes("""{"quota":{"scope":"guest","limitBytes":100,"remainingBytes":0,"resetAt":""}}"""), HttpStatusCode.TooManyRequests);
            response.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(90));
            return response;
        });

        var error = await Assert.ThrowsAsync<RepositoryQuotaException>(() =>
            Downloader(server).DownloadAsync(Asset(PayloadSha), dir, null, null, CancellationToken.None, dir));

        Assert.Equal(90, error.RetryAfterSeconds);
        Assert.Equal("guest", error.Quota!.Scope);
    }

    [Fact]
    public void VersionsOrderNewestFirstAcrossDateAndBuildNames()
    {
        // Mixes dotted names, a free-form name with a BuiltAt time, and two builds on the same
        // dotted prefix that differ only in their last part.
        RepositoryVersion[] versions =
        [
            new() { Name = "2023.12.31" },
            new() { Name = "build 7", BuiltAt = "2024-03-01T00:00:00Z" },
            new() { Name = "2024.05.01.2" },
            new() { Name = "2024.05.01.10" },
        ];

        var names = versions.OrderBy(version => version, LauncherVersionOrder.NewestFirst).Select(version => version.Name);

        // The .10 build ranks above .2 because the last part compares as a number. The named build
        // is placed between the dotted ones by its BuiltAt time.
        Assert.Equal(["2024.05.01.10", "2024.05.01.2", "build 7", "2023.12.31"], names);
    }

    [Fact]
    public void UpdateCheckFindsTheNewerBuild()
    {
        var record = RepositoryCatalog.Parse(CatalogJson(PayloadSha)).Find("owner/port")!;
        InstalledBuild[] installed = [new() { Repo = "owner/port", Version = "2024.05.01.1", BuildId = "default" }];

        // With the older version installed, the newer catalog version is the target; with the
        // newest installed, there is none.
        var target = LauncherUpdates.FindCatalogUpdate(record, installed, []);

        Assert.NotNull(target);
        Assert.Equal("2024.06.02.1", target!.Latest.Name);
        Assert.Null(LauncherUpdates.FindCatalogUpdate(record, [new() { Repo = "owner/port", Version = "2024.06.02.1", BuildId = "default" }], []));
    }

    [Fact]
    public async Task PortIsInstalledFromTheCatalog()
    {
        var data = EngineDataDir.Use();
        // Paths ending in /a2 get the payload, and every other request, the catalog included, gets
        // the catalog JSON.
        var server = new StubServer(request => StubServer.Bytes(
            request.RequestUri!.AbsolutePath.EndsWith("/a2", StringComparison.Ordinal) ? Payload : Encoding.UTF8.GetBytes(CatalogJson(PayloadSha))));
        var downloader = Downloader(server);
        var settings = new LauncherSettings { DeployRoot = Path.Combine(data, "repo") };

        // With the optional arguments left null, the newest catalog version is installed, as the
        // expected Build.Version shows.
        var result = await LauncherRepositoryInstall.InstallAsync(
            await downloader.FetchCatalogAsync(CancellationToken.None), settings, downloader, "owner/port", null, null, null, CancellationToken.None);

        Assert.True(result.Ok, result.Message);
        Assert.Equal("2024.06.02.1", result.Build!.Version);
        Assert.NotNull(LauncherInstalledBuilds.Find("owner/port", "2024.06.02.1", "default"));
        Assert.Equal(Payload, File.ReadAllBytes(Path.Combine(result.Build.Directory, result.Build.FileName)));
    }

    [Fact]
    public void ACorruptBuildRecordStoreIsSetAsideBeforeTheNextRecord()
    {
        var data = EngineDataDir.Use();
        File.WriteAllText(LauncherInstalledBuilds.StoreFile, "[{ not json");

        LauncherInstalledBuilds.Record(new InstalledBuild { Repo = "owner/port", Version = "v1", BuildId = "b1", FileName = "port.exe" });

        Assert.Single(LauncherInstalledBuilds.Load());
        // The corrupt content is moved aside unchanged, and the store then holds only the new
        // record.
        Assert.Equal("[{ not json", File.ReadAllText(Assert.Single(Directory.GetFiles(data, "launcher-builds.json.corrupt-*"))));
    }

    [Fact]
    public void AClonePickedForARepoWhoseAdapterDeclaresTheCloneIsSavedAndFound()
    {
        var data = EngineDataDir.Use();
        // The clone counts only if the marker file exists at that relative path under the chosen
        // folder.
        var adapter = new LauncherAdapter { Clone = new AdapterClone { Marker = "engine/marker.txt", Env = "ENGINE_REPO" } };
        var root = Path.Combine(data, "pick");
        Directory.CreateDirectory(Path.Combine(root, "engine"));
        File.WriteAllText(Path.Combine(root, "engine", "marker.txt"), "x");

        Assert.Equal(root, LauncherClones.RememberClone("owner/engine", root, adapter));
        var found = LauncherClones.FindClone("owner/engine", adapter, null);
        // The found clone reports settings as its source, the place where RememberClone stored it.
        Assert.Equal(("settings", root), (found.Source, found.Dir));
    }

    [Fact]
    public async Task PortUpdateJobsEndDoneOrFailedWithTheError()
    {
        var data = EngineDataDir.Use();
        // LauncherRuntime is process-wide, so its deploy root is pointed inside the temporary data
        // directory.
        LauncherRuntime.Settings.DeployRoot = Path.Combine(data, "repo");
        var downloader = CatalogDownloader();

        // As the main window's port update runs each repository: a job of its own, then ApplyAsync on it.
        async Task<LauncherJobSnapshot> Update(string repo)
        {
            var job = LauncherRuntime.Jobs.Start("update", repo, repo);
            await LauncherUpdates.ApplyAsync(job, repo, LauncherRuntime.Adapters, LauncherRuntime.Catalog, CancellationToken.None, downloader);
            return job.Snapshot();
        }
        var updated = await Update("owner/port");
        var missing = await Update("owner/gone");

        Assert.Equal(LauncherJobState.Done, updated.State);
        Assert.Equal(LauncherJobState.Failed, missing.State);
        // A repository missing from the catalog fails its job with this message as the Error.
        Assert.Equal("本站仓库目录中没有 owner/gone", missing.Error);
    }

    [Fact]
    public async Task UpdateToAnotherVersionClearsTheOldCacheOfASeenRepositoryOnly()
    {
        var data = EngineDataDir.Use();
        var settings = LauncherRuntime.Settings;
        settings.DeployRoot = Path.Combine(data, "repo");
        settings.Precompile.ClearOnVersionChange = true;
        var downloader = CatalogDownloader();
        // Creates the port's precompile cache folder if it is missing and returns its full path.
        string Cache() => Directory.CreateDirectory(LauncherPrecompile.PortCacheDir(settings, "owner/port")).FullName;
        Task Update(string version)
        {
            // Each update is steered to a version by seeding the last update-check result before
            // ApplyAsync runs.
            settings.Updates.LastResult = new UpdateCheckResult { Updates = [new UpdateCandidate { Repo = "owner/port", LatestVersion = version }] };
            return LauncherUpdates.ApplyAsync(LauncherRuntime.Jobs.Start("update", "owner/port", "owner/port"), "owner/port",
                LauncherRuntime.Adapters, LauncherRuntime.Catalog, CancellationToken.None, downloader);
        }

        // This cache exists before any version of the repo has been installed, so the first update
        // must keep it.
        var unseen = Cache();
        await Update("2024.05.01.1");
        var older = Cache();
        await Update("2024.06.02.1");

        // Only the switch away from an installed version clears the cache; the first install
        // leaves the earlier cache in place.
        Assert.True(Directory.Exists(unseen));
        Assert.False(Directory.Exists(older));
    }
}
