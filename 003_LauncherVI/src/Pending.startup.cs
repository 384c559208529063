using Microsoft.UI.Xaml;

namespace LauncherVI;

// pending: owned by mainwindow. The members App.OnLaunched calls, so that the start path compiles
// in the startup branch; drop this file when MainWindow*.cs and MainWindow.xaml come in.
public sealed partial class MainWindow : Window
{
    internal void HandleProtocolRequest(LauncherProtocolRequest request)
    {
    }

    internal void InitializeTrayIcon()
    {
    }
}
