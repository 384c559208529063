/*
 * Turns a JSON extension catalog into WorkshopItem records and holds the rules that limit what
 * catalog text may influence locally. ParseExtensionsJson walks each item and passes its fields
 * through the private readers, the package URL allowlist, the install-layout allowlist, the flat
 * file-name filter and the config-path token canonicalizer. MergeWithThemes then appends theme
 * packs whose ids are not already present as theme items. TryResolveSafeConfigPath turns a token
 * into an absolute path confined to its root with no reparse point along the way, and
 * ResolveDependencies orders an item's dependency closure. Every member is static and only reads
 * the readonly sets, so calls need no particular order.
 */
using System.IO;
using System.Text.Json;

namespace LauncherVI;

/// <summary>
/// Parses the worker-served extension catalog into the unified <see cref="WorkshopItem"/> feed
/// (plugins + mods + themes). Extracted from <see cref="LauncherWorkshopCatalogService"/> so the
/// origin/dependency/schema logic can be unit-tested without touching the network or WinUI.
/// </summary>
internal static class LauncherWorkshopCatalogParser {
    /// <summary>Served by the worker as a JSON catalog listing every entry.</summary>
    internal const string ExtensionsCatalogUrl = "https://vi.launcher-host.example/api/launcher/extensions";
    internal const string ExtensionsDownloadReportUrl = "https://vi.launcher-host.example/api/launcher/extensions/download";
    internal const string PublicAssetsBaseUrl = "https://dl.launcher-host.example/";
    internal const string WebWorkshopSubmitUrl = "https://vi.launcher-host.example/workshop/#submit";
    internal const string WebWorkshopDocsUrl = "https://vi.launcher-host.example/workshop/docs/";

    /// <summary>
    /// Install layout names accepted from the catalog; NormalizeInstallLayout maps missing or
    /// unknown values to the mods-dir layout.
    /// </summary>
    internal const string LayoutModsDir = "mods-dir";
    internal const string LayoutAutoLarp = "auto-larp";
    internal const string LayoutProxyRoot = "proxy-root";
    internal const string LayoutAppDataMods = "appdata-mods";

    /// <summary>
    /// Per-item parsing caps: at most 8 accepted proxy file names are kept, and the proxy marker is
    /// cut to 128 characters.
    /// </summary>
    private const int MaxProxyFiles = 8;
    private const int MaxProxyMarkerLength = 128;

    /// <summary>
    /// Hosts a package URL may point at, compared case-insensitively against the parsed Uri.Host.
    /// </summary>
    private static readonly HashSet<string> s_allowedHosts = new(StringComparer.OrdinalIgnoreCase) {
        "dl.launcher-host.example",
        "api.launcher-host.example"
    };

    /// <summary>
    /// Valid layouts, matched case-insensitively before NormalizeInstallLayout returns the
    /// lowercased form.
    /// </summary>
    private static readonly HashSet<string> s_allowedLayouts = new(StringComparer.OrdinalIgnoreCase) {
        LayoutModsDir, LayoutAutoLarp, LayoutProxyRoot, LayoutAppDataMods
    };

    /// <summary>
    /// Url-only sources must be absolute HTTPS into an allowlisted assets host.
    /// </summary>
    internal static bool IsAllowedPackageUrl(string? raw, out Uri? uri) {
        // Cleared first so every false return leaves the out value null.
        uri = null;
        if (string.IsNullOrWhiteSpace(raw)) {
            return false;
        }

        var candidate = raw.Trim();
        if (!candidate.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
            if (candidate.Contains("..", StringComparison.Ordinal)
                || candidate.StartsWith('/')
                || candidate.Contains("://", StringComparison.Ordinal)) {
                return false;
            }

            // Example: "themes/a.zip" becomes the assets base followed by "themes/a.zip"; the
            // combined string must still pass every check below.
            candidate = PublicAssetsBaseUrl + candidate.TrimStart('/');
        }

        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var parsed)) {
            return false;
        }
        // Also applies to absolute inputs: it rejects embedded credentials and explicit
        // non-default ports, so only plain https on port 443 reaches the host check.
        if (parsed.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(parsed.UserInfo) || !parsed.IsDefaultPort) {
            return false;
        }

        // An absolute https URL to any host outside the allowlist is refused even though it parsed
        // cleanly.
        if (!s_allowedHosts.Contains(parsed.Host)) {
            return false;
        }

        uri = parsed;
        return true;
    }

    /// <summary>
    /// Example: " Proxy-Root " becomes "proxy-root", while null, blank or "foo" all become
    /// "mods-dir"; the result is always one of the four layout constants.
    /// </summary>
    internal static string NormalizeInstallLayout(string? raw) {
        if (string.IsNullOrWhiteSpace(raw)) {
            return LayoutModsDir;
        }

        var normalized = raw.Trim().ToLowerInvariant();
        return s_allowedLayouts.Contains(normalized) ? normalized : LayoutModsDir;
    }

    /// <summary>
    /// Canonicalize a catalog <c>configPath</c> token for tamper-evident signing (see
    /// <c>signing.md</c> §2.8). Trims, forward-slashes, and accepts only the three allowlisted
    /// pseudo-roots. Returns empty when the raw value is not an acceptable token (treated as
    /// "no config node" / fail-shut for a signed row). Never produces a real path — the launcher
    /// resolves the pseudo-root itself.
    /// </summary>
    internal static string NormalizeSafeConfigPathToken(string? raw) {
        if (string.IsNullOrWhiteSpace(raw)) {
            return string.Empty;
        }

        // Backslashes become forward slashes before any check, so "%appdata%\Game\cfg.json" is
        // handled the same as "%appdata%/Game/cfg.json".
        var candidate = raw.Trim().Replace('\\', '/');
        // The length cap applies to the trimmed, slash-converted token, prefix included.
        if (candidate.Length > 260) {
            return string.Empty;
        }

        string prefix;
        string remainder;
        bool remainderIsSubpath;
        // Prefixes match case-insensitively but the canonical spelling is written back, so
        // "%appdata%" yields a token that starts with "%APPDATA%".
        if (candidate.StartsWith("%LOCALAPPDATA%", StringComparison.OrdinalIgnoreCase)) {
            prefix = "%LOCALAPPDATA%";
            remainder = candidate[("%LOCALAPPDATA%".Length)..];
            // The two app-data roots require a subpath, while {repoDir} may stand alone and name
            // the repository root itself.
            remainderIsSubpath = true;
        } else if (candidate.StartsWith("%APPDATA%", StringComparison.OrdinalIgnoreCase)) {
            prefix = "%APPDATA%";
            remainder = candidate[("%APPDATA%".Length)..];
            remainderIsSubpath = true;
        } else if (candidate.StartsWith("{repoDir}", StringComparison.OrdinalIgnoreCase)) {
            prefix = "{repoDir}";
            remainder = candidate[("{repoDir}".Length)..];
            remainderIsSubpath = false;
        } else {
            return string.Empty;
        }

        if (remainder.Length == 0) {
            // A bare "%APPDATA%" is rejected, but a bare "{repoDir}" returns "{repoDir}".
            return remainderIsSubpath ? string.Empty : prefix;
        }

        // The prefix must be followed by a slash, so "%APPDATA%x" or "{repoDir}foo" is not
        // accepted as a prefix plus a name.
        if (!remainder.StartsWith('/')) {
            return string.Empty;
        }

        // Only leading and trailing slashes are trimmed; a doubled slash inside, as in "a//b",
        // leaves an empty segment that the loop rejects.
        var trimmed = remainder.Trim('/');
        if (trimmed.Length == 0) {
            return remainderIsSubpath ? string.Empty : prefix;
        }

        var segments = trimmed.Split('/');
        // Segments are checked against the platform's invalid file-name characters, which on
        // Windows include the slash-free separators and wildcards.
        var invalidChars = Path.GetInvalidFileNameChars();
        var accepted = new List<string>(segments.Length);
        foreach (var segment in segments) {
            if (string.IsNullOrWhiteSpace(segment) || segment is "." or "..") {
                return string.Empty;
            }

            // A colon is rejected explicitly, so drive letters or alternate stream syntax cannot
            // appear inside a segment.
            if (segment.Contains(':') || segment.IndexOfAny(invalidChars) >= 0) {
                return string.Empty;
            }

            // Each segment is checked again after trimming, so " .. " or "name." is refused and no
            // segment with a trailing dot is stored.
            var s = segment.Trim();
            if (s.Length == 0 || s is "." or ".." || s.EndsWith('.')) {
                return string.Empty;
            }

            accepted.Add(s);
        }

        if (accepted.Count == 0) {
            return remainderIsSubpath ? string.Empty : prefix;
        }

        // Example: "%appdata%\Game\cfg.json" is traced to prefix "%APPDATA%", remainder
        // "/Game/cfg.json", segments Game and cfg.json, giving "%APPDATA%/Game/cfg.json".
        return prefix + "/" + string.Join('/', accepted);
    }

    /// <summary>
    /// Resolve an already-canonical <paramref name="rawToken"/> to an absolute path, confined to its
    /// allowlisted root. Returns <see langword="false"/> if the token is not a known prefix or the
    /// resolved path escapes the root. The resolved path is a LOCAL decision input to the launcher
    /// (which backup/rollback target to use) and is never transmitted.
    /// </summary>
    internal static bool TryResolveSafeConfigPath(
        string? rawToken,
        string? repoDir,
        out string resolvedPath,
        string? localAppDataOverride = null,
        string? appDataOverride = null) {
        resolvedPath = string.Empty;
        // The input is canonicalized again here, so a raw catalog value works as well as a stored
        // token, and the prefix tests below can use ordinal comparison.
        var token = NormalizeSafeConfigPathToken(rawToken);
        if (token.Length == 0) {
            return false;
        }

        string root;
        string tail;
        if (token.StartsWith("%LOCALAPPDATA%/", StringComparison.Ordinal)) {
            // A non-null override replaces the environment folder, letting the resolution run
            // against a chosen directory.
            root = localAppDataOverride
                ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            tail = token["%LOCALAPPDATA%/".Length..];
        } else if (token.StartsWith("%APPDATA%/", StringComparison.Ordinal)) {
            root = appDataOverride
                ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            tail = token["%APPDATA%/".Length..];
        } else if (string.Equals(token, "{repoDir}", StringComparison.Ordinal)) {
            // A null repoDir becomes empty and is rejected by the fully-qualified check, so
            // {repoDir} tokens need a real directory from the caller.
            root = repoDir ?? string.Empty;
            tail = string.Empty;
        } else if (token.StartsWith("{repoDir}/", StringComparison.Ordinal)) {
            root = repoDir ?? string.Empty;
            tail = token["{repoDir}/".Length..];
        } else {
            return false;
        }

        // A relative root would be resolved against the current directory, so only fully qualified
        // roots are used.
        if (string.IsNullOrWhiteSpace(root) || !Path.IsPathFullyQualified(root)) {
            return false;
        }

        string fullRoot;
        string fullTarget;
        try {
            // Trailing separators are removed from both paths so that the containment test below
            // can append exactly one separator; for example, a root ending in "Roaming\" becomes
            // one ending in "Roaming".
            fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            fullTarget = tail.Length == 0
                ? fullRoot
                : Path.GetFullPath(Path.Combine(fullRoot, tail.Replace('/', Path.DirectorySeparatorChar)))
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        } catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) {
            // Malformed path text counts as a failed resolution rather than an exception for the
            // caller.
            return false;
        }

        // Locally confine the resolved path to its allowlisted root before any
        // local path decision derived from catalog content.
        if (!string.Equals(fullTarget, fullRoot, StringComparison.OrdinalIgnoreCase)
            && !fullTarget.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) {
            // Example: root "C:\R" accepts "C:\R" and "C:\R\a.json" but not "C:\RX\a.json",
            // because the prefix compared is "C:\R" plus a separator; the match ignores case.
            return false;
        }

        // Defense in depth: reject any reparse path segment from the allowlisted root
        // toward the final component (missing later segments are allowed).
        if (HasReparseSegment(fullRoot, fullTarget)) {
            return false;
        }

        // Only reached after canonicalization, containment and reparse checks all pass; the result
        // has no trailing separator.
        resolvedPath = fullTarget;
        return true;
    }

    /// <summary>
    /// Return true when any segment of <paramref name="fullTarget"/> below
    /// <paramref name="fullRoot"/> is a reparse point. Only checks existing
    /// segments, so absent backup targets (e.g. mods\\&lt;id&gt;.json before a
    /// first run) resolve cleanly while parent junctions are still fail-shut.
    /// </summary>
    private static bool HasReparseSegment(string fullRoot, string fullTarget) {
        // Any I/O, permission or argument error while probing makes the method report a reparse
        // point, so resolution fails closed.
        try {
            var root = new DirectoryInfo(fullRoot);
            // The root itself is checked first, since the loop below starts at the first segment
            // after it.
            if (root.Exists && root.Attributes.HasFlag(FileAttributes.ReparsePoint)) {
                return true;
            }

            var current = fullRoot;
            // Each pass extends current by one path segment of fullTarget; for root "C:\R" and
            // target "C:\R\a\b.json" it visits "C:\R\a" and then "C:\R\a\b.json". The search
            // starts one past current's length to skip the separator right after it.
            while (current.Length < fullTarget.Length) {
                var sep = fullTarget.IndexOf(Path.DirectorySeparatorChar, current.Length + 1);
                if (sep < 0) {
                    sep = fullTarget.Length;
                }

                current = fullTarget[..sep];
                // An existing directory that is not a reparse point lets the walk move to the next
                // segment.
                if (Directory.Exists(current)) {
                    if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) {
                        return true;
                    }

                    continue;
                }

                // An existing file is checked the same way; a path that does not exist yet falls
                // through and the walk continues with later segments, which cannot exist either.
                if (File.Exists(current) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) {
                    return true;
                }

                // Missing further segments means new artifact paths — not reparse by definition.
            }

            return false;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) {
            return true;
        }
    }

    /// <summary>
    /// Resolve the dependency closure for a root workshop item, preferring the same-kind entry on
    /// id collision so a peer kind cannot shadow a required dependency.
    /// </summary>
    internal static WorkshopDependencyPlan ResolveDependencies(
        WorkshopItem root,
        IReadOnlyList<WorkshopItem> catalog,
        IReadOnlySet<string> alreadyInstalledIds) {
        // Builds an id lookup in which the first entry for an id wins, unless a later entry
        // matches the root's kind and the current one does not. Example: with a mod "core" then a
        // plugin "core" and a plugin root, the plugin replaces the mod; with a mod root, the mod
        // stays. Entries with blank ids are left out.
        var byId = new Dictionary<string, WorkshopItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in catalog) {
            if (string.IsNullOrWhiteSpace(item.Id)) {
                continue;
            }

            if (!byId.TryGetValue(item.Id, out var existing)
                || (!string.Equals(existing.Kind, root.Kind, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(item.Kind, root.Kind, StringComparison.OrdinalIgnoreCase))) {
                byId[item.Id] = item;
            }
        }

        var ordered = new List<WorkshopItem>();
        var missing = new List<WorkshopItem>();
        var unresolved = new List<string>();
        var unresolvedSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Cycle ids and unresolved ids are each kept in first-seen order, with a matching set to
        // drop repeats.
        var cycleIds = new List<string>();
        var cycleSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // visiting holds the ids on the current depth-first path and is used to detect cycles;
        // visited holds finished ids so shared dependencies are added once.
        var visiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var cycleDetected = false;

        // Depth-first walk that appends an item only after all its dependencies, so ordered lists
        // dependencies before the items that need them and the root last.
        void Visit(WorkshopItem current, bool isRoot) {
            visiting.Add(current.Id);
            foreach (var depId in current.EffectiveDependencies) {
                // Blank ids and self-references are ignored rather than reported as cycles.
                if (string.IsNullOrWhiteSpace(depId) || string.Equals(depId, current.Id, StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }

                // Reaching an id that is still on the current path means a cycle; it is recorded
                // and not followed, which keeps the recursion finite.
                if (visiting.Contains(depId)) {
                    cycleDetected = true;
                    if (cycleSeen.Add(depId)) {
                        cycleIds.Add(depId);
                    }

                    continue;
                }

                // Installed dependencies are skipped without walking their own dependencies, so
                // anything they need is neither checked nor added.
                if (alreadyInstalledIds.Contains(depId) || visited.Contains(depId)) {
                    continue;
                }

                // An id absent from the catalog goes to unresolved instead of stopping the walk,
                // so the plan still lists every other dependency.
                if (!byId.TryGetValue(depId, out var dep)) {
                    if (unresolvedSeen.Add(depId)) {
                        unresolved.Add(depId);
                    }

                    continue;
                }

                Visit(dep, isRoot: false);
            }

            visiting.Remove(current.Id);

            // Every non-root item added here also goes into missing, which is the ordered list
            // without the root and holds the catalog items still to install.
            if (visited.Add(current.Id)) {
                ordered.Add(current);
                if (!isRoot) {
                    missing.Add(current);
                }
            }
        }

        Visit(root, isRoot: true);
        return new WorkshopDependencyPlan(ordered, missing, unresolved, cycleDetected, cycleIds);
    }

    /// <summary>
    /// Parse the unified worker catalog into themes (with downloads + timestamp) and extension
    /// items. Pure: no I/O, no service state — see the catalog service for the THEMES fallback.
    /// </summary>
    internal static (
        IReadOnlyList<WorkshopItem> Items,
        IReadOnlyDictionary<string, int> ThemeDownloads,
        string CatalogUpdatedAt) ParseExtensionsJson(string json) {
        // Invalid JSON throws from JsonDocument.Parse, and a non-object root throws
        // InvalidDataException; nothing else in the method throws for catalog content.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) {
            throw new InvalidDataException("Workshop catalog must be a JSON object.");
        }

        var updatedAt = ReadString(root, "updatedAt");
        var themeDownloads = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Only positive counts that fit in Int32 are kept; zero, negative, fractional or string
        // values are dropped, and a repeated key keeps the last valid value.
        if (root.TryGetProperty("themeDownloads", out var dl) && dl.ValueKind == JsonValueKind.Object) {
            foreach (var prop in dl.EnumerateObject()) {
                if (prop.Value.ValueKind == JsonValueKind.Number && prop.Value.TryGetInt32(out var c) && c > 0) {
                    themeDownloads[prop.Name] = c;
                }
            }
        }

        var items = new List<WorkshopItem>();
        if (root.TryGetProperty("items", out var arr) && arr.ValueKind == JsonValueKind.Array) {
            foreach (var el in arr.EnumerateArray()) {
                // Items that are not objects, lack a non-blank id, or have a kind other than
                // plugin, mod or theme are skipped silently; a missing kind counts as plugin.
                if (el.ValueKind != JsonValueKind.Object) {
                    continue;
                }

                var id = ReadString(el, "id");
                if (string.IsNullOrWhiteSpace(id)) {
                    continue;
                }

                var kind = ReadString(el, "kind", "plugin").ToLowerInvariant();
                if (kind != "plugin" && kind != "mod" && kind != "theme") {
                    continue;
                }

                string? url = null;
                string? sha = null;
                long size = 0;
                if (el.TryGetProperty("package", out var pkg) && pkg.ValueKind == JsonValueKind.Object) {
                    // A URL that fails the allowlist leaves PackageUrl empty rather than dropping
                    // the item.
                    if (IsAllowedPackageUrl(ReadString(pkg, "url"), out var pkgUri)) {
                        url = pkgUri!.AbsoluteUri;
                    }

                    var h = ReadString(pkg, "sha256");
                    // The hash is accepted only when it is exactly 64 characters long, and it is
                    // stored lowercased.
                    if (h.Length == 64) {
                        sha = h.ToLowerInvariant();
                    }

                    if (pkg.TryGetProperty("sizeBytes", out var s) && s.ValueKind == JsonValueKind.Number) {
                        // TryGetInt64 leaves 0 when the number does not fit, and negative sizes
                        // are clamped to 0 when the item is built.
                        s.TryGetInt64(out size);
                    }
                }

                var downloads = 0;
                if (el.TryGetProperty("downloads", out var dProp) && dProp.ValueKind == JsonValueKind.Number) {
                    dProp.TryGetInt32(out downloads);
                }

                // Only a JSON true sets featured; a string "true" or the number 1 does not.
                var featured = el.TryGetProperty("featured", out var f) && f.ValueKind == JsonValueKind.True;
                var layout = NormalizeInstallLayout(ReadString(el, "installLayout", LayoutModsDir));
                var proxyFiles = ReadSafeFlatFileNames(el, "proxyFiles", maxCount: MaxProxyFiles);
                var proxyMarkerRaw = ReadString(el, "proxyMarker").Trim();
                // Example: a 200-character marker keeps its first 128 characters after trimming.
                var proxyMarker = proxyMarkerRaw.Length > MaxProxyMarkerLength
                    ? proxyMarkerRaw[..MaxProxyMarkerLength]
                    : proxyMarkerRaw;
                // An unacceptable configPath becomes empty instead of rejecting the item.
                var configPath = NormalizeSafeConfigPathToken(ReadString(el, "configPath"));
                var (backupNotice, backupNoticeText) = ReadBackupNotice(el, "backupNotice");
                var dependencies = ReadDependencies(el, "dependencies", id);
                var changelogLoc = ReadLocalizedMap(el, "changelog");
                // A single-string changelog is stored under zh-CN by ReadLocalizedMap, so it is
                // picked here; the full map is also kept as Changelogs.
                var changelog = WorkshopItem.PickLocalized(changelogLoc, "zh-CN", fallback: string.Empty);

                items.Add(new WorkshopItem(
                    Id: id,
                    Kind: kind,
                    PackageMode: ReadString(el, "packageMode", kind == "plugin" ? "code-plugin" : "mod-extra"),
                    Version: ReadString(el, "version", "1.0.0"),
                    MinLauncherVersion: ReadString(el, "minLauncherVersion", "0.2.4"),
                    Author: ReadString(el, "author", "Community"),
                    Titles: ReadLocalizedMap(el, "title"),
                    Descriptions: ReadLocalizedMap(el, "description"),
                    Categories: ReadStringArray(el, "categories"),
                    TargetRepos: ReadStringArray(el, "targetRepos"),
                    Capabilities: ReadStringArray(el, "capabilities"),
                    Tags: ReadStringArray(el, "tags"),
                    SourceUrl: ReadHttpsUrl(el, "sourceUrl") ?? string.Empty,
                    PackageUrl: url ?? string.Empty,
                    PackageSha256: sha ?? string.Empty,
                    SizeBytes: Math.Max(0, size),
                    Downloads: Math.Max(0, downloads),
                    Featured: featured,
                    PublishedAt: ReadString(el, "publishedAt"),
                    Changelog: changelog,
                    ThemeEntry: null,
                    SubmittedBy: ReadString(el, "submittedBy"),
                    InstallLayout: layout,
                    ProxyFiles: proxyFiles,
                    ProxyMarker: proxyMarker,
                    ConfigPath: configPath,
                    BackupNotice: backupNotice,
                    Dependencies: dependencies,
                    BackupNoticeTexts: backupNoticeText,
                    Changelogs: changelogLoc));
            }
        }

        return (items, themeDownloads, updatedAt);
    }

    /// <summary>
    /// Merge theme catalog entries (not present as <c>kind=theme</c> in items) into the feed so
    /// the legacy bundled theme catalog still surfaces when an operator shards themes out.
    /// </summary>
    internal static IReadOnlyList<WorkshopItem> MergeWithThemes(
        IReadOnlyList<WorkshopItem> extensions,
        IReadOnlyDictionary<string, int> themeDownloads,
        LauncherThemeCatalog? themeCatalog) {
        // Capacity is sized for the worst case in which every theme pack is appended.
        var merged = new List<WorkshopItem>(extensions.Count + (themeCatalog?.Packs.Count ?? 0));
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Extension items keep their catalog order and are never replaced; only theme-kind ids are
        // recorded, so a plugin or mod sharing a pack's id does not hide the pack.
        foreach (var item in extensions) {
            merged.Add(item);
            if (string.Equals(item.Kind, "theme", StringComparison.OrdinalIgnoreCase)) {
                seenIds.Add(item.Id);
            }
        }

        if (themeCatalog is not null) {
            foreach (var pack in themeCatalog.Packs) {
                // The Add also drops a second pack with an id already appended, so each theme id
                // appears at most once.
                if (!seenIds.Add(pack.Id)) {
                    continue; // already present as a theme entry — keep the rich item
                }

                var downloads = themeDownloads.TryGetValue(pack.Id, out var dlc) ? dlc : 0;
                // Packs have a single display name, so it is stored under both zh-CN and en.
                var title = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
                    ["zh-CN"] = pack.DisplayName,
                    ["en"] = pack.DisplayName
                };
                var desc = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in pack.Description) {
                    desc[kv.Key] = kv.Value;
                }

                // Packs get fixed values for the fields a pack does not describe: a graphics
                // category, the game variant as the only tag, the mods-dir layout and no
                // dependencies or config path.
                merged.Add(new WorkshopItem(
                    Id: pack.Id,
                    Kind: "theme",
                    PackageMode: "theme-pack",
                    Version: pack.Version,
                    MinLauncherVersion: "0.2.4",
                    Author: pack.Author,
                    Titles: title,
                    Descriptions: desc,
                    Categories: new[] { "graphics" },
                    TargetRepos: Array.Empty<string>(),
                    Capabilities: Array.Empty<string>(),
                    Tags: new[] { pack.GameVariant },
                    SourceUrl: string.Empty,
                    PackageUrl: pack.Url.AbsoluteUri,
                    PackageSha256: pack.Sha256,
                    SizeBytes: pack.SizeBytes,
                    Downloads: downloads,
                    Featured: false,
                    PublishedAt: string.Empty,
                    Changelog: string.Empty,
                    ThemeEntry: pack,
                    SubmittedBy: "",
                    InstallLayout: LayoutModsDir));
            }
        }

        return merged;
    }

    /// <summary>
    /// Returns the fallback when the property is missing or not a JSON string; an empty JSON string
    /// is returned as empty, not replaced by the fallback.
    /// </summary>
    private static string ReadString(JsonElement obj, string prop, string fallback = "") {
        return obj.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String
            ? (v.GetString() ?? fallback)
            : fallback;
    }

    /// <summary>
    /// Accepts any absolute https URL and returns its normalized AbsoluteUri; unlike package URLs
    /// there is no host allowlist, and anything else yields null.
    /// </summary>
    private static string? ReadHttpsUrl(JsonElement obj, string prop) {
        var raw = ReadString(obj, prop).Trim();
        if (string.IsNullOrWhiteSpace(raw)) {
            return null;
        }

        return Uri.TryCreate(raw, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            ? uri.AbsoluteUri
            : null;
    }

    /// <summary>
    /// A plain string is stored under zh-CN, an object keeps each non-blank string value under its
    /// key, and any other JSON kind gives an empty map.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ReadLocalizedMap(JsonElement obj, string prop) {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!obj.TryGetProperty(prop, out var el)) {
            return map;
        }

        if (el.ValueKind == JsonValueKind.String) {
            var s = el.GetString();
            if (!string.IsNullOrWhiteSpace(s)) {
                map["zh-CN"] = s!;
            }

            return map;
        }

        if (el.ValueKind == JsonValueKind.Object) {
            foreach (var inner in el.EnumerateObject()) {
                if (inner.Value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(inner.Value.GetString())) {
                    map[inner.Name] = inner.Value.GetString()!;
                }
            }
        }

        return map;
    }

    /// <summary>
    /// Read an item's <c>backupNotice</c> field. Returns a (flag, localized text) tuple.
    ///
    /// <para>Shapes accepted (back-compatible with forward-looking ones):</para>
    /// <code>
    /// "backupNotice": true,
    /// "backupNotice": false,
    /// "backupNotice": { "zh-CN": "...", "en": "..." },
    /// "backupNotice": "single-language string"  // legacy
    /// </code>
    ///
    /// <para>The flag drives install-time prompting (independent of where the catalog text comes
    /// from); the text is shown inside the prompt when the catalog provides one and the operator
    /// has not supplied their own override. When <c>true</c> but no text present, callers should
    /// fall back to a localized constant so the operator still sees the warning.</para>
    /// </summary>
    private static (bool flag, IReadOnlyDictionary<string, string> text) ReadBackupNotice(JsonElement obj, string prop) {
        var text = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!obj.TryGetProperty(prop, out var el)) {
            return (false, text);
        }

        if (el.ValueKind == JsonValueKind.True) {
            return (true, text);
        }

        // An explicit null is treated like false.
        if (el.ValueKind == JsonValueKind.False || el.ValueKind == JsonValueKind.Null) {
            return (false, text);
        }

        // Map or single string — read localized text via the same reader used for title/description.
        var localized = ReadLocalizedMap(obj, prop);
        return (localized.Count > 0, localized);
    }

    /// <summary>
    /// Driver/proxy install sidecars: untrusted JSON may only advertise flat file names.
    /// No path separators, no drive colons, no `..` tokens.
    /// </summary>
    private static IReadOnlyList<string> ReadSafeFlatFileNames(JsonElement obj, string prop, int maxCount) {
        if (!obj.TryGetProperty(prop, out var arr) || arr.ValueKind != JsonValueKind.Array) {
            return Array.Empty<string>();
        }

        var invalidChars = Path.GetInvalidFileNameChars();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<string>();
        foreach (var p in arr.EnumerateArray()) {
            // The cap counts accepted names only, so rejected or duplicate entries do not use up
            // the eight slots.
            if (list.Count >= maxCount) {
                break;
            }

            if (p.ValueKind != JsonValueKind.String) {
                continue;
            }

            var raw = p.GetString() ?? string.Empty;
            var s = raw.Trim();
            if (s.Length == 0 || s is "." or "..") {
                continue;
            }

            // Any "..", even inside a name such as "a..b", rejects the entry, so only single flat
            // names survive.
            if (s.Contains('/') || s.Contains('\\') || s.Contains(':') || s.Contains("..", StringComparison.Ordinal)
                || s.IndexOfAny(invalidChars) >= 0) {
                continue;
            }

            // Duplicates are dropped case-insensitively and the first spelling is kept.
            if (!seen.Add(s)) {
                continue;
            }

            list.Add(s);
        }

        return list;
    }

    private static IReadOnlyList<string> ReadDependencies(JsonElement obj, string prop, string selfId) {
        if (!obj.TryGetProperty(prop, out var arr) || arr.ValueKind != JsonValueKind.Array) {
            return Array.Empty<string>();
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<string>();
        foreach (var entry in arr.EnumerateArray()) {
            if (entry.ValueKind != JsonValueKind.String) {
                continue;
            }

            // Ids are trimmed, a reference to the item's own id is dropped, and repeats are
            // removed case-insensitively while keeping first-seen order.
            var dep = entry.GetString()?.Trim() ?? string.Empty;
            if (dep.Length == 0 || string.Equals(dep, selfId, StringComparison.OrdinalIgnoreCase)) {
                continue;
            }

            if (seen.Add(dep)) {
                list.Add(dep);
            }
        }

        return list;
    }

    /// <summary>
    /// Blank strings and non-string entries are skipped; the kept values are neither trimmed nor
    /// deduplicated.
    /// </summary>
    private static IReadOnlyList<string> ReadStringArray(JsonElement obj, string prop) {
        if (!obj.TryGetProperty(prop, out var arr) || arr.ValueKind != JsonValueKind.Array) {
            return Array.Empty<string>();
        }

        var list = new List<string>();
        foreach (var entry in arr.EnumerateArray()) {
            if (entry.ValueKind == JsonValueKind.String) {
                var s = entry.GetString();
                if (!string.IsNullOrWhiteSpace(s)) {
                    list.Add(s!);
                }
            }
        }

        return list;
    }
}
