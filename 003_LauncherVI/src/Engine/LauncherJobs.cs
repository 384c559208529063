/*
 * Immutable data that a background job exposes to the UI: a progress value, log entries and a
 * whole-job snapshot built from init-only properties.
 */
using System.Collections.Concurrent;

namespace LauncherVI.Engine;

/// <summary>单个后台任务的进度快照；只承载用户可读状态和已脱敏错误。</summary>
internal sealed record LauncherJobProgress(int Percent, string Phase, string Detail);

/// <summary>任务结束或运行中的脱敏事件；时间和级别仅用于界面列表。</summary>
internal sealed record LauncherJobLogEntry(DateTime At, string Level, string Text);

/// <summary>一个后台任务及其结构化输出的稳定快照。</summary>
internal sealed class LauncherJobSnapshot
{
    public required string Id { get; init; }

    /// <summary>业务类别，不是整份命令行，也不包含任何机密。</summary>
    public required string Kind { get; init; }

    public required string Label { get; init; }

    public string Repo { get; init; } = string.Empty;

    public LauncherJobState State { get; init; }

    public DateTime StartedAt { get; init; }

    public DateTime EndedAt { get; init; }

    /// <summary>
    /// Starts at 0 percent with an empty phase and detail until progress is supplied.
    /// </summary>
    public LauncherJobProgress Progress { get; init; } = new(0, string.Empty, string.Empty);

    public IReadOnlyList<LauncherJobLogEntry> Logs { get; init; } = [];

    public string? Error { get; init; }
}
