using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace LauncherVI.Plugins;

/// <summary>What the host hands an overlay: brushes, text, settings, the stage geometry and a few requests.</summary>
public interface IOverlayContext
{
    Brush? Brush(string key);
    string Text(string key);
    string Language { get; }
    ILauncherInfo Launcher { get; }
    IPluginSettings Settings { get; }
    IPluginLog Log { get; }
    string DataDirectory { get; }

    /// <summary>The overlay's size and the anchor (picker and control panel) inside it.</summary>
    double Width { get; }
    double Height { get; }
    Rect AnchorRect { get; }
    IHostWindowState Window { get; }

    /// <summary>Raised after Width, Height and AnchorRect hold the new values.</summary>
    event EventHandler<OverlayGeometryChangedEventArgs>? GeometryChanged;

    void SetHitTestVisible(bool visible);
    void SetOverlayVisible(bool visible);
    void PlaySound(string actionId);

    /// <summary>A short message the host shows briefly over the launcher.</summary>
    void ShowToast(string text);
}

public sealed class OverlayGeometryChangedEventArgs : EventArgs
{
    public double Width { get; init; }
    public double Height { get; init; }
    public double RasterScale { get; init; }
    public Rect AnchorRect { get; init; }
}
