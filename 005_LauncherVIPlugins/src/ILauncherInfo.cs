namespace LauncherVI.Plugins;

/// <summary>What a plugin may read about the launcher.</summary>
public interface ILauncherInfo
{
    string Version { get; }
    string Language { get; }

    /// <summary>Repositories in the local catalog.</summary>
    int RepositoryCount { get; }

    /// <summary>How many of them are deployed on this machine.</summary>
    int DeployedCount { get; }

    /// <summary>The selected repository, null until one is picked.</summary>
    string? SelectedRepository { get; }

    /// <summary>
    /// Null means no progress value, which is distinct from zero.
    /// </summary>
    double? ProjectProgress { get; }
    string ProgressMilestone { get; }
    string LatestEventTitle { get; }
    string LatestEventDate { get; }
    int ProjectCount { get; }
    int ActiveThisWeek { get; }
    bool ArchiveIsStale { get; }
    /// <summary>
    /// These are read-only lists; plugins cannot add slots or jobs through them.
    /// </summary>
    IReadOnlyList<SaveSlotInfo> SaveSlots { get; }
    IReadOnlyList<JobInfo> ActiveJobs { get; }
    string Greeting { get; }

    MachineLoad ReadMachineLoad();
}
