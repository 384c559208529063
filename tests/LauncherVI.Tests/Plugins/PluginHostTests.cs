/*
 * Tests the plugin host from discovery to unloading. It covers manifests in folders under the user
 * plugin root, the persisted enable choice, contract version checks, an assembly plugin's
 * services, bus and unload, and the limits on mod file actions and plugin storage. Each test
 * writes plugin folders, then creates a host with NewHost and calls Start to scan them. NewHost
 * reports zh-CN, and the Chinese log lines the tests assert come from that host.
 */
using System.Runtime.CompilerServices;
using LauncherVI.Engine;
using LauncherVI.Plugins;
using LauncherVI.Tests.Engine;
using Xunit;

namespace LauncherVI.Tests.Plugins;

[Collection("Engine data dir")]
public sealed class PluginHostTests
{
    /// <summary>
    /// The first delegate gives the language "zh-CN"; the second returns an empty string.
    /// </summary>
    private static LauncherPluginHost NewHost()
        => new(new LauncherPluginServices(() => "zh-CN", () => string.Empty));

    private static string WritePlugin(string folderName, string manifestJson)
    {
        var folder = Path.Combine(LauncherPluginHost.UserPluginRoot(), folderName);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, PluginContract.ManifestFileName), manifestJson);
        return folder;
    }

    private static LoadedPlugin? Find(LauncherPluginHost host, string id)
        => host.Plugins.FirstOrDefault(p => p.Manifest.Id == id);

    [Fact]
    public void DeclarativePluginStartsDisabledOnFirstRunKeepsTheEnabledChoiceAndShowsItsWidgetsOnlyWhenEnabled()
    {
        EngineDataDir.Use();
        // Two widgets are declared; only the first has a preferred width and a text body.
        WritePlugin("clock", """
            { "id": "test.clock", "contractVersion": 6, "widgets": [
              { "id": "now", "title": "Clock", "preferredWidth": 2, "body": { "kind": "text", "text": "12:00" } },
              { "id": "date", "title": "Date" } ] }
            """);
        // Contract version 5 against host version 6 must be rejected and logged, not loaded.
        WritePlugin("old", """{ "id": "test.old", "contractVersion": 5 }""");

        var host = NewHost();
        host.Start();

        // With no disabled list yet this is a first run, so the declarative plugin starts
        // disabled.
        Assert.False(Find(host, "test.clock")!.Enabled);
        // A disabled plugin contributes no widgets.
        Assert.Empty(host.AllWidgets());
        Assert.Null(Find(host, "test.old"));
        Assert.Contains("插件接口版本 5 与宿主 6 不符", File.ReadAllText(LauncherPaths.LogFile));
        // SetEnabled returns true, and its choice is persisted, as the restarted host shows.
        Assert.True(host.SetEnabled("test.clock", true));
        // What MainWindow.PluginWidgets and the settings widget list read.
        var widgets = host.AllWidgets().Select(entry => entry.Widget).ToList();
        Assert.Equal(["now", "date"], widgets.Select(widget => widget.Id));
        // preferredWidth comes back as the double 2.0.
        Assert.Equal(("Clock", 2.0, "12:00"), (widgets[0].Title, widgets[0].PreferredWidth, widgets[0].Body?.Text));

        // A second host must read the saved enabled choice rather than treating this as a first
        // run.
        var restarted = NewHost();
        restarted.Start();
        Assert.True(Find(restarted, "test.clock")!.Enabled);
    }

    [Fact]
    public void AssemblyPluginInitializesWithWorkingServicesAndUnloads()
    {
        EngineDataDir.Use();
        // An existing disabled list means this is not a first run, so a default-enabled plugin loads.
        File.WriteAllText(Path.Combine(LauncherPaths.DataDir, "plugins-disabled.json"), "[]");
        // net.raw is not a known capability; it is logged and the plugin still loads.
        var folder = WritePlugin("echo", """
            { "id": "test.echo", "contractVersion": 6, "defaultEnabled": true,
              "entryAssembly": "LauncherVI.TestPlugin.dll",
              "capabilities": [ "storage.write", "theme.override", "net.raw" ] }
            """);
        // The test plugin assembly is copied from the test output into the plugin folder named by
        // entryAssembly.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "LauncherVI.TestPlugin.dll"), Path.Combine(folder, "LauncherVI.TestPlugin.dll"));

        var host = NewHost();
        host.Start();

        var plugin = Find(host, "test.echo")!;
        Assert.Equal(string.Empty, plugin.Error);
        Assert.True(plugin.Enabled);
        // initialized.txt holding the plugin id shows that initialization ran with working file
        // services.
        Assert.Equal("test.echo", File.ReadAllText(Path.Combine(folder, "initialized.txt")));
        // The theme.override grant lets the plugin override AccentBrush; this colour is what it
        // set.
        Assert.Equal(Windows.UI.Color.FromArgb(255, 0x33, 0x66, 0xCC), host.BrushOverrideFor("AccentBrush"));
        Assert.Contains("未知能力 net.raw", File.ReadAllText(LauncherPaths.LogFile));
        var replies = new List<string>();
        // The probe publishes "ping" on the host bus, and the plugin answers on "pong" with "!"
        // appended.
        var bus = new PluginBusHandle(host.Bus, "test.probe");
        // Disposing the subscription at the end of the using block removes the handler once the
        // reply has been checked.
        using (bus.Subscribe("pong", (_, payload) => replies.Add(payload)))
        {
            bus.Publish("ping", "hi");
        }
        Assert.Equal(["hi!"], replies);

        var context = WeakContext(plugin);
        Assert.True(context.IsAlive);
        Assert.True(host.SetEnabled("test.echo", false));
        // A collectible context needs several collections and finalizer passes to unload, so this
        // tries up to 20 times.
        for (var i = 0; i < 20 && context.IsAlive; i++)
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
        Assert.False(context.IsAlive);
        // shutdown.txt shows the plugin's shutdown ran when it was disabled.
        Assert.True(File.Exists(Path.Combine(folder, "shutdown.txt")));
    }

    [Fact]
    public void TheBuiltDanmakuPluginLoadsAsAnOverlay()
    {
        EngineDataDir.Use();
        // An empty disabled list means this is not a first run, so the plugin may load enabled.
        File.WriteAllText(Path.Combine(LauncherPaths.DataDir, "plugins-disabled.json"), "[]");
        // Walks up to the solution folder to read the real danmaku plugin.json.
        var repo = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(repo.FullName, "LauncherVI.sln"))) repo = repo.Parent!;
        var folder = WritePlugin("danmaku", File.ReadAllText(Path.Combine(repo.FullName, "001_LauncherVDanmaku", "plugin.json")));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "LauncherV.Danmaku.dll"), Path.Combine(folder, "LauncherV.Danmaku.dll"));

        var host = NewHost();
        host.Start();

        var plugin = Find(host, "com.launcher.danmaku")!;
        Assert.Equal(string.Empty, plugin.Error);
        Assert.True(plugin.Enabled);
        Assert.NotNull(plugin.OverlayProvider);
        // Shutdown stops the plugin before the test ends.
        host.Shutdown();
    }

    /// <summary>
    /// NoInlining keeps the plugin context out of this test's locals, so only the weak reference
    /// remains and the collections can free it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static WeakReference WeakContext(LoadedPlugin plugin) => new(plugin.Context);

    [Fact]
    public void ModFileActionOutsideTheGameDirectoryIsRefused()
    {
        var dir = EngineDataDir.Use();
        var game = Directory.CreateDirectory(Path.Combine(dir, "game")).FullName;
        var source = Path.Combine(dir, "mod.dll");
        File.WriteAllText(source, "x");

        // ../game2 leaves the game folder, so the copy is refused with a message that begins
        // 拒绝越界写入.
        var refused = LauncherPluginHost.ApplyModFileAction(game,
            new ModFileAction { Kind = ModFileActionKind.Copy, RelativeTarget = "../game2/mod.dll", SourcePath = source });
        var copied = LauncherPluginHost.ApplyModFileAction(game,
            new ModFileAction { Kind = ModFileActionKind.Copy, RelativeTarget = "mods/mod.dll", SourcePath = source });

        Assert.StartsWith("拒绝越界写入", refused);
        // The refused action must not create anything outside the game folder.
        Assert.False(Directory.Exists(Path.Combine(dir, "game2")));
        // A successful action returns an empty string and creates the mods subfolder.
        Assert.Equal(string.Empty, copied);
        Assert.True(File.Exists(Path.Combine(game, "mods", "mod.dll")));
    }

    [Fact]
    public void StorageStaysInsideThePluginFolderAndWritesOnlyWithTheGrant()
    {
        var dir = EngineDataDir.Use();
        var folder = Directory.CreateDirectory(Path.Combine(dir, "plugins", "notes")).FullName;
        // canWrite decides whether writes are allowed; reads work either way.
        var granted = new PluginStorageService("test.notes", () => folder, canWrite: true);
        var readOnly = new PluginStorageService("test.notes", () => folder, canWrite: false);

        Assert.True(granted.TryWriteText("a/b.txt", "x"));
        Assert.True(readOnly.TryReadText("a/b.txt", out var text));
        Assert.Equal("x", text);
        Assert.False(readOnly.TryWriteText("c.txt", "y"));
        // Even with write granted, a path that leaves the plugin folder is refused, and Resolve
        // throws ArgumentException for it.
        Assert.False(granted.TryWriteText("../escape.txt", "y"));
        Assert.False(File.Exists(Path.Combine(dir, "plugins", "escape.txt")));
        Assert.Throws<ArgumentException>(() => granted.Resolve("../escape.txt"));
    }
}
