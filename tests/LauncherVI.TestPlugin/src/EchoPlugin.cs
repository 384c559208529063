using LauncherVI.Plugins;

namespace LauncherVI.TestPlugin;

/// <summary>Uses a few host services on Initialize and answers "ping" on the plugin bus with "pong".</summary>
public sealed class EchoPlugin : ILauncherPlugin
{
    private IPluginHost? _host;
    private IDisposable? _subscription;

    public void Initialize(IPluginHost host)
    {
        _host = host;
        host.Storage.TryWriteText("initialized.txt", host.Manifest.Id);
        host.Theme.OverrideBrush("AccentBrush", Windows.UI.Color.FromArgb(255, 0x33, 0x66, 0xCC));
        _subscription = host.Bus.Subscribe("ping", (_, payload) => host.Bus.Publish("pong", payload + "!"));
    }

    public void Shutdown()
    {
        _subscription?.Dispose();
        _subscription = null;
        _host?.Storage.TryWriteText("shutdown.txt", "bye");
        _host = null;
    }
}
