/*
 * Keeps one cached copy of the launcher settings behind a lock. The first read of Current loads
 * the file. Save and Reset replace the cache and write the file atomically. Reload clears the
 * cache so the next read goes back to disk. If the file cannot be read or parsed, the error is
 * logged, the file is set aside and normalized defaults are used instead.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LauncherVI.Engine;

/// <summary>
/// 启动器自己的设置，由用户在设置里自己勾。
/// 设置文件读坏了就留档，并改用默认值。
/// </summary>
internal static class LauncherSettingsStore
{
    private static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        // 防止手改的设置文件递归到崩
        MaxDepth = 32,
    };

    private static readonly object Gate = new();
    private static LauncherSettings? _cached;

    internal static LauncherSettings Current
    {
        get
        {
            lock (Gate)
            {
                // Gate is held while Load runs, so two threads reading Current for the first time
                // load the file only once.
                return _cached ??= Load();
            }
        }
    }

    internal static LauncherSettings Load()
    {
        try
        {
            if (File.Exists(LauncherPaths.SettingsFile))
            {
                var raw = File.ReadAllText(LauncherPaths.SettingsFile);
                var settings = JsonSerializer.Deserialize<LauncherSettings>(raw, Json);
                // A file that holds only the JSON literal null deserializes to null. It falls
                // through to the defaults and is not set aside.
                if (settings is not null)
                {
                    var normalized = settings.Normalize();
                    LauncherPrecompile.LogOldCacheHint(normalized);
                    return normalized;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
            // 配置坏了就用默认值，绝不能让启动器起不来
            LauncherLog.Write("settings", "读取设置失败，改用默认值：" + ex.Message);
            QuarantineCorruptSettings();
        }
        return new LauncherSettings().Normalize();
    }

    private static void QuarantineCorruptSettings()
    {
        try
        {
            if (!File.Exists(LauncherPaths.SettingsFile))
            {
                return;
            }

            // 留一份给排查，下一次保存会重写新文件
            var backup = LauncherPaths.SetAsideCorrupt(LauncherPaths.SettingsFile);
            LauncherLog.Write("settings", "已把损坏的设置文件留档为 " + Path.GetFileName(backup));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            LauncherLog.Write("settings", "损坏设置留档失败：" + ex.Message);
        }
    }

    internal static bool Save(LauncherSettings settings)
    {
        lock (Gate)
        {
            // The value Normalize returns is ignored here, and the caller's own instance becomes
            // the cache. Later changes the caller makes to that object therefore show up through
            // Current.
            settings.Normalize();
            // The cache is updated before the write. If the write fails, the new settings still
            // apply for this run, and the false return is the only sign of the failure.
            _cached = settings;
            try
            {
                LauncherPaths.WriteAllTextAtomic(LauncherPaths.SettingsFile,
                    JsonSerializer.Serialize(settings, Json));
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                LauncherLog.Write("settings", "写入设置失败：" + ex.Message);
                return false;
            }
        }
    }

    internal static LauncherSettings Reload()
    {
        lock (Gate)
        {
            _cached = null;
            // Current is read while Gate is already held. This works because lock is reentrant for
            // the same thread, so the reload happens inside one critical section.
            return Current;
        }
    }

    internal static LauncherSettings Reset()
    {
        lock (Gate)
        {
            var fresh = new LauncherSettings().Normalize();
            _cached = fresh;
            try
            {
                LauncherPaths.WriteAllTextAtomic(LauncherPaths.SettingsFile, JsonSerializer.Serialize(fresh, Json));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                LauncherLog.Write("settings", "重置设置失败：" + ex.Message);
            }
            // Unlike Save, a failed write is only logged here, and the defaults are returned
            // anyway.
            return fresh;
        }
    }
}
