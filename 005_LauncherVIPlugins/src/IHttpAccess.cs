namespace LauncherVI.Plugins;

/// <summary>Outbound HTTP.</summary>
public interface IHttpAccess
{
    /// <summary>Creates a new client. Dispose it when done.</summary>
    HttpClient CreateClient();

    /// <summary>Description of the connection the next requests will use, e.g. "System proxy".</summary>
    string DescribeRoute();
}
