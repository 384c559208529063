using System.Globalization;
using System.Text.Json;
using LauncherVI.Engine;

namespace LauncherVI;

/// <summary>The three home-screen dashboard cards.</summary>
internal enum DashboardCardKind
{
    Progress,
    Timeline,
    Archive,
}

/// <summary>
/// What the dashboard cards show, from the public dashboard or the offline catalog. Lists are never
/// null; absent figures are null.
/// </summary>
internal sealed record LauncherDashboardCardsSnapshot(
    bool IsStale,
    decimal? ProgressScore,
    string? FurthestMilestone,
    int? RankedCount,
    IReadOnlyList<LauncherDashboardEvent> Timeline,
    int? ProjectCount,
    int? ActiveThisWeek,
    IReadOnlyList<LauncherDashboardProject> Projects);

/// <summary>One news timeline entry; Url is what a click on the timeline card opens.</summary>
internal sealed record LauncherDashboardEvent(string Title, string? Date, string? Url);

/// <summary>One engineering-archive entry.</summary>
internal sealed record LauncherDashboardProject(string Repository, string Title, string? Progress, string? Status);

/// <summary>Whether dashboard data is too old to show without a "stale" badge.</summary>
internal static class LauncherDashboardFreshness
{
    /// <summary>Data generated longer ago than this counts as stale.</summary>
    internal static TimeSpan MaxAge { get; } = TimeSpan.FromHours(24);

    /// <summary>True when the generation time is missing, unreadable or older than MaxAge.</summary>
    internal static bool IsStale(string? generatedAt) => IsStale(generatedAt, DateTimeOffset.UtcNow);

    internal static bool IsStale(string? generatedAt, DateTimeOffset nowUtc) =>
        !DateTimeOffset.TryParse(generatedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var generated)
        || nowUtc - generated > MaxAge;
}

/// <summary>
/// Which dashboard cards the user turned on, kept in dashboard-cards.json in the data directory.
/// </summary>
internal static class LauncherDashboardCardsPreferences
{
    internal static string FilePath => Path.Combine(LauncherPaths.DataDir, "dashboard-cards.json");

    /// <summary>The saved choice, or all cards off when nothing readable is saved.</summary>
    internal static LauncherDashboardCardOptions Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<LauncherDashboardCardOptions>(File.ReadAllText(FilePath), LauncherData.Json) ?? LauncherDashboardCardOptions.Defaults
                : LauncherDashboardCardOptions.Defaults;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            LauncherLog.Write("dashboard", "首页卡片设置读取失败：" + error.Message);
            return LauncherDashboardCardOptions.Defaults;
        }
    }

    /// <summary>False when the choice could not be written.</summary>
    internal static bool Save(LauncherDashboardCardOptions options)
    {
        try
        {
            LauncherPaths.WriteAllTextAtomic(FilePath, JsonSerializer.Serialize(options, LauncherData.Json));
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            LauncherLog.Write("dashboard", "首页卡片设置保存失败：" + error.Message);
            return false;
        }
    }
}
