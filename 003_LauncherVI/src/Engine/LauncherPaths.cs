/*
 * Works out where the launcher keeps its data and supplies the shared file-system helpers built on
 * that location. The home directory comes from an absolute LAUNCHER_DATA_DIR or from the local
 * application-data folder. The data directory is the home directory unless a relocation file there
 * names another absolute path. It is cached under a lock until Reset or MigrateData replaces it.
 * The path properties are recomputed from DataDir on each read, so they follow a migration. The
 * containment helpers compare normalized full paths, ignoring case on Windows, and are used to
 * keep relative paths inside a root.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace LauncherVI.Engine;

/// <summary>
/// 启动器数据目录及其下的各个路径，加上各处共用的文件与目录操作。
/// 数据目录默认为 %LOCALAPPDATA%\Solvovik\LauncherVI；LAUNCHER_DATA_DIR（完整路径）可改写它，
/// 迁移后的位置记在默认目录的 data-location.txt 里。
/// </summary>
internal static class LauncherPaths
{
    private const string DataDirVariable = "LAUNCHER_DATA_DIR";
    private const string LocationFileName = "data-location.txt";
    private static readonly object Gate = new();
    /// <summary>
    /// Cached result of ResolveDataDir; it is null until the first read and again after Reset.
    /// </summary>
    private static string? _dataDir;

    /// <summary>固定的家目录：数据迁走以后也在这里记下新位置。</summary>
    internal static string HomeDir
    {
        get
        {
            var overrideDir = Environment.GetEnvironmentVariable(DataDirVariable);
            // A relative or unset override is ignored and the default location is used.
            if (overrideDir is not null && Path.IsPathFullyQualified(overrideDir))
            {
                return Path.GetFullPath(overrideDir);
            }
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(local))
            {
                // Used when the local application-data folder resolves to blank, giving
                // .local/share under the user profile.
                local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
            }
            return Path.Combine(local, "Solvovik", "LauncherVI");
        }
    }

    internal static string DataDir
    {
        get
        {
            lock (Gate)
            {
                // Resolved once under the lock, so concurrent first readers all get the same
                // value.
                return _dataDir ??= ResolveDataDir();
            }
        }
    }

    internal static string CacheDir => Path.Combine(DataDir, "cache");
    internal static string DownloadDir => Path.Combine(DataDir, "downloads");
    internal static string IconCacheDir => Path.Combine(CacheDir, "icons");
    internal static string LogDir => Path.Combine(DataDir, "logs");
    internal static string LogFile => Path.Combine(LogDir, "launcher.log");
    internal static string PreviousLogFile => Path.Combine(LogDir, "launcher.prev.log");
    internal static string SettingsFile => Path.Combine(DataDir, "settings.json");
    internal static string SaveBackupDir => Path.Combine(DataDir, "save-backups");
    internal static string DefaultPortsDir => Path.Combine(DataDir, "ports");
    internal static string DashboardCacheFile => Path.Combine(CacheDir, "dashboard.json");
    internal static string DashboardMetaFile => Path.Combine(CacheDir, "dashboard.meta.json");

    private static string ResolveDataDir()
    {
        var home = HomeDir;
        try
        {
            var location = Path.Combine(home, LocationFileName);
            // The relocation record is read from the home directory, because it has to be found
            // before the data directory is known.
            if (File.Exists(location))
            {
                var moved = File.ReadAllText(location).Trim();
                // An empty or relative record is ignored, and the home directory stays in use.
                if (moved.Length > 0 && Path.IsPathFullyQualified(moved))
                {
                    return Path.GetFullPath(moved);
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // 读不到迁移记录就用家目录。
        }
        return home;
    }

    /// <summary>测试与重新指向后丢弃缓存的数据目录。</summary>
    internal static void Reset()
    {
        lock (Gate)
        {
            // The next DataDir read resolves again from the environment variable and the
            // relocation file.
            _dataDir = null;
        }
    }

    internal static string EnsureDir(string dir)
    {
        // Blank input is returned unchanged without touching the file system.
        if (!string.IsNullOrWhiteSpace(dir))
        {
            Directory.CreateDirectory(dir);
        }
        return dir;
    }

    /// <summary>删除整棵目录；只读属性先清掉。目录不存在时什么也不做。</summary>
    internal static void DeleteTree(string dir)
    {
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
        {
            return;
        }
        var info = new DirectoryInfo(dir);
        // 链接本身删掉即可，不进入链接指向的内容。
        if (info.LinkTarget is not null)
        {
            // For a linked directory only the link is removed; the contents of its target stay.
            info.Delete();
            return;
        }
        foreach (var file in info.EnumerateFiles("*", SearchOption.AllDirectories))
        {
            // A read-only file would make the recursive delete fail, so the flag is cleared on
            // every file first.
            if ((file.Attributes & FileAttributes.ReadOnly) != 0)
            {
                file.Attributes &= ~FileAttributes.ReadOnly;
            }
        }
        info.Delete(true);
    }

    /// <summary>把 source 下的全部文件复制到 destination（覆盖同名文件），不跟随目录链接。</summary>
    internal static void CopyTree(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        // Existing destination files with the same name are replaced, and extra files already in
        // the destination are left alone.
        foreach (var file in Directory.EnumerateFiles(source))
        {
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), true);
        }
        foreach (var dir in Directory.EnumerateDirectories(source))
        {
            // Directory links are skipped entirely; nothing under them is created at the
            // destination.
            if (new DirectoryInfo(dir).LinkTarget is not null)
            {
                continue;
            }
            CopyTree(dir, Path.Combine(destination, Path.GetFileName(dir)));
        }
    }

    /// <summary>
    /// 用 staging 整体替换 destination：旧目录先改名让开，换好再删；改名失败时把旧目录挪回来。
    /// </summary>
    internal static void ReplaceDirectory(string staging, string destination)
    {
        var parent = Path.GetDirectoryName(Path.GetFullPath(destination));
        if (!string.IsNullOrEmpty(parent))
        {
            Directory.CreateDirectory(parent);
        }
        string? aside = null;
        if (Directory.Exists(destination))
        {
            // The aside name carries a UTC stamp down to the millisecond. For example, "ports"
            // becomes "ports.old-" plus 17 digits, so names from separate calls differ unless they
            // fall in the same millisecond.
            aside = destination + ".old-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
            Directory.Move(destination, aside);
        }
        try
        {
            // If staging cannot be moved in, the old tree is moved back only when nothing now
            // occupies destination. The original exception is rethrown in either case.
            Directory.Move(staging, destination);
        }
        catch
        {
            if (aside is not null && !Directory.Exists(destination))
            {
                Directory.Move(aside, destination);
            }
            throw;
        }
        if (aside is not null)
        {
            try
            {
                // The replacement has already succeeded at this point, so a failed delete is only
                // logged and the .old- directory stays on disk.
                DeleteTree(aside);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                LauncherLog.Write("paths", $"旧目录没能删掉：{aside}（{e.Message}）");
            }
        }
    }

    /// <summary>目录下文件的总字节数；最多看 maxEntries 个条目，读不到的条目跳过。</summary>
    internal static long DirSize(string dir, int maxEntries = int.MaxValue)
    {
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
        {
            return 0;
        }
        long total = 0;
        var seen = 0;
        // Inaccessible folders are skipped, and entries marked as reparse points are neither
        // entered nor counted.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint
        };
        try
        {
            foreach (var file in new DirectoryInfo(dir).EnumerateFiles("*", options))
            {
                // The file that exceeds the limit is counted before the check, so at most
                // maxEntries files are summed. A maxEntries of 0 sums nothing.
                if (++seen > maxEntries)
                {
                    break;
                }
                try
                {
                    // A file that vanishes or cannot be read between enumeration and the Length
                    // read is skipped.
                    total += file.Length;
                }
                catch (IOException)
                {
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
        // If enumeration fails with one of the caught kinds, the partial total reached so far is
        // returned.
        return total;
    }

    internal static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var unit = 0;
        // Divides by 1024 until the value is below 1024 or the unit reaches TB. Example: 1,536,000
        // bytes gives 1500 KB and then 1.4648 MB, printed as "1.46 MB". 150,000 bytes gives 146.48
        // KB, printed as "146 KB".
        while (Math.Abs(value) >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        // Below 1024 the raw integer is printed, so 1023 shows as "1023 B". Larger values get 2, 1
        // or 0 decimals depending on size.
        return unit == 0
            ? bytes.ToString(CultureInfo.InvariantCulture) + " B"
            : value.ToString(value >= 100 ? "0" : value >= 10 ? "0.0" : "0.00", CultureInfo.InvariantCulture) + " " + units[unit];
    }

    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>
    /// Full path without a trailing separator, so "C:\a\" and "C:\a" compare equal. A bare drive
    /// root keeps its separator.
    /// </summary>
    private static string Normalize(string path) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>path 是 root 本身或在 root 之下（按完整路径比较，".." 先展开）。</summary>
    internal static bool IsInside(string root, string path)
    {
        if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(path))
        {
            return false;
        }
        var fullRoot = Normalize(root);
        var full = Normalize(path);
        if (string.Equals(fullRoot, full, PathComparison))
        {
            return true;
        }
        // The separator is appended before the prefix test so that "C:\games2" is not treated as
        // inside "C:\games". A root such as "C:\" already ends in one.
        var prefix = fullRoot.EndsWith(Path.DirectorySeparatorChar) ? fullRoot : fullRoot + Path.DirectorySeparatorChar;
        return full.StartsWith(prefix, PathComparison);
    }

    /// <summary>从 path 往上直到 root（含两端），只要有一级是重解析点（链接）就返回 true。</summary>
    internal static bool HasReparsePoint(string root, string path)
    {
        var fullRoot = Normalize(root);
        // Walks from path up through its parents. The loop stops after checking root itself, at
        // the first level outside root, or when GetDirectoryName returns null past the drive root.
        for (var current = Normalize(path); current is not null; current = Path.GetDirectoryName(current))
        {
            // Levels that do not exist are skipped, so a path not yet created is checked through
            // its existing parents.
            if ((Directory.Exists(current) || File.Exists(current))
                && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                return true;
            }
            if (string.Equals(current, fullRoot, PathComparison) || !IsInside(fullRoot, current))
            {
                break;
            }
        }
        return false;
    }

    /// <summary>"owner/name" 形式的仓库名变成一个目录名。</summary>
    internal static string RepoSegment(string repo) =>
        SafeSegment((repo ?? string.Empty).Trim().Replace('/', '_').Replace('\\', '_'));

    /// <summary>把任意文本变成单个安全的路径段：非法字符换成 '_'，不会是 "." 或 ".."，也不会为空。</summary>
    internal static string SafeSegment(string text)
    {
        var builder = new StringBuilder();
        foreach (var c in text ?? string.Empty)
        {
            // Control characters and the characters Windows forbids in file names become '_'.
            // Example: "a:b?" becomes "a_b_".
            builder.Append(c < 32 || "<>:\"/\\|?*".Contains(c) ? '_' : c);
        }
        // Surrounding spaces and trailing dots are trimmed. Input such as "..." or "   " ends up
        // empty and returns "_".
        var result = builder.ToString().Trim().TrimEnd('.');
        return result.Length == 0 || result == "." || result == ".." ? "_" : result;
    }

    /// <summary>小写字母、数字、'.'、'_'、'-'，其余合并成一个 '-'。</summary>
    internal static string Slugify(string text)
    {
        var builder = new StringBuilder();
        foreach (var c in (text ?? string.Empty).Trim().ToLowerInvariant())
        {
            // A run of other characters becomes a single '-', and none is added before the first
            // kept character. Example: "My Game: Part 2!" gives "my-game-part-2" after the final
            // trim.
            if (c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '.' or '_' or '-')
            {
                builder.Append(c);
            }
            else if (builder.Length > 0 && builder[^1] != '-')
            {
                builder.Append('-');
            }
        }
        var slug = builder.ToString().Trim('-', '.');
        // Input with no usable characters, such as "!!!", gives "item".
        return slug.Length == 0 ? "item" : slug;
    }

    /// <summary>
    /// 把 relative 解析成 root 之下的一个已存在文件；绝对路径、".." 越界或经由链接跳出 root 的一律拒绝。
    /// </summary>
    internal static bool TryResolveFileInside(string root, string relative, out string full)
    {
        full = string.Empty;
        // File.Exists is false for directories, so a path naming a folder is rejected here.
        if (!TryResolveInside(root, relative, out var candidate) || !File.Exists(candidate))
        {
            return false;
        }
        full = candidate;
        return true;
    }

    /// <summary>把 relative 解析成 root 之下的路径（不要求存在）；越出 root 返回 false。</summary>
    internal static bool TryResolveInside(string root, string relative, out string full)
    {
        full = string.Empty;
        if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(relative))
        {
            return false;
        }
        try
        {
            // Both separator kinds are accepted, so "a/b" and "a\b" resolve the same way.
            var normalized = relative.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
            // Path.Combine returns a rooted second argument unchanged, so an absolute path is
            // accepted only when it already lies under root.
            if (Path.IsPathRooted(normalized))
            {
                // 已是 root 下的完整路径也可以。
                if (!IsInside(root, normalized))
                {
                    return false;
                }
            }
            var candidate = Path.GetFullPath(Path.Combine(Path.GetFullPath(root), normalized));
            // Root itself is not a valid result, so "." and "sub\.." are rejected, as are escapes
            // like "..\x".
            if (!IsInside(root, candidate) || string.Equals(Normalize(root), Normalize(candidate), PathComparison))
            {
                return false;
            }
            // When some level up to root is a link, the final target of candidate must still lie
            // under root. Otherwise the path is refused even though its text is inside root.
            if (HasReparsePoint(root, candidate) && !IsInside(Normalize(root), ResolveFinal(candidate)))
            {
                return false;
            }
            full = candidate;
            return true;
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static string ResolveFinal(string path)
    {
        FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
        // ResolveLinkTarget gives null when the path itself is not a link, leaving the path's own
        // full name.
        return info.ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? info.FullName;
    }

    /// <summary>先写同目录下的临时文件再替换目标，写到一半不会留下残缺的文件。</summary>
    internal static void WriteAllTextAtomic(string path, string text)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
        // The temp name is unique to each process, for example "settings.json.4120.tmp", so two
        // processes saving the same file do not share one temp file.
        var temp = path + "." + Environment.ProcessId.ToString(CultureInfo.InvariantCulture) + ".tmp";
        try
        {
            File.WriteAllText(temp, text, new UTF8Encoding(false));
            File.Move(temp, path, true);
        }
        finally
        {
            // Also runs on success, when the temp file is already gone. Only a leftover from a
            // failed write or move gets deleted.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    /// <summary>
    /// Moves a corrupt file aside as "&lt;path&gt;.corrupt-&lt;time&gt;" for inspection and returns that name.
    /// Two failures within the same second reuse the same name, so the later one replaces the earlier.
    /// </summary>
    internal static string SetAsideCorrupt(string path)
    {
        var backup = path + ".corrupt-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        File.Move(path, backup, overwrite: true);
        return backup;
    }

    /// <summary>
    /// 把数据目录整体搬到 newDataDir，并在家目录记下新位置；返回搬过去的顶层条目数，同一目录返回 0。
    /// 新目录不能在旧目录之内（反之亦然），里面已有同名条目时不覆盖，抛出 IOException。
    /// </summary>
    internal static int MigrateData(string newDataDir)
    {
        if (string.IsNullOrWhiteSpace(newDataDir) || !Path.IsPathFullyQualified(newDataDir))
        {
            throw new ArgumentException("数据目录必须是完整路径", nameof(newDataDir));
        }
        // Both sides are normalized, so trailing separators and ".." segments do not affect the
        // equality and containment checks.
        var target = Normalize(newDataDir);
        var current = Normalize(DataDir);
        if (string.Equals(target, current, PathComparison))
        {
            return 0;
        }
        // Nesting is refused in either direction, because the entries to move would otherwise
        // include the target or one of its ancestors.
        if (IsInside(current, target) || IsInside(target, current))
        {
            throw new InvalidOperationException("新数据目录不能与当前数据目录互相包含");
        }
        EnsureDataOutsideInstallation(target);
        Directory.CreateDirectory(target);
        // Only top-level entries are listed. The relocation file is skipped so it stays in the
        // home directory, and a missing current directory moves nothing.
        var entries = Directory.Exists(current)
            ? Directory.EnumerateFileSystemEntries(current)
                .Where(entry => !string.Equals(Path.GetFileName(entry), LocationFileName, StringComparison.OrdinalIgnoreCase))
                .ToList()
            : new List<string>();
        // Every destination is checked before anything moves, so a name clash throws before any
        // entry has been moved.
        foreach (var entry in entries)
        {
            var destination = Path.Combine(target, Path.GetFileName(entry));
            if (File.Exists(destination) || Directory.Exists(destination))
            {
                throw new IOException("新数据目录里已有同名条目：" + destination);
            }
        }
        var moved = 0;
        foreach (var entry in entries)
        {
            var destination = Path.Combine(target, Path.GetFileName(entry));
            if (Directory.Exists(entry))
            {
                // Directories go through MoveDirectory so that a move to another volume falls back
                // to copy then delete. Files use File.Move, which handles other volumes itself.
                MoveDirectory(entry, destination);
            }
            else
            {
                File.Move(entry, destination);
            }
            moved++;
        }
        var home = HomeDir;
        Directory.CreateDirectory(home);
        var location = Path.Combine(home, LocationFileName);
        if (string.Equals(Normalize(home), target, PathComparison))
        {
            // Migrating back to the home directory drops the record, so ResolveDataDir falls back
            // to the home directory. File.Delete does not throw when the file is missing.
            File.Delete(location);
        }
        else
        {
            // Otherwise the whole record is the new absolute path, written atomically.
            WriteAllTextAtomic(location, target);
        }
        lock (Gate)
        {
            // Updating the cache directly makes every path property point at the new location
            // without a Reset.
            _dataDir = target;
        }
        // Logged after the cache update, so this line goes to the moved log. Append sees a new
        // path there and rotates and starts a fresh session first.
        LauncherLog.Write("paths", $"数据目录已迁移：{current} → {target}（{moved} 项）");
        return moved;
    }

    /// <summary>跨卷时 Directory.Move 不可用，改为复制后删除。</summary>
    private static void MoveDirectory(string source, string destination)
    {
        try
        {
            Directory.Move(source, destination);
        }
        catch (IOException) when (!string.Equals(Path.GetPathRoot(source), Path.GetPathRoot(destination), StringComparison.OrdinalIgnoreCase))
        {
            // Reached only for an IOException when the two path roots differ, such as "C:\" versus
            // "D:\", compared ignoring case. Failures on the same root propagate.
            CopyTree(source, destination);
            DeleteTree(source);
        }
    }

    /// <summary>
    /// 数据不能放在启动器自己的安装目录里（自更新会整体替换它）；path 在安装目录之内时抛出 IOException。
    /// </summary>
    internal static void EnsureDataOutsideInstallation(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }
        // AppContext.BaseDirectory is the folder the running app was loaded from. Paths equal to
        // it or below it are refused.
        var install = AppContext.BaseDirectory;
        if (IsInside(install, path))
        {
            throw new IOException($"数据路径不能位于启动器安装目录内：{path}");
        }
    }

    /// <summary>用系统默认程序打开网址、文件或文件夹。</summary>
    internal static void OpenExternal(string target)
    {
        if (string.IsNullOrWhiteSpace(target))
        {
            return;
        }
        try
        {
            // Shell execution hands the target to its default handler. Any returned Process is
            // disposed at once without waiting.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            LauncherLog.Warn("paths", $"打开失败：{target}（{e.Message}）");
        }
    }

    /// <summary>在资源管理器里显示：文件则选中它，文件夹则打开它。</summary>
    internal static void RevealInExplorer(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }
        if (!OperatingSystem.IsWindows())
        {
            // Outside Windows, a file is shown by opening its containing folder.
            OpenExternal(Directory.Exists(path) ? path : Path.GetDirectoryName(path) ?? path);
            return;
        }
        try
        {
            var start = new ProcessStartInfo("explorer.exe") { UseShellExecute = false };
            if (File.Exists(path))
            {
                // ArgumentList passes "/select,<path>" as a single argument, quoted as needed, so
                // spaces in the path do not split it.
                start.ArgumentList.Add("/select," + path);
            }
            else
            {
                start.ArgumentList.Add(path);
            }
            Process.Start(start)?.Dispose();
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            LauncherLog.Warn("paths", $"无法在资源管理器中显示：{path}（{e.Message}）");
        }
    }
}
