using Microsoft.UI.Xaml.Media;

namespace LauncherVI;

/// <summary>Short descriptions of visual state for the panes' diagnostic log lines.</summary>
internal static class LauncherPaneDiagnostics
{
    internal static string DescribeBrush(Brush? brush) => brush switch
    {
        null => "null",
        SolidColorBrush solid => $"#{solid.Color.A:X2}{solid.Color.R:X2}{solid.Color.G:X2}{solid.Color.B:X2}@{solid.Opacity:0.###}",
        _ => brush.GetType().Name + "@" + brush.Opacity.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
    };
}
