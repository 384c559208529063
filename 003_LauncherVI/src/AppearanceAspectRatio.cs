namespace LauncherVI;

/// <summary>窗口比例。</summary>
internal enum AppearanceAspectRatio
{
    Free,
    Ratio16x9,
    Ratio16x10
}
