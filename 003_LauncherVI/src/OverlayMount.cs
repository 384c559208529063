using Microsoft.UI.Xaml;

namespace LauncherVI;

/// <summary>One plugin overlay mounted in MainWindow's PluginOverlayHost, with what the plugin asked for
/// and the visibility last applied to its element.</summary>
internal sealed class OverlayMount
{
    internal LoadedPlugin Plugin { get; init; } = null!;
    internal PluginOverlayContext? Context { get; set; }
    internal FrameworkElement? Element { get; set; }
    internal bool WantsHitTest { get; set; }
    internal bool HiddenByPlugin { get; set; }
    /// <summary>A new element starts visible, as added to the host.</summary>
    internal bool AppliedVisible { get; set; } = true;
}
