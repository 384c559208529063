/*
 * Groups an ordered install list, missing dependency items, unresolved dependency ids, and a cycle
 * flag with its ids.
 */
namespace LauncherVI;

internal sealed record WorkshopDependencyPlan(
    IReadOnlyList<WorkshopItem> OrderedInstallList,
    IReadOnlyList<WorkshopItem> MissingDependencies,
    IReadOnlyList<string> UnresolvedDependencyIds,
    bool CycleDetected,
    IReadOnlyList<string> CycleIds);
