using LauncherVI.Engine;
using LauncherVI.Plugins;
using Windows.UI;

namespace LauncherVI;

/// <summary>The palette brushes a plugin may recolour: the keys MainWindow's theme snapshot carries.</summary>
internal static class PluginPaletteKeys
{
    internal static readonly IReadOnlyList<string> All =
    [
        "SurfaceBrush", "LineBrush", "TextBrush", "MutedBrush",
        "AccentBrush", "AccentLabelBrush", "BadgeBrush", "BadgeLabelBrush",
        "FocusBrush", "FocusHaloBrush", "GreetingAccentBrush", "GreetingOnlineBrush",
        "BackgroundBrush", "TitleBrush", "AccentStrongBrush", "AccentSoftBrush",
    ];

    private static readonly HashSet<string> Lookup = new(All, StringComparer.OrdinalIgnoreCase);

    internal static bool IsOverridable(string brushKey) => !string.IsNullOrEmpty(brushKey) && Lookup.Contains(brushKey);
}

/// <summary>
/// One plugin's theme access. Reads and theme packs go through the bridge; brush overrides go
/// through the host, which keeps them first come first served and stores them in the plugin's
/// settings.
/// </summary>
internal sealed class PluginThemeService : IThemeService
{
    private readonly PluginManifest _manifest;
    private readonly LauncherPluginHost _host;
    private readonly IPluginHostBridge _bridge;
    private readonly IPluginSettings _settings;

    internal PluginThemeService(PluginManifest manifest, LauncherPluginHost host, IPluginHostBridge bridge, IPluginSettings settings)
    {
        _manifest = manifest;
        _host = host;
        _bridge = bridge;
        _settings = settings;
    }

    public ThemeSnapshot Current => _bridge.SnapshotTheme();

    public event EventHandler<ThemeChangedEventArgs>? Changed;

    /// <summary>Called by the host after the launcher repainted. A throwing handler is logged, never rethrown.</summary>
    internal void RaiseChanged()
    {
        var handler = Changed;
        if (handler is null)
        {
            return;
        }
        try
        {
            handler(this, new ThemeChangedEventArgs(Current));
        }
        catch (Exception error)
        {
            LauncherLog.Write("plugins", _manifest.Id + "：主题变更回调失败 —— " + error.Message);
        }
    }

    public IReadOnlyList<ThemePackInfo> Packs => _bridge.ThemePacks();

    public bool ActivateThemePack(string themePackId) => _bridge.ActivateThemePack(themePackId ?? string.Empty);

    public async Task<ThemePackInfo> InstallThemePackAsync(string archivePath)
        => await _bridge.InstallThemePackAsync(archivePath ?? string.Empty).ConfigureAwait(false)
           ?? throw new InvalidOperationException("主题包安装失败：" + archivePath);

    public bool UninstallThemePack(string themePackId) => _bridge.UninstallThemePack(themePackId ?? string.Empty);

    public IReadOnlyList<string> OverridableBrushKeys => PluginPaletteKeys.All;

    public bool OverrideBrush(string brushKey, Color color)
    {
        if (!_host.CanThemeOverride(_manifest, out var reason))
        {
            LauncherLog.Write("plugins", _manifest.Id + "：不能改写画笔 —— " + reason);
            return false;
        }
        if (!PluginPaletteKeys.IsOverridable(brushKey))
        {
            return false;
        }
        _host.SetBrushOverride(_manifest.Id, brushKey, color, _settings);
        // False when another plugin already holds the brush.
        return _host.OverridesOf(_manifest.Id).ContainsKey(brushKey);
    }

    public bool ClearBrushOverride(string brushKey)
        => !string.IsNullOrEmpty(brushKey) && _host.ClearBrushOverride(_manifest.Id, brushKey, _settings);

    public void ClearBrushOverrides() => _host.ClearBrushOverrides(_manifest.Id, _settings);

    public IReadOnlyDictionary<string, Color> BrushOverrides => _host.OverridesOf(_manifest.Id);
}
