using System.Globalization;
using System.Text.Json;
using LauncherVI.Engine;
using LauncherVI.Plugins;

namespace LauncherVI;

/// <summary>
/// One plugin's settings, kept as strings in <c>&lt;DataDir&gt;/plugin-settings/&lt;id&gt;.json</c>. The file is read
/// when the store is created; setters change memory only until <see cref="Save"/>.
/// </summary>
internal sealed class PluginSettingsStore : IPluginSettings
{
    private readonly object _gate = new();
    private readonly string _pluginId;
    private readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);

    internal PluginSettingsStore(string pluginId)
    {
        _pluginId = pluginId;
        Load();
    }

    internal static string PathFor(string pluginId)
        => Path.Combine(LauncherPaths.DataDir, "plugin-settings", LauncherPaths.SafeSegment(pluginId) + ".json");

    private void Load()
    {
        try
        {
            var path = PathFor(_pluginId);
            if (!File.Exists(path))
            {
                return;
            }
            using var stream = File.OpenRead(path);
            var stored = JsonSerializer.Deserialize<Dictionary<string, string>>(stream, PluginJson.Options);
            if (stored is null)
            {
                return;
            }
            foreach (var (key, value) in stored)
            {
                _values[key] = value ?? string.Empty;
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            LauncherLog.Write("plugins", _pluginId + "：插件设置读取失败 —— " + error.Message);
        }
    }

    public string Get(string key, string defaultValue = "")
    {
        lock (_gate)
        {
            return key is not null && _values.TryGetValue(key, out var value) ? value : defaultValue;
        }
    }

    public double GetNumber(string key, double defaultValue = 0)
        => double.TryParse(Get(key, string.Empty), NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            ? number
            : defaultValue;

    public bool GetFlag(string key, bool defaultValue = false)
        => bool.TryParse(Get(key, string.Empty), out var flag) ? flag : defaultValue;

    public void Set(string key, string value)
    {
        if (string.IsNullOrEmpty(key))
        {
            return;
        }
        lock (_gate)
        {
            _values[key] = value ?? string.Empty;
        }
    }

    public void SetNumber(string key, double value) => Set(key, value.ToString("R", CultureInfo.InvariantCulture));

    public void SetFlag(string key, bool value) => Set(key, value ? "true" : "false");

    public void Save()
    {
        string json;
        lock (_gate)
        {
            json = JsonSerializer.Serialize(_values, PluginJson.Options);
        }
        try
        {
            LauncherPaths.WriteAllTextAtomic(PathFor(_pluginId), json);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            LauncherLog.Write("plugins", _pluginId + "：插件设置写入失败 —— " + error.Message);
        }
    }

    /// <summary>A copy of every stored pair.</summary>
    internal IReadOnlyList<KeyValuePair<string, string>> Snapshot()
    {
        lock (_gate)
        {
            return _values.ToArray();
        }
    }
}
