/*
 * Field-level rules used while validating a manifest and scanning a package on disk. Path rules
 * live in ValidateRelativePath and GetContainedPath. Every manifest, archive and inventory path
 * must be relative, '/'-separated and made of segments that pass fixed rules. Paths turned into
 * filesystem locations are re-resolved and must stay under their root. The other helpers check
 * lists for limits and duplicates, file extensions, slug and display-text syntax, and the leading
 * bytes of button sound files. ReadDirectoryInventory is the on-disk counterpart of archive
 * preflight, applying the same entry, size and collision limits to an extracted tree.
 */
using System.Text.Json;

namespace LauncherVI;

internal sealed partial class LauncherThemePackStore
{
    /// <summary>
    /// Returns a read-only copy in manifest order; duplicates are allowed, so one image can appear
    /// several times in a sequence.
    /// </summary>
    private static IReadOnlyList<string> ValidateFrameList(
        List<string> frames,
        string propertyName,
        string packageRoot,
        bool allowEmpty)
    {
        if (frames is null)
        {
            throw Validation($"{propertyName} is required and must be an array.", packageRoot);
        }

        // Cap of 4,096 per list, checked before any element is examined.
        if (frames.Count > MaxFramesPerSequence)
        {
            throw Validation(
                $"{propertyName} exceeds the {MaxFramesPerSequence} frame limit.",
                packageRoot);
        }

        if (!allowEmpty && frames.Count == 0)
        {
            throw Validation($"{propertyName} must contain at least one frame.", packageRoot);
        }

        var validated = new List<string>(frames.Count);
        foreach (string frame in frames)
        {
            if (string.IsNullOrEmpty(frame))
            {
                throw Validation($"{propertyName} cannot contain empty paths.", packageRoot);
            }

            ValidateRelativePath(frame, packageRoot);
            if (frame == ManifestFileName)
            {
                throw Validation(
                    $"{propertyName} cannot reference theme.json.",
                    packageRoot);
            }

            validated.Add(frame);
        }

        return Array.AsReadOnly(validated.ToArray());
    }

    /// <summary>
    /// An absent list means no optional files; an explicit list is capped at 2,048 entries and
    /// deduplicated case-insensitively.
    /// </summary>
    private static IReadOnlyList<string> ValidateOptionalFiles(
        List<string>? optionalFiles,
        string packageRoot,
        string manifestPath)
    {
        if (optionalFiles is null)
        {
            return [];
        }

        if (optionalFiles.Count > MaxFileCount)
        {
            throw Validation(
                $"optionalFiles exceeds the {MaxFileCount} file limit.",
                manifestPath);
        }

        var validated = new List<string>(optionalFiles.Count);
        var uniqueFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string optionalFile in optionalFiles)
        {
            if (string.IsNullOrEmpty(optionalFile))
            {
                throw Validation("optionalFiles cannot contain empty paths.", manifestPath);
            }

            ValidateRelativePath(optionalFile, packageRoot);
            if (optionalFile == ManifestFileName)
            {
                throw Validation("optionalFiles cannot reference theme.json.", manifestPath);
            }

            if (!uniqueFiles.Add(optionalFile))
            {
                throw Validation(
                    $"Duplicate optionalFiles entry '{optionalFile}'.",
                    manifestPath);
            }

            validated.Add(optionalFile);
        }

        return Array.AsReadOnly(validated.ToArray());
    }

    /// <summary>
    /// Unlike optionalFiles, buttonSounds must be present, though an empty array is accepted.
    /// </summary>
    private static IReadOnlyList<LauncherThemeSound> ValidateSounds(
        List<LauncherThemeSoundManifest>? sounds,
        string packageRoot,
        string manifestPath)
    {
        if (sounds is null)
        {
            throw Validation("buttonSounds is required and must be an array.", manifestPath);
        }

        if (sounds.Count > MaxButtonSounds)
        {
            throw Validation(
                $"buttonSounds exceeds the {MaxButtonSounds} sound limit.",
                manifestPath);
        }

        var validated = new List<LauncherThemeSound>(sounds.Count);
        // Sound ids need only be unique within a profile; the same id may appear under different
        // profiles.
        var ids = new HashSet<(string ProfileId, string SoundId)>();
        var profileLabels = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (LauncherThemeSoundManifest sound in sounds)
        {
            if (sound is null || !IsAsciiSlug(sound.ProfileId, 64))
            {
                throw Validation(
                    "Each button sound must have a valid lowercase ASCII profileId.",
                    manifestPath);
            }

            if (!IsDisplayText(sound.ProfileLabel, MaxButtonSounds))
            {
                throw Validation(
                    $"Button sound profile '{sound.ProfileId}' must have a non-empty profileLabel of at most 128 characters.",
                    manifestPath);
            }

            if (!IsAsciiSlug(sound.Id, 64))
            {
                throw Validation(
                    "Each button sound must have a valid lowercase ASCII id.",
                    manifestPath);
            }

            if (!ids.Add((sound.ProfileId, sound.Id)))
            {
                throw Validation(
                    $"Duplicate button sound id '{sound.Id}' in profile '{sound.ProfileId}'.",
                    manifestPath);
            }

            // The first sound of a profile fixes its label; later sounds in the same profile must
            // repeat it exactly.
            if (profileLabels.TryGetValue(sound.ProfileId, out string? existingLabel)
                && !string.Equals(existingLabel, sound.ProfileLabel, StringComparison.Ordinal))
            {
                throw Validation(
                    $"All button sounds in profile '{sound.ProfileId}' must use the same profileLabel.",
                    manifestPath);
            }

            profileLabels[sound.ProfileId] = sound.ProfileLabel;

            if (!IsDisplayText(sound.Label, MaxButtonSounds))
            {
                throw Validation(
                    $"Button sound '{sound.Id}' must have a non-empty label of at most 128 characters.",
                    manifestPath);
            }

            if (string.IsNullOrEmpty(sound.File))
            {
                throw Validation($"Button sound '{sound.Id}' is missing its file path.", manifestPath);
            }

            ValidateRelativePath(sound.File, packageRoot);
            if (sound.File == ManifestFileName)
            {
                throw Validation(
                    $"Button sound '{sound.Id}' cannot reference theme.json.",
                    manifestPath);
            }

            // Checks the extension only; content is checked in ValidateSoundFile once the file is
            // known to exist.
            if (!IsSoundExtension(sound.File))
            {
                throw Validation(
                    $"Button sound '{sound.Id}' must use the .wav or .mp3 extension.",
                    manifestPath);
            }

            validated.Add(new LauncherThemeSound(
                sound.ProfileId,
                sound.ProfileLabel,
                sound.Id,
                sound.Label,
                sound.File));
        }

        return Array.AsReadOnly(validated.ToArray());
    }

    /// <summary>
    /// Walks the tree with an explicit stack and returns files only, as '/'-separated paths
    /// relative to the root. Directories still count toward the 4,096 entry limit and the
    /// case-collision check.
    /// </summary>
    private static FileInventory ReadDirectoryInventory(string packageRoot)
    {
        var files = new HashSet<string>(StringComparer.Ordinal);
        var inventoryPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var directories = new Stack<string>();
        directories.Push(packageRoot);
        int entryCount = 0;
        long totalBytes = 0;

        while (directories.Count > 0)
        {
            foreach (string entryPath in Directory.EnumerateFileSystemEntries(directories.Pop()))
            {
                entryCount++;
                if (entryCount > MaxArchiveEntryCount)
                {
                    throw Validation(
                        $"The installed theme exceeds the {MaxArchiveEntryCount} filesystem-entry limit.",
                        packageRoot);
                }

                FileAttributes attributes = File.GetAttributes(entryPath);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw Validation(
                        "Reparse points and symbolic links are not allowed in a theme package.",
                        entryPath);
                }

                // Converts to the manifest's '/' form so inventory paths compare directly with
                // manifest references.
                string relativePath = Path.GetRelativePath(packageRoot, entryPath)
                    .Replace(Path.DirectorySeparatorChar, '/');
                ValidateRelativePath(relativePath, entryPath);
                if (!inventoryPaths.Add(relativePath))
                {
                    throw Validation(
                        $"The theme contains duplicate or case-colliding path '{relativePath}'.",
                        entryPath);
                }

                if ((attributes & FileAttributes.Directory) != 0)
                {
                    directories.Push(entryPath);
                    continue;
                }

                _ = files.Add(relativePath);
                // Every file here, theme.json included, gets the 64 MiB limit; the 1 MiB manifest
                // limit is applied separately by LoadPackFromDirectory.
                long fileBytes = new FileInfo(entryPath).Length;
                if (fileBytes <= 0)
                {
                    throw Validation($"Theme file '{relativePath}' is empty.", entryPath);
                }

                if (fileBytes > MaxSingleFileBytes)
                {
                    throw Validation(
                        $"Theme file '{relativePath}' exceeds the {MaxSingleFileBytes} byte limit.",
                        entryPath);
                }

                try
                {
                    totalBytes = checked(totalBytes + fileBytes);
                }
                catch (OverflowException error)
                {
                    throw Validation(
                        "The installed theme's total size overflows the supported limit.",
                        packageRoot,
                        error);
                }

                if (totalBytes > MaxExpandedBytes)
                {
                    throw Validation(
                        $"The installed theme exceeds the {MaxExpandedBytes} byte total size limit.",
                        packageRoot);
                }
            }
        }

        return new FileInventory(files);
    }

    /// <summary>
    /// Parses with strict options and walks the whole tree, so a duplicate at any depth, including
    /// inside objects nested in arrays, is rejected; nesting beyond 32 is a parse error.
    /// </summary>
    private static void ValidateNoDuplicateJsonProperties(byte[] utf8Json, string manifestPath)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(
                utf8Json,
                new JsonDocumentOptions
                {
                    AllowTrailingCommas = false,
                    CommentHandling = JsonCommentHandling.Disallow,
                    MaxDepth = 32,
                });
            ValidateObjectProperties(document.RootElement, manifestPath);
        }
        catch (JsonException error)
        {
            throw Validation("theme.json is not valid supported JSON.", manifestPath, error);
        }
    }

    private static void ValidateObjectProperties(JsonElement element, string manifestPath)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                // Ordinal comparison, so 'id' and 'Id' are distinct names, matching the
                // case-sensitive serializer options.
                var names = new HashSet<string>(StringComparer.Ordinal);
                foreach (JsonProperty property in element.EnumerateObject())
                {
                    if (!names.Add(property.Name))
                    {
                        throw Validation(
                            $"theme.json contains duplicate property '{property.Name}'.",
                            manifestPath);
                    }

                    ValidateObjectProperties(property.Value, manifestPath);
                }

                break;
            // Scalars need no check and fall through.
            case JsonValueKind.Array:
                foreach (JsonElement item in element.EnumerateArray())
                {
                    ValidateObjectProperties(item, manifestPath);
                }

                break;
        }
    }

    private static void ValidateImageExtension(string relativePath, string sourcePath)
    {
        string extension = Path.GetExtension(relativePath);
        if (!string.Equals(extension, ".png", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(extension, ".jpg", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(extension, ".jpeg", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(extension, ".webp", StringComparison.OrdinalIgnoreCase))
        {
            throw Validation(
                $"Frame '{relativePath}' must use png, jpg, jpeg, or webp.",
                sourcePath);
        }
    }

    /// <summary>
    /// An absent video is allowed; ValidateManifest decides whether some other intro must exist.
    /// </summary>
    private static string? ValidateOptionalVideoPath(string? relativePath, string packageRoot, string manifestPath)
    {
        if (relativePath is null)
        {
            return null;
        }

        ValidateRelativePath(relativePath, packageRoot);
        if (relativePath == ManifestFileName)
        {
            throw Validation("launcherIntroVideo cannot reference theme.json.", manifestPath);
        }

        ValidateVideoExtension(relativePath, manifestPath);
        return relativePath;
    }

    /// <summary>
    /// Does not reject theme.json by name, but that name's extension fails the audio extension
    /// check anyway.
    /// </summary>
    private static string? ValidateAudioPath(string? relativePath, string packageRoot, string manifestPath)
    {
        if (relativePath is null)
        {
            return null;
        }

        ValidateRelativePath(relativePath, packageRoot);
        string extension = Path.GetExtension(relativePath).ToLowerInvariant();
        if (extension is not ".mp3" and not ".opus" and not ".m4a")
        {
            throw Validation(
                $"Theme audio '{relativePath}' must use the .mp3, .opus, or .m4a extension.",
                manifestPath);
        }

        return relativePath;
    }

    private static IReadOnlyList<string> ValidateAudioTracks(
        List<string>? tracks,
        string packageRoot,
        string manifestPath)
    {
        if (tracks is null)
        {
            return [];
        }

        // Caps the list at 16 tracks; a null element maps to null from ValidateAudioPath and hits
        // the throw expression.
        if (tracks.Count > 16)
        {
            throw Validation(
                "gameLaunchAudioTracks must contain no more than 16 tracks.",
                manifestPath);
        }

        // Order is kept; duplicate tracks are caught later by LoadPackFromDirectory's reference
        // set.
        return tracks
            .Select(track => ValidateAudioPath(track, packageRoot, manifestPath)
                ?? throw Validation("gameLaunchAudioTracks cannot contain empty paths.", manifestPath))
            .ToArray();
    }

    private static void ValidateVideoExtension(string relativePath, string sourcePath)
    {
        if (!string.Equals(
                Path.GetExtension(relativePath),
                ".mp4",
                StringComparison.OrdinalIgnoreCase))
        {
            throw Validation(
                $"launcherIntroVideo '{relativePath}' must use the .mp4 extension.",
                sourcePath);
        }
    }

    private static bool IsSoundExtension(string relativePath)
    {
        string extension = Path.GetExtension(relativePath).ToLowerInvariant();
        return extension is ".wav" or ".mp3";
    }

    /// <summary>
    /// Accepts a file whose first 12 bytes form a RIFF or RF64 header with WAVE at offset 8, or
    /// whose start looks like MP3 data. Neither test depends on which of the two allowed extensions
    /// the file has.
    /// </summary>
    private static void ValidateSoundFile(string fullPath, string relativePath)
    {
        if (!IsSoundExtension(relativePath))
        {
            throw Validation(
                $"Button sound '{relativePath}' must use the .wav or .mp3 extension.",
                fullPath);
        }

        using var stream = new FileStream(
            fullPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read);
        Span<byte> header = stackalloc byte[12];
        // A single Read may return fewer than 12 bytes; each test below first requires enough
        // bytes for its comparison.
        int bytesRead = stream.Read(header);
        bool wave = bytesRead >= 12
            && (header[..4].SequenceEqual("RIFF"u8)
                || header[..4].SequenceEqual("RF64"u8))
            && header[8..12].SequenceEqual("WAVE"u8);
        // MP3 is recognised by an ID3 tag or a frame sync: 0xFF followed by a byte with its top
        // three bits set, such as 0xFF 0xFB.
        bool mp3 = bytesRead >= 3 && header[..3].SequenceEqual("ID3"u8)
            || bytesRead >= 2 && header[0] == 0xFF && (header[1] & 0xE0) == 0xE0;
        if (!wave && !mp3)
        {
            throw Validation(
                $"Button sound '{relativePath}' is neither a WAVE file nor an MP3 stream.",
                fullPath);
        }
    }

    private static void ValidateWaveFile(string fullPath, string relativePath)
    {
        using var stream = new FileStream(
            fullPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read);
        Span<byte> header = stackalloc byte[12];
        int bytesRead = stream.Read(header);
        if (bytesRead < header.Length
            || (!header[..4].SequenceEqual("RIFF"u8)
                && !header[..4].SequenceEqual("RF64"u8))
            || !header[8..12].SequenceEqual("WAVE"u8))
        {
            throw Validation(
                $"Button sound '{relativePath}' is not a RIFF/RF64 WAVE file.",
                fullPath);
        }
    }

    /// <summary>
    /// Shared rule for archive, inventory and manifest paths. Besides roots and '..', it refuses
    /// segments that Windows would alter or reserve: a trailing space or dot, device names and
    /// reserved punctuation. The ':' test also blocks drive prefixes and alternate data streams.
    /// </summary>
    private static void ValidateRelativePath(string relativePath, string sourcePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath)
            || relativePath.Length > MaxPathLength
            || relativePath.Contains('\\')
            || relativePath.StartsWith("/", StringComparison.Ordinal)
            || Path.IsPathRooted(relativePath)
            || relativePath.Contains(':'))
        {
            throw Validation(
                $"Resource path '{relativePath}' must be a safe relative path using '/' separators.",
                sourcePath);
        }

        string[] segments = relativePath.Split('/');
        foreach (string segment in segments)
        {
            if (segment.Length == 0
                || segment.Length > MaxPathSegmentLength
                || segment is "." or ".."
                || segment.EndsWith(' ')
                || segment.EndsWith('.')
                || IsReservedWindowsDeviceName(segment))
            {
                throw Validation(
                    $"Resource path '{relativePath}' contains an unsafe path segment.",
                    sourcePath);
            }

            foreach (char character in segment)
            {
                // Path.GetInvalidFileNameChars differs by platform, so the explicit characters
                // keep the rule the same on Unix as on Windows.
                if (char.IsControl(character)
                    || Path.GetInvalidFileNameChars().Contains(character)
                    || character is '"' or '*' or '<' or '>' or '?' or '|')
                {
                    throw Validation(
                        $"Resource path '{relativePath}' contains an invalid filename character.",
                        sourcePath);
                }
            }
        }
    }

    /// <summary>
    /// Resolves relativePath under rootPath and throws unless the result lies strictly inside; the
    /// root itself does not count. Comparing against the root plus a separator stops a sibling such
    /// as '/themes2' from matching '/themes'.
    /// </summary>
    private static string GetContainedPath(string rootPath, string relativePath)
    {
        string root = Path.GetFullPath(rootPath);
        string rootWithSeparator = Path.EndsInDirectorySeparator(root)
            ? root
            : root + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(
            root,
            relativePath.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
        {
            throw Validation(
                $"Resource path '{relativePath}' escapes its package directory.",
                rootPath);
        }

        return full;
    }

    private static bool IsReservedWindowsDeviceName(string segment)
    {
        // Compares only the part before the first dot, so 'con.png' and 'COM1.txt' are reserved
        // too; COM0 and LPT0 are not.
        string device = segment.Split('.', 2)[0];
        if (device.Equals("CON", StringComparison.OrdinalIgnoreCase)
            || device.Equals("PRN", StringComparison.OrdinalIgnoreCase)
            || device.Equals("AUX", StringComparison.OrdinalIgnoreCase)
            || device.Equals("NUL", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return device.Length == 4
            && (device.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                || device.StartsWith("LPT", StringComparison.OrdinalIgnoreCase))
            && device[3] is >= '1' and <= '9';
    }

    /// <summary>
    /// For example, 'vi-classic' passes, while '-vi', 'vi-', 'vi--x' and 'Vi' fail.
    /// </summary>
    private static bool IsAsciiSlug(string value, int maxLength)
    {
        if (string.IsNullOrEmpty(value) || value.Length > maxLength
            || value[0] == '-' || value[^1] == '-')
        {
            return false;
        }

        bool previousHyphen = false;
        foreach (char character in value)
        {
            bool isHyphen = character == '-';
            bool isAllowed = character is >= 'a' and <= 'z' or >= '0' and <= '9' or '-';
            if (!isAllowed || (isHyphen && previousHyphen))
            {
                return false;
            }

            previousHyphen = isHyphen;
        }

        return true;
    }

    /// <summary>
    /// Whitespace-only text is rejected, but spaces around other text are kept.
    /// </summary>
    private static bool IsDisplayText(string value, int maxLength)
    {
        return !string.IsNullOrWhiteSpace(value)
            && value.Length <= maxLength
            && !value.Any(char.IsControl);
    }

    /// <summary>
    /// Either hex case is accepted, e.g. '#1a2B3c'; shorthand '#abc' and forms with alpha fail the
    /// length check.
    /// </summary>
    private static bool IsRgbHexColor(string value)
    {
        if (value.Length != 7 || value[0] != '#')
        {
            return false;
        }

        for (int index = 1; index < value.Length; index++)
        {
            char character = value[index];
            bool isHex = character is >= '0' and <= '9'
                or >= 'A' and <= 'F'
                or >= 'a' and <= 'f';
            if (!isHex)
            {
                return false;
            }
        }

        return true;
    }
}
