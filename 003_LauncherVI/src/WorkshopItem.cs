/*
 * Holds one workshop catalog entry and turns its raw fields into display text. The localized
 * getters pass a language-keyed map to PickLocalized, which tries the exact language, then the
 * zh-Hant/zh-TW pair, then a fixed list of fallback languages, then any non-blank value, and
 * finally a fallback supplied by the caller. Optional list fields are read through non-null
 * wrappers, so callers can enumerate them without null checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using LauncherVI.Updates;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Symbol = Microsoft.UI.Xaml.Controls.Symbol;
using Point = Windows.Foundation.Point;

namespace LauncherVI;

/// <summary>A single entry of the workshop catalog.</summary>
internal sealed record WorkshopItem(
    string Id,
    string Kind,
    string PackageMode,
    string Version,
    string MinLauncherVersion,
    string Author,
    IReadOnlyDictionary<string, string> Titles,
    IReadOnlyDictionary<string, string> Descriptions,
    IReadOnlyList<string> Categories,
    IReadOnlyList<string> TargetRepos,
    IReadOnlyList<string> Capabilities,
    IReadOnlyList<string> Tags,
    string SourceUrl,
    string PackageUrl,
    string PackageSha256,
    long SizeBytes,
    int Downloads,
    bool Featured,
    string PublishedAt,
    string Changelog,
    LauncherThemeCatalogEntry? ThemeEntry = null,
    string SubmittedBy = "",
    string InstallLayout = "mods-dir",
    IReadOnlyList<string>? ProxyFiles = null,
    string ProxyMarker = "",
    string ConfigPath = "",
    bool BackupNotice = false,
    IReadOnlyDictionary<string, string>? BackupNoticeTexts = null,
    IReadOnlyList<string>? Dependencies = null,
    IReadOnlyDictionary<string, string>? Changelogs = null)
{
    /// <summary>
    /// Gives an empty array when ProxyFiles is null, so callers can loop over the result without
    /// checking for null.
    /// </summary>
    internal IReadOnlyList<string> EffectiveProxyFiles =>
        ProxyFiles ?? Array.Empty<string>();

    /// <summary>
    /// Uses the same null-to-empty rule as EffectiveProxyFiles.
    /// </summary>
    internal IReadOnlyList<string> EffectiveDependencies =>
        Dependencies ?? Array.Empty<string>();

    /// <summary>
    /// Display string shown on card / details header.
    /// <c>"{Author}"</c> when no one else was tagged, or <c>"Community"</c>
    /// when the author is empty;
    /// <c>"{Author} (@{SubmittedBy})"</c> when the submitter differs from the author.
    /// </summary>
    internal string DisplayAuthor
    {
        get
        {
            // The submitter match ignores case, so Author "Foo" with SubmittedBy "foo" shows only
            // "Foo" and no "(@foo)" suffix.
            if (string.IsNullOrWhiteSpace(SubmittedBy)
                || string.Equals(SubmittedBy, Author, StringComparison.OrdinalIgnoreCase))
            {
                return string.IsNullOrWhiteSpace(Author) ? "Community" : Author;
            }

            return $"{Author} (@{SubmittedBy})";
        }
    }

    /// <summary>
    /// A missing title falls back to the item Id, while a missing description falls back to an
    /// empty string.
    /// </summary>
    internal string LocalizedTitle(string language) => PickLocalized(Titles, language, Id);
    internal string LocalizedDescription(string language) => PickLocalized(Descriptions, language, string.Empty);
    internal string LocalizedChangelog(string language)
    {
        // When Changelogs is null or empty, the lookup is skipped and the plain Changelog string
        // is returned. That same string is also the final fallback for the lookup.
        if (Changelogs is { Count: > 0 })
        {
            return PickLocalized(Changelogs, language, Changelog);
        }

        return Changelog;
    }

    internal string LocalizedBackupNotice(string language, string defaultFallback)
    {
        // When the flag is off, the result is empty even if notice texts are present.
        if (!BackupNotice)
        {
            return string.Empty;
        }

        if (BackupNoticeTexts is { Count: > 0 })
        {
            return PickLocalized(BackupNoticeTexts, language, defaultFallback);
        }

        return defaultFallback;
    }

    internal static string PickLocalized(
        IReadOnlyDictionary<string, string> map,
        string language,
        string fallback)
    {
        // An empty map returns the fallback at once, without any key lookups.
        if (map.Count == 0) return fallback;
        if (!string.IsNullOrWhiteSpace(language))
        {
            // The exact match uses the dictionary's own key comparer. A blank value counts as
            // missing, so the search goes on to the next step.
            if (map.TryGetValue(language, out var exact) && !string.IsNullOrWhiteSpace(exact))
            {
                return exact;
            }

            // zh-Hant and zh-TW stand in for each other.
            if (string.Equals(language, "zh-Hant", StringComparison.OrdinalIgnoreCase)
                && map.TryGetValue("zh-TW", out var lenient)
                && !string.IsNullOrWhiteSpace(lenient))
            {
                return lenient;
            }

            if (string.Equals(language, "zh-TW", StringComparison.OrdinalIgnoreCase)
                && map.TryGetValue("zh-Hant", out var prefer)
                && !string.IsNullOrWhiteSpace(prefer))
            {
                return prefer;
            }
        }

        // This fixed order decides the result for languages with no entry. For example, "fr" with
        // keys {ja, en} returns the en text, because en comes before ja in the list.
        foreach (var fallbackKey in new[] { "zh-CN", "en", "zh-TW", "zh-Hant", "ja" })
        {
            if (map.TryGetValue(fallbackKey, out var anyFallback) && !string.IsNullOrWhiteSpace(anyFallback))
            {
                return anyFallback;
            }
        }

        // As a last resort, the first non-blank value is returned, in the dictionary's own
        // enumeration order.
        foreach (var kv in map)
        {
            if (!string.IsNullOrWhiteSpace(kv.Value))
            {
                return kv.Value;
            }
        }

        // Reached only when every value in the map is blank.
        return fallback;
    }
}
