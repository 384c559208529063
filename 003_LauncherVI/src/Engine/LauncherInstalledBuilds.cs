/*
 * Keeps a JSON list of deployed builds in the data folder and answers lookups against it. Every
 * public operation rereads the file through Load. Each mutator runs Load, edits the list and calls
 * Write while holding Gate; C# locks are re-entrant, so the nested lock inside Load is harmless. A
 * build counts as present only when its record exists and its package file on disk still has the
 * recorded size. The loadFailed flag from the latest Load decides whether Write may touch the file
 * at all.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LauncherVI.Engine;

/// <summary>
/// 已部署构建的事实记录。包文件是否存在且大小一致决定构建是否真的在场；
/// 本地清单只保存仓库/版本/构建与校验值的归属关系，避免丢弃以前的构建。
/// </summary>
internal sealed class InstalledBuild
{
    /// <summary>
    /// Repo, Version and BuildId together form the record key; Load drops records where any of
    /// them, or FileName, is empty.
    /// </summary>
    public string Repo { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    public string BuildId { get; set; } = string.Empty;

    /// <summary>
    /// Joined with FileName, this gives the package path that Find checks on disk.
    /// </summary>
    public string Directory { get; set; } = string.Empty;

    public string FileName { get; set; } = string.Empty;

    public string Sha256 { get; set; } = string.Empty;

    public string InstalledAt { get; set; } = string.Empty;

    /// <summary>包文件大小，用于确认部署后的文件仍完整。</summary>
    public long SizeBytes { get; set; }

    /// <summary>
    /// Per-extra file manifests keyed by extra id; null until RecordExtraManifest adds one.
    /// </summary>
    public Dictionary<string, InstalledExtraManifest>? Extras { get; set; }
}

internal sealed class InstalledExtraManifest
{
    /// <summary>
    /// Checksum of the extra's source package; FindReusableExtraManifests matches it
    /// case-insensitively.
    /// </summary>
    public string SourceSha256 { get; set; } = string.Empty;

    /// <summary>
    /// Folder the extra was deployed into; it is compared after NormalizeDir.
    /// </summary>
    public string Target { get; set; } = string.Empty;

    public List<InstalledExtraFile> Files { get; set; } = [];
}

internal sealed class InstalledExtraFile
{
    public string RelativePath { get; set; } = string.Empty;

    public long SizeBytes { get; set; }
}

internal static class LauncherInstalledBuilds
{
    private static readonly object Gate = new();
    /// <summary>
    /// Set by every Load; while it is true, Write skips saving, so a store that could not be read
    /// is not overwritten with a partial list.
    /// </summary>
    private static bool loadFailed;
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive property matching on read.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    internal static string StoreFile => Path.Combine(LauncherPaths.DataDir, "launcher-builds.json");

    internal static IReadOnlyList<InstalledBuild> Load()
    {
        lock (Gate)
        {
            try
            {
                loadFailed = false;
                // A missing file is a normal empty store and leaves writes allowed.
                if (!File.Exists(StoreFile))
                {
                    return [];
                }

                var loaded = JsonSerializer.Deserialize<List<InstalledBuild>>(
                        File.ReadAllText(StoreFile),
                        Options) ?? [];
                // Incomplete records are filtered out on read; because mutators write back what
                // Load returned, such records disappear from the file at the next successful
                // write.
                return loaded.Where(entry => entry.Repo.Length > 0
                                                             && entry.Version.Length > 0
                                                             && entry.BuildId.Length > 0
                                                             && entry.FileName.Length > 0).ToArray();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
                // An unreadable store reads as empty, and Write leaves the file alone until a later
                // Load succeeds. A corrupt store is set aside first, so the next write starts a new file.
                loadFailed = exception is not JsonException || !SetAsideCorruptStore();
                LauncherLog.Write("repository", "读取已部署构建记录失败：" + exception.Message);
                return [];
            }
        }
    }

    private static bool SetAsideCorruptStore()
    {
        try
        {
            // Returns false when moving the corrupt file fails, which keeps writes blocked.
            LauncherPaths.SetAsideCorrupt(StoreFile);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    internal static InstalledBuild? Find(string repo, string version, string buildId)
    {
        // Keys compare case-insensitively, and the first matching record wins.
        var entry = Load().FirstOrDefault(item =>
                string.Equals(item.Repo, repo, StringComparison.OrdinalIgnoreCase)
                && string.Equals(item.Version, version, StringComparison.OrdinalIgnoreCase)
                && string.Equals(item.BuildId, buildId, StringComparison.OrdinalIgnoreCase));
        if (entry is null)
        {
            return null;
        }

        try
        {
            var path = Path.Combine(entry.Directory, entry.FileName);
            // Example: a record with SizeBytes 1048576 whose file now measures 1048000 is reported
            // as not installed, although the record itself stays in the store.
            return File.Exists(path) && new FileInfo(path).Length == entry.SizeBytes ? entry : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    internal static bool IsVersionInstalled(string repo, string version)
            => Load().Any(item => string.Equals(item.Repo, repo, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(item.Version, version, StringComparison.OrdinalIgnoreCase)
                        && Find(repo, version, item.BuildId) is not null);

    internal static InstalledBuild Record(InstalledBuild entry)
    {
        lock (Gate)
        {
            var list = Load().ToList();
            // Upsert: any record with the same repo, version and build (ignoring case) is
            // replaced, and the new record goes last.
            list.RemoveAll(item => Same(item, entry));
            list.Add(entry);
            // If Write declines or fails, that is only logged, and the entry is still returned as
            // if recorded.
            Write(list);
            return entry;
        }
    }

    internal static bool Forget(string repo, string version, string buildId)
    {
        lock (Gate)
        {
            var list = Load().ToList();
            var removed = list.RemoveAll(item => string.Equals(item.Repo, repo, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(item.Version, version, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(item.BuildId, buildId, StringComparison.OrdinalIgnoreCase));
            // Nothing matched, so the file is left unwritten.
            if (removed == 0)
            {
                return false;
            }

            Write(list);
            return true;
        }
    }

    internal static bool RecordExtraManifest(
            string repo,
            string version,
            string extraId,
            InstalledExtraManifest manifest)
    {
        // Empty key parts or an empty file list are refused without reading the store.
        if (repo.Length == 0 || version.Length == 0 || extraId.Length == 0 || manifest.Files.Count == 0)
        {
            return false;
        }

        lock (Gate)
        {
            var list = Load().ToList();
            var updated = false;
            // Every build record of that repo and version receives the manifest, under every build
            // id, and all of them hold the same manifest object.
            foreach (var entry in list)
            {
                if (string.Equals(entry.Repo, repo, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(entry.Version, version, StringComparison.OrdinalIgnoreCase))
                {
                    // A record deserialized without Extras gets a case-insensitive dictionary
                    // here.
                    entry.Extras ??= new Dictionary<string, InstalledExtraManifest>(StringComparer.OrdinalIgnoreCase);
                    entry.Extras[extraId] = manifest;
                    updated = true;
                }
            }

            if (!updated)
            {
                return false;
            }

            Write(list);
            return true;
        }
    }

    /// <summary>
    /// 附加内容的每个版本安装都是完整文件树。源包校验值相同时，优先复用已部署树：
    /// 同仓库同附加项的清单排在前面，其余仓库的清单随后。
    /// </summary>
    internal static IReadOnlyList<InstalledExtraManifest> FindReusableExtraManifests(
            string repo,
            string extraId,
            string sourceSha256,
            string excludeTarget)
    {
        // Without a source checksum there is nothing to match against.
        if (sourceSha256.Length == 0)
        {
            return [];
        }

        // The target about to be filled is excluded, so a tree is never offered as a source for
        // itself.
        var exclude = NormalizeDir(excludeTarget);
        var sameRepository = new List<InstalledExtraManifest>();
        var otherRepositories = new List<InstalledExtraManifest>();
        foreach (var entry in Load())
        {
            if (entry.Extras is null || entry.Extras.Count == 0)
            {
                continue;
            }

            foreach (var (entryExtraId, manifest) in entry.Extras)
            {
                if (manifest is null
                            || manifest.Files.Count == 0
                            || manifest.Target.Length == 0
                            || !string.Equals(manifest.SourceSha256, sourceSha256, StringComparison.OrdinalIgnoreCase)
                            || (exclude.Length > 0
                                        && string.Equals(NormalizeDir(manifest.Target), exclude, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                // An empty repo sends every match to the second group.
                if (repo.Length > 0
                            && string.Equals(entry.Repo, repo, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(entryExtraId, extraId, StringComparison.OrdinalIgnoreCase))
                {
                    sameRepository.Add(manifest);
                }
                else
                {
                    otherRepositories.Add(manifest);
                }
            }
        }

        // Matches from the same repo and extra come first, then all others, each group in store
        // order.
        sameRepository.AddRange(otherRepositories);
        return sameRepository;
    }

    private static string NormalizeDir(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        try
        {
            // Example: "C:\Games\x\" and "C:\Games\x" both become "C:\Games\x"; relative paths
            // resolve against the current directory.
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A path GetFullPath rejects is compared as given, minus trailing separators.
            return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }

    private static bool Same(InstalledBuild left, InstalledBuild right) =>
            string.Equals(left.Repo, right.Repo, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.Version, right.Version, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.BuildId, right.BuildId, StringComparison.OrdinalIgnoreCase);

    private static void Write(List<InstalledBuild> list)
    {
        // Covers both an unreadable store and a corrupt one that could not be set aside.
        if (loadFailed)
        {
            LauncherLog.Write("repository", "已部署构建记录读取失败，本次不写入。");
            return;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StoreFile) ?? LauncherPaths.DataDir);
            File.WriteAllText(StoreFile, JsonSerializer.Serialize(list, Options));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A failed write is only logged; callers still report success.
            LauncherLog.Write("repository", "写入已部署构建记录失败：" + exception.Message);
        }
    }
}
