/*
 * Holds the launcher's appearance preferences as an immutable record, along with static helpers
 * that turn stored raw values into valid ones. Computed members derive the material and UI scale
 * that actually apply. Defaults supplies the starting instance.
 */
namespace LauncherVI;

internal sealed record LauncherAppearanceSettings(
    AppearanceTheme Theme,
    AppearanceWindowStyle WindowStyle,
    AppearanceMaterial Material,
    AppearanceMotionEffects MotionEffects,
    int? UiScale,
    AppearanceAspectRatio WindowRatio,
    AppearanceScaleMode ScaleMode,
    string? ActiveThemePackId,
    bool UseLauncherIntro,
    bool UseThemeColorOverride,
    bool UseGameLoadingScreen,
    string? SelectedKeySoundProfileId,
    int LoadingStatusBarScalePercent,
    bool EnableSettingsRail,
    string[] PinnedSettingsPages,
    string? LauncherAccentId,
    bool RememberWindowBounds = true)
{
    /// <summary>
    /// Used when no pinned pages are stored, and as the fallback when every stored entry is
    /// rejected.
    /// </summary>
    internal static readonly string[] DefaultPinnedSettingsPages =
    [
        "general",
        "account",
        "personalization",
        "widgets",
        "connection",
        "updates",
        "about"
    ];

    /// <summary>
    /// Lists the only page ids accepted as pinned, compared case-sensitively.
    /// </summary>
    internal static readonly string[] SettingsRailPageOrder =
    [
        "general",
        "account",
        "personalization",
        "widgets",
        "connection",
        "gameDirectory",
        "launchParams",
        "savesSection",
        "precompile",
        "modsSection",
        "updates",
        "workshopSection",
        "about"
    ];

    /// <summary>
    /// Bounds applied to both the custom and the adaptive scale percentages.
    /// </summary>
    internal const int MinimumUiScale = 75;
    internal const int MaximumUiScale = 125;

    internal static AppearanceMotionEffects NormalizeMotionEffects(string? value)
    {
        // IsDefined rejects numeric strings such as "42", which TryParse accepts. Null, unknown or
        // undefined input becomes Full.
        return Enum.TryParse<AppearanceMotionEffects>(value, ignoreCase: true, out var motionEffects)
            && Enum.IsDefined(motionEffects)
            ? motionEffects
            : AppearanceMotionEffects.Full;
    }

    /// <summary>
    /// Speed mode forces Solid whatever material was chosen.
    /// </summary>
    internal AppearanceMaterial EffectiveMaterial => MotionEffects == AppearanceMotionEffects.Speed
        ? AppearanceMaterial.Solid
        : Material;

    internal static string[] NormalizePinnedSettingsPages(string[]? pages)
    {
        if (pages is null)
        {
            return DefaultPinnedSettingsPages;
        }

        // Keeps the caller's order and the first occurrence of each known id, so the input order
        // is not replaced by the rail order.
        var normalized = pages
            .Where(page => SettingsRailPageOrder.Contains(page, StringComparer.Ordinal))
            .Distinct(StringComparer.Ordinal)
            .Take(SettingsRailPageOrder.Length)
            .ToArray();
        return normalized.Length == 0 ? DefaultPinnedSettingsPages : normalized;
    }

    internal int EffectiveScalePercent(double viewportWidth, double viewportHeight)
    {
        // A Custom mode with no UiScale falls through and gets 100, because Custom is not
        // Adaptive.
        if (ScaleMode == AppearanceScaleMode.Custom && UiScale is { } configuredScale)
        {
            return Math.Clamp(configuredScale, MinimumUiScale, MaximumUiScale);
        }

        if (ScaleMode != AppearanceScaleMode.Adaptive)
        {
            return 100;
        }

        // For example, 1600x900 at 16:9 gives a ratio of 1.25 and so 125, while 1024x720 gives 0.8
        // and so 80.
        var widthRatio = viewportWidth / 1280d;
        var heightRatio = viewportHeight / (WindowRatio == AppearanceAspectRatio.Ratio16x10 ? 800d : 720d);
        return Math.Clamp((int)Math.Round(Math.Min(widthRatio, heightRatio) * 100d, MidpointRounding.AwayFromZero), MinimumUiScale, MaximumUiScale);
    }

    /// <summary>
    /// Build 22000 is the first Windows 11 release.
    /// </summary>
    internal static LauncherAppearanceSettings Defaults { get; } = new(
        AppearanceTheme.Dark,
        OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000) ? AppearanceWindowStyle.Windows11 : AppearanceWindowStyle.Windows10,
        AppearanceMaterial.Mica,
        AppearanceMotionEffects.Full,
        null,
        AppearanceAspectRatio.Ratio16x9,
        AppearanceScaleMode.System,
        null,
        false,
        false,
        false,
        null,
        100,
        false,
        DefaultPinnedSettingsPages,
        null,
        true);
}
