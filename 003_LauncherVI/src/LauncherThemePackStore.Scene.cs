/*
 * Validates the layered scene forms a theme package may take. Non-vi variants name a fixed
 * timeline JSON file that must be listed in optionalFiles. iv, v and v-legacy must also list at
 * least one image under variant-specific folders, and these files are checked by name only. The vi
 * Scaleform form goes deeper: it parses media/scenes-v2/index.json and requires exactly the 37
 * scenes 00 through 36, each with a valid count and fps. It then opens each scene file and
 * requires every image object to be a WebP file listed in optionalFiles. All JSON here is
 * size-capped and passes the duplicate-key check before parsing.
 */
using System.Globalization;
using System.Text.Json;

namespace LauncherVI;

internal sealed partial class LauncherThemePackStore
{
    /// <summary>
    /// Variants without a timeline, such as vi, return false with a null path; the null! only
    /// satisfies the out parameter's non-null type.
    /// </summary>
    private static bool TryGetLayeredSceneManifest(string gameVariant, out string relativePath)
    {
        relativePath = gameVariant switch
        {
            "iv" or "v-new" or "ol" => "media/timeline.json",
            "v" or "v-legacy" => "media/startup-scenes.json",
            _ => null!,
        };
        return relativePath is not null;
    }

    private static void ValidateLayeredScenePackage(
        IReadOnlyList<string> optionalFiles,
        string relativePath,
        string manifestPath)
    {
        // Ordinal, case-sensitive match, unlike the case-insensitive duplicate check on
        // optionalFiles.
        if (!optionalFiles.Contains(relativePath, StringComparer.Ordinal))
        {
            throw Validation(
                $"optionalFiles must include '{relativePath}'.",
                manifestPath);
        }
    }

    private static void ValidateLayeredSceneAssetDirectory(
        IReadOnlyList<string> optionalFiles,
        string gameVariant,
        string manifestPath)
    {
        // iv looks in texture folders, v and v-legacy in image folders; one .webp or .png under
        // any listed prefix is enough.
        string[] assetPrefixes = gameVariant == "iv"
            ? ["textures/", "media/textures/"]
            : ["media/story-scenes/", "media/images/", "images/"];
        if (!optionalFiles.Any(
                path => assetPrefixes.Any(prefix => path.StartsWith(prefix, StringComparison.Ordinal))
                    && (path.EndsWith(
                            ".webp",
                            StringComparison.OrdinalIgnoreCase)
                        || path.EndsWith(
                            ".png",
                            StringComparison.OrdinalIgnoreCase))))
        {
            throw Validation(
                $"optionalFiles must include layered scene image assets below '{string.Join(" or ", assetPrefixes)}'.",
                manifestPath);
        }
    }

    private static void ValidateViScaleformPackage(
        string packageRoot,
        IReadOnlyList<string> optionalFiles,
        string manifestPath)
    {
        const string indexPath = "media/scenes-v2/index.json";
        if (!optionalFiles.Contains(indexPath, StringComparer.Ordinal))
        {
            throw Validation($"optionalFiles must include '{indexPath}'.", manifestPath);
        }

        JsonDocument document;
        try
        {
            // GetContainedPath keeps the read inside the package; the index is read only after its
            // listing in optionalFiles was confirmed.
            byte[] json = File.ReadAllBytes(GetContainedPath(packageRoot, indexPath));
            if (json.Length > MaxManifestBytes)
            {
                throw Validation("The VI Scaleform scene index is too large.", indexPath);
            }

            ValidateNoDuplicateJsonProperties(json, indexPath);
            document = JsonDocument.Parse(
                json,
                new JsonDocumentOptions { MaxDepth = 64 });
        }
        catch (JsonException error)
        {
            throw Validation(
                "The VI Scaleform scene index is not valid supported JSON.",
                indexPath,
                error);
        }

        // Disposes the document on every exit, including the throws inside.
        using (document)
        {
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                throw Validation("The VI Scaleform scene index must be an array.", indexPath);
            }

            var sceneIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (JsonElement scene in document.RootElement.EnumerateArray())
            {
                if (scene.ValueKind != JsonValueKind.Object
                    || !scene.TryGetProperty("refs", out JsonElement refs)
                    || refs.ValueKind != JsonValueKind.Object
                    || !refs.TryGetProperty("id", out JsonElement idElement)
                    || idElement.ValueKind != JsonValueKind.String)
                {
                    throw Validation(
                        "Each VI Scaleform scene index entry must provide refs.id.",
                        indexPath);
                }

                // GetString cannot return null here because ValueKind was checked to be String.
                string sceneId = idElement.GetString()!;
                // Whitelist of the two-digit ids 00 through 36; leading zeros are required, so '1'
                // or '001' fail.
                bool validSceneId = sceneId is "00" or "10" or "20" or "30"
                    or "01" or "11" or "21" or "31" or "02" or "12" or "22" or "32"
                    or "03" or "13" or "23" or "33" or "04" or "14" or "24" or "34"
                    or "05" or "15" or "25" or "35" or "06" or "16" or "26" or "36"
                    or "07" or "17" or "27" or "08" or "18" or "28" or "09"
                    or "19" or "29";
                if (!validSceneId || !sceneIds.Add(sceneId))
                {
                    throw Validation(
                        $"VI Scaleform scene ID '{sceneId}' is unsupported or duplicated.",
                        indexPath);
                }

                // count must be an integer from 1 to 10,000, the MaxFrameDurationMilliseconds
                // value; fps must be finite, above 0 and at most 240. Short-circuiting means fps
                // is read only once count is valid.
                bool invalidCount = !scene.TryGetProperty("count", out JsonElement countElement)
                    || !countElement.TryGetInt32(out int sceneCount)
                    || sceneCount is < 1 or > MaxFrameDurationMilliseconds;
                bool invalidTiming = invalidCount
                    || !scene.TryGetProperty("fps", out JsonElement fpsElement)
                    || !fpsElement.TryGetDouble(out double frameRate)
                    || !double.IsFinite(frameRate)
                    || frameRate is <= 0 or > 240;
                if (invalidTiming)
                {
                    throw Validation(
                        $"VI Scaleform scene '{sceneId}' has invalid frame timing.",
                        indexPath);
                }

                // The scene file name is built from a whitelisted id, so it cannot carry path
                // characters.
                string scenePath = $"media/scenes-v2/{sceneId}.json";
                if (!optionalFiles.Contains(scenePath, StringComparer.Ordinal))
                {
                    throw Validation(
                        $"optionalFiles must include '{scenePath}'.",
                        manifestPath);
                }

                ValidateViScaleformScene(
                    packageRoot,
                    optionalFiles,
                    scenePath,
                    sceneId);
            }

            // With unknown and duplicate ids already rejected, 37 distinct ids means the full set;
            // the Range check confirms each of 00 through 36 by formatting it with two digits.
            if (sceneIds.Count != 37 || Enumerable.Range(0, 37).Any(
                    sceneNumber => !sceneIds.Contains(
                        sceneNumber.ToString("D2", CultureInfo.InvariantCulture))))
            {
                throw Validation(
                    "The VI Scaleform index must contain scenes 00 through 36; playback skips scene 01 and loops 02 through 36.",
                    indexPath);
            }
        }
    }

    /// <summary>
    /// Requires the scene file's own refs.id to match the index entry, so a file cannot serve under
    /// another scene number.
    /// </summary>
    private static void ValidateViScaleformScene(
        string packageRoot,
        IReadOnlyList<string> optionalFiles,
        string sceneRelativePath,
        string expectedId)
    {
        try
        {
            byte[] json = File.ReadAllBytes(GetContainedPath(packageRoot, sceneRelativePath));
            if (json.Length > MaxManifestBytes)
            {
                throw Validation(
                    $"VI Scaleform scene '{expectedId}' is too large.",
                    sceneRelativePath);
            }

            ValidateNoDuplicateJsonProperties(json, sceneRelativePath);
            using JsonDocument document = JsonDocument.Parse(
                json,
                new JsonDocumentOptions { MaxDepth = 64 });
            JsonElement root = document.RootElement;
            if (!root.TryGetProperty("refs", out JsonElement refs)
                || refs.ValueKind != JsonValueKind.Object
                || !refs.TryGetProperty("id", out JsonElement identifier)
                || identifier.ValueKind != JsonValueKind.String
                || identifier.GetString() != expectedId
                || !root.TryGetProperty("objects", out JsonElement objects)
                || objects.ValueKind != JsonValueKind.Object)
            {
                throw Validation(
                    $"VI Scaleform scene '{expectedId}' has an invalid object table.",
                    sceneRelativePath);
            }

            // Only 'image' objects are checked further; other kinds need only a string kind.
            foreach (JsonProperty scaleformObject in objects.EnumerateObject())
            {
                if (scaleformObject.Value.ValueKind != JsonValueKind.Object
                    || !scaleformObject.Value.TryGetProperty("kind", out JsonElement kind)
                    || kind.ValueKind != JsonValueKind.String)
                {
                    throw Validation(
                        $"VI Scaleform object '{scaleformObject.Name}' has an invalid kind.",
                        sceneRelativePath);
                }

                if (kind.GetString() != "image")
                {
                    continue;
                }

                if (!scaleformObject.Value.TryGetProperty("url", out JsonElement urlElement)
                    || urlElement.ValueKind != JsonValueKind.String)
                {
                    throw Validation(
                        $"VI Scaleform image '{scaleformObject.Name}' has no local URL.",
                        sceneRelativePath);
                }

                string imageUrl = urlElement.GetString()!;
                // The URL is relative to media/scenes-v2, so 'img/a.webp' must appear in
                // optionalFiles as 'media/scenes-v2/img/a.webp'; the path rules reject '..', so it
                // cannot climb out.
                ValidateRelativePath(imageUrl, sceneRelativePath);
                if (!string.Equals(
                        Path.GetExtension(imageUrl),
                        ".webp",
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw Validation(
                        $"VI Scaleform image '{imageUrl}' must use WebP.",
                        sceneRelativePath);
                }

                string packagePath = $"media/scenes-v2/{imageUrl}";
                if (!optionalFiles.Contains(packagePath, StringComparer.Ordinal))
                {
                    throw Validation(
                        $"optionalFiles must include '{packagePath}'.",
                        sceneRelativePath);
                }
            }
        }
        catch (JsonException error)
        {
            // Parse errors, including nesting deeper than 64, are reported against the individual
            // scene.
            throw Validation(
                $"VI Scaleform scene '{expectedId}' is not valid supported JSON.",
                sceneRelativePath,
                error);
        }
    }
}
