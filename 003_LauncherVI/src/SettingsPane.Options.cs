/*
 * Provides small helpers for the settings pane: recoloring a brush stored in a resource
 * dictionary, checking whether a category button is the selected one, building the item template
 * for preference options, and two records pairing an Id with a Label that the template's Label
 * binding can show.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Input;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using LauncherVI.Plugins;
using LauncherVI.Updates;
using SysDebug = System.Diagnostics.Debug;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Button = Microsoft.UI.Xaml.Controls.Button;
using Color = Windows.UI.Color;

namespace LauncherVI;

public sealed partial class SettingsPane : UserControl
{
    /// <summary>
    /// Updates the existing brush in place, so elements already using that resource pick up the new
    /// color; a value that is not a SolidColorBrush is left untouched.
    /// </summary>
    private static void TintDetailResource(ResourceDictionary detail, string key, Color color)
    {
        // Skipping the assignment when the color already matches avoids setting the property for
        // no change.
        if (detail[key] is SolidColorBrush brush && brush.Color != color)
        {
            brush.Color = color;
        }
    }

    /// <summary>
    /// A button missing from _categories yields index -1, so it counts as selected only when
    /// _selectedIndex is also -1.
    /// </summary>
    private bool IsSelected(Button category) =>
        _selectedIndex == Array.IndexOf(_categories, category);

    /*
        Item template for preference options: a border holding the option's label.
    */
    private static DataTemplate CreatePreferenceOptionTemplate() =>
        (DataTemplate)XamlReader.Load(
            "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
            "<Border>" +
            "<TextBlock Text=\"{Binding Label}\"/>" +
            "</Border>" +
            "</DataTemplate>");

    /// <summary>
    /// Label is the text the option template binds to; Id holds the pack's identifier.
    /// </summary>
    public sealed record ThemePackOption(string Id, string Label);

    public sealed record ThemeSoundOption(string Id, string Label);
}
