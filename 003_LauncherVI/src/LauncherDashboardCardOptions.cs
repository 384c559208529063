/*
 * Holds three switches for optional dashboard cards, all off by default. The event arguments carry
 * a new set of switches and a flag saying whether that set was saved.
 */
namespace LauncherVI;

/// <summary>Persisted launcher dashboard card overrides.</summary>
public sealed record LauncherDashboardCardOptions(
    bool ShowProjectProgress,
    bool ShowNewsTimeline,
    bool ShowEngineeringArchive)
{
    public static LauncherDashboardCardOptions Defaults { get; } = new(false, false, false);

    public bool AnyEnabled =>
        ShowProjectProgress || ShowNewsTimeline || ShowEngineeringArchive;
}

public sealed class LauncherDashboardCardsChangedEventArgs(
    LauncherDashboardCardOptions options,
    bool saved) : EventArgs
{
    public LauncherDashboardCardOptions Options { get; } = options;
    public bool Saved { get; } = saved;
}
