/*
 * Holds results for planning installer runs. There is one plan record, one record for a --help
 * probe of an installer, and one scored candidate entry file. Their init-only properties default
 * to empty strings and empty lists rather than null.
 */
namespace LauncherVI.Engine;

/// 安装包静默安装规划结果。
internal sealed class SilentPlan
{
    internal bool Ok { get; init; }
    internal string Strategy { get; init; } = string.Empty;
    internal string Exe { get; init; } = string.Empty;
    internal List<string> Args { get; init; } = new();
    internal string Note { get; init; } = string.Empty;
    internal string Reason { get; init; } = string.Empty;
}

/// 单个安装包的 --help 探测结果。
internal sealed class HelpProbe
{
    internal bool Ok { get; init; }
    /// <summary>
    /// This is nullable, so a probe with no exit code differs from one that returned zero.
    /// </summary>
    internal int? Code { get; init; }
    internal string Text { get; init; } = string.Empty;
    internal string Error { get; init; } = string.Empty;
    internal bool Skipped { get; init; }
}

/// 入口候选。
internal sealed class EntryCandidate
{
    internal string Relative { get; init; } = string.Empty;
    internal string Absolute { get; init; } = string.Empty;
    internal string Extension { get; init; } = string.Empty;
    internal string Name { get; init; } = string.Empty;
    internal int Score { get; init; }
}
