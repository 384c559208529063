/*
 * Collects crash dumps the game writes itself into the launcher's crashes folder. Find searches
 * dataDir/data and dataDir for subfolders named by eight hex digits. From each one's temp folder
 * it takes .dmp and .crash.log files written at or after sinceUtc, sorted oldest first. Collect
 * copies them into a new time-stamped folder. Prune then keeps only the five most recently written
 * crash folders. IOException and UnauthorizedAccessException are swallowed at every stage.
 */
using System.Globalization;

namespace LauncherVI.Engine;

/// <summary>
/// 游戏自己也会往 data 目录里写崩溃转储（8 位十六进制目录下的 temp 里的 .dmp / .crash.log）。
/// 启动器的 crashes 只收它自己拦住的崩溃，这里补的是游戏自己写下来的那一份。
/// </summary>
internal static class LauncherTitleDumps
{
    private const int KeepFolders = 5;

    private static bool IsDump(string name)
    {
        return name.EndsWith(".dmp", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".crash.log", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 只收 <paramref name="sinceUtc"/> 之后写出来的，所以一次会话不会把上一次的账算到这一次头上。
    /// </summary>
    internal static List<FileInfo> Find(DateTime sinceUtc, string dataDir)
    {
        var found = new List<FileInfo>();
        // An error under one root ends only that root's scan, because FindInRoot catches its own
        // exceptions.
        foreach (var root in new[] { Path.Combine(dataDir, "data"), dataDir })
        {
            FindInRoot(sinceUtc, root, found);
        }
        found.Sort((left, right) => left.LastWriteTimeUtc.CompareTo(right.LastWriteTimeUtc));
        return found;
    }

    private static void FindInRoot(DateTime sinceUtc, string root, List<FileInfo> found)
    {
        try
        {
            if (!Directory.Exists(root))
            {
                return;
            }
            foreach (var directory in Directory.EnumerateDirectories(root))
            {
                var name = Path.GetFileName(directory);
                // Uri.IsHexDigit accepts either case, so 0A1b2C3d passes. A seven-character name,
                // or one containing g, is skipped.
                if (name.Length != 8 || !name.All(Uri.IsHexDigit))
                {
                    continue;
                }

                var temp = Path.Combine(directory, "temp");
                if (!Directory.Exists(temp))
                {
                    continue;
                }

                foreach (var file in Directory.EnumerateFiles(temp))
                {
                    var info = new FileInfo(file);
                    if (info.LastWriteTimeUtc >= sinceUtc && IsDump(info.Name))
                    {
                        found.Add(info);
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    internal readonly record struct Collected(int Count, long Bytes, string Folder)
    {
        internal string Report => $"游戏自己也写了崩溃转储：{Count} 个文件（{Megabytes(Bytes):0.0} MB），已存到 {Folder}";
    }

    /// <summary>
    /// 复制到启动器的 crashes 目录。
    /// 文件名前面带上转储所在的十六进制目录名，不然不同目录里同名的转储会互相覆盖。
    /// </summary>
    internal static Collected? Collect(DateTime sinceUtc, string dataDir, string logDir)
    {
        var dumps = Find(sinceUtc, dataDir);
        if (dumps.Count == 0)
        {
            return null;
        }

        // The folder name uses local time to the second. Two collections in the same second share
        // one folder and depend on the clash loop below.
        var folder = Path.Combine(logDir, "crashes", DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
        long bytes = 0;
        var copied = 0;
        try
        {
            Directory.CreateDirectory(folder);
            foreach (var dump in dumps)
            {
                // dump.DirectoryName is the temp folder, so its parent is the hex folder. A file
                // game.dmp under 0a1b2c3d/temp is copied as 0a1b2c3d-game.dmp.
                var parent = Path.GetFileName(Path.GetDirectoryName(dump.DirectoryName) ?? string.Empty);
                var name = parent.Length > 0 ? parent + "-" + dump.Name : dump.Name;
                var target = Path.Combine(folder, name);
                var clash = 1;
                // If that name is taken, the loop tries 0a1b2c3d-1-game.dmp, then
                // 0a1b2c3d-2-game.dmp, and so on.
                while (File.Exists(target))
                {
                    target = Path.Combine(folder, $"{parent}-{clash}-{dump.Name}");
                    clash++;
                }
                File.Copy(dump.FullName, target, overwrite: false);
                bytes += dump.Length;
                copied++;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        // A copy error stops the remaining copies, but files already copied are still reported.
        // The result is null only when none were copied.
        if (copied == 0)
        {
            return null;
        }

        Prune(logDir);
        return new Collected(copied, bytes, folder);
    }

    private static void Prune(string logDir)
    {
        try
        {
            var root = Path.Combine(logDir, "crashes");
            if (!Directory.Exists(root))
            {
                return;
            }
            var folders = new DirectoryInfo(root).GetDirectories();
            // Folders are sorted newest first, so the ones from index KeepFolders onward are the
            // oldest. With seven folders, the sixth and seventh are deleted. A delete error stops
            // pruning the rest.
            Array.Sort(folders, (left, right) => right.LastWriteTimeUtc.CompareTo(left.LastWriteTimeUtc));
            for (var index = KeepFolders; index < folders.Length; index++)
            {
                folders[index].Delete(recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static double Megabytes(long bytes)
    {
        // Binary megabytes: 3,145,728 bytes gives 3.0, which Report prints with one decimal.
        return bytes / (1024.0 * 1024.0);
    }
}
