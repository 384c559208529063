namespace LauncherVI.Engine;

/// <summary>
/// 进程完整性级别，取值即 Windows 完整性 SID 的 RID（S-1-16-RID）。Unknown 不与任何 RID 重合。
/// </summary>
internal enum LauncherIntegrityLevel
{
    Unknown = -1,
    Untrusted = 0x0000,
    Low = 0x1000,
    Medium = 0x2000,
    MediumPlus = 0x2100,
    High = 0x3000,
    System = 0x4000
}
