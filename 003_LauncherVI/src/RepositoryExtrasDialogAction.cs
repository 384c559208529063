namespace LauncherVI;

/// <summary>How the extras dialog was left: download the ticked extras, or skip every extra for this launch.</summary>
internal enum RepositoryExtrasDialogAction
{
    DownloadSelected,
    SkipAllTemporary
}
