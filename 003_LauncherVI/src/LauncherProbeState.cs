namespace LauncherVI;

/// <summary>一次下载来源探测的结果。</summary>
internal enum LauncherProbeState
{
    Available,
    Unavailable,
    TimedOut
}
