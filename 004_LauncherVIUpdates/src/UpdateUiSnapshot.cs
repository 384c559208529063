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
    Failed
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
        _ => "updateFailed"
    };
}
