/*
 * Porting saves (backup, import, switch, export, restore)
 *
 * Save layout on disk:
 *
 *   <data dir>/<TitleId>/saves/
 *     <provider-id>/<user>/
 *       SARC0000000001~0123456789abcdef/   one directory per save *slot*
 *         v<N>/                            versions; the highest one is the live save
 *           manifest                       friendly names: u32le length + utf-8 per entry
 *           0                              the save itself
 *           1                              36-byte header followed by the save's utf-16 title
 *
 * The launcher does not mount or touch the save *file system* — it only copies
 * whole trees.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace LauncherVI.Engine;

/// <summary>
/// All members are static. Most filesystem errors here become empty results or failed
/// SaveOperationResults rather than exceptions.
/// </summary>
internal static class LauncherSaves
{
    /// <summary>
    /// Slot directories start with SARC and end in "~" plus 16 hex digits. ContainerPattern accepts
    /// any name with that suffix, so every slot is also a container. "Container but not slot" marks
    /// the satellite directories carried alongside slots.
    /// </summary>
    static readonly Regex SlotPattern = new(@"^SARC.*~[0-9a-f]{16}$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    static readonly Regex ContainerPattern = new(@"^.+~[0-9a-f]{16}$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    static readonly Regex VersionPattern = new(@"^v(\d+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Provider directories are all-digit names of at least six digits. Anything else directly
    /// under a saves directory is skipped by every walk here.
    /// </summary>
    static readonly Regex ProviderPattern = new(@"^\d{6,}$", RegexOptions.Compiled);
    /// <summary>
    /// Title-id directory names are 6 to 16 hex digits.
    /// </summary>
    static readonly Regex TitlePattern = new(@"^[0-9A-Fa-f]{6,16}$", RegexOptions.Compiled);

    // Repo name → the home folder its port writes saves under. Order
    // matters — the checks run top to bottom and the first match wins.
    static readonly (Regex Pattern, string Home)[] PortHints =
    [
        (new Regex(@"(larp|delusion)", RegexOptions.IgnoreCase | RegexOptions.Compiled), "larp"),
        (new Regex(@"(mandy|leonida)", RegexOptions.IgnoreCase | RegexOptions.Compiled), "leonida"),
        (new Regex(@"jaxe", RegexOptions.IgnoreCase | RegexOptions.Compiled), "jaxe"),
        (new Regex(@"foxhound", RegexOptions.IgnoreCase | RegexOptions.Compiled), "victory"),
        (new Regex(@"darner", RegexOptions.IgnoreCase | RegexOptions.Compiled), "darner"),
        (new Regex(@"klbf", RegexOptions.IgnoreCase | RegexOptions.Compiled), "KLBF Lab"),
        (new Regex(@"scarlett", RegexOptions.IgnoreCase | RegexOptions.Compiled), "ScarlettPort"),
        (new Regex(@"ztrx", RegexOptions.IgnoreCase | RegexOptions.Compiled), "ztrx"),
        (new Regex(@"(victory|victoria|vice-?tay|yuk1|lnx|vi$|^vi)", RegexOptions.IgnoreCase | RegexOptions.Compiled), "victory"),
    ];

    // Home folder names probed under Saved Games and the local app data folder.
    static readonly string[] KnownHomes =
        ["darner", "KLBF Lab", "victory", "ScarlettPort", "leonida", "ztrx", "larp", "jaxe", "foxhound"];

    /// <summary>True if this port reads its save files directly out of HOME (no data/ subfolder).</summary>
    internal static bool UsesDirectDataDir(string? repo)
        => HomeHintFor(repo) is "larp" or "leonida";

    /// <summary>
    /// Walks from the full path up toward the root and resolves the first reparse point it meets,
    /// which is the deepest one. It then re-appends the names below it. Example: if C:\A\link
    /// points at D:\real, then C:\A\link\x\saves becomes D:\real\x\saves. Trailing separators are
    /// trimmed so two spellings of one folder compare equal. Empty or whitespace input gives an
    /// empty string.
    /// </summary>
    internal static string CanonicalPath(string path) {
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        try {
            var full = Path.GetFullPath(path);
            var current = new DirectoryInfo(full);
            var tail = new Stack<string>();
            while (current != null) {
                if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0) {
#pragma warning disable CA1416 // Link resolution only applies on supported platforms; no-op elsewhere
                    var target = Directory.ResolveLinkTarget(current.FullName, returnFinalTarget: true);
#pragma warning restore CA1416
                    if (target != null) {
                        var resolved = target.FullName;
                        while (tail.Count > 0) resolved = Path.Combine(resolved, tail.Pop());
                        return Path.GetFullPath(resolved).TrimEnd('\\', '/');
                    }
                }
                // The stack holds the names below the current ancestor, deepest pushed first, so
                // popping rebuilds them top-down.
                tail.Push(current.Name);
                current = current.Parent;
            }
            return full.TrimEnd('\\', '/');
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException) {
            // The link target could not be resolved; fall back to lexical
            // comparison instead of hiding the save.
            return path.TrimEnd('\\', '/');
        }
    }

    internal static string SavedGamesDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Saved Games");
    internal static string LocalAppDataDir => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>The <c>manifest</c> file of one slot: u32le name length + utf-8 name per entry, at most 16 names.</summary>
    internal static List<string> ReadManifest(string file) {
        var names = new List<string>();
        byte[] bytes;
        try { bytes = File.ReadAllBytes(file); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return names; }
        var pos = 0;
        // Reading stops at the 16th name, at a zero or over-512 length, or at a length that runs
        // past the end. Names read before that are kept. Example: 05 00 00 00 followed by the five
        // bytes of "Slot1" gives ["Slot1"]. An unreadable file gives an empty list.
        while (pos + 4 <= bytes.Length && names.Count < 16) {
            var length = BitConverter.ToUInt32(bytes, pos);
            pos += 4;
            if (length == 0 || length > 512 || pos + length > bytes.Length) break;
            names.Add(Encoding.UTF8.GetString(bytes, pos, (int)length));
            pos += (int)length;
        }
        return names;
    }

    /// <summary>
    /// A save's *title* as the game writes it: the <c>1</c> file is a 36-byte
    /// header followed by a utf-16 string (the save's name), then other blocks.
    /// </summary>
    internal static string ReadTitle(string file) {
        try {
            // FileShare.ReadWrite lets the title be read while another process holds the file open
            // for writing.
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // A file of 36 bytes or less has no room for a title.
            if (stream.Length <= 36) return string.Empty;
            stream.Seek(36, SeekOrigin.Begin);
            // At most 160 bytes after the header are read, i.e. 80 UTF-16 chars. A 100-byte file
            // yields 64 bytes, which is 32 chars.
            var size = (int)Math.Min(160, stream.Length - 36);
            var bytes = new byte[size];
            var read = stream.Read(bytes, 0, size);
            var text = Encoding.Unicode.GetString(bytes, 0, read);
            // The title ends at the first NUL; what follows belongs to the other blocks.
            var end = text.IndexOf('\0');
            return (end < 0 ? text : text[..end]).Trim();
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return string.Empty; }
    }

    /// <summary>Highest <c>vN</c> of a slot, and its directory name.</summary>
    static (string Name, int Number, string Dir)? HighestVersion(string slotDir) {
        (string, int, string)? best = null;
        try {
            foreach (var dir in Directory.EnumerateDirectories(slotDir)) {
                var match = VersionPattern.Match(Path.GetFileName(dir));
                // Versions compare as numbers, so v10 beats v9. Digit runs too large for int fail
                // TryParse and are skipped.
                if (match.Success && int.TryParse(match.Groups[1].Value, out var number) && (best == null || number > best.Value.Item2))
                    best = (Path.GetFileName(dir), number, dir);
            }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // An enumeration error returns whatever was found before it. No vN directory at all gives
        // null.
        return best;
    }

    static SaveSlot? ReadSlot(string slotDir) {
        var version = HighestVersion(slotDir);
        if (version == null) return null;
        // The slot is read only from its highest vN. If that version has no "0" file the slot is
        // dropped, and lower versions are not consulted. Size and Modified come from "0".
        var file = new FileInfo(Path.Combine(version.Value.Dir, "0"));
        if (!file.Exists) return null;
        var manifest = ReadManifest(Path.Combine(version.Value.Dir, "manifest"));
        // The game keeps the save's own name in the separate "1" file (a 36-byte header
        // + utf-16 string); the manifest and the folder name are only fallbacks.
        var title = ReadTitle(Path.Combine(version.Value.Dir, "1"));
        if (title.Length == 0) title = manifest.Count > 0 ? manifest[0] : Path.GetFileName(slotDir);
        return new SaveSlot {
            Id = Path.GetFileName(slotDir),
            Dir = slotDir,
            Version = version.Value.Name,
            Title = title,
            Size = file.Length,
            Modified = file.LastWriteTimeUtc,
            Manifest = manifest,
        };
    }

    /// <summary>All slots under a saves directory, across every provider, newest first.</summary>
    internal static List<SaveSlot> ListSlots(string? savesDir) {
        var slots = new List<SaveSlot>();
        if (string.IsNullOrWhiteSpace(savesDir) || !Directory.Exists(savesDir)) return slots;
        foreach (var provider in SafeDirectories(savesDir)) {
            var providerName = Path.GetFileName(provider);
            if (!ProviderPattern.IsMatch(providerName)) continue;
            foreach (var user in SafeDirectories(provider))
                foreach (var entry in SafeDirectories(user)) {
                    if (!SlotPattern.IsMatch(Path.GetFileName(entry))) continue;
                    var slot = ReadSlot(entry);
                    // ReadSlot does not know the provider and user, so the slot is rebuilt with
                    // them here.
                    if (slot != null)
                        slots.Add(new SaveSlot {
                            Id = slot.Id,
                            Dir = slot.Dir,
                            Version = slot.Version,
                            Title = slot.Title,
                            Size = slot.Size,
                            Modified = slot.Modified,
                            Provider = providerName,
                            User = Path.GetFileName(user),
                            Manifest = slot.Manifest,
                        });
                }
        }
        // Sorted newest first by the "0" file's write time.
        return slots.OrderByDescending(slot => slot.Modified).ToList();
    }

    /// <summary>
    /// The listing is materialised inside the try, so a missing or locked folder reads as empty
    /// rather than throwing mid-loop.
    /// </summary>
    static List<string> SafeDirectories(string path) {
        try { return Directory.EnumerateDirectories(path).ToList(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>Describe the first title directory under <paramref name="containerDir"/> that holds a <c>saves</c> folder.</summary>
    /// <param name="containerDir">The directory whose title-id children are inspected.</param>
    /// <param name="baseDir">The reported <see cref="SaveRoot.Base"/> (differs from containerDir in the data layout).</param>
    /// <param name="directLayout">True → ports that put files straight into HOME (larp, mandy).</param>
    static SaveRoot? DescribeRootIn(string containerDir, string baseDir, bool directLayout, bool configured) {
        // Only the first title directory with a saves folder is reported; later titles in the same
        // container are ignored. Which one comes first depends on enumeration order.
        foreach (var entry in SafeDirectories(containerDir)) {
            if (!TitlePattern.IsMatch(Path.GetFileName(entry))) continue;
            var savesDir = Path.Combine(entry, "saves");
            if (!Directory.Exists(savesDir)) continue;
            var slots = ListSlots(savesDir);
            // A root with no slots gets DateTime.MinValue, so it sorts after every root that has
            // saves.
            var modified = slots.Count == 0 ? DateTime.MinValue : slots.Max(slot => slot.Modified);
            var name = Path.GetFileName(baseDir);
            var parent = Path.GetFileName(Path.GetDirectoryName(baseDir) ?? string.Empty);
            // Roots under Saved Games are labelled as documents, everything else as local.
            var kind = parent == "Saved Games" ? "文档" : "本地";
            var direct = directLayout ? " (larp / mandy)" : string.Empty;
            // Home is "direct" for the direct layout, a value HomeHintFor never returns. So the
            // hint match in ResolveSavesDirFor only ever picks data-layout roots.
            return new SaveRoot {
                Label = $"{kind} / {name}{direct}",
                Base = baseDir,
                Home = directLayout ? "direct" : name,
                TitleId = Path.GetFileName(entry),
                SavesDir = savesDir,
                Slots = slots.Count,
                Modified = modified,
                Configured = configured,
            };
        }
        return null;
    }

    /// <summary>The standard layout: a directory with a <c>data</c> subfolder where the ports write.</summary>
    internal static SaveRoot? DescribeDataRoot(string baseDir, bool configured = false)
        => DescribeRootIn(Path.Combine(baseDir, "data"), baseDir, directLayout: false, configured);

    /// <summary>
    /// The "direct" layout some ports use: title-id directories are loose at
    /// the base itself, with no <c>data</c> subfolder.
    /// </summary>
    internal static SaveRoot? DescribeDirectRoot(string baseDir, bool configured = false)
        => DescribeRootIn(baseDir, baseDir, directLayout: true, configured);

    /// <summary>Try the data layout first, then the direct one.</summary>
    internal static SaveRoot? DescribeRoot(string baseDir, bool configured = false)
        => DescribeDataRoot(baseDir, configured) ?? DescribeDirectRoot(baseDir, configured);

    /// <summary>
    /// Every save root the launcher knows about: the configured data dir, the game dir and the
    /// known port homes first, then any folder under Saved Games or the local app data folder
    /// that has a <c>data</c> subfolder. Newest first.
    /// </summary>
    internal static List<SaveRoot> DiscoverRoots(LauncherSettings? settings = null) {
        var roots = new List<SaveRoot>();
        // Roots are keyed case-insensitively by the canonical saves path, so a tree reached
        // through a link or a differently cased path is listed once. The first candidate to add it
        // wins, which puts the data dir and game dir ahead of port homes.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void add(SaveRoot? root) {
            if (root == null) return;
            var key = CanonicalPath(root.SavesDir);
            if (seen.Add(key)) roots.Add(root);
        }
        var candidates = new List<string> { LauncherPaths.DataDir };
        if (!string.IsNullOrWhiteSpace(settings?.GameDir)) candidates.Add(settings!.GameDir);
        // Known ports: follow them to wherever they actually write.
        foreach (var home in KnownHomes) {
            candidates.Add(Path.Combine(SavedGamesDir, home));
            candidates.Add(Path.Combine(LocalAppDataDir, home));
        }
        foreach (var candidate in candidates) {
            if (!Directory.Exists(candidate)) continue;
            // A saves root may be an alias/symlink. Inspect the physical layout
            // when exposed.
            var canonical = CanonicalPath(candidate);
            var physical = canonical.Length > 0 ? canonical : candidate;
            // Both layouts are tried for every candidate, since one base can hold a data subfolder
            // and loose title directories at once.
            foreach (var root in new[] { DescribeDataRoot(physical), DescribeDirectRoot(physical) })
                add(root);
        }
        // Any other port folder sitting loose under the OS home folders still
        // surfaces its saves.
        foreach (var portal in new[] { SavedGamesDir, LocalAppDataDir }) {
            foreach (var candidate in SafeDirectories(portal)) {
                var canonical = CanonicalPath(candidate);
                // Only folders with a data subfolder qualify here. DescribeRoot still falls back
                // to the direct layout if that data folder holds no title saves.
                if (Directory.Exists(Path.Combine(canonical, "data"))) add(DescribeRoot(canonical));
            }
        }
        // The sort is stable, so roots with equal times keep the order they were added in.
        return roots.OrderByDescending(root => root.Modified).ToList();
    }

    /// <summary>
    /// The saves directory the launcher *wants* to look at: the user's override if
    /// set, otherwise the first auto-discovered one. Never creates anything — a
    /// game that has not run yet simply has none until it first saves.
    /// </summary>
    internal static string ResolveSavesDir(LauncherSettings settings) {
        var overrideDir = settings?.Saves.Dir ?? string.Empty;
        // An override is returned as is, even when the folder does not exist. An empty return
        // means no saves directory was found.
        if (overrideDir.Length > 0) return overrideDir;
        var config = DescribeRoot(LauncherPaths.DataDir);
        if (config != null) return config.SavesDir;
        var discovered = DiscoverRoots(settings);
        return discovered.Count > 0 ? discovered[0].SavesDir : string.Empty;
    }

    /// <summary>
    /// The home folder of the port that will own the save, derived from its
    /// launch repo rather than from whatever data directories happen to exist
    /// on disk.
    /// </summary>
    internal static string HomeHintFor(string? repo) {
        // Patterns are tried in table order and the first match wins. "mandy-delusion" hits the
        // larp rule before the leonida one, and "jaxe-vi" gives "jaxe" before the catch-all vi
        // rule. A null or empty repo gives an empty hint.
        var text = repo ?? string.Empty;
        if (text.Length == 0) return string.Empty;
        foreach (var hint in PortHints)
            if (hint.Pattern.IsMatch(text)) return hint.Home;
        return string.Empty;
    }

    /// <summary>
    /// Zone-aware save directory for a launch: explicit save-folder override
    /// wins, then a direct-layout port's HOME, then the configured data root,
    /// then the pinned repo hint, then disk discovery. Use this — not
    /// <see cref="ResolveSavesDir"/> — whenever the target port is known, or
    /// ports with pinned homes get misread from whatever stray data dirs happen to exist.
    /// </summary>
    internal static string ResolveSavesDirFor(LauncherSettings? settings, string? repo) {
        var overrideDir = settings?.Saves.Dir ?? string.Empty;
        if (overrideDir.Length > 0) return overrideDir;
        // Direct-layout ports keep title directories loose in the data dir, so only that layout is
        // checked.
        if (UsesDirectDataDir(repo)) {
            var direct = DescribeDirectRoot(LauncherPaths.DataDir);
            if (direct != null) return direct.SavesDir;
            // When no direct root exists yet, the path is built from the first discovered title id
            // or the fixed fallback name. The directory it names may not exist.
            var discovered = DiscoverRoots(settings).Select(r => r.TitleId).FirstOrDefault(id => id.Length > 0);
            return Path.Combine(LauncherPaths.DataDir, discovered ?? "7952987A", "saves");
        }
        // Only the data layout is checked here, unlike ResolveSavesDir, which also accepts a
        // direct root.
        var config = DescribeDataRoot(LauncherPaths.DataDir);
        if (config != null) return config.SavesDir;
        var hint = HomeHintFor(repo);
        if (hint.Length > 0)
            foreach (var root in DiscoverRoots(settings))
                if (string.Equals(root.Home, hint, StringComparison.OrdinalIgnoreCase)) return root.SavesDir;
        return ResolveSavesDir(settings);
    }

    /// <summary>
    /// Saves directory for the specific launch env a bridge will receive. A
    /// <c>*_DATA_DIR</c> variable points straight at the port's own data dir; otherwise
    /// a <c>*_HOME</c> variable (other than <c>XDG_CACHE_HOME</c>) replaces the default
    /// base. Unset env → unchanged default.
    /// </summary>
    internal static string ResolveRuntimeSavesDir(IReadOnlyDictionary<string, string> env, string defaultDataDir) {
        // Prefer any *_DATA_DIR env the launcher set (the port's own data dir).
        foreach (var (key, value) in env)
            if (!string.IsNullOrWhiteSpace(value) && key.EndsWith("_DATA_DIR", StringComparison.OrdinalIgnoreCase)) {
                // The first non-empty *_DATA_DIR in enumeration order wins. The *_HOME search is
                // then skipped, even when no root exists under that directory.
                var direct = DescribeDirectRoot(value);
                return direct?.SavesDir
                    ?? Path.Combine(value, DiscoverRoots().Select(r => r.TitleId).FirstOrDefault(id => id.Length > 0) ?? "7952987A", "saves");
            }
        // Otherwise let the generic *_HOME env override where the slot is found.
        var defaultBase = defaultDataDir;
        // Only the first matching *_HOME is used; XDG_CACHE_HOME never replaces the base.
        foreach (var (key, value) in env)
            if (!string.IsNullOrWhiteSpace(value) && key.EndsWith("_HOME", StringComparison.OrdinalIgnoreCase) && !key.Equals("XDG_CACHE_HOME", StringComparison.OrdinalIgnoreCase)) { defaultBase = value; break; }
        var config = DescribeDataRoot(defaultBase);
        if (config != null) return config.SavesDir;
        var discovered = DiscoverRoots().Select(r => r.TitleId).FirstOrDefault(id => id.Length > 0);
        // The fallback path is returned even if it does not exist yet. DiscoverRoots runs without
        // settings here, so the game dir is not searched for a title id.
        return Path.Combine(defaultBase, "data", discovered ?? "7952987A", "saves");
    }

    /// <summary>The emulated data-dir root from a saves directory (<c>&lt;dataroot&gt;/saves</c> → <c>&lt;dataroot&gt;</c>).</summary>
    internal static string DataRootOf(string savesDir)
        => Path.GetDirectoryName(savesDir) ?? string.Empty;

    internal static string BackupDirOf(LauncherSettings settings) {
        var custom = settings?.Saves.BackupDir ?? string.Empty;
        return custom.Length > 0 ? custom : LauncherPaths.SaveBackupDir;
    }

    /// <summary>
    /// Whole seconds only: two exports to the default path within one second share a name, and the
    /// second replaces the first.
    /// </summary>
    static string Stamp(DateTime when) => when.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);

    static string UniqueStamp(DateTime when)
        => when.ToString("yyyyMMdd-HHmmssfff", System.Globalization.CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N")[..4];

    internal static SaveOperationResult ZipDirectory(string sourceDir, string file) {
        try {
            LauncherPaths.EnsureDir(Path.GetDirectoryName(file) ?? LauncherPaths.SaveBackupDir);
            // CreateFromDirectory throws if the zip already exists, so an existing file is deleted
            // first.
            if (File.Exists(file)) File.Delete(file);
            // includeBaseDirectory: false puts the provider directories at the zip root.
            // LocateSavesIn recognises that layout by its provider-id children.
            System.IO.Compression.ZipFile.CreateFromDirectory(sourceDir, file, System.IO.Compression.CompressionLevel.Optimal, includeBaseDirectory: false);
            return new SaveOperationResult { Ok = true, File = file, Bytes = new FileInfo(file).Length };
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        { return SaveOperationResult.Fail("压缩失败：" + ex.Message); }
    }

    /// <summary>Back up an explicit saves directory (usually an older root being worked with, else the active one).</summary>
    internal static SaveOperationResult Backup(LauncherSettings settings, string? savesDir = null, string label = "") {
        var source = savesDir ?? ResolveSavesDir(settings);
        if (source.Length == 0 || !Directory.Exists(source))
            return SaveOperationResult.Fail("没有找到存档目录，请先选择游戏存档位置");
        var directory = BackupDirOf(settings);
        var name = "saves-" + UniqueStamp(DateTime.Now) + (label.Length > 0 ? "-" + label : string.Empty) + ".zip";
        var result = ZipDirectory(source, Path.Combine(directory, name));
        if (!result.Ok) return result;
        // Pruning runs only after the new zip exists; being newest, the new zip always survives.
        var removed = PruneBackups(directory, settings.Saves.KeepBackups);
        return new SaveOperationResult { Ok = true, File = result.File, Bytes = result.Bytes, SavesDir = source, Removed = removed };
    }

    /// <summary>Keep the newest <paramref name="keep"/> backups, delete the rest. Returns the deleted file names.</summary>
    internal static List<string> PruneBackups(string dir, int keep) {
        // A keep of zero or less is treated as 1. Every *.zip in the folder counts, whatever its
        // name. Deletions that fail are skipped and not reported.
        var limit = Math.Max(1, keep);
        var removed = new List<string>();
        List<FileInfo> backups;
        try {
            if (!Directory.Exists(dir)) return removed;
            backups = new DirectoryInfo(dir).GetFiles("*.zip").OrderByDescending(file => file.LastWriteTimeUtc).ToList();
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return removed; }
        foreach (var old in backups.Skip(limit)) {
            try { old.Delete(); removed.Add(old.Name); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return removed;
    }

    /// <summary>Backup files, newest first.</summary>
    internal static List<(string Path, string Name, long Bytes, DateTime Modified)> ListBackups(string dir) {
        try {
            if (!Directory.Exists(dir)) return [];
            return new DirectoryInfo(dir).GetFiles("*.zip")
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .Select(file => (file.FullName, file.Name, file.Length, file.LastWriteTimeUtc))
                .ToList();
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>
    /// Find the <c>saves</c> directory inside an extracted archive, wherever it
    /// is nested: directly, under <c>data/&lt;Title&gt;</c>, or under whatever
    /// folder the zip was packaged with.
    /// </summary>
    internal static string LocateSavesIn(string extractedDir) {
        // Probes run in this order and the first hit wins: saves at the root, data/<title>/saves,
        // <wrapper>/saves, the root itself holding provider ids, then a wrapper holding them.
        // Returns empty when none match.
        var direct = Path.Combine(extractedDir, "saves");
        if (Directory.Exists(direct)) return direct;
        var data = Path.Combine(extractedDir, "data");
        if (Directory.Exists(data))
            foreach (var title in SafeDirectories(data)) {
                var candidate = Path.Combine(title, "saves");
                if (Directory.Exists(candidate)) return candidate;
            }
        foreach (var wrapper in SafeDirectories(extractedDir)) {
            var candidate = Path.Combine(wrapper, "saves");
            if (Directory.Exists(candidate)) return candidate;
        }
        // Archive root is the saves directory itself (provider ids at the top).
        if (SafeDirectories(extractedDir).Any(dir => ProviderPattern.IsMatch(Path.GetFileName(dir)))) return extractedDir;
        foreach (var wrapper in SafeDirectories(extractedDir))
            if (SafeDirectories(wrapper).Any(dir => ProviderPattern.IsMatch(Path.GetFileName(dir)))) return wrapper;
        return string.Empty;
    }

    internal static async Task<SaveOperationResult> ImportArchiveAsync(LauncherSettings settings, string archive, string? savesDir, Action<string>? onProgress, CancellationToken cancellation) {
        if (!File.Exists(archive)) return SaveOperationResult.Fail("存档包不存在");
        var target = savesDir ?? ResolveSavesDir(settings);
        if (target.Length == 0) return SaveOperationResult.Fail("还没有存档目录：请先选择游戏存档位置，或先启动一次游戏让端口生成存档");
        // The work directory is unique per process and tick, and the finally deletes it whatever
        // the outcome.
        var work = Path.Combine(Path.GetTempPath(), "vi-launcher-saves", $"{Environment.ProcessId}-{DateTime.UtcNow.Ticks}");
        LauncherPaths.EnsureDir(work);
        try {
            onProgress?.Invoke("正在解压存档包…");
            // Cancellation during extraction becomes a failed result, not an exception.
            try { await LauncherArchive.ExtractAsync(archive, work, null, cancellation).ConfigureAwait(false); }
            catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException or NotSupportedException or OperationCanceledException) { return SaveOperationResult.Fail("解压失败：" + ex.Message); }
            var found = LocateSavesIn(work);
            if (found.Length == 0) return SaveOperationResult.Fail("这个压缩包里没有找到存档结构（saves/<provider>/…）");
            var slots = ListSlots(found);
            if (slots.Count == 0) return SaveOperationResult.Fail("压缩包里没有可识别的存档槽（SARC… 目录）");
            // The pre-import backup runs only with AutoBackup on and slots already present. If it
            // fails, nothing is imported.
            if (settings.Saves.AutoBackup && Directory.Exists(target) && ListSlots(target).Count > 0) {
                onProgress?.Invoke("正在备份当前存档…");
                var backup = Backup(settings, target, label: "before-import");
                if (!backup.Ok) return backup;
            }
            onProgress?.Invoke($"正在导入 {slots.Count} 个存档…");
            var replaced = 0;
            // provider → user → slot (and any other save containers).
            foreach (var provider in SafeDirectories(found)) {
                var providerName = Path.GetFileName(provider);
                if (!ProviderPattern.IsMatch(providerName)) continue;
                foreach (var user in SafeDirectories(provider)) {
                    var userName = Path.GetFileName(user);
                    var targetUser = Path.Combine(target, providerName, userName);
                    foreach (var container in SafeDirectories(user)) {
                        var name = Path.GetFileName(container);
                        if (!ContainerPattern.IsMatch(name)) continue;
                        // A container without any vN directory is not copied.
                        if (HighestVersion(container) == null) continue;  // not a save container
                        var destination = Path.Combine(targetUser, name);
                        // Replaced counts only slot directories that already existed. Satellite
                        // containers are copied without being counted.
                        if (Directory.Exists(destination) && SlotPattern.IsMatch(name)) replaced++;
                        // A failure returns at once. Containers copied before it stay in place,
                        // and the failing copy throws before its destination is touched.
                        try { ReplaceSaveContainer(container, destination); }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
                        { return SaveOperationResult.Fail($"复制存档 {name} 失败，未做替换（原存档保持不动）：" + ex.Message); }
                    }
                }
            }
            // Imported is the number of slots found in the archive. Slots lists the target's slots
            // whose id, provider and user match an imported one.
            return new SaveOperationResult { Ok = true, Imported = slots.Count, Replaced = replaced, SavesDir = target, Slots = ListSlots(target).Where(slot => slots.Any(imported => imported.Id == slot.Id && imported.Provider == slot.Provider && imported.User == slot.User)).ToList() };
        } finally { LauncherPaths.DeleteTree(work); }
    }

    /// <summary>
    /// Zip the current saves tree for sharing or manual backup. When
    /// <paramref name="slotIds"/> is non-empty only those slots are packed
    /// (e.g. hand one friend a single save without dumping their whole library).
    /// </summary>
    internal static SaveOperationResult Export(LauncherSettings settings, string? savesDir, string destination, IReadOnlyCollection<string>? slotIds = null) {
        var source = savesDir ?? ResolveSavesDir(settings);
        if (source.Length == 0 || !Directory.Exists(source))
            return SaveOperationResult.Fail("没有找到存档目录");
        var file = destination.Length > 0
            ? destination
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "VI-saves-" + Stamp(DateTime.Now) + ".zip");
        // With no ids the whole tree is zipped, satellites and unrecognised folders included. The
        // slot count is taken before zipping.
        if (slotIds == null || slotIds.Count == 0) {
            // Full export: pack the whole tree and report how many slots it holds.
            var count = ListSlots(source).Count;
            var result = ZipDirectory(source, file);
            if (!result.Ok) return result;
            return new SaveOperationResult { Ok = true, File = result.File, Bytes = result.Bytes, Imported = count, SavesDir = source };
        }
        var work = Path.Combine(Path.GetTempPath(), "vi-launcher-saves", $"export-{Environment.ProcessId}-{DateTime.UtcNow.Ticks}");
        LauncherPaths.EnsureDir(work);
        try {
            // Ids match case-insensitively and only SARC slot directories are picked. The same id
            // under several users is exported for each and counted each time.
            var wanted = new HashSet<string>(slotIds, StringComparer.OrdinalIgnoreCase);
            var copied = 0;
            foreach (var provider in SafeDirectories(source)) {
                var providerName = Path.GetFileName(provider);
                if (!ProviderPattern.IsMatch(providerName)) continue;
                foreach (var user in SafeDirectories(provider)) {
                    var userName = Path.GetFileName(user);
                    var filteredUser = false;
                    foreach (var entry in SafeDirectories(user)) {
                        var slotId = Path.GetFileName(entry);
                        if (!SlotPattern.IsMatch(slotId) || !wanted.Contains(slotId)) continue;
                        try { CopyTree(entry, Path.Combine(work, providerName, userName, slotId)); }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
                        { return SaveOperationResult.Fail($"导出存档 {slotId} 失败：" + ex.Message); }
                        copied++;
                        filteredUser = true;
                    }
                    // Keep non-slot save containers only alongside a user that had
                    // a selected slot; a selected export is scoped to those users alone.
                    if (filteredUser)
                        foreach (var container in SafeDirectories(user)) {
                            var name = Path.GetFileName(container);
                            if (SlotPattern.IsMatch(name) || !ContainerPattern.IsMatch(name)) continue;
                            try { CopyTree(container, Path.Combine(work, providerName, userName, name)); }
                            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
                            { return SaveOperationResult.Fail($"导出容器 {name} 失败：" + ex.Message); }
                        }
                }
            }
            // If no selected slot was found, the method fails before any zip is written.
            if (copied == 0) return SaveOperationResult.Fail("没有找到选中的存档槽");
            var result = ZipDirectory(work, file);
            if (!result.Ok) return result;
            return new SaveOperationResult { Ok = true, File = result.File, Bytes = result.Bytes, Imported = copied, SavesDir = source };
        } finally { LauncherPaths.DeleteTree(work); }
    }

    /// <summary>
    /// Flush a pending save slot into the directory this launch will actually
    /// look in (which may be a different port's saves tree when switching zones),
    /// then drop it off the pending list for that port (keyed by repo when the
    /// repo has its own active slot). <paramref name="persist"/> saves settings
    /// and tells whether it succeeded; only then does the pending entry leave the
    /// in-memory list, otherwise it stays rather than being lost to a transient
    /// write failure. Null when nothing is pending — the caller falls back to
    /// enforcing the plain active slot.
    /// </summary>
    internal static SaveOperationResult? ApplyPendingSlot(LauncherSettings settings, string? repo, string targetSavesDir, Func<bool> persist) {
        var saves = settings.Saves;
        // The repo's own active slot wins when it is set and non-empty. Otherwise the global
        // ActiveSlot is used, and the pending entry is looked up under the empty-string key.
        string? repoSlot = null;
        var scoped = repo != null && saves.ActiveSlots.TryGetValue(repo, out repoSlot)
            && !string.IsNullOrEmpty(repoSlot);
        var lookupKey = scoped ? repo! : string.Empty;
        var slot = scoped ? repoSlot! : saves.ActiveSlot;
        if (!saves.PendingSlotSources.TryGetValue(lookupKey, out var pending)) return null;
        if (string.IsNullOrWhiteSpace(pending) || !SlotPattern.IsMatch(slot))
            return SaveOperationResult.Fail("待同步的存档路径或槽位无效，请重新选择存档。");
        // A before-activate backup is taken only when the slot comes from another tree and the
        // target already holds a slot with this id, because only then is an existing save
        // overwritten.
        if (!string.Equals(CanonicalPath(pending), CanonicalPath(targetSavesDir), StringComparison.OrdinalIgnoreCase)
            && ListSlots(targetSavesDir).Any(candidate => string.Equals(candidate.Id, slot, StringComparison.OrdinalIgnoreCase))) {
            var backup = Backup(settings, targetSavesDir, "before-activate");
            if (!backup.Ok) return backup;
        }
        var result = EnsureSlotInSavesDir(pending, targetSavesDir, slot);
        if (!result.Ok) return result;
        // The entry is removed before persist() so the saved settings no longer list it. It is put
        // back if saving fails.
        saves.PendingSlotSources.Remove(lookupKey);
        if (persist()) return result;
        saves.PendingSlotSources[lookupKey] = pending;
        return SaveOperationResult.Fail("未能保存存档同步状态，请检查启动器数据目录后重试。");
    }

    /// <summary>
    /// Program-initiated save slot switch: overwrite the given slot's files into
    /// the zone-correct directory. Backup is the caller's job.
    /// </summary>
    /// <param name="sourceSavesDir">Where the slot was last picked up.</param>
    /// <param name="targetSavesDir">Where this launch will actually read the save (legacy data dir or the port's own data dir).</param>
    internal static SaveOperationResult EnsureSlotInSavesDir(string? sourceSavesDir, string targetSavesDir, string slotId) {
        // Rejecting ids that differ from their own file name keeps separators out, so Path.Combine
        // below cannot reach outside a user directory.
        if (string.IsNullOrWhiteSpace(targetSavesDir) || !SlotPattern.IsMatch(slotId) || Path.GetFileName(slotId) != slotId) return SaveOperationResult.Fail("没有指定存档");
#pragma warning disable CA1508 // Left operand is user-controlled input (may be null/empty), not dead code
        var sourceRoot = CanonicalPath(sourceSavesDir ?? string.Empty);
#pragma warning restore CA1508
        var targetRoot = CanonicalPath(targetSavesDir);
        // With no source, or a source that resolves to the target itself, nothing is copied and
        // the slot is only touched.
        if (sourceRoot.Length > 0 && !string.Equals(sourceRoot, targetRoot, StringComparison.OrdinalIgnoreCase)) {
            foreach (var provider in SafeDirectories(sourceRoot)) {
                var providerName = Path.GetFileName(provider);
                if (!ProviderPattern.IsMatch(providerName)) continue;
                foreach (var user in SafeDirectories(provider)) {
                    var slotDir = Path.Combine(user, slotId);
                    // Users whose copy of the slot has no vN directory are skipped. Only the first
                    // provider/user that holds the slot is copied; the method returns after it.
                    if (HighestVersion(slotDir) == null) continue;
                    var userName = Path.GetFileName(user);
                    var destinationUser = Path.Combine(targetRoot, providerName, userName);
                    var destinationSlot = Path.Combine(destinationUser, slotId);
                    try { ReplaceSaveContainer(slotDir, destinationSlot); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
                    { return SaveOperationResult.Fail($"复制存档槽 {slotId} 失败，未做替换：" + ex.Message); }
                    // Also carry the user's other save containers that the target
                    // does not have yet.
                    foreach (var container in SafeDirectories(user)) {
                        var name = Path.GetFileName(container);
                        if (SlotPattern.IsMatch(name) || !ContainerPattern.IsMatch(name)) continue;
                        if (HighestVersion(container) == null) continue;
                        var destination = Path.Combine(destinationUser, name);
                        // Satellite containers are copied only when the target lacks them; this
                        // loop never overwrites an existing one.
                        if (!Directory.Exists(destination))
                            try { ReplaceSaveContainer(container, destination); }
                            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
                            {
                                // Container is only a satellite directory (not the save
                                // payload); log it and still report success once the
                                // actual slot is touched below.
                                LauncherLog.Write("saves", $"同步容器 {name} 失败（已跳过）：" + ex.Message);
                            }
                    }
                    // The touch uses the canonical target root, the same tree the copy went into.
                    return TouchSlot(targetRoot, slotId);
                }
            }
            return SaveOperationResult.Fail("在选中的来源目录找不到该存档槽。");
        }
        return TouchSlot(targetSavesDir, slotId);
    }

    /// <summary>
    /// Replace <paramref name="destination"/> only after the source copy exists.
    /// </summary>
    static void ReplaceSaveContainer(string source, string destination) {
        // The staging copy sits beside the destination with a random suffix, so it shares the
        // destination's parent and never collides with another staging folder. A copy failure is
        // raised before the destination is touched.
        var staging = destination + ".incoming-" + Guid.NewGuid().ToString("N");
        // A partial staging tree is removed before the exception is rethrown.
        try { LauncherPaths.CopyTree(source, staging); } catch {
            LauncherPaths.DeleteTree(staging); throw;
        }
        try { LauncherPaths.ReplaceDirectory(staging, destination); }
        finally { LauncherPaths.DeleteTree(staging); }
    }

    /// <summary>
    /// Bump the modification time of the files in the slot's newest version.
    /// </summary>
    internal static SaveOperationResult TouchSlot(string savesDir, string slotId) {
        if (savesDir.Length == 0 || slotId.Length == 0)
            return SaveOperationResult.Fail("没有指定存档");
        foreach (var provider in SafeDirectories(savesDir)) {
            if (!ProviderPattern.IsMatch(Path.GetFileName(provider))) continue;
            foreach (var user in SafeDirectories(provider)) {
                var dir = Path.Combine(user, slotId);
                if (!Directory.Exists(dir)) continue;
                var version = HighestVersion(dir);
                // A slot directory without any vN fails at once instead of searching under other
                // users.
                if (version == null) return SaveOperationResult.Fail("该存档没有可用的版本目录");
                // Setting the newest version's files to now makes the slot sort first in
                // ListSlots, which orders by the "0" file's write time. Per-file failures are
                // ignored and the result is still Ok.
                var now = DateTime.Now;
                foreach (var file in Directory.EnumerateFiles(version.Value.Dir)) {
                    try { File.SetLastWriteTime(file, now); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
                // Only the first provider/user holding this slot id is touched.
                return new SaveOperationResult { Ok = true, SavesDir = savesDir };
            }
        }
        return SaveOperationResult.Fail("没有找到这个存档槽");
    }

    internal static SaveOperationResult DeleteSlot(string savesDir, string slotId) {
        if (savesDir.Length == 0 || slotId.Length == 0)
            return SaveOperationResult.Fail("没有指定存档");
        foreach (var provider in SafeDirectories(savesDir)) {
            if (!ProviderPattern.IsMatch(Path.GetFileName(provider))) continue;
            foreach (var user in SafeDirectories(provider)) {
                var dir = Path.Combine(user, slotId);
                // Only the first matching directory is deleted; the same id under another provider
                // or user stays.
                if (Directory.Exists(dir)) {
                    LauncherPaths.DeleteTree(dir);
                    return new SaveOperationResult { Ok = true, SavesDir = savesDir };
                }
            }
        }
        return SaveOperationResult.Fail("没有找到这个存档槽");
    }

    /// <summary>
    /// Restore a backup on top of the current saves directory.
    /// Existing current saves are backed up first, then the backup is
    /// staged next to the target and replaces it only after
    /// extraction and validation succeed.
    /// </summary>
    internal static async Task<SaveOperationResult> RestoreBackupAsync(LauncherSettings settings, string archive, string? savesDir, Action<string>? onProgress, CancellationToken cancellation) {
        if (!File.Exists(archive)) return SaveOperationResult.Fail("备份文件不存在");
        var target = savesDir ?? ResolveSavesDir(settings);
        if (target.Length == 0) return SaveOperationResult.Fail("还没有存档目录");
        onProgress?.Invoke("正在备份当前存档…");
        // The progress message shows even when there is nothing to back up. The backup runs only
        // if the target already has slots, and its failure aborts before any change.
        if (Directory.Exists(target) && ListSlots(target).Count > 0) {
            var safety = Backup(settings, target, "before-restore");
            if (!safety.Ok) return SaveOperationResult.Fail("恢复前自动备份失败，已中止（当前存档未改动）：" + safety.Error);
        }
        // Extraction happens in a staging folder under the target's parent, beside the tree it
        // will replace.
        var staging = Path.Combine(Path.GetDirectoryName(target) ?? LauncherPaths.DataDir, ".vi-launcher-saves");
        var work = Path.Combine(staging, $"restore-{Environment.ProcessId}-{DateTime.UtcNow.Ticks}");
        LauncherPaths.EnsureDir(work);
        try {
            onProgress?.Invoke("正在解压备份…");
            try { await LauncherArchive.ExtractAsync(archive, work, null, cancellation).ConfigureAwait(false); }
            catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException or NotSupportedException or OperationCanceledException) { return SaveOperationResult.Fail("解压失败：" + ex.Message); }
            var found = LocateSavesIn(work);
            if (found.Length == 0) return SaveOperationResult.Fail("备份里没有找到存档结构");
            var slots = ListSlots(found);
            if (slots.Count == 0) return SaveOperationResult.Fail("备份里没有可识别的存档槽");
            // The whole target is replaced. Slots missing from the backup disappear, and only the
            // before-restore zip still holds them.
            try { LauncherPaths.ReplaceDirectory(found, target); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return SaveOperationResult.Fail("恢复存档失败：" + ex.Message); }
            return new SaveOperationResult { Ok = true, Imported = slots.Count, SavesDir = target, Slots = ListSlots(target) };
        } finally { LauncherPaths.DeleteTree(work); }
    }

    static void CopyTree(string source, string destination) => LauncherPaths.CopyTree(source, destination);
}
