using Microsoft.UI.Xaml;

namespace LauncherVI.Plugins;

/// <summary>Something the host should put above its own content.</summary>
public interface IOverlaySurfaceProvider
{
    /// <summary>Return null when there is nothing worth showing.</summary>
    FrameworkElement? CreateOverlay(IOverlayContext context);
}
