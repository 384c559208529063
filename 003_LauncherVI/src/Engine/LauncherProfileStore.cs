/*
 * Keeps a per-repository cache of launch profiles in a JSON file, so a later launch can reuse an
 * entry that was already resolved. The constructor loads the file once. Get, Set, Remove and List
 * then work on the in-memory JsonObject while holding _gate. Set and Remove write the whole
 * document back after each change. IsFresh combines a Get with disk checks to decide whether a
 * cached profile still matches a port directory.
 */
namespace LauncherVI.Engine;

using System.Text.Json;
using System.Text.Json.Nodes;

// 启动配置缓存（profiles.json）。
//
// 这个文件按仓库记下上次解析出来的启动条目：算到的时候顺手存一份，启动的时候直接读
// 它就能复现，不必再读一个 exe。它是缓存，不是权威——删掉它，下次启动的时候重新算。
internal sealed class LauncherProfileStore {
    /// <summary>
    /// With no path given, the file is profiles.json under LauncherPaths.DataDir. Field
    /// initializers run before this body, so _data already holds the empty default if Load returns
    /// early.
    /// </summary>
    internal LauncherProfileStore(string? file = null) {
        _file = file ?? Path.Combine(LauncherPaths.DataDir, "profiles.json");
        Load();
    }

    /// <summary>
    /// Leaves the default _data in place when the file is missing, is not a JSON object, or has no
    /// "profiles" object. Read and parse errors are logged and swallowed, so a broken cache only
    /// costs a recompute.
    /// </summary>
    private void Load() {
        lock (_gate) {
            try {
                if (!File.Exists(_file)) {
                    return;
                }
                var parsed = JsonNode.Parse(File.ReadAllText(_file)) as JsonObject;
                if (parsed is null) {
                    return;
                }
                // 没有 profiles 的缓存直接丢掉——结构不认识，就当没有。
                if (parsed["profiles"] is not JsonObject) {
                    return;
                }
                // Adopts the whole parsed object, including any extra top-level keys. The
                // file-level "version" key is not checked here; IsFresh checks each profile's own
                // Version instead.
                _data = parsed;
            } catch (Exception exc) when (exc is IOException or JsonException or UnauthorizedAccessException) {
                LauncherLog.Write("profile", "启动配置缓存读取失败：" + exc.Message);
            }
        }
    }

    /// <summary>
    /// Callers must already hold _gate, because Set and Remove call this inside their locks. The
    /// write goes through WriteAllTextAtomic. Set and Remove ignore the false result, so after a
    /// failed write the change stays in memory only.
    /// </summary>
    private bool Save() {
        try {
            LauncherPaths.EnsureDir(Path.GetDirectoryName(_file) ?? LauncherPaths.DataDir);
            LauncherPaths.WriteAllTextAtomic(_file, _data.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            return true;
        } catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or JsonException) {
            LauncherLog.Write("profile", "启动配置缓存写入失败：" + exc.Message);
            return false;
        }
    }

    /// <summary>
    /// Lower-cases with the invariant culture so lookups ignore case, e.g. "Team/Tool" and
    /// "team/tool" share one entry. A null repo maps to the empty key.
    /// </summary>
    private static string Key(string repo) => (repo ?? string.Empty).ToLowerInvariant();

    internal LaunchProfile? Get(string repo) {
        lock (_gate) {
            // A missing section, a missing key, or a non-object value all yield null.
            if ((_data["profiles"] as JsonObject)?[Key(repo)] is not JsonObject node) {
                return null;
            }
            try {
                return node.Deserialize<LaunchProfile>(JsonOptions);
            } catch (JsonException) {
                return null;
            }
        }
    }

    /// <summary>
    /// Recreates the "profiles" section if it is absent and replaces any earlier entry under the
    /// same key. The method returns the same instance it was given, whether or not the save
    /// succeeded.
    /// </summary>
    internal LaunchProfile Set(string repo, LaunchProfile profile) {
        lock (_gate) {
            if (_data["profiles"] is not JsonObject section) {
                section = new JsonObject();
                _data["profiles"] = section;
            }
            section[Key(repo)] = JsonSerializer.SerializeToNode(profile, JsonOptions)!;
            Save();
            return profile;
        }
    }

    internal void Remove(string repo) {
        lock (_gate) {
            if (_data["profiles"] is JsonObject section) {
                section.Remove(Key(repo));
            }
            // Saves even when nothing was removed.
            Save();
        }
    }

    /// 缓存里所有条目。
    internal List<LaunchProfile> List() {
        lock (_gate) {
            if (_data["profiles"] is not JsonObject section) {
                return new List<LaunchProfile>();
            }
            var out_ = new List<LaunchProfile>();
            // Entries come out in the order their keys appear in the section. The result is a new
            // list, so callers can change it without touching the cache.
            foreach (var (_, node) in section) {
                if (node is null) {
                    continue;
                }
                try {
                    var item = node.Deserialize<LaunchProfile>(JsonOptions);
                    if (item is not null) {
                        out_.Add(item);
                    }
                } catch (JsonException) {
                    // 一条坏的不影响别的。
                }
            }
            return out_;
        }
    }

    /// 读出来的启动条目对不对得上当前目录里真有的 exe——缓存和磁盘对得上，才说明这份缓存没过期。
    internal bool IsFresh(string repo, string portDir) {
        // Only this Get runs under the lock. The checks below work on the deserialized copy, so
        // another thread can change the file meanwhile.
        LaunchProfile? current = Get(repo);
        if (current is null) {
            return false;
        }
        // 对不上版本、连启动条目和目录都没记下，都算过期。
        if (current.Version != 3) {
            return false;
        }
        // A profile whose entry or port directory was never recorded cannot be verified on disk.
        if (current.Entry.Length == 0 || current.PortDir.Length == 0) {
            return false;
        }
        try {
            // Both sides are made absolute and compared case-insensitively. For example,
            // "C:\Games\X\" and "c:\games\x\" count as the same directory.
            if (!Path.GetFullPath(current.PortDir).Equals(Path.GetFullPath(portDir ?? string.Empty), StringComparison.OrdinalIgnoreCase)) {
                return false;
            }
            // Entry is stored with forward slashes. For example, PortDir "C:\Games\X" with Entry
            // "bin/game.exe" gives "C:\Games\X\bin\game.exe". An empty file counts as stale.
            var exe = new FileInfo(Path.GetFullPath(Path.Combine(current.PortDir, current.Entry.Replace('/', '\\'))));
            return exe.Exists && exe.Length > 0;
        } catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or ArgumentException) {
            return false;
        }
    }

    private readonly string _file;
    private readonly object _gate = new();
    /// <summary>
    /// The in-memory document when no usable file exists: version 3 and an empty profiles object.
    /// </summary>
    private JsonObject _data = new() { ["version"] = 3, ["profiles"] = new JsonObject() };

    /// <summary>
    /// Names are written in camelCase and read without regard to case, and null properties are
    /// omitted when writing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };
}
