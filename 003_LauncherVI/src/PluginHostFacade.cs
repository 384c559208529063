/*
 * Gives each plugin its own IPluginHost, scoped by its manifest id. Most services are created on
 * first access and cached for the facade's lifetime. They wrap either the bridge from
 * LauncherPluginServices or state held by the owning LauncherPluginHost. Capability checks need
 * both the manifest's declaration and the owner's allow switch. Refresh requests and commands are
 * run with their exceptions logged under this plugin instead of thrown back into plugin code.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using LauncherVI.Engine;
using LauncherVI.Plugins;
using Windows.Storage.Pickers;

namespace LauncherVI;

/// <summary>按插件的权限载下的能力门面。插件拿到的 Services 是这个。</summary>
internal sealed class PluginHostFacade : IPluginHost
{
    private readonly LauncherPluginServices _services;
    private readonly Dictionary<string, IPluginSettings> _settings;
    private readonly LauncherPluginHost _owner;
    private PluginThemeService? _theme;
    private PluginWindowService? _window;
    private PluginStorageService? _storage;
    private PluginSystemService? _system;
    private PluginRankBadgeService? _badges;
    private IFilePickerService? _files;
    private IPluginBus? _bus;

    internal PluginHostFacade(
        PluginManifest manifest, LauncherPluginServices services,
        Dictionary<string, IPluginSettings> settings, LauncherPluginHost owner)
    {
        Manifest = manifest;
        Log = new PluginLogger(manifest.Id);
        _services = services;
        _settings = settings;
        _owner = owner;
    }

    public PluginManifest Manifest { get; }
    public IPluginLog Log { get; }
    /// <summary>
    /// A new snapshot is built on every read.
    /// </summary>
    public ILauncherInfo Launcher => _services.Snapshot();
    /// <summary>
    /// The bridge is read at each use, so a lazily created service gets the bridge that is current
    /// at its first access.
    /// </summary>
    private IPluginHostBridge Bridge => _services.Bridge;
    public IHttpAccess Http => _owner.Http;
    public IHostWindowState Window => _window ??= new PluginWindowService(Bridge, _owner.Window);
    public IPluginAccount Account => _owner.Account;
    public IThemeService Theme => _theme ??= new PluginThemeService(Manifest, _owner, Bridge, SettingsFor());
    /// <summary>
    /// The cast holds because the Theme getter only ever stores a PluginThemeService.
    /// </summary>
    internal PluginThemeService ThemeService => (PluginThemeService)Theme;
    /// <summary>
    /// The write permission is passed as a bool when storage is first created, so a later change to
    /// AllowStorage doesn't reach the cached instance.
    /// </summary>
    public IStorageService Storage => _storage ??= new PluginStorageService(
        Manifest.Id, () => _owner.FolderFor(Manifest.Id), Manifest.HasCapability("storage.write") && _owner.AllowStorage);
    public ISystemService System => _system ??= new PluginSystemService(_services.ReadLoad);
    public ILauncherEvents Events => _services.Events;
    public IRankBadgeService Badges => _badges ??= new PluginRankBadgeService(Bridge);
    public IReadOnlyList<ModDefinition> Mods => _owner.ModsFor(Manifest.Id);
    public IFilePickerService Files => _files ??= new PluginFilePickerService(Bridge);
    public IPluginBus Bus => _bus ??= new PluginBusHandle(_owner.Bus, Manifest.Id);

    public void ShowNotice(string title, string detail)
        => Bridge.ShowNotice(title ?? string.Empty, detail ?? string.Empty);

    public void CopyToClipboard(string text) => Bridge.CopyText(text ?? string.Empty);

    public bool HasCapability(string capability)
    {
        // A capability the manifest doesn't declare is always denied. For example, storage.write
        // declared while AllowStorage is false yields false, and any other declared capability
        // yields true.
        if (!Manifest.HasCapability(capability)) return false;
        // 插件可以声明这些权限，但实际权力仍被宿主的授权开关限制。
        return capability switch
        {
            "theme.override" => _owner.AllowThemeOverrides,
            "mods.launch" => _owner.AllowMods,
            "storage.write" => _owner.AllowStorage,
            _ => true,
        };
    }

    internal event EventHandler<string>? RefreshRequested;

    public void RequestRefresh()
    {
        // Exceptions from handlers are logged here instead of reaching the plugin that asked for
        // the refresh.
        try { RefreshRequested?.Invoke(this, Manifest.Id); }
        catch (Exception ex) { Log.Error("RequestRefresh 处理失败", ex); }
    }

    /// <summary>执行本插件登记的命令。</summary>
    public void ExecuteCommand(string commandId)
    {
        // The plugin and its command are looked up by id on each call, ignoring case. A missing
        // plugin, a missing command, or a command with no Execute only logs a warning.
        var plugin = _owner.Plugins.FirstOrDefault(p =>
            string.Equals(p.Manifest.Id, Manifest.Id, StringComparison.OrdinalIgnoreCase));
        var command = plugin?.Commands.FirstOrDefault(c =>
            string.Equals(c.Id, commandId, StringComparison.OrdinalIgnoreCase));
        if (command?.Execute is null)
        {
            Log.Warn($"没有找到命令 {commandId}");
            return;
        }
        try { command.Execute(); }
        catch (Exception ex) { Log.Error($"命令 {commandId} 执行失败", ex); }
    }

    /// <summary>
    /// On the first request a settings store is created and put in the shared dictionary, so every
    /// later call for this id gets the same instance.
    /// </summary>
    internal IPluginSettings SettingsFor() => _settings.TryGetValue(Manifest.Id, out var s)
        ? s : _settings[Manifest.Id] = new PluginSettingsStore(Manifest.Id);
}

internal sealed class PluginLogger : IPluginLog
{
    private readonly string _pluginId;
    internal PluginLogger(string pluginId) => _pluginId = pluginId;

    public void Info(string message) => LauncherLog.Write("plugins", $"{_pluginId}：{message}");
    public void Warn(string message) => LauncherLog.Warn("plugins", $"{_pluginId}：{message}");
    /// <summary>
    /// The exception's full ToString, stack trace included, is appended after " :: ".
    /// </summary>
    public void Error(string message, Exception? error = null)
        => LauncherLog.Error("plugins", $"{_pluginId}：{message}" + (error is null ? "" : $" :: {error}"));
}
