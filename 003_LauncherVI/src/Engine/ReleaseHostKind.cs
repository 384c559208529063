/*
 * Identifies which hosting service type an upstream release source uses.
 */
namespace LauncherVI.Engine;

/// <summary>上游发布源的托管类型。</summary>
internal enum ReleaseHostKind
{
    GitHub,
    Gitea
}
