/*
 * Validates a JSON theme catalogue and turns it into a sorted, read-only list of pack entries.
 * Parse checks the origin URI and the document shape, then hands each array item to ReadEntry.
 * ReadEntry applies per-field checks through the small predicate helpers and returns null for any
 * entry it rejects. Pack and preview locations are reduced to object keys under the theme-packs
 * prefix, then rebuilt as absolute URLs on the catalogue's own scheme, host and port. Rejected,
 * duplicate and over-limit entries are counted in Skipped instead of failing the whole catalogue.
 */
using System.Text.Json;

namespace LauncherVI;

/// <summary>
/// Strict, same-origin remote catalogue for installable theme packages.
/// </summary>
internal sealed class LauncherThemeCatalog
{
    /// <summary>
    /// Only a schemaVersion equal to this value is accepted; a catalogue without the property is
    /// treated as this version.
    /// </summary>
    internal const int CurrentSchemaVersion = 1;
    internal const string DefaultUrl = "https://dl.launcher-themes.example/theme-packs/themes.json";
    /// <summary>
    /// Name of the environment variable that ResolveUrl reads to override DefaultUrl.
    /// </summary>
    internal const string CatalogUrlVariable = "LAUNCHER_THEME_CATALOG_URL";
    internal const string ObjectKeyPrefix = "theme-packs/";
    /// <summary>
    /// Cap on accepted entries; items met after this many have been accepted are counted as skipped
    /// without being validated.
    /// </summary>
    internal const int MaxPacks = 256;
    internal const int MaxDocumentBytes = 1024 * 1024;
    /// <summary>
    /// Upper bound on the declared sizeBytes, 256 MiB; an entry above it, or at zero or below, is
    /// dropped.
    /// </summary>
    internal const long MaxPackBytes = 256L * 1024L * 1024L;

    /// <summary>
    /// gameVariant must match one of these exactly; the comparer is ordinal, so case matters.
    /// </summary>
    private static readonly HashSet<string> SupportedVariants = new(StringComparer.Ordinal)
    {
        "iv",
        "v",
        "v-legacy",
        "v-new",
        "ol",
        "vi"
    };
    /// <summary>
    /// A preview key is kept only when it ends with one of these, compared without regard to case.
    /// </summary>
    private static readonly string[] PreviewExtensions = [".webp", ".png", ".jpg", ".jpeg"];

    private LauncherThemeCatalog(IReadOnlyList<LauncherThemeCatalogEntry> packs, int skipped)
    {
        Packs = packs;
        Skipped = skipped;
    }

    /// <summary>
    /// Accepted entries, sorted by display name ignoring case and then by id.
    /// </summary>
    internal IReadOnlyList<LauncherThemeCatalogEntry> Packs { get; }
    /// <summary>
    /// Number of array items left out of Packs: invalid, duplicate-id or beyond MaxPacks.
    /// </summary>
    internal int Skipped { get; }

    internal static string ResolveUrl()
    {
        var value = Environment.GetEnvironmentVariable(CatalogUrlVariable);
        // A missing, empty or whitespace-only variable falls back to DefaultUrl; otherwise the
        // trimmed value is used.
        return string.IsNullOrWhiteSpace(value) ? DefaultUrl : value.Trim();
    }

    /// <summary>
    /// Throws ArgumentException for a bad origin and InvalidDataException for malformed JSON or a
    /// wrong top-level shape; problems inside individual entries never throw and only raise
    /// Skipped.
    /// </summary>
    internal static LauncherThemeCatalog Parse(string json, Uri origin)
    {
        ArgumentNullException.ThrowIfNull(json);
        ArgumentNullException.ThrowIfNull(origin);
        // The origin must be absolute http or https with no user info, because every pack and
        // preview URL is rebuilt from its scheme and authority.
        if (!origin.IsAbsoluteUri || origin.UserInfo.Length != 0 ||
            (origin.Scheme != Uri.UriSchemeHttps && origin.Scheme != Uri.UriSchemeHttp))
        {
            throw new ArgumentException("The catalogue origin must be an absolute http(s) URI without user info.", nameof(origin));
        }

        JsonDocument document;
        try
        {
            // Strict parsing: trailing commas and comments are errors, and nesting deeper than 32
            // levels is refused.
            document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 32
            });
        }
        catch (JsonException exception)
        {
            // JsonException is rewrapped so callers see one exception type for any malformed
            // catalogue.
            throw new InvalidDataException("The theme catalogue is not valid JSON.", exception);
        }

        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException("The theme catalogue must be a JSON object.");
            }

            if (root.TryGetProperty("schemaVersion", out var schema))
            {
                // TryGetInt32 fails for fractional or out-of-range numbers such as 1.5, so those
                // are reported as non-integers.
                if (schema.ValueKind != JsonValueKind.Number || !schema.TryGetInt32(out var version))
                {
                    throw new InvalidDataException("The theme catalogue schemaVersion must be an integer.");
                }
                if (version != CurrentSchemaVersion)
                {
                    throw new InvalidDataException($"Unsupported theme catalogue schemaVersion {version}; this launcher understands {CurrentSchemaVersion}.");
                }
            }

            if (!root.TryGetProperty("packs", out var packValues) || packValues.ValueKind != JsonValueKind.Array)
            {
                throw new InvalidDataException("The theme catalogue must contain a packs array.");
            }

            var packs = new List<LauncherThemeCatalogEntry>();
            // Ordinal set of accepted ids; a later entry whose id was already seen is skipped, so
            // the first occurrence in array order wins.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var skipped = 0;
            foreach (var item in packValues.EnumerateArray())
            {
                if (packs.Count >= MaxPacks)
                {
                    skipped++;
                    continue;
                }

                var validated = ReadEntry(item, origin);
                if (validated is null || !ids.Add(validated.Id))
                {
                    skipped++;
                    continue;
                }

                packs.Add(validated);
            }

            // Example: display names 'beta' and 'Alpha' sort as Alpha, beta; two entries both
            // named 'Neon' fall back to ordinal id order.
            packs.Sort((left, right) =>
            {
                var order = StringComparer.OrdinalIgnoreCase.Compare(left.DisplayName, right.DisplayName);
                return order != 0 ? order : StringComparer.Ordinal.Compare(left.Id, right.Id);
            });
            return new LauncherThemeCatalog(packs.AsReadOnly(), skipped);
        }
    }

    /// <summary>
    /// Returns null as soon as any required field is missing or invalid; the optional previewImage,
    /// description and author never cause rejection.
    /// </summary>
    private static LauncherThemeCatalogEntry? ReadEntry(JsonElement item, Uri origin)
    {
        if (item.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (!TryString(item, "id", out var id) || !IsSlug(id, 64))
        {
            return null;
        }
        if (!TryString(item, "displayName", out var displayName) || !IsDisplayText(displayName, 128))
        {
            return null;
        }
        if (!TryString(item, "gameVariant", out var gameVariant) || !SupportedVariants.Contains(gameVariant))
        {
            return null;
        }
        if (!TryString(item, "version", out var version) || !IsVersionName(version))
        {
            return null;
        }
        // sizeBytes must be a JSON integer that fits in a long and lies in 1..MaxPackBytes.
        if (!item.TryGetProperty("sizeBytes", out var sizeNode) || sizeNode.ValueKind != JsonValueKind.Number ||
            !sizeNode.TryGetInt64(out var size) || size <= 0 || size > MaxPackBytes)
        {
            return null;
        }
        if (!TryString(item, "sha256", out var digest) || !IsSha256Hex(digest))
        {
            return null;
        }
        // The pack URL must resolve to a same-origin object key whose id and version segments
        // repeat this entry's id and version.
        if (!TryString(item, "url", out var url) || !TryResolveObjectKey(url, origin, out var objectKey, out var packUrl) ||
            !ObjectKeyMatchesEntry(objectKey, id, version))
        {
            return null;
        }

        string? previewUrl = null;
        // An unusable preview is dropped silently, leaving previewUrl null while the entry itself
        // is kept.
        if (TryString(item, "previewImage", out var preview) &&
            TryResolveObjectKey(preview, origin, out var previewKey, out var previewAbsolute) &&
            PreviewExtensions.Any(extension => previewKey.EndsWith(extension, StringComparison.OrdinalIgnoreCase)))
        {
            previewUrl = previewAbsolute.AbsoluteUri;
        }

        var description = ReadDescription(item);
        // Author falls back to a fixed name when it is absent or is not valid display text of up
        // to 64 characters.
        var author = TryString(item, "author", out var value) && IsDisplayText(value, 64)
            ? value
            : "Launcher VI";
        // The digest is stored in lowercase, since IsSha256Hex accepts either case.
        return new LauncherThemeCatalogEntry(
            id,
            displayName,
            gameVariant,
            version,
            size,
            digest.ToLowerInvariant(),
            packUrl,
            previewUrl,
            description,
            author);
    }

    /// <summary>
    /// Collects at most 16 pairs from an optional description object. Keys must be non-blank and at
    /// most 16 characters; values must be non-blank strings of at most 512 characters with no
    /// control characters. Invalid pairs are skipped without counting toward the limit, and a
    /// repeated key keeps its last value.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ReadDescription(JsonElement item)
    {
        var output = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!item.TryGetProperty("description", out var values) || values.ValueKind != JsonValueKind.Object)
        {
            return output;
        }

        foreach (var property in values.EnumerateObject())
        {
            if (output.Count >= 16)
            {
                break;
            }
            if (!string.IsNullOrWhiteSpace(property.Name) && property.Name.Length <= 16 &&
                property.Value.ValueKind == JsonValueKind.String)
            {
                var value = property.Value.GetString();
                if (!string.IsNullOrWhiteSpace(value) && value.Length <= 512 && !value.Any(char.IsControl))
                {
                    output[property.Name] = value;
                }
            }
        }
        return output;
    }

    /// <summary>
    /// Succeeds only for a present, string-typed, non-empty property; whitespace-only strings pass
    /// here and are left to the caller's checks. On failure value is empty.
    /// </summary>
    private static bool TryString(JsonElement item, string name, out string value)
    {
        value = string.Empty;
        if (!item.TryGetProperty(name, out var node) || node.ValueKind != JsonValueKind.String)
        {
            return false;
        }
        value = node.GetString() ?? string.Empty;
        return value.Length > 0;
    }

    private static bool TryResolveObjectKey(string candidate, Uri origin, out string objectKey, out Uri url)
    {
        objectKey = string.Empty;
        // url starts as origin only so the out parameter is assigned; callers must ignore it when
        // false is returned.
        url = origin;
        var text = candidate.Trim();
        if (text.Length == 0 || text.Length > 512 || text.Contains('\\'))
        {
            return false;
        }

        if (Uri.TryCreate(text, UriKind.Absolute, out var absolute))
        {
            // Query strings, fragments and user info are refused, so the key alone fully describes
            // the resource.
            if (!SameOrigin(absolute, origin) || absolute.UserInfo.Length != 0 ||
                absolute.Query.Length != 0 || absolute.Fragment.Length != 0)
            {
                return false;
            }
            // The leading slash is removed so that absolute and relative inputs yield the same key
            // form.
            text = absolute.AbsolutePath.TrimStart('/');
        }
        else if (text.Contains(':', StringComparison.Ordinal) || text.StartsWith("//", StringComparison.Ordinal))
        {
            return false;
        }

        if (!text.StartsWith(ObjectKeyPrefix, StringComparison.Ordinal))
        {
            return false;
        }
        // Every slash-separated segment must be 1 to 128 characters of ASCII letters, digits, '-',
        // '.' or '_', and must not be '.' or '..'. A doubled or trailing slash makes an empty
        // segment, which also fails.
        var parts = text.Split('/');
        if (parts.Any(part => part.Length is 0 or > 128 || part is "." or ".." ||
                              part.Any(character => char.IsAsciiLetterOrDigit(character) == false &&
                                                    character is not '-' and not '.' and not '_')))
        {
            return false;
        }

        objectKey = text;
        url = BuildUrl(text, origin);
        return true;
    }

    private static Uri BuildUrl(string objectKey, Uri origin)
        => new(origin.GetLeftPart(UriPartial.Authority) + "/" + objectKey);

    /// <summary>
    /// Scheme and host compare ignoring case; Uri.Port reports the scheme default when no port is
    /// written, so an explicit :443 on https matches an implicit one.
    /// </summary>
    private static bool SameOrigin(Uri candidate, Uri origin)
        => string.Equals(candidate.Scheme, origin.Scheme, StringComparison.OrdinalIgnoreCase) &&
           string.Equals(candidate.Host, origin.Host, StringComparison.OrdinalIgnoreCase) &&
           candidate.Port == origin.Port;

    /// <summary>
    /// Requires exactly prefix/id/version/file with a .vitheme file name;
    /// 'theme-packs/neon/1.2/neon.vitheme' splits into four parts and matches id 'neon' and version
    /// '1.2'.
    /// </summary>
    private static bool ObjectKeyMatchesEntry(string objectKey, string id, string version)
    {
        var parts = objectKey.Split('/');
        return parts.Length == 4 && string.Equals(parts[1], id, StringComparison.Ordinal) &&
               string.Equals(parts[2], version, StringComparison.Ordinal) &&
               parts[3].EndsWith(".vitheme", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Allows lowercase ASCII letters, digits and single hyphens, with no hyphen at either end:
    /// 'dark-mode' passes, while 'dark--mode', '-dark' and 'Dark' fail.
    /// </summary>
    private static bool IsSlug(string value, int maxLength)
    {
        if (value.Length == 0 || value.Length > maxLength || value[0] is '-' || value[^1] is '-')
        {
            return false;
        }
        var hyphen = false;
        foreach (var character in value)
        {
            var lower = character is >= '0' and <= '9' || character is >= 'a' and <= 'z';
            // && binds tighter than ||, so this rejects any other character, or a hyphen directly
            // after another hyphen.
            if (!lower && character != '-' || character == '-' && hyphen)
            {
                return false;
            }
            hyphen = character == '-';
        }
        return true;
    }

    /// <summary>
    /// Allows up to 64 ASCII letters, digits, '-', '.' or '_', not starting or ending with a dot;
    /// '1.2.0-beta' passes, while '.1' and '1.' fail.
    /// </summary>
    private static bool IsVersionName(string value)
    {
        if (value.Length is 0 or > 64 || value[0] is '.' || value.EndsWith('.'))
        {
            return false;
        }
        foreach (var character in value)
        {
            if (!char.IsAsciiLetterOrDigit(character) && character is not '-' and not '.' and not '_')
            {
                return false;
            }
        }
        return value is not "." and not "..";
    }

    /// <summary>
    /// Requires exactly 64 hex digits in either case, matching the text form of a SHA-256 digest.
    /// </summary>
    private static bool IsSha256Hex(string value)
    {
        if (value.Length != 64)
        {
            return false;
        }
        foreach (var character in value)
        {
            var hex = character is >= '0' and <= '9' || character is >= 'a' and <= 'f' || character is >= 'A' and <= 'F';
            if (!hex)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Requires text that is non-blank, no longer than maxLength and free of control characters
    /// such as newlines or tabs.
    /// </summary>
    private static bool IsDisplayText(string value, int maxLength)
        => !string.IsNullOrWhiteSpace(value) && value.Length <= maxLength && !value.Any(char.IsControl);
}
