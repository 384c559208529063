/*
 * Holds settings that are fixed once at construction through init-only properties, with every
 * string defaulting to a non-null value.
 */
using System;
using System.Collections.Generic;

namespace LauncherVI.Engine;

internal sealed class VersionContractContext
{
    internal int Jobs { get; init; }
    internal string InstallDir { get; init; } = string.Empty;
    internal string GameDir { get; init; } = string.Empty;
    internal string GameExe { get; init; } = string.Empty;
    internal string CacheDir { get; init; } = string.Empty;
    internal string CacheNote { get; init; } = string.Empty;
    internal string DataDir { get; init; } = string.Empty;
    internal string UserCacheDir { get; init; } = string.Empty;
    internal string RepoSlug { get; init; } = string.Empty;
    internal string Mode { get; init; } = "auto";

    /// <summary>
    /// The default dictionary matches keys ignoring case, but a dictionary supplied at
    /// initialization keeps its own comparer.
    /// </summary>
    internal IReadOnlyDictionary<string, string> Overrides { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}
