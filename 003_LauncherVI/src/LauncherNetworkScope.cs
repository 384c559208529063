/*
 * Names the two network ranges that a proxy setting can cover.
 */
namespace LauncherVI;

/// <summary>代理设置作用的网络范围：下载，或公开网站（其余请求）。</summary>
internal enum LauncherNetworkScope
{
    Download,
    PublicWebsite
}
