using System.Net.Http;

namespace LauncherVI.Plugins;

/// <summary>What the core offers one plugin.</summary>
public interface IPluginHost
{
    PluginManifest Manifest { get; }
    /// <summary>
    /// The log is per plugin, so messages are tied to this plugin.
    /// </summary>
    IPluginLog Log { get; }
    ILauncherInfo Launcher { get; }
    IHttpAccess Http { get; }
    IHostWindowState Window { get; }
    IPluginAccount Account { get; }
    IThemeService Theme { get; }
    IStorageService Storage { get; }
    /// <summary>
    /// Inside an implementing class, this member hides the System namespace. Qualify it with
    /// global:: there.
    /// </summary>
    ISystemService System { get; }
    ILauncherEvents Events { get; }
    IRankBadgeService Badges { get; }
    /// <summary>
    /// This is a read-only list; a plugin contributes mods through IModProvider instead.
    /// </summary>
    IReadOnlyList<ModDefinition> Mods { get; }

    /// <summary>Ask the core to repaint the launcher after this plugin changed what it contributes.</summary>
    void RequestRefresh();

    /// <summary>Run one of the plugin's own commands.</summary>
    void ExecuteCommand(string commandId);

    /// <summary>Ask whether this plugin holds a capability.</summary>
    bool HasCapability(string capability);

    /// <summary>Popup over the launcher.</summary>
    void ShowNotice(string title, string detail);

    /// <summary>Put text on the clipboard.</summary>
    void CopyToClipboard(string text);

    /// <summary>Native file/folder pickers.</summary>
    IFilePickerService Files { get; }

    /// <summary>Loosely typed shared channel between plugins.</summary>
    IPluginBus Bus { get; }
}
