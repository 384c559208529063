/*
 * Immutable workshop install snapshot: active records, installed/outdated/enabled repo counts, and
 * an update flag.
 */
namespace LauncherVI;

internal sealed record WorkshopModInstallSummary(
    IReadOnlyList<WorkshopInstalledRecord> ActiveRecords,
    int InstalledRepoCount,
    int OutdatedRepoCount,
    int EnabledRepoCount,
    bool HasUpdate);
