namespace LauncherVI.Engine;

/// <summary>
/// The cached file path, its size in bytes, and whether an already
/// cached file was reused.
/// </summary>
internal readonly record struct RepositoryDownloadOutcome(string File, long Bytes, bool Reused);
