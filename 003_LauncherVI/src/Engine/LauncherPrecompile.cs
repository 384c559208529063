/*
 * Works out where a port's shader and pipeline cache lives, checks that the directory can be
 * written, builds the precompile program's command line and environment, runs it while turning its
 * output into progress, and writes notes on the cache's state. ResolveCacheDir picks the directory
 * from the cache mode, the user's shader root and the installed version. BuildPlan expands the
 * adapter's argument template and environment against one placeholder context, and RunPlanAsync
 * runs that plan. At the end of a run, RunPlanAsync sets two static flags,
 * LastLarpPreloadCompleted and LauncherSettings.SkipNextWarmAttemptCredit, which callers read
 * afterwards. The cleanup helpers collect the versions to keep from both settings.Installed and
 * the installed-builds list.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace LauncherVI.Engine;

internal static class LauncherPrecompile
{
    /// <summary>
    /// Index file that non-LARP caches keep under "pipelines". Whether it exists, and its size,
    /// decide whether a cache counts as reusable, and its name appears in the user notes.
    /// </summary>
    private const string PipelineIndexFile = "known-pipelines.bin";

    /// <summary>
    /// A blank or whitespace-only ShaderRoot means there is no user cache root, so callers fall
    /// back to directories under the data dir.
    /// </summary>
    internal static bool HasUserCacheDir(LauncherSettings settings)
    {
        return !string.IsNullOrWhiteSpace(settings.ShaderRoot);
    }

    /// <summary>
    /// An empty repo, or one missing from Installed, yields an empty string. Callers treat that
    /// empty string as "no installed version" when choosing a cache dir.
    /// </summary>
    internal static string InstalledVersionOf(LauncherSettings settings, string repo)
    {
        return repo.Length > 0 && settings.Installed.TryGetValue(repo, out InstalledPort? installed)
            ? installed.Version
            : string.Empty;
    }

    /// <summary>
    /// Per-port cache that carries no version, for example DataDir/ports/&lt;folder&gt;/home/cache.
    /// </summary>
    internal static string PrivateCacheDir(string repo)
    {
        return Path.Combine(PortDataRoot(repo), "home", "cache");
    }

    /// <summary>
    /// Null or blank input becomes "port". Otherwise the repo is trimmed, both slash kinds become
    /// dashes, and the result is slugified, so "owner/name" goes through Slugify("owner-name").
    /// KeepInstalled uses the same folder name as a key, so paths and keep keys must stay in step.
    /// </summary>
    internal static string PortFolder(string repo)
    {
        string trimmed = (repo ?? string.Empty).Trim();
        return LauncherPaths.Slugify(trimmed.Length > 0 ? trimmed.Replace('/', '-').Replace('\\', '-') : "port");
    }

    private static string PortDataRoot(string repo)
    {
        return Path.Combine(LauncherPaths.DataDir, "ports", PortFolder(repo));
    }

    /// <summary>
    /// Returns an empty string when no version is installed, otherwise
    /// DataDir/ports/&lt;folder&gt;/&lt;version segment&gt;/home/cache.
    /// </summary>
    internal static string VersionScopedCacheDir(LauncherSettings settings, string repo)
    {
        string version = InstalledVersionOf(settings, repo);
        return version.Length == 0
            ? string.Empty
            : Path.Combine(PortDataRoot(repo), LauncherPaths.RepoSegment(version), "home", "cache");
    }

    /// <summary>
    /// Lazily yields the installed version's cache first, if it exists on disk. It then yields
    /// every other child of the port data root that holds home/cache. A missing root, or an IO or
    /// access error while listing it, yields nothing.
    /// </summary>
    internal static IEnumerable<string> VersionScopedCacheDirs(LauncherSettings settings, string repo)
    {
        string root = PortDataRoot(repo);
        List<string> children;
        try
        {
            if (!Directory.Exists(root))
            {
                yield break;
            }

            // The children are listed into a list inside the try, because C# forbids yield return
            // inside a try that has a catch clause. That lets the later yields sit outside it.
            children = Directory.EnumerateDirectories(root).ToList();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            yield break;
        }

        // The installed path is normalized so that the comparison below matches full paths. It
        // stays empty when no version is installed, which disables both the first yield and the
        // skip.
        string installed = SafeFullPath(VersionScopedCacheDir(settings, repo));
        if (installed.Length > 0 && Directory.Exists(installed))
        {
            yield return installed;
        }

        // The sort is by name, descending and case-insensitive, not by numeric version. "1.9"
        // therefore comes before "1.10", because '9' sorts after '1'.
        foreach (string directory in children.OrderByDescending(path => path, StringComparer.OrdinalIgnoreCase))
        {
            string cache = Path.Combine(directory, "home", "cache");
            if (!Directory.Exists(cache))
            {
                continue;
            }

            if (installed.Length > 0 && string.Equals(Path.GetFullPath(cache), installed, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            yield return cache;
        }
    }

    /// <summary>
    /// Shared by every non-LARP port when no user root is set.
    /// </summary>
    private static string SharedCacheDir => Path.Combine(LauncherPaths.DataDir, "shader-cache");

    internal static string ResolveCacheDir(LauncherSettings settings)
    {
        return ResolveCacheDir(settings, settings.Ui.SelectedRepo);
    }

    /// <summary>
    /// Any mode other than "perPort", including empty, goes to the first branch. There a LARP repo
    /// gets its own private cache, or ShaderRoot/&lt;repo segment&gt;, while other repos share
    /// SharedCacheDir or ShaderRoot itself. With "perPort" and no root, the version-scoped dir is
    /// used, or the private cache if nothing is installed. With a root the result is
    /// ShaderRoot/per-version/&lt;port&gt;/&lt;version&gt;, with "port" and "unknown" filling any
    /// blank parts.
    /// </summary>
    internal static string ResolveCacheDir(LauncherSettings settings, string repo)
    {
        if (settings.Precompile.CacheMode != "perPort")
        {
            if (LauncherPipelineWarmup.IsLarpRepo(repo))
            {
                if (!HasUserCacheDir(settings))
                {
                    return PrivateCacheDir(repo);
                }

                return Path.Combine(settings.ShaderRoot, LauncherPaths.RepoSegment(repo));
            }

            if (!HasUserCacheDir(settings))
            {
                return SharedCacheDir;
            }

            return settings.ShaderRoot;
        }

        string version = InstalledVersionOf(settings, repo);
        if (!HasUserCacheDir(settings))
        {
            return version.Length > 0 ? VersionScopedCacheDir(settings, repo) : PrivateCacheDir(repo);
        }

        string portSegment = LauncherPaths.RepoSegment(repo.Length > 0 ? repo : "port");
        string versionSegment = LauncherPaths.RepoSegment(version.Length > 0 ? version : "unknown");
        return Path.Combine(settings.ShaderRoot, "per-version", portSegment, versionSegment);
    }

    internal static string PortCacheDir(LauncherSettings settings, string repo)
    {
        return ResolveCacheDir(settings, repo);
    }

    /// <summary>
    /// Maps each PortFolder name, case-insensitively, to the trimmed versions to keep, taken from
    /// both settings.Installed and the installed-builds list. Blank repos or versions are ignored,
    /// and a version listed in both sources is merged by the HashSet.
    /// </summary>
    internal static Dictionary<string, IReadOnlyCollection<string>> OldCacheKeepVersions(LauncherSettings settings)
    {
        Dictionary<string, HashSet<string>> keeps = new(StringComparer.OrdinalIgnoreCase);

        foreach ((string repo, InstalledPort? installed) in settings.Installed)
        {
            KeepInstalled(keeps, repo, installed?.Version);
        }

        foreach (InstalledBuild build in LauncherInstalledBuilds.Load())
        {
            KeepInstalled(keeps, build.Repo, build.Version);
        }

        return keeps.ToDictionary(
            entry => entry.Key,
            entry => (IReadOnlyCollection<string>)entry.Value,
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The keep map is rebuilt on every call, so the plan reflects the settings and builds at that
    /// moment.
    /// </summary>
    internal static CacheCleanupPlan OldCacheCleanupPlan(LauncherSettings settings)
    {
        return LauncherDataCleanup.Scan(LauncherPaths.DefaultPortsDir, OldCacheKeepVersions(settings));
    }

    /// <summary>
    /// Scans again before running, rather than reusing an earlier plan, so it acts on what is on
    /// disk at call time.
    /// </summary>
    internal static CacheCleanupOutcome CleanOldCache(LauncherSettings settings)
    {
        return LauncherDataCleanup.Run(OldCacheCleanupPlan(settings));
    }

    /// <summary>
    /// Only the caller that wins ClaimStartupHint logs the hint. The scan runs on the thread pool
    /// so that the caller does not wait on disk IO. IO and access errors are dropped, but any other
    /// exception ends up only in the unobserved task.
    /// </summary>
    internal static void LogOldCacheHint(LauncherSettings settings)
    {
        if (!LauncherDataCleanup.ClaimStartupHint())
        {
            return;
        }

        Task.Run(() =>
        {
            try
            {
                LauncherDataCleanup.LogHint(OldCacheCleanupPlan(settings));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
            }
        });
    }

    /// <summary>
    /// The step at which the probe failed. None is used only by Success.
    /// </summary>
    internal enum CacheProbeStep
    {
        None, Create, Write
    }

    internal readonly record struct CacheProbeResult(bool Ok, string Dir, CacheProbeStep Step, string Error)
    {
        internal static CacheProbeResult Success(string dir)
        {
            return new CacheProbeResult(true, dir, CacheProbeStep.None, string.Empty);
        }
    }

    /// <summary>
    /// Normalizes the path, creates the directory, confirms it exists, then writes a uniquely named
    /// temp file and deletes it. A failure reports the Create or Write step with its message. Dir
    /// is the normalized path, except when normalizing fails, in which case the raw input is
    /// returned.
    /// </summary>
    internal static CacheProbeResult EnsureCacheWritable(string cacheDir)
    {
        string full = SafeFullPath(cacheDir);
        if (full.Length == 0)
        {
            return new CacheProbeResult(false, cacheDir, CacheProbeStep.Create, "缓存路径无效（无法规范化）");
        }

        try
        {
            Directory.CreateDirectory(full);
        }
        catch (Exception error) when (IsCacheProbeFailure(error))
        {
            return new CacheProbeResult(false, full, CacheProbeStep.Create, error.Message);
        }

        if (!Directory.Exists(full))
        {
            return new CacheProbeResult(false, full, CacheProbeStep.Create, "创建后目录仍不存在");
        }

        // The "N" format gives 32 hex digits without dashes, so concurrent probes don't collide.
        // CreateNew also fails rather than overwrite an existing file.
        string probe = Path.Combine(full, $".launchervi-write-probe-{Guid.NewGuid():N}.tmp");
        try
        {
            using (FileStream stream = new(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                byte[] marker = Encoding.UTF8.GetBytes("launcher vi cache probe");
                stream.Write(marker, 0, marker.Length);
                // Flush(true) pushes the bytes through to disk, so a write that the OS would
                // refuse surfaces here, inside the Write step.
                stream.Flush(true);
            }
        }
        catch (Exception error) when (IsCacheProbeFailure(error))
        {
            return new CacheProbeResult(false, full, CacheProbeStep.Write, error.Message);
        }
        finally
        {
            // Delete errors are swallowed, so a leftover probe file can't turn a successful write
            // into a failure.
            try
            {
                if (File.Exists(probe))
                {
                    File.Delete(probe);
                }
            }
            catch (Exception error) when (IsCacheProbeFailure(error))
            {
            }
        }

        return CacheProbeResult.Success(full);
    }

    /// <summary>
    /// The one exception filter shared by all probe steps. Any other exception type propagates to
    /// the caller.
    /// </summary>
    private static bool IsCacheProbeFailure(Exception error)
    {
        return error is IOException or UnauthorizedAccessException or System.Security.SecurityException or NotSupportedException or ArgumentException;
    }

    /// <summary>
    /// An empty cacheDir maps to an empty path, which PipelineIndexBytes reads as "no index".
    /// </summary>
    internal static string PipelineIndexPath(string cacheDir)
    {
        return cacheDir.Length == 0 ? string.Empty : Path.Combine(cacheDir, "pipelines", PipelineIndexFile);
    }

    /// <summary>
    /// Returns the size in bytes, or -1 when the index is absent or unreadable. A zero-byte file
    /// therefore still counts as present, since 0 &gt;= 0. LARP caches are measured through
    /// IndexStamp.Read instead of known-pipelines.bin.
    /// </summary>
    internal static long PipelineIndexBytes(string cacheDir, bool isLarp = false)
    {
        if (isLarp)
        {
            LauncherPipelineWarmup.IndexStamp larpStamp = LauncherPipelineWarmup.IndexStamp.Read(cacheDir, true);
            return larpStamp.Exists ? larpStamp.Size : -1;
        }

        string path = PipelineIndexPath(cacheDir);
        if (path.Length == 0)
        {
            return -1;
        }

        try
        {
            FileInfo info = new(path);
            return info.Exists ? info.Length : -1;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return -1;
        }
    }

    /// <summary>
    /// The sign of the size picks the message. Sizes are formatted with "N0" in the invariant
    /// culture, so 1234567 shows as "1,234,567".
    /// </summary>
    internal static string DescribePipelineIndex(string cacheDir, bool isLarp = false)
    {
        long bytes = PipelineIndexBytes(cacheDir, isLarp);
        if (isLarp)
        {
            return bytes < 0
                ? "尚无 drawn-pipelines.txt / created-pipelines.bin，首次游玩或预置种子后会生成管线清单"
                : $"管线清单（drawn-pipelines.txt / created-pipelines.bin）{bytes.ToString("N0", CultureInfo.InvariantCulture)} 字节";
        }

        return bytes < 0
            ? $"没有 {PipelineIndexFile}，端口读不到索引会报 0 pipelines known"
            : $"管线索引 {PipelineIndexFile} {bytes.ToString("N0", CultureInfo.InvariantCulture)} 字节";
    }

    /// <summary>
    /// True only when cacheDir/shaders exists and holds at least one entry. Any() stops at the
    /// first entry, so a large folder is not fully listed.
    /// </summary>
    internal static bool HasTranslations(string cacheDir)
    {
        try
        {
            string dir = Path.Combine(cacheDir, "shaders");
            return Directory.Exists(dir) && Directory.EnumerateFileSystemEntries(dir).Any();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Nothing is yielded without a GameDir. Otherwise GameDir/cache is always yielded, plus its
    /// per-port subfolder when repo is non-empty.
    /// </summary>
    internal static IEnumerable<string> LegacyCacheDirs(LauncherSettings settings, string repo)
    {
        if (string.IsNullOrWhiteSpace(settings.GameDir))
        {
            yield break;
        }

        yield return Path.Combine(settings.GameDir, "cache");
        if (repo.Length > 0)
        {
            yield return Path.Combine(
                settings.GameDir,
                "cache",
                "per-port",
                LauncherPaths.Slugify(repo.Replace('/', '-').Replace('\\', '-')));
        }
    }

    /// <summary>
    /// Builds newline-joined notes. The first line is the chosen dir with its index status. When
    /// that dir has no index, a line is added for each legacy dir that holds translations but no
    /// index. Last comes at most one line about a version-scoped dir that differs from the current
    /// one.
    /// </summary>
    internal static string DescribeCacheChoice(LauncherSettings settings, string cacheDir, string repo)
    {
        List<string> notes = new();
        bool isLarp = LauncherPipelineWarmup.IsLarpRepo(repo);
        long indexBytes = PipelineIndexBytes(cacheDir, isLarp);
        notes.Add(indexBytes >= 0
            ? $"缓存：{cacheDir}（{DescribePipelineIndex(cacheDir, isLarp)}，直接续用）"
            : $"缓存：{cacheDir}（{DescribePipelineIndex(cacheDir, isLarp)}）");

        // Normalized once, so that legacy and version-scoped dirs equal to the chosen one,
        // compared as full paths and case-insensitively, are skipped.
        string current = SafeFullPath(cacheDir);
        if (indexBytes < 0)
        {
            foreach (string legacy in LegacyCacheDirs(settings, repo))
            {
                string full = SafeFullPath(legacy);
                if (full.Length == 0 || string.Equals(full, current, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!HasTranslations(full))
                {
                    continue;
                }

                notes.Add($"旧缓存 {full} 里有翻译产物但没有 {PipelineIndexFile}：索引补不回来，" +
                          $"已改在 {cacheDir} 重新建立缓存，本次会把着色器重新翻译一遍；旧目录保留，不删");
            }
        }

        // VersionScopedCacheDirs yields the installed version first, so the note names that dir
        // whenever it differs from the current one. The break at the end limits the output to one
        // such note.
        foreach (string oldDir in VersionScopedCacheDirs(settings, repo))
        {
            string full = SafeFullPath(oldDir);
            if (full.Length == 0 || string.Equals(full, current, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string mode = settings.Precompile.CacheMode == "perPort" ? "版本隔离" : "所有端口共享";
            notes.Add($"缓存目录从 {full} 变为 {cacheDir}：当前设置为{mode}，" +
                      "旧目录原样保留（没有删除），需要的话可以手动把里面的产物搬过来");
            break;
        }

        return string.Join("\n", notes);
    }

    /// <summary>
    /// Returns an empty string for blank or non-normalizable input, so callers can test Length == 0
    /// instead of catching exceptions.
    /// </summary>
    private static string SafeFullPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        try
        {
            return Path.GetFullPath(path);
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Uses the same PortFolder key as the on-disk layout, so LauncherDataCleanup can match folders
    /// against this map.
    /// </summary>
    private static void KeepInstalled(Dictionary<string, HashSet<string>> keeps, string repo, string? version)
    {
        if (string.IsNullOrWhiteSpace(repo) || string.IsNullOrWhiteSpace(version))
        {
            return;
        }

        string folder = PortFolder(repo);
        if (!keeps.TryGetValue(folder, out HashSet<string>? set))
        {
            keeps[folder] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        set.Add(version.Trim());
    }

    internal static string HomeEnvKey(string portExe)
    {
        return LauncherVersionContract.HomeEnvKey(portExe);
    }

    /// <summary>
    /// A port is unsupported when the adapter has no Preload, or when Preload.Exe is empty.
    /// BuildPlan throws the returned reason as-is.
    /// </summary>
    internal static (bool Supported, string Reason) Support(LauncherAdapter adapter)
    {
        AdapterPreload? preload = adapter.Preload;
        return preload is null
            ? (false, "该仓库没有提供预编译/着色器预热命令")
            : preload.Exe.Length == 0
                ? (false, "该仓库没有预编译程序")
                : (true, string.Empty);
    }

    /// <summary>
    /// Throws InvalidOperationException when the port is unsupported, or when the exe can't be
    /// resolved inside the deployed port dir. An empty cacheDir falls back to PortCacheDir.
    /// </summary>
    internal static PrecompilePlan BuildPlan(LauncherAdapter adapter, LauncherSettings settings, InstalledPort? installed,
        string gameExe, string cacheDir)
    {
        (bool supported, string reason) = Support(adapter);
        if (!supported)
        {
            throw new InvalidOperationException(reason);
        }

        AdapterPreload preload = adapter.Preload!;
        string portDir = installed?.PortDir ?? string.Empty;
        // A null installed gives an empty portDir, which fails here as well, so a plan always has
        // both a working dir and a resolved exe.
        if (portDir.Length == 0 || !LauncherPaths.TryResolveFileInside(portDir, preload.Exe, out string exe))
        {
            throw new InvalidOperationException("预编译程序必须是已部署目录内的可执行文件");
        }

        string cacheToUse = cacheDir.Length > 0 ? cacheDir : PortCacheDir(settings, adapter.Repo);
        // Jobs of zero or less leaves the "jobs" placeholder empty. That drops any template
        // argument that is only {jobs}, and it also stops --jobs from being added automatically.
        int jobs = settings.Precompile.Jobs;
        Dictionary<string, string> context = new(StringComparer.Ordinal)
        {
            ["gameDir"] = settings.GameDir,
            ["gameExe"] = gameExe,
            ["portDir"] = portDir,
            ["cacheDir"] = cacheToUse,
            ["dataDir"] = LauncherPaths.DataDir,
            ["repo"] = adapter.Repo,
            ["jobs"] = jobs > 0 ? jobs.ToString(CultureInfo.InvariantCulture) : string.Empty,
            ["mode"] = settings.Precompile.Mode
        };

        // Empty literals are skipped and non-empty expansions are kept. When a token that is
        // exactly one placeholder expands to nothing, the flag before it is removed too. So
        // ["--jobs", "{jobs}"] with Jobs = 0 ends with neither token. Unknown placeholders also
        // expand to nothing, but "--x={cacheDir}" with an empty value still keeps "--x=".
        List<string> args = new();
        foreach (LaunchTemplateItem item in preload.ArgsTemplate)
        {
            string raw = item.Literal ?? string.Empty;
            if (raw.Length == 0)
            {
                continue;
            }

            string expanded = Expand(raw, context);
            if (expanded.Length > 0)
            {
                args.Add(expanded);
                continue;
            }

            // FlagPrefix needs a letter after the dash or dashes, so a previous argument such as
            // "-1" is not treated as a flag and is kept.
            if (SinglePlaceholder.IsMatch(raw) && args.Count > 0 && FlagPrefix.IsMatch(args[^1]))
            {
                args.RemoveAt(args.Count - 1);
            }
        }

        // The check matches the exact token "--jobs" only. The flag is added only when the adapter
        // says it supports jobs.
        if (context["jobs"].Length > 0 && preload.SupportsJobs && !args.Contains("--jobs"))
        {
            args.AddRange(new[] { "--jobs", context["jobs"] });
        }

        // Only the mode values "used" and "all" add a flag. Any other value adds nothing.
        if (preload.SupportsMode)
        {
            if (context["mode"] == "used" && !args.Contains("--used"))
            {
                args.Add("--used");
            }
            else if (context["mode"] == "all" && !args.Contains("--all"))
            {
                args.Add("--all");
            }
        }

        // User extra args use the same placeholders and are appended last, so in the dedupe below
        // the template and the automatic flags take precedence over them.
        foreach (string extra in settings.Precompile.ExtraArgs)
        {
            string token = Expand(extra, context);
            if (token.Length > 0)
            {
                args.Add(token);
            }
        }

        // 重复的单值参数直接丢弃（连同它的值）。
        HashSet<string> seenOnce = new(StringComparer.Ordinal);
        // Only the first occurrence of each single-value flag is kept. A later repeat is dropped
        // together with the next token, unless that token starts with '-'. So ["--jobs", "4",
        // "--jobs", "8"] becomes ["--jobs", "4"].
        List<string> deduped = new(args.Count);
        for (int index = 0; index < args.Count; index++)
        {
            string token = args[index];
            if (!SingleValueFlags.Contains(token))
            {
                deduped.Add(token);
                continue;
            }

            if (!seenOnce.Add(token))
            {
                if (index + 1 < args.Count && !args[index + 1].StartsWith('-'))
                {
                    index++;
                }

                continue;
            }

            deduped.Add(token);
        }

        args = deduped;

        // The adapter's env values are expanded first. Every cache key is then overwritten with
        // cacheToUse, so an adapter's value for those keys never survives. "VICTORY_CACHE_DIR" is
        // used when the adapter names no cache keys.
        Dictionary<string, string> environment = new(StringComparer.Ordinal);
        foreach ((string key, string value) in preload.Env)
        {
            environment[key] = Expand(value, context);
        }

        IReadOnlyList<string> cacheEnvKeys = preload.CacheEnvKeys.Count > 0
            ? preload.CacheEnvKeys
            : new[] { "VICTORY_CACHE_DIR" };
        foreach (string key in cacheEnvKeys)
        {
            environment[key] = cacheToUse;
        }

        string homeKey = HomeEnvKey(exe);
        // The home variable falls back to the data dir only when the adapter's env left it unset.
        if (!environment.ContainsKey(homeKey))
        {
            environment[homeKey] = LauncherPaths.DataDir;
        }

        // Adapter notes, if any, come before the cache notes, separated by a newline.
        return new PrecompilePlan
        {
            Exe = exe,
            Args = args,
            Env = environment,
            Workdir = portDir,
            CacheDir = cacheToUse,
            Notes = preload.Notes.Length > 0
                ? $"{preload.Notes}\n{DescribeCacheChoice(settings, cacheToUse, adapter.Repo)}"
                : DescribeCacheChoice(settings, cacheToUse, adapter.Repo)
        };
    }

    /// <summary>
    /// Replaces every {name} in one pass. Unknown names become empty, and text inserted by a
    /// replacement is not expanded again.
    /// </summary>
    private static string Expand(string value, Dictionary<string, string> context)
    {
        return Placeholder.Replace(value,
            match => context.TryGetValue(match.Groups[1].Value, out string? replacement) ? replacement : string.Empty);
    }

    private static readonly Regex Placeholder = new(@"\{([a-zA-Z0-9_]+)\}", RegexOptions.Compiled);
    private static readonly Regex SinglePlaceholder = new(@"^\{[a-zA-Z0-9_]+\}$", RegexOptions.Compiled);
    private static readonly Regex FlagPrefix = new(@"^--?[a-zA-Z]", RegexOptions.Compiled);
    /// <summary>
    /// Matches a line that starts, after optional whitespace, with "0 pipelines known", in any
    /// case. RunPlanAsync uses it to tell that the port found no index.
    /// </summary>
    private static readonly Regex ZeroKnownPipelines = new(@"^\s*0\s+pipelines\s+known\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Flags that take at most one value. Later repeats of these are dropped in BuildPlan.
    /// </summary>
    private static readonly HashSet<string> SingleValueFlags = new(StringComparer.Ordinal)
    {
        "--jobs", "--threads", "--console", "--mode"
    };

    internal static (double Percent, string Detail)? ParseProgress(string text)
    {
        return LauncherPrecompileParsing.ParseProgress(text);
    }

    internal static (int Done, int Total, int Percent, int? RemainingMinutes)? ParsePipelines(string text)
    {
        return LauncherPrecompileParsing.ParsePipelines(text);
    }

    internal static int? ParseShaderCount(string text)
    {
        return LauncherPrecompileParsing.ParseShaderCount(text);
    }

    internal static (int Done, int Total)? ParseCounts(string text)
    {
        return LauncherPrecompileParsing.ParseCounts(text);
    }

    /// <summary>
    /// Passes no output lines, so the hint is drawn from the exit code alone.
    /// </summary>
    internal static string DescribeRuntimeDependencyHint(int exitCode)
    {
        return LauncherPrecompileParsing.DescribeExitFailure(exitCode, null);
    }

    internal static string DescribeExitFailure(int exitCode, IReadOnlyList<string>? outputLines = null)
    {
        return LauncherPrecompileParsing.DescribeExitFailure(exitCode, outputLines);
    }

    /// <summary>
    /// Always uses PortCacheDir for the cache. A plan error is returned as a failed result with
    /// exit code -1 and an empty cache dir, not thrown.
    /// </summary>
    internal static async Task<(bool Success, string Message, string CacheDir, int ExitCode)> RunAsync(
        LauncherJob job, LauncherAdapter adapter, LauncherSettings settings, InstalledPort? installed,
        string gameExe, CancellationToken cancellation, IProgress<PrecompileProgress>? progress = null,
        bool showConsole = false)
    {
        PrecompilePlan plan;
        try
        {
            plan = BuildPlan(adapter, settings, installed, gameExe, PortCacheDir(settings, adapter.Repo));
        }
        catch (InvalidOperationException error)
        {
            return (false, error.Message, string.Empty, -1);
        }

        return await RunPlanAsync(job, plan, cancellation, progress, showConsole).ConfigureAwait(false);
    }

    /// <summary>
    /// Reset to false at the start of every RunPlanAsync. It becomes true only after a zero exit
    /// code when a completion line was seen. It is static, so later or concurrent runs overwrite
    /// it.
    /// </summary>
    internal static bool LastLarpPreloadCompleted { get; private set; }

    internal static async Task<(bool Success, string Message, string CacheDir, int ExitCode)> RunPlanAsync(
        LauncherJob job, PrecompilePlan plan, CancellationToken cancellation,
        IProgress<PrecompileProgress>? progress = null, bool showConsole = false)
    {
        if (!File.Exists(plan.Exe))
        {
            return (false, "预编译程序不存在：" + plan.Exe, plan.CacheDir, -1);
        }

        // The cache dir is created before the index is measured. hadPipelineIndex records the
        // state before the run, so the end of the run can tell whether it started from an empty
        // cache.
        LauncherPaths.EnsureDir(plan.CacheDir);
        // The run counts as LARP when the exe is a LARP package, or when the plan's env contains
        // LARP_PRELOAD at all.
        bool isLarp = LauncherLarpLaunch.IsPackage(plan.Exe) || plan.Env.ContainsKey("LARP_PRELOAD");
        bool hadPipelineIndex = PipelineIndexBytes(plan.CacheDir, isLarp) >= 0;
        // Both statics are cleared before anything can fail, so an early return never leaves
        // values from a previous run.
        LauncherSettings.SkipNextWarmAttemptCredit = false;
        LastLarpPreloadCompleted = false;
        job.Log("预编译：" + plan.Exe);
        job.Log("参数：" + LauncherLaunch.DescribeArgv(plan.Args));
        job.Log($"缓存目录：{plan.CacheDir}（{DescribePipelineIndex(plan.CacheDir, isLarp)}）");
        if (plan.Notes.Length > 0)
        {
            job.Log(plan.Notes);
        }

        job.SetProgress(2, "预编译着色器与管线", Path.GetFileName(plan.Exe));

        using LauncherConsoleMirror? mirror = showConsole
            ? LauncherConsoleMirror.Start(Path.GetFileName(plan.Exe))
            : null;
        if (mirror is not null)
        {
            job.Log("日志模式：预编译输出同时显示在命令行窗口中");
        }

        ProcessStartInfo info = LauncherProcess.StartInfo(plan.Exe, plan.Args, plan.Workdir, plan.Env, true);
        using Process process = new() { StartInfo = info, EnableRaisingEvents = true };
        // Attach lets the job track the process while it runs. The finally block below always
        // detaches it, whatever the outcome.
        job.Attach(process);
        if (mirror is not null)
        {
            mirror.ConsoleClosed += () => job.Log("控制台已关闭，编译继续，日志继续写入文件");
        }
        // These locals are shared by the stdout and stderr handlers. Their callbacks can arrive on
        // different threads, so every update goes through lineLock.
        double lastPercent = 0;
        int lines = 0;
        int larpPipelinePeak = 0;
        bool sawZeroKnown = false;
        bool sawLarpPreloadDone = false;
        List<string> errorLines = new();
        object lineLock = new();
        DateTime startedAt = DateTime.UtcNow;

        // Each line is mirrored and logged, then updates the flags and the error tail. It then
        // tries, in order, LARP parsing, pipeline counts, generic progress and finally the
        // elapsed-time ramp, stopping at the first that matches. The bar shown to the user is 4 +
        // percent × 0.88, capped at 92, so 50% shows 48, and 100 appears only after success.
        void HandleLine(string? raw)
        {
            if (raw is null)
            {
                return;
            }

            string line = raw.TrimEnd();
            if (line.Length == 0)
            {
                return;
            }

            mirror?.Write(line);
            job.Log(line, "debug");
            lines++;
            if (ZeroKnownPipelines.IsMatch(line))
            {
                sawZeroKnown = true;
            }

            if (isLarp && LauncherPrecompileParsing.IsLarpPreloadComplete(line))
            {
                sawLarpPreloadDone = true;
            }

            // Only the last six error or warning lines are kept. The failure message and
            // DescribeExitFailure use them.
            if (Regex.IsMatch(line, @"^(error|warning):", RegexOptions.IgnoreCase))
            {
                errorLines.Add(line.Trim());
                if (errorLines.Count > 6)
                {
                    errorLines.RemoveAt(0);
                }
            }

            if (isLarp)
            {
                (int QueuedDone, int Peak)? larpQueued = LauncherPrecompileParsing.ParseLarpQueued(line);
                // A queued line only raises the peak and shows 0 done out of the peak. lastPercent
                // is left unchanged.
                if (larpQueued is { } lq && lq.Peak > 0)
                {
                    larpPipelinePeak = Math.Max(larpPipelinePeak, lq.Peak);
                    const string larpQueuedLabel = "预编译着色器与管线";
                    string larpQueuedDetail = $"0/{larpPipelinePeak}（0%）";
                    job.SetProgress(Math.Min(92, Math.Max(4, 4 + lastPercent / 100 * 88)), larpQueuedLabel, larpQueuedDetail);
                    progress?.Report(new PrecompileProgress(lastPercent, 0, 0, larpQueuedDetail, 0, 0, larpPipelinePeak, null));
                    return;
                }

                int? larpMade = LauncherPrecompileParsing.ParseLarpBeingMade(line);
                if (larpMade is { } lm)
                {
                    larpPipelinePeak = Math.Max(larpPipelinePeak, lm);
                    if (larpPipelinePeak > 0)
                    {
                        // The count shown is the peak minus the number being made. With a peak of
                        // 200 and 50 being made, it reads 150/200 and 75%.
                        int larpQueuedNow = Math.Max(0, larpPipelinePeak - lm);
                        double larpPct = Math.Clamp(larpQueuedNow * 100.0 / larpPipelinePeak, 0, 100);
                        lastPercent = Math.Max(lastPercent, larpPct);
                        const string larpSimLabel = "预编译着色器与管线";
                        string larpSimDetail = $"{larpQueuedNow}/{larpPipelinePeak}（{Math.Round(larpPct)}%）";
                        job.SetProgress(Math.Min(92, 4 + lastPercent / 100 * 88), larpSimLabel, larpSimDetail);
                        progress?.Report(new PrecompileProgress(
                            lastPercent, 0, 0, larpSimDetail, 0, larpQueuedNow, larpPipelinePeak, null));
                        return;
                    }
                }
            }

            (int Done, int Total, int Percent, int? RemainingMinutes)? pipelines = ParsePipelines(line);
            if (pipelines is { } pl)
            {
                // lastPercent only grows, so a later line that reports a lower figure never moves
                // the bar backwards.
                lastPercent = Math.Max(lastPercent, pl.Percent);
                string label = pl.RemainingMinutes is { } minutes
                    ? $"{pl.Done}/{pl.Total}（约剩 {minutes} 分钟）"
                    : $"{pl.Done}/{pl.Total}（{pl.Percent}%）";
                job.SetProgress(Math.Min(92, 4 + lastPercent / 100 * 88), "预编译着色器与管线", label);
                progress?.Report(new PrecompileProgress(
                    lastPercent, 0, 0, label, 0, pl.Done, pl.Total, pl.RemainingMinutes));
                return;
            }

            (double Percent, string Detail)? parsed = ParseProgress(line);
            if (parsed is { } p)
            {
                lastPercent = Math.Max(lastPercent, p.Percent);
                job.SetProgress(Math.Min(92, 4 + lastPercent / 100 * 88), "预编译着色器与管线", p.Detail);
                (int Done, int Total)? counts = ParseCounts(line);
                progress?.Report(new PrecompileProgress(
                    lastPercent, counts?.Done ?? 0, counts?.Total ?? 0, p.Detail, ParseShaderCount(line) ?? 0, 0, 0, null));
                return;
            }

            // With no parsable progress, the ramp 1 − e^(−t/180) gives about 63% at 180 s and 86%
            // at 360 s. The line-count floor adds 0.4 per line, so 100 lines gives at least 44.
            // Both are capped at 92.
            double elapsed = (DateTime.UtcNow - startedAt).TotalSeconds;
            lastPercent = Math.Max(lastPercent, ElapsedRamp(elapsed) * 100);
            job.SetProgress(Math.Min(92, Math.Max(4 + lines * 0.4, 4 + lastPercent / 100 * 88)), "预编译着色器与管线",
                line.Length > 120 ? line[..120] : line);
            progress?.Report(new PrecompileProgress(lastPercent, 0, 0, line, 0, 0, 0, null));
        }

        process.OutputDataReceived += (_, args) => { lock (lineLock) { HandleLine(args.Data); } };
        process.ErrorDataReceived += (_, args) => { lock (lineLock) { HandleLine(args.Data); } };
        try
        {
            process.Start();
            try
            {
                // Closing stdin means the program can't block waiting for input. The property
                // throws InvalidOperationException when stdin isn't redirected, and that case is
                // ignored.
                process.StandardInput.Close();
            }
            catch (InvalidOperationException)
            {
            }

            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // On cancellation the whole process tree is killed, and the result is "cancelled" with
            // exit code -1. Win32Exception covers an exe that can't be started.
            await process.WaitForExitAsync(cancellation).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            LauncherJob.KillTree(process);
            return (false, "已取消", plan.CacheDir, -1);
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return (false, "无法启动预编译程序：" + error.Message, plan.CacheDir, -1);
        }
        finally
        {
            job.Detach(process);
        }

        // A nonzero exit appends the last error line to the message. It is prefixed with the
        // DescribeExitFailure hint when one applies, and that hint is also logged as a warning.
        if (process.ExitCode != 0)
        {
            string detail = errorLines.Count > 0 ? "：" + errorLines[^1] : string.Empty;
            string hint = DescribeExitFailure(process.ExitCode, errorLines);
            if (hint.Length > 0)
            {
                job.Log(hint, "warn");
                return (false, $"{hint}（退出码 {process.ExitCode}）{detail}", plan.CacheDir, process.ExitCode);
            }

            return (false, $"预编译进程退出（代码 {process.ExitCode}）{detail}", plan.CacheDir, process.ExitCode);
        }

        LastLarpPreloadCompleted = sawLarpPreloadDone;
        if (isLarp)
        {
            // For LARP, the next warm attempt is not counted when the run started without an index
            // and OutputLarp found nothing produced since startedAt.
            var outcome = LauncherPipelineWarmup.OutputLarp(plan.CacheDir, startedAt);
            bool producedLarp = outcome.Produced;
            LauncherSettings.SkipNextWarmAttemptCredit = !hadPipelineIndex && !producedLarp;
            if (LauncherSettings.SkipNextWarmAttemptCredit)
            {
                job.Log("缓存目录里尚无 drawn-pipelines.txt / created-pipelines.bin，本次空跑不计入管线预热尝试次数", "warn");
            }
        }
        else
        {
            // For other ports, the next warm attempt is not counted when the run started without
            // known-pipelines.bin and the port printed "0 pipelines known".
            LauncherSettings.SkipNextWarmAttemptCredit = !hadPipelineIndex && sawZeroKnown;
            if (LauncherSettings.SkipNextWarmAttemptCredit)
            {
                job.Log("缓存目录里本来就没有 known-pipelines.bin，端口报 0 pipelines known；这次算环境问题，不计入管线预热尝试次数", "warn");
            }
        }
        job.SetProgress(100, "预编译完成", plan.CacheDir);
        job.Log("预编译完成，缓存已就绪");
        return (true, string.Empty, plan.CacheDir, process.ExitCode);
    }

    /// <summary>
    /// Maps elapsed seconds to a fraction in [0, 1). It is 0 at the start and about 0.63 at 180 s.
    /// </summary>
    private static double ElapsedRamp(double elapsedSeconds)
    {
        return 1 - Math.Exp(-elapsedSeconds / 180);
    }

    /// <summary>
    /// Deletes the resolved cache dir only when its path is fully qualified and lies inside the
    /// data dir or inside a fully qualified ShaderRoot. The data dir itself is never deleted.
    /// </summary>
    internal static void ClearCache(LauncherSettings settings, string repo)
    {
        string dir = PortCacheDir(settings, repo);
        if (!Path.IsPathFullyQualified(dir))
        {
            return;
        }

        bool isDataDir = LauncherPaths.IsInside(LauncherPaths.DataDir, dir);
        bool isUserRoot = settings.ShaderRoot.Length > 0 && Path.IsPathFullyQualified(settings.ShaderRoot) &&
                          LauncherPaths.IsInside(settings.ShaderRoot, dir);
        if (!isDataDir && !isUserRoot)
        {
            return;
        }

        if (string.Equals(Path.GetFullPath(dir), Path.GetFullPath(LauncherPaths.DataDir), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        LauncherPaths.DeleteTree(dir);
    }
}
