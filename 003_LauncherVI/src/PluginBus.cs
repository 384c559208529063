using LauncherVI.Engine;
using LauncherVI.Plugins;

namespace LauncherVI;

/// <summary>The one publish/subscribe channel all plugins share. Topics compare ignoring case; a handler
/// gets the topic and the payload.</summary>
internal sealed class PluginBus
{
    private readonly object _gate = new();
    private readonly List<Subscription> _subscriptions = [];
    private readonly List<string> _topics = [];

    internal IReadOnlyList<string> KnownTopics
    {
        get
        {
            lock (_gate)
            {
                return _topics.ToArray();
            }
        }
    }

    internal void Publish(string publisherId, string topic, string payload)
    {
        Subscription[] targets;
        lock (_gate)
        {
            Remember(topic);
            targets = _subscriptions.Where(s => string.Equals(s.Topic, topic, StringComparison.OrdinalIgnoreCase)).ToArray();
        }
        // Handlers run outside the lock, so a handler may publish or subscribe in turn.
        foreach (var subscription in targets)
        {
            try
            {
                subscription.Handler(topic, payload ?? string.Empty);
            }
            catch (Exception error)
            {
                LauncherLog.Write("plugins", $"{subscription.PluginId}：总线 {topic}（来自 {publisherId}）处理失败 —— {error.Message}");
            }
        }
    }

    internal IDisposable Subscribe(string pluginId, string topic, Action<string, string> handler)
    {
        var subscription = new Subscription(this, pluginId, topic, handler);
        lock (_gate)
        {
            Remember(topic);
            _subscriptions.Add(subscription);
        }
        return subscription;
    }

    private void Remember(string topic)
    {
        if (!_topics.Contains(topic, StringComparer.OrdinalIgnoreCase))
        {
            _topics.Add(topic);
        }
    }

    private void Remove(Subscription subscription)
    {
        lock (_gate)
        {
            _subscriptions.Remove(subscription);
        }
    }

    private sealed class Subscription(PluginBus bus, string pluginId, string topic, Action<string, string> handler) : IDisposable
    {
        internal string PluginId { get; } = pluginId;
        internal string Topic { get; } = topic;
        internal Action<string, string> Handler { get; } = handler;

        public void Dispose() => bus.Remove(this);
    }
}

/// <summary>One plugin's handle on the shared <see cref="PluginBus"/>.</summary>
internal sealed class PluginBusHandle : IPluginBus
{
    private readonly PluginBus _bus;
    private readonly string _pluginId;

    internal PluginBusHandle(PluginBus bus, string pluginId)
    {
        _bus = bus;
        _pluginId = pluginId;
    }

    public void Publish(string topic, string payload)
    {
        if (!string.IsNullOrWhiteSpace(topic))
        {
            _bus.Publish(_pluginId, topic, payload);
        }
    }

    public IDisposable Subscribe(string topic, Action<string, string> handler)
        => _bus.Subscribe(_pluginId, topic ?? string.Empty, handler);

    public IReadOnlyList<string> KnownTopics => _bus.KnownTopics;
}
