/*
 * Searches local drives for game folders with a bounded breadth-first walk, reads a path setting
 * from victory.toml, and checks a folder the user chose. LocalDrives gives FindGameDirs the roots
 * of ready fixed and removable drives. Each top-level folder that passes RootNoise is queued at
 * depth 1. Each folder taken from the queue is either recorded as a hit, when it holds
 * GameExeName, or expanded into its children until maxDepth. ValidateGameDir stands apart: it
 * checks a path already chosen and leaves the exe lookup to LauncherLaunch.FindGameExe.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace LauncherVI.Engine;

internal static class LauncherScan
{
    /// <summary>
    /// Compared case-insensitively with bare file names during the scan, so a folder counts as a
    /// hit only when the exe sits directly inside it.
    /// </summary>
    internal const string GameExeName = "game_scarlett_master.exe";

    /// <summary>
    /// Returned even when the walk stops early; Found then holds the hits made so far, in the order
    /// they were visited.
    /// </summary>
    internal sealed class ScanResult
    {
        internal List<string> Found { get; } = new();
        internal int Visited { get; set; }
        /// <summary>
        /// Set whenever the loop breaks with folders still queued: past the deadline, at the
        /// maxDirs cap, or on cancellation.
        /// </summary>
        internal bool TimedOut { get; set; }
    }

    /// <summary>
    /// Applied only to the names of folders at drive level. Only the '$' alternative is anchored;
    /// the others match anywhere in the name, so 'My Windows Games' is skipped along with 'Windows'
    /// and '$Recycle.Bin'.
    /// </summary>
    private static readonly Regex RootNoise = new(
        @"^\$|windows|program files|programdata|recovery|perflogs|system volume",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Applied below drive level. Every alternative matches anywhere in the name,
    /// case-insensitively, so '.github' is also skipped through the '.git' part.
    /// </summary>
    private static readonly Regex ChildNoise = new(
        @"node_modules|\.git|windows|program files|programdata|appdata|\$recycle",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>枚举本机固定盘与可移动盘的根目录。</summary>
    internal static IEnumerable<string> LocalDrives()
    {
        foreach (var drive in DriveInfo.GetDrives())
        {
            if (drive.DriveType is not (DriveType.Fixed or DriveType.Removable))
            {
                continue;
            }

            // A removable drive with no media reports not ready and is left out before any
            // enumeration is tried.
            if (!drive.IsReady)
            {
                continue;
            }

            yield return drive.RootDirectory.FullName;
        }
    }

    /// <summary>
    /// 在本机固定盘与可移动盘的根目录下找启动器扫库。有界 BFS：maxDepth 限递归深度（默认 2，对齐
    /// 旧 Launcher 的两级扫描），maxDirs 限访问目录数，秒级 timeout 兜底；命中即停（不再下探）。
    /// onProgress 随每个访问目录回调（供 UI 显示当前进度）；cancellation 请求取消时立即停止枚举并返回
    /// 已找到的部分。
    /// </summary>
    internal static ScanResult FindGameDirs(
        int maxDepth = 2,
        int maxDirs = 6000,
        TimeSpan? timeout = null,
        Action<string>? onProgress = null,
        CancellationToken cancellation = default)
    {
        var result = new ScanResult();
        // The deadline is fixed before the drive roots are listed, so listing time also counts
        // against the 20-second default.
        var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(20));
        var queue = new Queue<(string Dir, int Depth)>();

        // All top-level folders of every drive are queued before any is visited, so the walk
        // finishes each depth on all drives before it goes one level deeper.
        foreach (var drive in LocalDrives())
        {
            IEnumerable<string> roots;
            try
            {
                roots = Directory.EnumerateDirectories(drive);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var root in roots)
            {
                if (!RootNoise.IsMatch(Path.GetFileName(root)))
                {
                    queue.Enqueue((root, 1));
                }
            }
        }

        while (queue.Count > 0)
        {
            // The budgets are checked before each dequeue, so a folder already being listed always
            // finishes.
            if (DateTime.UtcNow - deadline > TimeSpan.Zero
                || result.Visited >= maxDirs)
            {
                result.TimedOut = true;
                break;
            }
            if (cancellation.IsCancellationRequested)
            {
                result.TimedOut = true;
                break;
            }

            var (dir, depth) = queue.Dequeue();
            // Counted before the listing, so folders that can't be read still use up the maxDirs
            // budget.
            result.Visited++;
            onProgress?.Invoke(dir);

            List<string> files;
            List<string> subdirs;
            try
            {
                // Both lists are built inside the try, so access errors surface here and not in
                // the loops below.
                files = Directory.EnumerateFiles(dir).ToList();
                subdirs = Directory.EnumerateDirectories(dir).ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue; // 无权限/不可读：静默跳过中间目录
            }

            // 目标 exe 是启动器的硬信号 → 登记并截断下探（目录内嵌的无关 exe 不影响）。
            if (files.Any(file => string.Equals(
                Path.GetFileName(file), GameExeName, StringComparison.OrdinalIgnoreCase)))
            {
                result.Found.Add(dir);
                continue;
            }

            // With maxDepth 2, D:\Games is depth 1 and gets expanded. D:\Games\Title is depth 2,
            // so it is checked for the exe but not expanded, and D:\Games\Title\bin is never
            // visited.
            if (depth >= maxDepth)
            {
                continue;
            }

            foreach (var child in subdirs)
            {
                var childName = Path.GetFileName(child);
                if (ChildNoise.IsMatch(childName))
                {
                    continue;
                }
                // 符号链接/目录联接：跳过（避免环路；挂载点不值得下探）。
                if (new DirectoryInfo(child).Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    continue;
                }
                queue.Enqueue((child, depth + 1));
            }
        }

        return result;
    }

    /// <summary>读 victory.toml 的 game_dir，返回存在的原版目录（不存在/读不到返回空串）。</summary>
    internal static string ReadVictoryToml(string dir)
    {
        // The configured path comes back only when it exists as a folder or a file. Any miss
        // yields an empty string: no file, no match, a path that doesn't exist, or an IO or access
        // error.
        var file = Path.Combine(dir, "victory.toml");
        try
        {
            if (!File.Exists(file))
            {
                return string.Empty;
            }
            var content = File.ReadAllText(file);
            // Takes the first line that starts with game_dir = and a quoted value. The lazy match
            // stops at the first quote of the same kind as the opening one, and an empty value does not match.
            var match = Regex.Match(content, "^\\s*game_dir\\s*=\\s*(['\"])(.+?)\\1",
                RegexOptions.Multiline);
            if (!match.Success)
            {
                return string.Empty;
            }
            // Doubled backslashes, as written in a TOML basic string, are collapsed, so
            // 'D:\\Games' becomes 'D:\Games'; single-quoted values get the same collapse.
            var dirValue = match.Groups[2].Value.Replace(@"\\", @"\");
            return Directory.Exists(dirValue) || File.Exists(dirValue) ? dirValue : string.Empty;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }

    /// <summary>原版目录校验：须为绝对路径且存在；目录内找不到目标 exe 时 ok=true 但 msg 提示手动指定。</summary>
    internal static (bool Ok, string Msg, string ExeAbs) ValidateGameDir(string dir)
    {
        // Relative or drive-relative paths such as 'Games' or 'C:Games' fail
        // Path.IsPathFullyQualified.
        if (string.IsNullOrWhiteSpace(dir) || !Path.IsPathFullyQualified(dir))
        {
            return (false, "请选择一个绝对路径的游戏目录", string.Empty);
        }
        if (!Directory.Exists(dir))
        {
            return (false, "该目录不存在", string.Empty);
        }

        // An empty result means no exe was found. The folder is still accepted with a message so
        // the user can name the launch program by hand.
        var exe = LauncherLaunch.FindGameExe(dir, "");
        if (exe.Length == 0)
        {
            return (true, $"目录内没有找到 {GameExeName}，请手动指定启动程序", string.Empty);
        }
        return (true, string.Empty, exe);
    }
}
