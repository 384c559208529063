/*
 * Shows locally installed repositories and, one level down, their downloaded versions, merged from
 * the launcher settings, the installed-build records and the optional repository catalog. Reload
 * rebuilds the cached LocalRepository list on the UI thread and seeds it with the previous sizes
 * as placeholders. It then hands plain path lists to MeasureDiskUsageAsync, which measures folders
 * on a worker thread and applies the results only if no newer scan has started. RebuildRows turns
 * the cache into picker items for the current level, filters them by the search text and restores
 * the selection, and RefreshDetail fills the side card for the focused repository. Uninstalling
 * and switching versions write settings, then reload and raise RepositoryStateChanged;
 * ApplyLocalization must run first, because nothing rebuilds until _ready is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LauncherVI.Engine;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.System;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;
using DispatcherQueueHandler = Microsoft.UI.Dispatching.DispatcherQueueHandler;
using Windows.UI;
using Button = Microsoft.UI.Xaml.Controls.Button;
using CheckBox = Microsoft.UI.Xaml.Controls.CheckBox;
using Colors = Microsoft.UI.Colors;
using ComboBox = Microsoft.UI.Xaml.Controls.ComboBox;
using Control = Microsoft.UI.Xaml.Controls.Control;
using Image = Microsoft.UI.Xaml.Controls.Image;
using TextBlock = Microsoft.UI.Xaml.Controls.TextBlock;
using TextBox = Microsoft.UI.Xaml.Controls.TextBox;

namespace LauncherVI;

/// <summary>
/// 已下载仓库的管理页，分本地仓库和本地版本两级。
/// </summary>
public sealed partial class RepositoryManagePane : UserControl
{
    /// <summary>
    /// Two-level navigation: the repository list, or the version list of the repository named in
    /// _versionRepo.
    /// </summary>
    private enum Level { Repositories, Versions }
    /// <summary>
    /// One downloaded version of a repository, merged from every build record that shares its
    /// version name. Directory is the first non-empty build folder and Directories holds the
    /// distinct set. FolderMissing is true when no folder is known or when the last scan found none
    /// of Directories.
    /// </summary>
    private sealed class LocalVersion
    {
        internal string Repo { get; init; } = string.Empty;
        internal string Version { get; init; } = string.Empty;
        internal string Title { get; set; } = string.Empty;
        internal string Directory { get; set; } = string.Empty;
        internal string InstalledAt { get; set; } = string.Empty;
        /// <summary>
        /// Build ids merged into this version; if there are none, the row summary shows the repo
        /// name instead.
        /// </summary>
        internal List<string> Builds { get; } = new();
        internal List<string> Directories { get; } = new();
        internal List<string> ShaderDirectories { get; } = new();
        /// <summary>
        /// Sum of the build record sizes until a disk scan replaces it with the measured folder
        /// size.
        /// </summary>
        internal long SizeBytes { get; set; }
        /// <summary>
        /// Set in Reload when Version equals the repository's CurrentVersion, ignoring case.
        /// </summary>
        internal bool Current { get; set; }
        internal bool FolderExists { get; set; } = true;
        internal bool FolderMissing => Directory.Length == 0 || !FolderExists;
    }
    /// <summary>
    /// One repository row, keyed by Repo ignoring case, that combines catalog text with what the
    /// settings and build records say is installed.
    /// </summary>
    private sealed class LocalRepository
    {
        internal string Repo { get; init; } = string.Empty;
        internal string Title { get; set; } = string.Empty;
        internal string Description { get; set; } = string.Empty;
        internal string IconPath { get; set; } = string.Empty;
        internal string Brands { get; set; } = string.Empty;
        /// <summary>
        /// Version that the launcher settings record as installed; empty means the repository is
        /// known only from build records and is shown as unregistered.
        /// </summary>
        internal string CurrentVersion { get; set; } = string.Empty;
        /// <summary>
        /// Newest version the catalog offers; empty when there is no catalog record.
        /// </summary>
        internal string LatestVersion { get; set; } = string.Empty;
        internal string InstalledAt { get; set; } = string.Empty;
        /// <summary>
        /// Folder of the current version if it has one, otherwise of the first version with a
        /// folder, otherwise the port folder from settings.
        /// </summary>
        internal string PrimaryDirectory { get; set; } = string.Empty;
        internal List<LocalVersion> Versions { get; } = new();
        internal List<string> ShaderDirectories { get; } = new();
        internal long InstallBytes { get; set; }
        internal long ShaderBytes { get; set; }
        internal bool PrimaryFolderExists { get; set; } = true;
        internal bool FolderMissing => PrimaryDirectory.Length == 0 || !PrimaryFolderExists;
        /// <summary>
        /// Compares the installed and catalog versions through LauncherUpdates; the result drives
        /// both the update status and the Deployable flag of repository rows.
        /// </summary>
        internal bool HasUpdate => LauncherUpdates.IsCatalogVersionNewer(CurrentVersion, LatestVersion);
    }
    /// <summary>
    /// Snapshot of plain strings taken on the UI thread, so the worker-thread scan reads neither
    /// controls nor the cached model. Each Versions tuple pairs a version name with its install
    /// folders and its candidate shader folders.
    /// </summary>
    private sealed class DiskScanInput
    {
        internal string Repo { get; init; } = string.Empty;
        internal string PrimaryDirectory { get; init; } = string.Empty;
        /// <summary>
        /// Cache folder used when the precompile cache mode is not per-port; it is measured only
        /// when the per-version shader folders add up to zero bytes.
        /// </summary>
        internal string SharedShaderDirectory { get; init; } = string.Empty;
        internal List<(string Version, List<string> InstallDirectories, List<string> ShaderDirectories)> Versions { get; } = new();
    }
    /// <summary>
    /// Per-repository output of the background scan, applied back onto the LocalRepository with the
    /// same Repo.
    /// </summary>
    private sealed class DiskScanResult
    {
        internal string Repo { get; init; } = string.Empty;
        internal bool PrimaryFolderExists { get; init; }
        /// <summary>
        /// Keyed by version name ignoring case; each value holds the measured bytes, whether any
        /// install folder exists, and the shader folders that exist.
        /// </summary>
        internal Dictionary<string, (long Bytes, bool Exists, List<string> ShaderDirectories)> Versions { get; } = new(StringComparer.OrdinalIgnoreCase);
        internal List<string> ShaderDirectories { get; } = new();
        internal long ShaderBytes { get; init; }
    }

    private LauncherText? _launcherText;
    /// <summary>
    /// Returns the key itself until ApplyLocalization supplies the real lookup.
    /// </summary>
    private Func<string, string> _loc = key => key;
    /// <summary>
    /// Items currently bound to the list after level selection and search filtering; their
    /// positions match List.SelectedIndex.
    /// </summary>
    private readonly List<LauncherRepositoryPickerItem> _items = new();
    /// <summary>
    /// Cached repository model, rebuilt by Reload and patched in place by the disk scan and by
    /// uninstall.
    /// </summary>
    private readonly List<LocalRepository> _repositories = new();
    /// <summary>
    /// Taken from LauncherRuntime or fetched once; while it is null, titles fall back to the repo
    /// keys.
    /// </summary>
    private RepositoryCatalog? _catalog;
    private Storyboard? _entranceStoryboard;
    private Level _level = Level.Repositories;
    private Brush _cardBrush = new SolidColorBrush(Colors.Transparent);
    private Brush _lineBrush = new SolidColorBrush(Colors.Transparent);
    private Brush _textBrush = new SolidColorBrush(Colors.Transparent);
    private Brush _mutedBrush = new SolidColorBrush(Colors.Gray);
    private Brush _accentBrush = new SolidColorBrush(Colors.DodgerBlue);
    private Brush _accentSoftBrush = new SolidColorBrush(Colors.Transparent);
    /// <summary>
    /// Repository whose versions are listed while the pane is at the Versions level.
    /// </summary>
    private string _versionRepo = string.Empty;
    /// <summary>
    /// Repository shown in the detail card; reset to the first repository when a reload no longer
    /// contains it.
    /// </summary>
    private string _focusRepo = string.Empty;
    /// <summary>
    /// Version shown in the detail card at the Versions level; empty means the current version.
    /// </summary>
    private string _focusVersion = string.Empty;
    /// <summary>
    /// Set while ItemsSource is replaced, so the SelectionChanged events this causes do not move
    /// the focus fields.
    /// </summary>
    private bool _building;
    /// <summary>
    /// False until ApplyLocalization runs; Reload, RebuildRows and the search handler do nothing
    /// before then.
    /// </summary>
    private bool _ready;
    private bool _rounded = true;
    private bool _reduceMotion = true;
    /// <summary>
    /// Prevents FetchCatalogAsync from starting a second download while one is running.
    /// </summary>
    private bool _fetching;
    /// <summary>
    /// True while an uninstall runs; it blocks selection, item activation, refresh and most detail
    /// buttons.
    /// </summary>
    private bool _busy;
    private bool _deleteShaders = true;
    /// <summary>
    /// Incremented for each disk scan; a scan whose number no longer matches discards its results,
    /// so only the latest scan's sizes are applied.
    /// </summary>
    private int _reloadGeneration;

    internal event EventHandler? RepositoryStateChanged;
    internal event EventHandler? RepositoryPickerRequested;
    internal event EventHandler? BackRequested;
    internal event EventHandler? ForwardRequested;

    public RepositoryManagePane()
    {
        InitializeComponent();
        // handledEventsToo lets the pane see arrow, Back and Escape keys even after the list or a
        // button has already handled them.
        AddHandler(KeyDownEvent, new KeyEventHandler(Pane_KeyDown), handledEventsToo: true);
        SizeChanged += (_, _) => UpdateSplitLayout();

        // The checkbox mirrors _deleteShaders, which starts out true.
        DeleteShadersCheckBox.IsChecked = _deleteShaders;
        DeleteShadersCheckBox.Checked += (_, _) => _deleteShaders = true;
        DeleteShadersCheckBox.Unchecked += (_, _) => _deleteShaders = false;
        // This requests a row rebuild, but RebuildRows returns early until localization has
        // arrived.
        ApplyCornerStyle(LauncherDialogTheme.RoundedFromResources());
    }

    /// <summary>
    /// Sets every static label from the text table. The first call only rebuilds rows from the
    /// cache; later calls, such as after a language change, rerun Reload so catalog titles and
    /// descriptions use the new language.
    /// </summary>
    internal void ApplyLocalization(LauncherText text)
    {
        bool wasReady = _ready;
        _launcherText = text;
        _loc = text.Get;
        _ready = true;
        HeadingText.Text = _loc("repoManageHeading");
        DescriptionText.Text = _loc("repoManageDescription");
        SearchBox.PlaceholderText = _loc("repoManageSearch");
        AutomationProperties.SetName(SearchBox, SearchBox.PlaceholderText);
        AutomationProperties.SetName(RefreshButton, _loc("repoManageRefresh"));
        ToolTipService.SetToolTip(RefreshButton, _loc("repoManageRefresh"));
        ChooseRepositoryButton.Content = _loc("repoManageChooseRepository");
        EmptyTitle.Text = _loc("repoManageEmptyTitle");
        EmptyBody.Text = _loc("repoManageEmptyBody");
        DetailTitle.Text = _loc("repoManageDetailTitle");
        VersionLabel.Text = _loc("repoManageVersion");
        InstalledAtLabel.Text = _loc("repoManageInstalledAt");
        InstallSizeLabel.Text = _loc("repoManageInstallSize");
        ShaderSizeLabel.Text = _loc("repoManageShaderSize");
        OpenFolderButton.Content = _loc("repoManageOpenFolder");
        UninstallButton.Content = _loc("repoManageUninstall");
        DeleteShadersCheckBox.Content = _loc("repoManageDeleteShaders");
        AutomationProperties.SetName(OpenFolderButton, _loc("repoManageOpenFolder"));
        AutomationProperties.SetName(UninstallButton, _loc("repoManageUninstall"));
        ApplyLevelChrome();
        if (wasReady) Reload();
        else RebuildRows();
    }

    /// <summary>
    /// Keeps the brushes for generated rows, status chips and the dialog theme, pushes them into
    /// the pane's resources, and rebuilds rows so existing items pick up the colors.
    /// </summary>
    internal void ApplyPalette(
        Brush card,
        Brush line,
        Brush text,
        Brush muted,
        Brush accent,
        Brush accentSoft)
    {
        _cardBrush = card;
        _lineBrush = line;
        _textBrush = text;
        _mutedBrush = muted;
        _accentBrush = accent;
        _accentSoftBrush = accentSoft;
        Tint("PaneCardBrush", card);
        Tint("PaneLineBrush", line);
        Tint("PaneTextBrush", text);
        Tint("PaneMutedBrush", muted);
        Tint("PaneAccentBrush", accent);
        Tint("PaneAccentSoftBrush", accentSoft);
        RebuildRows();
    }

    /// <summary>
    /// This public overload always rebuilds rows; Activate calls the private overload without a
    /// rebuild because Reload follows right after.
    /// </summary>
    internal void ApplyCornerStyle(bool rounded)
    {
        ApplyCornerStyle(rounded, true);
    }

    private void ApplyCornerStyle(bool rounded, bool rebuild)
    {
        _rounded = rounded;
        SearchBox.CornerRadius = FieldCorner;
        RefreshButton.CornerRadius = FieldCorner;
        OpenFolderButton.CornerRadius = FieldCorner;
        SwitchVersionButton.CornerRadius = FieldCorner;
        UninstallButton.CornerRadius = FieldCorner;
        ChooseRepositoryButton.CornerRadius = FieldCorner;
        BackButton.CornerRadius = FieldCorner;
        if (rebuild)
            RebuildRows();
    }

    /// <summary>
    /// Runs each time the pane is shown: it refreshes the corner style from resources, reloads with
    /// a disk scan, plays the entrance animation and starts a catalog fetch without awaiting it.
    /// The fetch returns at once if a catalog is already known.
    /// </summary>
    internal void Activate(bool reduceMotion)
    {
        _reduceMotion = reduceMotion;
        ApplyCornerStyle(LauncherDialogTheme.RoundedFromResources(), false);
        Reload();
        AnimateEntrance(reduceMotion);
        _ = FetchCatalogAsync();
    }

    /// <summary>
    /// Rebuilds the model from settings and build records but keeps the last measured sizes instead
    /// of scanning the folders again.
    /// </summary>
    internal void ReloadRows() => Reload(scanDisk: false);

    /// <summary>
    /// Returns the visible, enabled controls in tab order for the host's keyboard navigation; the
    /// list is included only when it has items, and the detail actions only while the card is
    /// shown.
    /// </summary>
    internal Control[] FocusStops()
    {
        var stops = new List<Control>();
        void Add(Control control)
        {
            if (control.Visibility == Visibility.Visible && control.IsEnabled)
                stops.Add(control);
        }

        Add(SearchBox);
        Add(RefreshButton);
        Add(BackButton);
        if (_items.Count > 0)
            Add(List);
        Add(ChooseRepositoryButton);
        if (DetailCard.Visibility == Visibility.Visible)
        {
            Add(OpenFolderButton);
            Add(SwitchVersionButton);
            Add(DeleteShadersCheckBox);
            Add(UninstallButton);
        }

        return stops.ToArray();
    }

    /// <summary>
    /// Tells the host which keys this pane consumes: Back and Escape only at the Versions level,
    /// where they go back, and the navigation and activation keys at any level.
    /// </summary>
    internal bool WantsKey(VirtualKey key)
    {
        return key switch
        {
            VirtualKey.Back or VirtualKey.Escape => _level == Level.Versions,
            VirtualKey.Enter or VirtualKey.Space or VirtualKey.PageUp or VirtualKey.PageDown
                or VirtualKey.End or VirtualKey.Home or VirtualKey.Left or VirtualKey.Up
                or VirtualKey.Right or VirtualKey.Down
                => true,
            _ => false,
        };
    }

    /// <summary>
    /// Rebuilds _repositories from the installed ports in settings and the installed build records,
    /// with names compared ignoring case. Sizes, folder existence and shader folders are copied
    /// from the previous entry of the same name so rows do not drop to zero, and with scanDisk the
    /// fresh paths are sent to a background scan. Example: if settings record version 2 and build
    /// records hold versions 1 and 2, the entry gets two versions and version 2 is marked Current.
    /// </summary>
    private void Reload(bool scanDisk = true)
    {
        if (!_ready) return;
        // Fills the catalog only when none is held yet; FetchCatalogAsync may have set it already.
        _catalog ??= LauncherRuntime.RepositoryCatalog;
        // Previous entries indexed by name, used below to seed placeholders; the names are unique
        // ignoring case because AddKey removes duplicates, which this case-insensitive dictionary
        // needs.
        var old = _repositories.ToDictionary(entry => entry.Repo, StringComparer.OrdinalIgnoreCase);
        LauncherSettings settings = LauncherRuntime.Settings;
        IReadOnlyList<InstalledBuild> builds = LauncherInstalledBuilds.Load();
        _repositories.Clear();
        var keys = new List<string>();
        // Collects repository names in first-seen order, skipping empty names and names already
        // present when case is ignored.
        void AddKey(string repo)
        {
            if (repo.Length == 0) return;
            if (keys.Any(existing => Same(existing, repo))) return;
            keys.Add(repo);
        }

        // Settings entries are added first, so their spelling of a name wins over the build
        // records.
        foreach (string repo in settings.Installed.Keys)
            AddKey(repo);
        foreach (InstalledBuild build in builds)
            AddKey(build.Repo);

        // 只复制扫描需要的路径，绝不能在后台线程读取 WinUI 对象的属性（线程边界约定）。
        var diskInputs = new List<DiskScanInput>(keys.Count);
        foreach (string repo in keys)
        {
            old.TryGetValue(repo, out LocalRepository? existingRepository);
            RepositoryRecord? record = _catalog?.Find(repo);
            InstalledPort? port = settings.FindInstalled(repo);
            // Catalog text uses the interface language, with zh-CN before localization supplies
            // one; without a catalog record the title is the repo key, and the description and
            // brands are empty.
            var entry = new LocalRepository
            {
                Repo = repo,
                Title = record?.Title(_launcherText?.Language ?? "zh-CN") ?? repo,
                Description = record?.Description(_launcherText?.Language ?? "zh-CN") ?? string.Empty,
                Brands = record == null ? string.Empty
                    : string.Join(" · ", LauncherRepositoryBrands.FromTags(BrandTagsOf(record))
                        .Select(LauncherRepositoryBrands.LabelOf)),
                CurrentVersion = port?.Version ?? string.Empty,
                LatestVersion = NewestCatalogVersion(record),
                InstalledAt = port?.DeployedAt ?? string.Empty,
            };
            entry.IconPath = LauncherIcons.Resolve(repo, record?.Icon ?? string.Empty);

            // Builds with the same version name merge into one LocalVersion: ids and sizes add up,
            // and the first non-empty folder and install time are kept. Example: build a (100
            // bytes, folder X) and build b (50 bytes, folder Y) of version 3 give SizeBytes 150,
            // Directory X, and Directories X and Y.
            foreach (InstalledBuild build in builds.Where(entry => Same(entry.Repo, repo)))
            {
                LocalVersion? version = entry.Versions.FirstOrDefault(entry => Same(entry.Version, build.Version));
                if (version == null)
                {
                    version = new LocalVersion
                    {
                        Repo = repo,
                        Version = build.Version,
                        Title = DescribeVersion(LabelOf(record, build.Version), BuiltAtOf(record, build.Version)),
                    };
                    entry.Versions.Add(version);
                }

                version.Builds.Add(build.BuildId);
                version.SizeBytes += build.SizeBytes;
                if (version.Directory.Length == 0) version.Directory = build.Directory;
                if (build.Directory.Length > 0 && !version.Directories.Any(existing => Same(existing, build.Directory)))
                    version.Directories.Add(build.Directory);
                if (version.InstalledAt.Length == 0) version.InstalledAt = build.InstalledAt;
            }

            // 只存在启动记录、没有带版本号 build 记录的旧布局仍要能管理。
            if (port != null && entry.Versions.All(entry => !Same(entry.Version, port.Version)))
            {
                var version = new LocalVersion
                {
                    Repo = repo,
                    Version = port.Version,
                    Directory = port.PortDir,
                    SizeBytes = port.SizeBytes,
                    InstalledAt = port.DeployedAt,
                    Title = DescribeVersion(LabelOf(record, port.Version), BuiltAtOf(record, port.Version))
                };
                if (port.PortDir.Length > 0) version.Directories.Add(port.PortDir);
                entry.Versions.Add(version);
            }

            // OrderByDescending on a bool puts the current version first among versions that have
            // a folder; if no version has one, the port folder from settings is used.
            entry.PrimaryDirectory = entry.Versions
                .Where(version => version.Directory.Length > 0)
                .OrderByDescending(version => Same(version.Version, entry.CurrentVersion))
                .Select(version => version.Directory)
                .FirstOrDefault() ?? port?.PortDir ?? string.Empty;
            var input = new DiskScanInput
            {
                Repo = repo,
                PrimaryDirectory = entry.PrimaryDirectory,
                SharedShaderDirectory = settings.Precompile.CacheMode != "perPort"
                    ? LauncherPrecompile.PortCacheDir(settings, repo)
                    : string.Empty
            };
            // Marks the current version and queues, for each version, its install folders and its
            // distinct shader candidates for the scan.
            foreach (LocalVersion version in entry.Versions)
            {
                version.Current = Same(version.Version, entry.CurrentVersion);
                // 先用上一次的数值占位，磁盘扫描放后台后再原地刷新一遍。
                LocalVersion? previous = existingRepository?.Versions.FirstOrDefault(v => Same(v.Version, version.Version));
                if (previous != null)
                {
                    version.SizeBytes = previous.SizeBytes;
                    version.FolderExists = previous.FolderExists;
                    version.ShaderDirectories.AddRange(previous.ShaderDirectories);
                }
                // Candidates can repeat across versions; the scan keeps a per-repository seen set,
                // so a shared folder is counted once.
                var shaderDirectories = ShaderDirectoriesFor(settings, repo, version.Version)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // ToList gives the worker thread its own copy of the folder list instead of the
                // cached model's list.
                input.Versions.Add((version.Version, version.Directories.ToList(), shaderDirectories));
            }
            if (existingRepository != null)
            {
                entry.PrimaryFolderExists = existingRepository.PrimaryFolderExists;
                entry.ShaderBytes = existingRepository.ShaderBytes;
                entry.ShaderDirectories.AddRange(existingRepository.ShaderDirectories);
            }
            // Total of the version sizes, which may still be placeholders at this point; the scan
            // recomputes it from measured values.
            entry.InstallBytes = entry.Versions.Sum(version => version.SizeBytes);
            // If settings hold no deploy time, the first version with a recorded install time
            // supplies it.
            if (entry.InstalledAt.Length == 0)
                entry.InstalledAt = entry.Versions.Select(version => version.InstalledAt)
                    .FirstOrDefault(value => value.Length > 0) ?? string.Empty;

            _repositories.Add(entry);
            diskInputs.Add(input);
        }

        // Repositories with a version recorded in settings come first, then the rest by title in
        // the current culture, ignoring case. RebuildRows sorts again for display, so this order
        // only decides the default focus below.
        _repositories.Sort((left, right) =>
        {
            int installedOrder = (right.CurrentVersion.Length > 0 ? 1 : 0) - (left.CurrentVersion.Length > 0 ? 1 : 0);
            if (installedOrder != 0) return installedOrder;
            return string.Compare(left.Title, right.Title, StringComparison.CurrentCultureIgnoreCase);
        });

        // Leaves the version list if its repository no longer appears, for example after it was
        // uninstalled.
        if (_level == Level.Versions && _repositories.All(repo => !Same(repo.Repo, _versionRepo)))
            _level = Level.Repositories;
        if (_focusRepo.Length == 0 || _repositories.All(repo => !Same(repo.Repo, _focusRepo)))
            _focusRepo = _repositories.FirstOrDefault()?.Repo ?? string.Empty;
        ApplyLevelChrome();
        RebuildRows();
        // Each scan increments _reloadGeneration, so a slower earlier scan cannot overwrite newer
        // results; Reload(false) starts no scan and leaves a running scan valid.
        if (scanDisk && diskInputs.Count > 0)
            _ = MeasureDiskUsageAsync(++_reloadGeneration, diskInputs);
    }

    // 体积统计走后台线程，读到的结果回到界面线程后原地更新缓存的数据，再重建列表。
    private async Task MeasureDiskUsageAsync(int generation, List<DiskScanInput> inputs)
    {
        List<DiskScanResult> results = await Task.Run(() =>
        {
            var resultList = new List<DiskScanResult>(inputs.Count);
            foreach (DiskScanInput input in inputs)
            {
                var shaderDirectories = new List<string>();
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var repositoryResult = new DiskScanResult
                {
                    Repo = input.Repo,
                    PrimaryFolderExists = input.PrimaryDirectory.Length > 0 && Directory.Exists(input.PrimaryDirectory)
                };

                // Install bytes count only the folders that exist; geometries holds the version's
                // candidate shader folders, which are kept when they exist and added once each to
                // the repository list.
                foreach (var (version, installDirectories, geometries) in input.Versions)
                {
                    bool exists = installDirectories.Any(Directory.Exists);
                    long bytes = installDirectories.Where(Directory.Exists)
                        .Sum(directory => LauncherPaths.DirSize(directory));
                    var versionShaderDirs = new List<string>();
                    foreach (string directory in geometries)
                    {
                        if (!Directory.Exists(directory)) continue;
                        versionShaderDirs.Add(directory);
                        if (seen.Add(directory)) shaderDirectories.Add(directory);
                    }
                    repositoryResult.Versions[version] = (bytes, exists, versionShaderDirs);
                }

                repositoryResult.ShaderDirectories.AddRange(shaderDirectories);
                // Example: two versions share shader folder S of 40 MB and one also has T of 10
                // MB; the seen set keeps S once, giving 50 MB, and the shared cache folder is
                // measured only when that sum is 0.
                long shaderBytes = shaderDirectories.Sum(dir => LauncherPaths.DirSize(dir));
                if (shaderBytes == 0 && input.SharedShaderDirectory.Length > 0
                    && Directory.Exists(input.SharedShaderDirectory))
                    shaderBytes = LauncherPaths.DirSize(input.SharedShaderDirectory);
                // A new result object is built here because ShaderBytes is init-only and is known
                // only after the loop; the shader list and version entries are copied into it.
                resultList.Add(new DiskScanResult
                {
                    Repo = repositoryResult.Repo,
                    PrimaryFolderExists = repositoryResult.PrimaryFolderExists,
                    ShaderBytes = shaderBytes
                });
                resultList[^1].ShaderDirectories.AddRange(repositoryResult.ShaderDirectories);
                foreach (var entry in repositoryResult.Versions)
                    resultList[^1].Versions[entry.Key] = entry.Value;
            }
            return resultList;
        }).ConfigureAwait(true);

        // A mismatch means a newer scan has started, and its own results will arrive later.
        if (generation != _reloadGeneration || !_ready) return;
        foreach (DiskScanResult result in results)
        {
            LocalRepository? repository = _repositories.FirstOrDefault(entry => Same(entry.Repo, result.Repo));
            // Repositories that disappeared from the cache while the scan ran are skipped.
            if (repository == null) continue;
            repository.PrimaryFolderExists = result.PrimaryFolderExists;
            repository.ShaderDirectories.Clear();
            repository.ShaderDirectories.AddRange(result.ShaderDirectories);
            repository.ShaderBytes = result.ShaderBytes;
            foreach (LocalVersion version in repository.Versions)
            {
                // Versions missing from the result keep their placeholder values.
                if (result.Versions.TryGetValue(version.Version, out (long Bytes, bool Exists, List<string> ShaderDirectories) value))
                {
                    version.SizeBytes = value.Bytes;
                    version.FolderExists = value.Exists;
                    version.ShaderDirectories.Clear();
                    version.ShaderDirectories.AddRange(value.ShaderDirectories);
                }
            }
            repository.InstallBytes = repository.Versions.Sum(version => version.SizeBytes);
        }
        RebuildRows();
    }

    /// <summary>
    /// Rebuilds the bound items for the current level, filters them by the search text, restores
    /// the previously selected key if it is still there, then refreshes the summary and the detail
    /// card. An empty version list with no search falls back to the repository level and rebuilds
    /// once more.
    /// </summary>
    private void RebuildRows()
    {
        if (!_ready) return;
        string query = SearchBox.Text?.Trim() ?? string.Empty;
        // Captured before the items are rebuilt, so the same row can be selected again afterwards.
        string? selected = (List.SelectedItem as LauncherRepositoryPickerItem)?.Key;
        _items.Clear();
        _building = true;

        if (_level == Level.Versions)
        {
            LocalRepository? repository = _repositories.FirstOrDefault(entry => Same(entry.Repo, _versionRepo));
            // Versions are listed newest first by parsed date and ordinal, with the current
            // version ahead when they tie.
            foreach (LocalVersion version in (repository?.Versions ?? new List<LocalVersion>())
                         .OrderByDescending(VersionOrder)
                         .ThenByDescending(version => version.Current))
                _items.Add(CreateVersionItem(repository!, version));
        }
        else
        {
            // The repository whose newest version sorts latest comes first, and one without
            // versions ranks at DateTime.MinValue; ties go to installed repositories, then by
            // title.
            foreach (LocalRepository repository in _repositories
                         .OrderByDescending(repo => repo.Versions.Select(VersionOrder).DefaultIfEmpty((DateTime.MinValue, 0)).Max())
                         .ThenByDescending(repo => repo.CurrentVersion.Length > 0)
                         .ThenBy(repo => repo.Title, StringComparer.CurrentCultureIgnoreCase))
                _items.Add(CreateRepositoryItem(repository));
        }

        // The search runs over the title, repo, version and summary text of the built items, so
        // the sizes and build ids shown in summaries can be searched too.
        if (query.Length > 0)
            _items.RemoveAll(item => !MatchesSearch(item, query));

        // ToList binds a copy, so later changes to _items do not reach the list until the next
        // rebuild.
        List.ItemsSource = _items.ToList();
        _building = false;
        bool empty = _items.Count == 0;
        List.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        EmptyPanel.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        if (empty)
        {
            // Requires at least one repository, so the recursive call lands on the repository
            // level, where this branch cannot be taken again.
            if (_level == Level.Versions && _repositories.Count > 0 && query.Length == 0)
            {
                _level = Level.Repositories;
                ApplyLevelChrome();
                RebuildRows();
                return;
            }
            bool searching = query.Length > 0;
            EmptyTitle.Text = searching ? _loc("repositoryPickerEmpty")
                : _level == Level.Versions ? _loc("repoManageEmptyVersionTitle") : _loc("repoManageEmptyTitle");
            EmptyBody.Text = searching ? string.Empty
                : _level == Level.Versions ? _loc("repoManageEmptyVersionBody") : _loc("repoManageEmptyBody");
            // The choose-repository button is shown only for an empty, unfiltered repository list.
            ChooseRepositoryButton.Visibility = searching || _level == Level.Versions
                ? Visibility.Collapsed : Visibility.Visible;
        }
        else
        {
            ChooseRepositoryButton.Visibility = Visibility.Collapsed;
        }

        // If the previously selected key is gone after filtering, the first row is selected;
        // setting SelectedIndex raises SelectionChanged, which now updates the focus fields
        // because _building is already false.
        if (_items.Count == 0)
            List.SelectedIndex = -1;
        else if (selected == null || !TryRestore(selected))
            List.SelectedIndex = 0;

        UpdateSummary();
        RefreshDetail();
    }

    /// <summary>
    /// Selects the item whose key matches, ignoring case; keys are the repo name at the repository
    /// level and "repo|version" at the version level.
    /// </summary>
    private bool TryRestore(string key)
    {
        int index = _items.FindIndex(item => Same(item.Key, key));
        if (index < 0) return false;
        List.SelectedIndex = index;
        return true;
    }

    /// <summary>
    /// Status order: unregistered when settings hold no version, then missing folder, then update
    /// available, else installed. Only an installed repository whose folder is present gets the
    /// success color, and an available update always gets the caution color.
    /// </summary>
    private LauncherRepositoryPickerItem CreateRepositoryItem(LocalRepository repository)
    {
        string status = repository.CurrentVersion.Length == 0 ? _loc("repoManageStatusUnregistered")
            : repository.FolderMissing ? _loc("repoManageStatusMissing")
            : repository.HasUpdate ? _loc("repoManageStatusUpdate") : _loc("repoManageStatusInstalled");
        bool installedOk = repository.CurrentVersion.Length > 0 && !repository.FolderMissing;
        // The localized summary format receives the version label, the install size and the shader
        // size as arguments 0 to 2.
        string summary = string.Format(CultureInfo.CurrentCulture, _loc("repoManageRowSummary"),
            VersionLabelOf(repository), LauncherPaths.FormatBytes(repository.InstallBytes),
            LauncherPaths.FormatBytes(repository.ShaderBytes));
        return new LauncherRepositoryPickerItem
        {
            Key = repository.Repo,
            Repo = repository.Repo,
            Title = repository.Title,
            Summary = summary,
            Status = status,
            StatusBrush = StatusBrush(installedOk, repository.HasUpdate),
            StatusBackground = StatusBackground(installedOk, repository.HasUpdate),
            Brands = repository.Brands,
            Icon = LoadIcon(repository.IconPath),
            IconPath = repository.IconPath,
            Installed = installedOk,
            Deployable = repository.HasUpdate,
            ChipCornerRadius = ChipCorner,
            IconCornerRadius = FrameCorner
        };
    }

    /// <summary>
    /// Version rows use "repo|version" keys, which keeps them apart from repository keys when the
    /// selection is restored. Only the current version gets the installed color, and Deployable
    /// marks downloaded versions that are not current and whose folder is present.
    /// </summary>
    private LauncherRepositoryPickerItem CreateVersionItem(LocalRepository repository, LocalVersion version)
    {
        bool installedOk = !version.FolderMissing;
        string status = version.Current ? _loc("repoManageStatusCurrent")
            : installedOk ? _loc("repoManageStatusDownloaded") : _loc("repoManageStatusMissing");
        string summary = string.Format(CultureInfo.CurrentCulture, _loc("repoManageVersionSummary"),
            version.Builds.Count > 0 ? string.Join(" · ", version.Builds) : repository.Repo,
            LauncherPaths.FormatBytes(version.SizeBytes));
        return new LauncherRepositoryPickerItem
        {
            Key = repository.Repo + "|" + version.Version,
            Repo = repository.Repo,
            Version = version.Version,
            Title = version.Title,
            Summary = summary,
            Status = status,
            StatusBrush = StatusBrush(version.Current, false),
            StatusBackground = StatusBackground(version.Current, false),
            Installed = version.Current,
            Deployable = installedOk && !version.Current,
            ChipCornerRadius = ChipCorner,
            IconCornerRadius = FrameCorner
        };
    }

    /// <summary>
    /// At the version level it shows the visible version count after search and the repository
    /// title; otherwise it totals repositories, versions and install plus shader bytes over the
    /// whole cache, regardless of the search.
    /// </summary>
    private void UpdateSummary()
    {
        if (_level == Level.Versions)
        {
            LocalRepository? repository = _repositories.FirstOrDefault(entry => Same(entry.Repo, _versionRepo));
            SummaryText.Text = string.Format(CultureInfo.CurrentCulture, _loc("repoManageVersionCount"),
                _items.Count, repository?.Title ?? _versionRepo);
            return;
        }
        long installBytes = _repositories.Sum(repo => repo.InstallBytes);
        long shaderBytes = _repositories.Sum(repo => repo.ShaderBytes);
        int versions = _repositories.Sum(repo => repo.Versions.Count);
        SummaryText.Text = string.Format(CultureInfo.CurrentCulture, _loc("repoManageSummary"),
            _repositories.Count, versions, LauncherPaths.FormatBytes(installBytes + shaderBytes));
    }

    /// <summary>
    /// Fills the detail card for _focusRepo. At the version level the focused version is
    /// _focusVersion, falling back to the current version when it is unset or unknown; at the
    /// repository level it is the current version. The version's own size and folder are shown only
    /// at the version level.
    /// </summary>
    private void RefreshDetail()
    {
        LocalRepository? repository = _repositories.FirstOrDefault(entry => Same(entry.Repo, _focusRepo));
        DetailCard.Visibility = repository == null ? Visibility.Collapsed : Visibility.Visible;
        UpdateSplitLayout();
        if (repository == null) return;
        LocalVersion? current = repository.Versions.FirstOrDefault(version => version.Current);
        LocalVersion? focusedVersion = _level == Level.Versions && _focusVersion.Length > 0
            ? repository.Versions.FirstOrDefault(entry => Same(entry.Version, _focusVersion)) ?? current
            : current;

        DetailTitle.Text = repository.Title;
        DetailHint.Text = repository.FolderMissing ? _loc("repoManageDetailMissing") : _loc("repoManageDetailHint");
        VersionValue.Text = focusedVersion == null ? _loc("repoManageVersionUnknown")
            : focusedVersion.Current ? focusedVersion.Title
            : focusedVersion.Title + " · " + _loc("repoManageStatusDownloaded");
        InstalledAtValue.Text = FormatTime(focusedVersion?.InstalledAt ?? repository.InstalledAt);
        bool versionScope = _level == Level.Versions && focusedVersion != null;
        InstallSizeValue.Text = LauncherPaths.FormatBytes(versionScope ? focusedVersion!.SizeBytes : repository.InstallBytes);
        // The cache size is shown together with its folder count only after a scan has found
        // existing shader folders.
        ShaderSizeValue.Text = repository.ShaderDirectories.Count == 0
            ? LauncherPaths.FormatBytes(0)
            : string.Format(CultureInfo.CurrentCulture,
                _loc("repoManageShaderSizeFormat"),
                LauncherPaths.FormatBytes(repository.ShaderBytes),
                repository.ShaderDirectories.Count);
        string folder = versionScope && focusedVersion!.Directory.Length > 0
            ? focusedVersion.Directory : repository.PrimaryDirectory;
        PathValue.Text = folder.Length > 0 ? folder : _loc("repoManageFolderUnknown");
        // Follows the status of the repository's primary folder, even when a version is focused.
        OpenFolderButton.IsEnabled = !_busy && !repository.FolderMissing;
        // Switching needs more than one version; at the version level the same button returns to
        // the repository list.
        SwitchVersionButton.IsEnabled = !_busy && repository.Versions.Count > 1;
        SwitchVersionButton.Content = _level == Level.Versions
            ? _loc("repoManageBackToRepositories") : _loc("repoManageSwitchVersion");
        AutomationProperties.SetName(SwitchVersionButton, SwitchVersionButton.Content as string ?? string.Empty);
        ToolTipService.SetToolTip(SwitchVersionButton,
            repository.Versions.Count > 1
                ? _loc("repoManageSwitchVersionHint")
                : _loc("repoManageSwitchVersionSingle"));
        // Uninstall stays available for a repository known only from build records, with no
        // version recorded in settings.
        UninstallButton.IsEnabled = !_busy && (repository.CurrentVersion.Length > 0 || repository.Versions.Count > 0);
        DeleteShadersCheckBox.IsEnabled = !_busy && repository.ShaderDirectories.Count > 0;
    }

    /// <summary>
    /// Picks the grid arrangement: the list alone across both columns when the detail card is
    /// hidden, the list stacked above the detail card when narrower than 680 pixels, and side by
    /// side otherwise with a slightly wider list column.
    /// </summary>
    private void UpdateSplitLayout()
    {
        if (SplitLayout == null) return;
        bool detailVisible = DetailCard.Visibility == Visibility.Visible;
        // ActualWidth is 0 before the first layout pass, which counts as wide.
        bool narrow = ActualWidth > 0 && ActualWidth < 680;
        if (!detailVisible)
        {
            SplitCol0.Width = new GridLength(1, GridUnitType.Star);
            SplitCol1.Width = new GridLength(0);
            Grid.SetRow(ListCard, 0);
            Grid.SetColumn(ListCard, 0);
            Grid.SetColumnSpan(ListCard, 2);
            return;
        }
        if (narrow)
        {
            SplitCol0.Width = new GridLength(1, GridUnitType.Star);
            SplitCol1.Width = new GridLength(0);
            Grid.SetRow(ListCard, 0);
            Grid.SetColumn(ListCard, 0);
            Grid.SetColumnSpan(ListCard, 2);
            Grid.SetRow(DetailCard, 1);
            Grid.SetColumn(DetailCard, 0);
            Grid.SetColumnSpan(DetailCard, 2);
        }
        else
        {
            SplitCol0.Width = new GridLength(1.05, GridUnitType.Star);
            SplitCol1.Width = new GridLength(1, GridUnitType.Star);
            Grid.SetRow(ListCard, 0);
            Grid.SetColumn(ListCard, 0);
            Grid.SetColumnSpan(ListCard, 1);
            Grid.SetRow(DetailCard, 0);
            Grid.SetColumn(DetailCard, 1);
            Grid.SetColumnSpan(DetailCard, 1);
        }
    }

    /// <summary>
    /// Switches to the version list of repo with its current version focused, rebuilds, moves
    /// keyboard focus into the list and notifies the host through ForwardRequested.
    /// </summary>
    private void EnterVersions(string repo)
    {
        LocalRepository? repository = _repositories.FirstOrDefault(entry => Same(entry.Repo, repo));
        if (repository == null) return;
        _versionRepo = repository.Repo;
        _focusRepo = repository.Repo;
        _focusVersion = repository.CurrentVersion;
        _level = Level.Versions;
        ApplyLevelChrome();
        RebuildRows();
        FocusList();
        ForwardRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Returns to the repository list, reselects the repository whose versions were shown and
    /// notifies the host through BackRequested.
    /// </summary>
    private void GoBack()
    {
        if (_level != Level.Versions) return;
        string parent = _versionRepo;
        _level = Level.Repositories;
        _focusVersion = string.Empty;
        ApplyLevelChrome();
        RebuildRows();
        // The selected version key is not found among repository rows, so RebuildRows falls back
        // to the first row; this line reselects the parent repository instead.
        TryRestore(parent);
        FocusList();
        BackRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Updates the navigation labels for the current level; at the version level the back label
    /// names the repository being browsed.
    /// </summary>
    private void ApplyLevelChrome()
    {
        bool versions = _level == Level.Versions;
        BackButton.Visibility = versions ? Visibility.Visible : Visibility.Collapsed;
        string back = _loc("repoManageBack");
        if (versions)
        {
            string repoTitle = _repositories.FirstOrDefault(entry => Same(entry.Repo, _versionRepo))?.Title ?? _versionRepo;
            BackLabel.Text = back + " · " + repoTitle;
            AutomationProperties.SetName(BackButton, back + " · " + repoTitle);
        }
        else
        {
            BackLabel.Text = string.Empty;
            AutomationProperties.SetName(BackButton, back);
        }

        if (SwitchVersionButton != null)
            SwitchVersionButton.Content = versions
                ? _loc("repoManageBackToRepositories")
                : _loc("repoManageSwitchVersion");
    }

    /// <summary>
    /// Ignores selection changes made while rebuilding or during an uninstall, so only user moves
    /// change the focused repository and version.
    /// </summary>
    private void List_SelectionChanged(object sender, SelectionChangedEventArgs args)
    {
        if (_building || _busy) return;
        if (List.SelectedItem is not LauncherRepositoryPickerItem item) return;
        _focusRepo = item.Repo;
        if (_level == Level.Versions)
            _focusVersion = item.Version;
        RefreshDetail();
    }

    /// <summary>
    /// Clicking a repository row opens its versions; clicking a version row switches to that
    /// version.
    /// </summary>
    private void List_ItemClick(object sender, ItemClickEventArgs args)
    {
        if (_busy) return;
        if (args.ClickedItem is LauncherRepositoryPickerItem item)
            Activate(item);
    }

    /// <summary>
    /// Separate from Activate(bool), which shows the pane. At the repository level it opens the
    /// version list; at the version level it switches to the clicked version, or only shows a
    /// notice if that version is already current.
    /// </summary>
    private void Activate(LauncherRepositoryPickerItem item)
    {
        if (_level == Level.Repositories)
        {
            EnterVersions(item.Repo);
            return;
        }
        LocalRepository? repository = _repositories.FirstOrDefault(entry => Same(entry.Repo, item.Repo));
        LocalVersion? version = repository?.Versions.FirstOrDefault(entry => Same(entry.Version, item.Version));
        if (repository == null || version == null) return;
        if (version.Current)
            Notice(string.Format(CultureInfo.CurrentCulture, _loc("repoManageAlreadyCurrent"), version.Title));
        else
            SwitchToVersion(repository, version);
    }

    private void BackButton_Click(object sender, RoutedEventArgs args) => GoBack();

    /// <summary>
    /// Runs a full reload with a disk scan, so placeholder sizes are replaced by new measurements.
    /// </summary>
    private void Refresh_Click(object sender, RoutedEventArgs args)
    {
        if (_busy) return;
        Reload();
        Notice(_loc("repoManageRefreshed"));
    }

    private void ChooseRepository_Click(object sender, RoutedEventArgs args)
        => RepositoryPickerRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Toggles between the levels, entering the versions of the repository shown in the detail
    /// card.
    /// </summary>
    private void SwitchVersion_Click(object sender, RoutedEventArgs args)
    {
        if (_level == Level.Versions)
        {
            GoBack();
            return;
        }
        EnterVersions(_focusRepo);
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs args)
    {
        LocalRepository? repository = _repositories.FirstOrDefault(entry => Same(entry.Repo, _focusRepo));
        if (repository == null) return;
        // Shows a notice instead when the primary folder is unknown or the last scan did not find
        // it.
        if (repository.FolderMissing)
        {
            Notice(_loc("repoManageFolderMissing"));
            return;
        }
        LauncherPaths.RevealInExplorer(repository.PrimaryDirectory);
    }

    /// <summary>
    /// Filtering rebuilds rows from the cache without reading the disk or settings.
    /// </summary>
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs args)
    {
        if (!_ready) return;
        string? selected = (List.SelectedItem as LauncherRepositoryPickerItem)?.Key;
        RebuildRows();
        if (selected != null)
            TryRestore(selected);
    }

    /// <summary>
    /// Asks for confirmation with the folder list, then runs the removal plan on a worker thread
    /// while progress reports are queued back to the UI thread. On success the repository is
    /// removed from settings and build records and its cached entry is cleared before a
    /// non-scanning reload; on failure the busy state is reset and the error is shown.
    /// </summary>
    private async void Uninstall_Click(object sender, RoutedEventArgs args)
    {
        LocalRepository? repository = _repositories.FirstOrDefault(entry => Same(entry.Repo, _focusRepo));
        if (repository == null || _busy) return;
        // Build folders are always deleted. Shader caches are deleted only when some were found and
        // the box is ticked. With no cache folders, the checkbox state is ignored.
        bool deleteShaders = repository.ShaderDirectories.Count > 0 && DeleteShadersCheckBox.IsChecked == true;
        var dialog = LauncherDialog.Create(
            XamlRoot,
            DialogTheme(),
            _loc("repoManageConfirmTitle"),
            LauncherDialog.Scroll(LauncherDialog.Text(DescribeRemoval(repository, deleteShaders), DialogTheme())),
            _loc("repoManageUninstall"),
            closeButtonText: _loc("cancel"),
            defaultButton: ContentDialogButton.Close);
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        LauncherSettings settings = LauncherRuntime.Settings;
        // The plan is built from the cached folder lists of the last reload and scan.
        RepositoryRemovalPlan plan = PlanRemoval(repository, deleteShaders, settings);
        _busy = true;
        SetRemovalBusyUi(true, repository.Title, true);
        // Progress arrives on the worker thread, so each report is posted to the dispatcher before
        // it touches any control.
        var progressHandler = new Action<RepositoryRemovalProgress>(progress =>
            DispatcherQueue?.TryEnqueue(() =>
                UpdateRemovalProgressUi(repository.Title, progress)));
        // Queued from the worker before the empty parent folders are pruned, so the bar shows the
        // cleanup step while pruning runs.
        DispatcherQueueHandler cleanupHandler = () => SetRemovalCleanupUi(repository.Title);
        RepositoryRemovalOutcome outcome = await System.Threading.Tasks.Task.Run(() =>
        {
            RepositoryRemovalOutcome result = LauncherRepositoryRemoval.Execute(
                plan,
                progress => progressHandler(progress));
            // Empty parent folders are pruned only after a successful removal, with the effective
            // ports directory passed along for each planned folder.
            if (result.Ok)
            {
                _ = DispatcherQueue?.TryEnqueue(cleanupHandler);
                foreach (string folder in plan.Folders)
                    LauncherRepositoryRemoval.PruneEmptyParents(folder, settings.EffectivePortsDir);
            }
            return result;
        }).ConfigureAwait(true);
        // On failure settings and records are left as they were, and a non-scanning reload redraws
        // from them.
        if (!outcome.Ok)
        {
            _busy = false;
            SetRemovalBusyUi(false);
            Notice(string.Format(CultureInfo.CurrentCulture, _loc("repoManageUninstallFailed"), outcome.Error));
            Reload(false);
            return;
        }

        // Unregistered before the versions are cleared below, which ForgetRepository walks.
        ForgetRepository(repository);
        // If the name still appears after the reload, these cleared values seed its placeholders;
        // kept shader caches keep their size and folders.
        repository.Versions.Clear();
        repository.CurrentVersion = string.Empty;
        repository.InstalledAt = string.Empty;
        repository.InstallBytes = 0;
        repository.PrimaryFolderExists = false;
        if (deleteShaders)
        {
            repository.ShaderBytes = 0;
            repository.ShaderDirectories.Clear();
        }

        _busy = false;
        SetRemovalBusyUi(false);
        Notice(string.Format(CultureInfo.CurrentCulture, _loc("repoManageRemoved"), repository.Title));
        Reload(false);
        RepositoryStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Disables the controls that could change the selection or reload, then refreshes the detail
    /// card, whose buttons read _busy. Entering busy mode shows an indeterminate bar until the
    /// first counted progress arrives; leaving it hides and resets the bar.
    /// </summary>
    private void SetRemovalBusyUi(bool busy, string title = "", bool deleteFiles = false)
    {
        // 这里只冻结本页可改变状态的控件。
        RefreshButton.IsEnabled = !busy;
        SearchBox.IsEnabled = !busy;
        List.IsEnabled = !busy;
        BackButton.IsEnabled = !busy;
        RefreshDetail();
        if (!busy)
        {
            UninstallProgressPanel.Visibility = Visibility.Collapsed;
            UninstallProgressBar.IsIndeterminate = false;
            UninstallProgressBar.Value = 0;
            return;
        }

        NoticeText.Visibility = Visibility.Collapsed;
        UninstallProgressPanel.Visibility = Visibility.Visible;
        UninstallProgressBar.IsIndeterminate = true;
        UninstallProgressBar.Value = 0;
        UninstallProgressText.Text = string.Format(CultureInfo.CurrentCulture,
            _loc(deleteFiles ? "repoManageUninstalling" : "repoManageUnregistering"), title);
    }

    /// <summary>
    /// Ignored once _busy is cleared, because queued reports can arrive after the operation has
    /// ended. Example: 3 of 8 items gives 37.5, which Math.Round makes 38 percent.
    /// </summary>
    private void UpdateRemovalProgressUi(string title, RepositoryRemovalProgress progress)
    {
        if (!_busy) return;
        if (progress.Indeterminate || progress.TotalItems <= 0)
        {
            UninstallProgressBar.IsIndeterminate = true;
            UninstallProgressText.Text = string.Format(CultureInfo.CurrentCulture,
                _loc("repoManageUninstalling"), title);
            return;
        }

        // Clamping keeps the bar within 0 to 100 even if the completed count exceeds the total.
        double percent = Math.Clamp(
            100d * progress.CompletedItems / progress.TotalItems, 0d, 100d);
        int rounded = (int)Math.Round(percent);
        UninstallProgressBar.IsIndeterminate = false;
        UninstallProgressBar.Value = rounded;
        UninstallProgressText.Text = string.Format(CultureInfo.CurrentCulture,
            _loc("repoManageUninstallingProgress"), title,
            rounded, progress.CompletedItems, progress.TotalItems);
    }

    /// <summary>
    /// Shows a full bar during the parent cleanup, and does nothing if the operation has already
    /// ended.
    /// </summary>
    private void SetRemovalCleanupUi(string title)
    {
        if (!_busy) return;
        UninstallProgressBar.IsIndeterminate = false;
        UninstallProgressBar.Value = 100;
        UninstallProgressText.Text = string.Format(CultureInfo.CurrentCulture,
            _loc("repoManageUninstallingCleanup"), title);
    }

    /// <summary>
    /// Makes a downloaded version the installed one: it takes the first build record for that repo
    /// and version that LauncherInstalledBuilds.Find still resolves, writes it as the installed
    /// port, calls ForgetShaderCompiled and saves settings. If no such build exists it reports the
    /// version as missing and rescans.
    /// </summary>
    private void SwitchToVersion(LocalRepository repository, LocalVersion version)
    {
        LauncherSettings settings = LauncherRuntime.Settings;
        InstalledBuild? build = LauncherInstalledBuilds.Load()
            .Where(entry => Same(entry.Repo, repository.Repo)
                && Same(entry.Version, version.Version)
                && LauncherInstalledBuilds.Find(entry.Repo, entry.Version, entry.BuildId) != null)
            .FirstOrDefault();
        if (build == null)
        {
            Notice(_loc("repoManageSwitchMissing"));
            Reload();
            return;
        }

        LauncherAdapter? adapter = LauncherRuntime.AdapterFor(repository.Repo);
        settings.MarkInstalled(new InstalledPort
        {
            Repo = repository.Repo,
            PortDir = build.Directory,
            Exe = build.FileName,
            Version = build.Version,
            DeployedAt = build.InstalledAt,
            SizeBytes = build.SizeBytes,
            AdapterId = adapter?.Id ?? settings.FindInstalled(repository.Repo)?.AdapterId ?? string.Empty,
            Source = "repository",
            Launch = adapter?.Launch,
            Preload = adapter?.Preload
        });
        settings.ForgetShaderCompiled(repository.Repo);
        // Also makes this repository and version the selected ones in the UI settings before
        // saving.
        settings.Ui.SelectedRepo = repository.Repo;
        settings.Ui.SelectedVersion = build.Version;
        LauncherSettingsStore.Save(settings);
        Notice(string.Format(CultureInfo.CurrentCulture, _loc("repoManageSwitchDone"),
            DescribeVersion(build.Version, BuiltAtOf(_catalog?.Find(repository.Repo), build.Version))));
        Reload();
        RepositoryStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Forgets every build record of every cached version, then removes the settings entry, the
    /// launch profile and the shader-compiled state, and clears the selected version if this
    /// repository is the selected one.
    /// </summary>
    private static void ForgetRepository(LocalRepository repository)
    {
        LauncherSettings settings = LauncherRuntime.Settings;
        foreach (LocalVersion version in repository.Versions)
            foreach (string build in version.Builds)
                LauncherInstalledBuilds.Forget(repository.Repo, version.Version, build);
        settings.UnmarkInstalled(repository.Repo);
        settings.ClearLaunchProfile(repository.Repo);
        settings.ForgetShaderCompiled(repository.Repo);
        if (Same(settings.Ui.SelectedRepo, repository.Repo))
            settings.Ui.SelectedVersion = string.Empty;
        LauncherSettingsStore.Save(settings);
    }

    /// <summary>
    /// The folders of every version plus the primary one are always planned; the shader caches
    /// only when <paramref name="deleteShaders" /> is set.
    /// </summary>
    private static RepositoryRemovalPlan PlanRemoval(LocalRepository repository, bool deleteShaders, LauncherSettings settings)
        => LauncherRepositoryRemoval.Plan(
            repository.Repo,
            repository.Versions.SelectMany(version => version.Directories).Append(repository.PrimaryDirectory),
            repository.ShaderDirectories,
            true,
            deleteShaders,
            LauncherPaths.DataDir,
            settings.GameDir);

    /// <summary>
    /// Builds the confirmation text: a heading, the distinct non-empty install folders, the shader
    /// caches with whether they will be deleted, and a footer.
    /// </summary>
    private string DescribeRemoval(LocalRepository repository, bool deleteShaders)
    {
        var builder = new StringBuilder();
        builder.AppendLine(string.Format(CultureInfo.CurrentCulture, _loc("repoManageConfirmBody"), repository.Title));
        builder.AppendLine();
        builder.AppendLine(_loc("repoManageConfirmInstall"));
        List<string> folders = repository.Versions.SelectMany(version => version.Directories)
            .Append(repository.PrimaryDirectory)
            .Where(directory => directory.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (folders.Count == 0) builder.AppendLine(_loc("repoManageFolderUnknown"));
        else foreach (string folder in folders) builder.AppendLine(folder);

        if (repository.ShaderDirectories.Count > 0)
        {
            builder.AppendLine();
            builder.AppendLine(_loc("repoManageConfirmShaders"));
            foreach (string cache in repository.ShaderDirectories)
                builder.AppendLine(cache);
            builder.AppendLine(deleteShaders
                ? _loc("repoManageConfirmShadersDelete")
                : _loc("repoManageConfirmShadersKeep"));
        }

        builder.AppendLine();
        builder.Append(_loc("repoManageConfirmFooter"));
        return builder.ToString();
    }

    /// <summary>
    /// Passes the text brush for both text slots of the dialog theme.
    /// </summary>
    private LauncherDialogTheme DialogTheme() =>
        LauncherDialogTheme.FromBrushes(_cardBrush, _lineBrush, _textBrush,
            _textBrush, _mutedBrush, _accentBrush, _rounded);

    /// <summary>
    /// Candidate shader folders for one version: the per-port cache in per-port mode, a folder for
    /// the repository under the effective shader directory, and the folder from ShaderDirFor. Any
    /// of them may not exist; the scan keeps only the existing ones.
    /// </summary>
    private static IEnumerable<string> ShaderDirectoriesFor(LauncherSettings settings, string repo, string version)
    {
        if (repo.Length > 0 && settings.Precompile.CacheMode == "perPort")
            yield return LauncherPrecompile.PortCacheDir(settings, repo);
        if (repo.Length > 0 && settings.EffectiveShaderDir.Length > 0)
            yield return Path.Combine(settings.EffectiveShaderDir, LauncherPaths.RepoSegment(repo));
        if (repo.Length > 0 && version.Length > 0)
            yield return settings.ShaderDirFor(repo, version);
    }

    /// <summary>
    /// Downloads the catalog only when neither this pane nor LauncherRuntime holds one, publishes
    /// it to LauncherRuntime, and reloads without a scan so titles, brands and latest versions
    /// appear. Network, IO and parse failures are logged and leave rows titled by repo key.
    /// </summary>
    private async Task FetchCatalogAsync()
    {
        if (_fetching || _catalog != null) return;
        _catalog ??= LauncherRuntime.RepositoryCatalog;
        if (_catalog != null) return;
        _fetching = true;
        try
        {
            var downloader = new RepositoryDownloader(
                LauncherHttpAccess.Client, "https://console.launcher.example", "https://api.launcher.example/repos");
            // ConfigureAwait(true) resumes on the UI thread, which the Reload below requires.
            _catalog = await downloader.FetchCatalogAsync(CancellationToken.None).ConfigureAwait(true);
            LauncherRuntime.RepositoryCatalog = _catalog;
        }
        catch (Exception exception) when (
            exception is HttpRequestException or IOException or InvalidDataException
                or TaskCanceledException or UnauthorizedAccessException)
        {
            LauncherLog.Write("repository", "本地仓库页读取站点目录失败：" + exception.Message);
        }
        finally
        {
            _fetching = false;
        }

        if (_catalog != null) Reload(false);
    }

    /// <summary>
    /// Maps catalog categories to brand tags; unknown categories become null and OfType drops them.
    /// The match is case-sensitive.
    /// </summary>
    private static IEnumerable<string> BrandTagsOf(RepositoryRecord repository)
        => repository.Categories.Select(category => category switch
        {
            "Nvidia" => "nvidia",
            "AMD" => "amd",
            "Intel" => "intel",
            _ => null!
        }).OfType<string>();

    /// <summary>
    /// Latest version as chosen by LauncherRepositoryInstall.PickVersion; empty when there is no
    /// record or no version is picked.
    /// </summary>
    private static string NewestCatalogVersion(RepositoryRecord? record)
        => record == null ? string.Empty : LauncherRepositoryInstall.PickVersion(record)?.Name ?? string.Empty;

    private static string BuiltAtOf(RepositoryRecord? record, string version)
        => record?.Versions.FirstOrDefault(entry => Same(entry.Name, version))?.BuiltAt ?? string.Empty;

    /// <summary>
    /// Catalog display name for the version, or the raw version name when the catalog has none.
    /// </summary>
    private static string LabelOf(RepositoryRecord? record, string versionName)
        => record?.Versions.FirstOrDefault(version => Same(version.Name, versionName))?.DisplayName ?? versionName;

    private string DescribeVersion(string version, string builtAt)
        => LauncherRepositoryPickerPanel.DescribeVersion(_launcherText, version, builtAt);

    /// <summary>
    /// Label for the row summary: the current version's title, else the settings version described
    /// without a build time, else the unknown-version text.
    /// </summary>
    private string VersionLabelOf(LocalRepository repository)
    {
        LocalVersion? current = repository.Versions.FirstOrDefault(version => version.Current);
        if (current != null) return current.Title;
        return repository.CurrentVersion.Length > 0
            ? DescribeVersion(repository.CurrentVersion, string.Empty)
            : _loc("repoManageVersionUnknown");
    }

    /// <summary>
    /// Parses with the invariant culture and round-trip kind, converts to local time and shows it
    /// to the minute; unparseable text is shown as is, and blank text becomes a dash.
    /// </summary>
    private static string FormatTime(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "—";
        if (!DateTime.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out DateTime date))
            return value;
        return date.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture);
    }

    private static bool MatchesSearch(LauncherRepositoryPickerItem item, string query)
        => item.Title.Contains(query, StringComparison.OrdinalIgnoreCase)
            || item.Repo.Contains(query, StringComparison.OrdinalIgnoreCase)
            || item.Version.Contains(query, StringComparison.OrdinalIgnoreCase)
            || item.Summary.Contains(query, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sort key: the date and ordinal parsed from the version name, or the parsed install time with
    /// ordinal 0 when the name does not parse.
    /// </summary>
    private static (DateTime Date, int Ordinal) VersionOrder(LocalVersion version)
    {
        return LauncherVersionNames.TryParse(version.Version, out LauncherVersionStamp stamp)
            ? (stamp.Date, stamp.Ordinal)
            : (LauncherVersionNames.ParseTime(version.InstalledAt), 0);
    }

    /// <summary>
    /// Repository names, versions, keys and paths are compared with this ordinal, case-insensitive
    /// check.
    /// </summary>
    private static bool Same(string left, string right)
        => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An empty message hides the notice line.
    /// </summary>
    private void Notice(string message)
    {
        NoticeText.Text = message;
        NoticeText.Visibility = message.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Changes the color of an existing solid brush resource in place, so everything using that
    /// brush object updates; any other brush replaces the resource entry.
    /// </summary>
    private void Tint(string key, Brush source)
    {
        if (Resources.TryGetValue(key, out object? current) && current is SolidColorBrush brush
            && source is SolidColorBrush color)
            brush.Color = color.Color;
        else
            Resources[key] = source;
    }

    /// <summary>
    /// Caution takes priority over success; when neither applies, or the theme resource is missing,
    /// the muted brush is used.
    /// </summary>
    private Brush StatusBrush(bool installed, bool warning)
    {
        string key = warning ? "SystemFillColorCautionBrush" : installed ? "SystemFillColorSuccessBrush" : string.Empty;
        return key.Length == 0 ? _mutedBrush : LookupBrush(key) ?? _mutedBrush;
    }

    /// <summary>
    /// Uses the same color at alpha 34 of 255 for the chip background; a brush that is not solid
    /// falls back to the card brush.
    /// </summary>
    private Brush StatusBackground(bool installed, bool warning)
    {
        if (StatusBrush(installed, warning) is not SolidColorBrush brush) return _cardBrush;
        return new SolidColorBrush(Color.FromArgb(34, brush.Color.R, brush.Color.G, brush.Color.B));
    }

    /// <summary>
    /// Looks up application resources and wraps a Color resource in a new brush; any other kind of
    /// resource yields null.
    /// </summary>
    private static Brush? LookupBrush(string key)
    {
        if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue(key, out object? resource))
            return resource as Brush ?? (resource is Color color ? new SolidColorBrush(color) : null);
        return null;
    }

    private static ImageSource? LoadIcon(string path) => LauncherRepositoryPickerPanel.LoadIcon(path);

    /// <summary>
    /// Corner radii in pixels for the rounded style; the square style uses 0 for all of them.
    /// </summary>
    private CornerRadius FieldCorner => _rounded ? new CornerRadius(7) : new CornerRadius(0);
    private CornerRadius RowCorner => _rounded ? new CornerRadius(6) : new CornerRadius(0);
    private CornerRadius ChipCorner => _rounded ? new CornerRadius(4) : new CornerRadius(0);
    private CornerRadius FrameCorner => _rounded ? new CornerRadius(6) : new CornerRadius(0);

    /// <summary>
    /// Stops any running entrance animation first. With reduced motion the body is shown at rest;
    /// otherwise it fades in over 230 ms while sliding up 8 pixels over 290 ms.
    /// </summary>
    internal void AnimateEntrance(bool reduceMotion)
    {
        _entranceStoryboard?.Stop();
        _entranceStoryboard = null;
        if (reduceMotion)
        {
            PaneBody.Opacity = 1;
            PaneMotion.Y = 0;
            return;
        }

        PaneBody.Opacity = 0;
        PaneMotion.Y = 8;
        var storyboard = new Storyboard();
        var opacity = new DoubleAnimation
        {
            To = 1,
            Duration = TimeSpan.FromMilliseconds(230),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(opacity, PaneBody);
        Storyboard.SetTargetProperty(opacity, "Opacity");
        storyboard.Children.Add(opacity);
        var motion = new DoubleAnimation
        {
            To = 0,
            Duration = TimeSpan.FromMilliseconds(290),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(motion, PaneMotion);
        Storyboard.SetTargetProperty(motion, "Y");
        storyboard.Children.Add(motion);
        _entranceStoryboard = storyboard;
        storyboard.Begin();
    }

    /// <summary>
    /// Up and Down always pull focus into the list. Left goes back at the version level, is
    /// swallowed inside the repository list and otherwise moves across the detail actions; Right
    /// opens the selected repository's versions from the list or moves across the actions. Neither
    /// arrow is taken from the search box, and Home, End and the page keys are left to the focused
    /// control.
    /// </summary>
    private void Pane_KeyDown(object sender, KeyRoutedEventArgs args)
    {
        bool inList = IsFocusInList();
        bool searchFocused = FocusedElement() == SearchBox;
        switch (args.Key)
        {
            case VirtualKey.Up:
            case VirtualKey.Down:
                args.Handled = true;
                if (!inList) FocusList();
                return;
            case VirtualKey.Left:
                if (searchFocused) return;
                if (_level == Level.Versions)
                {
                    args.Handled = true;
                    GoBack();
                    return;
                }
                if (inList)
                {
                    args.Handled = true;
                    return;
                }
                MoveActionFocus(-1);
                return;
            case VirtualKey.Right:
                if (searchFocused) return;
                if (_level != Level.Repositories) return;
                if (inList && List.SelectedItem is LauncherRepositoryPickerItem item)
                {
                    args.Handled = true;
                    Activate(item);
                    return;
                }
                MoveActionFocus(1);
                return;
            case VirtualKey.Back:
            case VirtualKey.Escape:
                // 后退键直接回上一层；搜索框保留原生行为：输入中的 Back 应删除字符，Esc 可用于清空。
                if (searchFocused || _level != Level.Versions) return;
                args.Handled = true;
                GoBack();
                return;
            case VirtualKey.Home or VirtualKey.End
                or VirtualKey.PageUp or VirtualKey.PageDown:
                return;
        }
    }

    /// <summary>
    /// Moves keyboard focus to the neighbouring visible, enabled detail action; it does nothing
    /// when focus is not on one of them or when the step would go past either end.
    /// </summary>
    private void MoveActionFocus(int direction)
    {
        Control[] actions = new Control[] { OpenFolderButton, SwitchVersionButton, DeleteShadersCheckBox, UninstallButton }
            .Where(control => control.Visibility == Visibility.Visible && control.IsEnabled)
            .ToArray();
        Control? focused = FocusedElement() as Control;
        int index = Array.FindIndex(actions, control => ReferenceEquals(control, focused));
        if (index < 0) return;
        int next = index + direction;
        if (next < 0 || next >= actions.Length) return;
        actions[next].Focus(FocusState.Keyboard);
    }

    /// <summary>
    /// Walks the visual parents from the focused element up to this pane and returns true if it
    /// passes the list.
    /// </summary>
    private bool IsFocusInList()
    {
        for (DependencyObject? current = FocusedElement();
             current != null && !ReferenceEquals(current, this);
             current = VisualTreeHelper.GetParent(current))
            if (ReferenceEquals(current, List)) return true;
        return false;
    }

    /// <summary>
    /// Returns null while the pane has no XamlRoot.
    /// </summary>
    private DependencyObject? FocusedElement()
    {
        XamlRoot? root = XamlRoot;
        return root == null ? null : FocusManager.GetFocusedElement(root) as DependencyObject;
    }

    /// <summary>
    /// Selects the first row if none is selected, then gives the list keyboard focus.
    /// </summary>
    private void FocusList()
    {
        if (_items.Count == 0) return;
        if (List.SelectedIndex < 0) List.SelectedIndex = 0;
        if (List.Focus(FocusState.Keyboard))
            return;
        // 焦点树尚未就绪时，只在低优先级下重试一次。
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low,
            () => List.Focus(FocusState.Keyboard));
    }

    /// <summary>
    /// Applies the current corner radius to realized rows and sets their automation id and name;
    /// containers in the recycle queue are skipped.
    /// </summary>
    private void List_ContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        if (args.InRecycleQueue) return;
        args.ItemContainer.CornerRadius = RowCorner;
        if (args.Item is LauncherRepositoryPickerItem item)
        {
            AutomationProperties.SetAutomationId(args.ItemContainer, item.AutomationId);
            AutomationProperties.SetName(args.ItemContainer, item.AutomationName);
        }
    }
}
