namespace LauncherVI.Plugins;

/// <summary>How a mod's staged files touch the game folder.</summary>
public enum ModFileActionKind
{
    /// <summary>
    /// The values are implicitly 0 to 3, so reordering them changes any stored numbers.
    /// </summary>
    Copy,
    EnsureDirectory,
    Delete,
    TouchDirectory
}
