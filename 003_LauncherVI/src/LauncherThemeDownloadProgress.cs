/*
 * Immutable pair of received and total counts for reporting download progress.
 */
namespace LauncherVI;

internal readonly record struct LauncherThemeDownloadProgress(long Received, long Total);
