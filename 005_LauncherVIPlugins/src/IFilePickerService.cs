/*
 * Three asynchronous dialog calls, for opening a file, choosing a folder or saving, each yielding
 * a nullable path string.
 */
namespace LauncherVI.Plugins;

/// <summary>Native open/save dialogs.</summary>
public interface IFilePickerService
{
    Task<string?> PickFileAsync(string title, IReadOnlyList<FilePickerFilter>? filters = null);
    Task<string?> PickFolderAsync(string title);
    Task<string?> SaveFileAsync(string title, string suggestedFileName, IReadOnlyList<FilePickerFilter>? filters = null);
}
