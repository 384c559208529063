/*
 * Remembers how the close button should behave by keeping a small JSON file in the launcher data
 * directory. CloseAction reads the file and maps it to Tray, Exit or Ask; a missing, oversized,
 * unreadable or malformed file counts as Ask. SaveCloseAction writes to a temporary file and then
 * renames it, so readers see either the old file or the new one. Path and I/O failures are
 * absorbed and logged, while other exception types still propagate.
 */
using System.Text.Json;
using LauncherVI.Engine;

namespace LauncherVI;

/// <summary>本机托盘/关闭偏好：记住“最小化到托盘”或“退出”</summary>
internal static class LauncherTrayPreferences
{
    /// <summary>用户选定的关闭按钮行为；Ask 表示尚未记住选择。</summary>
    internal static LauncherCloseAction CloseAction(string? path = null)
    {
        var stored = Read(path);
        if (stored is null)
        {
            return LauncherCloseAction.Ask;
        }

        // closeAction takes precedence over the legacy flag, so a stored "ask" returns Ask even
        // when skipClosePrompt is true.
        if (Parse(stored.CloseAction) is { } action)
        {
            return action;
        }

        // 旧安装只保存了“下次不再提示”。缺少具体选择时仍按历史行为最小化。
        return stored.SkipClosePrompt == true ? LauncherCloseAction.Tray : LauncherCloseAction.Ask;
    }

    /// <summary>原子写入用户选择；失败不影响本次关闭动作。</summary>
    internal static bool SaveCloseAction(LauncherCloseAction action, string? path = null)
    {
        string? temp = null;
        try
        {
            var target = path ?? FilePath();
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // A GUID-suffixed file beside the target keeps concurrent saves from colliding and
            // lets File.Move replace the target in a single rename.
            temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // Saving Ask writes skipClosePrompt false; any other choice writes true along with the
            // lower-cased name, so Tray is stored as "tray".
            var value = new Stored(SkipClosePrompt: action != LauncherCloseAction.Ask, CloseAction: action.ToString().ToLowerInvariant());
            using (var stream = new FileStream(temp, FileMode.CreateNew))
            {
                JsonSerializer.Serialize(stream, value, Json);
            }

            File.Move(temp, target, overwrite: true);
            // Clearing temp tells the finally block that the file has been moved and must not be
            // deleted.
            temp = null;
            return true;
        }
        catch (Exception error) when (IsPathError(error))
        {
            LauncherLog.Write("tray", "保存托盘偏好失败：" + error.Message);
            return false;
        }
        finally
        {
            // A non-null temp means a failure before the move; the leftover file is removed, and a
            // failed delete is ignored.
            if (temp is not null)
            {
                try { File.Delete(temp); }
                catch (Exception error) when (IsPathError(error))
                {
                }
            }
        }
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    /// <summary>旧布尔键与新显式动作可以同时存在；后者优先，布尔键保留给旧读取方兼容。</summary>
    private sealed record Stored(bool? SkipClosePrompt, string? CloseAction);

    /// <summary>读取偏好；文件不存在或坏掉不算错误</summary>
    private static Stored? Read(string? path)
    {
        try
        {
            using var stream = File.OpenRead(path ?? FilePath());
            // Files larger than 2048 bytes are not parsed and count as no stored preference.
            return stream.Length > 2048 ? null : JsonSerializer.Deserialize<Stored>(stream, Json);
        }
        catch (Exception error) when (IsPathError(error) || error is JsonException)
        {
            return null;
        }
    }

    private static LauncherCloseAction? Parse(string? value)
    {
        return value?.Trim().ToLowerInvariant() switch
        {
            "tray" => LauncherCloseAction.Tray,
            "exit" => LauncherCloseAction.Exit,
            "ask" => LauncherCloseAction.Ask,
            _ => null,
        };
    }

    private static string FilePath()
    {
        var dataDir = LauncherPaths.DataDir;
        if (string.IsNullOrWhiteSpace(dataDir) || !Path.IsPathFullyQualified(dataDir))
        {
            // Thrown as an IOException so IsPathError treats it like any other path failure: Read
            // then returns null and Save returns false.
            throw new IOException("The launcher data directory is unavailable.");
        }

        return Path.Combine(dataDir, "tray-preferences.json");
    }

    private static bool IsPathError(Exception error) => error is IOException
        or UnauthorizedAccessException or NotSupportedException or System.Security.SecurityException;
}
