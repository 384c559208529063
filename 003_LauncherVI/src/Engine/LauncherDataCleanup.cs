/*
 * Finds the per-version cache directories under a ports root and splits them into ones to keep and
 * ones that can be deleted, then deletes the deletable ones on request. Scan only reads the disk
 * and builds a CacheCleanupPlan. Run re-checks each removable entry with IsSafeToDelete before
 * deleting it, and that check parses the path again through TryParseVersionCachePath. Describe and
 * LogHint only report on a plan. ClaimStartupHint uses a process-wide flag so that the startup
 * report is claimed once. Links (reparse points) are skipped during enumeration and refused before
 * deletion.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace LauncherVI.Engine;

/// <summary>
/// 版本临时缓存的清理。
///
/// 扫描 <c>ports\&lt;端口&gt;\&lt;版本&gt;\home\cache</c> 这些按版本划分的缓存目录，
/// 保留最新版本和登记过的版本，其余的可以删除以释放空间。
///
/// 全程只碰名字精确匹配 <c>home\cache</c> 的目录；删之前再用绝对路径解析一遍确认
/// 它就在登记端口的版本目录下；绝不清掉要保留的版本。
/// </summary>
internal static class LauncherDataCleanup
{
    /// <summary>体验自己的 home 目录名（<c>&lt;版本&gt;\home</c>）。</summary>
    internal const string HomeFolder = "home";

    /// <summary>缓存目录名（<c>...\home\cache</c>）。</summary>
    internal const string CacheFolder = "cache";

    /// <summary>
    /// Every path and version comparison here is ordinal and ignores case, so "Cache" matches
    /// "cache". Version names are sorted as strings, not as numbers.
    /// </summary>
    private static readonly StringComparer PathComparer = StringComparer.OrdinalIgnoreCase;

    // 启动时的清理提示每次启动只做一次。
    private static int _startupHintClaimed;

    /// <summary>
    /// 把一个绝对路径解析成「端口目录下的 <c>&lt;端口&gt;\&lt;版本&gt;\home\cache</c>」形状。
    /// 不是这个形状、或者跳出了 portsRoot，一律返回 false。
    /// </summary>
    internal static bool TryParseVersionCachePath(string portsRoot, string candidate, out string portName, out string version)
    {
        // The outputs are cleared first, so every false return leaves both of them empty.
        portName = string.Empty;
        version = string.Empty;
        if (string.IsNullOrWhiteSpace(portsRoot) || string.IsNullOrWhiteSpace(candidate))
        {
            return false;
        }

        string root;
        string target;
        string[] parts;
        try
        {
            // GetFullPath resolves relative parts and ".." before the containment check. Trimming
            // trailing separators makes "C:\ports\" and "C:\ports" compare equal.
            root = Path.GetFullPath(portsRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            target = Path.GetFullPath(candidate).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }

        // The candidate must lie under the root and must not be the root itself.
        if (root.Length == 0 || !LauncherPaths.IsInside(root, target) || PathComparer.Equals(root, target))
        {
            return false;
        }

        try
        {
            // For example, root C:\ports and target C:\ports\game\1.2\home\cache give the relative
            // path "game\1.2\home\cache", which splits into four parts.
            parts = Path.GetRelativePath(root, target)
                .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            return false;
        }

        // 端口\版本\home\cache 必须是严格的四段，一段都不能多、不能少。
        if (parts.Length != 4
            || !PathComparer.Equals(parts[2], HomeFolder)
            || !PathComparer.Equals(parts[3], CacheFolder))
        {
            return false;
        }

        // The port and version segments must be plain names, because they are handed back and used
        // as keys.
        if (IsUnsafeSegment(parts[0]) || IsUnsafeSegment(parts[1]))
        {
            return false;
        }

        portName = parts[0];
        version = parts[1];
        return true;
    }

    private static bool IsUnsafeSegment(string segment)
    {
        // A segment is rejected when it is empty, when it is "." or "..", or when it contains any
        // character that is invalid in a file name.
        return segment.Length == 0
               || segment is "." or ".."
               || segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0;
    }

    // ------------------------------------------------------------------ 扫描

    /// <summary>
    /// 扫描 <c>ports</c> 根：找出所有 <c>home\cache</c>，按最新版本目录
    /// 与 <paramref name="keepVersions"/>（端口 → 要保留的版本名集合）分成
    /// 「保留」和「可删 / 释放了多少空间」。不删任何东西。
    /// </summary>
    internal static CacheCleanupPlan Scan(
        string portsRoot,
        IReadOnlyDictionary<string, IReadOnlyCollection<string>>? keepVersions)
    {
        string root;
        try
        {
            // A blank root becomes an empty string, which the next check turns into an empty plan.
            root = string.IsNullOrWhiteSpace(portsRoot)
                ? string.Empty
                : Path.GetFullPath(portsRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // If the path cannot be resolved, an empty plan carrying the raw input is returned
            // instead of an exception.
            return CacheCleanupPlan.Empty(portsRoot ?? string.Empty);
        }

        if (root.Length == 0 || !Directory.Exists(root))
        {
            return CacheCleanupPlan.Empty(root);
        }

        var removable = new List<VersionCacheDir>();
        var kept = new List<KeptVersionCache>();

        // SafeDirectories already skips links and swallows enumeration errors, so an unreadable
        // port directory simply contributes nothing.
        foreach (var portDir in SafeDirectories(root))
        {
            var portName = Path.GetFileName(portDir);
            if (IsUnsafeSegment(portName))
            {
                continue;
            }

            // 先收集这个端口下所有实际存在的 home\cache，再定「最新」。
            var found = new List<(string Version, string CacheDir)>();
            foreach (var versionDir in SafeDirectories(portDir))
            {
                var version = Path.GetFileName(versionDir);
                if (IsUnsafeSegment(version))
                {
                    continue;
                }

                // For example, versionDir C:\ports\game\1.2 gives C:\ports\game\1.2\home\cache.
                // Versions that have no such directory are ignored entirely.
                var cacheDir = Path.Combine(versionDir, HomeFolder, CacheFolder);
                if (!Directory.Exists(cacheDir))
                {
                    continue;
                }

                // 必须通过保守解析：不是这个端口的版本目录就不处理。
                string parsedPort;
                string parsedVersion;
                // The combined path is parsed back from the absolute root, and it must name the
                // same port and version that were enumerated. Anything that resolves elsewhere is
                // dropped.
                if (!TryParseVersionCachePath(root, cacheDir, out parsedPort, out parsedVersion)
                    || !PathComparer.Equals(parsedPort, portName)
                    || !PathComparer.Equals(parsedVersion, version))
                {
                    continue;
                }

                found.Add((version, cacheDir));
            }

            if (found.Count == 0)
            {
                continue;
            }

            // "Newest" is the first entry in a descending ordinal string sort, not a numeric
            // comparison. For example, "1.9" ranks above "1.10" because '9' > '1', so "1.9" is the
            // one kept as newest. The found list is non-empty here, so First cannot fail.
            var newest = found
                .Select(entry => entry.Version)
                .OrderByDescending(name => name, PathComparer)
                .First();

            // The keep set uses the same case-insensitive comparer and drops blank names. When
            // keepVersions is null or has no entry for the port, only the newest version is kept.
            HashSet<string> portKeep = new(PathComparer);
            if (keepVersions is not null && keepVersions.TryGetValue(portName, out var registered) && registered is not null)
            {
                portKeep.UnionWith(registered.Where(value => !string.IsNullOrWhiteSpace(value)));
            }

            foreach (var entry in found)
            {
                // Kept entries are never sized and never deleted. They carry a reason string so
                // that Run and LogHint can log why they stayed.
                if (portKeep.Contains(entry.Version) || PathComparer.Equals(entry.Version, newest))
                {
                    kept.Add(new KeptVersionCache(
                        portName,
                        entry.Version,
                        entry.CacheDir,
                        KeepReason(entry.Version, newest, portKeep)));
                    continue;
                }

                // home\cache 本身若变成了别处的链接，就不碰它——只删真实目录。
                if (LauncherPaths.HasReparsePoint(root, entry.CacheDir))
                {
                    kept.Add(new KeptVersionCache(portName, entry.Version, entry.CacheDir, "指向别处的链接，不碰"));
                    continue;
                }

                removable.Add(new VersionCacheDir(
                    portName,
                    entry.Version,
                    entry.CacheDir,
                    LauncherPaths.DirSize(entry.CacheDir, 200000)));
            }
        }

        // The plan's total is the sum of the removable sizes taken at scan time.
        return new CacheCleanupPlan(
            root,
            removable,
            kept,
            removable.Sum(item => item.Bytes));
    }

    private static string KeepReason(string version, string newest, IReadOnlyCollection<string> registered)
    {
        var isRegistered = registered.Contains(version);
        var isNewest = PathComparer.Equals(version, newest);
        if (isRegistered && isNewest)
        {
            return "当前登记版本 + 最新版本";
        }

        if (isRegistered)
        {
            return "登记过的版本（launcher-builds.json / Installed）";
        }

        if (isNewest)
        {
            return "最新版本";
        }

        return "保留";
    }

    // ------------------------------------------------------------------ 执行

    /// <summary>
    /// 真正删除 <paramref name="plan"/> 里的目录。
    /// 删除前再次解析绝对路径，确认它仍在登记端口的版本目录下、且不是保留项之一。
    /// </summary>
    internal static CacheCleanupOutcome Run(CacheCleanupPlan plan)
    {
        // A null plan produces an all-zero outcome with empty lists, and nothing is logged.
        if (plan is null)
        {
            return new CacheCleanupOutcome(0, 0, 0, Array.Empty<string>(), Array.Empty<string>());
        }

        var removed = new List<string>();
        var failed = new List<string>();
        long freedBytes = 0;

        foreach (var item in plan.Removable)
        {
            // Each entry is validated again because the disk may have changed since Scan. A
            // refused entry is counted as failed, not silently dropped.
            if (!IsSafeToDelete(plan, item.CacheDir, item.PortName, item.Version, out var reason))
            {
                failed.Add(item.CacheDir);
                LauncherLog.Write("cleanup", $"跳过 {item.CacheDir}：{reason}");
                continue;
            }

            // The size is measured again just before deletion, so freedBytes reflects what is
            // there now rather than the scan-time Bytes.
            var bytes = LauncherPaths.DirSize(item.CacheDir, 200000);
            try
            {
                var info = new DirectoryInfo(item.CacheDir);
                // The link attribute is checked again immediately before the recursive delete.
                // Throwing IOException sends this case down the same failure path as a failed
                // delete.
                if (info.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    throw new IOException("目标是指向别处的链接");
                }

                Directory.Delete(item.CacheDir, recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException)
            {
                failed.Add(item.CacheDir);
                LauncherLog.Write("cleanup", $"删除失败 {item.CacheDir}：{ex.Message}");
                continue;
            }

            // Bytes are counted as freed only after Delete returns without an exception.
            freedBytes += bytes;
            removed.Add(item.CacheDir);
            LauncherLog.Write("cleanup", $"已删除旧版缓存 {item.CacheDir}（端口 {item.PortName} · 版本 {item.Version} · {LauncherPaths.FormatBytes(bytes)}）");
        }

        // Kept entries are logged after the deletions, followed by one summary line of counts.
        foreach (var keep in plan.Kept)
        {
            LauncherLog.Write("cleanup", $"保留 {keep.CacheDir}（{keep.Reason}）");
        }

        LauncherLog.Write("cleanup",
            $"旧版缓存清理：删除 {removed.Count} 份（{LauncherPaths.FormatBytes(freedBytes)}），" +
            $"保留 {plan.Kept.Count} 份，失败 {failed.Count} 份");

        return new CacheCleanupOutcome(removed.Count, failed.Count, freedBytes, removed, failed);
    }

    /// <summary>
    /// 删除前的最后一道保险：路径必须解析得回登记端口的版本目录，
    /// 与 <paramref name="plan"/> 删除清单里的目录一致，
    /// 且不在保留名单里。
    /// </summary>
    internal static bool IsSafeToDelete(CacheCleanupPlan plan, string cacheDir, string portName, string version, out string reason)
    {
        reason = string.Empty;
        if (plan is null)
        {
            reason = "没有清理计划";
            return false;
        }

        string parsedPort;
        string parsedVersion;
        // The checks run in a fixed order: shape, agreement with the plan, keep list, membership,
        // existence, link. The first check that fails sets the reason.
        if (!TryParseVersionCachePath(plan.PortsRoot, cacheDir, out parsedPort, out parsedVersion))
        {
            reason = "路径不是 <ports>\\<端口>\\<版本>\\home\\cache 这个形状";
            return false;
        }

        if (!PathComparer.Equals(parsedPort, portName) || !PathComparer.Equals(parsedVersion, version))
        {
            reason = "路径与计划里登记的不一致";
            return false;
        }

        // Even a path of the correct shape is refused if the plan marks its port and version as
        // kept.
        if (plan.IsKept(parsedPort, parsedVersion))
        {
            reason = "这个版本要保留";
            return false;
        }

        // A path is accepted only if it equals one of the plan's removable directories by
        // case-insensitive full-string comparison. A correctly shaped path that Scan did not list
        // is therefore refused.
        if (plan.Removable.All(item => !PathComparer.Equals(item.CacheDir, cacheDir)))
        {
            reason = "不在本次计划的删除清单里";
            return false;
        }

        // A directory that is already gone, for example when the same plan is run twice, shows up
        // as a failure in Run.
        if (!Directory.Exists(cacheDir))
        {
            reason = "目录已经不存在";
            return false;
        }

        if (LauncherPaths.HasReparsePoint(plan.PortsRoot, cacheDir))
        {
            reason = "路径上有指向别处的链接";
            return false;
        }

        return true;
    }

    // ------------------------------------------------------------------ 启动时的提示

    /// <summary>供设置页 / 启动提示使用的一行说明。</summary>
    internal static string Describe(CacheCleanupPlan plan)
    {
        if (plan is null || !plan.HasWork)
        {
            return "没有发现可清理的旧版缓存";
        }

        // The message is formatted with the invariant culture, so the count is not rendered
        // differently on different locales.
        return string.Create(CultureInfo.InvariantCulture,
            $"发现可清理的旧版缓存 {plan.Count} 份，可释放 {plan.RemovableSizeText}（保留 {plan.Kept.Count} 份）");
    }

    /// <summary>
    /// 启动时只记日志，绝不提示、绝不删除。
    /// </summary>
    internal static void LogHint(CacheCleanupPlan plan)
    {
        // This only writes to the log. It neither deletes anything nor shows anything to the user.
        if (plan is null || !plan.HasWork)
        {
            LauncherLog.Write("cleanup", "旧版缓存：没有发现可清理的按版本目录");
            return;
        }

        LauncherLog.Write("cleanup",
            $"发现可清理的旧版缓存 {plan.Count} 份 / {plan.RemovableSizeText}（{plan.PortsRoot}）；" +
            $"不会自动删除，入口：设置 → 通用 → 旧版缓存 →「清理旧版缓存」");

        // At most eight removable entries are listed. For example, a plan with 11 entries logs 8
        // lines and then "另外还有 3 份".
        foreach (var item in plan.Removable.Take(8))
        {
            LauncherLog.Write("cleanup", $"  可清理：{item.CacheDir}（{item.SizeText}）");
        }

        if (plan.Count > 8)
        {
            LauncherLog.Write("cleanup", $"  …… 另外还有 {plan.Count - 8} 份");
        }

        foreach (var keep in plan.Kept)
        {
            LauncherLog.Write("cleanup", $"  保留：{keep.CacheDir}（{keep.Reason}）");
        }
    }

    /// <summary>整个进程内只提示一次。</summary>
    internal static bool ClaimStartupHint()
    {
        // Exchange stores 1 and returns the previous value, so only the first caller sees 0 and
        // gets true, even when calls race. The flag is never reset.
        return Interlocked.Exchange(ref _startupHintClaimed, 1) == 0;
    }

    /// <summary>
    /// 列出 <paramref name="directory"/> 的子目录——
    /// 只返回真实目录，遇到指向别处的链接直接跳过，不把它递归进去。
    /// </summary>
    private static IEnumerable<string> SafeDirectories(string directory)
    {
        string[] children;
        try
        {
            // If the directory listing fails, the sequence ends with no items.
            children = Directory.GetDirectories(directory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            yield break;
        }

        foreach (var child in children)
        {
            bool isLink;
            try
            {
                // If a child's attributes cannot be read, that child is skipped rather than
                // treated as a real directory.
                isLink = new DirectoryInfo(child).Attributes.HasFlag(FileAttributes.ReparsePoint);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            // Links are never yielded, so Scan never descends through them into another location.
            if (!isLink)
            {
                yield return child;
            }
        }
    }
}
