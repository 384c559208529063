/*
 * Tests the workshop layer: parsing and merging the extension and theme catalogues, ordering
 * dependencies for install, and the lifecycle of a locally imported mod (import, disable, enable,
 * uninstall, and migration to a newer build). The filesystem tests call EngineDataDir.Use first
 * and create port build folders under the directory it returns. They import the archive from
 * ModZip into those folders. After each store call they reload the registry to check what was
 * saved.
 */
using System.IO.Compression;
using LauncherVI.Engine;
using LauncherVI.Tests.Engine;
using Xunit;

namespace LauncherVI.Tests.Workshop;

/// <summary>
/// xUnit runs tests in the same collection one at a time, so these tests never write to the shared
/// data directory and registry file at the same moment.
/// </summary>
[Collection("Engine data dir")]
public sealed class WorkshopStoreTests
{
    /// <summary>
    /// A 64-character hex digest. The overlay package keeps it, while the trainer's "short" digest
    /// is expected to be cleared.
    /// </summary>
    private static readonly string Sha = new('a', 64);

    /// <summary>
    /// Overlay is well formed. Trainer carries entries the parser is expected to strip: the "../"
    /// proxy file, its dependency on itself, the non-https source URL, and its package URL and
    /// digest. The item of kind "widget" is expected to be dropped. The themeDownloads count of 7
    /// should end up on the neon theme.
    /// </summary>
    private static readonly string Catalog = $$"""
        { "updatedAt": "2026-01-01T00:00:00Z", "themeDownloads": { "neon": 7 },
          "items": [
            { "id": "overlay", "kind": "plugin", "version": "1.1.0", "title": { "en": "Overlay" },
              "package": { "url": "https://dl.launcher-host.example/ext/overlay.zip", "sha256": "{{Sha}}", "sizeBytes": 10 } },
            { "id": "trainer", "kind": "mod", "installLayout": "proxy-root", "proxyFiles": ["winmm.dll", "../x.dll"],
              "dependencies": ["overlay", "trainer"], "sourceUrl": "http://insecure.example/",
              "package": { "url": "https://evil.example/t.zip", "sha256": "short" } },
            { "id": "skipped", "kind": "widget" }
          ] }
        """;

    /// <summary>
    /// A single neon pack at 1.0.0. Comparing it with a recorded 0.9.0 install is what makes
    /// ComputeState report UpdateAvailable below.
    /// </summary>
    private const string ThemeCatalog = """
        { "schemaVersion": 1, "packs": [ { "id": "neon", "displayName": "Neon", "gameVariant": "v", "version": "1.0.0",
          "sizeBytes": 100, "sha256": "bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb",
          "url": "theme-packs/neon/1.0.0/neon.vitheme" } ] }
        """;

    /// <summary>
    /// Builds a minimal mod item where only the id and dependency list vary; every other field is
    /// empty or zero.
    /// </summary>
    private static WorkshopItem Item(string id, params string[] dependencies) =>
        new(id, "mod", "mod-extra", "1.0.0", "0.2.4", "A", new Dictionary<string, string>(), new Dictionary<string, string>(),
            [], [], [], [], "", "", "", 0, 0, false, "", "", Dependencies: dependencies);

    private static string ModZip(string dir)
    {
        var path = Path.Combine(dir, "speedo.zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var name in new[] { "mods/speedo.dll", "mods/speedo/config.ini" })
        {
            // Disposing the writer before the next CreateEntry matters, because in Create mode an
            // archive allows only one open entry at a time. Each entry's content is just its own
            // name.
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write(name);
        }
        return path;
    }

    [Fact]
    public void CatalogueParsesPluginsModsAndThemes()
    {
        var (items, downloads, updatedAt) = LauncherWorkshopCatalogParser.ParseExtensionsJson(Catalog);
        var themes = LauncherThemeCatalog.Parse(ThemeCatalog, new Uri("https://dl.launcher-themes.example/theme-packs/themes.json"));

        var merged = LauncherWorkshopCatalogParser.MergeWithThemes(items, downloads, themes);

        Assert.Equal("2026-01-01T00:00:00Z", updatedAt);
        // Extension items keep their catalogue order, themes come after them, and the widget item
        // is missing.
        Assert.Equal(["overlay", "trainer", "neon"], merged.Select(item => item.Id));
        var plugin = merged[0];
        Assert.Equal("https://dl.launcher-host.example/ext/overlay.zip", plugin.PackageUrl);
        Assert.Equal(Sha, plugin.PackageSha256);
        Assert.Equal("Overlay", plugin.LocalizedTitle("en"));
        var mod = merged[1];
        Assert.Equal("", mod.PackageUrl);
        Assert.Equal("", mod.PackageSha256);
        Assert.Equal("", mod.SourceUrl);
        Assert.Equal(["winmm.dll"], mod.EffectiveProxyFiles);
        Assert.Equal(["overlay"], mod.EffectiveDependencies);
        var theme = merged[2];
        Assert.Equal("theme", theme.Kind);
        Assert.Equal(7, theme.Downloads);
        Assert.Same(themes.Packs[0], theme.ThemeEntry);
        // A mod whose package was cleared, checked with every install collection empty, is
        // expected to be RepoExtraOnly.
        Assert.Equal(WorkshopInstallState.RepoExtraOnly,
            LauncherWorkshopStore.ComputeState(mod, [], [], new(), []));
        // Recorded 0.9.0 is older than the catalogue's 1.0.0, and "neon" is listed in the last
        // argument, so the theme reports UpdateAvailable.
        Assert.Equal(WorkshopInstallState.UpdateAvailable, LauncherWorkshopStore.ComputeState(
            theme, [], [], new() { ["neon"] = new RecordedInstall("0.9.0", DateTimeOffset.UtcNow) }, ["neon"]));
    }

    [Fact]
    public void DependenciesResolveInInstallOrder()
    {
        var root = Item("root", "b", "c");
        // Graph: root needs b and c, b needs c and x, c needs root. d is unrelated and already
        // installed.
        var catalog = new[] { root, Item("b", "c", "x"), Item("c", "root"), Item("d") };

        var plan = LauncherWorkshopCatalogParser.ResolveDependencies(root, catalog, new HashSet<string> { "d" });

        // Dependencies come before the items that need them: c first, then b, then root itself.
        Assert.Equal(["c", "b", "root"], plan.OrderedInstallList.Select(item => item.Id));
        // Only dependencies that are not installed are listed here; root is the item being
        // requested, so it is not among them.
        Assert.Equal(["c", "b"], plan.MissingDependencies.Select(item => item.Id));
        // x is not in the catalogue, so it cannot be resolved and is reported by id only.
        Assert.Equal(["x"], plan.UnresolvedDependencyIds);
        Assert.True(plan.CycleDetected);
        // The edge from c back to root closes the cycle, and root is the id reported.
        Assert.Equal(["root"], plan.CycleIds);
    }

    [Fact]
    public void LocalModIsInstalledDisabledEnabledAndUninstalled()
    {
        var dir = EngineDataDir.Use();
        var build = Directory.CreateDirectory(Path.Combine(dir, "ports", "v1")).FullName;
        var target = new ModTargetBuild("owner/port", "2026.01.01.1", "default", build, "port.exe");
        var registry = LauncherWorkshopRegistry.Default();

        // The record id is "local-" followed by the archive name. The file list keeps the relative
        // paths in archive order.
        var import = LauncherWorkshopStore.ImportLocalModToRepos(ModZip(dir), [target], null, null, null, "en");

        Assert.True(import.Ok, import.Summary);
        Assert.Equal(1, import.InstalledCount);
        var record = Assert.Single(registry.Load());
        Assert.Equal("local-speedo", record.Id);
        Assert.Equal(["mods/speedo.dll", "mods/speedo/config.ini"], record.Files);
        Assert.True(File.Exists(Path.Combine(build, "mods", "speedo.dll")));
        Assert.True(LauncherWorkshopStore.MatchesTargetBuild(record, target));

        // Disabling renames the dll with a ".disabled" suffix. The record still counts as present
        // on disk.
        Assert.True(LauncherWorkshopStore.SetModEnabled(record, false, null, null, "en").Ok);
        record = Assert.Single(registry.Load());
        Assert.False(record.Enabled);
        Assert.True(File.Exists(Path.Combine(build, "mods", "speedo.dll.disabled")));
        Assert.False(File.Exists(Path.Combine(build, "mods", "speedo.dll")));
        Assert.True(LauncherWorkshopStore.IsRecordPresentOnDisk(record));

        // Enabling renames the files back and empties DisabledFiles.
        Assert.True(LauncherWorkshopStore.SetModEnabled(record, true, null, null, "en").Ok);
        record = Assert.Single(registry.Load());
        Assert.True(record.Enabled);
        Assert.Empty(record.DisabledFiles);
        Assert.True(File.Exists(Path.Combine(build, "mods", "speedo.dll")));

        // Uninstalling removes the registry record, the dll and the nested speedo folder.
        Assert.True(LauncherWorkshopStore.UninstallModRecord(record, null, null, "en").Ok);
        Assert.Empty(registry.Load());
        Assert.False(Directory.Exists(Path.Combine(build, "mods", "speedo")));
        Assert.False(File.Exists(Path.Combine(build, "mods", "speedo.dll")));
    }

    [Fact]
    public void AnUnreadableInstalledListIsNotOverwrittenByTheNextInstall()
    {
        var dir = EngineDataDir.Use();
        var build = Directory.CreateDirectory(Path.Combine(dir, "ports", "v1")).FullName;
        var file = Path.Combine(LauncherPaths.DataDir, "workshop-installed.json");
        // Puts a corrupt registry file in place before importing.
        File.WriteAllText(file, "{ not json");

        var import = LauncherWorkshopStore.ImportLocalModToRepos(
            ModZip(dir), [new ModTargetBuild("owner/port", "2026.01.01.1", "default", build, "port.exe")], null, null, null, "en");

        // The import installs nothing and leaves the corrupt file exactly as it was.
        Assert.Equal(0, import.InstalledCount);
        Assert.Equal("{ not json", File.ReadAllText(file));
    }

    [Fact]
    public void ModsMigrateToAnUpgradedBuildKeepingTheirState()
    {
        var dir = EngineDataDir.Use();
        var oldBuild = Directory.CreateDirectory(Path.Combine(dir, "ports", "v1")).FullName;
        var newBuild = Directory.CreateDirectory(Path.Combine(dir, "ports", "v2")).FullName;
        // This target is built without an executable name, unlike the lifecycle test.
        var target = new ModTargetBuild("owner/port", "2026.01.01.1", "default", oldBuild);
        LauncherWorkshopStore.ImportLocalModToRepos(ModZip(dir), [target], null, null, null, "en");
        LauncherWorkshopStore.SetModEnabled(Assert.Single(LauncherWorkshopRegistry.Default().Load()), false, null, null, "en");
        var upgraded = new InstalledBuild { Repo = "owner/port", Version = "2026.02.01.1", BuildId = "default", Directory = newBuild, FileName = "port.exe" };

        var summary = LauncherWorkshopStore.MigrateModsOnRepoUpgrade(upgraded);
        // Running migration a second time is a no-op: the already migrated mod is counted as
        // skipped.
        var again = LauncherWorkshopStore.MigrateModsOnRepoUpgrade(upgraded);

        Assert.Equal(1, summary.MigratedCount);
        Assert.Equal((0, 1), (again.MigratedCount, again.SkippedCount));
        // The disabled state carries over, so the new build gets the ".disabled" file.
        Assert.True(File.Exists(Path.Combine(newBuild, "mods", "speedo.dll.disabled")));
        var migrated = Assert.Single(LauncherWorkshopRegistry.Default().Load(), r => r.TargetVersion == "2026.02.01.1");
        Assert.False(migrated.Enabled);
        Assert.True(LauncherWorkshopRegistry.MatchesBuildPath(migrated.InstalledPath, newBuild));
        // The original record stays alongside the migrated one.
        Assert.Equal(2, LauncherWorkshopRegistry.Default().Load().Count);
    }
}
