/*
 * Two plugin-facing services that hand their work to the host bridge: one turns a rank and colour
 * id into a badge element, the other asks for file, folder or save paths. Both replace null
 * strings with empty ones and null filter lists with an empty array before calling the bridge.
 */
using Microsoft.UI.Xaml;
using LauncherVI.Plugins;

namespace LauncherVI;

/// <summary>Rank badges drawn by the launcher (<see cref="LauncherRankBadge"/>) for plugins.</summary>
internal sealed class PluginRankBadgeService : IRankBadgeService
{
    private readonly IPluginHostBridge _bridge;

    internal PluginRankBadgeService(IPluginHostBridge bridge) => _bridge = bridge;

    /// <summary>Null for an unknown rank.</summary>
    public FrameworkElement? Create(string rankId, string? colorId, double fontSize)
        => _bridge.CreateRankBadge(rankId ?? string.Empty, colorId ?? string.Empty, fontSize);
}

/// <summary>Native open, folder and save dialogs for plugins; the bridge shows them on the UI thread.</summary>
internal sealed class PluginFilePickerService : IFilePickerService
{
    private readonly IPluginHostBridge _bridge;

    internal PluginFilePickerService(IPluginHostBridge bridge) => _bridge = bridge;

    /// <summary>
    /// Open requests pass an empty suggested name; only SaveFileAsync supplies one.
    /// </summary>
    public Task<string?> PickFileAsync(string title, IReadOnlyList<FilePickerFilter>? filters = null)
        => _bridge.PickPathAsync(new PluginPathRequest(PluginPathKind.File, title ?? string.Empty, string.Empty,
            filters ?? Array.Empty<FilePickerFilter>()));

    /// <summary>
    /// Folder requests carry an empty filter array and no suggested name.
    /// </summary>
    public Task<string?> PickFolderAsync(string title)
        => _bridge.PickPathAsync(new PluginPathRequest(PluginPathKind.Folder, title ?? string.Empty, string.Empty,
            Array.Empty<FilePickerFilter>()));

    public Task<string?> SaveFileAsync(string title, string suggestedFileName, IReadOnlyList<FilePickerFilter>? filters = null)
        => _bridge.PickPathAsync(new PluginPathRequest(PluginPathKind.Save, title ?? string.Empty,
            suggestedFileName ?? string.Empty, filters ?? Array.Empty<FilePickerFilter>()));
}
