/*
 * Static tables for the launch-parameter and shader-precompile controls. Each tuple array pairs a
 * preference key, used to look up display text, with the canonical value that gets stored. The
 * plain string arrays list canonical values by index, for code that writes a value by position
 * rather than by key.
 */
namespace LauncherVI.Engine;

/// <summary>
/// 启动参数控件可选值的静态注册表。每组保存显示文本的键名与规范值。
/// </summary>
internal static class LauncherOptionSets
{
    // (首选项键名, 规范值)
    internal static readonly (string Key, string Value)[] Resolutions =
    {
        ("launchParamsRes1440", "1440"),
        ("launchParamsRes1080to1440", "1080to1440"),
        ("launchParamsRes4k", "4k"),
    };

    /// <summary>
    /// Holds four of the six values that DlssValues allows.
    /// </summary>
    internal static readonly (string Key, string Value)[] DlssModes =
    {
        ("launchParamsDlssQuality", "quality"),
        ("launchParamsDlssBalanced", "balanced"),
        ("launchParamsDlssPerformance", "performance"),
        ("launchParamsDlssOff", "off"),
    };

    internal static readonly (string Key, string Value)[] FgTypes =
    {
        ("launchParamsFgAuto", "auto"),
        ("launchParamsFgDlss", "dlss"),
        ("launchParamsFgFsr", "fsr"),
        ("launchParamsFgFsr4", "fsr4"),
    };

    // UI 顺序 Off,2x,3x,4x ↔ 0,2,3,4。
    internal static readonly (string Key, int Multiplier)[] FramegenMultipliers =
    {
        ("launchParamsFgMultiOff", 0),
        ("launchParamsFgMulti2x", 2),
        ("launchParamsFgMulti3x", 3),
        ("launchParamsFgMulti4x", 4),
    };

    internal static readonly (string Key, string Value)[] RayTracingModes =
    {
        ("launchParamsRtOff", "off"),
        ("launchParamsRtLow", "low"),
        ("launchParamsRtMedium", "medium"),
        ("launchParamsRtHigh", "high"),
        ("launchParamsRtUltra", "ultra"),
    };

    internal static readonly (string Key, string Value)[] TextureQualityModes =
    {
        ("launchParamsTexLow", "low"),
        ("launchParamsTexMedium", "medium"),
        ("launchParamsTexHigh", "high"),
        ("launchParamsTexUltra", "ultra"),
    };

    internal static readonly (string Key, string Value)[] VSyncModes =
    {
        ("launchParamsVSyncOff", "off"),
        ("launchParamsVSyncOn", "on"),
        ("launchParamsVSyncAdaptive", "adaptive"),
    };

    /// <summary>着色器预编译模式。</summary>
    internal static readonly (string Key, string Value)[] PrecompileModes =
    {
        ("precompileModeAuto", "auto"),
        ("precompileModeUsed", "used"),
        ("precompileModeAll", "all"),
    };

    /// <summary>预编译缓存作用域。</summary>
    internal static readonly (string Key, string Value)[] PrecompileCacheModes =
    {
        ("precompileCacheShared", "shared"),
        ("precompileCachePerPort", "perPort"),
    };

    // 按下标排列的规范值列表，供重置等位置直接按下标写入。
    internal static readonly string[] ResValues =
    {
        "1440", "1080to1440", "4k",
    };

    /// <summary>
    /// Position here is what counts, not position in FgTypes: auto is index 0 and dlss is index 3,
    /// while FgTypes lists dlss second.
    /// </summary>
    internal static readonly string[] FgTypeValues =
    {
        "auto", "fsr", "fsr4", "dlss",
    };

    /// <summary>
    /// Same values in the same order as PrecompileModes, so an index means the same value in both.
    /// </summary>
    internal static readonly string[] PrecompileModeValues =
    {
        "auto", "used", "all",
    };

    /// <summary>
    /// Six values, including dlaa and ultraperformance, which DlssModes has no key for, so indexes
    /// into this array and into DlssModes do not line up.
    /// </summary>
    internal static readonly string[] DlssValues =
    {
        "off", "dlaa", "quality", "balanced", "performance", "ultraperformance",
    };

    /// <summary>
    /// Matches RayTracingModes value for value, with off at index 0.
    /// </summary>
    internal static readonly string[] RayTracingValues =
    {
        "off", "low", "medium", "high", "ultra",
    };

    /// <summary>
    /// Matches TextureQualityModes value for value, with the lowest quality at index 0.
    /// </summary>
    internal static readonly string[] TextureQualityValues =
    {
        "low", "medium", "high", "ultra",
    };

    /// <summary>
    /// Matches VSyncModes in order.
    /// </summary>
    internal static readonly string[] VSyncValues =
    {
        "off", "on", "adaptive",
    };
}
