/*
 * Plain data holders with init-only properties. ParsedVersion holds a version string with its
 * number parts, optional date and kind. UpdateDiff holds the result of comparing the current and
 * latest versions.
 */
namespace LauncherVI.Engine;

/// <summary>
/// 一个本地副本解析出来的版本：原文、数字段、日期和类型。
/// </summary>
internal sealed class ParsedVersion
{
    internal string Raw { get; init; } = string.Empty;
    internal List<int> Numbers { get; init; } = new();
    internal DateTime? Date { get; init; }
    internal VersionKind Kind { get; init; }
}

/// <summary>
/// 更新对比的结果。
/// </summary>
internal sealed class UpdateDiff
{
    internal string Current { get; init; } = string.Empty;
    internal string Latest { get; init; } = string.Empty;
    internal bool HasUpdate { get; init; }
    internal AdapterRelease? Release { get; init; }
    internal string Reason { get; init; } = string.Empty;
}
