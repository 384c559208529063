/*
 * Holds the runtime record for each plugin, its isolated assembly loading, and the shared JSON
 * options. LoadedPlugin keeps the manifest, state flags, the plugin's collectible load context and
 * every interface reference taken from plugin code. ReleaseReferences drops those references and
 * unloads the context. PluginLoadContext resolves a plugin's private dependencies from its own
 * dependency metadata. It defers the SDK assembly and the platform UI and runtime assemblies to
 * the default context, so host and plugin see the same types.
 */
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;
using LauncherVI.Engine;
using LauncherVI.Plugins;

namespace LauncherVI;

/// <summary>一个已装入的插件程序集。</summary>
internal sealed class LoadedPlugin
{
    internal string Error { get; set; } = string.Empty;

    internal LoadedPlugin(PluginManifest manifest, string folder, bool isBuiltIn = false)
    {
        Manifest = manifest;
        Folder = folder;
        IsBuiltIn = isBuiltIn;
    }

    internal PluginManifest Manifest { get; }
    internal string Folder { get; }
    internal bool IsBuiltIn { get; }
    internal bool Enabled { get; set; }

    internal bool UserDisabled { get; set; }
    internal int Failures { get; set; }

    /// <summary>它自己的加载上下文，装着它的程序集和它的私有依赖。</summary>
    internal AssemblyLoadContext? Context { get; set; }
    internal ILauncherPlugin? Instance { get; set; }
    internal ISurfaceProvider? SurfaceProvider { get; set; }
    internal IOverlaySurfaceProvider? OverlayProvider { get; set; }
    internal IModProvider? ModProvider { get; set; }
    internal ILaunchObserver? LaunchObserver { get; set; }
    internal PluginThemeService? Theme { get; set; }

    internal List<WidgetDescriptor> CodeWidgets { get; } = new();
    internal List<DeclarativeWidget> DeclarativeWidgets { get; } = new();
    internal List<PluginCommand> Commands { get; } = new();

    /// <summary>释放对插件代码的引用，关掉它的加载上下文。</summary>
    internal void ReleaseReferences()
    {
        // Shutdown runs first, while the instance is still referenced, and its exceptions are
        // swallowed so the rest of the cleanup still runs.
        try { Instance?.Shutdown(); }
        catch (Exception) { }

        // Every reference into plugin code, the lists included, is cleared, because live
        // references keep a collectible context from being collected after Unload.
        Instance = null;
        SurfaceProvider = null;
        OverlayProvider = null;
        ModProvider = null;
        LaunchObserver = null;
        Theme = null;
        CodeWidgets.Clear();
        DeclarativeWidgets.Clear();
        Commands.Clear();

        // Only a collectible context is unloaded and set to null; a non-collectible one stays
        // assigned.
        if (Context is { IsCollectible: true } collectible)
        {
            collectible.Unload();
            Context = null;
        }
    }
}

/// <summary>每个插件一套加载上下文。这里共享宿主和SDK，其余按插件自己的依赖解析。</summary>
internal sealed class PluginLoadContext : AssemblyLoadContext
{
    private readonly AssemblyDependencyResolver _resolver;

    // 宿主自己的程序集一律取自默认上下文。
    private static readonly string[] SharedPrefixes =
    [
        "Microsoft.WinUI", "Microsoft.UI.", "Microsoft.WindowsAppSDK",
        "Microsoft.Windows.SDK.NET", "Microsoft.Windows.SDK.BuildTools",
        "Microsoft.Web.WebView2",
        "WinRT.Runtime", "Microsoft.InteractiveExperiences", "WinRT.Interop",
    ];

    /// <summary>
    /// The context is named after the plugin's file name and is collectible, which is what lets
    /// ReleaseReferences unload it.
    /// </summary>
    internal PluginLoadContext(string pluginAssemblyPath)
        : base("plugin:" + Path.GetFileNameWithoutExtension(pluginAssemblyPath), isCollectible: true)
    {
        _resolver = new AssemblyDependencyResolver(pluginAssemblyPath);
    }

    protected override Assembly? Load(AssemblyName assemblyName)
    {
        if (MustShareWithHost(assemblyName.Name)) return null;   // 让默认上下文去解析

        // If the plugin's dependency metadata doesn't list the assembly, this returns null, and
        // resolution falls back to the default context.
        string? path = _resolver.ResolveAssemblyToPath(assemblyName);
        return path is null ? null : LoadFromAssemblyPath(path);
    }

    private static bool MustShareWithHost(string? name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        // The SDK assembly that defines ILauncherPlugin is matched by exact name, ignoring case,
        // so plugin types implement the host's own interface types and casts succeed.
        if (string.Equals(name, typeof(ILauncherPlugin).Assembly.GetName().Name, StringComparison.OrdinalIgnoreCase)) return true;
        // This is a case-insensitive prefix match, so for example "Microsoft.UI.Xaml" matches
        // "Microsoft.UI." and is shared.
        foreach (string prefix in SharedPrefixes)
            if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    protected override nint LoadUnmanagedDll(string unmanagedDllName)
    {
        string? path = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
        // Returning nint.Zero leaves the native library to the runtime's default probing.
        return path is null ? nint.Zero : LoadUnmanagedDllFromPath(path);
    }
}

internal static class PluginJson
{
    /// <summary>
    /// Web defaults give camelCase names. Reading skips comments and allows trailing commas, and
    /// writing leaves out null properties.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };
}
