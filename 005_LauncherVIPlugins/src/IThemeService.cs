using Windows.UI;

namespace LauncherVI.Plugins;

/// <summary>Theme access for one host.</summary>
public interface IThemeService
{
    /// <summary>The launcher's effective palette.</summary>
    ThemeSnapshot Current { get; }

    /// <summary>
    /// Subscribe so that content built from Current can repaint, since colours read once and cached
    /// go stale. OverrideBrush returns a bool, so check it; a key outside OverridableBrushKeys need
    /// not take effect.
    /// </summary>
    event EventHandler<ThemeChangedEventArgs>? Changed;

    /// <summary>Installed theme packs.</summary>
    IReadOnlyList<ThemePackInfo> Packs { get; }

    /// <summary>Switch to an installed pack.</summary>
    bool ActivateThemePack(string themePackId);

    /// <summary>Install a theme pack archive.</summary>
    Task<ThemePackInfo> InstallThemePackAsync(string archivePath);

    /// <summary>Remove an installed pack.</summary>
    bool UninstallThemePack(string themePackId);

    /// <summary>The brush keys that can be overridden.</summary>
    IReadOnlyList<string> OverridableBrushKeys { get; }

    /// <summary>Override one brush over the active theme.</summary>
    bool OverrideBrush(string brushKey, Color color);

    /// <summary>Drop one override.</summary>
    bool ClearBrushOverride(string brushKey);

    /// <summary>Drop every override in one call.</summary>
    void ClearBrushOverrides();

    /// <summary>The overrides currently set.</summary>
    IReadOnlyDictionary<string, Color> BrushOverrides { get; }
}
