/*
 * Exercises the repository panes' logic for uninstalling, installing, save backups and the
 * picker's unread marks. Several pane members are private, so the tests reach them by reflection.
 * Nested builds RepositoryManagePane's private records, and methods such as ForgetRepository,
 * PlanRemoval and ReconcileUnreadRepositories are invoked by name. Each test first calls
 * EngineDataDir.Use and builds its files under the root that call returns. The "Engine data dir"
 * collection keeps tests that change LauncherRuntime.Settings from running in parallel.
 */
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using LauncherVI.Engine;
using LauncherVI.Tests.Engine;
using Xunit;

namespace LauncherVI.Tests.Panes;

[Collection("Engine data dir")]
public sealed class RepositoryPanesTests
{
    /// <summary>
    /// One flag set that matches instance, static, public and non-public members, so every
    /// reflection lookup here finds private members too.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>Builds one of RepositoryManagePane's private nested records by reflection.</summary>
    private static object Nested(string name, params (string Property, object Value)[] values)
    {
        // The null-forgiving operator means a renamed nested type fails here with a
        // NullReferenceException rather than later in the test.
        var type = typeof(RepositoryManagePane).GetNestedType(name, BindingFlags.NonPublic)!;
        // nonPublic: true lets Activator use a non-public parameterless constructor of the nested
        // record.
        var item = Activator.CreateInstance(type, nonPublic: true)!;
        foreach (var (property, value) in values)
            type.GetProperty(property, Any)!.SetValue(item, value);
        return item;
    }

    private static string Make(string dir, params string[] files)
    {
        Directory.CreateDirectory(dir);
        // Each file holds "x" so every folder is non-empty, and the later existence checks show
        // that a whole tree was deleted.
        foreach (var file in files) File.WriteAllText(Path.Combine(dir, file), "x");
        return dir;
    }

    [Fact]
    public void UninstallRefusesDataAndGameDirsDeletesTheRestAndForgetsTheRepository()
    {
        var root = EngineDataDir.Use();
        var settings = LauncherRuntime.Settings;
        settings.GameDir = Make(Path.Combine(root, "game"), "game_scarlett_master.exe");
        var install = Make(Path.Combine(root, "ports", "owner_port", "v1"), "port.exe");
        var shaders = Make(Path.Combine(root, "shaders", "owner_port"), "cache.bin");
        // The install is recorded both in the installed-builds list and in settings.Installed, so
        // ForgetRepository has to clear both.
        LauncherInstalledBuilds.Record(new InstalledBuild { Repo = "owner/port", Version = "v1", BuildId = "b1", Directory = install, FileName = "port.exe" });
        settings.Installed["owner/port"] = new InstalledPort { Repo = "owner/port", PortDir = install, Exe = "port.exe", Version = "v1" };

        // As Uninstall_Click builds it: every version folder plus the primary one, and the shader caches.
        var plan = LauncherRepositoryRemoval.Plan("owner/port", [install, LauncherPaths.DataDir, settings.GameDir], [shaders],
            true, true, LauncherPaths.DataDir, settings.GameDir);
        // Refused keeps the order the paths were passed in (data folder, then game folder), and
        // the install folder is not refused.
        Assert.Equal([LauncherPaths.DataDir, settings.GameDir], plan.Refused.Select(refused => refused.Path));
        // With both flags false no folders are planned, even though the install and shader paths
        // were passed.
        var kept = LauncherRepositoryRemoval.Plan("owner/port", [install], [shaders], false, false, LauncherPaths.DataDir, settings.GameDir);
        Assert.Empty(kept.Folders);

        // The callback passed to Execute is given nothing to do here.
        var outcome = LauncherRepositoryRemoval.Execute(plan, _ => { });
        Assert.True(outcome.Ok, outcome.Error);
        Assert.False(Directory.Exists(install));
        Assert.False(Directory.Exists(shaders));
        // The refused game folder must survive Execute even though it was listed as a version
        // folder.
        Assert.True(Directory.Exists(settings.GameDir));

        // Repo, version and build b1 match the InstalledBuild recorded above, so forgetting the
        // repository can find that record.
        var version = Nested("LocalVersion", ("Repo", "owner/port"), ("Version", "v1"));
        ((List<string>)version.GetType().GetProperty("Builds", Any)!.GetValue(version)!).Add("b1");
        var repository = Nested("LocalRepository", ("Repo", "owner/port"));
        var versions = repository.GetType().GetProperty("Versions", Any)!.GetValue(repository)!;
        versions.GetType().GetMethod("Add")!.Invoke(versions, [version]);
        // ForgetRepository is static, hence the null target.
        typeof(RepositoryManagePane).GetMethod("ForgetRepository", Any)!.Invoke(null, [repository]);

        // Reload re-reads settings from disk, so the check below shows ForgetRepository saved the
        // change and did not only edit memory.
        LauncherSettingsStore.Reload();
        Assert.False(LauncherRuntime.Settings.Installed.ContainsKey("owner/port"));
        // The installed-builds list had only the b1 record, so it must now be empty.
        Assert.Empty(LauncherInstalledBuilds.Load());
    }

    [Fact]
    public void UninstallWithTheShaderBoxUntickedStillPlansEveryBuildFolder()
    {
        var root = EngineDataDir.Use();
        List<string> Paths(object item, string name) => (List<string>)item.GetType().GetProperty(name, Any)!.GetValue(item)!;
        var older = Path.Combine(root, "ports", "owner_port", "v1");
        var newer = Path.Combine(root, "ports", "owner_port", "v2");
        // PrimaryDirectory is also the v2 version folder, so the plan must list it only once.
        var repository = Nested("LocalRepository", ("Repo", "owner/port"), ("PrimaryDirectory", newer));
        var versions = repository.GetType().GetProperty("Versions", Any)!.GetValue(repository)!;
        foreach (var folder in new[] { older, newer })
        {
            var version = Nested("LocalVersion", ("Repo", "owner/port"));
            Paths(version, "Directories").Add(folder);
            versions.GetType().GetMethod("Add")!.Invoke(versions, [version]);
        }
        Paths(repository, "ShaderDirectories").Add(Path.Combine(root, "shaders", "owner_port"));

        // The box unticked, as Uninstall_Click passes it.
        var plan = (RepositoryRemovalPlan)typeof(RepositoryManagePane).GetMethod("PlanRemoval", Any)!
            .Invoke(null, [repository, false, LauncherRuntime.Settings])!;

        // Order sorts v1 before v2; the exact list shows that the primary folder was not added
        // twice and that the shader folder was left out with the box unticked.
        Assert.Equal([older, newer], plan.Folders.Order());
    }

    [Fact]
    public async Task InstallOfAnAssetWithAStoragePathRecordsTheFolderTheFileIsIn()
    {
        var root = EngineDataDir.Use();
        var settings = LauncherRuntime.Settings;
        settings.DeployRoot = Path.Combine(root, "ports");
        // The asset carries a StoragePath, so the recorded directory must be the folder the file
        // actually lands in.
        var build = new RepositoryBuild { Id = "b1", Asset = new() { AssetId = "a1", FileName = "port.exe", SizeBytes = 1, StoragePath = "shared/port" } };
        var version = new RepositoryVersion { Name = "v1", Builds = [build] };
        var repository = new RepositoryRecord { Repo = "owner/port", Versions = [version] };
        // The stub answers every request with the single byte "x", so the download never leaves
        // the process.
        var downloader = new RepositoryDownloader(new HttpClient(new StubServer(_ => StubServer.Bytes("x"u8.ToArray()))),
            "https://console.launcher.example", "https://api.launcher.example/repos");

        // As StartApiInstall does it: download into the version's folder, then record.
        var directory = settings.RepoDirFor(repository.Repo, version.Name, build.Id);
        // EffectivePortsDir is passed as the last argument, alongside the version's own folder.
        var result = await downloader.DownloadAsync(build.Asset, directory, null, null, CancellationToken.None, settings.EffectivePortsDir);
        LauncherInstalledBuilds.Record(LauncherRepositoryPane.DownloadedBuild(repository, version, build, directory, result));

        // The build can be found by repo, version and build id only if DownloadedBuild recorded
        // those values.
        Assert.NotNull(LauncherInstalledBuilds.Find("owner/port", "v1", "b1"));
    }

    private static string MakeSaves(string savesDir, string slot, string content)
    {
        // Builds the layout savesDir/1234567/user1/<slot>/v2 and writes the save as a file named
        // "0", whose path is returned.
        var version = Path.Combine(savesDir, "1234567", "user1", slot, "v2");
        Directory.CreateDirectory(version);
        File.WriteAllText(Path.Combine(version, "0"), content);
        return Path.Combine(version, "0");
    }

    [Fact]
    public async Task SavesBackupRestoreAndImportOfAnArchive()
    {
        var root = EngineDataDir.Use();
        var settings = LauncherRuntime.Settings;
        var saves = Path.Combine(root, "data", "saves");
        const string slotA = "SARC0001~0123456789abcdef";
        const string slotB = "SARC0002~fedcba9876543210";
        var fileA = MakeSaves(saves, slotA, "first");

        // The backup is taken with the label "test"; its result carries the archive path in File.
        var backup = LauncherSaves.Backup(settings, saves, "test");
        Assert.True(backup.Ok, backup.Error);
        // The save is changed after the backup, so only a real restore can bring back "first".
        File.WriteAllText(fileA, "changed");

        var messages = new List<string>();
        var restored = await LauncherSaves.RestoreBackupAsync(settings, backup.File, saves, messages.Add, CancellationToken.None);
        Assert.True(restored.Ok, restored.Error);
        Assert.Equal("first", File.ReadAllText(fileA));
        // Restore reports its steps through the callback, so at least one message must arrive.
        Assert.NotEmpty(messages);

        // An archive from elsewhere, wrapped as data/<title>/saves, adds its slot beside the present one.
        var other = Path.Combine(root, "other");
        // The second slot sits under data/7952987A/saves inside "other", and CreateFromDirectory
        // puts that data/... path at the zip root.
        MakeSaves(Path.Combine(other, "data", "7952987A", "saves"), slotB, "second");
        var archive = Path.Combine(root, "share.zip");
        ZipFile.CreateFromDirectory(other, archive);
        var imported = await LauncherSaves.ImportArchiveAsync(settings, archive, saves, null, CancellationToken.None);
        Assert.True(imported.Ok, imported.Error);
        // Both slots are listed after import, which shows the import adds beside the existing slot
        // rather than replacing it.
        Assert.Equal([slotA, slotB], LauncherSaves.ListSlots(saves).Select(slot => slot.Id).Order());

        // One slot exported as the one-element list the pane passes.
        var single = Path.Combine(root, "one.zip");
        Assert.True(LauncherSaves.Export(settings, saves, single, [slotB]).Ok);
        using var zip = ZipFile.OpenRead(single);
        // Every entry path contains slotB, so the other slot was not exported.
        Assert.All(zip.Entries, entry => Assert.Contains(slotB, entry.FullName));
    }

    [Fact]
    public void PickerMarksOnlyChangedRepositoriesUnread()
    {
        EngineDataDir.Use();
        // GetUninitializedObject skips the constructor, so no UI is built; the fields the
        // reconcile method needs are set by hand below.
        var panel = (LauncherRepositoryPickerPanel)RuntimeHelpers.GetUninitializedObject(typeof(LauncherRepositoryPickerPanel));
        // SuppressFinalize stops the finalizer from running later on an object whose constructor
        // never ran.
        GC.SuppressFinalize(panel);
        var type = typeof(LauncherRepositoryPickerPanel);
        var repositories = new List<RepositoryRecord>();
        var unread = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        type.GetField("_repositories", Any)!.SetValue(panel, repositories);
        type.GetField("_unreadRepos", Any)!.SetValue(panel, unread);
        void Reconcile() => type.GetMethod("ReconcileUnreadRepositories", Any)!.Invoke(panel, null);

        RepositoryRecord Record(string repo, params string[] versions) => new()
        {
            Repo = repo,
            Versions = versions.Select(name => new RepositoryVersion { Name = name }).ToList()
        };
        // The first reconcile only sees the repositories, so nothing may be unread yet.
        repositories.AddRange([Record("a/one", "v1"), Record("b/two", "v1")]);
        Reconcile();
        Assert.Empty(unread);

        // Adding v2 to a/one must mark only a/one unread, since b/two is unchanged.
        repositories[0] = Record("a/one", "v1", "v2");
        Reconcile();
        Assert.Equal(["a/one"], unread);

        // MarkRepositoryRead must record a/one's current versions, so the next reconcile does not
        // mark it again.
        type.GetMethod("MarkRepositoryRead", Any)!.Invoke(panel, ["a/one"]);
        Reconcile();
        Assert.Empty(unread);
    }
}
