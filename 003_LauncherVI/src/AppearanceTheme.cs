namespace LauncherVI;

/// <summary>界面主题；顺序与主题下拉框一致。</summary>
internal enum AppearanceTheme
{
    Light,
    Dark,
    System
}
