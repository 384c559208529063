/*
 * Tags the format of a local copy's version number; Unknown is the default.
 */
namespace LauncherVI.Engine;

/// <summary>本地副本版本号的类型。</summary>
internal enum VersionKind
{
    Unknown,
    Date,
    Build,
    Semver
}
