namespace LauncherVI.Engine;

/// <summary>
/// Holds the result of interpreting a game's exit code; IsCrash depends only on Code.
/// </summary>
internal sealed class ExitDiagnosis
{
    /// <summary>The raw exit code, unmodified.</summary>
    internal uint Code { get; init; }

    /// <summary>True for Windows exception codes (<c>0xC...</c>).</summary>
    internal bool IsCrash => Code >= 0xC0000000;

    /// <summary>A one-line name for the failure (Chinese).</summary>
    internal string Title { get; init; } = string.Empty;

    /// <summary>What to do next (Chinese).</summary>
    internal string Hint { get; init; } = string.Empty;
}

/// <summary>A memory-allocation failure reported in the renderer's startup log.</summary>
internal sealed class VictoryLogEvidence
{
    /// <summary>
    /// All three sizes are in megabytes, as parsed from the renderer log.
    /// </summary>
    internal int RefusedMb { get; init; }
    internal int TotalMb { get; init; }
    internal int AvailableMb { get; init; }
    internal string File { get; init; } = string.Empty;
    internal string Name { get; init; } = string.Empty;
    internal string Error { get; init; } = string.Empty;
}

/// <summary>What a game's crash report says about an unhandled exception.</summary>
internal sealed class GameCrashEvidence
{
    /// <summary>
    /// File is the crash report the other values were read from.
    /// </summary>
    internal string File { get; init; } = string.Empty;
    internal string Name { get; init; } = string.Empty;
    internal string Exception { get; init; } = string.Empty;
    internal string Frame { get; init; } = string.Empty;
}
