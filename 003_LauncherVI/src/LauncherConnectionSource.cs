namespace LauncherVI;

/// <summary>GitHub 内容的下载来源：直连或三个镜像之一，或 jsDelivr。以名称存入 connection.json。</summary>
internal enum LauncherConnectionSource
{
    GitHub,
    GhproxyNet,
    GhProxyCom,
    Ghfast,
    JsDelivr
}
