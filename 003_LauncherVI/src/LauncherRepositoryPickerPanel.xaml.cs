/*
 * Shows a two-level picker over a dimmed scrim: first the repositories of a fetched catalog, then
 * the versions of one repository, with a GPU-brand filter, text search, refresh and its own
 * keyboard navigation. Show or ShowVersion opens it. Load resets to the repository level, rebuilds
 * from whatever catalog is cached, and starts FetchRepositoriesAsync, which replaces the catalog,
 * works out unread state and rebuilds again. Rebuild derives the visible rows from the catalog,
 * level, brand set and query, and restores the selection by row key. Activating a repository row
 * enters its versions, while activating a version row commits once, dismisses the panel and raises
 * RepositoryChosen. Sheet animations carry a generation number so a stale completion cannot
 * collapse a panel that was reopened.
 */
using System.Globalization;
using LauncherVI.Engine;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.System;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;
using Windows.UI;
using Colors = Microsoft.UI.Colors;

namespace LauncherVI;

/// 仓库到版本的两级底部面板：列表、显卡品牌筛选、搜索与刷新。
public sealed partial class LauncherRepositoryPickerPanel : UserControl
{
    /// <summary>
    /// Opacity the scrim fades to when open; ApplySheetState and AnimateSheet both use it as the
    /// open end value.
    /// </summary>
    private const double ScrimTargetOpacity = 1;
    /// <summary>
    /// Downward offset the sheet rests at while closed; opening slides SheetMotion.Y from here to
    /// 0, and closing slides it back.
    /// </summary>
    private const double SheetClosedOffset = 12;
    /// <summary>
    /// Horizontal offset a level's content starts from when switching levels; forward starts on the
    /// positive side and back starts on the negative side.
    /// </summary>
    private const double LevelSlideDistance = 14;
    /// <summary>
    /// Horizontal offset the search box slides in from when opening and slides out to when closing.
    /// </summary>
    private const double SearchExpandFrom = 12;
    /// <summary>
    /// Glyph pair swapped on SearchGlyph: the first shows while search is collapsed, the second
    /// while the search box is open.
    /// </summary>
    private const string SearchGlyphCode = "\uE721";
    private const string CollapseGlyphCode = "\uE711";
    /// <summary>
    /// Radius handed to LauncherCornerStyle.Apply for every realized row container, independent of
    /// the RoundedCorners flag used by the other corner properties.
    /// </summary>
    private const double RowDesignCornerRadius = 6;

    /// <summary>
    /// Full catalog from the last successful fetch. It is cleared and refilled only after a fetch
    /// succeeds, so a failed refresh keeps the previous rows.
    /// </summary>
    private readonly List<RepositoryRecord> _repositories = [];
    /// <summary>
    /// Rows currently shown, in display order. List.ItemsSource gets a copy of this list, so
    /// indexes into _items match the list's SelectedIndex only while both were set by the same
    /// Rebuild.
    /// </summary>
    private readonly List<LauncherRepositoryPickerItem> _items = [];
    /// <summary>
    /// Active GPU-brand filter, compared case-insensitively. An empty set means no filtering. The
    /// combo writes at most one entry, but LoadSavedBrands can load several.
    /// </summary>
    private readonly HashSet<string> _brands = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Repositories whose fingerprint differs from the stored baseline. Rebuilt on each successful
    /// fetch and shrunk by MarkRepositoryRead.
    /// </summary>
    private readonly HashSet<string> _unreadRepos = new(StringComparer.OrdinalIgnoreCase);

    private LauncherText? _text;
    private Level _level;
    /// <summary>
    /// Repository whose versions are listed; empty while at the repository level.
    /// </summary>
    private string _versionRepo = string.Empty;
    /// <summary>
    /// Reentrancy guard: a second fetch started while one is running returns at once.
    /// </summary>
    private bool _fetching;
    /// <summary>
    /// Records whether the refresh button had focus before being disabled, so SetRefreshBusy can
    /// give focus back afterwards.
    /// </summary>
    private bool _refreshHadFocus;
    /// <summary>
    /// Set while code changes SearchBox.Text or ItemsSource, so SearchBox_TextChanged skips its own
    /// rebuild.
    /// </summary>
    private bool _rebuilding;
    /// <summary>
    /// True between Dismiss and the end of the close animation. Most input and focus paths do
    /// nothing while it is set.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Ensures only one version activation commits per session; Load resets it.
    /// </summary>
    private bool _committed;
    private bool _searchOpen;
    /// <summary>
    /// Set while BuildBrandCombo repopulates the combo, so its selection changes are not treated as
    /// user choices.
    /// </summary>
    private bool _suppressBrandChange;
    /// <summary>
    /// Incremented by every Show and Dismiss. Animation completions compare against it and ignore
    /// themselves once a newer open or close has started.
    /// </summary>
    private int _generation;
    private Storyboard? _sheetStoryboard;
    private Storyboard? _levelStoryboard;
    private Storyboard? _searchStoryboard;
    /// <summary>
    /// The default value keeps acrylic surfaces; any other value switches scrim and sheet to solid
    /// brushes in ApplySurfaceEffects.
    /// </summary>
    private AppearanceMotionEffects _motionEffects;
    private bool _highContrast;
    private bool _iconPrefetching;
    /// <summary>
    /// Placeholder brushes until ApplyPalette supplies real ones. Rows capture these references
    /// when created.
    /// </summary>
    private Brush _seatBrush = new SolidColorBrush(Colors.Transparent);
    private Brush _mutedBrush = new SolidColorBrush(Colors.Gray);
    private Brush _deployableBrush = new SolidColorBrush(Colors.Gray);
    private Brush _installedBrush = new SolidColorBrush(Colors.Gray);
    private Brush _newBadgeBrush = new SolidColorBrush(Colors.Gray);
    /// <summary>
    /// Created once, lazily, and recolored in place; it serves as the solid scrim fill when acrylic
    /// is not used.
    /// </summary>
    private SolidColorBrush? _scrimSpeedTint;
    /// <summary>
    /// Target set by ShowVersion. It stays pending until the catalog contains the repository, so a
    /// later fetch can still apply it.
    /// </summary>
    private (string Repo, string Version)? _pendingFocus;

    /// <summary>
    /// Wires events and loads the saved brand filter. ApplyCornerStyle runs Rebuild here, which
    /// returns early because no text is localized yet, so the list stays empty until
    /// ApplyLocalization.
    /// </summary>
    public LauncherRepositoryPickerPanel()
    {
        InitializeComponent();
        SizeChanged += (_, _) => FitSheetToWindow();
        SearchBox.TextChanged += SearchBox_TextChanged;
        SearchBox.KeyDown += SearchBox_KeyDown;
        // Registered with handledEventsToo, so Panel_KeyDown still sees arrow and paging keys that
        // the ListView or other children have already handled.
        AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(Panel_KeyDown), true);
        LoadSavedBrands();
        ApplyCornerStyle(true);
    }

    /// <summary>
    /// The string names a sound cue; this panel raises "back", "select" and "selected".
    /// </summary>
    internal event EventHandler<string>? SoundRequested;
    /// <summary>
    /// Carries only the repository; the chosen version is read from SelectedVersion, which Activate
    /// sets before raising this.
    /// </summary>
    internal event EventHandler<string>? RepositoryChosen;
    internal event EventHandler? Dismissed;
    internal event EventHandler? CustomRepositoryRequested;
    /// <summary>
    /// Raised when a refresh drops a SelectedVersion that no longer exists in the selected
    /// repository.
    /// </summary>
    internal event EventHandler? SelectionAdjusted;

    internal string SelectedRepo { get; private set; } = string.Empty;
    internal string SelectedVersion { get; private set; } = string.Empty;
    /// <summary>
    /// Receives focus when the panel closes while focus is inside it, so focus does not stay inside
    /// a collapsing subtree.
    /// </summary>
    internal Control? OwnerFocusTarget { get; set; }
    /// <summary>
    /// When true, sheet, level and search transitions jump straight to their end state instead of
    /// animating.
    /// </summary>
    internal bool ReduceMotion { get; set; }
    internal bool RoundedCorners { get; private set; } = true;

    /// 清空交互态选择。
    internal void ClearSelection()
    {
        var repo = string.Empty;
        var version = string.Empty;
        SelectedRepo = repo;
        SelectedVersion = version;
    }

    /// 只把外部已确定的选择采纳进面板。
    internal void AdoptSelection(string repo, string version)
    {
        // An empty repo leaves SelectedRepo unchanged, but the version is always replaced. For
        // example, AdoptSelection("", "") clears only the version.
        if (repo.Length > 0)
        {
            SelectedRepo = repo;
        }
        SelectedVersion = version;
    }

    /// <summary>
    /// Radii of 10, 7, 4 and 6 when rounded, 0 otherwise. ChipCorner and FrameCorner are copied
    /// into each row at creation, so a corner change only reaches rows through a Rebuild.
    /// </summary>
    private CornerRadius SheetCorner => RoundedCorners ? new CornerRadius(10) : new CornerRadius(0);
    private CornerRadius FieldCorner => RoundedCorners ? new CornerRadius(7) : new CornerRadius(0);
    private CornerRadius ChipCorner => RoundedCorners ? new CornerRadius(4) : new CornerRadius(0);
    private CornerRadius FrameCorner => RoundedCorners ? new CornerRadius(6) : new CornerRadius(0);

    /// <summary>
    /// Setting _text unlocks Rebuild, UpdateFooter, BuildBrandCombo and the search handler, which
    /// all return early without it. The combo and chrome are rebuilt before the list so every label
    /// uses the new language.
    /// </summary>
    internal void ApplyLocalization(LauncherText text)
    {
        _text = text;
        SearchBox.PlaceholderText = _text.Get("repositoryPickerSearch");
        AutomationProperties.SetName(SearchBox, SearchBox.PlaceholderText);
        AutomationProperties.SetName(SearchToggle, SearchBox.PlaceholderText);
        AutomationProperties.SetName(BrandCombo, _text.Get("repositoryPickerFilterGpu"));
        var refresh = _text.Get("repositoryPickerRefresh");
        AutomationProperties.SetName(RefreshButton, refresh);
        ToolTipService.SetToolTip(RefreshButton, refresh);
        BuildBrandCombo();
        ApplyLevelChrome();
        Rebuild();
    }

    internal void ApplyPalette(
        Brush surface, Brush line, Brush text, Brush muted, Brush accent, Brush accentSoft,
        Brush? backdrop = null, bool isDark = true, bool highContrast = false,
        Brush? deployableStatus = null, Brush? installedStatus = null, Brush? newBadge = null)
    {
        // Tint recolors existing solid resources in place, so elements already bound to these keys
        // update without re-resolving.
        Tint("PanelSurfaceBrush", surface);
        Tint("PanelLineBrush", line);
        Tint("PanelTextBrush", text);
        Tint("PanelMutedBrush", muted);
        Tint("PanelAccentBrush", accent);
        Tint("PanelAccentSoftBrush", accentSoft);
        _seatBrush = surface;
        _mutedBrush = muted;
        // Each status brush is optional, and a null keeps the previously applied brush.
        if (deployableStatus is not null)
        {
            _deployableBrush = deployableStatus;
        }
        if (installedStatus is not null)
        {
            _installedBrush = installedStatus;
        }
        if (newBadge is not null)
        {
            _newBadgeBrush = newBadge;
        }
        _highContrast = highContrast;
        // A non-solid surface counts as transparent for color math, and a missing or non-solid
        // backdrop falls back to the pane color.
        var paneColor = (surface as SolidColorBrush)?.Color ?? Colors.Transparent;
        var backdropColor = (backdrop as SolidColorBrush)?.Color ?? paneColor;
        // 遮罩与底部板各用一层 Acrylic；高对比时两者都以不透明的实色呈现。
        var scrimColor = highContrast ? backdropColor : isDark
            ? backdropColor
            : LauncherPalette.Mix(paneColor, backdropColor, 0.30);
        // In the light theme the scrim tint blends pane and backdrop with Mix weight 0.30; dark
        // and high-contrast themes use the backdrop color directly. Each opacity below is 1.0
        // under high contrast and a theme-specific value otherwise.
        BackdropAcrylic.TintColor = scrimColor;
        BackdropAcrylic.TintOpacity = highContrast ? 1.0 : isDark ? 0.44 : 0.48;
        BackdropAcrylic.TintLuminosityOpacity = highContrast ? 1.0 : isDark ? 0.58 : 0.80;
        // Fallback alpha is 204 of 255 (80%) in dark and 216 of 255 (about 85%) in light.
        BackdropAcrylic.FallbackColor = highContrast ? backdropColor
            : LauncherPalette.WithAlpha(
                LauncherPalette.Mix(scrimColor, paneColor, 0.18),
                isDark ? (byte)204 : (byte)216);
        SheetAcrylic.TintColor = paneColor;
        SheetAcrylic.TintOpacity = highContrast ? 1.0 : isDark ? 0.90 : 0.92;
        SheetAcrylic.TintLuminosityOpacity = highContrast ? 1.0 : isDark ? 0.92 : 0.96;
        SheetAcrylic.FallbackColor = paneColor;
        // Runs after the acrylic tint is set, because the solid scrim color is derived from
        // BackdropAcrylic.
        ApplySurfaceEffects();
        Sheet.BorderBrush = line;
        SearchBox.Background = surface;
        SearchBox.BorderBrush = line;
        SearchBox.Foreground = text;
        SearchToggle.Background = surface;
        SearchToggle.BorderBrush = line;
        BrandCombo.Background = surface;
        BrandCombo.BorderBrush = line;
        BrandCombo.Foreground = text;
        // Rows hold brush references, so the rebuild is needed for new status and badge brushes to
        // show. ItemsEquivalent compares those brushes by reference, so a palette change forces a
        // rebind.
        var key = (List.SelectedItem as LauncherRepositoryPickerItem)?.Key;
        Rebuild();
        RestoreSelection(key);
    }

    /// 应用外观动效选项：非默认选项下遮罩与底部板改用实色画刷。
    internal void SetMotionEffects(AppearanceMotionEffects effects)
    {
        // Only swaps surface brushes; the list is not rebuilt.
        _motionEffects = effects;
        ApplySurfaceEffects();
    }

    /// <summary>
    /// Chooses acrylic or solid fills for scrim and sheet. Each property is assigned only when it
    /// differs, which avoids needless brush changes on repeated palette or effect updates.
    /// </summary>
    private void ApplySurfaceEffects()
    {
        _scrimSpeedTint ??= new SolidColorBrush();
        // Under high contrast the scrim is the acrylic tint color at alpha 204; otherwise
        // LauncherPalette.SpeedTint derives the color from the acrylic settings.
        var tint = _highContrast
            ? LauncherPalette.WithAlpha(BackdropAcrylic.TintColor, 204)
            : LauncherPalette.SpeedTint(BackdropAcrylic);
        if (_scrimSpeedTint.Color != tint)
        {
            _scrimSpeedTint.Color = tint;
        }
        var scrimFill = _highContrast || _motionEffects != default
            ? (Brush)_scrimSpeedTint
            : BackdropAcrylic;
        if (Scrim.Background != scrimFill)
        {
            Scrim.Background = scrimFill;
        }
        // Solid mode puts the pane surface brush itself on the sheet.
        if (_highContrast || _motionEffects != default)
        {
            if (!ReferenceEquals(Sheet.Background, _seatBrush))
            {
                Sheet.Background = _seatBrush;
            }
        }
        else if (!ReferenceEquals(Sheet.Background, SheetAcrylic))
        {
            Sheet.Background = SheetAcrylic;
        }
    }

    /// 遮罩画刷丢失时重新应用表面效果。
    private void RestoreScrimBrush()
    {
        // Show calls this to reinstate a scrim fill that was cleared.
        if (Scrim.Background is null)
        {
            ApplySurfaceEffects();
        }
    }

    internal void ApplyCornerStyle(bool rounded)
    {
        // The corner properties read RoundedCorners, so it has to be set before the radii below
        // are applied.
        RoundedCorners = rounded;
        Sheet.CornerRadius = SheetCorner;
        SearchBox.CornerRadius = FieldCorner;
        SearchToggle.CornerRadius = FieldCorner;
        BrandCombo.CornerRadius = FieldCorner;
        var key = (List.SelectedItem as LauncherRepositoryPickerItem)?.Key;
        Rebuild();
        RestoreSelection(key);
    }

    /// <summary>
    /// The preferred repo and version overwrite the selection only when non-empty and non-null. The
    /// panel returns to the repository level and _committed resets, so this session may commit
    /// again. The cached catalog renders immediately while a fresh fetch starts; its task is
    /// discarded, and its known failure types are handled inside it.
    /// </summary>
    internal void Load(string preferredRepo, string? preferredVersion = null)
    {
        if (!string.IsNullOrEmpty(preferredRepo))
        {
            SelectedRepo = preferredRepo;
        }
        if (preferredVersion is not null)
        {
            SelectedVersion = preferredVersion;
        }
        _level = Level.Repositories;
        _versionRepo = string.Empty;
        _committed = false;
        ApplyLevelChrome();
        var key = (List.SelectedItem as LauncherRepositoryPickerItem)?.Key;
        Rebuild();
        // With no previous row the rebuild already fell back to SelectDefault, so there is nothing
        // to restore.
        if (key is not null)
        {
            RestoreSelection(key);
        }
        _ = FetchRepositoriesAsync();
    }

    /// 打开面板：遮罩淡入、底部板上升。
    internal void Show(string preferredRepo)
    {
        // Reopening means the panel is visible and not closing; the sheet is then snapped open
        // rather than replayed. A panel caught mid-close is not reopening: it gets the full
        // entrance, and the generation bump stops the pending close from collapsing it.
        var reopening = Visibility == Visibility.Visible && !_closing;
        _closing = false;
        _generation++;
        if (_searchOpen)
        {
            CollapseSearch(null, clearQuery: true);
        }
        // Passing the current SelectedVersion through keeps the version across reopen.
        Load(preferredRepo, SelectedVersion);
        SearchBox.Text = string.Empty;
        RestoreScrimBrush();
        FitSheetToWindow();
        if (!reopening)
        {
            // Starting pose for the entrance animation. With ReduceMotion the offsets are left as
            // they are, because AnimateSheet snaps to the open state anyway.
            Scrim.Opacity = 0;
            if (!ReduceMotion)
            {
                SheetMotion.Y = SheetClosedOffset;
                SheetScale.ScaleX = SheetScale.ScaleY = 0.97;
            }
        }
        Visibility = Visibility.Visible;
        if (reopening)
        {
            ApplySheetState(open: true);
        }
        else
        {
            AnimateSheet(opening: true, _generation);
        }
        // Rows may be missing until the fetch completes, so focus goes to the search toggle
        // instead.
        if (_items.Count > 0)
        {
            FocusList();
        }
        else
        {
            DeferFocus(SearchToggle, FocusState.Programmatic);
        }
        // Queued at low priority so the log line runs after pending higher-priority work.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => LogListScrollState("面板打开"));
    }

    internal void RequestBack()
    {
        // Ignored while hidden or already closing, which also keeps the back sound from playing
        // twice.
        if (Visibility != Visibility.Visible || _closing)
        {
            return;
        }
        SoundRequested?.Invoke(this, "back");
        Dismiss();
    }

    /// 打开面板并定位到指定仓库/版本。
    /// —— 只负责打开和定位；应用仓库/版本是用户进入后的显式操作。
    internal void ShowVersion(string repo, string version)
    {
        // The target is stored before Show, so the fetch that Show starts can apply it on
        // completion. The immediate ApplyPendingFocus covers a catalog that is already cached.
        _pendingFocus = (repo, version);
        Show(repo);
        ApplyPendingFocus();
    }

    private void ApplyPendingFocus()
    {
        if (_pendingFocus is not { } pending)
        {
            return;
        }
        var (repo, version) = pending;
        // A request made while the panel is hidden or closing is dropped rather than kept for
        // later.
        if (Visibility != Visibility.Visible || _closing)
        {
            _pendingFocus = null;
            return;
        }
        // 仓库匹配同时接受裸名与完整 owner/repo。
        var record = _repositories.FirstOrDefault(item => Same(item.Repo, repo))
            ?? (repo.Contains('/') ? null : _repositories.FirstOrDefault(item => item.Repo.EndsWith("/" + repo, StringComparison.OrdinalIgnoreCase)));
        // An unknown repository keeps the request pending for the next fetch. A bare name such as
        // "tool" matches "owner/tool" through the "/tool" suffix, but only when no exact match
        // exists; a name that contains '/' must match exactly.
        if (record is null)
        {
            return;
        }
        _pendingFocus = null;
        // The level is forced to Repositories first because SwitchLevel ignores a switch to the
        // level already shown; without this, moving from one repository's versions to another's
        // would not rebuild.
        if (_level != Level.Versions || !Same(_versionRepo, record.Repo))
        {
            _level = Level.Repositories;
            EnterVersions(record.Repo);
        }
        // If the version is missing, the version list keeps its default selection.
        var index = _items.FindIndex(item => Same(item.Version, version));
        if (index < 0)
        {
            return;
        }
        List.SelectedIndex = index;
        // Scrolling waits for layout. The index is checked again because _items may have shrunk
        // before the callback runs.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            if (index < _items.Count)
            {
                List.ScrollIntoView(_items[index], ScrollIntoViewAlignment.Leading);
            }
        });
        FocusList();
    }

    internal void Dismiss()
    {
        if (Visibility != Visibility.Visible || _closing)
        {
            return;
        }
        // Focus is moved out before collapsing, and only when it currently sits inside this panel.
        if (IsFocusWithin(XamlRoot is { } root ? FocusManager.GetFocusedElement(root) : null))
        {
            OwnerFocusTarget?.Focus(FocusState.Programmatic);
        }
        _closing = true;
        // The new generation makes any in-flight open completion ignore itself.
        AnimateSheet(opening: false, ++_generation);
    }

    /// <summary>
    /// Returns null for a blank path, a missing file, or any of the listed file and URI errors. The
    /// bitmap decodes at 64 pixels wide, and the path is made absolute because Uri needs an
    /// absolute path here.
    /// </summary>
    internal static ImageSource? LoadIcon(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }
            return new Microsoft.UI.Xaml.Media.Imaging.BitmapImage { DecodePixelWidth = 64, UriSource = new Uri(Path.GetFullPath(path)) };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or UriFormatException)
        {
            return null;
        }
    }

    // ── 数据与条目 ──────────────────────────────────────────

    private async Task<string?> FetchRepositoriesAsync()
    {
        // Returns null on success and when a fetch is already running; otherwise it returns the
        // failure message that is also shown in the footer.
        if (_fetching)
        {
            return null;
        }
        _fetching = true;
        SetRefreshBusy(true);
        string? failure = null;
        var fetched = false;
        try
        {
            var downloader = new RepositoryDownloader(LauncherHttpAccess.Client, "https://console.launcher.example", "https://api.launcher.example/repos");
            // ConfigureAwait(true) keeps the continuation on the UI thread, which the list and
            // control updates below require.
            var catalog = await downloader.FetchCatalogAsync(CancellationToken.None).ConfigureAwait(true);
            // The fetched catalog is also published to LauncherRuntime.RepositoryCatalog.
            LauncherRuntime.RepositoryCatalog = catalog;
            _repositories.Clear();
            _repositories.AddRange(catalog.Repositories);
            ReconcileUnreadRepositories();
            fetched = true;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or TaskCanceledException or UnauthorizedAccessException)
        {
            // 拉取失败要让用户知道（结果标签 + 日志），可手动重试。
            failure = DescribeFetchFailure(ex);
            LauncherLog.Write("repository", "仓库面板读取失败：" + ex.Message);
        }
        finally
        {
            // The busy state is cleared even when the fetch throws an exception type outside the
            // catch filter.
            _fetching = false;
            SetRefreshBusy(false);
        }
        if (!fetched)
        {
            // With no cached catalog the list is rebuilt to show its empty state; otherwise the
            // old rows stay. The failure text is written after that rebuild, so UpdateFooter does
            // not overwrite it.
            if (_repositories.Count == 0)
            {
                Rebuild();
            }
            ShowRefreshFailure(failure ?? _text?.Get("repositoryPickerRefreshFailed") ?? string.Empty);
            return failure;
        }
        // 刷新成功后补取缺失的仓库图标。
        _ = PrefetchIconsAsync();
        // If the repository being browsed vanished from the catalog, the panel returns to the
        // repository level. The rebuild below then lists repositories.
        if (_level == Level.Versions && _repositories.All(repo => !Same(repo.Repo, _versionRepo)))
        {
            _level = Level.Repositories;
            _versionRepo = string.Empty;
            ApplyLevelChrome();
        }
        // A SelectedVersion that is no longer in SelectedRepo's catalog entry is cleared, and
        // SelectionAdjusted tells the owner.
        if (SelectedVersion.Length > 0)
        {
            var selected = _repositories.FirstOrDefault(repo => Same(repo.Repo, SelectedRepo));
            if (selected is null || selected.Versions.All(version => !Same(version.Name, SelectedVersion)))
            {
                SelectedVersion = string.Empty;
                SelectionAdjusted?.Invoke(this, EventArgs.Empty);
            }
        }
        var key = (List.SelectedItem as LauncherRepositoryPickerItem)?.Key;
        Rebuild();
        RestoreSelection(key);
        // Runs after the rebuild so a ShowVersion request can find the newly fetched repository
        // and version.
        ApplyPendingFocus();
        return null;
    }

    private string DescribeFetchFailure(Exception error)
    {
        // Arms are tried in order, so an HTTP error with a status code, such as 404, uses the
        // status template before the generic network arm. TaskCanceledException is also an
        // OperationCanceledException and maps to the timeout text.
        var reason = error switch
        {
            HttpRequestException { StatusCode: { } status } =>
                string.Format(CultureInfo.CurrentCulture, _text?.Get("repositoryPickerRefreshFailedHttp") ?? "", (int)status),
            TaskCanceledException or OperationCanceledException => _text?.Get("repositoryPickerRefreshFailedTimeout") ?? "",
            InvalidDataException => _text?.Get("repositoryPickerRefreshFailedFormat") ?? "",
            HttpRequestException => _text?.Get("repositoryPickerRefreshFailedNetwork") ?? "",
            _ => error.Message,
        };
        // A missing localized string, or an exception without a matching template, falls back to
        // the raw exception message.
        if (reason.Length == 0)
        {
            reason = error.Message;
        }
        // With no localized text the outer format is "{0}", so the reason is shown on its own.
        return string.Format(CultureInfo.CurrentCulture, _text?.Get("repositoryPickerRefreshFailed") ?? "{0}", reason);
    }

    private void ShowRefreshFailure(string message)
    {
        if (message.Length == 0)
        {
            return;
        }
        // The failure uses the new-badge brush as an alert color; UpdateFooter restores the muted
        // brush on the next rebuild.
        SummaryText.Foreground = _newBadgeBrush;
        SummaryText.Text = message;
        LogListScrollState("刷新失败");
    }

    private void SetRefreshBusy(bool busy)
    {
        if (busy)
        {
            // Disabling the button takes its focus away, so whether it had focus is recorded
            // before the change.
            _refreshHadFocus = RefreshButton.FocusState != FocusState.Unfocused;
        }
        RefreshButton.IsEnabled = !busy;
        RefreshRing.IsActive = busy;
        RefreshRing.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        RefreshGlyph.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
        if (!busy && _refreshHadFocus)
        {
            _refreshHadFocus = false;
            // Focus returns to the refresh button only if the panel is still open and focus has
            // not landed elsewhere inside it.
            if (Visibility == Visibility.Visible && !_closing
                && !IsFocusWithin(XamlRoot is { } root ? FocusManager.GetFocusedElement(root) : null))
            {
                DeferFocus(RefreshButton, FocusState.Keyboard);
            }
        }
        if (_text is not null)
        {
            var label = _text.Get(busy ? "repositoryPickerRefreshing" : "repositoryPickerRefresh");
            AutomationProperties.SetName(RefreshButton, label);
            ToolTipService.SetToolTip(RefreshButton, label);
        }
    }

    /// 与基线比对未读：指纹变化的仓库记为未读；尚无基线的仓库只记录基线。
    private void ReconcileUnreadRepositories()
    {
        // Example: a repository stored with fingerprint A that now measures B becomes unread. A
        // repository with no stored fingerprint gets a baseline and no badge, so first sightings
        // are never marked new. Changed fingerprints are stored only when MarkRepositoryRead runs.
        _unreadRepos.Clear();
        var measured = new List<(string Repo, string Fingerprint)>();
        foreach (var repository in _repositories)
        {
            var identity = LauncherRepositorySeenStore.Fingerprint(repository);
            if (LauncherRepositorySeenStore.TryGet(repository.Repo, out var fingerprint))
            {
                if (!string.Equals(fingerprint, identity, StringComparison.Ordinal))
                {
                    _unreadRepos.Add(repository.Repo);
                }
                continue;
            }
            measured.Add((repository.Repo, identity));
        }
        if (measured.Count > 0)
        {
            LauncherRepositorySeenStore.Remember(measured);
            LauncherLog.Write("repository", $"仓库未读基线：新记录 {measured.Count} 个仓库");
        }
        if (_unreadRepos.Count > 0)
        {
            LauncherLog.Write("repository", "仓库有更新未读：" + string.Join("、", _unreadRepos));
        }
    }

    /// <summary>
    /// Stores the current fingerprint so the next reconcile treats this repository as read, and
    /// drops its badge right away.
    /// </summary>
    private void MarkRepositoryRead(string repo)
    {
        if (repo.Length == 0)
        {
            return;
        }
        var record = _repositories.FirstOrDefault(item => Same(item.Repo, repo));
        if (record is not null)
        {
            LauncherRepositorySeenStore.Remember(repo, LauncherRepositorySeenStore.Fingerprint(record));
        }
        if (_unreadRepos.Remove(repo))
        {
            LauncherLog.Write("repository", "仓库已读：" + repo);
        }
    }

    /// <summary>
    /// This is the single place rows are derived. Without localized text it does nothing, so rows
    /// never carry empty labels.
    /// </summary>
    private void Rebuild()
    {
        if (_text is null)
        {
            return;
        }
        var query = SearchBox.Text?.Trim() ?? string.Empty;
        // 记下当前选中项，重建后尽量恢复。
        var key = (List.SelectedItem as LauncherRepositoryPickerItem)?.Key;
        var next = new List<LauncherRepositoryPickerItem>();
        RepositoryRecord? versionRepository = null;
        // Version rows are filtered with the brand set from LauncherRepositoryFilterStore,
        // together with each version's installed state. They are ordered newest first, with
        // installed versions first among ties.
        if (_level == Level.Versions)
        {
            versionRepository = _repositories.FirstOrDefault(repo => Same(repo.Repo, _versionRepo));
            foreach (var version in RepositoryBuildMatcher.FilterVersionsByVendors(
                         versionRepository?.Versions ?? [], LauncherRepositoryFilterStore.SelectedBrands,
                         v => LauncherInstalledBuilds.IsVersionInstalled(_versionRepo, v.Name))
                         .OrderBy(v => v, LauncherVersionOrder.NewestFirst)
                         .ThenByDescending(v => LauncherInstalledBuilds.IsVersionInstalled(_versionRepo, v.Name)))
            {
                next.Add(CreateVersionItem(version));
            }
        }
        else
        {
            // Repository rows pass the brand filter and are ordered by newest build date, then
            // installed first, then by name, ignoring case.
            foreach (var repository in _repositories
                         .Where(MatchesBrand)
                         .OrderByDescending(LatestBuildDate)
                         .ThenByDescending(HasInstalledVersion)
                         .ThenBy(r => r.Repo, StringComparer.OrdinalIgnoreCase))
            {
                next.Add(CreateRepositoryItem(repository));
            }
        }
        // Search runs after ordering and only removes rows, so matching rows keep their relative
        // order.
        if (query.Length > 0)
        {
            next.RemoveAll(item => !MatchesSearch(item, query));
        }
        // ItemsSource is replaced only when the row content changed, which avoids resetting scroll
        // and selection on no-op rebuilds. The first check forces the initial binding.
        if (List.ItemsSource is not IReadOnlyList<LauncherRepositoryPickerItem> || !ItemsEquivalent(_items, next))
        {
            _items.Clear();
            _items.AddRange(next);
            _rebuilding = true;
            List.ItemsSource = _items.ToList();
            _rebuilding = false;
        }
        // "No compatible versions" shows only when the repository has versions but the brand
        // filter removed all of them without a query; every other empty list shows the generic
        // message.
        EmptyText.Text = (_level == Level.Versions && query.Length == 0 && (versionRepository?.Versions.Count ?? 0) > 0)
            ? _text.Get("repositoryNoCompatibleVersions")
            : _text.Get("repositoryPickerEmpty");
        EmptyText.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The row selected before the rebuild wins when it still exists; otherwise SelectDefault
        // chooses.
        if (_items.Count == 0)
        {
            List.SelectedIndex = -1;
        }
        else if (!TryRestore(key))
        {
            SelectDefault();
        }
        UpdateFooter();
    }

    /// <summary>
    /// Decides whether a rebind is needed. Backgrounds are compared by color, because TintOf builds
    /// a new brush for every row, and icons by path, because LoadIcon returns a new image each
    /// time.
    /// </summary>
    private static bool ItemsEquivalent(IReadOnlyList<LauncherRepositoryPickerItem> left, IReadOnlyList<LauncherRepositoryPickerItem> right)
    {
        if (left.Count != right.Count)
        {
            return false;
        }
        for (var index = 0; index < left.Count; index++)
        {
            var a = left[index]; var b = right[index];
            if (!string.Equals(a.Key, b.Key, StringComparison.Ordinal)
                || !string.Equals(a.Title, b.Title, StringComparison.Ordinal)
                || !string.Equals(a.Summary, b.Summary, StringComparison.Ordinal)
                || !string.Equals(a.Status, b.Status, StringComparison.Ordinal)
                || !string.Equals(a.Brands, b.Brands, StringComparison.Ordinal)
                || !string.Equals(a.IconPath, b.IconPath, StringComparison.OrdinalIgnoreCase)
                || a.Installed != b.Installed || a.Deployable != b.Deployable
                || a.IsNew != b.IsNew
                || !ReferenceEquals(a.StatusBrush, b.StatusBrush) || !ReferenceEquals(a.NewBadgeBrush, b.NewBadgeBrush)
                || (a.StatusBackground as SolidColorBrush)?.Color != (b.StatusBackground as SolidColorBrush)?.Color
                || (a.NewBadgeBackground as SolidColorBrush)?.Color != (b.NewBadgeBackground as SolidColorBrush)?.Color
                || a.ChipCornerRadius != b.ChipCornerRadius || a.IconCornerRadius != b.IconCornerRadius)
            {
                return false;
            }
        }
        return true;
    }

    private void SelectDefault()
    {
        // Prefers the row of SelectedRepo, otherwise the first row. At the version level every
        // row's Repo equals the browsed repository, so this also resolves to the first row.
        var index = _items.FindIndex(item => item.Repo.Length > 0 && Same(item.Repo, SelectedRepo));
        List.SelectedIndex = index >= 0 ? index : 0;
    }

    private void RestoreSelection(string? key) => TryRestore(key);

    /// <summary>
    /// Returns false when there is no key, no rows, or no row with that key, ignoring case. Version
    /// keys contain "|", so a repository-level key never matches at the version level.
    /// </summary>
    private bool TryRestore(string? key)
    {
        if (key is null || _items.Count == 0)
        {
            return false;
        }
        var index = _items.FindIndex(item => Same(item.Key, key));
        if (index < 0)
        {
            return false;
        }
        List.SelectedIndex = index;
        return true;
    }

    private void UpdateFooter()
    {
        if (_text is null)
        {
            return;
        }
        // Resets the footer color a refresh failure may have changed.
        if (!ReferenceEquals(SummaryText.Foreground, _mutedBrush))
        {
            SummaryText.Foreground = _mutedBrush;
        }
        if (_level == Level.Versions)
        {
            SummaryText.Text = string.Format(CultureInfo.CurrentCulture, _text.Get("repositoryPickerVersionCount"), _items.Count);
            return;
        }
        // An empty catalog shows the API-empty message instead of zero counts.
        if (_repositories.Count == 0)
        {
            SummaryText.Text = _text.Get("repositoryApiEmpty");
            return;
        }
        var count = _items.Count;
        var deployable = _items.Count(item => item.Deployable);
        var installed = _items.Count(item => item.Installed);
        var summary = string.Format(CultureInfo.CurrentCulture, _text.Get("repositoryPickerSummary"), count, deployable, installed);
        // Active brands are listed in LauncherRepositoryBrands.Order, not set order. For example,
        // with one brand active and 5 rows the footer reads "<brand> · <summary of 5>".
        var brandPart = string.Join(" · ", LauncherRepositoryBrands.Order
            .Where(_brands.Contains)
            .Select(LauncherRepositoryBrands.LabelOf));
        SummaryText.Text = brandPart.Length == 0 ? summary : brandPart + " · " + summary;
    }

    private LauncherRepositoryPickerItem CreateRepositoryItem(RepositoryRecord repository)
    {
        // The status names the first installed version in catalog order. Otherwise the row reads
        // available when any build asset is usable, and unavailable when none is.
        var installedVersion = repository.Versions.FirstOrDefault(version =>
            LauncherInstalledBuilds.IsVersionInstalled(repository.Repo, version.Name));
        var installed = installedVersion is not null;
        var deployable = HasDeployableBuild(repository);
        var status = installed
            ? string.Format(CultureInfo.CurrentCulture, _text!.Get("repositoryRowInstalled"), installedVersion!.DisplayName)
            : deployable ? _text!.Get("repositoryRowAvailableNoStars") : _text!.Get("repositoryRowUnavailable");
        // An empty resolved path means no local icon; LoadIcon then returns null, and
        // PrefetchIconsAsync treats that repository as still needing a download.
        var icon = LauncherIcons.Resolve(repository.Repo, repository.Icon);
        var isNew = _unreadRepos.Contains(repository.Repo);
        return new LauncherRepositoryPickerItem
        {
            Key = repository.Repo,
            Repo = repository.Repo,
            Title = repository.Title(_text!.Language),
            Summary = repository.Description(_text.Language),
            Status = status,
            StatusBrush = StatusBrush(installed, deployable),
            StatusBackground = StatusBackground(installed, deployable),
            Brands = string.Join(" · ", LauncherRepositoryBrands.FromTags(BrandTagsOf(repository)).Select(LauncherRepositoryBrands.LabelOf)),
            Icon = LoadIcon(icon),
            IconPath = icon,
            Installed = installed,
            Deployable = deployable,
            IsNew = isNew,
            NewBadgeText = _text.Get("repositoryNewBadge"),
            NewBadgeBrush = _newBadgeBrush,
            NewBadgeBackground = TintOf(_newBadgeBrush, 34),
            ChipCornerRadius = ChipCorner,
            IconCornerRadius = FrameCorner,
        };
    }

    private LauncherRepositoryPickerItem CreateVersionItem(RepositoryVersion version)
    {
        // Uses _versionRepo, so it must only run while a repository's versions are being listed.
        var installed = LauncherInstalledBuilds.IsVersionInstalled(_versionRepo, version.Name);
        var deployable = version.Builds.Any(build => build.Asset.IsUsable);
        var builds = string.Join(" · ", version.Builds.Select(build => build.Label(_text!.Language)));
        var status = installed
            ? string.Format(CultureInfo.CurrentCulture, _text!.Get("repositoryRowInstalled"), version.DisplayName)
            : deployable ? _text!.Get("repositoryRowAvailableNoStars") : _text!.Get("repositoryRowUnavailable");
        // Keys take the form "repo|version", so they never collide with repository keys, which are
        // the bare repo name.
        return new LauncherRepositoryPickerItem
        {
            Key = _versionRepo + "|" + version.Name,
            Repo = _versionRepo,
            Version = version.Name,
            Title = DescribeVersion(_text, version.DisplayName, version.BuiltAt),
            Summary = builds.Length > 0 ? builds : version.BuiltAt,
            Status = status,
            StatusBrush = StatusBrush(installed, deployable),
            StatusBackground = StatusBackground(installed, deployable),
            Installed = installed,
            Deployable = deployable,
            ChipCornerRadius = ChipCorner,
            IconCornerRadius = FrameCorner,
        };
    }

    /// 为还没有本地图标的仓库逐个下载图标；有新图标时重建列表。
    private async Task PrefetchIconsAsync()
    {
        // Skips when a prefetch is already running or there is nothing to fetch.
        if (_iconPrefetching || _repositories.Count == 0)
        {
            return;
        }
        _iconPrefetching = true;
        var changed = false;
        try
        {
            // Iterates a snapshot because a refresh can replace _repositories during the awaits.
            // Downloads run one at a time, and a failing repository is logged without stopping the
            // rest.
            foreach (var repository in _repositories.ToList())
            {
                if (LauncherIcons.Resolve(repository.Repo, repository.Icon).Length > 0)
                {
                    continue;
                }
                try
                {
                    var path = await LauncherIcons.EnsureAsync(repository.Repo, repository.Icon, CancellationToken.None).ConfigureAwait(true);
                    changed |= path.Length > 0;
                }
                catch (Exception ex) when (ex is IOException or HttpRequestException or InvalidDataException or TaskCanceledException or UnauthorizedAccessException)
                {
                    LauncherLog.Write("repository", $"仓库图标下载失败（{repository.Repo}）：{ex.Message}");
                }
            }
        }
        finally
        {
            _iconPrefetching = false;
        }
        // The list is rebuilt only when at least one new icon arrived and text is localized.
        if (changed && _text is not null)
        {
            Rebuild();
        }
    }

    /// <summary>
    /// Maps exact, case-sensitive category names to brand tags and drops all others. For example,
    /// ["AMD", "Tools"] yields ["amd"].
    /// </summary>
    private static IEnumerable<string?> BrandTagsOf(RepositoryRecord repository) => repository.Categories
        .Select(category => category switch
        {
            "Nvidia" => "nvidia",
            "AMD" => "amd",
            "Intel" => "intel",
            _ => null,
        })
        .OfType<string>();

    private static bool HasInstalledVersion(RepositoryRecord repository) =>
        repository.Versions.Any(version => LauncherInstalledBuilds.IsVersionInstalled(repository.Repo, version.Name));

    private static bool HasDeployableBuild(RepositoryRecord repository) =>
        repository.Versions.Any(version => version.Builds.Any(build => build.Asset.IsUsable));

    private static (DateTime Date, int Ordinal) VersionOrder(RepositoryVersion version) =>
        LauncherVersionNames.TryParse(version.Name, out var stamp)
            ? (stamp.Date, stamp.Ordinal)
            : (LauncherVersionNames.ParseTime(version.BuiltAt), 0);

    /// <summary>
    /// A repository without versions gets DateTime.MinValue, which sorts it last under the
    /// descending order in Rebuild.
    /// </summary>
    private static DateTime LatestBuildDate(RepositoryRecord repository) => repository.Versions.Count == 0
        ? DateTime.MinValue
        : repository.Versions.Max(version => LauncherVersionNames.DateOf(version.Name, version.BuiltAt));

    /// 版本的呈现文字：可解析的版本名显示为日期+序号，否则回退显示名/构建时间。
    internal static string DescribeVersion(LauncherText? text, string version, string builtAt)
    {
        // A parseable name becomes the build-stamp template filled with an invariant yyyy-MM-dd
        // date and the stamp's ordinal. Without text even a parseable name is shown raw, and an
        // empty name falls back to the build time.
        if (LauncherVersionNames.TryParse(version, out var stamp) && text is not null)
        {
            return string.Format(CultureInfo.CurrentCulture, text.Get("repositoryBuildStamp"),
                stamp.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), stamp.Ordinal);
        }
        return version.Length > 0 ? version : builtAt;
    }

    private bool MatchesBrand(RepositoryRecord repository)
    {
        // No active filter passes everything. A repository with no brand tags always passes, so
        // brand-neutral entries stay visible under any filter.
        if (_brands.Count == 0)
        {
            return true;
        }
        var brands = BrandTagsOf(repository).ToList();
        return brands.Count == 0 || brands.Any(_brands.Contains);
    }

    /// <summary>
    /// Case-insensitive substring match on title, repo, version and summary, applied to the trimmed
    /// query.
    /// </summary>
    private static bool MatchesSearch(LauncherRepositoryPickerItem item, string query) =>
        item.Title.Contains(query, StringComparison.OrdinalIgnoreCase)
        || item.Repo.Contains(query, StringComparison.OrdinalIgnoreCase)
        || item.Version.Contains(query, StringComparison.OrdinalIgnoreCase)
        || item.Summary.Contains(query, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Ordinal and case-insensitive; two nulls compare equal.
    /// </summary>
    private static bool Same(string? left, string? right) =>
        string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    // ── 二级导航 ──────────────────────────────────────────

    private void EnterVersions(string repo)
    {
        // Unknown repositories are ignored. The catalog's own casing of the name is stored, so
        // later comparisons and keys use it.
        var record = _repositories.FirstOrDefault(item => Same(item.Repo, repo));
        if (record is null)
        {
            return;
        }
        SelectedRepo = record.Repo;
        _versionRepo = record.Repo;
        // Marked read before the switch, so the badge is already gone when the user returns to the
        // repository level.
        MarkRepositoryRead(record.Repo);
        SwitchLevel(Level.Versions, forward: true);
    }

    private void ExitVersions()
    {
        if (_level != Level.Versions)
        {
            return;
        }
        SwitchLevel(Level.Repositories, forward: false);
    }

    private void SwitchLevel(Level level, bool forward)
    {
        // Same-level calls do nothing, which is why ApplyPendingFocus resets the level before
        // entering another repository's versions.
        if (_level == level)
        {
            return;
        }
        _level = level;
        // The back label and buttons are set before rebuilding, then focus, animation and the
        // sound cue follow the new rows.
        ApplyLevelChrome();
        Rebuild();
        FocusList();
        AnimateLevel(forward);
        SoundRequested?.Invoke(this, forward ? "selected" : "back");
    }

    private void ApplyLevelChrome()
    {
        // The back button shows only at the version level and the custom-repository button only at
        // the repository level.
        var inVersions = _level == Level.Versions;
        BackButton.Visibility = inVersions ? Visibility.Visible : Visibility.Collapsed;
        CustomRepositoryButton.Visibility = inVersions ? Visibility.Collapsed : Visibility.Visible;
        CustomRepositoryButton.Content = _text?.Get("customRepository") ?? string.Empty;
        var backText = _text?.Get("repositoryPickerBack") ?? string.Empty;
        if (inVersions)
        {
            // The back label names the repository by localized title, falling back to its
            // identifier. Without text the title language defaults to zh-CN.
            var title = _repositories.FirstOrDefault(repo => Same(repo.Repo, _versionRepo))?.Title(_text?.Language ?? "zh-CN") ?? _versionRepo;
            BackLabel.Text = backText + " · " + title;
            AutomationProperties.SetName(BackButton, backText + " · " + title);
        }
        else
        {
            BackLabel.Text = string.Empty;
            AutomationProperties.SetName(BackButton, backText);
        }
    }

    private void AnimateLevel(bool forward)
    {
        // Any running level animation is stopped so two transitions never fight over LevelHost.
        _levelStoryboard?.Stop();
        _levelStoryboard = null;
        if (ReduceMotion)
        {
            LevelHost.Opacity = 1;
            LevelMotion.X = 0;
            return;
        }
        LevelHost.Opacity = 0;
        // Forward entry starts on the positive side and backward entry on the negative side, then
        // both slide to 0 over 220 ms.
        LevelMotion.X = forward ? LevelSlideDistance : -LevelSlideDistance;
        var duration = TimeSpan.FromMilliseconds(220);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var storyboard = new Storyboard();
        var fade = new DoubleAnimation { From = 0, To = 1, Duration = duration, EasingFunction = ease };
        Storyboard.SetTarget(fade, LevelHost);
        Storyboard.SetTargetProperty(fade, "Opacity");
        storyboard.Children.Add(fade);
        var slide = new DoubleAnimation { From = LevelMotion.X, To = 0, Duration = duration, EasingFunction = ease };
        Storyboard.SetTarget(slide, LevelMotion);
        Storyboard.SetTargetProperty(slide, "X");
        storyboard.Children.Add(slide);
        // End values are set explicitly once the storyboard completes, leaving opacity 1 and
        // offset 0.
        storyboard.Completed += (_, _) =>
        {
            LevelHost.Opacity = 1;
            LevelMotion.X = 0;
        };
        _levelStoryboard = storyboard;
        storyboard.Begin();
    }

    // ── 搜索条 ──────────────────────────────────────────

    private void SearchToggle_Click(object sender, RoutedEventArgs args)
    {
        // The toggle opens the search box or closes and clears it, returning focus to the toggle.
        if (_searchOpen)
        {
            CollapseSearch(SearchToggle, clearQuery: true);
        }
        else
        {
            OpenSearch();
        }
    }

    private void OpenSearch()
    {
        if (_searchOpen)
        {
            return;
        }
        // The brand combo is hidden while the search box is shown, and the query starts empty each
        // time search opens.
        _searchOpen = true;
        SearchGlyph.Glyph = CollapseGlyphCode;
        BrandCombo.Visibility = Visibility.Collapsed;
        SearchBox.Visibility = Visibility.Visible;
        SearchBox.Text = string.Empty;
        AnimateSearch(open: true);
        DeferFocus(SearchBox, FocusState.Programmatic);
        SoundRequested?.Invoke(this, "select");
    }

    private void CollapseSearch(Control? focusTarget, bool clearQuery)
    {
        // Does nothing when search is already closed, so callers may invoke it freely.
        if (!_searchOpen)
        {
            return;
        }
        _searchOpen = false;
        SearchGlyph.Glyph = SearchGlyphCode;
        SearchBox.Visibility = Visibility.Collapsed;
        BrandCombo.Visibility = Visibility.Visible;
        AnimateSearch(open: false);
        // The query is cleared under _rebuilding so the TextChanged handler does not rebuild too;
        // one rebuild then runs, followed by restoring the previous row.
        if (clearQuery)
        {
            var key = (List.SelectedItem as LauncherRepositoryPickerItem)?.Key;
            _rebuilding = true;
            SearchBox.Text = string.Empty;
            _rebuilding = false;
            Rebuild();
            RestoreSelection(key);
        }
        // A null target leaves focus where it is, such as when Enter hands control to Activate.
        if (focusTarget is not null)
        {
            DeferFocus(focusTarget, FocusState.Keyboard);
        }
        SoundRequested?.Invoke(this, "back");
    }

    private void AnimateSearch(bool open)
    {
        _searchStoryboard?.Stop();
        _searchStoryboard = null;
        if (ReduceMotion)
        {
            SearchBox.Opacity = 1;
            SearchMotion.X = 0;
            return;
        }
        // Opening takes 180 ms with ease-out; closing takes 140 ms with ease-in.
        var duration = TimeSpan.FromMilliseconds(open ? 180 : 140);
        var ease = new CubicEase { EasingMode = open ? EasingMode.EaseOut : EasingMode.EaseIn };
        var storyboard = new Storyboard();
        var fade = new DoubleAnimation { From = open ? 0 : 1, To = open ? 1 : 0, Duration = duration, EasingFunction = ease };
        Storyboard.SetTarget(fade, SearchBox);
        Storyboard.SetTargetProperty(fade, "Opacity");
        storyboard.Children.Add(fade);
        var slide = new DoubleAnimation { From = open ? SearchExpandFrom : 0, To = open ? 0 : SearchExpandFrom, Duration = duration, EasingFunction = ease };
        Storyboard.SetTarget(slide, SearchMotion);
        Storyboard.SetTargetProperty(slide, "X");
        storyboard.Children.Add(slide);
        // On completion the opacity is left at 1 and the offset at 0 in both directions, so the
        // next open starts from a neutral pose.
        storyboard.Completed += (_, _) =>
        {
            SearchBox.Opacity = open ? 1 : 1;
            SearchMotion.X = 0;
        };
        _searchStoryboard = storyboard;
        storyboard.Begin();
    }

    private void SearchBox_KeyDown(object sender, KeyRoutedEventArgs args)
    {
        switch (args.Key)
        {
            // Enter activates the selected row, or the first one, while leaving the query text in
            // place. With no rows it closes search, clears the query and focuses the toggle.
            case VirtualKey.Enter:
                args.Handled = true;
                if (_items.Count > 0 && CurrentItem() is { } first)
                {
                    CollapseSearch(null, clearQuery: false);
                    Activate(first);
                }
                else
                {
                    CollapseSearch(SearchToggle, clearQuery: true);
                }
                break;
            // Down hands focus from the search box to the list.
            case VirtualKey.Down:
                args.Handled = true;
                FocusList();
                break;
        }
    }

    /// 查询变化时重建列表并尽量保留选中项。
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs args)
    {
        // Skips changes made by code under _rebuilding and any change before localization.
        if (_rebuilding || _text is null)
        {
            return;
        }
        var key = (List.SelectedItem as LauncherRepositoryPickerItem)?.Key;
        Rebuild();
        RestoreSelection(key);
    }

    // ── 方向键矩阵（面板内部独占）───────────────────────────

    private void Panel_KeyDown(object sender, KeyRoutedEventArgs args)
    {
        // Key handling stops while the sheet is closing.
        if (_closing)
        {
            return;
        }
        // Focus is classified once: the search box, a list row, or one of the two footer buttons.
        var focused = FocusManager.GetFocusedElement(XamlRoot);
        var searchFocused = ReferenceEquals(focused, SearchBox);
        var listFocused = focused is ListViewItem;
        var footerFocused = ReferenceEquals(focused, RefreshButton) || ReferenceEquals(focused, CustomRepositoryButton);
        switch (args.Key)
        {
            case VirtualKey.Up:
            case VirtualKey.Down:
                // Up and Down from the footer are swallowed, with Up returning focus to the list,
                // so focus does not wander to other controls.
                if (listFocused)
                {
                    args.Handled = true; // 由列表顺次接管，到边缘不再下放
                }
                else if (footerFocused)
                {
                    args.Handled = true;
                    if (args.Key == VirtualKey.Up)
                    {
                        FocusList();
                    }
                }
                break;
            case VirtualKey.PageUp:
            case VirtualKey.PageDown:
            case VirtualKey.Home:
            case VirtualKey.End:
                // Paging and Home/End are handled here only while a row has focus.
                if (listFocused)
                {
                    args.Handled = true;
                    MoveSelectionByKey(args.Key);
                }
                break;
            case VirtualKey.Escape:
                args.Handled = true;
                // Escape first closes an open search. Otherwise GoBack leaves the version level
                // or, at the repository level, closes the panel.
                if (_searchOpen)
                {
                    CollapseSearch(SearchToggle, clearQuery: true);
                }
                else
                {
                    GoBack();
                }
                break;
            case VirtualKey.Back:
                // Backspace acts as back everywhere except in the search box, where it edits the
                // query.
                if (!searchFocused)
                {
                    args.Handled = true;
                    GoBack();
                }
                break;
            case VirtualKey.Left:
                if (searchFocused)
                {
                    break;
                }
                // Left is swallowed on the footer and on repository rows. At the version level it
                // goes back from anywhere except the search box.
                if (footerFocused)
                {
                    args.Handled = true;
                }
                else if (_level == Level.Versions)
                {
                    args.Handled = true;
                    GoBack();
                }
                else if (listFocused)
                {
                    args.Handled = true;
                }
                break;
            case VirtualKey.Right:
                if (footerFocused)
                {
                    args.Handled = true;
                }
                else if (listFocused && _level == Level.Repositories)
                {
                    args.Handled = true;
                    if (CurrentItem() is { } item)
                    {
                        Activate(item);
                    }
                }
                break;
            // Enter and Space are left to the list's item click and the search box's own handler.
            case VirtualKey.Enter:
            case VirtualKey.Space:
                break; // 由列表按钮语义与搜索条回车处理
        }
    }

    internal bool IsFocusWithin(object? focused)
    {
        // Walks visual parents from the focused element up to this panel. A null or
        // non-DependencyObject input returns false.
        for (DependencyObject? current = focused as DependencyObject; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (ReferenceEquals(current, this))
            {
                return true;
            }
        }
        return false;
    }

    private void GoBack()
    {
        // At the version level this goes up one level; at the repository level it closes the panel
        // through RequestBack.
        if (_level == Level.Versions)
        {
            ExitVersions();
        }
        else
        {
            RequestBack();
        }
    }

    private void List_ItemClick(object sender, ItemClickEventArgs args)
    {
        if (args.ClickedItem is LauncherRepositoryPickerItem item)
        {
            Activate(item);
        }
    }

    private void Activate(LauncherRepositoryPickerItem item)
    {
        // Repository rows only navigate; committing happens only from a version row.
        if (_level == Level.Repositories)
        {
            EnterVersions(item.Repo);
            return;
        }
        // Repeated activations, such as a double click during the close animation, are ignored
        // until Load resets the flag.
        if (_committed)
        {
            return;
        }
        _committed = true;
        SelectedRepo = item.Repo;
        SelectedVersion = item.Version;
        // Dismiss runs before the event, so listeners see the panel already closing with
        // SelectedVersion set.
        Dismiss();
        RepositoryChosen?.Invoke(this, item.Repo);
    }

    private void BackButton_Click(object sender, RoutedEventArgs args) => GoBack();

    private void CustomRepositoryButton_Click(object sender, RoutedEventArgs args)
    {
        // A request made while closing is ignored; otherwise the panel closes before the owner is
        // asked to show its custom-repository flow.
        if (_closing)
        {
            return;
        }
        Dismiss();
        CustomRepositoryRequested?.Invoke(this, EventArgs.Empty);
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs args)
    {
        // Ignored while a fetch is running or the panel is closing, so the sound plays only for a
        // real refresh.
        if (_fetching || _closing)
        {
            return;
        }
        SoundRequested?.Invoke(this, "selected");
        await FetchRepositoriesAsync();
    }

    /// <summary>
    /// Falls back to the first row when nothing is selected; returns null only when the list is
    /// empty.
    /// </summary>
    private LauncherRepositoryPickerItem? CurrentItem() =>
        List.SelectedItem as LauncherRepositoryPickerItem ?? _items.FirstOrDefault();

    /// 把焦点放回列表；没有选中项时先选中第一项。
    private void FocusList()
    {
        if (_items.Count == 0)
        {
            return;
        }
        // Selects the first row if none is selected, so keyboard focus always lands on a row.
        if (List.SelectedIndex < 0)
        {
            List.SelectedIndex = 0;
        }
        DeferFocus(List, FocusState.Programmatic);
    }

    /// 列表内翻页/首尾移动：只移动选中项，不自动提交；随后把焦点放回列表。
    private void MoveSelectionByKey(VirtualKey key)
    {
        if (_items.Count == 0)
        {
            return;
        }
        // Example with 50 rows, row 10 selected and 8 visible rows: PageDown targets 18 and PageUp
        // targets 2. From row 3, PageUp targets -5, which clamps to 0. Page size is clamped to the
        // range 3 to 30.
        var current = Math.Max(0, List.SelectedIndex);
        var page = Math.Clamp(VisibleRowCount(), min: 3, max: 30);
        var target = key switch
        {
            VirtualKey.Home => 0,
            VirtualKey.End => _items.Count - 1,
            VirtualKey.PageUp => current - page,
            _ => current + page,
        };
        target = Math.Clamp(target, 0, _items.Count - 1);
        // PageUp or PageDown that cannot move (already at the edge) returns without scrolling or
        // refocusing; Home and End always re-scroll.
        if (target == current && key is VirtualKey.PageUp or VirtualKey.PageDown)
        {
            return;
        }
        List.SelectedIndex = target;
        List.ScrollIntoView(_items[target], ScrollIntoViewAlignment.Leading);
        DeferFocus(List, FocusState.Keyboard);
    }

    /// 底部留出约 18% 高度（12–88 像素）的遮罩区，底部板最高占用其余空间，水平靠右。
    private void FitSheetToWindow()
    {
        // Height comes from this control, then its parent, then the XamlRoot, so fitting works
        // before the first layout pass.
        var height = ActualHeight > 0
            ? ActualHeight
            : (Parent as FrameworkElement)?.ActualHeight is > 0 and var parent
                ? parent
                : XamlRoot?.Size.Height ?? 0;
        if (height <= 0)
        {
            return;
        }
        // Example: at height 600, 18% is 108, clamped to 88; the maximum sheet height is max(180,
        // 600 - 88 - 12) = 500. At height 50 the margin clamps up to 12 and the sheet still gets
        // at least 180.
        var availableHeight = Math.Clamp(height * 0.18, 12, 88);
        var maxHeight = Math.Max(180, height - availableHeight - 12);
        Sheet.MaxHeight = maxHeight;
        Sheet.Margin = new Thickness(0, 12, 22, availableHeight);
    }

    /// 把列表的滚动状态写入日志，供诊断使用。
    private void LogListScrollState(string reason)
    {
        // Diagnostic only, so layout or tree errors are swallowed; a missing scroller prints empty
        // values.
        try
        {
            var scroller = FindScroller(List);
            LauncherLog.Write(
                "repository",
                $"列表滚动（{reason}）：条目={_items.Count} 列表高={List.ActualHeight:0} " +
                $"视口={scroller?.ViewportHeight:0} 可滚={scroller?.ScrollableHeight:0} " +
                $"模式={scroller?.VerticalScrollMode} 偏移={scroller?.VerticalOffset:0}");
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
        }
    }

    /// <summary>
    /// Depth-first search that returns the root itself when it is a ScrollViewer, otherwise the
    /// first one found among its descendants.
    /// </summary>
    private static ScrollViewer? FindScroller(DependencyObject root)
    {
        if (root is ScrollViewer directMatch)
        {
            return directMatch;
        }
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var index = 0; index < count; index++)
        {
            var match = FindScroller(VisualTreeHelper.GetChild(root, index));
            if (match is not null)
            {
                return match;
            }
        }
        return null;
    }

    /// 列表可见行数：由列表高度与首行容器高度推算，取不到时按 8 行。
    private int VisibleRowCount()
    {
        try
        {
            // Before layout the list height is taken as 322. Rows are counted only when the first
            // container is realized and taller than 1; for example, 322 / 46 gives 7.
            var height = List.ActualHeight > 0 ? List.ActualHeight : 322;
            if (List.ContainerFromIndex(0) is FrameworkElement container && container.ActualHeight > 1)
            {
                return (int)Math.Floor(height / container.ActualHeight);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
        }
        return 8;
    }

    /// 在低优先级队列里设置焦点，失败时再重试；无法排队时立即设置。
    private void DeferFocus(Control? target, FocusState state, int attempts = 2)
    {
        // Each attempt is queued at low priority and skipped if the panel has since closed. A
        // failed Focus retries until the attempt count reaches 1, which is two tries by default.
        if (target is null)
        {
            return;
        }
        if (!DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            if (Visibility != Visibility.Visible || _closing)
            {
                return;
            }
            if (!target.Focus(state) && attempts > 1)
            {
                DeferFocus(target, state, attempts - 1);
            }
        }))
        {
            // If the queue rejects the work, focus is set immediately instead.
            target.Focus(state);
        }
    }

    private void List_ContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        // 为行容器设置圆角与自动化属性。
        if (args.InRecycleQueue)
        {
            return;
        }
        LauncherCornerStyle.Apply(args.ItemContainer, Control.CornerRadiusProperty, new CornerRadius(RowDesignCornerRadius));
        if (args.Item is LauncherRepositoryPickerItem item)
        {
            AutomationProperties.SetAutomationId(args.ItemContainer, item.AutomationId);
            AutomationProperties.SetName(args.ItemContainer, item.AutomationName);
        }
    }

    private void BuildBrandCombo()
    {
        if (_text is null)
        {
            return;
        }
        // Selection changes while repopulating are suppressed, so rebuilding the combo neither
        // saves a brand nor rebuilds the list.
        _suppressBrandChange = true;
        BrandCombo.Items.Clear();
        // The "all" entry has an empty Tag, which BrandCombo_SelectionChanged reads as no filter.
        BrandCombo.Items.Add(new ComboBoxItem { Content = _text.Get("repositoryBrandAll"), Tag = string.Empty });
        foreach (var brand in LauncherRepositoryBrands.Order)
        {
            BrandCombo.Items.Add(new ComboBoxItem { Content = LauncherRepositoryBrands.LabelOf(brand), Tag = brand });
        }
        // The combo shows a brand only when exactly one is active. With none or several it shows
        // "all", while _brands keeps whatever was loaded.
        BrandCombo.SelectedIndex = IndexOfBrand(_brands.Count == 1 ? _brands.First() : string.Empty);
        AutomationProperties.SetName(BrandCombo, _text.Get("repositoryPickerFilterGpu"));
        _suppressBrandChange = false;
    }

    private int IndexOfBrand(string brand)
    {
        // Tags are compared ignoring case; an unknown brand maps to index 0, the "all" entry.
        for (var index = 0; index < BrandCombo.Items.Count; index++)
        {
            if (Same((BrandCombo.Items[index] as ComboBoxItem)?.Tag as string ?? string.Empty, brand))
            {
                return index;
            }
        }
        return 0;
    }

    private void LoadSavedBrands()
    {
        _brands.Clear();
        // Copies the persisted brand set; called once from the constructor, before the combo is
        // built.
        foreach (var brand in LauncherRepositoryFilterStore.SelectedBrands)
        {
            _brands.Add(brand);
        }
    }

    private void BrandCombo_SelectionChanged(object sender, SelectionChangedEventArgs args)
    {
        if (_suppressBrandChange || _text is null)
        {
            return;
        }
        // The user's pick replaces the whole set with at most one brand, which is persisted before
        // the list is rebuilt.
        var brand = (BrandCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? string.Empty;
        _brands.Clear();
        if (brand.Length > 0)
        {
            _brands.Add(brand);
        }
        LauncherRepositoryFilterStore.SaveUserBrands(_brands);
        var key = (List.SelectedItem as LauncherRepositoryPickerItem)?.Key;
        Rebuild();
        RestoreSelection(key);
        SoundRequested?.Invoke(this, "select");
    }

    private void Tint(string key, Brush source)
    {
        // Both brushes solid means the existing resource is recolored in place; otherwise the
        // resource entry is replaced with the source brush itself.
        if (Resources.TryGetValue(key, out var existing)
            && existing is SolidColorBrush solid
            && source is SolidColorBrush from)
        {
            solid.Color = from.Color;
            return;
        }
        Resources[key] = source;
    }

    /// <summary>
    /// Installed takes priority over deployable, and neither gives the muted brush.
    /// </summary>
    private Brush StatusBrush(bool installed, bool deployable) => installed
        ? _installedBrush
        : deployable ? _deployableBrush : _mutedBrush;

    /// 状态胶囊底色：状态色的 34 透明度铺底，非实色画刷时退回底板色。
    private Brush StatusBackground(bool installed, bool deployable) =>
        TintOf(StatusBrush(installed, deployable), 34) ?? _seatBrush;

    /// <summary>
    /// Copies the RGB with a new alpha, so 34 gives about 13% opacity. Non-solid sources return
    /// null, which StatusBackground replaces with the surface brush.
    /// </summary>
    private static Brush? TintOf(Brush source, byte alpha) =>
        source is SolidColorBrush solid
            ? new SolidColorBrush(Color.FromArgb(alpha, solid.Color.R, solid.Color.G, solid.Color.B))
            : null;

    // ── 动效 ───────────────────────────────────────────────

    private void Scrim_Tapped(object sender, TappedRoutedEventArgs args)
    {
        // Marked handled so the tap does not reach content beneath the scrim; it then takes the
        // same path as a back request.
        args.Handled = true;
        RequestBack();
    }

    private void AnimateSheet(bool opening, int generation)
    {
        // Any running sheet animation is stopped before starting so two storyboards never drive
        // the same transforms.
        _sheetStoryboard?.Stop();
        _sheetStoryboard = null;
        LogBackdropState(opening ? "打开动画开始" : "返回主界面动画开始", opening, generation);
        // With ReduceMotion the final state is applied and completion runs synchronously, so a
        // close raises Dismissed inside Dismiss itself.
        if (ReduceMotion)
        {
            ApplySheetState(opening);
            CompleteSheetAnimation(opening, generation);
            return;
        }
        var duration = TimeSpan.FromMilliseconds(opening ? 220 : 170);
        var ease = new CubicEase { EasingMode = opening ? EasingMode.EaseOut : EasingMode.EaseIn };
        var storyboard = new Storyboard();
        // Animations start from the current values, so reversing mid-transition continues smoothly
        // from the present position. Opening takes 220 ms with ease-out; closing takes 170 ms with
        // ease-in.
        var fade = new DoubleAnimation { From = Scrim.Opacity, To = opening ? ScrimTargetOpacity : 0, Duration = duration, EasingFunction = ease };
        Storyboard.SetTarget(fade, Scrim);
        Storyboard.SetTargetProperty(fade, "Opacity");
        storyboard.Children.Add(fade);
        var slide = new DoubleAnimation { From = SheetMotion.Y, To = opening ? 0 : SheetClosedOffset, Duration = duration, EasingFunction = ease };
        Storyboard.SetTarget(slide, SheetMotion);
        Storyboard.SetTargetProperty(slide, "Y");
        storyboard.Children.Add(slide);
        // Scale runs from 0.97 to 1 on open and back to 0.97 on close, together with the fade and
        // the slide.
        var y = new DoubleAnimation { From = opening ? 0.97 : 1.0, To = opening ? 1.0 : 0.97, Duration = duration, EasingFunction = ease };
        Storyboard.SetTarget(y, SheetScale);
        Storyboard.SetTargetProperty(y, "ScaleY");
        storyboard.Children.Add(y);
        var x = new DoubleAnimation { From = opening ? 0.97 : 1.0, To = opening ? 1.0 : 0.97, Duration = duration, EasingFunction = ease };
        Storyboard.SetTarget(x, SheetScale);
        Storyboard.SetTargetProperty(x, "ScaleX");
        storyboard.Children.Add(x);
        // The generation captured at start lets the completion tell whether a newer open or close
        // superseded it.
        storyboard.Completed += (_, _) => CompleteSheetAnimation(opening, generation);
        _sheetStoryboard = storyboard;
        storyboard.Begin();
    }

    private void ApplySheetState(bool open)
    {
        // Snaps to the open or closed pose without animation, matching the animations' end values.
        Scrim.Opacity = open ? ScrimTargetOpacity : 0;
        SheetMotion.Y = open ? 0 : SheetClosedOffset;
        SheetScale.ScaleX = SheetScale.ScaleY = open ? 1 : 0.97;
    }

    private void CompleteSheetAnimation(bool opening, int generation)
    {
        // A superseded animation does nothing, so a close interrupted by Show cannot collapse the
        // reopened panel.
        if (generation != _generation)
        {
            return;
        }
        if (opening)
        {
            ApplySheetState(open: true);
            return;
        }
        // Only a current close collapses the panel, clears _closing and raises Dismissed, in that
        // order.
        ApplySheetState(open: false);
        _sheetStoryboard = null;
        LogBackdropState("返回主界面收尾（折叠）", opening: false, generation);
        Visibility = Visibility.Collapsed;
        _closing = false;
        Dismissed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Records the animation stage together with scrim and sheet brushes and opacities, for
    /// backdrop diagnostics.
    /// </summary>
    private void LogBackdropState(string stage, bool opening, int generation) => LauncherLog.Write(
        "backdrop",
        $"repository {stage}: opening={opening} gen={generation} panelVisibility={Visibility} " +
        $"scrimOpacity={Scrim.Opacity:0.###} scrimBrush={LauncherPaneDiagnostics.DescribeBrush(Scrim.Background)} " +
        $"sheetBrush={LauncherPaneDiagnostics.DescribeBrush(Sheet.Background)} sheetOpacity={Sheet.Opacity:0.###}");

    /// <summary>
    /// Repositories lists the catalog; Versions lists the versions of the repository named by
    /// _versionRepo.
    /// </summary>
    private enum Level
    {
        Repositories,
        Versions,
    }
}
