/*
 * Positional record bundling two flags with read-only lists of install targets and records to
 * remove.
 */
using System.Collections.Generic;

namespace LauncherVI;

internal sealed record ModRepoPickerResult(
    bool Confirmed,
    bool GoToRepoPicker,
    IReadOnlyList<ModTargetBuild> InstallTargets,
    IReadOnlyList<WorkshopInstalledRecord> RemoveRecords);
