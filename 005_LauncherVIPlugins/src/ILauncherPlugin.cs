namespace LauncherVI.Plugins;

/// <summary>A launcher extension.</summary>
public interface ILauncherPlugin
{
    /// <summary>Runs once after load.</summary>
    void Initialize(IPluginHost host);

    /// <summary>Runs on unload and on shutdown.</summary>
    void Shutdown();
}
