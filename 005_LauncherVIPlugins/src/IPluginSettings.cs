namespace LauncherVI.Plugins;

/// <summary>
/// Implemented by plugins that want to hear about settings changes.
/// </summary>
public interface IPluginSettingsObserver
{
    /// <summary>Invoked when the plugin's settings changed.</summary>
    void OnSettingsChanged();
}

/// <summary>Per-plugin settings. Values are stored as strings; the typed accessors parse them and fall back to the supplied default.</summary>
public interface IPluginSettings
{
    string Get(string key, string defaultValue = "");
    double GetNumber(string key, double defaultValue = 0);
    bool GetFlag(string key, bool defaultValue = false);

    /// <summary>
    /// Setters change values only; nothing reaches disk until Save.
    /// </summary>
    void Set(string key, string value);
    void SetNumber(string key, double value);
    void SetFlag(string key, bool value);

    /// <summary>Write changes to disk.</summary>
    void Save();
}
