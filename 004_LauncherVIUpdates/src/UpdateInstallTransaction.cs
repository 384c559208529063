using System.IO.Compression;
using System.Security.Cryptography;

namespace LauncherVI.Updates;

/// <summary>
/// Swaps the installation's files for those of a verified package inside a "tx-" slot under
/// .launchervi-update-runtime\transactions. Replaced files are moved into the slot's backup folder,
/// and everything is moved back when the swap fails or the new version does not confirm it started.
/// </summary>
internal static class UpdateInstallTransaction
{
    internal const string LauncherExecutableFileName = "LauncherVI.exe";
    private const int MaxEntries = 16_384;

    /// <summary>
    /// Walks from the full path up to the root. Components that do not exist are skipped, and any
    /// existing reparse point throws IOException.
    /// </summary>
    internal static void EnsureNoReparsePoints(string path)
    {
        for (var full = Path.GetFullPath(path); full is not null; full = Path.GetDirectoryName(full))
        {
            if ((Directory.Exists(full) || File.Exists(full)) &&
                (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Update paths cannot use a reparse point.");
        }
    }

    /// <summary>
    /// Returns the version now installed. confirmNewVersionStartedAsync receives the installed
    /// launcher executable's path and answers whether the new version reported that it started.
    /// </summary>
    internal static async Task<string> ApplyZipAsync(
        UpdateRelease verified,
        string packagePath,
        string installDirectory,
        Func<string, CancellationToken, Task<bool>> confirmNewVersionStartedAsync,
        CancellationToken cancellationToken,
        Action<string>? log = null)
    {
        var install = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDirectory));
        var package = Path.GetFullPath(packagePath);
        EnsureNoReparsePoints(install);
        EnsureNoReparsePoints(package);
        if (!Directory.Exists(install))
            throw new DirectoryNotFoundException("The installation directory does not exist.");
        // The package sat in a user-writable folder since the download, so size and digest are
        // checked again against the signed manifest.
        await VerifyPackageAsync(verified, package, cancellationToken).ConfigureAwait(false);
        var installedRuntime = UpdateRuntimeIdentity.Capture(install);
        if (!UpdateRuntimeIdentity.Matches(installedRuntime, verified.Runtime))
            throw new UpdateRuntimeChangedException(installedRuntime, verified.Runtime);

        var transactions = Path.Combine(UpdateHelperStaging.GetRuntimeRoot(install), "transactions");
        var slot = UpdateHelperStaging.CreateUniqueDirectory(transactions, "tx-");
        UpdateHelperStaging.EnsureSameVolume(slot, install);
        var journal = new List<(string Relative, bool HadOriginal)>();
        var marker = UpdateHelperStaging.CreateActiveLockFile(slot);
        // A rollback that fails part way leaves the slot, and the originals in its backup, in place.
        var keepSlot = false;
        try
        {
            var incoming = Path.Combine(slot, "new");
            var backup = Path.Combine(slot, "backup");
            var files = Extract(package, incoming, cancellationToken);
            log?.Invoke($"Extracted {files.Count} files of {verified.Version}.");
            try
            {
                foreach (var relative in files)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var target = Path.Combine(install, relative);
                    var saved = Path.Combine(backup, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    EnsureNoReparsePoints(target);
                    var hadOriginal = File.Exists(target);
                    if (hadOriginal)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(saved)!);
                        File.Move(target, saved);
                    }
                    journal.Add((relative, hadOriginal));
                    File.Move(Path.Combine(incoming, relative), target);
                }
                log?.Invoke("Files swapped; waiting for the new version to start.");
                var launcher = Path.Combine(install, LauncherExecutableFileName);
                if (!await confirmNewVersionStartedAsync(launcher, cancellationToken).ConfigureAwait(false))
                    throw new InvalidOperationException("The new version did not confirm that it started; the previous version was restored.");
            }
            catch
            {
                keepSlot = true;
                RollBack(install, backup, journal);
                keepSlot = false;
                log?.Invoke("Update rolled back.");
                throw;
            }
        }
        finally
        {
            marker.Dispose();
            if (!keepSlot)
                UpdateHelperStaging.CleanupAfterUse(transactions, slot, "tx-");
        }
        return verified.Version;
    }

    private static async Task VerifyPackageAsync(UpdateRelease verified, string package, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(package, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        if (stream.Length != verified.SizeBytes)
            throw new InvalidDataException("Package length does not match the signed manifest.");
        var actual = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        if (!CryptographicOperations.FixedTimeEquals(actual, Convert.FromHexString(verified.Sha256)))
            throw new InvalidDataException("Package SHA-256 does not match the signed manifest.");
    }

    /// <summary>
    /// Extracts every file entry below destination and returns their native relative paths. An
    /// entry that would land outside destination, or twice on one file, refuses the package.
    /// </summary>
    private static List<string> Extract(string package, string destination, CancellationToken cancellationToken)
    {
        var root = Path.GetFullPath(destination) + Path.DirectorySeparatorChar;
        var files = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var archive = ZipFile.OpenRead(package);
        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var name = entry.FullName.Replace('\\', '/');
            if (name.EndsWith('/'))
                continue;
            if (name.Contains(':') || name.StartsWith('/') || name.Split('/').Any(static part => part is "" or "." or ".."))
                throw new InvalidDataException("The update package contains an unsafe path.");
            var relative = name.Replace('/', Path.DirectorySeparatorChar);
            var target = Path.GetFullPath(Path.Combine(root, relative));
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !seen.Add(relative))
                throw new InvalidDataException("The update package contains an unsafe or repeated path.");
            if (files.Count == MaxEntries)
                throw new InvalidDataException("The update package has too many entries.");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, false);
            files.Add(relative);
        }
        if (files.Count == 0)
            throw new InvalidDataException("The update package is empty.");
        return files;
    }

    /// <summary>
    /// Undoes the journal newest first: the new file is removed and the saved original moved back.
    /// </summary>
    private static void RollBack(string install, string backup, List<(string Relative, bool HadOriginal)> journal)
    {
        for (var i = journal.Count - 1; i >= 0; i--)
        {
            var (relative, hadOriginal) = journal[i];
            var target = Path.Combine(install, relative);
            var saved = Path.Combine(backup, relative);
            File.Delete(target);
            if (hadOriginal)
                File.Move(saved, target);
        }
    }
}
