/*
 * Decides whether a build's pipeline cache has been warmed, for two backends told apart by
 * IsLarpRepo. The vanilla path looks for a non-empty done file or a freshly written library file.
 * The LARP path looks for a non-empty warm manifest or a non-empty file under a blobs directory.
 * IndexStamp condenses the cache's index files into a size and a latest write time, and WarmRecord
 * stores that stamp with a version, an attempt count and a warm flag as one pipe-separated line; a
 * later run calls IsWarmFor with a fresh stamp to see whether the recorded warm still matches the
 * disk. Incomplete markers are plain files written by MarkIncomplete, removed by ClearIncomplete
 * and checked by HasReusableCache, and the file-system probes treat I/O, access, argument and
 * not-supported errors as "nothing found".
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LauncherVI.Engine;

/// <summary>
/// Warm-complete detection for the vanilla and LARP backends, incomplete markers and
/// per-build attempt records for the pipeline cache.
///
/// The two backends differ in their durable marker:
///   - vanilla writes `warm-done.txt`, or refreshes `host-pipelines.bin`.
///   - LARP writes a warm manifest or a `blobs*` directory of hydrated pipeline blobs.
/// </summary>
internal static class LauncherPipelineWarmup
{
    /// <summary>
    /// Vanilla evidence names: the done file counts whatever its age, the library file only when
    /// written after a given instant, and the index file feeds IndexStamp.
    /// </summary>
    internal const string DoneFile = "warm-done.txt";
    internal const string LibraryFile = "host-pipelines.bin";
    internal const string IndexFile = "known-pipelines.bin";
    /// <summary>
    /// LARP names: the two pipeline lists feed IndexStamp, while the manifest and blobs directories
    /// are the warm evidence searched by OutputLarp.
    /// </summary>
    internal const string LarpDrawnPipelinesFile = "drawn-pipelines.txt";
    internal const string LarpCreatedPipelinesFile = "created-pipelines.bin";
    internal const string LarpWarmManifestFile = "warm-manifest-v1.bin";
    internal const string LarpBlobsDir = "blobs";
    /// <summary>
    /// Marker files placed directly in the cache dir; their content is only a UTC timestamp, and
    /// the code only tests whether they exist.
    /// </summary>
    internal const string ShaderIncompleteMarker = ".launcher-shaders-incomplete";
    internal const string PipelineIncompleteMarker = ".launcher-pipelines-incomplete";

    /// <summary>
    /// Only the last '/' segment of the trimmed value is compared, case-insensitively, so
    /// "owner/larp-amd" gives "larp-amd" and matches through the "larp-" prefix. A value ending in
    /// '/' leaves an empty name and returns false.
    /// </summary>
    internal static bool IsLarpRepo(string repo)
    {
        if (string.IsNullOrWhiteSpace(repo))
            return false;

        var value = repo.Trim();
        var slash = value.LastIndexOf('/');
        var name = slash >= 0 ? value[(slash + 1)..] : value;
        return name.Equals("larp", StringComparison.OrdinalIgnoreCase)
            || name.Equals("larp-amd", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("larp-", StringComparison.OrdinalIgnoreCase)
            || name.Equals("DelusionFix", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Result of a warm probe: Evidence holds the file or directory name that proved the warm, and
    /// Dir the directory it was found in; None keeps the probed dir so callers can still report
    /// where they looked.
    /// </summary>
    internal readonly record struct WarmOutput(bool Produced, string Evidence, string Dir)
    {
        internal static WarmOutput None(string dir) => new(false, string.Empty, dir);
    }

    /// <summary>
    /// Snapshot of the pipeline index (size + last write) used to tell whether a recorded
    /// warm still belongs to the cache on disk.
    /// </summary>
    internal readonly record struct IndexStamp(long Size, long WriteTicks)
    {
        /// <summary>
        /// Unknown marks a stamp that could not be parsed and Missing a cache with no usable index.
        /// Both have Size -1, so Exists is false for both, and only their WriteTicks keeps them
        /// unequal.
        /// </summary>
        internal static readonly IndexStamp Unknown = new(-1L, -1L);
        internal static readonly IndexStamp Missing = new(-1L, 0L);

        internal bool Exists => Size >= 0L;

        internal static IndexStamp Read(string pipelinesDir) => Read(pipelinesDir, false);

        /// <summary>
        /// Vanilla stamps come from the single index file, and an absent or zero-length index
        /// yields Missing. LARP stamps sum the sizes of the created and drawn lists and keep the
        /// newest write time among them: for example, 1000 bytes written at T1 and 500 bytes at a
        /// later T2 give (1500, T2).
        /// </summary>
        internal static IndexStamp Read(string pipelinesDir, bool isLarp)
        {
            if (string.IsNullOrEmpty(pipelinesDir))
                return Missing;

            if (!isLarp)
            {
                try
                {
                    var index = new FileInfo(Path.Combine(pipelinesDir, IndexFile));
                    return !index.Exists || index.Length <= 0L
                        ? Missing
                        : new IndexStamp(index.Length, index.LastWriteTimeUtc.Ticks);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
                {
                    return Missing;
                }
            }

            long totalBytes = 0L;
            long latestTicks = 0L;

            // Skips absent or empty files and swallows stat errors, so one unreadable list only
            // drops that file's share from the stamp.
            void Add(string path)
            {
                try
                {
                    var info = new FileInfo(path);
                    if (!info.Exists || info.Length <= 0L)
                        return;
                    totalBytes += info.Length;
                    if (info.LastWriteTimeUtc.Ticks > latestTicks)
                        latestTicks = info.LastWriteTimeUtc.Ticks;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
                {
                }
            }

            Add(Path.Combine(pipelinesDir, LarpCreatedPipelinesFile));
            Add(Path.Combine(pipelinesDir, LarpDrawnPipelinesFile));
            // The nested "pipelines" folder is consulted only when the top level contributed no
            // bytes, so the two locations are never mixed into one stamp.
            if (totalBytes == 0L)
            {
                var nested = Path.Combine(pipelinesDir, "pipelines");
                if (Directory.Exists(nested))
                {
                    Add(Path.Combine(nested, LarpCreatedPipelinesFile));
                    Add(Path.Combine(nested, LarpDrawnPipelinesFile));
                }
            }

            if (totalBytes <= 0L)
                return Missing;
            return new IndexStamp(totalBytes, latestTicks);
        }

        /// <summary>
        /// Fails, and leaves Unknown, unless both fields parse as invariant-culture integers;
        /// negative values are accepted, so an encoded Unknown or Missing parses back to itself.
        /// </summary>
        internal static bool TryParse(string size, string ticks, out IndexStamp stamp)
        {
            stamp = Unknown;
            if (!long.TryParse(size, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedSize)
                || !long.TryParse(ticks, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedTicks))
                return false;

            stamp = new IndexStamp(parsedSize, parsedTicks);
            return true;
        }
    }

    /// <summary>
    /// Persisted per-build attempt record: <c>version|attempts|timestamp|size|ticks[|warm]</c>.
    /// </summary>
    internal readonly record struct WarmRecord(string Version, int Attempts, bool Warmed, IndexStamp Index)
    {
        /// <summary>
        /// Needs at least version and attempts. Five or more fields read the stamp from fields 3
        /// and 4 and the warm flag from field 5. Exactly four fields are read as an older layout
        /// with the flag in field 3, and three fields leave the record unwarmed with an Unknown
        /// stamp. Attempts are clamped to 0..99, so "150" becomes 99 and "-3" becomes 0.
        /// </summary>
        internal static bool TryParse(string raw, out WarmRecord record)
        {
            record = default;
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            var parts = raw.Split('|');
            if (parts.Length < 2)
                return false;

            var version = parts[0].Trim();
            if (version.Length == 0
                || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var attempts))
                return false;

            var warmed = false;
            var index = IndexStamp.Unknown;
            if (parts.Length >= 5)
            {
                // A failed stamp parse leaves index as Unknown, so the record still loads but can
                // never satisfy IsWarmFor.
                IndexStamp.TryParse(parts[3], parts[4], out index);
                warmed = parts.Length >= 6 && string.Equals(parts[5], "warm", StringComparison.OrdinalIgnoreCase);
            }
            else if (parts.Length == 4)
            {
                warmed = string.Equals(parts[3], "warm", StringComparison.OrdinalIgnoreCase);
            }

            record = new WarmRecord(version, Math.Clamp(attempts, 0, 99), warmed, index);
            return true;
        }

        /// <summary>
        /// The timestamp is taken at encode time, not from the record, and the trailing "|warm" is
        /// added only when Warmed is set. An Unknown stamp is written as "-1|-1" and parses back
        /// equal to Unknown.
        /// </summary>
        internal string Encode()
            => string.Format(
                CultureInfo.InvariantCulture,
                "{0}|{1}|{2:o}|{3}|{4}{5}",
                Version,
                Attempts,
                DateTime.UtcNow,
                Index.Size,
                Index.WriteTicks,
                Warmed ? "|warm" : string.Empty);

        /// <summary>
        /// The version is compared case-insensitively, but the stamp must match exactly, so any
        /// rewrite of the index that changes its size or write time invalidates the warm. Unknown
        /// never matches, even against a current Unknown.
        /// </summary>
        internal bool IsWarmFor(string version, IndexStamp index)
            => Warmed
                && string.Equals(Version, version, StringComparison.OrdinalIgnoreCase)
                && Index != IndexStamp.Unknown
                && Index == index;
    }

    /// <summary>
    /// The positive signal: a durable warm-complete marker, or a non-empty
    /// host-pipelines.bin written after <paramref name="sinceUtc"/>.
    /// </summary>
    /// <param name="sinceUtc">Ignore a library last-written before this instant.</param>
    internal static WarmOutput Output(string pipelinesDir, DateTime? sinceUtc)
    {
        // The done file is checked before the library and wins regardless of sinceUtc.
        if (string.IsNullOrEmpty(pipelinesDir) || !System.IO.Directory.Exists(pipelinesDir))
            return WarmOutput.None(pipelinesDir);

        // Vanilla durable marker.
        if (NonEmpty(Path.Combine(pipelinesDir, DoneFile)))
            return new WarmOutput(true, DoneFile, pipelinesDir);

        // With no sinceUtc the library file is never accepted, only the done file. When a time is
        // given, the library must be strictly newer than it.
        if (sinceUtc is { } since)
        {
            try
            {
                var library = new System.IO.FileInfo(Path.Combine(pipelinesDir, LibraryFile));
                if (library.Exists && library.Length > 0 && library.LastWriteTimeUtc > since)
                    return new WarmOutput(true, LibraryFile, pipelinesDir);
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                // Transient stat failure — no proof, no positive signal this cycle.
            }
        }
        return WarmOutput.None(pipelinesDir);
    }

    internal static WarmOutput Output(System.Collections.Generic.IEnumerable<string> pipelinesDirs, DateTime? sinceUtc)
        => Output(pipelinesDirs, sinceUtc, false);

    /// <summary>
    /// Checks each directory in order; the first one that produced a warm signal wins.
    /// </summary>
    internal static WarmOutput Output(
        System.Collections.Generic.IEnumerable<string> pipelinesDirs,
        DateTime? sinceUtc,
        bool isLarp)
    {
        // Materialized once because the list is walked, then counted, and then its first item is
        // read; an already sized collection is used as is.
        var all = pipelinesDirs is System.Collections.Generic.IReadOnlyCollection<string> roC
            ? roC
            : pipelinesDirs.ToList();
        foreach (var dir in all)
        {
            // Vanilla dirs use the single-dir Output, which ignores LARP evidence, so the isLarp
            // flag decides which evidence counts.
            var w = isLarp
                ? OutputLarp(dir, sinceUtc)
                : Output(dir, sinceUtc);
            if (w.Produced)
                return w;
        }
        // When nothing produced a signal, the first dir is reported, or an empty path when the
        // list is empty.
        return WarmOutput.None(all.Count > 0 ? all.First() : string.Empty);
    }

    /// <summary>
    /// LARP warm detection: a non-empty warm manifest, or a <c>blobs</c>/<c>blobs-*</c>
    /// directory holding a manifest or any non-empty blob, in the cache dir or its
    /// <c>pipelines</c> subdirectory.
    /// </summary>
    internal static WarmOutput OutputLarp(string cacheDir, DateTime? sinceUtc)
    {
        // Unlike the vanilla library check, a time bound here is inclusive (>=), and a null bound
        // accepts a manifest of any age.
        static WarmOutput CheckManifest(string dir, DateTime? since)
        {
            try
            {
                var manifest = new System.IO.FileInfo(Path.Combine(dir, LarpWarmManifestFile));
                if (manifest.Exists && manifest.Length > 0 && (since is not { } s || manifest.LastWriteTimeUtc >= s))
                    return new WarmOutput(true, LarpWarmManifestFile, dir);
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
            }
            return WarmOutput.None(dir);
        }

        // Searches the whole tree below the blobs dir for any non-empty file other than the
        // manifest; the evidence is the blobs dir's own name, e.g. "blobs-x". An error partway
        // through enumeration ends the search with no signal.
        static WarmOutput CheckBlobDir(string blobDir, DateTime? since)
        {
            var manifest = CheckManifest(blobDir, since);
            if (manifest.Produced)
                return manifest;
            try
            {
                foreach (var file in System.IO.Directory.EnumerateFiles(blobDir, "*", System.IO.SearchOption.AllDirectories))
                {
                    if (string.Equals(Path.GetFileName(file), LarpWarmManifestFile, StringComparison.OrdinalIgnoreCase))
                        continue;
                    var info = new System.IO.FileInfo(file);
                    if (info.Length > 0 && (since is not { } s || info.LastWriteTimeUtc >= s))
                        return new WarmOutput(true, Path.GetFileName(blobDir), blobDir);
                }
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
            }
            return WarmOutput.None(blobDir);
        }

        // Only direct subdirectories named exactly "blobs" or starting with "blobs-" are
        // inspected, and other folders are ignored.
        static WarmOutput CheckDir(string dir, DateTime? since)
        {
            var manifest = CheckManifest(dir, since);
            if (manifest.Produced)
                return manifest;
            try
            {
                foreach (var candidate in System.IO.Directory.EnumerateDirectories(dir))
                {
                    var name = Path.GetFileName(candidate);
                    if (name.Equals(LarpBlobsDir, StringComparison.OrdinalIgnoreCase)
                     || name.StartsWith("blobs-", StringComparison.OrdinalIgnoreCase))
                    {
                        var blobs = CheckBlobDir(candidate, since);
                        if (blobs.Produced)
                            return blobs;
                    }
                }
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
            }
            return WarmOutput.None(dir);
        }

        if (string.IsNullOrEmpty(cacheDir) || !System.IO.Directory.Exists(cacheDir))
            return WarmOutput.None(cacheDir);

        // The cache root is checked before its "pipelines" subfolder, so evidence at the root is
        // reported first.
        var root = CheckDir(cacheDir, sinceUtc);
        if (root.Produced)
            return root;

        var pipelinesDir = Path.Combine(cacheDir, "pipelines");
        if (System.IO.Directory.Exists(pipelinesDir))
        {
            var nested = CheckDir(pipelinesDir, sinceUtc);
            if (nested.Produced)
                return nested;
        }

        return WarmOutput.None(cacheDir);
    }

    /// <summary>
    /// Creates the cache dir even when both flags are false, and on a write error keeps whatever
    /// markers were already written.
    /// </summary>
    internal static void MarkIncomplete(string cacheDir, bool shaders, bool pipelines)
    {
        if (string.IsNullOrWhiteSpace(cacheDir))
            return;

        try
        {
            System.IO.Directory.CreateDirectory(cacheDir);
            var stamp = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + Environment.NewLine;
            if (shaders)
                System.IO.File.WriteAllText(Path.Combine(cacheDir, ShaderIncompleteMarker), stamp);
            if (pipelines)
                System.IO.File.WriteAllText(Path.Combine(cacheDir, PipelineIncompleteMarker), stamp);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
        }
    }

    /// <summary>
    /// Removes both markers, each independently, so a failure on one does not stop the other.
    /// </summary>
    internal static void ClearIncomplete(string cacheDir)
    {
        if (string.IsNullOrWhiteSpace(cacheDir))
            return;

        DeleteQuietly(Path.Combine(cacheDir, ShaderIncompleteMarker));
        DeleteQuietly(Path.Combine(cacheDir, PipelineIncompleteMarker));
    }

    internal static bool HasShaderIncompleteMarker(string cacheDir)
        => !string.IsNullOrWhiteSpace(cacheDir)
            && System.IO.File.Exists(Path.Combine(cacheDir, ShaderIncompleteMarker));

    internal static bool HasPipelineIncompleteMarker(string cacheDir)
        => !string.IsNullOrWhiteSpace(cacheDir)
            && System.IO.File.Exists(Path.Combine(cacheDir, PipelineIncompleteMarker));

    /// <summary>
    /// Keeps an existing cache seedable after an incomplete warm when it already holds
    /// shader work (or, for LARP, a warm manifest or blobs).
    /// </summary>
    internal static bool HasReusableCache(string cacheDir, bool isLarp)
    {
        // Only the shader marker vetoes reuse here; a leftover pipeline marker does not.
        if (string.IsNullOrWhiteSpace(cacheDir) || !System.IO.Directory.Exists(cacheDir))
            return false;
        // An explicit incomplete marker still vetoes reuse.
        if (HasShaderIncompleteMarker(cacheDir))
            return false;
        try
        {
            var shadersDir = Path.Combine(cacheDir, "shaders");
            // Any entry, file or folder, in "shaders" is enough to treat the cache as reusable.
            if (System.IO.Directory.Exists(shadersDir)
                && System.IO.Directory.EnumerateFileSystemEntries(shadersDir).Any())
            {
                return true;
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
        }

        // For LARP the warm check runs with no time bound, so evidence of any age counts; vanilla
        // caches without shader entries are not reusable.
        return isLarp && OutputLarp(cacheDir, null).Produced;
    }

    /// <summary>
    /// Used for the marker files; a missing file or a failed delete is ignored.
    /// </summary>
    private static void DeleteQuietly(string path)
    {
        try
        {
            if (System.IO.File.Exists(path))
                System.IO.File.Delete(path);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
        }
    }

    /// <summary>
    /// An absent, zero-length or unreadable file all count as empty.
    /// </summary>
    private static bool NonEmpty(string path)
    {
        try
        {
            var info = new System.IO.FileInfo(path);
            return info.Exists && info.Length > 0;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }
}
