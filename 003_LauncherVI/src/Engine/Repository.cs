/*
 * Defines init-only records that describe one catalog repository: its localized titles and
 * descriptions, versions, user settings, launch and precompile specs, downloadable extras and
 * shader cache support. Most string, list and map members default to empty instances rather than
 * null, so readers can test Length or Count directly. The nullable members are Min, Max, Step,
 * Source and Precompile, and they need null checks. Localized text is resolved through a shared
 * fallback order of locales.
 */
using System.IO;

namespace LauncherVI.Engine;

internal sealed class RepositoryRecord
{
    internal string Repo { get; init; } = string.Empty;

    internal string Category { get; init; } = string.Empty;

    internal IReadOnlyList<string> Categories { get; init; } = [];

    internal string Icon { get; init; } = string.Empty;

    internal IReadOnlyDictionary<string, string> Titles { get; init; } = new Dictionary<string, string>();

    internal IReadOnlyDictionary<string, string> Descriptions { get; init; } = new Dictionary<string, string>();

    internal IReadOnlyList<RepositoryVersion> Versions { get; init; } = [];

    /// <summary>
    /// Falls back to Repo when no candidate locale has a non-blank title, so a title is never empty
    /// unless Repo is.
    /// </summary>
    internal string Title(string locale) => Pick(Titles, locale) ?? Repo;

    internal string Description(string locale) => Pick(Descriptions, locale) ?? string.Empty;

    /// <summary>
    /// Tries the requested locale, then zh-CN, en, ja and zh-TW, and returns the first value that
    /// is not blank. For example, with locale "fr" and a map holding only "en" and "ja", it returns
    /// the "en" value. It returns null if none match.
    /// </summary>
    private static string? Pick(IReadOnlyDictionary<string, string> map, string locale)
    {
        foreach (var c in new[] { locale, "zh-CN", "en", "ja", "zh-TW" })
        {
            if (map.TryGetValue(c, out var v) && !string.IsNullOrWhiteSpace(v)) return v;
        }
        return null;
    }
}

internal sealed class RepositorySetting
{
    internal string Key { get; init; } = string.Empty;

    internal IReadOnlyDictionary<string, string> Labels { get; init; } = new Dictionary<string, string>();

    internal string Type { get; init; } = string.Empty;

    internal string DefaultValue { get; init; } = string.Empty;

    internal double? Min { get; init; }

    internal double? Max { get; init; }

    internal double? Step { get; init; }

    internal IReadOnlyList<string> Options { get; init; } = [];

    internal RepositorySettingApply Apply { get; init; } = new();
}

internal sealed class RepositoryLaunchSpec
{
    internal string WorkingDirectory { get; init; } = string.Empty;

    internal string Executable { get; init; } = string.Empty;

    internal IReadOnlyList<string> Arguments { get; init; } = [];

    internal IReadOnlyDictionary<string, string> Environment { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// A spec with no executable is treated as absent; directory, arguments and environment alone
    /// do not make it usable.
    /// </summary>
    internal bool IsUsable => Executable.Length > 0;
}

internal sealed class RepositoryPrecompileSpec
{
    internal bool RequireBeforeLaunch { get; init; }

    internal IReadOnlyList<string> Arguments { get; init; } = [];

    internal string WorkingDirectory { get; init; } = string.Empty;

    internal IReadOnlyDictionary<string, string> Environment { get; init; } = new Dictionary<string, string>();
}

internal sealed class RepositoryExtra
{
    internal string Id { get; init; } = string.Empty;

    internal IReadOnlyDictionary<string, string> Titles { get; init; } = new Dictionary<string, string>();

    internal IReadOnlyDictionary<string, string> Bodies { get; init; } = new Dictionary<string, string>();

    internal IReadOnlyDictionary<string, string> Downloading { get; init; } = new Dictionary<string, string>();

    internal RepositoryExtraSource? Source { get; init; }

    internal string Target { get; init; } = string.Empty;

    internal string Marker { get; init; } = string.Empty;

    internal IReadOnlyList<string> Command { get; init; } = [];

    /// <summary>
    /// A null Source makes Source?.IsUsable null, which is not equal to true, so such an extra is
    /// actionable only if it has a command.
    /// </summary>
    internal bool IsActionable => Source?.IsUsable == true || Command.Count > 0;

    internal string SettingKey { get; init; } = string.Empty;

    internal IReadOnlyList<string> SkipWhen { get; init; } = [];
}

internal sealed class RepositoryExtraSource
{
    /// <summary>
    /// Defaults to "zip" when the kind is not set.
    /// </summary>
    internal string Kind { get; init; } = "zip";

    internal string Url { get; init; } = string.Empty;

    internal string Sha256 { get; init; } = string.Empty;

    internal long SizeBytes { get; init; }

    internal IReadOnlyList<string> Entries { get; init; } = [];

    internal bool KeepLayout { get; init; } = true;

    internal string StripPrefix { get; init; } = string.Empty;

    internal string Dir { get; init; } = string.Empty;

    internal IReadOnlyList<RepositoryExtraFile> Files { get; init; } = [];

    /// <summary>
    /// A source counts as usable with a top-level Url, or with at least one file entry that has its
    /// own Url.
    /// </summary>
    internal bool IsUsable => Url.Length > 0 || Files.Any(file => file.Url.Length > 0);
}

internal sealed class RepositoryExtraFile
{
    internal string Url { get; init; } = string.Empty;

    internal string Name { get; init; } = string.Empty;

    internal string Dir { get; init; } = string.Empty;

    internal string Sha256 { get; init; } = string.Empty;

    internal long SizeBytes { get; init; }

    /// <summary>
    /// An explicit Name wins over the name derived from the Url.
    /// </summary>
    internal string FileName => Name.Length > 0 ? Name : FileNameOf(Url);

    /// <summary>
    /// Takes the last segment of the URL path without the query and unescapes it. For example, a
    /// path ending in b%20c.zip gives "b c.zip". A relative or unparsable URL, or a path ending in
    /// a slash, gives an empty string.
    /// </summary>
    private static string FileNameOf(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && Path.GetFileName(uri.AbsolutePath) is { Length: > 0 } n
            ? Uri.UnescapeDataString(n)
            : string.Empty;
}

internal sealed class RepositoryShaderCache
{
    internal bool Supported { get; init; }
    internal string SettingKey { get; init; } = string.Empty;
    internal string EnvironmentVariable { get; init; } = string.Empty;
    internal string DefaultPath { get; init; } = string.Empty;
    internal RepositoryPrecompileSpec? Precompile { get; init; }
}
