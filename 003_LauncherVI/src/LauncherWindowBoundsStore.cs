using System.Text.Json;
using LauncherVI.Engine;

namespace LauncherVI;

/// <summary>The restored window rectangle (screen pixels) and whether the window was maximized.</summary>
internal sealed record LauncherWindowBounds(int X, int Y, int Width, int Height, bool IsMaximized);

/// <summary>Remembers the main window's bounds in window-bounds.json in the data directory.</summary>
internal static class LauncherWindowBoundsStore
{
    internal static string FilePath => Path.Combine(LauncherPaths.DataDir, "window-bounds.json");

    /// <summary>Null when nothing was saved, the file is unreadable, or the size is not positive.</summary>
    internal static LauncherWindowBounds? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var bounds = JsonSerializer.Deserialize<LauncherWindowBounds>(File.ReadAllText(FilePath));
            return bounds is { Width: > 0, Height: > 0 } ? bounds : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            LauncherLog.Write("window", "读取窗口位置失败：" + error.Message);
            return null;
        }
    }

    internal static void Save(LauncherWindowBounds bounds)
    {
        try
        {
            LauncherPaths.WriteAllTextAtomic(FilePath, JsonSerializer.Serialize(bounds));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            LauncherLog.Write("window", "保存窗口位置失败：" + error.Message);
        }
    }
}
