/*
 * Builds the read-only launcher snapshot that plugins see. LauncherPluginServices holds the
 * language and greeting delegates, a replaceable host bridge, the event bus, and a machine-load
 * sampler that is attached after construction. Snapshot pulls settings, catalog counts, save
 * slots, active jobs and catalog news from LauncherRuntime into a LauncherInfoSnapshot. Save
 * slots, jobs and the catalog summary are each read in their own try block with a filtered catch.
 * When one of these reads fails, it is logged, its fields stay at their defaults, and the rest are
 * still filled.
 */
using System.IO;
using System.Runtime.Loader;
using LauncherVI.Engine;
using LauncherVI.Plugins;

namespace LauncherVI;

/// <summary>只读的启动器快照。</summary>
internal sealed class LauncherInfoSnapshot : ILauncherInfo
{
    public string Version { get; init; } = string.Empty;
    public string Language { get; init; } = string.Empty;
    public string Greeting { get; init; } = string.Empty;
    public int RepositoryCount { get; init; }
    public int DeployedCount { get; init; }
    public string SelectedRepository { get; init; } = string.Empty;
    public double? ProjectProgress { get; init; }
    public string ProgressMilestone { get; init; } = string.Empty;
    public string LatestEventTitle { get; init; } = string.Empty;
    public string LatestEventDate { get; init; } = string.Empty;
    public int ProjectCount { get; init; }
    public int ActiveThisWeek { get; init; }
    public bool ArchiveIsStale { get; init; }
    public IReadOnlyList<SaveSlotInfo> SaveSlots { get; init; } = Array.Empty<SaveSlotInfo>();
    public IReadOnlyList<JobInfo> ActiveJobs { get; init; } = Array.Empty<JobInfo>();
    /// <summary>
    /// Without a sampler, every reading is a MachineLoad of three -1 values.
    /// </summary>
    internal Func<MachineLoad> LoadSampler { get; init; } = () => new MachineLoad(-1, -1, -1);
    public MachineLoad ReadMachineLoad() => LoadSampler();
}

/// <summary>插件服务。桥接和负载采样器在构造后接线。</summary>
internal sealed class LauncherPluginServices
{
    private readonly Func<string> _language;
    private readonly Func<string> _greeting;
    /// <summary>
    /// This stays null until AttachLoadSampler runs; until then ReadLoad and new snapshots fall
    /// back to the three -1 reading.
    /// </summary>
    private Func<MachineLoad>? _load;
    /// <summary>
    /// The bridge starts as the default instance and can be replaced after construction; facades
    /// read this property each time they need it.
    /// </summary>
    internal IPluginHostBridge Bridge { get; set; } = DefaultHostBridge.Instance;
    internal PluginEventBus Events { get; } = new();

    internal LauncherPluginServices(Func<string> language, Func<string> greeting)
    { _language = language; _greeting = greeting; }

    internal MachineLoad ReadLoad() => _load?.Invoke() ?? new MachineLoad(-1, -1, -1);

    internal LauncherInfoSnapshot Snapshot()
    {
        var settings = LauncherRuntime.Settings;
        var catalog = LauncherRuntime.Catalog;
        var counts = catalog.Summary();

        // 存档。
        var slots = new List<SaveSlotInfo>();
        // Only I/O, access and invalid-operation errors are caught; any other exception leaves
        // Snapshot. Slots added before the failure are kept.
        try
        {
            // Matching a slot against the active id ignores case, and a slot with an empty title
            // shows its id instead.
            string active = settings.Saves.ActiveSlot;
            foreach (SaveRoot root in LauncherSaves.DiscoverRoots(null))
                foreach (SaveSlot s in LauncherSaves.ListSlots(root.SavesDir))
                    slots.Add(new SaveSlotInfo
                    {
                        Id = s.Id, Title = s.Title.Length > 0 ? s.Title : s.Id,
                        Modified = s.ModifiedLabel, SizeBytes = s.Size,
                        IsActive = string.Equals(s.Id, active, StringComparison.OrdinalIgnoreCase),
                    });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        { LauncherLog.Write("plugins", $"读取存档失败：{ex.Message}"); }

        // 任务。
        var jobs = new List<JobInfo>();
        try
        {
            // Only InvalidOperationException is caught here; jobs added before it are kept.
            foreach (LauncherJobSnapshot j in LauncherRuntime.Jobs.Active())
                jobs.Add(new JobInfo { Id = j.Id, Label = j.Label, Percent = j.Progress.Percent });
        }
        catch (Exception ex) when (ex is InvalidOperationException)
        { LauncherLog.Write("plugins", $"读取任务失败：{ex.Message}"); }

        double? progress = null;
        string milestone = string.Empty, latestTitle = string.Empty, latestDate = string.Empty;
        int projectCount = 0, menuVersions = 0;
        bool stale = true;

        try
        {
            IReadOnlyList<CatalogProject> projects = catalog.Projects();
            projectCount = projects.Count;
            // This counts projects pushed within the last seven days, inclusive. Values 0 and 7
            // count, while 8 and negative values such as -1 don't.
            menuVersions = projects.Count(p => p.DaysSincePush is >= 0 and <= 7);
            // Only the first item of this News result is used; if there are none, the title and
            // date stay empty.
            NewsItem? latest = catalog.News(24, 30).FirstOrDefault();
            if (latest is not null)
            {
                // An empty title falls back to the item's kind label.
                latestTitle = latest.Title.Length > 0 ? latest.Title : latest.KindLabel;
                latestDate = latest.DateLabel;
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or System.Text.Json.JsonException)
        { LauncherLog.Write("plugins", $"读取档案摘要失败：{ex.Message}"); }

        // The snapshot captures the sampler as it is now, so attaching one later doesn't change
        // snapshots already returned. RepositoryCount and DeployedCount take the first and third
        // values of Summary's result.
        return new LauncherInfoSnapshot
        {
            Version = LauncherBuildInfo.DisplayVersion,
            Language = _language(),
            Greeting = _greeting(),
            RepositoryCount = counts.Item1,
            DeployedCount = counts.Item3,
            SelectedRepository = settings.Ui.SelectedRepo,
            ProjectProgress = progress,
            ProgressMilestone = milestone,
            LatestEventTitle = latestTitle,
            LatestEventDate = latestDate,
            ProjectCount = projectCount,
            ActiveThisWeek = menuVersions,
            ArchiveIsStale = stale,
            SaveSlots = slots,
            ActiveJobs = jobs,
            LoadSampler = _load ?? (() => new MachineLoad(-1, -1, -1)),
        };
    }

    /// <summary>
    /// Replaces any earlier sampler; both ReadLoad and later snapshots pick up the new one.
    /// </summary>
    internal void AttachLoadSampler(Func<MachineLoad> sampler) => _load = sampler;

    internal string Language => _language();
}
