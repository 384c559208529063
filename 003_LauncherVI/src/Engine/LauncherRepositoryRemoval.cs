/*
 * Turns a repository's install and shader folders into a checked deletion plan, then deletes that
 * plan from disk. Plan runs every non-blank candidate through Collect, which normalises it, asks
 * SafetyRefusal for a verdict, records and logs refusals, and keeps accepted paths once each,
 * longest first. Execute takes that plan. Without a progress callback it deletes each root whole.
 * With one, it first lists every file and subfolder read-only to get a total, then deletes item by
 * item while sending throttled progress. Either way, a root that still exists afterwards becomes a
 * leftover and makes the outcome fail; PruneEmptyParents separately removes emptied ancestors up
 * to a floor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LauncherVI.Engine
{
    /// <summary>删除内容管理里一个分库的本机目录（玩家自己加的 MOD / 汉化 / 着色器）。这是唯一真正删本机文件的地方。
    ///
    /// 设计原则：删除的安全由“结构”保证，而不是靠逐条字面黑名单。
    ///
    ///   结构判断：
    ///   1. 目录必须是绝对路径，规范化之后不是盘符根；
    ///   2. 绝不删启动器自己的数据目录、它的上级和它的直系子目录，也不删游戏目录本身，更不删它的上级。
    ///   3. 真的删不掉（文件占用等）就写日志并报给调用方，而不是悄悄失败写“删除成功”。</summary>
    internal static class LauncherRepositoryRemoval
    {
        /// <summary>
        /// Both separator kinds, so trailing slashes of either form are trimmed before comparing;
        /// "D:\Mods\" and "D:\Mods/" both become "D:\Mods".
        /// </summary>
        private static readonly char[] Separators =
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar];

        /// <summary>按开关把候选目录收成计划。<paramref name="installDirs" /> 在
        /// <paramref name="deleteFiles" /> 时收入，<paramref name="shaderDirs" /> 在
        /// <paramref name="deleteShaders" /> 时收入。每个候选都过 <see cref="SafetyRefusal" />：
        /// 被拒绝的进 Refused 并附原因。结果不重复，按路径从长到短排好。</summary>
        internal static RepositoryRemovalPlan Plan(
            string repo, IEnumerable<string> installDirs, IEnumerable<string> shaderDirs,
            bool deleteFiles, bool deleteShaders, string dataDir, string gameDir)
        {
            var folders = new List<string>();
            var refused = new List<RefusedFolder>();
            // Shared by both Collect calls and case-insensitive, so a folder listed as both an
            // install and a shader folder, or spelled in different case, enters the plan once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (deleteFiles) Collect(installDirs, dataDir, gameDir, folders, refused, seen);
            if (deleteShaders) Collect(shaderDirs, dataDir, gameDir, folders, refused, seen);
            // 逆序：先删更长（更深）的路径，最后删各自的父目录。
            folders.Sort((left, right) => right.Length.CompareTo(left.Length));
            return new RepositoryRemovalPlan(repo, folders, refused);
        }
        /// <summary>结构安全边界：返回拒绝原因；空串表示可删。
        /// ① 空路径 / 不是绝对路径 / 路径无效 / 盘符根 → 拒。
        /// ② 启动器自己存文件的数据目录本身、它的上级、它的直系子目录 → 永远不删。
        /// ③ 游戏目录本身 / 它的上级 → 永远不删。</summary>
        internal static string SafetyRefusal(string folder, string dataDir, string gameDir)
        {
            if (string.IsNullOrWhiteSpace(folder)) return "空路径";
            if (!Path.IsPathFullyQualified(folder)) return "不是绝对路径";
            string full;
            // GetFullPath collapses segments such as ".." so the checks below see the real target;
            // the listed exceptions become a refusal instead of propagating.
            try { full = Path.GetFullPath(folder); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            { return "路径无效"; }

            string root = Path.GetPathRoot(full) ?? string.Empty;
            // Trimming both sides lets a root match with or without its separator: for C:\ the
            // root "C:\" and the path both trim to "C:", so it is refused.
            if (root.Length > 0 && Same(full.TrimEnd(Separators), root.TrimEnd(Separators)))
            {
                return "盘符根目录";
            }

            if (!string.IsNullOrWhiteSpace(dataDir))
            {
                string protectedData = dataDir.TrimEnd(Separators);
                if (Same(full.TrimEnd(Separators), protectedData)) return "是启动器数据目录本身";
                // IsInside is called with the candidate first here and with dataDir first on the
                // next check, so the two tests look in opposite directions.
                if (LauncherPaths.IsInside(full, dataDir)) return "是启动器数据目录的上级";
                // Both conditions must hold, so a deeper folder under the data dir, such as a
                // grandchild, is not refused by this rule.
                if (LauncherPaths.IsInside(dataDir, full) && IsDirectChild(protectedData, full))
                {
                    return "是启动器数据目录的直系子目录";
                }
            }
            // A blank gameDir skips this rule entirely, just as a blank dataDir skips the three
            // before it.
            if (!string.IsNullOrWhiteSpace(gameDir) && LauncherPaths.IsInside(full, gameDir))
            {
                return "是游戏目录本身或它的上级";
            }
            return string.Empty;
        }

        /// <summary>
        /// 按计划执行删除。<paramref name="progress" />（可选）收到显示层可直接用的进度包：
        /// 已完成条数、总条数和当前正在处理的分库。收集清单之前先发一次 Indeterminate 的进度。
        /// </summary>
        internal static RepositoryRemovalOutcome Execute(RepositoryRemovalPlan plan, Action<RepositoryRemovalProgress>? progress = null)
        {
            var deleted = new List<string>();
            var leftover = new List<string>();

            // No listing pass here: each root goes to DeleteTree whole and is judged only by
            // whether it still exists afterwards.
            if (progress is null)
            {
                foreach (string folder in plan.Folders)
                {
                    // A root that is already gone counts as deleted, not as a leftover.
                    if (!Directory.Exists(folder)) { deleted.Add(folder); continue; }
                    LauncherPaths.DeleteTree(folder);
                    if (Directory.Exists(folder)) leftover.Add(folder);
                    else deleted.Add(folder);
                }
            }
            else
            {
                // Sent before the listing pass, which can be slow on large trees, so the UI can
                // show a busy state; the counts are 0 of 0.
                progress(new RepositoryRemovalProgress(0, 0, string.Empty, true));

                // 先收集一遍清单（只读），同时得出总量分母。
                // 收集和删除分开，是为了进度对得上。
                var entries = new List<(
                    string Root, string Label,
                    bool WasDirectory, bool IsReparsePoint,
                    List<string> Files, List<string> Dirs)>(plan.Folders.Count);
                int totalItems = 0;
                foreach (string folder in plan.Folders)
                {
                    // Label is the last path segment; trimming first keeps a trailing separator
                    // from giving an empty name, and if it is still empty the full path is used.
                    string label = Path.GetFileName(folder.TrimEnd(Separators));
                    if (label.Length == 0) label = folder;
                    if (!Directory.Exists(folder))
                    {
                        entries.Add((folder, label, false, false, [], []));
                        totalItems++;
                        continue;
                    }
                    bool reparse = false;
                    // If the attributes can't be read, the folder is treated as a normal directory
                    // and listed in full.
                    try { reparse = new DirectoryInfo(folder).Attributes.HasFlag(FileAttributes.ReparsePoint); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
                    { reparse = false; }
                    if (reparse)
                    {
                        // 重解析点不深入收集，只算一条。
                        entries.Add((folder, label, true, true, [], []));
                        totalItems++;
                        continue;
                    }
                    var (files, dirs) = CollectEntriesSafe(folder);
                    entries.Add((folder, label, true, false, files, dirs));
                    // Files plus subfolders plus one final step for the root: a root with 3 files
                    // and 2 subfolders counts 6.
                    totalItems += Math.Max(1, files.Count + dirs.Count + 1);
                }

                // 第一次汇报强制发出。
                const long ReportIntervalMilliseconds = 40;
                int completed = 0;
                long lastReportTick = Environment.TickCount64;
                // With no folders, FirstOrDefault yields a default tuple whose Label is null, so
                // "" is used and progress shows 0 of 1 because the total is clamped.
                ReportRemoval(entries.FirstOrDefault().Label ?? string.Empty, force: true);

                foreach (var entry in entries)
                {
                    // Missing roots and reparse points are one item each; only an existing reparse
                    // point goes to DeleteTree.
                    if (!entry.WasDirectory || entry.IsReparsePoint)
                    {
                        if (entry.WasDirectory) LauncherPaths.DeleteTree(entry.Root);
                        completed++;
                        ReportRemoval(entry.Label, force: true);
                        if (Directory.Exists(entry.Root)) leftover.Add(entry.Root);
                        else deleted.Add(entry.Root);
                        continue;
                    }

                    foreach (string f in entry.Files)
                    {
                        // Failures are swallowed per file; a file that stays keeps its folders
                        // from being removed, which surfaces only as the root becoming a leftover.
                        TryDeleteFile(f);
                        completed++;
                        ReportRemoval(entry.Label);
                    }
                    // 逆序删子目录：后收集到的更深，先删。
                    for (int i = entry.Dirs.Count - 1; i >= 0; i--)
                    {
                        // CollectEntriesSafe adds a subfolder only while enumerating its parent,
                        // so every descendant appears after its ancestors, and walking backwards
                        // empties children before parents.
                        TryDeleteEmptyDir(entry.Dirs[i]);
                        completed++;
                        ReportRemoval(entry.Label);
                    }
                    // 收尾：把根本身删掉或加进剩余清单。
                    if (Directory.Exists(entry.Root)) LauncherPaths.DeleteTree(entry.Root);
                    completed++;
                    ReportRemoval(entry.Label, force: true);
                    if (Directory.Exists(entry.Root)) leftover.Add(entry.Root);
                    else deleted.Add(entry.Root);
                }

                // Local function sharing completed, lastReportTick and totalItems; unforced calls
                // within 40 ms of the last report are dropped, so only forced reports are sure to
                // arrive.
                void ReportRemoval(string label, bool force = false)
                {
                    // 节流：force 时不看间隔。
                    long now = Environment.TickCount64;
                    if (!force && now - lastReportTick < ReportIntervalMilliseconds) return;
                    lastReportTick = now;
                    // The total is clamped to at least 1 so a consumer dividing by it never
                    // divides by zero.
                    progress(new RepositoryRemovalProgress(completed, Math.Max(1, totalItems), label, Indeterminate: false));
                }
            }

            // Ok depends only on leftovers; folders refused during planning do not affect it.
            if (leftover.Count == 0)
                return new RepositoryRemovalOutcome(true, string.Empty, deleted, leftover);
            // Only the first leftover is named in the message; the full list is returned in
            // Leftover.
            string reason = "目录删不掉（可能仍被占用）：" + leftover[0];
            LauncherLog.Write("repository", "卸载 " + plan.Repo + " 时" + reason);
            return new RepositoryRemovalOutcome(false, reason, deleted, leftover);
        }

        /// <summary>收集 root 下全部文件 + 子目录；重解析点只记下，不深入。
        /// 收集是纯读，无删除操作。</summary>
        private static (List<string> Files, List<string> Dirs) CollectEntriesSafe(string root)
        {
            var files = new List<string>();
            var dirs = new List<string>();
            // An explicit stack instead of recursion, so deep trees don't grow the call stack.
            var stack = new Stack<string>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                string current = stack.Pop();
                try
                {
                    var info = new DirectoryInfo(current);
                    foreach (FileInfo file in info.EnumerateFiles())
                        files.Add(file.FullName);
                    foreach (DirectoryInfo sub in info.EnumerateDirectories())
                    {
                        // Reparse-point subfolders still get a delete attempt, but their contents
                        // are never listed.
                        dirs.Add(sub.FullName);
                        // 重解析点只加进清单、由 TryDeleteEmptyDir 单独解开，不深入递归。
                        if (!sub.Attributes.HasFlag(FileAttributes.ReparsePoint))
                            stack.Push(sub.FullName);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
                {
                    // 读不到的目录跳过，收集不报错——删不动的在 Execute 返回的剩余清单里用户知道。
                }
            }
            return (files, dirs);
        }
        private static void TryDeleteFile(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            { /* 单个文件删不掉（占用等）不中断整个卸载，统一在收尾时汇报剩余目录。 */ }
        }

        private static void TryDeleteEmptyDir(string path)
        {
            // Non-recursive delete only succeeds on an empty folder, which is why files go first
            // and subfolders are walked deepest first.
            try { if (Directory.Exists(path)) Directory.Delete(path, recursive: false); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            { /* 非空或占用的目录留在原地，由最后汇报的剩余目录清单收口。 */ }
        }

        /// <summary>
        /// Ordinal, case-insensitive and untrimmed; callers trim separators themselves where
        /// needed.
        /// </summary>
        private static bool Same(string left, string right)
            => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

        /// <summary>从 <paramref name="folder" /> 的父目录起逐级向上删空目录，
        /// 到 <paramref name="stopAt" /> 为止（不含它本身）；遇到非空或删不掉的目录就停。</summary>
        internal static void PruneEmptyParents(string folder, string stopAt)
        {
            if (string.IsNullOrWhiteSpace(folder) || string.IsNullOrWhiteSpace(stopAt)) return;
            string floor, parent;
            try
            {
                floor = Path.GetFullPath(stopAt);
                // Starts at the folder's parent: for D:\G\Mods\A\B with stopAt D:\G it tries
                // D:\G\Mods\A, then D:\G\Mods, and stops on reaching D:\G.
                parent = Path.GetDirectoryName(Path.GetFullPath(folder));
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return; }

            while (parent is not null
                && !Same(parent, floor)
                && LauncherPaths.IsInside(floor, parent))
            {
                // A missing ancestor is stepped over rather than ending the walk.
                if (!Directory.Exists(parent))
                {
                    parent = Path.GetDirectoryName(parent);
                    continue;
                }
                try
                {
                    // Stops at the first folder that still holds any entry, so nothing with
                    // content is removed here.
                    if (Directory.EnumerateFileSystemEntries(parent).Any()) break;
                    Directory.Delete(parent);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { break; }
                parent = Path.GetDirectoryName(parent);
            }
        }

        private static void Collect(
            IEnumerable<string> candidates, string dataDir, string gameDir,
            List<string> folders, List<RefusedFolder> refused, HashSet<string> seen)
        {
            foreach (string raw in candidates)
            {
                // Blank entries are dropped without a refusal record.
                if (string.IsNullOrWhiteSpace(raw)) continue;
                string full;
                try { full = Path.GetFullPath(raw); }
                catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
                {
                    // The raw text is recorded because no normalised form could be made.
                    refused.Add(new RefusedFolder(raw, "路径无效"));
                    continue;
                }
                string verdict = SafetyRefusal(full, dataDir, gameDir);
                if (verdict.Length > 0)
                {
                    // Refusals are not deduplicated, so an unsafe path listed twice is reported
                    // twice.
                    refused.Add(new RefusedFolder(full, verdict));
                    LauncherLog.Write("repository", "卸载时跳过目录（" + verdict + "）：" + full);
                    continue;
                }
                // 同一个目录被登记多次、大小写不同时只算一次。
                if (seen.Add(full)) folders.Add(full);
            }
        }

        private static bool IsDirectChild(string parent, string child)
        {
            // Trimming first matters: GetDirectoryName("D:\Data\ports\") returns "D:\Data\ports"
            // itself, while "D:\Data\ports" gives "D:\Data".
            string? parentOfChild = Path.GetDirectoryName(child.TrimEnd(Separators));
            return parentOfChild is not null
                && Same(parentOfChild.TrimEnd(Separators), parent);
        }
    }
}
