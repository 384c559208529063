/*
 * Keeps the window's overlay mounts in one list that starts empty. The field is readonly, so the
 * same list instance serves for the whole lifetime of the window.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Security.Cryptography;
using Windows.Foundation;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Automation;

namespace LauncherVI;

public sealed partial class MainWindow
{
    private readonly List<OverlayMount> _overlayMounts = [];
}
