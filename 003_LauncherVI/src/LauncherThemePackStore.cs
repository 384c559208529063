/*
 * Entry points of the theme store for listing, uninstalling and installing theme packages. The
 * store is one root directory, taken from LAUNCHER_THEME_DIR or the per-user local application
 * data folder. Installation runs in a fixed order: check the archive file, preflight its entries,
 * make sure the store root is a real directory, and estimate free space. It then extracts into a
 * fresh '.staging-' child of the root, validates the staged tree as a pack, and renames it to its
 * id. The finally block removes the staging directory unless the rename succeeded. Because staging
 * lives inside the root, the final step is a rename within one directory, and LoadInstalled skips
 * any staging directory left behind.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LauncherVI;

/// <summary>
/// Owns the launcher-managed theme directory and installs uniquely named
/// <c>.vitheme</c> (ZIP format) packages.
///
/// Archives are preflighted before extraction begins.
/// Every entry must be a bounded relative path;
/// absolute paths, rooted paths, ".." or "." segments, symbolic links, junctions,
/// and special entries are rejected. Extraction occurs in a sibling staging directory; only a fully
/// extracted, manifest-validated, collision-checked package enters the store.
/// </summary>
internal sealed partial class LauncherThemePackStore
{
    /// <summary>
    /// Limits shared by preflight, extraction and the on-disk inventory: 1024 * 1024 is 1 MiB for
    /// JSON files, with 64 MiB per file, 512 MiB expanded in total and 256 MiB for the compressed
    /// archive.
    /// </summary>
    private const string ManifestFileName = "theme.json";
    private const int MaxArchiveEntryCount = 4_096;
    private const int MaxFileCount = 2_048;
    private const int MaxPathLength = 1_024;
    private const int MaxPathSegmentLength = 255;
    private const int MaxFramesPerSequence = 4_096;
    private const int MaxButtonSounds = 128;
    private const int MaxManifestBytes = 1024 * 1024;
    private const long MaxArchiveBytes = 256L * 1024 * 1024;
    private const long MaxSingleFileBytes = 64L * 1024 * 1024;
    private const long MaxExpandedBytes = 512L * 1024 * 1024;
    private const int MinFrameDurationMilliseconds = 16;
    private const int MaxFrameDurationMilliseconds = 10_000;

    /// <summary>
    /// Ordinal, so variants must match these lowercase spellings exactly.
    /// </summary>
    private static readonly HashSet<string> SupportedGameVariants = new(StringComparer.Ordinal)
    {
        "iv", "v", "v-legacy", "v-new", "ol", "vi",
    };

    /// <summary>
    /// Strict deserialization: property names must match case exactly, and a property unknown to
    /// the manifest type fails, in addition to the separate duplicate-key pass.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJsonOptions = new()
    {
        PropertyNameCaseInsensitive = false,
        AllowTrailingCommas = false,
        ReadCommentHandling = JsonCommentHandling.Disallow,
        MaxDepth = 32,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    /// <summary>
    /// Absolute path with no trailing separator; the staging cleanup and uninstall checks compare
    /// Path.GetDirectoryName results against it and rely on that form.
    /// </summary>
    private readonly string _rootPath;

    /// <summary>Constructs the store at its single supported location.</summary>
    internal LauncherThemePackStore()
    {
        // Resolved once, so a later change to the environment variable does not move an existing
        // store instance.
        _rootPath = ResolveRootPath();
    }

    /// <summary>
    /// A missing root means nothing is installed and yields an empty list. A stray file, link or
    /// invalid pack in the root throws, so one bad entry fails the whole listing instead of being
    /// skipped.
    /// </summary>
    internal IReadOnlyList<LauncherThemePack> LoadInstalled()
    {
        if (!TryGetAttributes(_rootPath, out FileAttributes rootAttributes))
        {
            return [];
        }

        EnsureOrdinaryDirectory(
            _rootPath,
            rootAttributes,
            "The theme store root must be a normal directory.");

        var packs = new List<LauncherThemePack>();
        foreach (string entryPath in Directory.EnumerateFileSystemEntries(_rootPath))
        {
            FileAttributes attributes = File.GetAttributes(entryPath);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw Validation("Reparse points and symbolic links are not allowed in the theme store.", entryPath);
            }

            if ((attributes & FileAttributes.Directory) == 0)
            {
                throw Validation("The theme store may contain only theme directories.", entryPath);
            }

            string directoryName = Path.GetFileName(entryPath);
            if (IsStagingDirectoryName(directoryName))
            {
                continue;
            }

            // The directory name is passed as the expected id, so a pack whose directory was
            // renamed is rejected.
            packs.Add(LoadPackFromDirectory(entryPath, directoryName));
        }

        // Ordinal sort by id gives an order independent of directory enumeration.
        packs.Sort(static (left, right) => string.Compare(left.Id, right.Id, StringComparison.Ordinal));
        return Array.AsReadOnly(packs.ToArray());
    }

    /// <summary>
    /// Returns false when the store or the theme directory is absent and true after deletion; the
    /// id must be a slug, so it cannot carry path characters.
    /// </summary>
    internal bool Uninstall(string id)
    {
        if (!IsAsciiSlug(id, 64))
        {
            throw new ArgumentException(
                "The theme ID must be a lowercase ASCII slug.",
                nameof(id));
        }

        if (!TryGetAttributes(_rootPath, out FileAttributes rootAttributes))
        {
            return false;
        }

        EnsureOrdinaryDirectory(
            _rootPath,
            rootAttributes,
            "The theme store root must be a normal directory.");

        // Finds the entry by exact, case-sensitive name among the root's children, so a directory
        // named 'Vi-Classic' never matches 'vi-classic'.
        string? packagePath = Directory.EnumerateFileSystemEntries(_rootPath)
            .FirstOrDefault(
                path => string.Equals(
                    Path.GetFileName(path),
                    id,
                    StringComparison.Ordinal));
        if (packagePath is null)
        {
            return false;
        }

        packagePath = Path.GetFullPath(packagePath);
        if (!string.Equals(
                Path.GetDirectoryName(packagePath),
                _rootPath,
                StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Path.GetFileName(packagePath), id, StringComparison.Ordinal))
        {
            throw new LauncherThemePackStoreException(
                "The uninstall target is not the exact theme ID directory.",
                packagePath);
        }

        FileAttributes attributes = File.GetAttributes(packagePath);
        if ((attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw Validation(
                "A theme directory containing a reparse point cannot be uninstalled.",
                packagePath);
        }

        if ((attributes & FileAttributes.Directory) == 0)
        {
            throw new LauncherThemePackStoreException(
                "The uninstall target is not a directory.",
                packagePath);
        }

        // A full scan runs before any deletion so a tree containing a link is rejected intact; the
        // deleting walk then rechecks in case the tree changed in between.
        EnsureNoReparsePointsRecursively(packagePath);
        DeleteDirectoryTreeRejectingReparsePoints(packagePath);
        return true;
    }

    /// <summary>
    /// archivePath must be absolute and name an existing .vitheme file of at most 256 MiB. If a
    /// theme with the same id already exists, LauncherThemePackAlreadyInstalledException is thrown
    /// and the existing theme is kept.
    /// </summary>
    internal async Task<LauncherThemePack> InstallArchiveAsync(
        string archivePath,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(archivePath);
        cancellationToken.ThrowIfCancellationRequested();
        if (!Path.IsPathFullyQualified(archivePath))
        {
            throw new ArgumentException("The archive path must be absolute.", nameof(archivePath));
        }

        string fullArchivePath = Path.GetFullPath(archivePath);
        FileAttributes archiveAttributes = File.GetAttributes(fullArchivePath);
        if ((archiveAttributes & FileAttributes.Directory) != 0)
        {
            throw new ArgumentException("The archive path must point to a file.", nameof(archivePath));
        }

        if ((archiveAttributes & FileAttributes.ReparsePoint) != 0)
        {
            throw Validation(
                "Symbolic-link or reparse-point archives are not accepted.",
                fullArchivePath);
        }

        if (!string.Equals(Path.GetExtension(fullArchivePath), ".vitheme", StringComparison.OrdinalIgnoreCase))
        {
            throw Validation("Theme packages must use the .vitheme extension (ZIP format).", fullArchivePath);
        }

        var archiveInfo = new FileInfo(fullArchivePath);
        if (archiveInfo.Length > MaxArchiveBytes)
        {
            throw Validation($"The archive exceeds the {MaxArchiveBytes} byte compressed-size limit.", fullArchivePath);
        }

        string? stagingPath = null;
        try
        {
            await using var archiveStream = new FileStream(
                fullArchivePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 81920,
                useAsync: true);
            // The length is checked again on the opened stream because the file may have changed
            // since FileInfo read it.
            if (archiveStream.Length > MaxArchiveBytes)
            {
                throw Validation($"The archive exceeds the {MaxArchiveBytes} byte compressed-size limit.", fullArchivePath);
            }

            using var archive = new System.IO.Compression.ZipArchive(
                archiveStream,
                System.IO.Compression.ZipArchiveMode.Read,
                leaveOpen: false);
            IReadOnlyList<ValidatedArchiveEntry> archiveEntries = PreflightArchive(archive, fullArchivePath);
            cancellationToken.ThrowIfCancellationRequested();

            // The root is created only after preflight, so an invalid archive leaves no store
            // directory behind.
            EnsureStoreRootForInstall();
            EnsureAvailableSpace(archiveEntries, _rootPath);
            stagingPath = CreateStagingDirectory();
            await ExtractArchiveAsync(archiveEntries, stagingPath, cancellationToken).ConfigureAwait(false);

            LauncherThemePack stagedPack = LoadPackFromDirectory(stagingPath, expectedDirectoryId: null);
            cancellationToken.ThrowIfCancellationRequested();

            string destinationPath = Path.Combine(_rootPath, stagedPack.Id);
            await MoveStagingDirectoryAsync(stagingPath, destinationPath, stagedPack.Id, cancellationToken)
                .ConfigureAwait(false);

            // Clearing the path after the move keeps the finally block from deleting the installed
            // theme.
            stagingPath = null;
            return CopyWithRootPath(stagedPack, destinationPath);
        }
        catch (IOException error) when (IsDiskFull(error))
        {
            // Disk-full during extraction or the move is reported as a space error; the finally
            // block still removes staging.
            throw CreateSpaceException(_rootPath, error);
        }
        catch (NotSupportedException error)
        {
            throw Validation(
                "The .vitheme package uses an unsupported ZIP feature or compression method.",
                fullArchivePath,
                error);
        }
        catch (InvalidDataException error)
        {
            throw Validation(
                "The .vitheme package is malformed or contains invalid ZIP-compressed data.",
                fullArchivePath,
                error);
        }
        finally
        {
            if (stagingPath is not null)
            {
                TryDeleteStagingDirectory(stagingPath);
            }
        }
    }

    private static string ResolveRootPath()
    {
        // A set but blank or relative value is an error rather than a fallback to the default
        // location.
        string? raw = Environment.GetEnvironmentVariable("LAUNCHER_THEME_DIR");
        if (raw is not null)
        {
            if (string.IsNullOrWhiteSpace(raw) || !Path.IsPathFullyQualified(raw))
            {
                throw new ArgumentException(
                    "LAUNCHER_THEME_DIR must contain an absolute path.",
                    "LAUNCHER_THEME_DIR");
            }

            return NormalizeDirectoryPath(raw);
        }

        string? localApplicationDataPath = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData);
        if (string.IsNullOrWhiteSpace(localApplicationDataPath)
            || !Path.IsPathFullyQualified(localApplicationDataPath))
        {
            throw new InvalidOperationException(
                "The local application data directory is unavailable.");
        }

        return NormalizeDirectoryPath(Path.Combine(
            localApplicationDataPath,
            "Solvovik",
            "LauncherVI",
            "Themes"));
    }

    /// <summary>
    /// Trims trailing separators but never the volume root, e.g. 'C:\Themes\' becomes 'C:\Themes'
    /// while 'C:\' stays as is.
    /// </summary>
    private static string NormalizeDirectoryPath(string path)
    {
        string full = Path.GetFullPath(path);
        string root = Path.GetPathRoot(full) ?? string.Empty;
        while (full.Length > root.Length && Path.EndsInDirectorySeparator(full))
            full = full[..^1];

        return full;
    }

    /// <summary>
    /// The attributes are read again after creation so the same directory rule holds whether or not
    /// the root already existed.
    /// </summary>
    private void EnsureStoreRootForInstall()
    {
        if (TryGetAttributes(_rootPath, out FileAttributes attributes))
        {
            EnsureOrdinaryDirectory(
                _rootPath,
                attributes,
                "The theme store root must be a normal directory.");
            return;
        }

        Directory.CreateDirectory(_rootPath);
        attributes = File.GetAttributes(_rootPath);
        EnsureOrdinaryDirectory(
            _rootPath,
            attributes,
            "The theme store root must be a normal directory.");
    }

    /// <summary>
    /// Sums declared file sizes, which extraction later enforces exactly. The check is skipped
    /// quietly when the volume cannot be queried, and only a real shortfall throws; disk-full
    /// errors during writes are still mapped in InstallArchiveAsync.
    /// </summary>
    private static void EnsureAvailableSpace(
        IReadOnlyList<ValidatedArchiveEntry> entries,
        string storePath)
    {
        long requiredBytes = 0;
        foreach (ValidatedArchiveEntry item in entries)
        {
            if (!item.IsDirectory)
            {
                requiredBytes = checked(requiredBytes + item.Entry.Length);
            }
        }

        try
        {
            string? volumeRoot = Path.GetPathRoot(Path.GetFullPath(storePath));
            if (string.IsNullOrEmpty(volumeRoot))
            {
                return;
            }

            var drive = new DriveInfo(volumeRoot);
            if (drive.IsReady)
            {
                EnsureRequiredSpace(requiredBytes, drive.AvailableFreeSpace, storePath);
            }
        }
        catch (LauncherThemePackSpaceException)
        {
            throw;
        }
        catch (Exception error) when (
            error is ArgumentException
                or IOException
                or NotSupportedException
                or UnauthorizedAccessException)
        {
        }
    }

    internal static void EnsureRequiredSpace(
        long requiredBytes,
        long availableBytes,
        string storePath)
    {
        if (availableBytes < requiredBytes)
        {
            throw new LauncherThemePackSpaceException(
                $"The theme package requires {requiredBytes} bytes, but the destination volume has {availableBytes} bytes available.",
                storePath);
        }
    }

    /// <summary>
    /// Matches the two HRESULT values this store treats as disk-full.
    /// </summary>
    internal static bool IsDiskFull(IOException error) =>
        error.HResult is unchecked((int)0x80070070) or unchecked((int)0x80070027);

    private static LauncherThemePackSpaceException CreateSpaceException(
        string storePath,
        IOException error) =>
        new(
            "The theme store volume ran out of space while installing this package.",
            storePath,
            error);

    /// <summary>
    /// Re-checks the destination before each attempt, so an existing theme is never overwritten.
    /// There are up to 3 attempts: the first two transient failures wait 100 ms and then 200 ms,
    /// and a third failure or any other error propagates.
    /// </summary>
    private async Task MoveStagingDirectoryAsync(
        string stagingPath,
        string destinationPath,
        string themeId,
        CancellationToken cancellationToken)
    {
        for (int attempt = 1; ; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (PathEntryExists(destinationPath))
            {
                throw new LauncherThemePackAlreadyInstalledException(themeId, destinationPath);
            }

            try
            {
                Directory.Move(stagingPath, destinationPath);
                return;
            }
            catch (IOException error) when (IsTransientMoveFailure(error) && attempt < 3)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(100 * attempt), cancellationToken)
                    .ConfigureAwait(false);
            }
        }
    }

    internal static bool IsTransientMoveFailure(IOException error) =>
        error.HResult is unchecked((int)0x80070020) or unchecked((int)0x80070005);

    /// <summary>
    /// Tries up to four fresh GUID names; a name that already exists is skipped rather than reused,
    /// since a staging directory must start empty.
    /// </summary>
    private string CreateStagingDirectory()
    {
        for (int attempt = 0; attempt < 4; attempt++)
        {
            string stagingPath = Path.Combine(
                _rootPath,
                ".staging-" + Guid.NewGuid().ToString("N"));
            if (!PathEntryExists(stagingPath))
            {
                Directory.CreateDirectory(stagingPath);
                FileAttributes attributes = File.GetAttributes(stagingPath);
                EnsureOrdinaryDirectory(
                    stagingPath,
                    attributes,
                    "The staging path must be a normal directory.");
                return stagingPath;
            }
        }

        throw new IOException("Could not allocate a unique theme staging directory.");
    }
}
