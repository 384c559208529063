using LauncherVI.Updates;

namespace LauncherVI.Engine;

/// <summary>
/// 一个端口部署（安装 / 重装 / 修复）的结果。
/// </summary>
internal sealed class DeployOutcome
{
    /// <summary>成功时带上刷新过的 Installed 登记。</summary>
    internal InstalledPort? Port { get; init; }

    /// <summary>失败的一句话。</summary>
    internal string? Error { get; init; }

    /// <summary>被跳过、不算失败。</summary>
    internal bool Skipped { get; init; }

    /// <summary>
    /// Ok depends only on Port, so a skipped outcome without a port reads as not Ok.
    /// </summary>
    internal bool Ok => Port is not null;
}
