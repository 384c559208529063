using System.Text.Json.Serialization;

namespace LauncherVI.Plugins;

/// <summary>A plugin's <c>plugin.json</c>: who it is, what it loads and which capabilities it asks for.</summary>
public sealed class PluginManifest
{
    /// <summary>The capabilities the host knows; anything else is treated as refused.</summary>
    public static readonly IReadOnlyList<string> KnownCapabilities = new[] { "theme.override", "mods.launch", "storage.write" };

    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Author { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;

    /// <summary>The plugin API version the plugin was built against; it must equal <see cref="PluginContract.Version"/>.</summary>
    public int ContractVersion { get; set; }

    /// <summary>Assembly file relative to the plugin folder; empty for a declarative plugin.</summary>
    public string EntryAssembly { get; set; } = string.Empty;

    /// <summary>Full name of the entry type; empty lets the host pick the first <see cref="ILauncherPlugin"/>.</summary>
    public string EntryType { get; set; } = string.Empty;

    public bool DefaultEnabled { get; set; }
    public bool Overlay { get; set; }
    public List<string> Capabilities { get; set; } = new();
    public List<ModDefinition> Mods { get; set; } = new();
    public List<DeclarativeWidget> Widgets { get; set; } = new();
    public PluginSettingsSection? Settings { get; set; }

    public bool HasCapability(string capability)
        => Capabilities.Any(c => string.Equals(c?.Trim(), capability, StringComparison.OrdinalIgnoreCase));

    public IEnumerable<string> UnknownCapabilities()
        => Capabilities.Where(c => !KnownCapabilities.Contains(c?.Trim() ?? string.Empty, StringComparer.OrdinalIgnoreCase));

    /// <summary>False, with the reason, when the host must not load this manifest.</summary>
    public bool IsLoadable(out string refusal)
    {
        if (string.IsNullOrWhiteSpace(Id))
        {
            refusal = "清单缺少 id";
            return false;
        }
        if (ContractVersion != PluginContract.Version)
        {
            refusal = $"插件接口版本 {ContractVersion} 与宿主 {PluginContract.Version} 不符";
            return false;
        }
        refusal = string.Empty;
        return true;
    }
}

/// <summary>A widget a plugin declares in its manifest: a title and a node tree, no code.</summary>
public sealed class DeclarativeWidget
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public Dictionary<string, string>? Titles { get; set; }
    public string Glyph { get; set; } = string.Empty;
    public UiNode? Body { get; set; }
    public double PreferredWidth { get; set; }
    public double PreferredHeight { get; set; }
}

/// <summary>The settings a plugin exposes on the plugins page.</summary>
public sealed class PluginSettingsSection
{
    public string Title { get; set; } = string.Empty;
    public Dictionary<string, string>? Titles { get; set; }
    public List<PluginSettingDefinition> Fields { get; set; } = new();

    /// <summary>Fields with a key, first of each key only.</summary>
    public List<PluginSettingDefinition> UsableFields()
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        return Fields.Where(f => f is not null && !string.IsNullOrWhiteSpace(f.Key) && seen.Add(f.Key)).ToList();
    }

    public string TitleFor(string language) => PluginSettingText.Pick(Titles, Title, language);
}

public sealed class PluginSettingDefinition
{
    public string Key { get; set; } = string.Empty;
    public string Type { get; set; } = PluginSettingTypes.String;
    public string Label { get; set; } = string.Empty;
    public Dictionary<string, string>? Labels { get; set; }
    public string Hint { get; set; } = string.Empty;
    public Dictionary<string, string>? Hints { get; set; }
    [JsonPropertyName("default")]
    public JsonElementValue? Default { get; set; }
    public double? Min { get; set; }
    public double? Max { get; set; }
    public double? Step { get; set; }
    public List<PluginSettingOption>? Options { get; set; }

    /// <summary>The type lower-cased; an unknown type counts as a string.</summary>
    [JsonIgnore]
    public string NormalizedType => (Type ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        PluginSettingTypes.Bool => PluginSettingTypes.Bool,
        PluginSettingTypes.Number => PluginSettingTypes.Number,
        PluginSettingTypes.Enum => PluginSettingTypes.Enum,
        _ => PluginSettingTypes.String,
    };

    /// <summary>The default as the settings store keeps it (a string).</summary>
    public string DefaultText() => Default?.Text ?? string.Empty;

    public string LabelFor(string language) => PluginSettingText.Pick(Labels, Label.Length > 0 ? Label : Key, language);
    public string HintFor(string language) => PluginSettingText.Pick(Hints, Hint, language);
}

/// <summary>A default value of any JSON kind, kept as the text the settings store uses.</summary>
[JsonConverter(typeof(JsonElementValueConverter))]
public sealed class JsonElementValue
{
    public string Text { get; init; } = string.Empty;
}

internal sealed class JsonElementValueConverter : JsonConverter<JsonElementValue>
{
    public override JsonElementValue Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
    {
        using var doc = System.Text.Json.JsonDocument.ParseValue(ref reader);
        var e = doc.RootElement;
        return new JsonElementValue
        {
            Text = e.ValueKind switch
            {
                System.Text.Json.JsonValueKind.String => e.GetString() ?? string.Empty,
                System.Text.Json.JsonValueKind.True => "true",
                System.Text.Json.JsonValueKind.False => "false",
                System.Text.Json.JsonValueKind.Null => string.Empty,
                _ => e.GetRawText(),
            },
        };
    }

    public override void Write(System.Text.Json.Utf8JsonWriter writer, JsonElementValue value, System.Text.Json.JsonSerializerOptions options)
        => writer.WriteStringValue(value.Text);
}

public sealed class PluginSettingOption
{
    public string Value { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public Dictionary<string, string>? Labels { get; set; }

    public string LabelFor(string language) => PluginSettingText.Pick(Labels, Label.Length > 0 ? Label : Value, language);
}

/// <summary>Picks a localized text: the exact language, then its base language ("zh" for "zh-CN"), then the fallback.</summary>
public static class PluginSettingText
{
    public static string Pick(IReadOnlyDictionary<string, string>? titles, string fallback, string lang)
    {
        if (titles is not null && !string.IsNullOrEmpty(lang))
        {
            foreach (var (key, text) in titles)
                if (string.Equals(key, lang, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(text)) return text;
            string baseLang = lang.Split('-')[0];
            foreach (var (key, text) in titles)
                if (string.Equals(key.Split('-')[0], baseLang, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(text)) return text;
        }
        return fallback ?? string.Empty;
    }
}
