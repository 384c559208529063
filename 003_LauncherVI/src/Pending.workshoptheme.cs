// pending: minimal versions of other areas' types that the workshop/theme files need to compile.
// Drop each one when its owner's real version lands at merge.
using LauncherVI.Engine;
using LauncherVI.Plugins;

namespace LauncherVI;

// pending: owned by pluginhost (LauncherPluginHost.cs / PluginHost.cs)
internal sealed class LauncherPluginHost
{
    private readonly List<LoadedPlugin> _plugins = [];

    internal IReadOnlyList<LoadedPlugin> Plugins => _plugins;

    internal static string UserPluginRoot() => Path.Combine(LauncherPaths.DataDir, "plugins");

    internal List<LoadedPlugin> ScanForNew(bool initiallyDisabled = false) => [];

    internal (bool ok, string message) Remove(string pluginId) => (false, "没有找到插件");
}

// pending: owned by pluginhost (PluginHost.cs)
internal sealed class LoadedPlugin
{
    internal LoadedPlugin(PluginManifest manifest, string folder, bool isBuiltIn = false)
    {
        Manifest = manifest;
        Folder = folder;
        IsBuiltIn = isBuiltIn;
    }

    internal PluginManifest Manifest { get; }
    internal string Folder { get; }
    internal bool IsBuiltIn { get; }
}

// pending: owned by pluginhost
internal enum PluginPathKind
{
    File,
    Folder,
}

// pending: owned by widgets (LauncherTelemetryClient.cs)
internal static class LauncherTelemetryClient
{
    internal static string MachineHash => string.Empty;
}

// pending: owned by startup (App.xaml.cs)
public partial class App
{
    internal static nint MainWindowHandle() => nint.Zero;
}
