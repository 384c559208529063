using System.Text.Json;
using LauncherVI.Engine;

namespace LauncherVI;

/// <summary>A card's place on the widgets surface, as ratios of its free travel range (0 to 1).</summary>
internal sealed class WidgetCardPosition
{
    public bool Custom { get; set; }
    public double XRatio { get; set; }
    public double YRatio { get; set; }
}

/// <summary>
/// The home widgets surface: which cards show, where they were dragged and the GPU used for FPS
/// estimates. Card keys are "builtin/…" or "pluginId/widgetId", compared ignoring case.
/// </summary>
internal sealed class LauncherWidgetSettings
{
    public bool LockLayout { get; set; }
    public bool EnablePlayability { get; set; } = true;
    public bool EnableFps { get; set; } = true;
    /// <summary>Blank means the detected graphics card.</summary>
    public string? GpuOverride { get; set; }
    public Dictionary<string, WidgetCardPosition> Positions { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Plugin widgets switched on or off; a widget not listed is on.</summary>
    public Dictionary<string, bool> PluginWidgets { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    internal bool IsPluginWidgetEnabled(string key) => !PluginWidgets.TryGetValue(key, out var on) || on;

    internal void SetPluginWidgetEnabled(string key, bool on) => PluginWidgets[key] = on;
}

/// <summary>Reads and writes widgets.json in the data directory.</summary>
internal static class LauncherWidgetSettingsStore
{
    private static readonly object Gate = new();

    internal static string FilePath => Path.Combine(LauncherPaths.DataDir, "widgets.json");

    /// <summary>The saved settings, or the defaults when nothing readable is saved.</summary>
    internal static LauncherWidgetSettings Load()
    {
        try
        {
            lock (Gate)
            {
                if (!File.Exists(FilePath)) return new LauncherWidgetSettings();
                var settings = JsonSerializer.Deserialize<LauncherWidgetSettings>(File.ReadAllText(FilePath), LauncherData.Json)
                    ?? new LauncherWidgetSettings();
                // The file's dictionaries come back case-sensitive; keys are matched ignoring case.
                settings.Positions = new(settings.Positions ?? [], StringComparer.OrdinalIgnoreCase);
                settings.PluginWidgets = new(settings.PluginWidgets ?? [], StringComparer.OrdinalIgnoreCase);
                return settings;
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            LauncherLog.Write("widgets", "小组件设置读取失败：" + error.Message);
            return new LauncherWidgetSettings();
        }
    }

    internal static void Save(LauncherWidgetSettings settings)
    {
        try
        {
            lock (Gate)
            {
                LauncherPaths.WriteAllTextAtomic(FilePath, JsonSerializer.Serialize(settings, LauncherData.Json));
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            LauncherLog.Write("widgets", "小组件设置保存失败：" + error.Message);
        }
    }
}
