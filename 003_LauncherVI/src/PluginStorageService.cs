using LauncherVI.Engine;
using LauncherVI.Plugins;

namespace LauncherVI;

/// <summary>
/// A plugin's own files, under its folder. Paths that leave the folder are refused. Writing and
/// deleting need the storage grant, fixed when the service is created.
/// </summary>
internal sealed class PluginStorageService : IStorageService
{
    private readonly string _pluginId;
    private readonly Func<string> _folder;
    private readonly bool _canWrite;

    internal PluginStorageService(string pluginId, Func<string> folder, bool canWrite)
    {
        _pluginId = pluginId;
        _folder = folder;
        _canWrite = canWrite;
    }

    public string Directory => _folder();

    /// <summary>Throws ArgumentException for a path outside the plugin's folder.</summary>
    public string Resolve(string relativePath)
        => TryResolve(relativePath, out var full)
            ? full
            : throw new ArgumentException("路径越出插件目录：" + relativePath, nameof(relativePath));

    public bool TryReadText(string relativePath, out string text)
    {
        text = string.Empty;
        if (!TryResolve(relativePath, out var full) || !File.Exists(full))
        {
            return false;
        }
        try
        {
            text = File.ReadAllText(full);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            LauncherLog.Write("plugins", $"{_pluginId}：读取 {relativePath} 失败 —— {error.Message}");
            return false;
        }
    }

    public bool TryWriteText(string relativePath, string text)
    {
        if (!CanWrite() || !TryResolve(relativePath, out var full))
        {
            return false;
        }
        try
        {
            LauncherPaths.WriteAllTextAtomic(full, text ?? string.Empty);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            LauncherLog.Write("plugins", $"{_pluginId}：写入 {relativePath} 失败 —— {error.Message}");
            return false;
        }
    }

    public bool TryDelete(string relativePath)
    {
        if (!CanWrite() || !TryResolve(relativePath, out var full))
        {
            return false;
        }
        try
        {
            // A file that is not there counts as deleted.
            File.Delete(full);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            LauncherLog.Write("plugins", $"{_pluginId}：删除 {relativePath} 失败 —— {error.Message}");
            return false;
        }
    }

    public bool Exists(string relativePath)
        => TryResolve(relativePath, out var full) && (File.Exists(full) || System.IO.Directory.Exists(full));

    private bool TryResolve(string relativePath, out string full)
        => LauncherPaths.TryResolveInside(Directory, relativePath ?? string.Empty, out full);

    private bool CanWrite()
    {
        if (!_canWrite)
        {
            LauncherLog.Write("plugins", _pluginId + "：没有写入权限（storage.write 未声明或玩家未允许）");
        }
        return _canWrite;
    }
}
