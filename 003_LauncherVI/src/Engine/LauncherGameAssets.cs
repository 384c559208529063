namespace LauncherVI.Engine;

/// <summary>
/// Checks that a Port folder carries the archive files the game expects, and looks for a complete
/// archive set below or beside it when it does not.
/// </summary>
internal static class LauncherGameAssets
{
    /// <summary>
    /// This one bound caps both the sibling scan and the breadth-first search.
    /// </summary>
    private const int MaxProbeDirs = 256;

    /// <summary>Archive files a complete game folder carries.</summary>
    internal static readonly string[] Archives = [
        "anim.rpf", "appdata0.rpf", "audio.rpf", "common.rpf", "data.rpf", "levels.rpf",
        "movies.rpf", "navmeshes.rpf", "packs.rpf", "script.rpf", "shaders.rpf", "textures.rpf"
    ];

    /// <summary>
    /// Xbox front-end DLLs. A folder lacking every one of them as well as the archives is not blocked.
    /// </summary>
    internal static readonly string[] TitleDlls = [
        "XboxBvhBuilder.dll",
        "amd_fidelityfx_loader_xbox.dll",
        "libHttpClient.GDK.dll",
        "Bink2Scarlett.dll",
    ];

    private static readonly string[] ProbeNoise = [
        "$recycle.bin", "system volume information", "windows", "program files", "program files (x86)",
        "programdata", "appdata", "node_modules", ".git"
    ];

    /// <summary>
    /// Check whether the Port tree next to (or under) a chosen executable carries the asset set the
    /// game expects.
    /// </summary>
    internal static ArchiveCheck Inspect(string gameExePath)
    {
        // No executable: nothing to check here, so do not block.
        if (string.IsNullOrWhiteSpace(gameExePath))
        {
            return new ArchiveCheck(Ok: true, Missing: Array.Empty<string>(), ArchiveDir: string.Empty);
        }

        var directory = Path.GetDirectoryName(gameExePath) ?? string.Empty;
        if (directory.Length == 0 || !Directory.Exists(directory))
        {
            return new ArchiveCheck(Ok: true, Missing: Array.Empty<string>(), ArchiveDir: string.Empty);
        }

        var missing = MissingArchives(directory);
        if (missing.Count == 0)
        {
            return new ArchiveCheck(Ok: true, Missing: Array.Empty<string>(), ArchiveDir: string.Empty);
        }

        // Some archives are here, so the set belongs to this folder and is incomplete.
        if (missing.Count < Archives.Length)
        {
            return new ArchiveCheck(Ok: false, missing, ArchiveDir: string.Empty);
        }

        // None of the twelve archives is here. Look below, then beside. A hit fills ArchiveDir but
        // still reports Ok false.
        var nested = FindNestedArchiveDir(directory);
        if (nested.Length > 0)
        {
            return new ArchiveCheck(Ok: false, missing, nested);
        }

        var sibling = FindArchiveSetBeside(directory);
        if (sibling.Length > 0)
        {
            return new ArchiveCheck(Ok: false, missing, sibling);
        }

        // The title executable with no archive set anywhere always blocks, whatever DLLs are
        // present.
        if (IsScarlettExecutable(gameExePath))
        {
            return new ArchiveCheck(Ok: false, missing, ArchiveDir: string.Empty);
        }

        // No archives and none of the title DLLs either: don't block.
        if (MissingTitleDlls(directory).Count >= TitleDlls.Length)
        {
            return new ArchiveCheck(Ok: true, Missing: Array.Empty<string>(), ArchiveDir: string.Empty);
        }

        // No archives, but at least one title DLL is present, so the folder looks like a broken
        // title install and blocks.
        return new ArchiveCheck(Ok: false, missing, ArchiveDir: string.Empty);
    }

    private static bool IsScarlettExecutable(string path)
        => string.Equals(Path.GetFileName(path), LauncherGameAssets.ScarlettExecutable, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Pick out the one directory that sits as a sibling of <paramref name="dir"/> and carries the
    /// complete set of the canonical archives. Empty string when none is found, when more than
    /// one candidate matches, or when a scan limit would make the answer unknown.
    /// </summary>
    internal static string FindArchiveSetBeside(string dir)
    {
        string parent;
        string selfFull;
        try
        {
            parent = Path.GetDirectoryName(Path.GetFullPath(dir)) ?? string.Empty;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return string.Empty;
        }
        if (parent.Length == 0 || !Directory.Exists(parent))
        {
            return string.Empty;
        }

        try
        {
            // Full paths on both sides let the folder itself be skipped however it was spelled.
            selfFull = Path.GetFullPath(dir);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return string.Empty;
        }

        var match = string.Empty;
        var checkedSiblings = 0;
        try
        {
            foreach (var candidate in Directory.EnumerateDirectories(parent))
            {
                // At most 256 siblings are read. Past that, a second complete set could go unseen,
                // so the answer is treated as unknown.
                if (checkedSiblings >= MaxProbeDirs)
                {
                    return string.Empty;
                }

                checkedSiblings++;
                var full = Path.GetFullPath(candidate);
                if (string.Equals(full, selfFull, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (ProbeNoise.Contains(Path.GetFileName(full), StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }
                // Linked folders are skipped so one set reached through a link is not counted
                // twice.
                if (new DirectoryInfo(full).Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    continue;
                }
                if (MissingArchives(full).Count == 0)
                {
                    if (match.Length > 0) return string.Empty; // more than one set — do not guess
                    match = full;
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
        return match;
    }

    /// <summary>Archives the directory still lacks, in canonical order.</summary>
    internal static IReadOnlyList<string> MissingArchives(string dir) => MissingFiles(dir, Archives);

    /// <summary>Title DLLs the directory still lacks, in canonical order.</summary>
    internal static IReadOnlyList<string> MissingTitleDlls(string dir) => MissingFiles(dir, TitleDlls);

    private static IReadOnlyList<string> MissingFiles(string dir, IReadOnlyList<string> expected)
    {
        // Names keep the order of expected, so Missing follows the canonical list.
        var missing = new List<string>(expected.Count);
        foreach (var name in expected)
        {
            if (!File.Exists(Path.Combine(dir, name)))
            {
                missing.Add(name);
            }
        }
        return missing;
    }

    /// <summary>
    /// Breadth-first search below <paramref name="root"/>, down to <paramref name="maxDepth"/> levels,
    /// for the closest directory whose own archives are complete. Probes at most a bounded number of
    /// directories; empty string when none is found.
    /// </summary>
    internal static string FindNestedArchiveDir(string root, int maxDepth = 2)
    {
        return FindNestedArchiveDir(root, maxDepth, requireExecutable: false);
    }

    /// <summary>
    /// Locate the Xbox title directory below a Port root. Unlike
    /// <see cref="FindNestedArchiveDir(string,int)"/>, this requires
    /// <c>game_scarlett_master.exe</c> next to a complete archive set, and gives an empty answer
    /// when the root itself already qualifies or when more than one directory matches.
    /// </summary>
    internal static string FindNestedGameDirectory(string root)
    {
        if (File.Exists(Path.Combine(root, ScarlettExecutable))
            && MissingArchives(root).Count == 0)
        {
            return string.Empty;
        }

        return FindNestedArchiveDir(root, maxDepth: 2, requireExecutable: true);
    }

    private static string FindNestedArchiveDir(string root, int maxDepth, bool requireExecutable)
    {
        if (root.Length == 0 || !Directory.Exists(root))
        {
            return string.Empty;
        }

        var frontier = new Queue<(string Path, int Depth)>();
        frontier.Enqueue((root, 0));
        var probed = 0;
        var match = string.Empty;
        while (frontier.Count > 0 && probed < MaxProbeDirs)
        {
            var (candidate, depth) = frontier.Dequeue();
            probed++;
            // depth > 0 means the root itself never matches here.
            if (depth > 0
                && (!requireExecutable || File.Exists(Path.Combine(candidate, ScarlettExecutable)))
                && MissingArchives(candidate).Count == 0)
            {
                if (!requireExecutable)
                {
                    // Breadth-first order makes the first match the closest one.
                    return candidate;
                }

                // A second title directory makes the answer ambiguous, so none is returned.
                if (match.Length > 0)
                {
                    return string.Empty;
                }

                match = candidate;
            }
            // With maxDepth 2, the root's children and grandchildren are checked.
            if (depth >= maxDepth)
            {
                continue;
            }
            IEnumerable<string> subdirs;
            try
            {
                // EnumerateDirectories is lazy, so errors while iterating surface in the foreach
                // and are caught by the second try.
                subdirs = Directory.EnumerateDirectories(candidate);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            try
            {
                foreach (var sub in subdirs)
                {
                    // Skip folders known to carry no game content, so the bounded breadth does
                    // not get eaten by them.
                    var name = Path.GetFileName(sub);
                    if (ProbeNoise.Contains(name, StringComparer.OrdinalIgnoreCase)
                        || new DirectoryInfo(sub).Attributes.HasFlag(FileAttributes.ReparsePoint))
                    {
                        continue;
                    }

                    // Once dequeued plus queued reach 256, the scan cannot finish. For example, 10
                    // probed and 246 queued gives up here rather than report a match that might
                    // not be unique.
                    if (requireExecutable && probed + frontier.Count >= MaxProbeDirs)
                    {
                        return string.Empty;
                    }
                    frontier.Enqueue((sub, depth + 1));
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                continue;
            }
        }

        if (frontier.Count > 0)
        {
            // The limit was reached before every queued branch was read. Never turn that unknown
            // into a definite "no title here".
            return string.Empty;
        }

        return match;
    }

    /// <summary>
    /// Ok false with a non-empty ArchiveDir means a complete set was found elsewhere; Missing lists
    /// what this folder lacks, in canonical order.
    /// </summary>
    internal readonly record struct ArchiveCheck(bool Ok, IReadOnlyList<string> Missing, string ArchiveDir);
    /// <summary>Title executable expected inside an Xbox Port root.</summary>
    internal const string ScarlettExecutable = "game_scarlett_master.exe";
}
