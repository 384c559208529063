/*
 * Parses the repository catalog JSON into a tree of RepositoryRecord, RepositoryVersion and
 * RepositoryBuild objects. Parse throws InvalidDataException only when the text is not JSON or has
 * no repos array. Below that level, each malformed repository, version, build, extra or setting is
 * silently dropped or reduced to defaults. A version survives only if it yields at least one
 * build, and a repository only if it keeps at least one version. File names and relative paths go
 * through SafeFileName and SafeRelative, which replace unsafe values with empty strings. Builds
 * flattens the result into (repository, version, build) triples in catalog order, and Find looks
 * up a repository by id.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LauncherVI.Engine;

/// <summary>
/// Immutable view of the repository catalog. Parsing is defensive: malformed
/// entries are ignored individually.
/// </summary>
internal sealed class RepositoryCatalog
{
    internal IReadOnlyList<RepositoryRecord> Repositories { get; init; } = Array.Empty<RepositoryRecord>();

    /// <summary>
    /// Yields one triple per build, in catalog order. Repositories with several versions and builds
    /// appear several times.
    /// </summary>
    internal IEnumerable<(RepositoryRecord Repository, RepositoryVersion Version, RepositoryBuild Build)> Builds()
    {
        foreach (var repo in Repositories)
        foreach (var version in repo.Versions)
        foreach (var build in version.Builds)
            yield return (repo, version, build);
    }

    /// <summary>
    /// Ignores case. If ids repeat, the first one in the catalog wins.
    /// </summary>
    internal RepositoryRecord? Find(string repo) =>
        Repositories.FirstOrDefault(item => string.Equals(item.Repo, repo, StringComparison.OrdinalIgnoreCase));

    internal static RepositoryCatalog Parse(string json)
    {
        JsonNode? root;
        try
        {
            root = JsonNode.Parse(json, documentOptions: new JsonDocumentOptions { MaxDepth = 64 });
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("仓库目录不是有效 JSON：" + exception.Message, exception);
        }
        var repositories = root is JsonArray rootArray ? rootArray
            : root is JsonObject rootObject ? rootObject["repos"] as JsonArray
            : null;
        if (repositories is null)
            throw new InvalidDataException("仓库目录缺少 repos 数组");

        var result = new List<RepositoryRecord>();
        foreach (var node in repositories)
        {
            if (node is not JsonObject repo) continue;
            var repoId = Text(repo["repo"]);
            // The id must be exactly two non-empty parts joined by one slash. In .NET, \w also
            // matches Unicode letters and digits. For example, "team/tool-2" passes, while "tool"
            // and "a/b/c" are skipped.
            if (!Regex.IsMatch(repoId, @"^[\w.-]+/[\w.-]+$", RegexOptions.CultureInvariant)) continue;

            var versions = new List<RepositoryVersion>();
            if (repo["versions"] is JsonArray versionArray)
            foreach (var versionNode in versionArray)
            {
                if (versionNode is not JsonObject version) continue;
                var builds = ParseBuilds(version);
                // A version with no valid build is dropped even if it has settings or extras.
                if (builds.Count == 0) continue;
                versions.Add(new RepositoryVersion
                {
                    Name = Text(version["name"]),
                    Label = Text(version["label"]),
                    BuiltAt = Text(version["builtAt"]),
                    Builds = builds,
                    Executable = version["executable"] is JsonObject executable ? BuildAsset(executable) : null,
                    Settings = ParseSettings(version["settings"]),
                    Launch = ParseLaunch(version["launch"]),
                    ShaderCache = ParseShaderCache(version["shaderCache"]),
                    Extras = ParseExtras(version["extras"]),
                });
            }
            if (versions.Count == 0) continue;

            // A gpuVendor string replaces the category string rather than adding to it. Vendors
            // named by the builds are added after either one.
            var explicitVendor = Text(repo["gpuVendor"]);
            var explicitCategories = NormalizeCategories(explicitVendor.Length > 0
                ? explicitVendor
                : Text(repo["category"]));
            var buildCategories = versions.SelectMany(version => version.Builds)
                .SelectMany(build => build.Vendors)
                .Select(NormalizeCategory)
                .Where(name => name.Length > 0);
            // Unknown names would sort to the end, since a missing index maps to int.MaxValue. In
            // practice NormalizeCategory only emits Nvidia, AMD or Intel, and these are ordered by
            // their position in RepositoryBuildMatcher.VendorOrder, then by name. For example,
            // gpuVendor "radeon+nvidia" with a build vendor "intel" collects AMD, Nvidia and Intel
            // before sorting.
            var categories = explicitCategories
                .Concat(buildCategories)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name =>
                {
                    var index = Array.IndexOf(RepositoryBuildMatcher.VendorOrder, name);
                    return index < 0 ? int.MaxValue : index;
                })
                .ThenBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            result.Add(new RepositoryRecord
            {
                Repo = repoId,
                Category = categories.FirstOrDefault() ?? string.Empty,
                Categories = categories,
                Icon = Text(repo["icon"]),
                Titles = LocaleMap(repo["title"]),
                Descriptions = LocaleMap(repo["description"]),
                Versions = versions,
            });
        }

        return new RepositoryCatalog { Repositories = result };
    }

    /// <summary>
    /// An explicit "builds" array takes priority. Only when it yields nothing does a version with
    /// its own "executable" become a single build with id "default", labelled from the version's
    /// "title". That label is kept only if it is a locale object.
    /// </summary>
    private static List<RepositoryBuild> ParseBuilds(JsonObject version)
    {
        var builds = new List<RepositoryBuild>();
        if (version["builds"] is JsonArray buildArray)
        {
            foreach (var node in buildArray)
            {
                if (node is not JsonObject build) continue;
                if (ParseBuild(build, Text(build["id"]), build["label"]) is { } parsed)
                    builds.Add(parsed);
            }
        }

        // A version without builds may directly carry one executable.
        if (builds.Count == 0 && version["executable"] is JsonObject &&
            ParseBuild(version, "default", version["title"]) is { } direct)
            builds.Add(direct);
        return builds;
    }

    /// <summary>
    /// Returns null unless the executable has an assetId, a fileName and a positive sizeBytes, and
    /// the file name has no slash, backslash, colon or NUL. A missing id becomes "default". A
    /// missing gpuCompatibility leaves all three lists empty, which makes the build unrestricted.
    /// </summary>
    private static RepositoryBuild? ParseBuild(JsonObject build, string id, JsonNode? label)
    {
        if (build["executable"] is not JsonObject executable) return null;
        var assetId = Text(executable["assetId"]);
        var fileName = Text(executable["fileName"]);
        var size = Number(executable["sizeBytes"]);
        if (assetId.Length == 0 || fileName.Length == 0 || size <= 0) return null;
        if (fileName.IndexOfAny(['\\', '/', ':', '\0']) >= 0) return null;
        var integrity = Text(executable["sha256"]).ToLowerInvariant();
        if (integrity.Length > 0 && !Regex.IsMatch(integrity, "^[a-f0-9]{64}$", RegexOptions.CultureInvariant))
            integrity = string.Empty;
        var compat = build["gpuCompatibility"] as JsonObject ?? new JsonObject();
        return new RepositoryBuild
        {
            Id = id.Length > 0 ? id : "default",
            Labels = label is JsonObject labelObject ? LocaleMap(labelObject) : new Dictionary<string, string>(),
            Vendors = Strings(compat["vendors"]),
            Architectures = Strings(compat["architectures"]),
            Models = Strings(compat["models"]),
            Requires = Strings(build["requires"]),
            Asset = BuildAsset(executable),
        };
    }

    /// <summary>
    /// Unsafe file names and paths become empty strings here instead of rejecting the asset.
    /// </summary>
    private static RepositoryBuildAsset BuildAsset(JsonObject executable) => new()
    {
        AssetId = Text(executable["assetId"]),
        FileName = SafeFileName(Text(executable["fileName"])),
        SizeBytes = Number(executable["sizeBytes"]),
        Sha256 = Text(executable["sha256"]).ToLowerInvariant(),
        EntryPoint = SafeRelative(Text(executable["entryPoint"])),
        StoragePath = SafeRelative(Text(executable["storagePath"])),
        ConfigFile = SafeRelative(Text(executable["configFile"])),
    };

    /// <summary>Maintainer-provided additions. Entries missing an id or target, or
    /// carrying neither a command nor a usable source, are ignored.</summary>
    private static IReadOnlyList<RepositoryExtra> ParseExtras(JsonNode? node)
    {
        // Missing or non-array input yields an empty list, never null.
        if (node is not JsonArray array) return Array.Empty<RepositoryExtra>();
        var result = new List<RepositoryExtra>();
        foreach (var entry in array)
        {
            if (entry is not JsonObject item) continue;
            var id = Text(item["id"]);
            var target = Text(item["target"]);
            var command = Strings(item["command"]);
            var source = ParseExtraSource(item["source"]);
            if (id.Length == 0 || target.Length == 0) continue;
            // An entry needs at least a command or a usable source. ParseExtraSource already
            // returns null for an unusable source.
            if (command.Count == 0 && (source is null || !source.IsUsable)) continue;
            result.Add(new RepositoryExtra
            {
                Id = id,
                Titles = LocaleMap(item["title"]),
                Bodies = LocaleMap(item["body"]),
                Downloading = LocaleMap(item["downloading"]),
                Target = target,
                Marker = Text(item["marker"]),
                Command = command,
                Source = source,
                SettingKey = Text(item["settingKey"]),
                SkipWhen = Strings(item["skipWhen"]),
            });
        }
        return result;
    }

    /// <summary>
    /// Kind is lower-cased and defaults to "zip". File entries without a url are dropped.
    /// StripPrefix and Dir use forward slashes with no leading or trailing slash, so "\bin\x64\"
    /// becomes "bin/x64". The source is discarded when IsUsable is false.
    /// </summary>
    private static RepositoryExtraSource? ParseExtraSource(JsonNode? node)
    {
        if (node is not JsonObject source) return null;
        var kind = Text(source["kind"]).ToLowerInvariant();
        if (kind.Length == 0) kind = "zip";
        var files = new List<RepositoryExtraFile>();
        if (source["files"] is JsonArray array)
            foreach (var entry in array)
            {
                if (entry is not JsonObject file) continue;
                var url = Text(file["url"]);
                if (url.Length == 0) continue;
                files.Add(new RepositoryExtraFile
                {
                    Url = url,
                    Name = Text(file["name"]),
                    Dir = Text(file["dir"]),
                    Sha256 = Text(file["sha256"]).ToLowerInvariant(),
                    SizeBytes = Number(file["sizeBytes"]),
                });
            }
        var result = new RepositoryExtraSource
        {
            Kind = kind,
            Url = Text(source["url"]),
            SizeBytes = Number(source["sizeBytes"]),
            Sha256 = Text(source["sha256"]).ToLowerInvariant(),
            Entries = Strings(source["entries"]),
            KeepLayout = !IsFalse(source["keepLayout"]),
            StripPrefix = Text(source["stripPrefix"]).Replace('\\', '/').Trim('/'),
            Dir = Text(source["dir"]).Replace('\\', '/').Trim('/'),
            Files = files,
        };
        return result.IsUsable ? result : null;
    }

    /// <summary>
    /// Only JSON false, the number 0, and the strings "0" or "false" (trimmed, any case) count as
    /// false. A missing node, null, or strings such as "no" do not.
    /// </summary>
    private static bool IsFalse(JsonNode? node)
    {
        if (node is not JsonValue value) return false;
        if (value.TryGetValue<bool>(out var boolean)) return !boolean;
        if (value.TryGetValue<double>(out var number)) return number == 0;
        if (value.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text))
        {
            var trimmed = text.Trim();
            return trimmed == "0" || string.Equals(trimmed, "false", StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    /// <summary>
    /// Settings without a key are dropped. A missing "apply" object leaves Kind, Name and Value
    /// empty.
    /// </summary>
    private static IReadOnlyList<RepositorySetting> ParseSettings(JsonNode? node)
    {
        if (node is not JsonArray array) return Array.Empty<RepositorySetting>();
        var result = new List<RepositorySetting>();
        foreach (var entry in array)
        {
            if (entry is not JsonObject item) continue;
            var key = Text(item["key"]);
            if (key.Length == 0) continue;
            var apply = item["apply"] as JsonObject ?? new JsonObject();
            result.Add(new RepositorySetting
            {
                Key = key,
                Labels = LocaleMap(item["label"]),
                Type = Text(item["type"]),
                DefaultValue = LauncherVersionContract.NormalizeDefault(item["default"]),
                Options = Strings(item["options"]),
                Min = OptionalNumber(item["min"]),
                Max = OptionalNumber(item["max"]),
                Step = OptionalNumber(item["step"]),
                Apply = new RepositorySettingApply
                {
                    Kind = Text(apply["kind"]),
                    Name = Text(apply["name"]),
                    Value = Text(apply["value"]),
                },
            });
        }
        return result;
    }

    private static RepositoryLaunchSpec ParseLaunch(JsonNode? node)
    {
        // A missing or non-object launch block yields an empty spec, never null.
        if (node is not JsonObject launch) return new RepositoryLaunchSpec();
        return new RepositoryLaunchSpec
        {
            WorkingDirectory = Text(launch["workingDirectory"]),
            Executable = Text(launch["executable"]),
            Arguments = Strings(launch["arguments"]),
            Environment = StringMap(launch["environment"]),
        };
    }

    /// <summary>
    /// Flags are true only for a real JSON true. The string "true" or the number 1 reads as false.
    /// Precompile stays null unless a "precompile" object is present.
    /// </summary>
    private static RepositoryShaderCache ParseShaderCache(JsonNode? node)
    {
        if (node is not JsonObject cache) return new RepositoryShaderCache();
        RepositoryPrecompileSpec? precompile = null;
        if (cache["precompile"] is JsonObject value)
            precompile = new RepositoryPrecompileSpec
            {
                Arguments = Strings(value["arguments"]),
                WorkingDirectory = Text(value["workingDirectory"]),
                Environment = StringMap(value["environment"]),
                RequireBeforeLaunch = value["requireBeforeLaunch"] is JsonValue flag &&
                    flag.TryGetValue<bool>(out var requireBeforeLaunch) && requireBeforeLaunch,
            };
        return new RepositoryShaderCache
        {
            Supported = cache["supported"] is JsonValue supportedFlag &&
                supportedFlag.TryGetValue<bool>(out var supported) && supported,
            SettingKey = Text(cache["settingKey"]),
            EnvironmentVariable = Text(cache["environmentVariable"]),
            DefaultPath = Text(cache["defaultPath"]),
            Precompile = precompile,
        };
    }

    /// <summary>
    /// Keys compare ordinally. Entries with an empty key, an empty value or a non-string value are
    /// dropped, so {"A":"1","B":2} keeps only A.
    /// </summary>
    private static IReadOnlyDictionary<string, string> StringMap(JsonNode? node)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (node is JsonObject map)
            foreach (var (key, value) in map)
            {
                var textValue = Text(value);
                if (key.Length > 0 && textValue.Length > 0) result[key] = textValue;
            }
        return result;
    }

    private static double? OptionalNumber(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<double>(out var number) && double.IsFinite(number) ? number : null;


    /// <summary>
    /// Non-string and empty items are dropped, so ["a", 1, ""] becomes ["a"].
    /// </summary>
    private static IReadOnlyList<string> Strings(JsonNode? node)
    {
        if (node is not JsonArray array) return Array.Empty<string>();
        return array.Select(item => Text(item)).Where(value => value.Length > 0).ToArray();
    }

    /// <summary>
    /// A locale object keeps every non-empty string value. A plain string is stored under "zh-CN",
    /// so "title": "Tool" gives {"zh-CN": "Tool"}.
    /// </summary>
    private static IReadOnlyDictionary<string, string> LocaleMap(JsonNode? node)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (node is JsonObject map)
            foreach (var (key, value) in map)
            {
                var textValue = Text(value);
                if (textValue.Length > 0) result[key] = textValue;
            }
        else if (node is JsonValue value)
        {
            var textValue = Text(value);
            if (textValue.Length > 0) result["zh-CN"] = textValue;
        }
        return result;
    }

    private static string Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text ?? string.Empty : string.Empty;

    /// <summary>
    /// Integer values are returned as they are, including negatives. Fractional values are
    /// truncated only when positive and below long.MaxValue, so 1024.7 gives 1024 and -3.5 gives 0.
    /// Callers that need a size reject 0 or less themselves.
    /// </summary>
    private static long Number(JsonNode? node)
    {
        if (node is not JsonValue value) return 0;
        if (value.TryGetValue<long>(out var integer)) return integer;
        return value.TryGetValue<double>(out var real) && real > 0 && real < long.MaxValue
            ? (long)real : 0;
    }

    /// <summary>
    /// The separator check runs before trimming. After trimming, "", "." and ".." also become
    /// empty.
    /// </summary>
    private static string SafeFileName(string value)
    {
        if (value.IndexOfAny(['\\', '/', ':', '\0']) >= 0) return string.Empty;
        var trimmed = value.Trim();
        return trimmed is "" or "." or ".." ? string.Empty : trimmed;
    }

    /// <summary>
    /// Rejects colons, NUL, a leading slash or backslash, rooted paths, empty segments and ".."
    /// segments. Empty segments come from "a//b" or a trailing slash. A "." segment is allowed. A
    /// path that passes is returned with its original separators, so "bin\game.exe" stays as
    /// written.
    /// </summary>
    private static string SafeRelative(string value)
    {
        if (value.Length == 0) return string.Empty;
        if (value.IndexOfAny([':', '\0']) >= 0 || value[0] is '/' or '\\' ||
            Path.IsPathRooted(value)) return string.Empty;
        foreach (var part in value.Replace('\\', '/').Split('/'))
            if (part.Length == 0 || part == "..") return string.Empty;
        return value;
    }

    /// <summary>
    /// Splits on , / ; | space and +. Parts that name no known vendor are dropped, and duplicates
    /// are dropped. For example, "NVIDIA GeForce / AMD" gives Nvidia and AMD.
    /// </summary>
    private static List<string> NormalizeCategories(string raw)
    {
        var categories = new List<string>();
        if (raw.Length == 0) return categories;
        foreach (var part in raw.Split([',', '/', ';', '|', ' ', '+'], StringSplitOptions.RemoveEmptyEntries))
        {
            var vendor = NormalizeCategory(part);
            if (vendor.Length > 0 && !categories.Contains(vendor, StringComparer.OrdinalIgnoreCase))
                categories.Add(vendor);
        }
        return categories;
    }

    /// <summary>
    /// Uses substring matches in a fixed order. A value containing both "nvidia" and "amd" maps to
    /// Nvidia, and "radeon" alone maps to AMD.
    /// </summary>
    private static string NormalizeCategory(string raw)
    {
        var normalized = raw.Trim().ToLowerInvariant();
        if (normalized.Contains("nvidia")) return "Nvidia";
        if (normalized.Contains("amd") || normalized.Contains("radeon")) return "AMD";
        if (normalized.Contains("intel")) return "Intel";
        return string.Empty;
    }
}
