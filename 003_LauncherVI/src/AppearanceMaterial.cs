namespace LauncherVI;

/// <summary>窗口背景材质。</summary>
internal enum AppearanceMaterial
{
    Mica,
    MicaAlt,
    AcrylicThin,
    AcrylicBase,
    Solid
}
