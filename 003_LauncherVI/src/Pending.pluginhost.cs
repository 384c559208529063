using Microsoft.UI.Xaml;

namespace LauncherVI;

// pending: owned by startup (App.xaml.cs). Only what the plugin files need to compile while
// App.xaml.cs is still out of the build; drop this file when App.xaml.cs comes in.
public partial class App : Application
{
    internal static nint MainWindowHandle() => nint.Zero;
}
