/*
 * Holds one catalogue row. All members except the last three are init-only values that the
 * catalogue's Decorate step fills once from a station entry and its optional adapter. Installed,
 * InstalledVersion and IconPath are settable so local install state and the icon path can be
 * updated on an existing row.
 */
namespace LauncherVI.Engine;

/// <summary>One renderable catalogue row merged from station data and the local adapter.</summary>
internal sealed class CatalogProject
{
    internal string Repo { get; init; } = string.Empty;

    internal string Title { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to "early", the same fallback Decorate uses when the station entry has no status.
    /// </summary>
    internal string Status { get; init; } = "early";

    internal string StatusLabel { get; init; } = string.Empty;

    internal string TypeLabel { get; init; } = string.Empty;

    internal string Summary { get; init; } = string.Empty;

    internal string Approach { get; init; } = string.Empty;

    internal string State { get; init; } = string.Empty;

    internal string Progress { get; init; } = string.Empty;

    internal string Game { get; init; } = string.Empty;

    internal List<string> Tags { get; init; } = new();

    /// <summary>
    /// Brand keys taken from Tags, always in the fixed nvidia, amd, intel order and without
    /// duplicates.
    /// </summary>
    internal IReadOnlyList<string> Brands { get; init; } = Array.Empty<string>();

    internal string Url { get; init; } = string.Empty;

    internal string Logo { get; init; } = string.Empty;

    internal int Stars { get; init; }

    internal int DaysSincePush { get; init; }

    internal bool Deployable { get; init; }

    internal bool Buildable { get; init; }

    internal string SkipReason { get; init; } = string.Empty;

    internal string Family { get; init; } = string.Empty;

    internal string FamilyLabel { get; init; } = string.Empty;

    /// <summary>
    /// Null when no local adapter matches Repo; such rows get false for Deployable and Buildable.
    /// </summary>
    internal LauncherAdapter Adapter { get; init; }

    /// <summary>
    /// Set from the settings' install record, so a row can be installed even when it is not
    /// deployable.
    /// </summary>
    internal bool Installed { get; set; }

    internal string InstalledVersion { get; set; } = string.Empty;

    internal string IconPath { get; set; } = string.Empty;
}
