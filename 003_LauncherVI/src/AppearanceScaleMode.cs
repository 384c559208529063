namespace LauncherVI;

/// <summary>界面缩放方式：跟随系统、自适应或自定义百分比。</summary>
internal enum AppearanceScaleMode
{
    System,
    Adaptive,
    Custom
}
