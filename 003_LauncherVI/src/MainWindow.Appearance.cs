/*
 * Holds the window's appearance state: system colour settings, the active appearance and card
 * options (both starting from their defaults), the icon font, and lookup tables for dashboard
 * cards.
 */
using Windows.System;
using Windows.UI.ViewManagement;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Input;

namespace LauncherVI;

public sealed partial class MainWindow
{
    private readonly UISettings _systemColors = new();
    private LauncherAppearanceSettings _appearance =
        LauncherAppearanceSettings.Defaults;
    private FontFamily _iconFontFamily = FluentIconFont;
    private readonly Dictionary<DashboardCardKind, LauncherDashboardCard> _dashboardCards = new();
    /// <summary>
    /// Keyed by the card instance itself, mapping each card to an integer count.
    /// </summary>
    private readonly Dictionary<LauncherDashboardCard, int> _dashboardCardExits = new();
    private LauncherDashboardCardOptions _dashboardCardOptions =
        LauncherDashboardCardOptions.Defaults;
    /// <summary>
    /// Generated once per window instance, so every window carries its own identifier.
    /// </summary>
    private readonly Guid _greetingTrafficPageId = Guid.NewGuid();
}
