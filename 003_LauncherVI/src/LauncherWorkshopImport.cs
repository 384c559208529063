using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace LauncherVI;

/// <summary>
/// Summary of a single extension-kind Workshop item, built from the shared
/// <see cref="WorkshopItem"/> model.
/// </summary>
internal sealed record WorkshopExtensionSummary(
    string Id,
    string Kind,
    string PackageMode,
    string Version,
    string Author,
    string Title,
    string Description,
    string PackageUrl,
    string PackageSha256,
    System.Collections.Generic.IReadOnlyList<string> TargetRepos,
    System.Collections.Generic.IReadOnlyList<string> Capabilities
);

/// <summary>
/// Summary of a theme-kind Workshop item, built from the shared
/// <see cref="WorkshopItem"/> model.
/// </summary>
internal sealed record WorkshopThemeSummary(
    string Id,
    string Name,
    string Author,
    string Description,
    string DownloadUrl,
    LauncherThemeCatalogEntry? Entry = null
);

/// <summary>Outcome of a download-and-install attempt.</summary>
internal sealed record WorkshopImportOutcome(bool Ok, string Message, string? InstalledPath = null);

/// <summary>
/// Shared download-and-install primitive. It reuses
/// <see cref="LauncherWorkshopStore.InstallOrUpdateExtensionAsync"/> and
/// <see cref="LauncherWorkshopClient.ReportDownloadAsync"/>, so capability
/// gating, repo compatibility, and SHA-256 verification stay in the store.
/// </summary>
internal static class LauncherWorkshopImport
{
    /// <summary>
    /// Whether a raw URL is an acceptable Workshop package download target,
    /// as decided by the catalog parser's allow-list.
    /// </summary>
    internal static bool IsAllowedPackageUrl(string? raw, out Uri uri)
        => LauncherWorkshopCatalogParser.IsAllowedPackageUrl(raw, out uri);

    /// <summary>
    /// Resolve a single Workshop public item (any kind when no kind is given)
    /// by id. Returns null when the catalog carries no matching item.
    /// </summary>
    internal static async Task<WorkshopItem?> FetchItemAsync(string? kind, string? id, CancellationToken cancellation)
    {
        var catalog = await LauncherWorkshopClient.FetchCatalogAsync(cancellation).ConfigureAwait(false);
        // Ids match case-insensitively, and the first match wins if ids repeat. A null, empty or
        // whitespace kind matches any kind.
        return catalog.Items.FirstOrDefault(item =>
            string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase) &&
            (string.IsNullOrWhiteSpace(kind) || string.Equals(item.Kind, kind, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Resolve an extension-kind public item. Theme-kind items are rejected.
    /// </summary>
    internal static async Task<WorkshopExtensionSummary?> FetchExtensionAsync(string? id, CancellationToken cancellation, string language = "zh-CN")
    {
        // The empty kind accepts every kind, and the next line then drops themes. So any non-theme
        // kind is treated as an extension.
        var item = await FetchItemAsync(string.Empty, id, cancellation).ConfigureAwait(false);
        if (item is null || string.Equals(item.Kind, "theme", StringComparison.OrdinalIgnoreCase)) return null;
        return new WorkshopExtensionSummary(
            item.Id,
            item.Kind,
            item.PackageMode,
            item.Version,
            item.Author,
            item.LocalizedTitle(language),
            item.LocalizedDescription(language),
            item.PackageUrl,
            item.PackageSha256,
            item.TargetRepos,
            item.Capabilities);
    }

    /// <summary>
    /// Resolve a theme-kind public item.
    /// </summary>
    internal static async Task<WorkshopThemeSummary?> FetchThemeAsync(string? id, CancellationToken cancellation, string language = "zh-CN")
    {
        // The theme's DownloadUrl is taken from the item's PackageUrl.
        var item = await FetchItemAsync("theme", id, cancellation).ConfigureAwait(false);
        if (item is null) return null;
        return new WorkshopThemeSummary(
            item.Id,
            item.LocalizedTitle(language),
            item.Author,
            item.LocalizedDescription(language),
            item.PackageUrl,
            item.ThemeEntry);
    }

    /// <summary>
    /// Download, verify, stage, and activate an extension-kind Workshop item,
    /// then fire-and-forget the download counter. The summary is projected
    /// into the full <see cref="WorkshopItem"/> the store's install contract
    /// requires, with its title and description under the zh-CN locale.
    /// </summary>
    internal static async Task<WorkshopImportOutcome> DownloadAndInstallExtensionAsync(
        WorkshopExtensionSummary ext,
        string? requestedRepo,
        CancellationToken cancellation)
    {
        // The summary lacks most catalog fields, so the store receives fixed values instead. These
        // are MinLauncherVersion 0.2.4, a size of 0, and no categories, tags or source URL. Title
        // and description sit under zh-CN whatever language the summary was fetched in.
        var item = new WorkshopItem(
            Id: ext.Id,
            Kind: ext.Kind,
            PackageMode: ext.PackageMode,
            Version: ext.Version,
            MinLauncherVersion: "0.2.4",
            Author: ext.Author,
            Titles: new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["zh-CN"] = ext.Title },
            Descriptions: new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["zh-CN"] = ext.Description },
            Categories: Array.Empty<string>(),
            TargetRepos: ext.TargetRepos,
            Capabilities: ext.Capabilities,
            Tags: Array.Empty<string>(),
            SourceUrl: string.Empty,
            PackageUrl: ext.PackageUrl,
            PackageSha256: ext.PackageSha256,
            SizeBytes: 0,
            Downloads: 0,
            Featured: false,
            PublishedAt: string.Empty,
            Changelog: string.Empty,
            ThemeEntry: null);

        // Capability, repo and SHA-256 checks happen inside the store. A failed check arrives as
        // Ok false with the store's message.
        var result = await LauncherWorkshopStore.InstallOrUpdateExtensionAsync(item, requestedRepo, cancellationToken: cancellation).ConfigureAwait(false);
        // The download report runs only after a successful install and is not awaited, so the
        // outcome never waits on it. CancellationToken.None means cancelling the install does not
        // cancel the report.
        if (result.Ok) LauncherWorkshopClient.ReportDownloadAsync(item.Id, item.Kind, CancellationToken.None);
        return new WorkshopImportOutcome(result.Ok, result.Message, result.InstalledPath);
    }

}
