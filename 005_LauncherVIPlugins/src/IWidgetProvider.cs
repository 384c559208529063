/*
 * A provider lists widget descriptors; each widget instance reads language, text, settings,
 * launcher info and its placement slot from a context.
 */
namespace LauncherVI.Plugins;

public interface IWidgetContext
{
    string Language { get; }
    string Text(string key);
    IPluginSettings Settings { get; }
    ILauncherInfo Launcher { get; }

    /// <summary>The slot the widget instance was given.</summary>
    WidgetPlacement Placement { get; }
}

public interface IWidgetProvider
{
    IEnumerable<WidgetDescriptor> GetWidgets();
}
