/*
 * Smooths the speed level from DanmakuActivity.ResolveLevel by holding changes among levels 2 and
 * up until a minimum dwell passes, and defines a record for one activity reading.
 */
namespace LauncherV.Danmaku;

internal sealed class DanmakuSpeedGauge
{
    /// <summary>
    /// MinValue marks that no change has happened yet, so the first change skips the dwell check.
    /// </summary>
    private long _changedAtMs = long.MinValue;

    internal int Level { get; private set; } = 1;

    internal int Update(
        string phase,
        double? tps,
        double? cps,
        bool rateLimited,
        int? serverLevel,
        long nowMs)
    {
        var requested = DanmakuActivity.ResolveLevel(
            phase, tps, cps, rateLimited, serverLevel, Level);
        if (requested == Level)
            return Level;

        var serverLedRamp = serverLevel is null && requested >= 2 && Level >= 2;
        // Without a server level, a move from 2 to 3 within SpeedMinDwellMs of the last change is
        // held, but a drop to 1 applies at once.
        if (serverLedRamp && _changedAtMs != long.MinValue && nowMs - _changedAtMs < DanmakuActivity.SpeedMinDwellMs)
            return Level;

        Level = requested;
        _changedAtMs = nowMs;
        return Level;
    }

    internal void Reset()
    {
        Level = 1;
        _changedAtMs = long.MinValue;
    }
}

internal readonly record struct DanmakuActivityReading(
    string Label,
    string Text,
    long TurnElapsedMs,
    long PhaseElapsedMs,
    int Level,
    bool Active);
