/*
 * Holds workshop items, an update-time string, and optional extension and theme error messages
 * that default to null.
 */
namespace LauncherVI;

internal sealed record WorkshopCatalogSnapshot(
    IReadOnlyList<WorkshopItem> Items,
    string UpdatedAt,
    string? ExtensionsError = null,
    string? ThemesError = null);
