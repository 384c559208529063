/*
 * Immutable result of a batch mod operation: success, summary, installed/uninstalled/failed
 * counts, per-repo details, and a backup notice flag that defaults to false.
 */
namespace LauncherVI;

internal sealed record ModBatchOperationResult(
    bool Ok,
    string Summary,
    int InstalledCount,
    int UninstalledCount,
    int FailedCount,
    IReadOnlyList<ModRepoOperationDetail> Details,
    bool ShowBackupNotice = false
);
