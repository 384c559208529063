namespace LauncherVI.Engine;

/// <summary>
/// One measured version cache directory of a port, with its size on disk.
/// </summary>
internal sealed record VersionCacheDir(
	string PortName,
	string Version,
	string CacheDir,
	long Bytes)
{
	internal string SizeText => LauncherPaths.FormatBytes(Bytes);
}

/// <summary>
/// A cache entry the planner deliberately preserves, with the reason for keeping it.
/// </summary>
internal sealed record KeptVersionCache(
	string PortName,
	string Version,
	string CacheDir,
	string Reason);

/// <summary>
/// The version cache directories under a ports root that may be removed,
/// the entries that are kept, and the total size that removal would reclaim.
/// </summary>
internal sealed record CacheCleanupPlan(
	string PortsRoot,
	IReadOnlyList<VersionCacheDir> Removable,
	IReadOnlyList<KeptVersionCache> Kept,
	long RemovableBytes)
{
	internal int Count => Removable.Count;
	/// <summary>
	/// Kept entries never count here: a plan that only keeps caches has no work.
	/// </summary>
	internal bool HasWork => Removable.Count > 0;
	/// <summary>
	/// Formats the RemovableBytes value passed in, rather than a total recomputed from Removable.
	/// </summary>
	internal string RemovableSizeText => LauncherPaths.FormatBytes(RemovableBytes);

	/// <summary>
	/// A null ports root is stored as an empty string. The plan has no removable or kept entries
	/// and zero bytes, so HasWork is false.
	/// </summary>
	internal static CacheCleanupPlan Empty(string portsRoot)
		=> new(portsRoot ?? string.Empty, Array.Empty<VersionCacheDir>(), Array.Empty<KeptVersionCache>(), 0);

	/// <summary>Whether a port/version cache must be preserved by this plan.</summary>
	internal bool IsKept(string portName, string version)
		=> Kept.Any(entry =>
			string.Equals(entry.PortName, portName, StringComparison.OrdinalIgnoreCase) &&
			string.Equals(entry.Version, version, StringComparison.OrdinalIgnoreCase));
}

/// <summary>Result of executing a <see cref="CacheCleanupPlan"/>.</summary>
internal sealed record CacheCleanupOutcome(
	int Deleted,
	int Failed,
	long FreedBytes,
	IReadOnlyList<string> DeletedPaths,
	IReadOnlyList<string> FailedPaths)
{
	internal string FreedSizeText => LauncherPaths.FormatBytes(FreedBytes);
}
