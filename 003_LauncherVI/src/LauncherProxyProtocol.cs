namespace LauncherVI;

/// <summary>自定义代理的协议。顺序与连接面板协议下拉框的序号一致。</summary>
internal enum LauncherProxyProtocol
{
    Http = 0,
    Https = 1,
    Socks5 = 2
}
