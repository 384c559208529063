namespace LauncherVI.Plugins;

/// <summary>Commands run by <see cref="IPluginHost.ExecuteCommand"/>.</summary>
public interface ICommandProvider
{
    /// <summary>
    /// The host runs these through IPluginHost.ExecuteCommand.
    /// </summary>
    IEnumerable<PluginCommand> GetCommands();
}
