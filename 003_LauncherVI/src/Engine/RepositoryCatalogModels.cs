/*
 * Plain data classes that RepositoryCatalog.Parse fills with init-only properties. Every
 * collection and nested object defaults to an empty instance, so readers never see null except for
 * RepositoryVersion.Executable and where Parse leaves it unset. A version holds its builds, and
 * each build holds one asset plus vendor, architecture and model limits. A few helpers derive
 * display text and flags from these fields.
 */
namespace LauncherVI.Engine;

using System.Text.Json.Nodes;

// === 构建目录（builds） ===
// 一个版本可以带几个构建：每个构建有自己的资产，并可按厂商、架构、机型限定适用范围。
internal sealed class RepositoryBuildAsset {
    internal string AssetId { get; init; } = string.Empty;
    internal string FileName { get; init; } = string.Empty;
    internal long SizeBytes { get; init; }
    internal string Sha256 { get; init; } = string.Empty;
    internal string EntryPoint { get; init; } = string.Empty;
    internal string StoragePath { get; init; } = string.Empty;
    internal string ConfigFile { get; init; } = string.Empty;

    /// 有 id、有文件名、体积为正，资产才可用。
    internal bool IsUsable =>
        AssetId.Length > 0 && FileName.Length > 0 && SizeBytes > 0;
}

internal sealed class RepositoryBuild {
    internal string Id { get; init; } = string.Empty;
    internal IReadOnlyDictionary<string, string> Labels { get; init; } = new Dictionary<string, string>();
    internal IReadOnlyList<string> Vendors { get; init; } = Array.Empty<string>();
    internal IReadOnlyList<string> Architectures { get; init; } = Array.Empty<string>();
    internal IReadOnlyList<string> Models { get; init; } = Array.Empty<string>();
    internal IReadOnlyList<string> Requires { get; init; } = Array.Empty<string>();
    internal RepositoryBuildAsset Asset { get; init; } = new RepositoryBuildAsset();

    /// <summary>
    /// Tries the requested locale first, then zh-CN, en, ja and zh-TW. Blank labels are skipped,
    /// and the build id is the last fallback.
    /// </summary>
    internal string Label(string locale) {
        foreach (var candidate in new[] { locale, "zh-CN", "en", "ja", "zh-TW" }) {
            if (Labels.TryGetValue(candidate, out var label) && !string.IsNullOrWhiteSpace(label)) {
                return label;
            }
        }
        return Id;
    }

    /// <summary>
    /// True when the build names no vendor, architecture or model.
    /// </summary>
    internal bool IsUnrestricted => Vendors.Count == 0 && Architectures.Count == 0 && Models.Count == 0;
}

internal sealed class RepositoryVersion {
    internal string Name { get; init; } = string.Empty;
    internal string Label { get; init; } = string.Empty;
    internal string BuiltAt { get; init; } = string.Empty;
    internal RepositoryBuildAsset? Executable { get; init; }
    internal IReadOnlyList<RepositorySetting> Settings { get; init; } = Array.Empty<RepositorySetting>();
    internal IReadOnlyList<RepositoryExtra> Extras { get; init; } = Array.Empty<RepositoryExtra>();
    internal RepositoryLaunchSpec Launch { get; init; } = new RepositoryLaunchSpec();
    internal RepositoryShaderCache ShaderCache { get; init; } = new RepositoryShaderCache();
    internal IReadOnlyList<RepositoryBuild> Builds { get; init; } = Array.Empty<RepositoryBuild>();

    /// <summary>
    /// Label wins when non-empty, otherwise Name is used.
    /// </summary>
    internal string DisplayName => Label.Length > 0 ? Label : Name;
    /// 只有一个 "default" 构建时就是旧清单条目——给旧缓存和旧契约回退用。
    internal RepositoryBuild? LegacyBuild => Builds.Count == 1 && Builds[0].Id == "default" ? Builds[0] : null;
}

internal sealed class RepositorySettingApply {
    internal string Kind { get; init; } = string.Empty;
    internal string Name { get; init; } = string.Empty;
    internal string Value { get; init; } = string.Empty;
}
