/*
 * Holds theme and focus state: the key of the rendered rail, installed theme packs, the theme
 * sound player, the controls that take pointer sounds, and per-control centre points used in
 * spatial navigation.
 */
using System.Runtime.CompilerServices;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;
using Microsoft.VisualBasic;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media;

namespace LauncherVI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Starts empty, so no rail key has been recorded at first.
    /// </summary>
    private string _renderedRailKey = string.Empty;

    private IReadOnlyList<LauncherThemePack> _installedThemePacks =
        [];

    /// <summary>
    /// Disposed in the window's Closed handler.
    /// </summary>
    private readonly LauncherThemeSoundPlayer _themeSoundPlayer = new();
    private readonly HashSet<Control> _themePointerTargets = [];
    /// <summary>
    /// Entries do not keep their UI elements alive, so once an element is collected its entry goes
    /// with it.
    /// </summary>
    private readonly ConditionalWeakTable<UIElement, object>
        _themeSoundKeyScopes = [];
    private readonly List<Control> _spatialControls = [];
    /// <summary>
    /// Maps each control to a point, its recorded centre.
    /// </summary>
    private readonly Dictionary<Control, Point> _spatialCenters = [];
    private readonly LauncherFocusFrost _mainFocusFrost = new();
}
