/*
 * Copies the update helper's published files, as listed in a manifest inside the install
 * directory, into a newly allocated GUID-named "helper-" directory under a caller-supplied parent,
 * and deletes such directories again. CreateAsync reads and validates the manifest with
 * ReadManifestAsync, checks free space, allocates the slot with CreateUniqueDirectory, creates the
 * .active.lock marker, copies each file with CopyFileAsync, and tries to delete the slot if any
 * step throws. Every deletion goes through TryDeleteManagedSlot, which acts only on directories
 * that pass ValidateManagedParent and ValidateManagedSlot. CleanupStale also skips any old slot
 * whose marker cannot be opened, so a slot stays in place while another handle holds its marker.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace LauncherVI.Updates;

internal sealed class UpdateHelperStaging
{
    /// <summary>
    /// Used only on Windows by CreateDirectoryNew, because this call fails with error 183 when the
    /// directory exists, while Directory.CreateDirectory would succeed silently; SetLastError lets
    /// Marshal.GetLastWin32Error read that code.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateDirectoryW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateDirectoryW(string path, IntPtr securityAttributes);

    internal const string ManifestFileName = "LauncherVI.UpdateHelper.files";
    internal const string HelperExecutableFileName = "LauncherVI.UpdateHelper.exe";
    internal const string ActiveLockFileName = ".active.lock";
    /// <summary>
    /// 1L &lt;&lt; 20 is 1,048,576 bytes, added in CreateAsync on top of the payload size and the
    /// caller's extra bytes.
    /// </summary>
    internal const long FreeSpaceReserveBytes = 1L << 20;
    // Win32: the directory already exists with the same name.
    private const int ErrorAlreadyExists = 183;
    /// <summary>
    /// Checked after each entry is added, so a manifest with 16,385 lines fails on its last line.
    /// </summary>
    private const int MaxManifestEntries = 16_384;
    /// <summary>
    /// 8L &lt;&lt; 30 is 8,589,934,592 bytes per file; a file of exactly that size passes because
    /// the check is strictly greater.
    /// </summary>
    private const long MaxPayloadBytes = 8L << 30;

    private UpdateHelperStaging(
        string directoryPath,
        IReadOnlyList<PayloadFile> files,
        long totalBytes)
    {
        DirectoryPath = directoryPath;
        HelperExecutablePath = Path.Combine(directoryPath, HelperExecutableFileName);
        // Keeps only the manifest's relative paths, with '/' separators and in manifest order; the
        // source paths are dropped.
        Files = files.Select(static file => file.RelativePath).ToArray();
        TotalBytes = totalBytes;
    }

    internal string DirectoryPath { get; }
    internal string HelperExecutablePath { get; }
    internal IReadOnlyList<string> Files { get; }
    internal long TotalBytes { get; }

    internal static string GetRuntimeRoot(string installDirectory)
    {
        // The trailing separator is trimmed first because Directory.GetParent of
        // "C:\Games\LauncherVI\" returns the same directory, not its parent. Example:
        // "C:\Games\LauncherVI\" becomes "C:\Games\.launchervi-update-runtime", the root name that
        // ValidateManagedParent expects.
        var launcherRoot = Directory.GetParent(Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDirectory)))?.FullName
            ?? throw new InvalidOperationException("The installation directory cannot be a volume root.");
        return Path.Combine(launcherRoot, ".launchervi-update-runtime");
    }

    internal static async Task<UpdateHelperStaging> CreateAsync(
        string installDirectory,
        string stagingParent,
        long additionalRequiredBytes = 0,
        CancellationToken cancellationToken = default)
    {
        // Negative extra bytes would lower the free-space requirement, so they are rejected.
        if (additionalRequiredBytes < 0)
            throw new ArgumentOutOfRangeException(nameof(additionalRequiredBytes));

        var install = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDirectory));
        var parent = Path.TrimEndingDirectorySeparator(Path.GetFullPath(stagingParent));
        EnsureNoReparsePoints(install);
        EnsureNoReparsePoints(parent);
        // The parent is checked again after creation because the first check ran before the
        // directory existed.
        Directory.CreateDirectory(parent);
        EnsureNoReparsePoints(parent);
        var manifestPath = Path.Combine(install, ManifestFileName);
        EnsureNoReparsePoints(manifestPath);

        // The manifest is read in full before any space check or directory creation, so a bad
        // manifest leaves nothing on disk.
        var files = await ReadManifestAsync(install, manifestPath, cancellationToken).ConfigureAwait(false);
        var totalBytes = files.Sum(static file => file.Length);
        // Checked arithmetic makes an overflowing sum throw OverflowException instead of wrapping
        // to a small requirement. Example: 50,000,000 payload bytes plus 0 extra plus the reserve
        // requires 51,048,576 free bytes.
        EnsureAvailableSpace(parent, checked(totalBytes + additionalRequiredBytes + FreeSpaceReserveBytes));
        var staging = CreateUniqueDirectory(parent, "helper-");
        try
        {
            // The marker must exist before any copying, because ValidateManagedSlot rejects a slot
            // without it. The using scope closes the handle when the try block exits, so the catch
            // block can delete the marker as well.
            using var activeLock = CreateActiveLockFile(staging);
            foreach (var file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Manifest paths use '/', and this converts them to the platform separator.
                var destination = Path.Combine(staging, file.RelativePath.Replace('/', Path.DirectorySeparatorChar));
                var destinationDirectory = Path.GetDirectoryName(destination)!;
                Directory.CreateDirectory(destinationDirectory);
                // Checked after creation so that a nested directory that already existed as a
                // reparse point is rejected before anything is copied into it.
                EnsureNoReparsePoints(destinationDirectory);
                await CopyFileAsync(file.SourcePath, destination, cancellationToken).ConfigureAwait(false);
            }

            EnsureNoReparsePoints(Path.Combine(staging, HelperExecutableFileName));
            return new UpdateHelperStaging(staging, files, totalBytes);
        }
        catch
        {
            // The cleanup result is ignored and the original exception is rethrown.
            TryDeleteManagedSlot(parent, staging, "helper-");
            throw;
        }
    }

    internal static FileStream OpenActiveLock(string directoryPath)
    {
        var path = Path.Combine(Path.TrimEndingDirectorySeparator(Path.GetFullPath(directoryPath)), ActiveLockFileName);
        EnsureNoReparsePoints(path);
        // Opens an existing marker with FileShare.None, so this fails while any other handle is
        // open on it. While the caller holds the returned stream, TryOpenExclusive in CleanupStale
        // cannot open the marker and leaves the slot alone.
        return new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.WriteThrough);
    }

    internal static FileStream CreateActiveLockFile(string directoryPath)
    {
        var path = Path.Combine(Path.TrimEndingDirectorySeparator(Path.GetFullPath(directoryPath)), ActiveLockFileName);
        EnsureNoReparsePoints(path);
        // CreateNew throws if a marker already exists, so one slot never gets two creators.
        return new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.WriteThrough);
    }

    internal static string CreateUniqueDirectory(string parentDirectory, string prefix)
    {
        var parent = Path.TrimEndingDirectorySeparator(Path.GetFullPath(parentDirectory));
        // Forbidding separators and NUL keeps every candidate a direct child of the parent.
        if (prefix.Length == 0 || prefix.Any(static ch => ch is '\0' or '/' or '\\'))
            throw new ArgumentException("The directory prefix is invalid.", nameof(prefix));
        Directory.CreateDirectory(parent);
        EnsureNoReparsePoints(parent);
        for (var attempt = 0; attempt < 8; attempt++)
        {
            // The "N" format gives 32 hex digits with no dashes, which is the form
            // ValidateManagedSlot's pattern accepts.
            var candidate = Path.Combine(parent, prefix + Guid.NewGuid().ToString("N"));
            // False means only that the name was already taken, so the loop tries another GUID,
            // for at most 8 attempts.
            if (CreateDirectoryNew(candidate))
            {
                EnsureNoReparsePoints(candidate);
                return candidate;
            }
        }

        throw new IOException("Could not allocate a new update directory.");
    }

    internal static void EnsureSameVolume(string firstPath, string secondPath)
    {
        var firstRoot = Path.GetPathRoot(Path.GetFullPath(firstPath))
            ?? throw new IOException("The first update path has no volume root.");
        var secondRoot = Path.GetPathRoot(Path.GetFullPath(secondPath))
            ?? throw new IOException("The second update path has no volume root.");
        // Only the path roots are compared, ignoring case: "C:\a" and "c:\b" pass, while "C:\a"
        // and "D:\b" throw.
        if (!StringComparer.OrdinalIgnoreCase.Equals(firstRoot, secondRoot))
            throw new IOException("Update staging and transaction paths must use the same volume.");
    }

    internal static void EnsureAvailableSpace(string path, long requiredBytes)
    {
        if (requiredBytes < 0)
            throw new ArgumentOutOfRangeException(nameof(requiredBytes));
        var root = Path.GetPathRoot(Path.GetFullPath(path))
            ?? throw new IOException("The update path has no volume root.");
        try
        {
            var available = new DriveInfo(root).AvailableFreeSpace;
            if (available < requiredBytes)
                throw new IOException(FormattableString.Invariant(
                    $"Insufficient free space for the update staging area; required {requiredBytes} bytes, available {available} bytes."));
        }
        catch (ArgumentException ex)
        {
            // DriveInfo throws ArgumentException for a root it cannot treat as a drive, and this
            // converts it so callers only need to handle IOException.
            throw new IOException("Could not determine free space for the update staging area.", ex);
        }
    }

    /// <summary>
    /// Deletes managed slots older than minimumAge whose marker no other handle holds. Example:
    /// with an age of one hour at 12:00 UTC, the cutoff is 11:00 and slots last written after 11:00
    /// are skipped.
    /// </summary>
    internal static void CleanupStale(string parentDirectory, string prefix, TimeSpan minimumAge)
    {
        if (minimumAge < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(minimumAge));
        var parent = Path.TrimEndingDirectorySeparator(Path.GetFullPath(parentDirectory));
        // A bad parent throws InvalidDataException here, outside the loop, so it reaches the
        // caller; only failures for single entries are swallowed below.
        ValidateManagedParent(parent);
        if (!Directory.Exists(parent))
            return;
        var cutoff = DateTime.UtcNow - minimumAge;
        foreach (var entry in Directory.EnumerateDirectories(parent, prefix + "*", SearchOption.TopDirectoryOnly))
        {
            try
            {
                ValidateManagedSlot(parent, entry, prefix);
                if (Directory.GetLastWriteTimeUtc(entry) > cutoff)
                    continue;

                // The writer owns this lock for the whole helper or transaction lifetime.
                bool idle;
                // The handle only probes whether the marker is free and is closed before the
                // deletion starts.
                using (var marker = TryOpenExclusive(Path.Combine(entry, ActiveLockFileName)))
                    idle = marker is not null;
                if (!idle)
                    continue;
                // InvalidOperationException is outside the catch filter, so this inconsistency
                // ends the whole cleanup pass.
                if (TryDeleteManagedSlot(parent, entry, prefix) &&
                    (Directory.Exists(entry) ||
                     File.Exists(Path.Combine(entry, ActiveLockFileName))))
                    throw new InvalidOperationException("Update cleanup reported success while the slot or marker still exists.");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // Failed cleanup must not block either a new update or launching.
                continue;
            }
        }
    }

    internal static void CleanupAfterUse(string parentDirectory, string path, string prefix)
    {
        // The result is ignored; a slot that stays behind is left for CleanupStale.
        TryDeleteManagedSlot(parentDirectory, path, prefix);
    }

    /// <summary>
    /// Returns true when the slot was deleted or is absent. When validation or I/O fails, it
    /// returns whether the path is gone, so a slot without a marker that still exists yields false.
    /// </summary>
    internal static bool TryDeleteManagedSlot(string parentDirectory, string path, string prefix)
    {
        try
        {
            var parent = Path.TrimEndingDirectorySeparator(Path.GetFullPath(parentDirectory));
            var slot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            ValidateManagedParent(parent);
            ValidateManagedSlot(parent, slot, prefix);
            if (!Directory.Exists(slot))
                return true; // An absent slot has no leaked access.
            EnsureNoReparseTree(slot);
            return DeleteManagedContents(slot);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Tests the raw argument, because the normalized path may not have been computed when
            // the exception was thrown.
            return !Directory.Exists(path);
        }
    }

    private static void ValidateManagedParent(string parent)
    {
        EnsureNoReparsePoints(parent);
        var name = Path.GetFileName(parent);
        // The parent must be named "staging" or "transactions" and sit directly under
        // ".launchervi-update-runtime"; these name tests are ordinal and case-sensitive. Example:
        // "C:\Games\.launchervi-update-runtime\staging" passes.
        if (name is not ("staging" or "transactions"))
            throw new InvalidDataException("The update cleanup parent is not an approved directory.");
        var root = Directory.GetParent(parent)?.FullName
            ?? throw new InvalidDataException("The update cleanup parent has no runtime root.");
        if (Path.GetFileName(root) != ".launchervi-update-runtime")
            throw new InvalidDataException("The update cleanup parent is not under the approved runtime root.");
    }

    private static void ValidateManagedSlot(string parent, string path, string prefix)
    {
        if (prefix is not ("helper-" or "tx-"))
            throw new ArgumentException("The update slot prefix is not approved.", nameof(prefix));
        var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var normalizedParent = Path.TrimEndingDirectorySeparator(Path.GetFullPath(parent));
        // The appended separator stops a sibling such as "staging2" from matching the prefix
        // "staging".
        var withinParent = fullPath.StartsWith(normalizedParent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        // Rejects nested paths: "...\staging\x\helper-<32 hex digits>" is inside the parent but is
        // not a direct child.
        var directParent = Path.GetDirectoryName(fullPath) is { } parentPath &&
                           StringComparer.OrdinalIgnoreCase.Equals(
                               Path.TrimEndingDirectorySeparator(parentPath),
                               normalizedParent);
        // \A and \z anchor the pattern to the whole name, and IgnoreCase also accepts upper-case
        // hex digits.
        var leafIsSlot = Regex.IsMatch(
            Path.GetFileName(fullPath),
            @"\A" + Regex.Escape(prefix) + "[0-9a-f]{32}\\z",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!withinParent || !directParent || !leafIsSlot)
            throw new InvalidDataException("The update cleanup slot is not an approved GUID directory.");
        EnsureNoReparsePoints(fullPath);
        var marker = Path.Combine(fullPath, ActiveLockFileName);
        if (!File.Exists(marker))
            throw new InvalidDataException("The update cleanup slot has no active marker.");
        EnsureNoReparsePoints(marker);
    }

    private static bool DeleteManagedContents(string slot)
    {
        // Deletes every entry except the marker first, then the directories, then the marker, then
        // the slot. If a step fails, the marker stays and the slot still passes
        // ValidateManagedSlot on a later attempt.
        var marker = Path.Combine(slot, ActiveLockFileName);
        var directories = new List<string>();
        try
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(slot, "*", SearchOption.AllDirectories))
            {
                // Enumerated paths are built from the slot path, so they match the marker path
                // built with Path.Combine.
                if (StringComparer.OrdinalIgnoreCase.Equals(entry, marker))
                    continue;
                if (Directory.Exists(entry))
                    directories.Add(entry);
                else
                    File.Delete(entry);
            }
            // Sorting by length, longest first, removes a child such as "a\b" before "a", because
            // a child's path is always longer than its parent's; each Directory.Delete is
            // non-recursive and needs an empty directory.
            directories.Sort(static (left, right) => right.Length.CompareTo(left.Length));
            foreach (var directory in directories)
                Directory.Delete(directory, false);
            File.Delete(marker);
            Directory.Delete(slot, false);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false; // Leave the held marker for the next attempt.
        }
    }

    private static void EnsureNoReparseTree(string root)
    {
        EnsureNoReparsePoints(root);
        // A stack replaces recursion. A reparse point throws before it is pushed, so the walk
        // never follows a link.
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count != 0)
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(pending.Pop(), "*", SearchOption.TopDirectoryOnly))
            {
                var attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Update cleanup refuses to recurse through a reparse point.");
                if ((attributes & FileAttributes.Directory) != 0)
                    pending.Push(entry);
            }
        }
    }

    private sealed record PayloadFile(string RelativePath, string SourcePath, long Length);

    private static async Task<IReadOnlyList<PayloadFile>> ReadManifestAsync(
        string install,
        string manifestPath,
        CancellationToken cancellationToken)
    {
        var files = new List<PayloadFile>();
        // Entries are compared case-insensitively after the '/' normalization, so "Bin\A.dll" and
        // "bin/a.dll" count as duplicates.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using var manifestStream = new FileStream(
            manifestPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            4096,
            FileOptions.Asynchronous);
        // The decoder throws on invalid UTF-8 instead of substituting characters, and a byte order
        // mark is detected and skipped.
        using var reader = new StreamReader(manifestStream, new UTF8Encoding(false, true), true);
        while (await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
        {
            if (line.Length == 0)
                throw new InvalidDataException("The helper file manifest contains an empty entry.");
            var relative = ValidateRelativePath(line);
            if (!seen.Add(relative))
                throw new InvalidDataException("The helper file manifest contains a duplicate entry.");
            // Example: with install "C:\Games\LauncherVI", the line "bin/x.dll" resolves to
            // "C:\Games\LauncherVI\bin\x.dll" and passes the prefix test below.
            var physical = Path.GetFullPath(Path.Combine(install, relative.Replace('/', Path.DirectorySeparatorChar)));
            var root = install + Path.DirectorySeparatorChar;
            if (!physical.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The helper file manifest escapes the installation directory.");
            EnsureNoReparsePoints(physical);
            var info = new FileInfo(physical);
            // Directories and missing paths are both reported as a missing file.
            if (!info.Exists || (info.Attributes & FileAttributes.Directory) != 0)
                throw new FileNotFoundException("A helper file listed in the publish manifest is missing.", physical);
            if (info.Length > MaxPayloadBytes)
                throw new InvalidDataException("A helper file is too large.");
            files.Add(new PayloadFile(relative, physical, info.Length));
            if (files.Count > MaxManifestEntries)
                throw new InvalidDataException("The helper file manifest has too many entries.");
        }

        // These names must be listed at the top level, because an entry such as
        // "sub/LauncherVI.UpdateHelper.exe" is stored with its folder and does not match.
        foreach (var required in new[]
        {
            "LauncherVI.UpdateHelper.exe",
            "LauncherVI.UpdateHelper.dll",
            "LauncherVI.UpdateHelper.deps.json",
            "LauncherVI.UpdateHelper.runtimeconfig.json",
        })
        {
            if (!seen.Contains(required))
                throw new InvalidDataException("The helper file manifest is missing '" + required + "'.");
        }

        if (files.Count == 0)
            throw new InvalidDataException("The helper file manifest is empty.");
        return files;
    }

    private static string ValidateRelativePath(string value)
    {
        // A colon would allow a drive-relative path or an alternate data stream, and a leading
        // separator would allow a path rooted on the current drive.
        if (value.Length > 1_024 || Path.IsPathRooted(value) ||
            value.StartsWith('/') || value.StartsWith('\\') ||
            value.Contains(':') || value.Contains('\0'))
        {
            throw new InvalidDataException("The helper file manifest contains an unsafe path.");
        }
        var relative = value.Replace('\\', '/');
        // Each segment is checked, so empty segments ("a//b", a trailing slash), "." or "..", a
        // trailing dot or space, invalid name characters and device names such as CON or COM1,
        // alone or before a dot, are all rejected.
        if (relative.Split('/').Any(static segment =>
            segment.Length == 0 ||
            segment is "." or ".." ||
            segment.EndsWith('.') ||
            segment.EndsWith(' ') ||
            segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            Regex.IsMatch(segment, @"\A(?:CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³])(?:[.]|\z)",
                RegexOptions.IgnoreCase)))
        {
            throw new InvalidDataException("The helper file manifest contains an unsafe path.");
        }
        return relative;
    }

    private static async Task CopyFileAsync(
        string sourcePath,
        string destinationPath,
        CancellationToken cancellationToken)
    {
        await using var source = new FileStream(
            sourcePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            128 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        // CreateNew makes the copy fail instead of overwriting a file that already exists in the
        // slot.
        await using var destination = new FileStream(
            destinationPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            128 * 1024,
            FileOptions.WriteThrough | FileOptions.Asynchronous);
        var buffer = new byte[128 * 1024];
        long copied = 0;
        int read;
        while ((read = await source.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false)) != 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            // Checked arithmetic throws OverflowException if the byte count would overflow.
            copied = checked(copied + read);
        }
        // The flush happens before the length check, so the error below is raised only after all
        // copied bytes are written.
        await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
        // A launcher file changed while preparing the staged copy.
        if (copied != source.Length)
            throw new IOException("A helper file changed while it was being staged.");
    }

    private static FileStream? TryOpenExclusive(string path)
    {
        try
        {
            // Shares only delete access, so the open fails while any other handle has the marker
            // open for reading or writing. The caller disposes a stream that is returned.
            return new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Delete);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Live helpers own the lock file; never rename or recurse while one runs.
            return null;
        }
    }

    /// <summary>
    /// Returns true only when this call created the directory; an existing name gives false, and
    /// any other failure throws.
    /// </summary>
    private static bool CreateDirectoryNew(string path)
    {
        // kernel32 exists only on Windows; elsewhere (tests) an existing path counts as taken.
        if (!OperatingSystem.IsWindows())
        {
            if (Directory.Exists(path) || File.Exists(path))
                return false;
            Directory.CreateDirectory(path);
            return true;
        }
        if (CreateDirectoryW(path, IntPtr.Zero))
            return true;
        var error = Marshal.GetLastWin32Error();
        if (error == ErrorAlreadyExists)
            return false;
        // Failures other than an existing name, such as a missing parent or denied access, are
        // raised with their Win32 code.
        throw new Win32Exception(error, "Could not create the update staging directory.");
    }

    private static void EnsureNoReparsePoints(string path)
    {
        // Every reparse check in this class goes through this call, so its rules apply to all of
        // them.
        UpdateInstallTransaction.EnsureNoReparsePoints(path);
    }

}
