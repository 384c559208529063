/*
 * Helpers for filesystem checks and deletion under the theme store. Attribute probing treats a
 * missing path as absent rather than as an error. A guard checks that a path is a real directory
 * and not a reparse point, and another recognises the staging folder names the installer creates.
 * There are two recursive delete routines. Uninstall uses the strict pair: a full scan that throws
 * on any reparse point or device entry, then a delete that rechecks as it goes. Staging cleanup
 * uses the lenient delete, which removes links themselves without descending into their targets
 * and swallows IO and access errors.
 */
namespace LauncherVI;

internal sealed partial class LauncherThemePackStore
{
    /// <summary>
    /// Rebuilds the pack with every field unchanged except the root, so a pack validated in staging
    /// can point at its final directory after the move; the new root is made absolute here.
    /// </summary>
    private static LauncherThemePack CopyWithRootPath(LauncherThemePack pack, string rootPath) =>
        new(
            id: pack.Id,
            displayName: pack.DisplayName,
            gameVariant: pack.GameVariant,
            danmakuColorId: pack.DanmakuColorId,
            danmakuAccent: pack.DanmakuAccent,
            loadingTextLayout: pack.LoadingTextLayout,
            frameDurationMilliseconds: pack.FrameDurationMilliseconds,
            launcherIntroVideo: pack.LauncherIntroVideo,
            launcherIntroAudio: pack.LauncherIntroAudio,
            gameLaunchAudioTracks: pack.GameLaunchAudioTracks,
            launcherIntroFrames: pack.LauncherIntroFrames,
            optionalFiles: pack.OptionalFiles,
            gameLaunchIntroFrames: pack.GameLaunchIntroFrames,
            gameLaunchLoopFrames: pack.GameLaunchLoopFrames,
            buttonSounds: pack.ButtonSounds,
            rootPath: Path.GetFullPath(rootPath));

    /// <summary>
    /// Returns false only for FileNotFound and DirectoryNotFound; other failures such as access
    /// denial still propagate, so false reliably means the entry is absent.
    /// </summary>
    private static bool TryGetAttributes(string path, out FileAttributes attributes)
    {
        try
        {
            attributes = File.GetAttributes(path);
            return true;
        }
        catch (FileNotFoundException)
        {
            attributes = FileAttributes.None;
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            attributes = FileAttributes.None;
            return false;
        }
    }

    /// <summary>
    /// True for files and directories alike, including reparse points, since only the attributes
    /// are read.
    /// </summary>
    private static bool PathEntryExists(string path) =>
        TryGetAttributes(path, out _);

    private static void EnsureOrdinaryDirectory(
        string path,
        FileAttributes attributes,
        string message)
    {
        // A junction or symlink to a directory carries both flags, so checking Directory alone
        // would let one through.
        if ((attributes & FileAttributes.Directory) == 0
            || (attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new LauncherThemePackStoreException(message, path);
        }
    }

    /// <summary>
    /// Matches exactly the shape CreateStagingDirectory produces: the 9-character prefix plus 32
    /// lowercase hex digits from Guid format N, 41 characters in all. Uppercase hex or any other
    /// length is rejected, so a slug-named theme directory is never mistaken for staging.
    /// </summary>
    private static bool IsStagingDirectoryName(string name)
    {
        if (name.Length != ".staging-".Length + 32
            || !name.StartsWith(".staging-", StringComparison.Ordinal))
        {
            return false;
        }

        for (int index = ".staging-".Length; index < name.Length; index++)
        {
            char character = name[index];
            bool isLowercaseHex = character is >= '0' and <= '9' or >= 'a' and <= 'f';
            if (!isLowercaseHex)
            {
                return false;
            }
        }

        return true;
    }

    private void TryDeleteStagingDirectory(string stagingPath)
    {
        try
        {
            string fullStagingPath = Path.GetFullPath(stagingPath);
            // Refuses to touch anything that is not a direct child of the store root with a
            // staging-shaped name; the root comparison is case-insensitive and relies on _rootPath
            // having no trailing separator, as NormalizeDirectoryPath ensures.
            if (!string.Equals(
                    Path.GetDirectoryName(fullStagingPath),
                    _rootPath,
                    StringComparison.OrdinalIgnoreCase)
                || !IsStagingDirectoryName(Path.GetFileName(fullStagingPath))
                || !PathEntryExists(fullStagingPath))
            {
                return;
            }

            // Cleanup is best-effort: IO and access failures are swallowed below so they never
            // replace the exception that aborted the install.
            DeleteDirectoryTreeWithoutFollowingReparsePoints(fullStagingPath);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Depth-first walk with an explicit stack that only inspects and throws, deleting nothing, so
    /// a tree with a reparse point or device entry anywhere is rejected while still intact.
    /// </summary>
    private static void EnsureNoReparsePointsRecursively(string rootPath)
    {
        var directories = new Stack<string>();
        directories.Push(rootPath);
        while (directories.Count > 0)
        {
            foreach (string entryPath in Directory.EnumerateFileSystemEntries(directories.Pop()))
            {
                FileAttributes attributes = File.GetAttributes(entryPath);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw Validation(
                        "A theme containing a reparse point cannot be uninstalled.",
                        entryPath);
                }

                if ((attributes & FileAttributes.Device) != 0)
                {
                    throw new LauncherThemePackStoreException(
                        "A theme contains an unsupported filesystem entry.",
                        entryPath);
                }

                if ((attributes & FileAttributes.Directory) != 0)
                {
                    directories.Push(entryPath);
                }
            }
        }
    }

    /// <summary>
    /// Recursive delete that rechecks each entry while deleting, so a link appearing after the
    /// pre-scan still aborts; entries removed before such a failure stay removed.
    /// </summary>
    private static void DeleteDirectoryTreeRejectingReparsePoints(string path)
    {
        FileAttributes attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw Validation(
                "A theme containing a reparse point cannot be uninstalled.",
                path);
        }

        if ((attributes & FileAttributes.Directory) == 0)
        {
            throw new LauncherThemePackStoreException(
                "The uninstall target is not a directory.",
                path);
        }

        foreach (string entryPath in Directory.EnumerateFileSystemEntries(path))
        {
            FileAttributes childAttributes = File.GetAttributes(entryPath);
            if ((childAttributes & FileAttributes.ReparsePoint) != 0)
            {
                throw Validation(
                    "A theme containing a reparse point cannot be uninstalled.",
                    entryPath);
            }

            if ((childAttributes & FileAttributes.Directory) != 0)
            {
                DeleteDirectoryTreeRejectingReparsePoints(entryPath);
                continue;
            }

            File.Delete(entryPath);
        }

        // Runs after all children are gone, since a non-recursive Directory.Delete fails on a
        // non-empty directory.
        Directory.Delete(path);
    }

    /// <summary>
    /// Unlike the rejecting variant, a reparse point is deleted as an entry in its own right and
    /// its target is never enumerated, so cleanup cannot reach outside the staging tree through a
    /// link.
    /// </summary>
    private static void DeleteDirectoryTreeWithoutFollowingReparsePoints(string path)
    {
        FileAttributes attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.ReparsePoint) != 0)
        {
            if ((attributes & FileAttributes.Directory) != 0)
            {
                Directory.Delete(path);
            }
            else
            {
                File.Delete(path);
            }

            return;
        }

        if ((attributes & FileAttributes.Directory) == 0)
        {
            File.Delete(path);
            return;
        }

        foreach (string entryPath in Directory.EnumerateFileSystemEntries(path))
        {
            DeleteDirectoryTreeWithoutFollowingReparsePoints(entryPath);
        }

        Directory.Delete(path);
    }

    /// <summary>
    /// Shorthand factory for validation errors; callers throw the returned exception.
    /// </summary>
    private static LauncherThemePackValidationException Validation(
        string message,
        string? sourcePath = null,
        Exception? innerException = null) =>
        new(message, sourcePath, innerException);
}
