namespace LauncherVI.Engine;

/// <summary>
/// 任务状态。Running 必须是 0：LauncherJob 的构造不设状态，新任务即处于运行中。
/// </summary>
internal enum LauncherJobState
{
    Running = 0,
    Done,
    Failed,
    Cancelled
}
