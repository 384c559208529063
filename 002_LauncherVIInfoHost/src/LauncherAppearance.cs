using Microsoft.UI.Xaml;

namespace LauncherVI.InfoHost;

/// <summary>Backdrop materials; the names match the launcher's <c>AppearanceMaterial</c>, whose names the launcher sends.</summary>
internal enum LauncherMaterialKind
{
    Mica,
    MicaAlt,
    AcrylicThin,
    AcrylicBase,
    Solid
}

/// <summary>
/// Theme and material the host was told to use. The application sets them (from the arguments, then
/// from the notice message); the window reads them each time it lays itself out.
/// </summary>
internal static class LauncherAppearance
{
    internal static ElementTheme Theme { get; private set; } = ElementTheme.Default;

    internal static LauncherMaterialKind Material { get; private set; } = LauncherMaterialKind.Mica;

    internal static void SetTheme(ElementTheme theme) => Theme = theme;

    internal static void SetMaterial(LauncherMaterialKind material) => Material = material;
}
