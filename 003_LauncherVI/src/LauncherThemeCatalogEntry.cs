/*
 * Holds the read-only metadata of one downloadable theme: its identity, version, size, hash,
 * download address, preview and per-language descriptions. Label chooses a description for a
 * language, falling back to other languages.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LauncherVI;

internal sealed class LauncherThemeCatalogEntry
{
    internal LauncherThemeCatalogEntry(
        string id,
        string displayName,
        string gameVariant,
        string version,
        long sizeBytes,
        string sha256,
        Uri url,
        string previewImage,
        IReadOnlyDictionary<string, string> description,
        string author = "Launcher VI")
    {
        Id = id;
        DisplayName = displayName;
        GameVariant = gameVariant;
        Version = version;
        SizeBytes = sizeBytes;
        Sha256 = sha256;
        Url = url;
        PreviewImage = previewImage;
        Description = description;
        // A null, empty or whitespace author is replaced with the default name.
        Author = string.IsNullOrWhiteSpace(author) ? "Launcher VI" : author;
    }

    internal string Id { get; }
    internal string DisplayName { get; }
    internal string GameVariant { get; }
    internal string Version { get; }
    internal long SizeBytes { get; }
    internal string Sha256 { get; }
    internal Uri Url { get; }
    internal string Author { get; }
    internal string PreviewImage { get; }
    internal IReadOnlyDictionary<string, string> Description { get; }

    /// <summary>
    /// Tries the exact language key first, then "zh-CN", then whichever value the dictionary yields
    /// first. It returns null only when the dictionary is empty.
    /// </summary>
    internal string? Label(string language)
    {
        if (Description.TryGetValue(language, out var value))
        {
            return value;
        }
        if (Description.TryGetValue("zh-CN", out value))
        {
            return value;
        }
        return Description.Values.FirstOrDefault();
    }
}
