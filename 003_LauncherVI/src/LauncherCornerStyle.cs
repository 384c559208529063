using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace LauncherVI;

/// <summary>
/// Rounded or square corners by the window style: an element keeps its design radius when the
/// look is rounded and gets 0 when it is square. The design radius is remembered on the element,
/// so switching back restores it.
/// </summary>
internal static class LauncherCornerStyle
{
    private static readonly DependencyProperty DesignRadiusProperty = DependencyProperty.RegisterAttached(
        "DesignRadius", typeof(object), typeof(LauncherCornerStyle), new PropertyMetadata(null));

    private static readonly DependencyProperty ExcludedProperty = DependencyProperty.RegisterAttached(
        "Excluded", typeof(bool), typeof(LauncherCornerStyle), new PropertyMetadata(false));

    /// <summary>The current look, read from the application's ControlCornerRadius.</summary>
    internal static bool Rounded => LauncherDialogTheme.RoundedFromResources();

    internal static void Apply(FrameworkElement element, DependencyProperty property, CornerRadius design, bool? rounded = null)
    {
        if (element is null || (bool)element.GetValue(ExcludedProperty)) return;
        element.SetValue(DesignRadiusProperty, design);
        element.SetValue(property, rounded ?? Rounded ? design : new CornerRadius(0));
    }

    /// <summary>Opts an element out of Apply and Sweep.</summary>
    internal static void Exclude(FrameworkElement element) => element?.SetValue(ExcludedProperty, true);

    /// <summary>Applies the look to every Control and Border below root; returns how many changed.</summary>
    internal static int Sweep(DependencyObject root, bool? rounded = null)
    {
        if (root is null) return 0;
        bool round = rounded ?? Rounded;
        int changed = 0;
        var pending = new Stack<DependencyObject>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var node = pending.Pop();
            if (node is FrameworkElement element && !(bool)element.GetValue(ExcludedProperty))
            {
                DependencyProperty? property = element switch
                {
                    Control => Control.CornerRadiusProperty,
                    Border => Border.CornerRadiusProperty,
                    Grid => Grid.CornerRadiusProperty,
                    StackPanel => StackPanel.CornerRadiusProperty,
                    _ => null,
                };
                if (property is not null)
                {
                    var current = (CornerRadius)element.GetValue(property);
                    if (element.GetValue(DesignRadiusProperty) is not CornerRadius design)
                    {
                        design = current;
                        element.SetValue(DesignRadiusProperty, design);
                    }
                    var wanted = round ? design : new CornerRadius(0);
                    if (!current.Equals(wanted))
                    {
                        element.SetValue(property, wanted);
                        changed++;
                    }
                }
            }
            int count = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < count; i++) pending.Push(VisualTreeHelper.GetChild(node, i));
        }
        return changed;
    }
}
