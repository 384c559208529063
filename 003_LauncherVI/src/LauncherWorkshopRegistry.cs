/*
 * Stores the launcher's installed-item records as JSON, reading either a bare array or a versioned
 * object and always writing the versioned object. Every public read and write takes one static
 * lock, so read-modify-write operations load, change and save under a single hold; the Core
 * methods expect the caller to hold it already. Loaded and upserted records pass through
 * NormalizeRecord, so lookups compare normalized values. Mods are identified by kind, id, target
 * repo and optionally install path, where an engine root and its mods subfolder count as the same
 * place; other kinds are identified by kind and id alone.
 */
using WorkshopRecord = LauncherVI.WorkshopInstalledRecord;

namespace LauncherVI;

/// <summary>
/// Persists installed catalog items in workshop-installed.json under the launcher data directory.
/// v2 envelope adds schemaVersion; v1 list-only JSON is migrated on read.
/// </summary>
internal sealed class LauncherWorkshopRegistry
{
    /// <summary>
    /// Written on every save; loading never checks the stored number and picks the format from the
    /// JSON root kind instead.
    /// </summary>
    internal const int CurrentSchemaVersion = 2;

    private readonly string _filePath;
    /// <summary>
    /// Static, so all instances share this lock even when they point at different files.
    /// </summary>
    private static readonly object s_gate = new();

    /// <summary>
    /// Case-insensitive binding lets files whose keys differ in case still load.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions s_jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// The v2 on-disk shape; a v1 file is the Records array with no wrapper.
    /// </summary>
    private sealed class RegistryEnvelopeV2
    {
        [System.Text.Json.Serialization.JsonPropertyName("schemaVersion")]
        public int SchemaVersion { get; set; } = CurrentSchemaVersion;
        [System.Text.Json.Serialization.JsonPropertyName("records")]
        public List<WorkshopRecord> Records { get; set; } = new();
    }

    internal LauncherWorkshopRegistry(string filePath) => _filePath = filePath;

    internal static LauncherWorkshopRegistry Default() =>
        new(Path.Combine(Engine.LauncherPaths.DataDir, "workshop-installed.json"));

    internal List<WorkshopRecord> Load()
    {
        lock (s_gate)
            return LoadCore();
    }

    /// <summary>
    /// With throwOnError false, any failure yields an empty list. With it true, IO and access
    /// errors propagate unchanged and other errors, such as bad JSON, become InvalidDataException,
    /// so a write aborts instead of overwriting an unreadable file.
    /// </summary>
    private List<WorkshopRecord> LoadCore(bool throwOnError = false)
    {
        if (!File.Exists(_filePath)) return new();
        try
        {
            var raw = File.ReadAllText(_filePath);
            if (string.IsNullOrWhiteSpace(raw)) return new();
            List<WorkshopRecord>? list = null;
            using (var doc = System.Text.Json.JsonDocument.Parse(raw))
            {
                // A root that is neither array nor object, such as a bare number, leaves list null
                // and loads as empty.
                if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    // v1: bare array
                    list = System.Text.Json.JsonSerializer.Deserialize<List<WorkshopRecord>>(raw, s_jsonOptions);
                }
                else if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    list = System.Text.Json.JsonSerializer.Deserialize<RegistryEnvelopeV2>(raw, s_jsonOptions)?.Records;
                }
            }
            if (list == null) return new();
            var out_ = new List<WorkshopRecord>(list.Count);
            foreach (var item in list)
            {
                // Null entries and entries without an Id are dropped and vanish on the next save.
                if (item == null || string.IsNullOrWhiteSpace(item.Id)) continue;
                NormalizeRecord(item);
                out_.Add(item);
            }
            return out_;
        }
        catch (Exception ex) when (throwOnError && ex is not (IOException or UnauthorizedAccessException))
        {
            throw new InvalidDataException("workshop-installed.json could not be read.", ex);
        }
        catch when (!throwOnError) { return new(); }
    }

    /// <summary>Normalizes kind, source, layout, file lists, file hashes and the config path token.</summary>
    private static void NormalizeRecord(WorkshopRecord r)
    {
        // " Plugin " becomes "plugin"; blank or null becomes "plugin".
        r.Kind = string.IsNullOrWhiteSpace(r.Kind) ? "plugin" : r.Kind.Trim().ToLowerInvariant();
        // Anything other than "local" in any casing, null included, becomes "workshop".
        r.SourceType = string.Equals(r.SourceType, "local", StringComparison.OrdinalIgnoreCase) ? "local" : "workshop";
        r.InstallLayout = LauncherWorkshopCatalogParser.NormalizeInstallLayout(r.InstallLayout);
        r.Files ??= new List<string>();
        r.DisabledFiles ??= new List<string>();
        r.ProxyFiles ??= new List<string>();
        // Rebuilt so keys compare case-insensitively: "Mods\a.dll" → " ABC " becomes "Mods/a.dll"
        // → "abc"; blank pairs are skipped and keys that collide after normalization keep the last
        // value.
        var fileHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (r.FileHashes != null)
        {
            foreach (var kv in r.FileHashes)
            {
                if (string.IsNullOrWhiteSpace(kv.Key) || string.IsNullOrWhiteSpace(kv.Value)) continue;
                fileHashes[kv.Key.Replace('\\', '/')] = kv.Value.Trim().ToLowerInvariant();
            }
        }

        r.FileHashes = fileHashes;
        // Drop any host-FS path previously stored (schema leak). Engine-relative token only.
        r.ConfigPath = LauncherWorkshopCatalogParser.NormalizeSafeConfigPathToken(r.ConfigPath);
    }

    /// <summary>
    /// Replaces the whole file with the given list; records are written as given, without
    /// normalization.
    /// </summary>
    internal void Save(IReadOnlyList<WorkshopRecord> records)
    {
        lock (s_gate)
            SaveCore(records);
    }

    private void SaveCore(IReadOnlyList<WorkshopRecord> records)
    {
        var dir = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var envelope = new RegistryEnvelopeV2
        {
            SchemaVersion = CurrentSchemaVersion,
            Records = records.ToList()
        };
        var text = System.Text.Json.JsonSerializer.Serialize(envelope, s_jsonOptions);
        Engine.LauncherPaths.WriteAllTextAtomic(_filePath, text);
    }

    /// <summary>
    /// Each call rereads the file and returns the first kind+id match; for mods, several records
    /// across repos may share kind+id, which FindAll returns together.
    /// </summary>
    internal WorkshopRecord? Find(string kind, string id) =>
        Load().FirstOrDefault(r =>
            string.Equals(r.Kind, kind, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase));

    internal List<WorkshopRecord> FindAll(string kind, string id) =>
        Load().Where(r =>
            string.Equals(r.Kind, kind, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// A null installedPath matches any recorded path under the same repo.
    /// </summary>
    internal WorkshopRecord? FindForTarget(string kind, string id, string targetRepo, string? installedPath = null) =>
        Load().FirstOrDefault(r => MatchesModTarget(r, kind, id, targetRepo, installedPath));

    internal List<WorkshopRecord> FindByRepo(string targetRepo) =>
        Load().Where(r =>
            string.Equals(r.Kind, "mod", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(r.TargetRepo, targetRepo, StringComparison.OrdinalIgnoreCase)).ToList();

    internal void Upsert(WorkshopRecord record)
    {
        // Normalized before matching so the stored kind agrees with the lookup.
        NormalizeRecord(record);
        lock (s_gate)
        {
            // Strict load: a corrupt file throws here rather than being replaced by a list holding
            // only this record.
            var list = LoadCore(throwOnError: true);
            var idx = FindMatchingIndex(list, record);
            if (idx >= 0)
                list[idx] = record;
            else
                list.Add(record);
            SaveCore(list);
        }
    }

    /// <summary>
    /// The previous entry is removed by exact identity first, so a replacement that moves a mod to
    /// another repo or path does not leave the old entry behind; if previous is absent this behaves
    /// like Upsert.
    /// </summary>
    internal void ReplaceRecord(WorkshopRecord previous, WorkshopRecord replacement)
    {
        NormalizeRecord(replacement);
        lock (s_gate)
        {
            var list = LoadCore(throwOnError: true);
            var prevIdx = FindExactIndex(list, previous);
            if (prevIdx >= 0) list.RemoveAt(prevIdx);
            var idx = FindMatchingIndex(list, replacement);
            if (idx >= 0)
                list[idx] = replacement;
            else
                list.Add(replacement);
            SaveCore(list);
        }
    }

    /// <summary>
    /// Removes every kind+id match regardless of repo or path. The lenient load means an unreadable
    /// file returns false and is not rewritten.
    /// </summary>
    internal bool Remove(string kind, string id)
    {
        lock (s_gate)
        {
            var list = LoadCore();
            var removed = list.RemoveAll(r =>
                string.Equals(r.Kind, kind, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase));
            if (removed > 0) SaveCore(list);
            return removed > 0;
        }
    }

    internal bool RemoveForTarget(string kind, string id, string? targetRepo, string? installedPath)
    {
        lock (s_gate)
        {
            var list = LoadCore();
            // A null targetRepo matches only mod records whose TargetRepo is also null.
            var removed = list.RemoveAll(r => MatchesModTarget(r, kind, id, targetRepo, installedPath));
            if (removed > 0) SaveCore(list);
            return removed > 0;
        }
    }

    /// <summary>
    /// Removes only the first exact match on kind, id, repo and normalized path.
    /// </summary>
    internal bool RemoveRecord(WorkshopRecord target)
    {
        lock (s_gate)
        {
            var list = LoadCore();
            var idx = FindExactIndex(list, target);
            if (idx < 0) return false;
            list.RemoveAt(idx);
            SaveCore(list);
            return true;
        }
    }

    private static int FindMatchingIndex(List<WorkshopRecord> list, WorkshopRecord record)
    {
        if (!string.Equals(record.Kind, "mod", StringComparison.OrdinalIgnoreCase))
        {
            return list.FindIndex(r =>
                string.Equals(r.Kind, record.Kind, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(r.Id, record.Id, StringComparison.OrdinalIgnoreCase));
        }

        // Uses the record's own InstalledPath; if that is blank, any entry under the same repo is
        // replaced.
        return list.FindIndex(r => MatchesModTarget(r, record.Kind, record.Id, record.TargetRepo, record.InstalledPath));
    }

    private static int FindExactIndex(List<WorkshopRecord> list, WorkshopRecord target) =>
        list.FindIndex(r =>
            string.Equals(r.Kind, target.Kind, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(r.Id, target.Id, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(r.TargetRepo, target.TargetRepo, StringComparison.OrdinalIgnoreCase) &&
            SameNormalizedPath(r.InstalledPath, target.InstalledPath));

    /// <summary>
    /// Mod identity: kind + id + target repo.
    /// installedPath may be the engine root or its mods folder; both match when TargetRepo matches.
    /// </summary>
    internal static bool MatchesModTarget(WorkshopRecord record, string kind, string id, string? targetRepo, string? installedPath)
    {
        if (!string.Equals(record.Kind, kind, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(record.Id, id, StringComparison.OrdinalIgnoreCase))
            return false;

        // Non-mod kinds ignore repo and path entirely.
        if (!string.Equals(kind, "mod", StringComparison.OrdinalIgnoreCase))
            return true;

        if (!string.Equals(record.TargetRepo, targetRepo, StringComparison.OrdinalIgnoreCase))
            return false;

        if (string.IsNullOrWhiteSpace(installedPath))
            return true;

        return MatchesBuildPath(record.InstalledPath, installedPath!);
    }

    internal static bool MatchesBuildPath(string? recordedPath, string buildOrModsPath)
    {
        // This also returns true when both paths are blank, before the blank check below.
        if (SameNormalizedPath(recordedPath, buildOrModsPath))
            return true;
        if (string.IsNullOrWhiteSpace(recordedPath) || string.IsNullOrWhiteSpace(buildOrModsPath))
            return false;

        var recorded = NormalizePath(recordedPath);
        var candidate = NormalizePath(buildOrModsPath);
        // One level only: "/games/a" matches "/games/a/mods/" in either order, but not
        // "/games/a/mods/x".
        var recordedModsPath = NormalizePath(Path.Combine(recorded, "mods"));
        var candidateModsPath = NormalizePath(Path.Combine(candidate, "mods"));

        return string.Equals(recorded, candidateModsPath, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(recordedModsPath, candidate, StringComparison.OrdinalIgnoreCase);
    }

    internal static bool SameNormalizedPath(string? left, string? right) =>
        string.Equals(NormalizePath(left), NormalizePath(right), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Blank gives an empty string; otherwise the path is made absolute against the current
    /// directory and trailing separators are trimmed, so "/games/a/" and "/games/a" compare equal.
    /// </summary>
    internal static string NormalizePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        try
        {
            return Path.GetFullPath(path.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
        {
            // Paths that GetFullPath rejects are still compared, using their trimmed raw text.
            return path.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }
}
