/*
 * Builds zip archives in a fresh data folder and drives the theme-pack store through installing,
 * listing, refusing duplicates, refusing bad manifests and uninstalling. It also checks which
 * optional timeline file turns on layered scene playback for each game variant, and that install
 * records persist and prune. The collection attribute keeps these tests from running in parallel
 * with the others that share EngineDataDir and its environment variables.
 */
using System.IO.Compression;
using System.Text;
using LauncherVI.Tests.Engine;
using Xunit;

namespace LauncherVI.Tests.Themes;

[Collection("Engine data dir")]
public sealed class ThemePackStoreTests
{
    /// <summary>
    /// Fixed byte contents written into the frame and sound entries of the test archives.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0];
    private static readonly byte[] Wav = Encoding.ASCII.GetBytes("RIFF\x24\0\0\0WAVEfmt ");

    /// <summary>
    /// The manifest names exactly the frame and sound paths the archives contain. The
    /// unknown-member test shows that extra top-level fields are refused.
    /// </summary>
    private const string Manifest = """
        { "schemaVersion": 1, "id": "neon", "displayName": "Neon", "gameVariant": "v",
          "loadingTextLayout": "V", "frameDurationMilliseconds": 160,
          "launcherIntroFrames": ["frames/intro-0.png"], "gameLaunchLoopFrames": ["frames/loop-0.png"],
          "buttonSounds": [ { "profileId": "soft", "profileLabel": "Soft", "id": "click", "label": "Click", "file": "sounds/click.wav" } ] }
        """;

    /// <summary>Points the store at a fresh folder and returns a folder for test archives.</summary>
    private static string UseThemeDir()
    {
        var dir = EngineDataDir.Use();
        // Points the store at a Themes folder inside the fresh data folder through this variable
        // before any store is created.
        Environment.SetEnvironmentVariable("LAUNCHER_THEME_DIR", Path.Combine(dir, "Themes"));
        return dir;
    }

    private static string Archive(string dir, params (string Name, byte[] Bytes)[] entries)
    {
        // A random name lets several archives share one folder.
        var path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".vitheme");
        // Disposing the archive when the method returns writes out the finished zip, so the file
        // is complete before the caller uses the path.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, bytes) in entries)
        {
            using var stream = zip.CreateEntry(name).Open();
            stream.Write(bytes);
        }
        return path;
    }

    [Fact]
    public async Task PackIsValidatedInstalledListedAndUninstalled()
    {
        var dir = UseThemeDir();
        var archive = Archive(dir,
            ("theme.json", Encoding.UTF8.GetBytes(Manifest)),
            ("frames/intro-0.png", Png),
            ("frames/loop-0.png", Png),
            ("sounds/click.wav", Wav));
        var store = new LauncherThemePackStore();

        var installed = await store.InstallArchiveAsync(archive);

        var listed = Assert.Single(store.LoadInstalled());
        Assert.Equal("neon", listed.Id);
        Assert.Equal(installed.RootPath, listed.RootPath);
        Assert.Equal(LauncherThemeLoadingTextLayout.V, listed.LoadingTextLayout);
        // The sound record's fields are, in order, profileId, profileLabel, id, label and file.
        Assert.Equal(new LauncherThemeSound("soft", "Soft", "click", "Click", "sounds/click.wav"), Assert.Single(listed.ButtonSounds));
        // A pack with no optional scene files does not support layered playback.
        Assert.False(listed.SupportsLayeredScenePlayback);
        // Installing the same archive a second time throws rather than overwriting the installed
        // pack.
        await Assert.ThrowsAsync<LauncherThemePackAlreadyInstalledException>(() => store.InstallArchiveAsync(archive));

        Assert.True(store.Uninstall("neon"));
        Assert.Empty(store.LoadInstalled());
    }

    [Fact]
    public async Task BadManifestAndOversizeManifestAreRefused()
    {
        var dir = UseThemeDir();
        var store = new LauncherThemePackStore();
        // The only change is one extra top-level member, which validation must reject.
        var unknownMember = Archive(dir,
            ("theme.json", Encoding.UTF8.GetBytes(Manifest.Replace("\"schemaVersion\": 1,", "\"schemaVersion\": 1, \"extra\": true,"))),
            ("frames/intro-0.png", Png),
            ("frames/loop-0.png", Png),
            ("sounds/click.wav", Wav));
        // A megabyte of trailing spaces keeps the JSON valid, so only the manifest's size can
        // cause the refusal.
        var oversize = Archive(dir,
            ("theme.json", Encoding.UTF8.GetBytes(Manifest + new string(' ', 1024 * 1024))),
            ("frames/intro-0.png", Png),
            ("frames/loop-0.png", Png),
            ("sounds/click.wav", Wav));

        var bad = await Assert.ThrowsAsync<LauncherThemePackValidationException>(() => store.InstallArchiveAsync(unknownMember));
        var big = await Assert.ThrowsAsync<LauncherThemePackValidationException>(() => store.InstallArchiveAsync(oversize));

        // Validation errors derive from the store's base exception, so a catch on the base type
        // sees them.
        Assert.IsAssignableFrom<LauncherThemePackStoreException>(bad);
        Assert.Contains("exceeds", big.Message);
        // Neither refused archive leaves a pack behind.
        Assert.Empty(store.LoadInstalled());
    }

    [Fact]
    public void LayeredScenePlaybackFollowsTheVariantTimeline()
    {
        // A local factory that varies only the game variant and the list of optional files.
        LauncherThemePack Pack(string variant, params string[] optional) => new(
            "p", "P", variant, null, null, LauncherThemeLoadingTextLayout.Vi, 160, null, null,
            [], [], optional, [], [], [], "/tmp/p");

        // The file that turns on layering depends on the variant. "v" needs startup-scenes.json
        // and ignores timeline.json, "ol" takes timeline.json, and "vi" takes
        // scenes-v2/index.json.
        Assert.True(Pack("v", "media/startup-scenes.json").SupportsLayeredScenePlayback);
        Assert.True(Pack("ol", "media/timeline.json").SupportsLayeredScenePlayback);
        Assert.False(Pack("v", "media/timeline.json").SupportsLayeredScenePlayback);
        Assert.True(Pack("vi", "media/scenes-v2/index.json").SupportsLayeredScenePlayback);
    }

    [Fact]
    public void InstallRecordsRoundTripAndPrune()
    {
        var path = Path.Combine(EngineDataDir.Use(), "theme-packs", "installed.json");
        var at = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);
        var records = new LauncherThemeInstallRecords(path);
        records.Record("neon", "1.2.0", at);
        records.Record("dusk", "0.9.0", at);

        // A new instance reads the file from disk, showing that Record saved the entries.
        var read = new LauncherThemeInstallRecords(path).ReadAll();
        Assert.Equal(new RecordedInstall("1.2.0", at), read["neon"]);

        // Prune keeps only the listed ids, so neon's record is removed.
        records.Prune(["dusk"]);
        Assert.Equal(["dusk"], new LauncherThemeInstallRecords(path).ReadAll().Keys);
    }
}
