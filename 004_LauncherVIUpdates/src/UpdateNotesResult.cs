namespace LauncherVI.Updates;

/// <summary>
/// Release notes for one version. Notes is null when no source had any; Failed is true only when
/// no source could be read at all.
/// </summary>
public sealed record UpdateNotesResult(string? Notes, bool Failed);
