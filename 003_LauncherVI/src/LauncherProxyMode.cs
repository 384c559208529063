namespace LauncherVI;

/// <summary>代理方式：跟随系统、自定义地址或不用代理。</summary>
internal enum LauncherProxyMode
{
    System,
    Custom,
    Disabled
}
