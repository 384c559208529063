namespace LauncherVI.Plugins;

/// <summary>Standalone mods a plugin contributes.</summary>
public interface IModProvider
{
    /// <summary>
    /// Contribute later resolves one of these definitions for a launch.
    /// </summary>
    IEnumerable<ModDefinition> GetMods();

    /// <summary>Resolve one mod for a launch.</summary>
    ModContribution Contribute(ModLaunchContext context);
}
