/*
 * Reads and checks a theme archive and a theme directory. PreflightArchive inspects the ZIP
 * central directory without extracting anything, enforcing path, type, count and size limits and
 * recording each entry's normalized path. ExtractArchiveAsync then writes those entries into a
 * staging directory while recounting real bytes, so declared lengths are never trusted alone.
 * LoadPackFromDirectory serves both a freshly staged package and an installed one: it inventories
 * the files on disk, parses theme.json and runs it through ValidateManifest, and requires the
 * files on disk to equal exactly the files the manifest references. ValidateManifest also decides
 * whether a package uses a layered scene timeline, and if so it promotes legacy media from
 * optionalFiles into the playback fields.
 */
using System.Text.Json;

namespace LauncherVI;

internal sealed partial class LauncherThemePackStore
{
    /// <summary>
    /// Returns entries in archive order; this list is both the extraction plan and the input to the
    /// free-space estimate, so an entry missing from it is never written.
    /// </summary>
    private static IReadOnlyList<ValidatedArchiveEntry> PreflightArchive(
        System.IO.Compression.ZipArchive archive,
        string archivePath)
    {
        // The count includes directory entries, so the 4,096 limit covers all entries while the
        // 2,048 MaxFileCount applies to files only.
        if (archive.Entries.Count == 0 || archive.Entries.Count > MaxArchiveEntryCount)
        {
            throw Validation(
                $"The archive must contain between 1 and {MaxArchiveEntryCount} entries.",
                archivePath);
        }

        var preflightedEntries = new List<ValidatedArchiveEntry>(archive.Entries.Count);
        // Case-insensitive, so 'a.png' and 'A.PNG' collide here, as they would on a
        // case-insensitive filesystem where both land on the same file.
        var normalizedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Holds file paths only, for the file-versus-directory conflict check after the loop.
        var filePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int fileCount = 0;
        long expandedSize = 0;
        bool hasManifest = false;

        foreach (System.IO.Compression.ZipArchiveEntry entry in archive.Entries)
        {
            if (!TryNormalizeArchiveEntryPath(
                    entry.FullName,
                    out string relativePath,
                    out bool isDirectory))
            {
                throw Validation(
                    $"Unsafe or unsupported archive path '{entry.FullName}'.",
                    archivePath);
            }

            // Runs on the normalized path, so a directory's trailing '/' is already gone and the
            // segment rules apply to both kinds of entry.
            ValidateRelativePath(relativePath, archivePath);
            if (!normalizedPaths.Add(relativePath))
            {
                throw Validation(
                    $"The archive contains duplicate or case-colliding path '{relativePath}'.",
                    archivePath);
            }

            ValidateArchiveEntryType(entry, isDirectory, archivePath);

            if (isDirectory)
            {
                // Checks the declared length only; extraction never opens directory entries, so
                // data here would otherwise be silently dropped.
                if (entry.Length != 0)
                {
                    throw Validation(
                        $"Directory entry '{relativePath}' contains data.",
                        archivePath);
                }

                preflightedEntries.Add(new ValidatedArchiveEntry(entry, relativePath, IsDirectory: true));
                continue;
            }

            fileCount++;
            if (fileCount > MaxFileCount)
            {
                throw Validation(
                    $"The archive exceeds the {MaxFileCount} file limit.",
                    archivePath);
            }

            // Zero-length files are refused, matching the on-disk inventory, which also rejects
            // empty files.
            if (entry.Length <= 0)
            {
                throw Validation(
                    $"File '{relativePath}' is empty.",
                    archivePath);
            }

            // theme.json gets the 1 MiB manifest limit and every other file the 64 MiB single-file
            // limit; the comparison is ordinal and exact, so only a root-level 'theme.json' counts
            // as the manifest.
            long maxFileBytes = relativePath == ManifestFileName
                ? MaxManifestBytes
                : MaxSingleFileBytes;
            if (entry.Length > maxFileBytes)
            {
                throw Validation(
                    $"File '{relativePath}' exceeds its {maxFileBytes} byte limit.",
                    archivePath);
            }

            try
            {
                // Declared lengths are summed before anything is written; for example, 10 files of
                // 60 MiB reach 600 MiB and fail the 512 MiB total here.
                expandedSize = checked(expandedSize + entry.Length);
            }
            catch (OverflowException error)
            {
                throw Validation(
                    "The archive's expanded size overflows the supported limit.",
                    archivePath,
                    error);
            }

            if (expandedSize > MaxExpandedBytes)
            {
                throw Validation(
                    $"The archive exceeds the {MaxExpandedBytes} byte total expanded-size limit.",
                    archivePath);
            }

            // Only the exact root path sets the flag; a nested 'sub/theme.json' is an ordinary
            // file and is later rejected as unreferenced.
            if (relativePath == ManifestFileName)
            {
                hasManifest = true;
            }

            filePaths.Add(relativePath);
            preflightedEntries.Add(new ValidatedArchiveEntry(entry, relativePath, IsDirectory: false));
        }

        if (!hasManifest)
        {
            throw Validation("The archive must contain a root-level theme.json file.", archivePath);
        }

        // Walks every '/'-separated prefix of every path: for 'a/b/c.png' it checks 'a' and 'a/b'.
        // If either is also a file entry, one name would have to be both a file and a directory,
        // so the archive is refused here rather than failing mid-extraction.
        foreach (ValidatedArchiveEntry item in preflightedEntries)
        {
            int separator = item.RelativePath.IndexOf('/');
            while (separator >= 0)
            {
                string parent = item.RelativePath[..separator];
                if (filePaths.Contains(parent))
                {
                    throw Validation(
                        $"File path '{parent}' is also used as a directory.",
                        archivePath);
                }

                separator = item.RelativePath.IndexOf('/', separator + 1);
            }
        }

        return preflightedEntries.AsReadOnly();
    }

    /// <summary>
    /// Only strips a directory marker; segment rules are left to ValidateRelativePath. Backslashes
    /// are rejected rather than translated, so Windows-style archive names never reach the
    /// filesystem.
    /// </summary>
    private static bool TryNormalizeArchiveEntryPath(
        string archivePath,
        out string relativePath,
        out bool isDirectory)
    {
        relativePath = string.Empty;
        isDirectory = false;
        if (string.IsNullOrEmpty(archivePath) || archivePath.Contains('\\'))
        {
            return false;
        }

        isDirectory = archivePath.EndsWith("/", StringComparison.Ordinal);
        string normalized = isDirectory ? archivePath[..^1] : archivePath;
        // Rejects a lone '/' and names such as 'dir//', which would leave an empty final segment.
        if (normalized.Length == 0 || normalized.EndsWith("/", StringComparison.Ordinal))
        {
            return false;
        }

        relativePath = normalized;
        return true;
    }

    private static void ValidateArchiveEntryType(
        System.IO.Compression.ZipArchiveEntry entry,
        bool isDirectory,
        string archivePath)
    {
        // ExternalAttributes carries DOS attributes in the low 16 bits and, for archives written
        // on Unix, the file mode in the high 16 bits.
        uint attributes = unchecked((uint)entry.ExternalAttributes);
        const uint reparsePoint = 0x0400;
        if ((attributes & reparsePoint) != 0)
        {
            throw Validation(
                $"Reparse-point entry '{entry.FullName}' is not allowed.",
                archivePath);
        }

        // Masks the file-type bits of the Unix mode; 0 means no Unix mode was recorded and is
        // accepted, as are plain directories and regular files.
        uint unixFileMode = (attributes >> 16) & 0xF000;
        const uint unixDirectory = 0x4000;
        const uint unixRegularFile = 0x8000;
        const uint unixSymbolicLink = 0xA000;
        if (unixFileMode == unixSymbolicLink)
        {
            throw Validation(
                $"Symbolic-link entry '{entry.FullName}' is not allowed.",
                archivePath);
        }

        if (unixFileMode is not (0 or unixDirectory or unixRegularFile))
        {
            throw Validation(
                $"Special filesystem entry '{entry.FullName}' is not allowed.",
                archivePath);
        }

        // When a Unix type is present it must agree with the trailing-slash form of the name, so a
        // directory cannot pose as a file or the reverse.
        if ((unixFileMode == unixDirectory && !isDirectory)
            || (unixFileMode == unixRegularFile && isDirectory))
        {
            throw Validation(
                $"Entry type does not match archive path '{entry.FullName}'.",
                archivePath);
        }

        // The 0x10 bit, reported here as a directory attribute, is an error only on a file-named
        // entry; its absence on a directory entry is tolerated.
        if ((attributes & 0x10) != 0 && !isDirectory)
        {
            throw Validation(
                $"Directory attributes do not match archive path '{entry.FullName}'.",
                archivePath);
        }
    }

    /// <summary>
    /// Expects an empty staging directory and the entries from PreflightArchive; a failure partway
    /// leaves partial files, which the caller's finally block removes with the staging tree.
    /// </summary>
    private static async Task ExtractArchiveAsync(
        IReadOnlyList<ValidatedArchiveEntry> entries,
        string stagingPath,
        CancellationToken cancellationToken)
    {
        long extractedBytes = 0;
        foreach (ValidatedArchiveEntry item in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Re-resolves each path against the staging root and throws if it lands outside, a
            // second containment check after preflight.
            string destinationPath = GetContainedPath(stagingPath, item.RelativePath);

            if (item.IsDirectory)
            {
                Directory.CreateDirectory(destinationPath);
                continue;
            }

            string parentDirectory = Path.GetDirectoryName(destinationPath)
                ?? throw Validation(
                    $"Invalid destination for '{item.RelativePath}'.",
                    item.RelativePath);
            Directory.CreateDirectory(parentDirectory);

            await using Stream input = item.Entry.Open();
            // CreateNew makes the open fail if the target already exists instead of overwriting
            // it.
            await using var output = new FileStream(
                destinationPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 81920,
                useAsync: true);

            byte[] buffer = new byte[81920];
            long maxFileBytes = item.RelativePath == ManifestFileName
                ? MaxManifestBytes
                : MaxSingleFileBytes;
            long fileBytes = 0;
            while (true)
            {
                int bytesRead = await input
                    .ReadAsync(buffer.AsMemory(), cancellationToken)
                    .ConfigureAwait(false);
                if (bytesRead == 0)
                {
                    break;
                }

                // Limits apply to bytes actually decompressed and are checked before each write,
                // so the chunk that pushes a file past its limit or the 512 MiB total is never
                // written.
                fileBytes += bytesRead;
                extractedBytes += bytesRead;
                if (fileBytes > maxFileBytes || extractedBytes > MaxExpandedBytes)
                {
                    throw Validation(
                        "The archive expanded beyond its declared size limits.",
                        item.RelativePath);
                }

                await output
                    .WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken)
                    .ConfigureAwait(false);
            }

            // Catches a stream that ends short of its declared length; together with the loop this
            // makes the real size equal the declared size that the space estimate used.
            if (fileBytes != item.Entry.Length)
            {
                throw Validation(
                    $"Extracted length does not match the archive directory for '{item.RelativePath}'.",
                    item.RelativePath);
            }
        }
    }

    /// <summary>
    /// expectedDirectoryId is the directory name for installed packs, which must equal the manifest
    /// id; it is null for staging, whose random name carries no id.
    /// </summary>
    private static LauncherThemePack LoadPackFromDirectory(string packageRoot, string? expectedDirectoryId)
    {
        FileAttributes rootAttributes = File.GetAttributes(packageRoot);
        EnsureOrdinaryDirectory(
            packageRoot,
            rootAttributes,
            "A theme package root must be a normal directory.");

        // The inventory also rejects reparse points, empty or oversized files and case collisions,
        // so the set comparisons below run against a vetted listing.
        FileInventory inventory = ReadDirectoryInventory(packageRoot);
        string manifestPath = GetContainedPath(packageRoot, ManifestFileName);
        if (!inventory.Files.Contains(ManifestFileName))
        {
            throw Validation("The theme package is missing its root theme.json file.", packageRoot);
        }

        // Checked again on disk because installed packs never passed archive preflight.
        var manifestInfo = new FileInfo(manifestPath);
        if (manifestInfo.Length <= 0 || manifestInfo.Length > MaxManifestBytes)
        {
            throw Validation(
                $"theme.json must be between 1 and {MaxManifestBytes} bytes.",
                manifestPath);
        }

        LauncherThemeManifest manifest;
        try
        {
            byte[] utf8Json = File.ReadAllBytes(manifestPath);
            // Duplicate keys are rejected by a separate pass over the raw bytes before the typed
            // deserialization runs.
            ValidateNoDuplicateJsonProperties(utf8Json, manifestPath);
            manifest = JsonSerializer.Deserialize<LauncherThemeManifest>(
                    utf8Json,
                    ManifestJsonOptions)
                ?? throw Validation("theme.json must contain a JSON object.", manifestPath);
        }
        catch (JsonException error)
        {
            // Parse failures and serializer errors, such as a property unknown to the manifest
            // type, which ManifestJsonOptions disallows, both surface as this one validation
            // error.
            throw Validation("theme.json is not valid supported JSON.", manifestPath, error);
        }

        ValidatedManifest validated = ValidateManifest(manifest, packageRoot, manifestPath);
        if (expectedDirectoryId is not null
            && !string.Equals(expectedDirectoryId, validated.Id, StringComparison.Ordinal))
        {
            throw Validation(
                "The installed directory name must exactly match the manifest ID.",
                packageRoot);
        }

        // Builds the set of every file the manifest points at. Frames and button sounds may share
        // files, so their Add results are ignored; the fields after them must be unique, so a
        // failed Add there throws.
        var referencedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ManifestFileName };
        foreach (string frame in validated.LauncherIntroFrames)
        {
            _ = referencedFiles.Add(frame);
        }

        foreach (string frame in validated.GameLaunchIntroFrames)
        {
            _ = referencedFiles.Add(frame);
        }

        foreach (string frame in validated.GameLaunchLoopFrames)
        {
            _ = referencedFiles.Add(frame);
        }

        foreach (LauncherThemeSound sound in validated.ButtonSounds)
        {
            _ = referencedFiles.Add(sound.RelativePath);
        }

        // Video and audio are added after frames and sounds, so reusing a frame image as the intro
        // video, for example, is caught here.
        if (validated.LauncherIntroVideo is { } referencedVideo
            && !referencedFiles.Add(referencedVideo))
        {
            throw Validation(
                $"launcherIntroVideo entry '{referencedVideo}' is already referenced by another playback field.",
                manifestPath);
        }

        if (validated.LauncherIntroAudio is { } referencedAudio
            && !referencedFiles.Add(referencedAudio))
        {
            throw Validation(
                $"launcherIntroAudio entry '{referencedAudio}' is already referenced by another playback field.",
                manifestPath);
        }

        foreach (string track in validated.GameLaunchAudioTracks)
        {
            if (!referencedFiles.Add(track))
            {
                throw Validation(
                    $"gameLaunchAudioTracks entry '{track}' is already referenced by another playback or sound field.",
                    manifestPath);
            }
        }

        foreach (string optionalFile in validated.OptionalFiles)
        {
            if (!referencedFiles.Add(optionalFile))
            {
                throw Validation(
                    $"optionalFiles entry '{optionalFile}' is already referenced by a playback or sound field.",
                    manifestPath);
            }
        }

        // Two-way match: each reference must exist, and the next loop forbids any file that
        // nothing references. referencedFiles ignores case while inventory.Files is ordinal, so a
        // reference whose case differs from the name on disk fails this existence check.
        foreach (string referencedFile in referencedFiles)
        {
            if (!inventory.Files.Contains(referencedFile))
            {
                throw Validation($"Referenced resource '{referencedFile}' is missing.", packageRoot);
            }
        }

        foreach (string actualFile in inventory.Files)
        {
            if (!referencedFiles.Contains(actualFile))
            {
                throw Validation(
                    $"Unreferenced file '{actualFile}' is not allowed in a theme package.",
                    packageRoot);
            }
        }

        if (validated.LauncherIntroVideo is not null)
        {
            ValidateVideoExtension(validated.LauncherIntroVideo, packageRoot);
        }

        foreach (string frame in validated.LauncherIntroFrames
                     .Concat(validated.GameLaunchIntroFrames)
                     .Concat(validated.GameLaunchLoopFrames))
        {
            ValidateImageExtension(frame, packageRoot);
        }

        // Button sounds get a content check on their first bytes, not only on the extension.
        foreach (LauncherThemeSound sound in validated.ButtonSounds)
        {
            ValidateSoundFile(
                GetContainedPath(packageRoot, sound.RelativePath),
                sound.RelativePath);
        }

        // DisplayName passes through GetThemeDisplayName, so the returned name may differ from the
        // manifest's own.
        return new LauncherThemePack(
            id: validated.Id,
            displayName: GetThemeDisplayName(validated),
            gameVariant: validated.GameVariant,
            danmakuColorId: validated.DanmakuColorId,
            danmakuAccent: validated.DanmakuAccent,
            loadingTextLayout: validated.LoadingTextLayout,
            frameDurationMilliseconds: validated.FrameDurationMilliseconds,
            launcherIntroVideo: validated.LauncherIntroVideo,
            launcherIntroAudio: validated.LauncherIntroAudio,
            gameLaunchAudioTracks: validated.GameLaunchAudioTracks,
            launcherIntroFrames: validated.LauncherIntroFrames,
            optionalFiles: validated.OptionalFiles,
            gameLaunchIntroFrames: validated.GameLaunchIntroFrames,
            gameLaunchLoopFrames: validated.GameLaunchLoopFrames,
            buttonSounds: validated.ButtonSounds,
            rootPath: Path.GetFullPath(packageRoot));
    }

    /// <summary>
    /// Only an exact match of id, variant and manifest display name among the six built-in triples
    /// yields a shorter label; any other pack keeps its own display name, including a pack that
    /// reuses a built-in id under a different name.
    /// </summary>
    private static string GetThemeDisplayName(ValidatedManifest pack) =>
        (pack.Id, pack.GameVariant, pack.DisplayName) switch
        {
            ("iv-classic", "iv", "GTA IV Classic") => "GTA IV",
            ("ol-classic", "ol", "GTA Online Classic") => "GTA Online",
            ("v-classic", "v", "GTA V Classic") => "GTA V",
            ("v-new-classic", "v-new", "GTA V New Classic") => "GTA V Enhanced",
            ("vi-classic", "vi", "GTA VI Classic") => "GTA VI",
            ("v-legacy-classic", "v-legacy", "GTA V Legacy Classic") => "GTA V Legacy",
            _ => pack.DisplayName,
        };

    /// <summary>
    /// Checks scalar fields first, then resolves the scene mode, which relaxes the intro and
    /// loop-frame requirements. Only files whose existence picks the mode are probed on disk here;
    /// all other references are confirmed by LoadPackFromDirectory's inventory comparison.
    /// </summary>
    private static ValidatedManifest ValidateManifest(
        LauncherThemeManifest manifest,
        string packageRoot,
        string manifestPath)
    {
        if (manifest.SchemaVersion != 1)
        {
            throw Validation("schemaVersion must be 1.", manifestPath);
        }

        if (!IsAsciiSlug(manifest.Id, 64))
        {
            throw Validation(
                "id must be a lowercase ASCII slug containing letters, digits, and single hyphens.",
                manifestPath);
        }

        if (!IsDisplayText(manifest.DisplayName, MaxButtonSounds))
        {
            throw Validation(
                "displayName must be non-empty, at most 128 characters, and contain no control characters.",
                manifestPath);
        }

        if (manifest.GameVariant is null || !SupportedGameVariants.Contains(manifest.GameVariant))
        {
            throw Validation(
                "gameVariant must be one of iv, v, v-legacy, v-new, ol, or vi.",
                manifestPath);
        }

        if (manifest.DanmakuColorId is not null && !IsAsciiSlug(manifest.DanmakuColorId, 64))
        {
            throw Validation("danmakuColorId, when present, must be a lowercase ASCII slug.", manifestPath);
        }

        if (manifest.DanmakuAccent is not null && !IsRgbHexColor(manifest.DanmakuAccent))
        {
            throw Validation("danmakuAccent, when present, must use the #RRGGBB format.", manifestPath);
        }

        // Inclusive range of 16 to 10,000 ms.
        if (manifest.FrameDurationMilliseconds < MinFrameDurationMilliseconds
            || manifest.FrameDurationMilliseconds > MaxFrameDurationMilliseconds)
        {
            throw Validation(
                $"frameDurationMilliseconds must be between {MinFrameDurationMilliseconds} and {MaxFrameDurationMilliseconds}.",
                manifestPath);
        }

        // Case-sensitive: 'iv' or 'Vi' fail, and a missing property (null) also falls through to
        // the throw.
        LauncherThemeLoadingTextLayout loadingTextLayout = manifest.LoadingTextLayout switch
        {
            "IV" => LauncherThemeLoadingTextLayout.Iv,
            "V" => LauncherThemeLoadingTextLayout.V,
            "VI" => LauncherThemeLoadingTextLayout.Vi,
            _ => throw Validation("loadingTextLayout must be IV, V, or VI.", manifestPath),
        };

        IReadOnlyList<string> optionalFiles = ValidateOptionalFiles(
            manifest.OptionalFiles,
            packageRoot,
            manifestPath);

        // A vi package containing media/scenes-v2/index.json takes the Scaleform form, and its
        // index is then fully validated. For other variants the timeline file comes from
        // TryGetLayeredSceneManifest, and the package counts as layered only if that file exists.
        // Existence is probed before the inventory cross-check, which is why each form also
        // requires the file to be listed in optionalFiles.
        bool viScaleformPackage = manifest.GameVariant == "vi"
            && File.Exists(Path.Combine(packageRoot, "media", "scenes-v2", "index.json"));
        string? layeredSceneManifest = null;
        bool hasLayeredSceneManifest = viScaleformPackage;
        if (!hasLayeredSceneManifest
            && TryGetLayeredSceneManifest(manifest.GameVariant, out layeredSceneManifest))
        {
            hasLayeredSceneManifest = File.Exists(Path.Combine(
                packageRoot,
                layeredSceneManifest.Replace('/', Path.DirectorySeparatorChar)));
        }

        if (viScaleformPackage)
        {
            ValidateViScaleformPackage(packageRoot, optionalFiles, manifestPath);
        }
        else if (hasLayeredSceneManifest)
        {
            // The null-forgiving operator holds because, on this branch, hasLayeredSceneManifest
            // can only be true after TryGetLayeredSceneManifest returned a path.
            ValidateLayeredScenePackage(optionalFiles, layeredSceneManifest!, manifestPath);
            if (manifest.GameVariant is "iv" or "v" or "v-legacy")
            {
                ValidateLayeredSceneAssetDirectory(
                    optionalFiles,
                    manifest.GameVariant,
                    manifestPath);
            }
        }

        IReadOnlyList<string> launcherIntroFrames = ValidateFrameList(
            manifest.LauncherIntroFrames ?? [],
            "launcherIntroFrames",
            packageRoot,
            allowEmpty: true);
        string? launcherIntroVideo = ValidateOptionalVideoPath(
            manifest.LauncherIntroVideo,
            packageRoot,
            manifestPath);
        string? launcherIntroAudio = ValidateAudioPath(
            manifest.LauncherIntroAudio,
            packageRoot,
            manifestPath);
        // Checked before legacy promotion; promotion never sets both, since it fills audio only
        // for iv, which has no legacy video path.
        if (launcherIntroVideo is not null && launcherIntroAudio is not null)
        {
            throw Validation(
                "launcherIntroAudio cannot be combined with launcherIntroVideo (which carries its own audio).",
                manifestPath);
        }

        IReadOnlyList<string> gameLaunchAudioTracks = ValidateAudioTracks(
            manifest.GameLaunchAudioTracks,
            packageRoot,
            manifestPath);

        // Layered packages may keep their media only in optionalFiles. Where the manifest leaves
        // intro and launch audio unset, fixed per-variant paths are promoted from optionalFiles
        // into those fields. Promoted paths are then removed from optionalFiles so each file is
        // referenced once and LoadPackFromDirectory's duplicate check passes.
        if (hasLayeredSceneManifest)
        {
            var legacyFiles = new HashSet<string>(optionalFiles, StringComparer.OrdinalIgnoreCase);
            var promotedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Returns the path only if optionalFiles lists it (case-insensitively) and records it
            // for removal; otherwise returns null, so a missing legacy file just leaves the field
            // empty.
            string? LegacyPath(string? relativePath)
            {
                if (relativePath is null || !legacyFiles.Contains(relativePath))
                {
                    return null;
                }

                promotedFiles.Add(relativePath);
                return relativePath;
            }

            // The intro is promoted only when no intro of any kind was given; for example, a v
            // package listing media/intro-rockstar.mp4 in optionalFiles gets it as
            // launcherIntroVideo.
            if (launcherIntroVideo is null
                && launcherIntroAudio is null
                && launcherIntroFrames.Count == 0)
            {
                string? introPath = manifest.GameVariant switch
                {
                    "v" or "v-legacy" or "v-new" or "ol" => "media/intro-rockstar.mp4",
                    "vi" => "media/intro-boot.mp4",
                    _ => null,
                };
                launcherIntroVideo = LegacyPath(introPath);
                if (manifest.GameVariant == "iv")
                {
                    launcherIntroAudio = LegacyPath("media/audio/logos.mp3");
                }
            }

            // Distinguishes an absent property from an explicit empty array: [] disables
            // promotion, null does not. For vi, only the bgm files present in optionalFiles are
            // kept, in the listed order.
            if (manifest.GameLaunchAudioTracks is null)
            {
                string[] legacyTracks = manifest.GameVariant switch
                {
                    "iv" => ["media/audio/loading.mp3"],
                    "vi" => ["media/bgm-a.opus", "media/bgm-b.opus", "media/bgm-c.opus", "media/bgm-d.opus"],
                    _ => ["media/td-loading-music.mp3"],
                };
                gameLaunchAudioTracks = legacyTracks.Select(LegacyPath).OfType<string>().ToArray();
            }

            if (promotedFiles.Count > 0)
            {
                optionalFiles = Array.AsReadOnly(
                    optionalFiles.Where(path => !promotedFiles.Contains(path)).ToArray());
            }
        }

        // Layered packages need no intro here, since the scene timeline takes its place.
        if (launcherIntroFrames.Count == 0
            && launcherIntroVideo is null
            && !hasLayeredSceneManifest)
        {
            throw Validation(
                "A launcher intro video, launcher intro frames, or a supported layered scene timeline must be provided.",
                manifestPath);
        }

        IReadOnlyList<string> gameLaunchIntroFrames = ValidateFrameList(
            manifest.GameLaunchIntroFrames ?? [],
            "gameLaunchIntroFrames",
            packageRoot,
            allowEmpty: true);
        // Loop frames may be empty only for layered packages.
        IReadOnlyList<string> gameLaunchLoopFrames = ValidateFrameList(
            manifest.GameLaunchLoopFrames ?? [],
            "gameLaunchLoopFrames",
            packageRoot,
            allowEmpty: hasLayeredSceneManifest);
        if (gameLaunchLoopFrames.Count == 0 && !hasLayeredSceneManifest)
        {
            throw Validation(
                "gameLaunchLoopFrames must contain at least one frame unless the theme includes a supported layered scene timeline.",
                manifestPath);
        }

        IReadOnlyList<LauncherThemeSound> buttonSounds = ValidateSounds(
            manifest.ButtonSounds,
            packageRoot,
            manifestPath);

        return new ValidatedManifest(
            Id: manifest.Id,
            DisplayName: manifest.DisplayName,
            GameVariant: manifest.GameVariant,
            DanmakuColorId: manifest.DanmakuColorId,
            DanmakuAccent: manifest.DanmakuAccent,
            LoadingTextLayout: loadingTextLayout,
            FrameDurationMilliseconds: manifest.FrameDurationMilliseconds,
            LauncherIntroVideo: launcherIntroVideo,
            LauncherIntroAudio: launcherIntroAudio,
            GameLaunchAudioTracks: gameLaunchAudioTracks,
            LauncherIntroFrames: launcherIntroFrames,
            OptionalFiles: optionalFiles,
            GameLaunchIntroFrames: gameLaunchIntroFrames,
            GameLaunchLoopFrames: gameLaunchLoopFrames,
            ButtonSounds: buttonSounds);
    }

    /// <summary>
    /// Pairs an archive entry with its normalized path; RelativePath never ends in '/'.
    /// </summary>
    private sealed record ValidatedArchiveEntry(
        System.IO.Compression.ZipArchiveEntry Entry,
        string RelativePath,
        bool IsDirectory);

    /// <summary>
    /// Ordinal set of '/'-separated file paths relative to the package root; directories are not
    /// included.
    /// </summary>
    private sealed record FileInventory(HashSet<string> Files);

    /// <summary>
    /// Manifest after validation and legacy promotion, with every list held as a read-only array.
    /// </summary>
    private sealed record ValidatedManifest(
        string Id,
        string DisplayName,
        string GameVariant,
        string? DanmakuColorId,
        string? DanmakuAccent,
        LauncherThemeLoadingTextLayout LoadingTextLayout,
        int FrameDurationMilliseconds,
        string? LauncherIntroVideo,
        string? LauncherIntroAudio,
        IReadOnlyList<string> GameLaunchAudioTracks,
        IReadOnlyList<string> LauncherIntroFrames,
        IReadOnlyList<string> OptionalFiles,
        IReadOnlyList<string> GameLaunchIntroFrames,
        IReadOnlyList<string> GameLaunchLoopFrames,
        IReadOnlyList<LauncherThemeSound> ButtonSounds);
}
