using Microsoft.UI.Xaml;
using LauncherVI.Engine;
using LauncherVI.Plugins;

namespace LauncherVI;

/// <summary>
/// What the plugin services need from the launcher window. MainWindow implements it and is set as
/// <see cref="LauncherPluginServices.Bridge"/>; until then <see cref="DefaultHostBridge"/> answers.
/// </summary>
internal interface IPluginHostBridge
{
    ThemeSnapshot SnapshotTheme();
    IReadOnlyList<ThemePackInfo> ThemePacks();
    bool ActivateThemePack(string themePackId);
    bool WindowIsActive { get; }
    bool WindowIsMinimized { get; }
    void ShowNotice(string title, string detail);
    FrameworkElement? CreateRankBadge(string rankId, string colorId);
    FrameworkElement? CreateRankBadge(string rankId, string colorId, double fontSize);
    MachineLoad ReadMachineLoad();
    void CopyText(string text);
    /// <summary>Null when the archive could not be installed.</summary>
    Task<ThemePackInfo?> InstallThemePackAsync(string archivePath);
    bool UninstallThemePack(string themePackId);
    /// <summary>Null when the player cancels the dialog.</summary>
    Task<string?> PickPathAsync(PluginPathRequest request);
}

/// <summary>The bridge used while no window is attached: nothing to show, nothing to pick.</summary>
internal sealed class DefaultHostBridge : IPluginHostBridge
{
    internal static DefaultHostBridge Instance { get; } = new();

    private DefaultHostBridge()
    {
    }

    public ThemeSnapshot SnapshotTheme() => new();
    public IReadOnlyList<ThemePackInfo> ThemePacks() => Array.Empty<ThemePackInfo>();
    public bool ActivateThemePack(string themePackId) => false;
    public bool WindowIsActive => false;
    public bool WindowIsMinimized => false;

    public void ShowNotice(string title, string detail)
        => LauncherLog.Write("plugins", $"通知（无窗口）：{title} {detail}");

    public FrameworkElement? CreateRankBadge(string rankId, string colorId) => null;
    public FrameworkElement? CreateRankBadge(string rankId, string colorId, double fontSize) => null;
    public MachineLoad ReadMachineLoad() => new(-1, -1, -1);

    public void CopyText(string text)
    {
    }

    public Task<ThemePackInfo?> InstallThemePackAsync(string archivePath) => Task.FromResult<ThemePackInfo?>(null);
    public bool UninstallThemePack(string themePackId) => false;
    public Task<string?> PickPathAsync(PluginPathRequest request) => Task.FromResult<string?>(null);
}

/// <summary>Which native dialog a path request opens.</summary>
internal enum PluginPathKind
{
    File,
    Folder,
    Save,
}

/// <summary>One path request from a plugin: the dialog kind, its title, the suggested file name for a save
/// dialog and the file filters (none means all files).</summary>
internal sealed record PluginPathRequest(
    PluginPathKind Kind,
    string Title,
    string SuggestedFileName,
    IReadOnlyList<FilePickerFilter> Filters);
