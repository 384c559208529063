namespace LauncherVI.Plugins;

/// <summary>Kinds a plugin setting can have.</summary>
public static class PluginSettingTypes
{
    public const string String = "string";
    public const string Bool = "bool";
    public const string Number = "number";
    public const string Enum = "enum";
}

/// <summary>Fixed constants the core and the plugins both compile against. <see cref="Version"/> is the plugin API version.</summary>
public static class PluginContract
{
    /// <summary>
    /// A const is copied into each compiled plugin, so a plugin keeps the Version it was built
    /// against until it is rebuilt.
    /// </summary>
    public const int Version = 6;
    public const string ManifestFileName = "plugin.json";
    public const string PluginDirectoryName = "plugins";
}
