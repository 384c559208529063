namespace LauncherVI.Updates;

public enum UpdateUiActivity
{
    NotConfigured,
    Idle,
    Checking,
    Downloading,
    StartingHelper,
    UpToDate,
    Available,
    Failed,
    /// <summary>The package is downloaded and verified; the launcher restarts into the helper.</summary>
    ReadyToRestart,
    /// <summary>An automatic check running without the user asking for it.</summary>
    BackgroundCheck
}

public sealed record UpdateUiSnapshot(
    UpdateUiActivity Activity,
    string? Version = null,
    double? Progress = null,
    bool IsWorking = false,
    bool CanInstall = false,
    bool SourceConfigured = false,
    string? Notes = null,
    bool NotesFailed = false,
    string? SkippedTag = null)
{
    /// <summary>
    /// Text shown in place of the StatusKey text, such as a failure message.
    /// </summary>
    public string? Status { get; init; }

    /// <summary>
    /// Whether the running action may still be cancelled from the UI.
    /// </summary>
    public bool CanCancel { get; init; }

    public static UpdateUiSnapshot Available(UpdateRelease release, bool isSkipped = false)
        => new(UpdateUiActivity.Available, release.Version, null, false, true, true, null, false, isSkipped ? release.Version : null);

    public static UpdateUiSnapshot Preparing(string version)
        => new(UpdateUiActivity.Downloading, version, null, true, false, true);

    /// <summary>
    /// An indeterminate state has no progress value and shows as working.
    /// </summary>
    public static UpdateUiSnapshot FromUiThread(UpdateUiActivity activity, string version, bool IsIndeterminate, bool CanCancel)
        => new(activity, version, null, IsIndeterminate, false, true) { CanCancel = CanCancel };

    public static UpdateUiSnapshot Failed(string message)
        => new(UpdateUiActivity.Failed, null, null, false, false, true) { Status = message };

    /// <summary>
    /// The offer an install leaves when it ends without closing the launcher. After a failure it
    /// stays Failed with its reason, so the user sees why, and can still install again.
    /// </summary>
    public static UpdateUiSnapshot AfterInstall(UpdateRelease release, bool isSkipped, UpdateUiSnapshot? failure)
        => Available(release, isSkipped) with { Activity = failure?.Activity ?? UpdateUiActivity.Available, Status = failure?.Status };

    public static UpdateUiSnapshot Idle(string version)
        => new(UpdateUiActivity.Idle, version, null, false, false, true);

    /// <summary>
    /// Null when no progress is set or it is NaN or infinite. Otherwise clamped to 0..100, e.g. 130
    /// becomes 100 and -5 becomes 0.
    /// </summary>
    public double? ProgressPercent
    {
        get
        {
            if (Progress is not { } progress || !double.IsFinite(progress))
            {
                return null;
            }
            return Math.Clamp(progress, 0, 100);
        }
    }

    /// <summary>
    /// The status line's text: Status when set, otherwise the StatusKey text.
    /// </summary>
    public string StatusText(Func<string, string> localize) => Status ?? localize(StatusKey);

    /// <summary>
    /// Enum values outside the listed cases fall back to the failed text key.
    /// </summary>
    public string StatusKey => Activity switch
    {
        UpdateUiActivity.NotConfigured => "updateSourceNotConfigured",
        UpdateUiActivity.Idle => "updateIdle",
        UpdateUiActivity.Checking => "updateChecking",
        UpdateUiActivity.Downloading => "updateDownloading",
        UpdateUiActivity.StartingHelper => "updateStartingHelper",
        UpdateUiActivity.UpToDate => "updateLatest",
        UpdateUiActivity.Available => "updateAvailable",
        UpdateUiActivity.Failed => "updateFailed",
        UpdateUiActivity.ReadyToRestart => "updateReadyToRestart",
        UpdateUiActivity.BackgroundCheck => "updateChecking",
        _ => "updateFailed"
    };
}
