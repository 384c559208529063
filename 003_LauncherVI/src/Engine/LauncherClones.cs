/*
 * Finds, records and unpacks local source checkouts ("clones") that some repositories need, and
 * locates a prebuilt engine inside them. RequirementFor decides whether a repository needs a
 * clone: a clone block declared by the adapter takes priority over the built-in table. FindClone
 * then tries three places in turn, each checked with ResolveRoot for the marker file: the
 * directory saved in launcher settings, the port directory, and the managed folder under
 * ClonesDir. RememberClone and ForgetClone edit the settings' Clones map, and ExtractCloneAsync
 * unpacks a zip into the managed folder. CloneEnv, CloneEngineFor and Status all build on
 * FindClone, and ParseDeclared turns an adapter's JSON clone block into the declared form that
 * RequirementFor reads.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LauncherVI.Engine;

/// <summary>
/// Describes what a repository's clone must contain. Marker is a relative file path whose presence
/// marks the clone root, and Env names the variable that receives that root. EnginePaths and
/// EngineArgsTemplate say where a prebuilt engine may sit and how to call it.
/// </summary>
internal sealed class CloneRequirement
{
    internal string Marker { get; init; } = string.Empty;
    internal string Env { get; init; } = string.Empty;
    internal string Label { get; init; } = string.Empty;
    internal string Url { get; init; } = string.Empty;
    internal string Notes { get; init; } = string.Empty;
    internal List<string> EnginePaths { get; init; } = [];
    internal List<string> EngineArgsTemplate { get; init; } = [];
    internal string EngineNote { get; init; } = string.Empty;
}

/// <summary>
/// Result of FindClone. Ok is true and Dir is set only when the marker was found, and Source then
/// records which lookup hit ("settings", "port" or "managed"). On a miss Source stays empty, but
/// Marker, Env and Requirement are still filled whenever a requirement with a marker exists.
/// </summary>
internal sealed class CloneLocation
{
    internal bool Ok { get; init; }
    internal string Dir { get; init; } = string.Empty;
    internal string Marker { get; init; } = string.Empty;
    internal string Env { get; init; } = string.Empty;
    internal string Source { get; init; } = string.Empty;
    internal CloneRequirement? Requirement { get; init; }
}

/// <summary>
/// Result of CloneEngineFor. On success Exe and ArgsTemplate are set. When the clone exists but
/// none of the engine paths does, Ok stays false, Dir names the clone and Reason says a build is
/// needed.
/// </summary>
internal sealed class CloneEngine
{
    internal bool Ok { get; init; }
    internal string Exe { get; init; } = string.Empty;
    internal List<string> ArgsTemplate { get; init; } = [];
    internal string Note { get; init; } = string.Empty;
    internal string Dir { get; init; } = string.Empty;
    internal string Reason { get; init; } = string.Empty;
}

/// <summary>
/// Snapshot assembled by Status. Needed is false only when no requirement exists. Picked is the raw
/// directory stored in settings, so it can differ from Dir, which is the resolved root and may come
/// from another source.
/// </summary>
internal sealed class CloneStatus
{
    internal bool Needed { get; init; }
    internal bool Ok { get; init; }
    internal CloneEngine? Engine { get; init; }
    internal string Dir { get; init; } = string.Empty;
    internal string Source { get; init; } = string.Empty;
    internal string Marker { get; init; } = string.Empty;
    internal string Env { get; init; } = string.Empty;
    internal string Label { get; init; } = string.Empty;
    internal string Url { get; init; } = string.Empty;
    internal string Notes { get; init; } = string.Empty;
    internal string Picked { get; init; } = string.Empty;
    /// <summary>下载器的目标目录，也是 EnsureRepo 两个钩子认的那一个。</summary>
    internal string Managed { get; init; } = string.Empty;
}

/// <summary>
/// Result of ExtractCloneAsync. On success Dir is the located clone root and ExtractedTo is the
/// extraction folder. When the marker is missing, Ok is false and Dir holds the extraction folder
/// instead.
/// </summary>
internal sealed class CloneExtractResult
{
    internal bool Ok { get; init; }
    internal string Error { get; init; } = string.Empty;
    internal string Dir { get; init; } = string.Empty;
    internal string ExtractedTo { get; init; } = string.Empty;
}

internal static class LauncherClones
{
    /// <summary>
    /// Built-in requirements keyed by repository name and compared case-insensitively. They are
    /// used only when the adapter declares no block with a marker or env. CloneEngineFor tries the
    /// engine paths in the listed order, so here a release build is preferred over a debug build.
    /// </summary>
    private static readonly Dictionary<string, CloneRequirement> Requirements = new(StringComparer.OrdinalIgnoreCase)
    {
        ["calrevik/anyxboxx"] = new CloneRequirement
        {
            Marker = @"third_party/victory/Cargo.toml",
            Env = "ANYXBOXX_REPO",
            Label = "AnyXboxX clone",
            Url = "https://github.com/CalreVik/AnyXboxX",
            Notes = "AnyXboxX 只发布启动器外壳，真正的引擎要从 clone 里现场编译（需要 Rust 与 MSVC 生成工具）。选定 clone 目录后，启动器会用 ANYXBOXX_REPO 告诉它仓库在哪。",
            EnginePaths = [@"third_party/victory/target/release/victory.exe", @"third_party/victory/target/debug/victory.exe", @"target/release/anyxboxx.exe", @"target/release/victory.exe"],
            EngineArgsTemplate = ["run", "{gameExe}", "--execute"],
            EngineNote = "AnyXboxX clone 里的预编译引擎",
        },
    };

    internal static CloneRequirement? RequirementFor(string repo, LauncherAdapter? adapter)
    {
        var declared = adapter?.Clone;
        // A declared block counts only if it has a marker or an env; an empty block falls through
        // to the built-in table rather than replacing it.
        if (declared is not null && (declared.Marker.Length > 0 || declared.Env.Length > 0))
        {
            // A missing label or URL is derived from the repository name: repo "owner/name" yields
            // label "owner/name clone" and a URL ending in /owner/name. The engine fields pass
            // through unchanged.
            return new CloneRequirement
            {
                Marker = declared.Marker,
                Env = declared.Env,
                Label = declared.Label.Length > 0 ? declared.Label : $"{repo} clone",
                Url = declared.Url.Length > 0 ? declared.Url : $"https://github.com/{repo}",
                Notes = declared.Notes,
                EnginePaths = declared.EnginePaths,
                EngineArgsTemplate = declared.EngineArgsTemplate,
                EngineNote = declared.EngineNote,
            };
        }
        return Requirements.TryGetValue(repo, out var value) ? value : null;
    }

    /// <summary>
    /// Splits the marker on both slash kinds and drops empty segments, then joins the pieces with
    /// the platform separator. For example, "a//b/c.toml" under dir becomes dir, a, b and c.toml
    /// combined.
    /// </summary>
    private static string MarkerPath(string dir, string marker) =>
        Path.Combine([dir, .. marker.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries)]);

    /// <summary>标记可能在 <paramref name="dir"/> 自身，也可能在它下面一层（GitHub 的源码 zip 会包一层
    /// `&lt;repo&gt;-&lt;branch&gt;/`，而整包引擎仓库下载后根目录就是它自己）。返回包含标记的那一层，找不到返回空。</summary>
    internal static string ResolveRoot(string dir, string marker)
    {
        // Checks one candidate directory. An empty candidate is rejected up front, and a malformed
        // path counts as a miss rather than an error.
        static bool Probe(string candidate, string mark)
        {
            try
            {
                return candidate.Length > 0 && File.Exists(MarkerPath(candidate, mark));
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                // 非法路径会让 Combine 抛异常。
                return false;
            }
        }
        // A blank dir or marker returns empty at once. Because of this, RememberClone never stores
        // anything for a repository whose requirement is missing or has no marker.
        if (string.IsNullOrWhiteSpace(dir) || string.IsNullOrWhiteSpace(marker))
        {
            return string.Empty;
        }
        // Search order is the directory itself, then each immediate child, then up to three
        // ancestors; the first hit wins.
        if (Probe(dir, marker))
        {
            return dir;
        }
        List<string> children;
        try
        {
            // A missing or unreadable directory simply has no children to probe. Children are
            // probed in enumeration order, so when several children hold the marker, the first one
            // enumerated is returned.
            children = Directory.Exists(dir) ? Directory.EnumerateDirectories(dir).ToList() : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            children = [];
        }
        foreach (var child in children)
        {
            if (Probe(child, marker))
            {
                return child;
            }
        }
        // 向上看三层。
        try
        {
            // The walk starts at the parent of the full path. For example, for C:\a\b\c\d it
            // probes C:\a\b\c, then C:\a\b, then C:\a, and then stops after three levels.
            var current = Path.GetDirectoryName(Path.GetFullPath(dir)) ?? string.Empty;
            for (var depth = 0; depth < 3 && current.Length > 0; depth++)
            {
                if (Probe(current, marker))
                {
                    return current;
                }
                var parent = Path.GetDirectoryName(current) ?? string.Empty;
                // At a root, GetDirectoryName returns null, which becomes empty and ends the walk.
                // The equality check also stops the walk if a parent is reported as identical to
                // current.
                if (parent.Length == 0 || string.Equals(parent, current, StringComparison.Ordinal))
                {
                    break;
                }
                current = parent;
            }
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
        }
        return string.Empty;
    }

    /// <summary>
    /// Parent folder of the managed clones. Each repository gets a subfolder named by
    /// LauncherPaths.Slugify, and FindClone, ExtractCloneAsync and Status all compute that
    /// subfolder the same way.
    /// </summary>
    internal static string ClonesDir => Path.Combine(LauncherPaths.DataDir, "clones");

    internal static CloneLocation FindClone(string repo, LauncherAdapter? adapter, string? portDir)
    {
        var requirement = RequirementFor(repo, adapter);
        // With no requirement, or an env-only requirement without a marker, there is nothing to
        // probe. Ok stays false, and Marker and Env stay empty.
        if (requirement is null || requirement.Marker.Length == 0)
        {
            return new CloneLocation { Requirement = requirement };
        }
        var settings = LauncherSettingsStore.Current;
        var base0 = new CloneLocation { Marker = requirement.Marker, Env = requirement.Env, Requirement = requirement };
        // A stored directory that no longer holds the marker is skipped, not removed, and the
        // search moves on to the port directory.
        if (settings.Clones.TryGetValue(repo, out var entry) && entry.Dir.Length > 0)
        {
            var resolved = ResolveRoot(entry.Dir, requirement.Marker);
            if (resolved.Length > 0)
            {
                return new CloneLocation
                {
                    Ok = true,
                    Dir = resolved,
                    Marker = requirement.Marker,
                    Env = requirement.Env,
                    Source = "settings",
                    Requirement = requirement,
                };
            }
        }
        if (!string.IsNullOrWhiteSpace(portDir))
        {
            var resolved = ResolveRoot(portDir, requirement.Marker);
            if (resolved.Length > 0)
            {
                return new CloneLocation { Ok = true, Dir = resolved, Marker = requirement.Marker, Env = requirement.Env, Source = "port", Requirement = requirement };
            }
        }
        // The managed folder also goes through ResolveRoot, so a zip whose contents were wrapped
        // in one top-level folder is still found one level down.
        var managed = ResolveRoot(Path.Combine(ClonesDir, LauncherPaths.Slugify(repo)), requirement.Marker);
        if (managed.Length > 0)
        {
            return new CloneLocation { Ok = true, Dir = managed, Marker = requirement.Marker, Env = requirement.Env, Source = "managed", Requirement = requirement };
        }
        // Nothing was found. Ok is false, but Marker, Env and Requirement are filled so callers
        // can report what was expected.
        return base0;
    }

    /// <summary>
    /// Yields at most one variable, mapping the requirement's Env name to the resolved clone root.
    /// An unfound clone or a requirement without an env gives an empty map. Since FindClone never
    /// succeeds without a marker, an env-only requirement also always gives an empty map.
    /// </summary>
    internal static Dictionary<string, string> CloneEnv(string repo, LauncherAdapter? adapter, string? portDir)
    {
        var location = FindClone(repo, adapter, portDir);
        if (!location.Ok || location.Env.Length == 0)
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
        return new Dictionary<string, string>(StringComparer.Ordinal) { [location.Env] = location.Dir };
    }

    /// <summary>
    /// Stores the resolved root rather than the picked folder. For example, picking the parent of
    /// an unzipped wrapper folder saves the inner folder that holds the marker. Returns that root,
    /// or empty when nothing was saved.
    /// </summary>
    internal static string RememberClone(string repo, string dir, LauncherAdapter? adapter)
    {
        var requirement = RequirementFor(repo, adapter);
        var chosen = ResolveRoot(dir, requirement?.Marker ?? string.Empty);
        if (chosen.Length == 0)
        {
            return string.Empty;
        }
        // Changes the settings object returned by Current and then saves it; an existing entry
        // under the same key is overwritten.
        var next = LauncherSettingsStore.Current;
        // AddedAt is the current UTC time in the round-trip "o" format.
        next.Clones[repo] = new CloneEntry { Dir = chosen, Marker = requirement?.Marker ?? string.Empty, AddedAt = DateTime.UtcNow.ToString("o"), Source = "picked" };
        LauncherSettingsStore.Save(next);
        return chosen;
    }

    internal static void ForgetClone(string repo)
    {
        var next = LauncherSettingsStore.Current;
        // Saves only when an entry was actually removed, so forgetting an unknown repository
        // writes nothing.
        if (!next.Clones.Remove(repo))
        {
            return;
        }
        LauncherSettingsStore.Save(next);
    }

    /// <summary>
    /// Preconditions are checked in order: a requirement with a marker, an existing archive file,
    /// then a .zip extension. The archive is unpacked into the managed folder that FindClone probes
    /// third, so a successful extract is found on the next lookup unless the settings or port
    /// lookup hits first.
    /// </summary>
    internal static async Task<CloneExtractResult> ExtractCloneAsync(string repo, string archive, LauncherAdapter? adapter, CancellationToken cancellation)
    {
        var requirement = RequirementFor(repo, adapter);
        if (requirement is null || requirement.Marker.Length == 0)
        {
            return new CloneExtractResult { Error = "该仓库不需要 clone 目录" };
        }
        if (!File.Exists(archive))
        {
            return new CloneExtractResult { Error = "压缩包不存在" };
        }
        if (!archive.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            return new CloneExtractResult { Error = "目前只支持 zip 压缩包，请手动解压后选择文件夹" };
        }
        var target = Path.Combine(ClonesDir, LauncherPaths.Slugify(repo));
        LauncherPaths.EnsureDir(target);
        try
        {
            // The listed exception types, cancellation included, become an error result carrying
            // the message; other exception types still propagate.
            await LauncherArchive.ExtractAsync(archive, target, null, cancellation).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException or NotSupportedException or OperationCanceledException)
        {
            return new CloneExtractResult { Error = $"解压失败：{ex.Message}" };
        }
        var located = ResolveRoot(target, requirement.Marker);
        if (located.Length == 0)
        {
            // On this failure Dir reports the extraction folder so the caller can show where the
            // files went, and ExtractedTo stays empty.
            return new CloneExtractResult { Error = $"解压完成，但目录里没有 {requirement.Marker}，这不是 {requirement.Label}", Dir = target };
        }
        return new CloneExtractResult { Ok = true, Dir = located, ExtractedTo = target };
    }

    /// <summary>
    /// Returns null when no engine paths are declared or the clone is not found. Otherwise it
    /// probes EnginePaths in order under the clone root, splitting them the same way as MarkerPath,
    /// and returns the first file that exists.
    /// </summary>
    internal static CloneEngine? CloneEngineFor(string repo, LauncherAdapter? adapter, string? portDir)
    {
        var requirement = RequirementFor(repo, adapter);
        if (requirement is null || requirement.EnginePaths.Count == 0)
        {
            return null;
        }
        var location = FindClone(repo, adapter, portDir);
        if (!location.Ok)
        {
            return null;
        }
        foreach (var relative in requirement.EnginePaths)
        {
            var exe = Path.Combine([location.Dir, .. relative.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries)]);
            if (File.Exists(exe))
            {
                // With no declared template the arguments default to the single "{gameExe}" entry,
                // and an empty note falls back to one built from Label.
                return new CloneEngine
                {
                    Ok = true,
                    Exe = exe,
                    ArgsTemplate = requirement.EngineArgsTemplate.Count > 0 ? requirement.EngineArgsTemplate : ["{gameExe}"],
                    Note = requirement.EngineNote.Length > 0 ? requirement.EngineNote : $"{requirement.Label} 里的预编译引擎",
                    Dir = location.Dir,
                };
            }
        }
        // No listed path exists yet. The reason names every tried path joined with " / ", and Dir
        // still points at the clone.
        return new CloneEngine { Dir = location.Dir, Reason = $"clone 里还没有预编译引擎（{string.Join(" / ", requirement.EnginePaths)}），需要在里面构建一次" };
    }

    /// <summary>
    /// Combines the requirement, the found location, the engine lookup and the stored settings
    /// entry into one status. Needed is true for any requirement, even an env-only one that
    /// FindClone can never find.
    /// </summary>
    internal static CloneStatus Status(string repo, LauncherAdapter? adapter, string? portDir)
    {
        var requirement = RequirementFor(repo, adapter);
        if (requirement is null)
        {
            return new CloneStatus { Needed = false };
        }
        var location = FindClone(repo, adapter, portDir);
        // CloneEngineFor repeats the FindClone lookup internally. It is only called when the clone
        // was found, so Engine is null whenever Ok is false.
        var engine = location.Ok ? CloneEngineFor(repo, adapter, portDir) : null;
        var settings = LauncherSettingsStore.Current;
        // Picked is the raw stored directory and is reported even when it no longer resolves to a
        // clone.
        var picked = settings.Clones.TryGetValue(repo, out var entry) ? entry.Dir : string.Empty;
        return new CloneStatus
        {
            Needed = true,
            Ok = location.Ok,
            Engine = engine,
            Dir = location.Dir,
            Source = location.Source,
            Marker = requirement.Marker,
            Env = requirement.Env,
            Label = requirement.Label,
            Url = requirement.Url,
            Notes = requirement.Notes,
            Picked = picked,
            Managed = Path.Combine(ClonesDir, LauncherPaths.Slugify(repo)),
        };
    }

    /// <summary>
    /// Reads an adapter's clone JSON block. A non-object node, or one with neither marker nor env,
    /// yields null, which is the same test RequirementFor applies. Missing fields become empty
    /// strings, and each present field is read with GetValue&lt;string&gt;.
    /// </summary>
    internal static AdapterClone? ParseDeclared(JsonNode? node)
    {
        if (node is not JsonObject obj)
        {
            return null;
        }
        var marker = obj["marker"]?.GetValue<string>() ?? string.Empty;
        var env = obj["env"]?.GetValue<string>() ?? string.Empty;
        if (marker.Length == 0 && env.Length == 0)
        {
            return null;
        }
        // The engine object is optional. When it is absent or not an object, the paths, template
        // and note stay empty, and CloneEngineFor then returns null for this repository.
        var engine = obj["engine"] as JsonObject;
        var paths = new List<string>();
        // Null and empty array items are dropped, so an array of only empty strings leaves the
        // list empty.
        if (engine?["paths"] is JsonArray pathArray)
        {
            foreach (var item in pathArray)
            {
                var text = item?.GetValue<string>() ?? string.Empty;
                if (text.Length > 0)
                {
                    paths.Add(text);
                }
            }
        }
        var argsTemplate = new List<string>();
        if (engine?["argsTemplate"] is JsonArray argArray)
        {
            foreach (var item in argArray)
            {
                var text = item?.GetValue<string>() ?? string.Empty;
                if (text.Length > 0)
                {
                    argsTemplate.Add(text);
                }
            }
        }
        return new AdapterClone
        {
            Marker = marker,
            Env = env,
            Label = obj["label"]?.GetValue<string>() ?? string.Empty,
            Url = obj["url"]?.GetValue<string>() ?? string.Empty,
            Notes = obj["notes"]?.GetValue<string>() ?? string.Empty,
            EnginePaths = paths,
            EngineArgsTemplate = argsTemplate,
            EngineNote = engine?["note"]?.GetValue<string>() ?? string.Empty,
        };
    }
}
