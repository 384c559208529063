/*
 * Provides the two contexts the host hands to plugins: one for a stage surface whose size is fixed
 * at construction, and one for an overlay whose geometry the host pushes in later. Both resolve
 * brushes and text through host delegates given at construction. Plugin requests for shell
 * interactivity, hit testing, visibility, sounds and toasts go to init-only host callbacks and are
 * dropped when no callback is set. The overlay raises GeometryChanged only when its size or anchor
 * moves by at least half a unit.
 */
using LauncherVI.Plugins;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace LauncherVI;

/// <summary>一个插件舞台表面的上下文。尺寸由宿主设置。</summary>
internal sealed class PluginSurfaceContext : ISurfaceContext
{
    private readonly Func<string, Brush?> _brush;
    private readonly Func<string, string> _text;
    /// <summary>
    /// Widgets and Movables call these delegates on every read, so each access returns whatever
    /// lists the host supplies at that moment.
    /// </summary>
    private readonly Func<IReadOnlyList<HostWidgetContribution>> _widgets;
    private readonly Func<IReadOnlyList<HostMovableElement>> _movables;

    internal PluginSurfaceContext(
        Func<string, Brush?> brush, Func<string, string> text, string language,
        ILauncherInfo launcher, IPluginSettings settings, IPluginLog log,
        string dataDirectory, double stageWidth, double stageHeight,
        Func<IReadOnlyList<HostWidgetContribution>> widgets,
        Func<IReadOnlyList<HostMovableElement>> movables)
    {
        _brush = brush; _text = text;
        Language = language; Launcher = launcher; Settings = settings; Log = log;
        DataDirectory = dataDirectory; StageWidth = stageWidth; StageHeight = stageHeight;
        _widgets = widgets; _movables = movables;
    }

    public Brush? Brush(string key) => _brush(key);
    public string Text(string key) => _text(key);

    /// <summary>插件请求外壳是否可交互时，交给宿主处理。</summary>
    internal Action<bool>? ShellInteractive { get; init; }
    /// <summary>
    /// If the host set no ShellInteractive callback, the request is ignored.
    /// </summary>
    public void SetShellInteractive(bool enabled) => ShellInteractive?.Invoke(enabled);
    public string Language { get; }
    public ILauncherInfo Launcher { get; }
    public IPluginSettings Settings { get; }
    public IPluginLog Log { get; }
    public string DataDirectory { get; }
    public double StageWidth { get; }
    public double StageHeight { get; }

    public IReadOnlyList<HostWidgetContribution> Widgets => _widgets();
    public IReadOnlyList<HostMovableElement> Movables => _movables();
}

/// <summary>叠加层上下文。可见性和命中测试由插件请求。</summary>
internal sealed class PluginOverlayContext : IOverlayContext
{
    private readonly Func<string, Brush?> _brush;
    private readonly Func<string, string> _text;
    /// <summary>
    /// These start at zero and the default rect, and only UpdateGeometry changes them, so they read
    /// that way until its first call.
    /// </summary>
    private double _width, _height;
    private Rect _anchorRect;

    internal PluginOverlayContext(
        Func<string, Brush?> brush, Func<string, string> text, string language,
        ILauncherInfo launcher, IPluginSettings settings, IPluginLog log,
        string dataDirectory, IHostWindowState window)
    {
        _brush = brush; _text = text;
        Language = language; Launcher = launcher; Settings = settings; Log = log;
        DataDirectory = dataDirectory; Window = window;
    }

    internal Action<bool>? HitTestRequested { get; init; }
    internal Action<bool>? VisibleRequested { get; init; }
    internal Action<string>? SoundRequested { get; init; }
    internal Action<string>? ToastRequested { get; init; }

    public event EventHandler<OverlayGeometryChangedEventArgs>? GeometryChanged;

    public Brush? Brush(string key) => _brush(key);
    public string Text(string key) => _text(key);
    public string Language { get; }
    public ILauncherInfo Launcher { get; }
    public IPluginSettings Settings { get; }
    public IPluginLog Log { get; }
    public string DataDirectory { get; }
    public double Width => _width;
    public double Height => _height;
    public Rect AnchorRect => _anchorRect;
    public IHostWindowState Window { get; }

    /// <summary>
    /// rasterScale is only passed on in the event and never stored, so a scale change with the same
    /// size and anchor raises nothing.
    /// </summary>
    internal void UpdateGeometry(double width, double height, double rasterScale, Rect anchorRect = default)
    {
        // Differences under 0.5 count as unchanged. For example, with a stored width of 800, a new
        // width of 800.4 differs by 0.4 and is ignored, while 800.5 differs by 0.5 and is applied.
        bool geometryChanged = Math.Abs(_width - width) >= 0.5 || Math.Abs(_height - height) >= 0.5;
        bool anchorChanged = Math.Abs(_anchorRect.X - anchorRect.X) >= 0.5
            || Math.Abs(_anchorRect.Y - anchorRect.Y) >= 0.5
            || Math.Abs(_anchorRect.Width - anchorRect.Width) >= 0.5
            || Math.Abs(_anchorRect.Height - anchorRect.Height) >= 0.5;
        if (!geometryChanged && !anchorChanged) return;   // DPI round-trips must not tear down the scene
        // The fields are written before the event fires, so handlers that read Width, Height or
        // AnchorRect see the new values.
        _width = width;
        _height = height;
        _anchorRect = anchorRect;

        GeometryChanged?.Invoke(this, new OverlayGeometryChangedEventArgs
        {
            Width = width, Height = height, RasterScale = rasterScale,
            AnchorRect = anchorRect,
        });
    }

    public void SetHitTestVisible(bool visible) => HitTestRequested?.Invoke(visible);
    public void SetOverlayVisible(bool visible) => VisibleRequested?.Invoke(visible);
    public void PlaySound(string actionId) => SoundRequested?.Invoke(actionId);
    /// <summary>
    /// A null toast text becomes an empty string before it reaches the host callback.
    /// </summary>
    public void ShowToast(string text) => ToastRequested?.Invoke(text ?? string.Empty);
}
