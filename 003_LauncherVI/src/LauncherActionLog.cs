using System.Net.Http;

namespace LauncherVI;

/// <summary>Short failure descriptions for log lines that must carry no token, address or reply text.</summary>
internal static class LauncherActionLog
{
    /// <summary>
    /// The exception type, plus the HTTP status or network error kind when there is one; never the
    /// message.
    /// </summary>
    internal static string DescribeFailure(Exception exception) => exception switch
    {
        HttpRequestException { StatusCode: { } status } => $"http-{(int)status}",
        HttpRequestException network => $"network-{network.HttpRequestError}",
        OperationCanceledException or TimeoutException => "timeout",
        _ => exception.GetType().Name,
    };
}
