/*
 * Immutable record of one launch log capture: time, path, lines, truncation.
 */
namespace LauncherVI.Engine;

internal sealed record LauncherLogSession(DateTime At, string Path, IReadOnlyList<string> Lines, bool Truncated);
