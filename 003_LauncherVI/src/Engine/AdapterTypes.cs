/*
 * Defines the in-memory shapes of a vendor adapter manifest: launch settings, clone detection,
 * optional preload, deploy rules and release listings. Only LaunchTemplateItem has logic. Its
 * Parse turns a JSON array of strings and condition objects into items, recursing into nested
 * "args" arrays, and AdapterLaunch and AdapterPreload hold the resulting lists. The other classes
 * are init-only property bags. Their defaults apply to any member not set, so an instance built
 * without initializers has no null strings or collections apart from the nullable members.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LauncherVI.Engine;

// =============================================================================
// 厂商适配器清单类型定义
// =============================================================================

// --- launch.argsTemplate 条目：字符串字面量 / 带条件对象 ---

internal sealed class LaunchTemplateItem
{
    // 字符串字面量
    public string? Literal { get; init; }

    // 条件对象：when + args?/arg?/value?
    public string? When { get; init; }
    public List<LaunchTemplateItem>? Args { get; init; }
    public string? Arg { get; init; }
    public string? Value { get; init; }

    /// <summary>
    /// Anything other than a JsonArray, null included, yields an empty list, so a missing manifest
    /// property can be passed straight in. Strings become Literal items and objects become
    /// conditional items; numbers, booleans and nulls in the array are dropped without error.
    /// Example: ["-x", {"when":"gpu","arg":"--dev","value":"1"}] gives two items, the second with
    /// When, Arg and Value set and Args null.
    /// </summary>
    internal static List<LaunchTemplateItem> Parse(JsonNode? node)
    {
        var items = new List<LaunchTemplateItem>();
        if (node is not JsonArray arr)
        {
            return items;
        }
        foreach (var child in arr)
        {
            // TryGetValue<string> succeeds only for JSON strings. A number element fails here and,
            // not being an object either, is skipped.
            if (child is JsonValue v && v.TryGetValue<string>(out var s))
            {
                items.Add(new LaunchTemplateItem { Literal = s });
            }
            else if (child is JsonObject o)
            {
                // GetValue<string> throws if "when", "arg" or "value" holds a non-string, so one
                // such entry aborts the whole parse. An "args" value that is not an array is
                // treated as absent.
                items.Add(new LaunchTemplateItem
                {
                    When = o["when"]?.GetValue<string>(),
                    Args = o["args"] is JsonArray nested ? Parse(nested) : null,
                    Arg = o["arg"]?.GetValue<string>(),
                    Value = o["value"]?.GetValue<string>(),
                });
            }
        }
        return items;
    }
}

// --- launch.params 元素：一个启动/运行时可调参数 ---

internal sealed class AdapterParam
{
    internal string Key { get; init; } = string.Empty;
    internal string Label { get; init; } = string.Empty;
    /// <summary>
    /// Falls back to "select" when no type is given; Min and Max stay null when no bound is set.
    /// </summary>
    internal string Type { get; init; } = "select";
    internal List<string> Options { get; init; } = new();
    internal JsonNode? Default { get; init; }
    internal double? Min { get; init; }
    internal double? Max { get; init; }
    internal string Env { get; init; } = string.Empty;
    internal string Note { get; init; } = string.Empty;
}

// --- launch：启动程序 + 参数模板 + 环境 ---

internal sealed class AdapterLaunch
{
    public string Exe { get; init; } = string.Empty;
    public List<LaunchTemplateItem> ArgsTemplate { get; init; } = new();
    public List<LaunchTemplateItem> AlwaysArgs { get; init; } = new();
    public List<string> SeriesArgs { get; init; } = new();
    /// <summary>
    /// Ordinal comparers make environment keys case-sensitive, so keys differing only in case are
    /// separate entries.
    /// </summary>
    public Dictionary<string, string> EnvParams { get; init; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Defaults to true, unlike the other bool flags in these classes, which default to false.
    /// </summary>
    public bool SupportsSet { get; init; } = true;
    public List<string> CacheEnvKeys { get; init; } = new();
    public Dictionary<string, string> Env { get; init; } = new(StringComparer.Ordinal);
    public bool GuiOnly { get; init; }
    public bool Verified { get; init; }
    public string Notes { get; init; } = string.Empty;
}

// --- clone：克隆/上游本地识别 ---

internal sealed class AdapterClone
{
    internal string Marker { get; init; } = string.Empty;
    internal string Env { get; init; } = string.Empty;
    internal string Label { get; init; } = string.Empty;
    internal string Url { get; init; } = string.Empty;
    internal string Notes { get; init; } = string.Empty;
    internal List<string> EnginePaths { get; init; } = new();
    internal List<string> EngineArgsTemplate { get; init; } = new();
    internal string EngineNote { get; init; } = string.Empty;
}

// --- preload（可选）：预热执行程序 ---

internal sealed class AdapterPreload
{
    public string Exe { get; init; } = string.Empty;
    public List<LaunchTemplateItem> ArgsTemplate { get; init; } = new();
    public List<string> CacheEnvKeys { get; init; } = new();
    public Dictionary<string, string> Env { get; init; } = new(StringComparer.Ordinal);
    public bool SupportsJobs { get; init; }
    public bool SupportsMode { get; init; }
    public string Notes { get; init; } = string.Empty;
}

// --- github.deploy：发布包解压到版本目录 ---

internal sealed class AdapterDeploy
{
    internal string Strategy { get; init; } = "zip-extract";
    internal string TargetSubdir { get; init; } = string.Empty;
    internal string Notes { get; init; } = string.Empty;
    internal bool StripRootDir { get; init; } = true;
    internal List<string> RequiredFiles { get; init; } = new();
}

// --- updates：上游发布列表 ---

internal sealed class AdapterAsset
{
    internal string Name { get; init; } = string.Empty;
    internal string Url { get; init; } = string.Empty;
    internal string Kind { get; init; } = string.Empty;
    internal long Size { get; init; }
}

internal sealed class AdapterRelease
{
    internal string Tag { get; init; } = string.Empty;
    internal string Name { get; init; } = string.Empty;
    internal string PublishedAt { get; init; } = string.Empty;
    internal string Page { get; init; } = string.Empty;
    internal string AssetPattern { get; init; } = string.Empty;
    internal List<AdapterAsset> Assets { get; init; } = new();
}
