/*
 * Holds the window's info-window client, which the Closed handler disposes, and a host window
 * state created once per window.
 */
using Windows.Foundation;
using Windows.Graphics;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.Web.WebView2.Core;

namespace LauncherVI;

public sealed partial class MainWindow
{
    private readonly LauncherInfoWindowClient _infoWindowClient = new();
    private readonly HostWindowState _hostWindowState = new();
}
