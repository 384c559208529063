namespace LauncherVI;

/// <summary>
/// Process-wide connection state. The saved choice survives restarts;
/// the most recent probe results are held only in memory and always carry the
/// settings snapshot that produced them, so stale results cannot drive a choice
/// belonging to a different setting.
/// </summary>
internal static class LauncherConnectionRuntime
{
    /// <summary>
    /// A missing, oversized or malformed file, or an unusable data folder, yields the defaults here
    /// instead of failing the type initializer.
    /// </summary>
    private static LauncherConnectionSettings _settings = LauncherConnectionFile.Load();
    private static IReadOnlyDictionary<LauncherConnectionSource, LauncherProbeResult> _lastProbeResults =
        new Dictionary<LauncherConnectionSource, LauncherProbeResult>();
    private static bool _hasProbeResults;

    /// <summary>
    /// Volatile reads let any thread see the latest published snapshot without taking a lock.
    /// </summary>
    internal static LauncherConnectionSettings Settings => Volatile.Read(ref _settings);

    /// <summary>Latest probe results; may be empty if no test has run this session.</summary>
    internal static IReadOnlyDictionary<LauncherConnectionSource, LauncherProbeResult> LastProbeResults
        => Volatile.Read(ref _lastProbeResults);

    internal static bool HasProbeResults => Volatile.Read(ref _hasProbeResults);

    /// <summary>
    /// Recomputed on every read from the current settings and results, so it follows a settings
    /// change at once.
    /// </summary>
    internal static LauncherRouteDecision RouteDecision
        => LauncherConnectionRoutes.Resolve(Settings, LastProbeResults);

    /// <summary>
    /// Persists the selection for the next launch. Probe results are deliberately
    /// discarded: they measure the old configuration, and a mode switch must not
    /// route on them. The next test measures the new configuration. Returns whether
    /// the settings reached disk, so the caller can report the in-memory-only state
    /// instead of implying it survived.
    /// </summary>
    internal static bool Apply(LauncherConnectionSettings settings)
    {
        settings = settings.Normalize();
        Volatile.Write(ref _settings, settings);
        // Results are cleared whether or not the save below succeeds, because they measured the
        // previous settings.
        Volatile.Write(ref _lastProbeResults, new Dictionary<LauncherConnectionSource, LauncherProbeResult>());
        Volatile.Write(ref _hasProbeResults, false);
        return LauncherConnectionFile.Save(settings);
    }

    /// <summary>
    /// Publishes probe results only while the settings they measured are still in
    /// force. A test can outlive a setting change; publishing late would label old
    /// results with the new snapshot and route on them.
    /// </summary>
    internal static void PublishProbeResults(
        LauncherConnectionSettings measuredSettings,
        IReadOnlyDictionary<LauncherConnectionSource, LauncherProbeResult> results)
    {
        // Results measured under a snapshot that is no longer current are dropped silently;
        // nothing is published.
        if (Settings != measuredSettings)
        {
            return;
        }

        // A copy is stored so the caller cannot change the published results by changing its own
        // dictionary later.
        Volatile.Write(ref _lastProbeResults, new Dictionary<LauncherConnectionSource, LauncherProbeResult>(results));
        Volatile.Write(ref _hasProbeResults, true);
    }
}
