/*
 * Starts the folder picker, which sets the saves directory, without awaiting it.
 */
using System.Net.Http;
using LauncherVI.Engine;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
#pragma warning disable CA1416
#pragma warning disable CA2000,CA1869

namespace LauncherVI;

public sealed partial class LauncherRepositoryPane
{
    private void SavesBrowseButton_Click(object sender, RoutedEventArgs args)
    {
        _ = PickSavesFolderAsync();
    }
}
