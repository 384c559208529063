namespace LauncherVI;

/// <summary>窗口样式：Windows 10 或 Windows 11（圆角、云母）。</summary>
internal enum AppearanceWindowStyle
{
    Windows10,
    Windows11
}
