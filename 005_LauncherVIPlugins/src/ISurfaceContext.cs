using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace LauncherVI.Plugins;

/// <summary>What the host hands a surface: brushes, localized text, settings and stage geometry.</summary>
public interface ISurfaceContext
{
    Brush Brush(string key);
    string Language { get; }
    string Text(string key);
    ILauncherInfo Launcher { get; }
    IPluginSettings Settings { get; }
    IPluginLog Log { get; }
    string DataDirectory { get; }
    /// <summary>
    /// The stage size, for placing surface content within the host's stage.
    /// </summary>
    double StageWidth { get; }
    double StageHeight { get; }
    IReadOnlyList<HostWidgetContribution> Widgets { get; }
    IReadOnlyList<HostMovableElement> Movables { get; }

    /// <summary>
    /// True enables shell interaction, and false disables it.
    /// </summary>
    void SetShellInteractive(bool enabled);
}
