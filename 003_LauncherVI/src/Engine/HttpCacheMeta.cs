namespace LauncherVI.Engine;

/// <summary>
/// 一份 HTTP 缓存文档的校验信息，以 Web 默认（camelCase）序列化。FetchedAt 为 "o" 格式的 UTC 时间。
/// </summary>
internal sealed class HttpCacheMeta
{
    public string ETag { get; set; } = string.Empty;
    public string LastModified { get; set; } = string.Empty;
    public string FetchedAt { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
}
