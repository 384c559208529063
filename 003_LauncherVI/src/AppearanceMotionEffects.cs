namespace LauncherVI;

/// <summary>动效：完整、速度优先（强制纯色背景）或关闭。</summary>
internal enum AppearanceMotionEffects
{
    Full,
    Speed,
    Off
}
