namespace LauncherVI.Plugins;

/// <summary>Loosely typed shared channel between plugins. Payloads are strings.</summary>
public interface IPluginBus
{
    /// <summary>
    /// Structured data has to be serialised into the string payload, e.g. as JSON.
    /// </summary>
    void Publish(string topic, string payload);
    /// <summary>
    /// Dispose the returned handle to end the subscription.
    /// </summary>
    IDisposable Subscribe(string topic, Action<string, string> handler);
    IReadOnlyList<string> KnownTopics { get; }
}
