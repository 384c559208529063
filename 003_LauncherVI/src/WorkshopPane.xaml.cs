/*
 * Shows the workshop catalog as a filterable list of cards and runs installs, updates and removals
 * of plugins, mods and theme packs from it. RefreshCatalogAsync fetches the remote items,
 * ReloadLocalState snapshots what is installed locally, and RenderList rebuilds every card from
 * both, so every change of filter, palette, language or install state ends in another RenderList.
 * Per-item progress and messages live in RowState objects keyed by ItemKey; they outlive the
 * cards, which are rebuilt each time. Each action handler marks its row busy, re-renders, does the
 * work, then clears busy and re-renders in a finally block, while progress reports are throttled
 * and marshalled to the UI thread before they touch a card's progress bar.
 */
using System.Globalization;

using LauncherVI.Engine;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace LauncherVI;

public sealed partial class WorkshopPane : UserControl
{
    /// <summary>
    /// Minimum gap in milliseconds between two progress-bar updates for one row. For example, with
    /// reports at 1000, 1030 and 1065 ms, the 1030 report is dropped because only 30 ms have
    /// passed, and 1065 passes with 65 ms. A report at 100% or above skips this check.
    /// </summary>
    private const long ProgressUpdateIntervalMs = 60;

    /// <summary>
    /// Null until AttachPluginHost is called. While it is null, BuiltInPluginIds returns an empty
    /// set, plugin installs skip the rescan, and plugin uninstalls take the generic extension path.
    /// </summary>
    private LauncherPluginHost? _pluginHost;
    /// <summary>
    /// The theme store, install records and catalog client stay null until InitializeThemeStore
    /// runs. The records and client are also null if their construction threw. Every theme install
    /// checks for these nulls and reports the theme store as unavailable.
    /// </summary>
    private LauncherThemePackStore? _themeStore;
    private LauncherThemeInstallRecords? _themeRecords;
    private LauncherThemeCatalogClient? _themeClient;
    /// <summary>
    /// Default (a token that never cancels) until InitializeThemeStore supplies one. It is passed
    /// to every catalog fetch, download and install, and a cancellation ends those with the row
    /// message cleared.
    /// </summary>
    private CancellationToken _lifetime;
    private LauncherText? _text;
    private string? _activeThemeId;
    /// <summary>
    /// Used to pick localized titles, descriptions and changelogs until ApplyLocalization replaces
    /// it with the LauncherText language.
    /// </summary>
    private string _language = "zh-CN";

    /// <summary>
    /// Replaced wholesale by each successful catalog fetch and never merged. It stays empty until
    /// the first fetch succeeds, so the list renders no cards before then.
    /// </summary>
    private IReadOnlyList<WorkshopItem> _items = Array.Empty<WorkshopItem>();
    /// <summary>
    /// These three snapshots are rebuilt from scratch by ReloadLocalState. They are passed to
    /// LauncherWorkshopStore.ComputeState to decide each card's install state.
    /// </summary>
    private IReadOnlyList<WorkshopInstalledRecord> _installedRecords = Array.Empty<WorkshopInstalledRecord>();
    private HashSet<string> _installedThemeIds = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, RecordedInstall> _themeRecordMap = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Either "all" or a lowercased kind from SetKindFilter or FocusItemAsync. KindFilter_Click
    /// stores the button Tag as it is. The check against "all" is ordinal, but the check against
    /// item kinds ignores case.
    /// </summary>
    private string _kindFilter = "all";
    private string _searchQuery = string.Empty;
    private bool _installedOnly;
    private bool _loading;
    /// <summary>
    /// Set only after a catalog fetch succeeds. Until then, RefreshLocalStateIfLoaded,
    /// SetActiveThemeId and FocusItemAsync skip rendering, and OnOpened starts a fetch instead.
    /// </summary>
    private bool _loadedOnce;
    /// <summary>
    /// ItemKey of the item FocusItemAsync asked for. It sorts that item first and gives it an
    /// accent border. The scroll flag is consumed by the first RenderList that finds the card.
    /// </summary>
    private string? _highlightedKey;
    private bool _scrollToHighlighted;
    /// <summary>
    /// When set, this text wins over every other status message in RenderList. It stays until a
    /// later fetch clears it.
    /// </summary>
    private string? _catalogNotice;

    /// <summary>
    /// Default palette used until ApplyPalette replaces it. Cards copy these brush instances when
    /// they are built, so a palette change only shows after a re-render.
    /// </summary>
    private Brush _cardBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0x18, 0xFF, 0xFF, 0xFF));
    private Brush _lineBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0x26, 0xFF, 0xFF, 0xFF));
    private Brush _textBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xF3, 0xF5, 0xFB));
    private Brush _mutedBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x96, 0xA1, 0xBE));
    private Brush _accentBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xFF, 0x7A, 0xA3));
    private Brush _accentSoftBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x2F, 0x1D, 0x2C));

    /// <summary>
    /// Entries are added when a row first runs an install or uninstall and are never removed.
    /// Because of this, a row's busy flag, progress and last message survive every RenderList and
    /// catalog refresh.
    /// </summary>
    private readonly Dictionary<string, RowState> _states = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Every button made by CreateActionButton for the current cards. The list is emptied at the
    /// start of each RenderList, and the matching FocusButtonRemoved events are raised then.
    /// </summary>
    private readonly List<Button> _dynamicButtons = new();

    public WorkshopPane()
    {
        InitializeComponent();
        // The constructor runs before any palette is applied, so the filter button whose Tag
        // matches the initial filter is styled with the default brushes.
        UpdateKindFilterVisuals();
    }

    /// <summary>
    /// The host subscribes to these to react to installs, open other views, play sounds and track
    /// focusable buttons. SoundRequested carries a cue name ("selected", "toggle" or "select").
    /// FocusButtonCreated and FocusButtonRemoved pair up with the lifetime of each dynamic button.
    /// </summary>
    internal event EventHandler? PluginsChanged;
    internal event EventHandler? ModsChanged;
    internal event EventHandler? ThemePackInstalled;
    internal event Action<string>? ThemeSetActiveRequested;
    internal event EventHandler? OpenPluginsRequested;
    internal event Action<string?>? OpenRepositoryPickerRequested;
    internal event EventHandler<string>? SoundRequested;
    internal event Action<Button>? FocusButtonCreated;
    internal event Action<Button>? FocusButtonRemoved;

    internal void RefreshLocalStateIfLoaded()
    {
        // Nothing has been rendered from a catalog yet, so local state is left for the first fetch
        // to load.
        if (!_loadedOnce)
        {
            return;
        }

        ReloadLocalState();
        RenderList();
    }

    internal void AttachPluginHost(LauncherPluginHost host)
    {
        _pluginHost = host;
    }

    /// <summary>
    /// Lives under the launcher cache directory next to the downloaded theme archives, which are
    /// written to the same "theme-packs" folder.
    /// </summary>
    private static string ThemeInstallRecordPath =>
        Path.Combine(LauncherPaths.CacheDir, "theme-packs", "installed.json");

    internal void InitializeThemeStore(LauncherThemePackStore store, CancellationToken lifetime)
    {
        _themeStore = store;
        _lifetime = lifetime;

        // If either object fails to build, both are left null together. Theme installs then stop
        // with the unavailable message instead of throwing later.
        try
        {
            _themeRecords = new LauncherThemeInstallRecords(ThemeInstallRecordPath);
            _themeClient = new LauncherThemeCatalogClient(LauncherHttpAccess.Client);
        }
        catch
        {
            _themeRecords = null;
            _themeClient = null;
        }
    }

    internal void SetActiveThemeId(string? activeThemeId)
    {
        _activeThemeId = activeThemeId;
        // Re-renders only after a load so the "current theme" button moves to the new theme.
        // Before the first load, the value is simply kept for later.
        if (_loadedOnce)
        {
            RenderList();
        }
    }

    internal void ApplyLocalization(LauncherText text)
    {
        _text = text;
        _language = text.Language;

        // Each label falls back to the built-in text when the localization has no usable entry
        // (see T).
        HeadingText.Text = T("settingsWorkshop", "创意工坊");
        SubtitleText.Text = T("workshopSubtitle", "浏览并一键安装启动器插件、游戏 Mod 与主题包。");
        RefreshButtonText.Text = T("workshopRefresh", "刷新");
        SubmitWebButtonText.Text = T("workshopSubmitWeb", "前往投稿");
        DocsWebButtonText.Text = T("workshopDocsWeb", "编写文档");
        SearchBox.PlaceholderText = T("workshopSearchPlaceholder", "搜索插件、Mod、主题、作者或仓库…");
        InstalledOnlyCheckBox.Content = T("workshopInstalledOnly", "仅看已安装");
        FilterAllButton.Content = T("workshopFilterAll", "全部");
        FilterPluginButton.Content = T("workshopFilterPlugin", "插件");
        FilterModButton.Content = T("workshopFilterMod", "Mod");
        FilterThemeButton.Content = T("workshopFilterTheme", "主题");

        // Automation names are set from the text just applied, so UI automation sees the localized
        // labels.
        AutomationProperties.SetName(RefreshButton, RefreshButtonText.Text);
        AutomationProperties.SetName(SubmitWebButton, SubmitWebButtonText.Text);
        AutomationProperties.SetName(DocsWebButton, DocsWebButtonText.Text);

        // Rebuilds the cards so their localized titles, labels and button text follow the new
        // language.
        RenderList();
    }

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

        // Also published as resources so XAML elements that look these keys up pick up the new
        // palette.
        Resources["WorkshopCardBrush"] = card;
        Resources["WorkshopLineBrush"] = line;
        Resources["WorkshopTextBrush"] = text;
        Resources["WorkshopMutedBrush"] = muted;
        Resources["WorkshopAccentBrush"] = accent;
        Resources["WorkshopAccentSoftBrush"] = accentSoft;

        HeaderCard.Background = card;
        HeaderCard.BorderBrush = line;
        // Filter buttons and cards hold brush instances directly, so both are restyled explicitly.
        UpdateKindFilterVisuals();
        RenderList();
    }

    internal Control[] FocusStops()
    {
        // Fixed header controls come first, in visual order, followed by the current card buttons.
        var stops = new List<Control>
        {
            RefreshButton,
            SubmitWebButton,
            DocsWebButton,
            SearchBox,
            InstalledOnlyCheckBox,
            FilterAllButton,
            FilterPluginButton,
            FilterModButton,
            FilterThemeButton,
        };

        // Disabled and hidden card buttons are skipped, for example the buttons of a busy row or
        // the apply button of the active theme.
        stops.AddRange(_dynamicButtons.Where(button => button.IsEnabled && button.Visibility == Visibility.Visible));

        return stops.ToArray();
    }

    internal void OnOpened()
    {
        // Local state is reloaded on every open, so installs made elsewhere show up even without a
        // new catalog fetch.
        ReloadLocalState();

        // First open: the fetch renders on its own when it finishes. The fetch is started without
        // awaiting so the method returns at once. If a fetch is already running, the list is
        // rendered from whatever state exists.
        if (!_loadedOnce && !_loading)
        {
            _ = RefreshCatalogAsync();
            return;
        }

        RenderList();
    }

    internal void SetKindFilter(string kind)
    {
        // A blank kind means "all". Any other value is lowercased, so "Mod" becomes "mod". The
        // installed-only box is cleared so the chosen kind is not hidden by it.
        _kindFilter = string.IsNullOrWhiteSpace(kind) ? "all" : kind.ToLowerInvariant();
        _installedOnly = false;
        InstalledOnlyCheckBox.IsChecked = false;
        UpdateKindFilterVisuals();
        OnOpened();
    }

    internal async Task FocusItemAsync(string kind, string id)
    {
        // The installed-only box and the search text are reset so the target item cannot be
        // filtered out. Its key is stored so RenderList sorts it first and scrolls to it.
        _kindFilter = string.IsNullOrWhiteSpace(kind) ? "all" : kind.ToLowerInvariant();
        _installedOnly = false;
        InstalledOnlyCheckBox.IsChecked = false;
        _searchQuery = string.Empty;
        SearchBox.Text = string.Empty;
        _highlightedKey = ItemKey(kind, id);
        _scrollToHighlighted = true;
        UpdateKindFilterVisuals();

        // If a fetch is already in progress, nothing is done here; that fetch calls RenderList
        // when it ends and picks up the highlight and scroll flag.
        if (!_loadedOnce && !_loading)
        {
            await RefreshCatalogAsync().ConfigureAwait(true);
        }
        else if (_loadedOnce)
        {
            ReloadLocalState();
            RenderList();
        }
    }

    /// <summary>
    /// Returns the fallback when no localization is attached, or when the lookup gives blank text
    /// or returns the key itself unchanged (compared ordinally), since both mean the entry is
    /// missing.
    /// </summary>
    private string T(string key, string fallback)
    {
        if (_text is null)
        {
            return fallback;
        }

        var value = _text.Get(key);
        return !string.IsNullOrWhiteSpace(value) && !string.Equals(value, key, StringComparison.Ordinal)
            ? value
            : fallback;
    }

    /// <summary>
    /// Case-insensitive identity of a catalog item, for example kind "Mod" and id "Foo" give
    /// "mod:foo". It keys _states and the highlight.
    /// </summary>
    private static string ItemKey(string kind, string id)
    {
        return $"{kind.ToLowerInvariant()}:{id.ToLowerInvariant()}";
    }

    /// <summary>
    /// Rebuilds the local snapshots: registry records, installed theme pack ids and theme install
    /// records. Fresh collections are made each time, so anything uninstalled since the last call
    /// drops out. Later record pairs overwrite earlier ones with the same key.
    /// </summary>
    private void ReloadLocalState()
    {
        _installedRecords = LauncherWorkshopRegistry.Default().Load();

        _installedThemeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _themeRecordMap = new Dictionary<string, RecordedInstall>(StringComparer.OrdinalIgnoreCase);
        if (_themeStore is not null)
        {
            foreach (var pack in _themeStore.LoadInstalled())
            {
                _installedThemeIds.Add(pack.Id);
            }
        }

        if (_themeRecords is not null)
        {
            foreach (var pair in _themeRecords.ReadAll())
            {
                _themeRecordMap[pair.Key] = pair.Value;
            }
        }
    }

    /// <summary>
    /// Fetches the remote catalog, replaces _items, and re-renders against fresh local state. Only
    /// one fetch runs at a time. The refresh button stays disabled while it runs.
    /// </summary>
    internal async Task RefreshCatalogAsync()
    {
        // A second caller returns at once instead of waiting. Callers that await this method
        // therefore may resume before the catalog has arrived.
        if (_loading)
        {
            return;
        }

        _loading = true;
        RefreshButton.IsEnabled = false;
        StatusText.Text = T("workshopLoading", "正在加载创意工坊目录…");

        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which is needed because the code
            // after it sets control properties.
            var catalog = await LauncherWorkshopClient.FetchCatalogAsync(_lifetime).ConfigureAwait(true);
            _items = catalog.Items;
            _loadedOnce = true;

            // The notice is shown only when both the extension source and the theme source report
            // errors. If one source works, its items are listed and the notice is cleared.
            if (!string.IsNullOrEmpty(catalog.ExtensionsError) && !string.IsNullOrEmpty(catalog.ThemesError))
            {
                _catalogNotice = T("workshopLoadFailed", "无法连接创意工坊目录，请检查网络或代理设置后重试。");
            }
            else
            {
                _catalogNotice = null;
            }

            ReloadLocalState();
            RenderList();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // A thrown failure keeps the previous items and shows the failure text followed by the
            // exception message.
            _catalogNotice = $"{T("workshopLoadFailed", "读取创意工坊目录失败：")} {ex.Message}";
            RenderList();
        }
        finally
        {
            // Runs on success, cancellation and failure alike, so the refresh button is always
            // re-enabled. A cancelled fetch leaves the list and status text unchanged.
            _loading = false;
            RefreshButton.IsEnabled = true;
        }
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // Each button handler raises a sound cue before acting. The refresh is started without
        // awaiting, and a click during a running fetch is ignored by its guard.
        SoundRequested?.Invoke(this, "selected");
        _ = RefreshCatalogAsync();
    }

    private void SubmitWebButton_Click(object sender, RoutedEventArgs e)
    {
        SoundRequested?.Invoke(this, "selected");
        LauncherPaths.OpenExternal(LauncherWorkshopCatalogParser.WebWorkshopSubmitUrl);
    }

    private void DocsWebButton_Click(object sender, RoutedEventArgs e)
    {
        SoundRequested?.Invoke(this, "selected");
        LauncherPaths.OpenExternal(LauncherWorkshopCatalogParser.WebWorkshopDocsUrl);
    }

    private void SearchBox_TextChanged(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e)
    {
        // Every keystroke re-renders the whole list. The query is trimmed only at filter time, so
        // spaces are still stored here.
        _searchQuery = SearchBox.Text ?? string.Empty;
        RenderList();
    }

    private void InstalledOnlyCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // Any state other than true (including indeterminate) counts as unchecked.
        _installedOnly = InstalledOnlyCheckBox.IsChecked == true;
        SoundRequested?.Invoke(this, "toggle");
        RenderList();
    }

    private void KindFilter_Click(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag is a string act. The Tag is stored without lowercasing, so its
        // text must match the kinds the catalog uses, ignoring case.
        if (sender is Button { Tag: string kind })
        {
            _kindFilter = kind;
            SoundRequested?.Invoke(this, "select");
            UpdateKindFilterVisuals();
            RenderList();
        }
    }

    private void UpdateKindFilterVisuals()
    {
        foreach (var button in new[] { FilterAllButton, FilterPluginButton, FilterModButton, FilterThemeButton })
        {
            // A filter button counts as active when its Tag equals the current filter, ignoring
            // case. Inactive buttons get a transparent background and the line brush as border.
            var active = string.Equals(button.Tag as string, _kindFilter, StringComparison.OrdinalIgnoreCase);
            button.Background = active ? _accentSoftBrush : new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0));
            button.BorderBrush = active ? _accentBrush : _lineBrush;
            button.Foreground = active ? _accentBrush : _textBrush;
        }
    }

    /// <summary>
    /// Manifest ids of the plugins the host marks as built-in. It returns an empty set when no host
    /// is attached. It is rebuilt on every render so it follows host changes.
    /// </summary>
    private HashSet<string> BuiltInPluginIds()
    {
        var builtIns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (_pluginHost is not null)
        {
            foreach (var plugin in _pluginHost.Plugins)
            {
                if (plugin.IsBuiltIn)
                {
                    builtIns.Add(plugin.Manifest.Id);
                }
            }
        }

        return builtIns;
    }

    private void ClearDynamicButtons()
    {
        foreach (var button in _dynamicButtons)
        {
            // Listeners are told about each button before the list is emptied, so the host can
            // drop it from its focus order before the cards are discarded.
            FocusButtonRemoved?.Invoke(button);
        }

        _dynamicButtons.Clear();
    }

    /// <summary>
    /// Rebuilds the whole card list from the catalog, the local snapshots and the filters. It also
    /// sets the status line and handles a pending scroll to the highlighted card.
    /// </summary>
    private void RenderList()
    {
        ClearDynamicButtons();
        ItemsHost.Children.Clear();

        // The old cards are gone, so their progress bars must not receive updates. BuildCard
        // attaches a new bar for each row that is still busy.
        foreach (var state in _states.Values)
        {
            state.ProgressBar = null;
        }

        var builtIns = BuiltInPluginIds();
        var query = _searchQuery.Trim();
        // Filters by kind, then installed state, then search text, and computes the install state
        // for each item that passes the kind check.
        var filtered = _items
            .Where(item =>
            {
                if (_kindFilter != "all" && !string.Equals(item.Kind, _kindFilter, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                var state = LauncherWorkshopStore.ComputeState(
                    item,
                    _installedRecords,
                    builtIns,
                    _themeRecordMap,
                    _installedThemeIds);

                // Installed-only keeps the states Installed, UpdateAvailable and BuiltIn. All
                // other states are hidden.
                if (_installedOnly && state is not (WorkshopInstallState.Installed or WorkshopInstallState.UpdateAvailable or WorkshopInstallState.BuiltIn))
                {
                    return false;
                }

                if (!string.IsNullOrEmpty(query))
                {
                    // The search covers id, author, localized title and description, target
                    // repositories and tags, joined by spaces. For example, the query " vanilla "
                    // is trimmed and then matches any item with "Vanilla" in one of those fields,
                    // ignoring case.
                    var haystack = $"{item.Id} {item.Author} {item.LocalizedTitle(_language)} {item.LocalizedDescription(_language)} "
                        + $"{string.Join(' ', item.TargetRepos)} {string.Join(' ', item.Tags)}";
                    if (!haystack.Contains(query, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }

                return true;
            })
            .OrderByDescending(item => string.Equals(ItemKey(item.Kind, item.Id), _highlightedKey, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(item => item.Featured)
            .ThenByDescending(item => item.Downloads)
            .ThenBy(item => item.LocalizedTitle(_language), StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Status precedence: catalog notice, then the loading text, then the empty-result text,
        // then the item count.
        if (!string.IsNullOrEmpty(_catalogNotice))
        {
            StatusText.Text = _catalogNotice;
        }
        else if (_loading)
        {
            StatusText.Text = T("workshopLoading", "正在加载创意工坊目录…");
        }
        else if (filtered.Count == 0)
        {
            StatusText.Text = T("workshopEmpty", "没有匹配的工坊条目。");
        }
        else
        {
            // The count text is a format string with placeholder {0}, filled with the number of
            // items that passed the filters, for example 12.
            StatusText.Text = string.Format(
                CultureInfo.CurrentCulture,
                T("workshopCount", "共 {0} 项工坊内容"),
                filtered.Count);
        }

        Border? highlightedCard = null;
        foreach (var item in filtered)
        {
            // The state is computed again here for each item that passed the filters; BuildCard
            // uses it to choose the action buttons.
            var state = LauncherWorkshopStore.ComputeState(
                item,
                _installedRecords,
                builtIns,
                _themeRecordMap,
                _installedThemeIds);
            var card = BuildCard(item, state);
            // Applied to each card after it is built and before it is added to the list.
            LauncherCornerStyle.Sweep(card);
            ItemsHost.Children.Add(card);
            // Only the first card with the highlighted key is kept as the scroll target.
            if (highlightedCard is null && string.Equals(ItemKey(item.Kind, item.Id), _highlightedKey, StringComparison.OrdinalIgnoreCase))
            {
                highlightedCard = card;
            }
        }

        // The flag is cleared only when the card is found. If the filters hide the item, the
        // scroll waits for a later render that shows it.
        if (_scrollToHighlighted && highlightedCard is not null)
        {
            _scrollToHighlighted = false;
            var targetCard = highlightedCard;
            if (targetCard.IsLoaded)
            {
                ScheduleScrollToElement(targetCard);
            }
            else
            {
                // A new card is usually not loaded yet. A one-shot Loaded handler removes itself
                // and then schedules the scroll, so it never runs twice.
                RoutedEventHandler? onLoaded = null;
                onLoaded = (_, _) =>
                {
                    targetCard.Loaded -= onLoaded;
                    ScheduleScrollToElement(targetCard);
                };
                targetCard.Loaded += onLoaded;
            }
        }
    }

    private void ScheduleScrollToElement(Border targetCard)
    {
        // Queued at low priority so layout runs before the scroll. The card is centred vertically
        // without animation. Exceptions are swallowed because the card may have left the tree by
        // then.
        DispatcherQueue?.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            try
            {
                targetCard.StartBringIntoView(new BringIntoViewOptions
                {
                    AnimationDesired = false,
                    VerticalAlignmentRatio = 0.5,
                });
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// Builds one card: a header with title, meta line and kind badge, optional description,
    /// changelog, target repositories, dependencies, mod install summary, progress and message, and
    /// then a row of action buttons chosen by kind and state.
    /// </summary>
    private Border BuildCard(WorkshopItem item, WorkshopInstallState state)
    {
        var key = ItemKey(item.Kind, item.Id);
        // The row state may be null when the item has never been acted on, and every use below
        // checks for that.
        _states.TryGetValue(key, out var flow);
        var highlighted = string.Equals(key, _highlightedKey, StringComparison.OrdinalIgnoreCase);

        var card = new Border
        {
            Background = _cardBrush,
            BorderBrush = highlighted ? _accentBrush : _lineBrush,
            BorderThickness = new Thickness(highlighted ? 1.5 : 1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 12, 16, 12),
        };

        var stack = new StackPanel { Spacing = 8 };
        var header = new Grid { ColumnSpacing = 10 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var titleStack = new StackPanel { Spacing = 2 };
        titleStack.Children.Add(new TextBlock
        {
            Text = item.LocalizedTitle(_language),
            FontSize = 14,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = _textBrush,
            TextWrapping = TextWrapping.Wrap,
        });

        // The meta line always holds the author and version. Size and download count are added
        // only when they are positive, for example "v1.2 · 1.5 KB · ↓ 40".
        var metaParts = new List<string>
        {
            $"{T("workshopAuthorPrefix", "作者：")}{item.DisplayAuthor}",
            $"v{item.Version}",
        };
        if (item.SizeBytes > 0)
        {
            metaParts.Add(FormatBytes(item.SizeBytes));
        }
        if (item.Downloads > 0)
        {
            metaParts.Add($"↓ {item.Downloads}");
        }

        titleStack.Children.Add(new TextBlock
        {
            Text = string.Join(" · ", metaParts),
            FontSize = 11.5,
            Foreground = _mutedBrush,
        });

        header.Children.Add(titleStack);

        var kindBadge = new Border
        {
            Background = _accentSoftBrush,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 3, 8, 3),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = KindLabel(item.Kind),
                FontSize = 11,
                Foreground = _accentBrush,
            },
        };
        Grid.SetColumn(kindBadge, 1);
        header.Children.Add(kindBadge);

        stack.Children.Add(header);

        var description = item.LocalizedDescription(_language);
        if (!string.IsNullOrWhiteSpace(description))
        {
            stack.Children.Add(new TextBlock
            {
                Text = description,
                FontSize = 12.5,
                Foreground = _mutedBrush,
                TextWrapping = TextWrapping.Wrap,
            });
        }

        var changelog = item.LocalizedChangelog(_language);
        if (!string.IsNullOrWhiteSpace(changelog))
        {
            stack.Children.Add(new TextBlock
            {
                Text = $"{T("workshopChangelogPrefix", "更新说明：")}{changelog}",
                FontSize = 11.5,
                Foreground = _mutedBrush,
                TextWrapping = TextWrapping.Wrap,
            });
        }

        // Mods are checked per repository, because one mod can be installed into several
        // repositories. The result summarises which of the item's records are active, enabled and
        // outdated.
        var isMod = string.Equals(item.Kind, "mod", StringComparison.OrdinalIgnoreCase);
        var modInstall = isMod ? LauncherWorkshopStore.InspectModInstalls(item, _installedRecords) : null;

        if (isMod && item.TargetRepos.Count > 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = $"{T("workshopTargetRepos", "适配仓库：")}{string.Join(" / ", item.TargetRepos)}",
                FontSize = 11.5,
                Foreground = _mutedBrush,
                TextWrapping = TextWrapping.Wrap,
            });
        }

        if (item.EffectiveDependencies.Count > 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = $"{T("workshopDependenciesPrefix", "前置依赖：")}{string.Join(" / ", item.EffectiveDependencies)}",
                FontSize = 11.5,
                Foreground = _mutedBrush,
                TextWrapping = TextWrapping.Wrap,
            });
        }

        if (modInstall is not null && modInstall.InstalledRepoCount > 0)
        {
            // Each installed repository is named by its target repository, or by its install path
            // when that is blank. Duplicates are dropped ignoring case.
            var repos = modInstall.ActiveRecords
                .Select(r => string.IsNullOrWhiteSpace(r.TargetRepo) ? r.InstalledPath : r.TargetRepo)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // The number of disabled installs is the installed count minus the enabled count. For
            // example, 3 installed and 1 enabled give "2 disabled" in the summary; 0 disabled
            // picks the shorter text.
            var disabledCount = modInstall.InstalledRepoCount - modInstall.EnabledRepoCount;
            var summary = disabledCount > 0
                ? string.Format(
                    CultureInfo.CurrentCulture,
                    T("workshopModInstalledSummaryDisabled", "已安装到 {0} 个仓库（{1} 个已禁用）：{2}"),
                    modInstall.InstalledRepoCount,
                    disabledCount,
                    string.Join(" / ", repos))
                : string.Format(
                    CultureInfo.CurrentCulture,
                    T("workshopModInstalledSummary", "已安装到 {0} 个仓库：{1}"),
                    modInstall.InstalledRepoCount,
                    string.Join(" / ", repos));

            stack.Children.Add(new TextBlock
            {
                Text = summary,
                FontSize = 11.5,
                Foreground = _accentBrush,
                TextWrapping = TextWrapping.Wrap,
            });
        }

        if (flow is not null && flow.Busy)
        {
            // Progress is stored as a fraction. For example, 0.42 shows as 42 on the 0–100 bar,
            // and 0 or less shows an indeterminate bar. The bar is stored on the row so later
            // throttled updates reach this card's bar.
            var progressValue = flow.Progress;
            var progress = new ProgressBar
            {
                Minimum = 0,
                Maximum = 100,
                Value = Math.Clamp(progressValue * 100, 0, 100),
                IsIndeterminate = progressValue <= 0,
                Height = 4,
            };
            flow.ProgressBar = progress;
            stack.Children.Add(progress);
        }

        // Errors use the accent brush; other messages use the muted brush.
        if (flow is not null && !string.IsNullOrWhiteSpace(flow.Message))
        {
            stack.Children.Add(new TextBlock
            {
                Text = flow.Message,
                FontSize = 11.5,
                Foreground = flow.IsError ? _accentBrush : _mutedBrush,
                TextWrapping = TextWrapping.Wrap,
            });
        }

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };

        // While the row is busy, all of its action buttons are disabled except the source link.
        var busy = flow?.Busy ?? false;

        // Branch order matters. BuiltIn is checked first. Any mod with a package URL is managed
        // through the repository dialog whatever its state. Only after that do RepoExtraOnly,
        // NotInstalled/UpdateAvailable and Installed decide the buttons, so a mod without a
        // package URL falls through to them.
        if (state == WorkshopInstallState.BuiltIn)
        {
            actions.Children.Add(new Border
            {
                Background = _accentSoftBrush,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10, 5, 10, 5),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = T("workshopBuiltIn", "随启动器内置"),
                    FontSize = 12,
                    Foreground = _accentBrush,
                },
            });

            // Built-in plugins cannot be installed or removed here; the button only asks the host
            // to open plugin management.
            var builtInBtn = CreateActionButton(T("workshopOpenPlugins", "前往插件管理"), true, !busy, "WorkshopOpenPlugins_" + item.Id);
            builtInBtn.Click += (_, _) =>
            {
                SoundRequested?.Invoke(this, "selected");
                OpenPluginsRequested?.Invoke(this, EventArgs.Empty);
            };
            actions.Children.Add(builtInBtn);
        }
        else if (isMod && !string.IsNullOrWhiteSpace(item.PackageUrl))
        {
            // The label shows the update count when any repository is outdated, otherwise the
            // manage label with the installed count, otherwise the plain install label. All three
            // open the same dialog.
            var label = modInstall is not null && modInstall.HasUpdate
                ? string.Format(CultureInfo.CurrentCulture, T("workshopModUpdateRepos", "更新 ({0} 仓)"), modInstall.OutdatedRepoCount)
                : modInstall is not null && modInstall.InstalledRepoCount > 0
                    ? string.Format(CultureInfo.CurrentCulture, T("workshopModManageRepos", "管理安装 (已装 {0} 仓)"), modInstall.InstalledRepoCount)
                    : T("workshopInstall", "安装");
            var installBtn = CreateActionButton(label, true, !busy, "WorkshopInstall_mod_" + item.Id);
            installBtn.Click += (_, _) => _ = ManageModAsync(item);
            actions.Children.Add(installBtn);

            if (!string.IsNullOrWhiteSpace(item.ConfigPath))
            {
                // The config path is resolved against the install folder of the first active
                // record, if there is one. The button appears only when the path resolves and
                // either the mod is installed somewhere or the resolved folder already exists.
                var configDir = modInstall?.ActiveRecords.FirstOrDefault()?.InstalledPath;
                if (LauncherWorkshopCatalogParser.TryResolveSafeConfigPath(item.ConfigPath, configDir, out var resolvedConfigDir)
                    && ((modInstall is not null && modInstall.InstalledRepoCount > 0)
                        || Directory.Exists(resolvedConfigDir)))
                {
                    var configBtn = CreateActionButton(
                        T("workshopOpenConfigFolder", "打开配置目录"),
                        false,
                        !busy,
                        "WorkshopOpenConfig_" + item.Id);
                    // The folder is created if needed before it is revealed. Failures are written
                    // to the log and not shown on the card.
                    configBtn.Click += (_, _) =>
                    {
                        SoundRequested?.Invoke(this, "selected");
                        try
                        {
                            LauncherPaths.EnsureDir(resolvedConfigDir);
                            LauncherPaths.RevealInExplorer(resolvedConfigDir);
                        }
                        catch (Exception ex)
                        {
                            LauncherLog.Write("workshop", "Open config dir failed: " + ex.Message);
                        }
                    };
                    actions.Children.Add(configBtn);
                }
            }
        }
        else if (state == WorkshopInstallState.RepoExtraOnly)
        {
            actions.Children.Add(new Border
            {
                Background = _accentSoftBrush,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10, 5, 10, 5),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = T("workshopRepoExtra", "随仓库可选组件部署"),
                    FontSize = 12,
                    Foreground = _mutedBrush,
                },
            });

            // The item is deployed as part of a repository, so the button hands the first target
            // repository, or null when there is none, to the host's repository picker.
            var preferredRepo = item.TargetRepos.FirstOrDefault();
            var openRepoBtn = CreateActionButton(T("workshopOpenRepo", "选择适配仓库"), true, !busy, "WorkshopOpenRepo_" + item.Id);
            openRepoBtn.Click += (_, _) =>
            {
                SoundRequested?.Invoke(this, "selected");
                OpenRepositoryPickerRequested?.Invoke(preferredRepo);
            };
            actions.Children.Add(openRepoBtn);
        }
        else if (state is WorkshopInstallState.NotInstalled or WorkshopInstallState.UpdateAvailable)
        {
            // Update and install share the same handler. Only UpdateAvailable also offers
            // uninstall.
            var installLabel = state == WorkshopInstallState.UpdateAvailable
                ? T("workshopUpdate", "更新")
                : T("workshopInstall", "安装");
            var installBtn = CreateActionButton(installLabel, true, !busy, "WorkshopInstall_" + item.Kind + "_" + item.Id);
            installBtn.Click += (_, _) => _ = InstallItemAsync(item);
            actions.Children.Add(installBtn);

            if (state == WorkshopInstallState.UpdateAvailable)
            {
                var uninstallBtn = CreateActionButton(T("workshopUninstall", "卸载"), false, !busy, "WorkshopUninstall_" + item.Kind + "_" + item.Id);
                uninstallBtn.Click += (_, _) => UninstallItem(item);
                actions.Children.Add(uninstallBtn);
            }
        }
        else if (state == WorkshopInstallState.Installed)
        {
            if (string.Equals(item.Kind, "theme", StringComparison.OrdinalIgnoreCase))
            {
                // For the theme that is already active, the button is non-primary and disabled, so
                // it cannot re-apply the same theme.
                var active = string.Equals(_activeThemeId, item.Id, StringComparison.OrdinalIgnoreCase);
                var applyBtn = CreateActionButton(
                    active ? T("workshopActiveTheme", "当前主题") : T("workshopApplyTheme", "立即应用"),
                    !active,
                    !busy && !active,
                    "WorkshopApplyTheme_" + item.Id);
                applyBtn.Click += (_, _) =>
                {
                    SoundRequested?.Invoke(this, "selected");
                    ThemeSetActiveRequested?.Invoke(item.Id);
                };
                actions.Children.Add(applyBtn);
            }
            else
            {
                var openBtn = CreateActionButton(T("workshopOpenFolder", "打开目录"), false, !busy, "WorkshopOpen_" + item.Kind + "_" + item.Id);
                openBtn.Click += (_, _) =>
                {
                    SoundRequested?.Invoke(this, "selected");
                    // The record is looked up when the button is clicked, not when the card is
                    // built, and the folder is revealed only if it still exists. Otherwise the
                    // click does nothing beyond the sound.
                    var installedRecord = _installedRecords.FirstOrDefault(r =>
                        string.Equals(r.Kind, item.Kind, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(r.Id, item.Id, StringComparison.OrdinalIgnoreCase));
                    if (installedRecord is not null && Directory.Exists(installedRecord.InstalledPath))
                    {
                        LauncherPaths.RevealInExplorer(installedRecord.InstalledPath);
                    }
                };
                actions.Children.Add(openBtn);
            }

            var uninstallBtn = CreateActionButton(T("workshopUninstall", "卸载"), false, !busy, "WorkshopUninstall_" + item.Kind + "_" + item.Id);
            uninstallBtn.Click += (_, _) => UninstallItem(item);
            actions.Children.Add(uninstallBtn);
        }

        if (!string.IsNullOrWhiteSpace(item.SourceUrl))
        {
            // Passed enabled = true, so the source link stays usable while the row is busy.
            var sourceBtn = CreateActionButton(T("workshopSource", "源码/详情"), false, true, "WorkshopSource_" + item.Kind + "_" + item.Id);
            sourceBtn.Click += (_, _) =>
            {
                SoundRequested?.Invoke(this, "selected");
                LauncherPaths.OpenExternal(item.SourceUrl!);
            };
            actions.Children.Add(sourceBtn);
        }

        stack.Children.Add(actions);

        card.Child = stack;
        return card;
    }

    /// <summary>
    /// Every button made here is tracked and announced to the host for focus handling, and it is
    /// withdrawn again on the next RenderList. Primary buttons use the accent colours; others are
    /// transparent with the line border.
    /// </summary>
    private Button CreateActionButton(string label, bool primary, bool enabled, string automationId)
    {
        var button = new Button
        {
            Content = label,
            IsEnabled = enabled,
            MinHeight = 30,
            Padding = new Thickness(12, 4, 12, 4),
            Background = primary ? _accentSoftBrush : new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0)),
            BorderBrush = primary ? _accentBrush : _lineBrush,
            BorderThickness = new Thickness(1),
            Foreground = primary ? _accentBrush : _textBrush,
            FontSize = 12,
        };

        AutomationProperties.SetAutomationId(button, automationId);
        AutomationProperties.SetName(button, label);
        _dynamicButtons.Add(button);
        FocusButtonCreated?.Invoke(button);
        return button;
    }

    /// <summary>
    /// Installs, updates and removes a mod across repositories through a picker dialog. Missing
    /// dependencies are installed first, then one sync call applies both the install targets and
    /// the removals.
    /// </summary>
    private async Task ManageModAsync(WorkshopItem item)
    {
        SoundRequested?.Invoke(this, "selected");
        var key = ItemKey(item.Kind, item.Id);
        // A row with no saved state gets a new object. It is stored in _states only once the work
        // begins, so cancelling a dialog leaves nothing behind.
        if (!_states.TryGetValue(key, out var state))
        {
            state = new RowState();
        }

        // Busy rows ignore repeat clicks, and without a XamlRoot the dialogs cannot be shown.
        if (state.Busy || XamlRoot is null)
        {
            return;
        }

        // Local state is reloaded before the dialog so it lists the current records and deployed
        // builds.
        ReloadLocalState();
        var targets = LauncherWorkshopStore.LoadDeployedBuilds();
        var inspection = LauncherWorkshopStore.InspectModInstalls(item, _installedRecords);
        var dialogTheme = WorkshopModDialogs.BuildDialogTheme(
            _cardBrush, _lineBrush, _textBrush, _mutedBrush, _accentBrush);
        var title = inspection.InstalledRepoCount > 0
            ? string.Format(
                CultureInfo.CurrentCulture,
                T("workshopModManageDialogTitle", "管理「{0}」安装"),
                item.LocalizedTitle(_language))
            : string.Format(
                CultureInfo.CurrentCulture,
                T("workshopModInstallDialogTitle", "安装「{0}」"),
                item.LocalizedTitle(_language));
        var intro = inspection.InstalledRepoCount > 0
            ? T("workshopModManageDialogIntro", "勾选新仓库以安装或更新，取消勾选已安装仓库以卸载。")
            : T("workshopModInstallDialogIntro", "选择要安装此 Mod 的已部署仓库（安装包只下载一次并自动校验）：");

        // The backup notice is shown only for a first install (no repositories yet) of an item
        // that asks for it.
        var backupNotice = inspection.InstalledRepoCount == 0
            && item.BackupNotice
            ? item.LocalizedBackupNotice(_language, T("workshopBackupNoticeDefault", "提示：修改器或存档类 Mod 可能修改游戏进度，建议先在「存档」页备份存档。"))
            : null;

        // The dialog returns the confirm flag, the builds to install into, the records to remove,
        // and whether the user chose to go to the repository picker instead.
        var selection = await WorkshopModDialogs.ShowRepoPickerDialogAsync(
            XamlRoot,
            dialogTheme,
            title,
            intro,
            targets,
            item.TargetRepos,
            inspection.ActiveRecords,
            item.Version,
            item.InstallLayout,
            backupNotice,
            T,
            path => SoundRequested?.Invoke(this, path)).ConfigureAwait(true);

        if (selection.GoToRepoPicker)
        {
            OpenRepositoryPickerRequested?.Invoke(item.TargetRepos.FirstOrDefault());
            return;
        }

        // A cancelled dialog, or one confirmed with nothing selected, ends here without marking
        // the row busy.
        if (!selection.Confirmed || (selection.InstallTargets.Count == 0 && selection.RemoveRecords.Count == 0))
        {
            return;
        }

        IReadOnlyList<WorkshopItem> pendingDeps = Array.Empty<WorkshopItem>();
        // Dependencies are checked only when something is being installed; a pure removal skips
        // them.
        if (selection.InstallTargets.Count > 0 && item.EffectiveDependencies.Count > 0)
        {
            // What counts as installed depends on the chosen targets, so a mod dependency present
            // in only some of them is still treated as missing.
            var installedIds = ComputeInstalledExtensionIdsForTargets(selection.InstallTargets);
            var plan = LauncherWorkshopCatalogParser.ResolveDependencies(item, _items, installedIds);
            if (plan.MissingDependencies.Count > 0 || plan.UnresolvedDependencyIds.Count > 0)
            {
                var proceed = await WorkshopModDialogs.ShowDependencyConfirmDialogAsync(
                    XamlRoot,
                    dialogTheme,
                    item,
                    plan,
                    _language,
                    T,
                    path => SoundRequested?.Invoke(this, path)).ConfigureAwait(true);

                if (!proceed)
                {
                    return;
                }

                // Only MissingDependencies are installed. Unresolved ids only trigger the confirm
                // dialog, and the user agreed to go on without them.
                pendingDeps = plan.MissingDependencies;
            }
        }

        // The row is reset and marked busy before it is stored and rendered. The tick and pending
        // flag are zeroed so the first progress report of this run is not throttled or blocked.
        state.Busy = true;
        state.IsError = false;
        state.Progress = 0;
        state.ProgressBar = null;
        Interlocked.Exchange(ref state.LastProgressUiTick, 0);
        Interlocked.Exchange(ref state.ProgressDispatchPending, 0);
        state.Message = T("workshopDownloading", "正在下载并校验安装包…");
        _states[key] = state;
        RenderList();

        try
        {
            // Dependencies are installed one by one, in plan order. Any failure sets an error
            // message and returns; the finally block still clears the busy flag.
            foreach (var dep in pendingDeps)
            {
                if (!LauncherWorkshopCatalogParser.IsAllowedPackageUrl(dep.PackageUrl, out _))
                {
                    state.IsError = true;
                    state.Message = string.Format(
                        CultureInfo.CurrentCulture,
                        T("workshopDepFailed", "前置依赖「{0}」安装失败：{1}"),
                        dep.LocalizedTitle(_language),
                        T("workshopRepoExtra", "随仓库可选组件部署"));
                    return;
                }

                if (string.Equals(dep.Kind, "plugin", StringComparison.OrdinalIgnoreCase))
                {
                    // Recomputed for each plugin, because an earlier dependency in this loop may
                    // already have installed it.
                    var installedIds = ComputeInstalledExtensionIdsForTargets(selection.InstallTargets);
                    if (installedIds.Contains(dep.Id))
                    {
                        continue;
                    }

                    state.Message = string.Format(
                        CultureInfo.CurrentCulture,
                        T("workshopDepInstalling", "正在安装前置依赖「{0}」…"),
                        dep.LocalizedTitle(_language));
                    RenderList();

                    // The progress handler below throttles and marshals in the same way as
                    // ReportRowProgress, for this dependency's download.
                    var depResult = await LauncherWorkshopStore.InstallOrUpdateExtensionAsync(
                        dep,
                        null,
                        new InlineProgress<double>(p =>
                        {
                            var clampedProgress = Math.Clamp(p, 0, 1);
                            state.Progress = clampedProgress;

                            var now = Environment.TickCount64;
                            var finalReport = clampedProgress >= 1;
                            var previousTick = Interlocked.Read(ref state.LastProgressUiTick);
                            if (!finalReport && now - previousTick < ProgressUpdateIntervalMs)
                            {
                                return;
                            }

                            if (!finalReport)
                            {
                                if (Interlocked.CompareExchange(ref state.LastProgressUiTick, now, previousTick) != previousTick)
                                {
                                    return;
                                }
                            }
                            else
                            {
                                Interlocked.Exchange(ref state.LastProgressUiTick, now);
                            }

                            if (Interlocked.Exchange(ref state.ProgressDispatchPending, 1) != 0)
                            {
                                return;
                            }

                            if (!DispatcherQueue.TryEnqueue(() =>
                            {
                                Interlocked.Exchange(ref state.ProgressDispatchPending, 0);
                                if (!state.Busy)
                                {
                                    return;
                                }

                                var bar = state.ProgressBar;
                                if (bar is null)
                                {
                                    return;
                                }

                                var value = state.Progress;
                                var indeterminate = value <= 0;
                                if (bar.IsIndeterminate != indeterminate)
                                {
                                    bar.IsIndeterminate = indeterminate;
                                }

                                if (!indeterminate)
                                {
                                    bar.Value = Math.Clamp(value * 100, 0, 100);
                                }
                            }))
                            {
                                Interlocked.Exchange(ref state.ProgressDispatchPending, 0);
                            }
                        }),
                        _lifetime,
                        language: _language).ConfigureAwait(true);

                    if (!depResult.Ok)
                    {
                        state.IsError = true;
                        state.Message = string.Format(
                            CultureInfo.CurrentCulture,
                            T("workshopDepFailed", "前置依赖「{0}」安装失败：{1}"),
                            dep.LocalizedTitle(_language),
                            depResult.Message);
                        return;
                    }

                    LauncherWorkshopClient.ReportDownloadAsync(dep.Id, "plugin");

                    // A newly installed plugin is loaded enabled and announced before local state
                    // is reloaded for the next dependency.
                    if (_pluginHost is not null)
                    {
                        _pluginHost.ScanForNew(initiallyDisabled: false);
                        PluginsChanged?.Invoke(this, EventArgs.Empty);
                    }

                    ReloadLocalState();
                }
                else if (string.Equals(dep.Kind, "theme", StringComparison.OrdinalIgnoreCase))
                {
                    // Theme dependencies are skipped when any version of the pack is already
                    // installed; no version comparison is made.
                    if (_installedThemeIds.Contains(dep.Id))
                    {
                        continue;
                    }

                    if (_themeStore is null || _themeClient is null || dep.ThemeEntry is null)
                    {
                        state.IsError = true;
                        state.Message = string.Format(
                            CultureInfo.CurrentCulture,
                            T("workshopDepFailed", "前置依赖「{0}」安装失败：{1}"),
                            dep.LocalizedTitle(_language),
                            T("workshopThemeUnavailable", "主题包商店暂不可用。"));
                        return;
                    }

                    state.Message = string.Format(
                        CultureInfo.CurrentCulture,
                        T("workshopDepInstalling", "正在安装前置依赖「{0}」…"),
                        dep.LocalizedTitle(_language));
                    RenderList();

                    var cacheDir = LauncherPaths.EnsureDir(Path.Combine(LauncherPaths.CacheDir, "theme-packs"));
                    var downloadProgress = new InlineProgress<LauncherThemeDownloadProgress>(p =>
                    {
                        // Download progress is capped at 0.95 so the bar does not show done while
                        // the archive is still being installed. For example, 50 of 200 bytes gives
                        // 0.25, 200 of 200 gives 0.95, and an unknown total gives 0
                        // (indeterminate).
                        var fraction = p.Total > 0
                            ? Math.Clamp((double)p.Received / p.Total, 0, 0.95)
                            : 0d;
                        ReportRowProgress(state, fraction);
                    });

                    var archivePath = await _themeClient.DownloadAsync(
                        dep.ThemeEntry,
                        cacheDir,
                        downloadProgress,
                        _lifetime).ConfigureAwait(true);

                    try
                    {
                        await _themeStore.InstallArchiveAsync(archivePath, _lifetime).ConfigureAwait(true);
                        _themeRecords?.Record(
                            dep.ThemeEntry.Id,
                            dep.ThemeEntry.Version,
                            DateTimeOffset.UtcNow);
                    }
                    finally
                    {
                        // The downloaded archive is deleted whether the install succeeded or not.
                        // A failed delete is ignored, so it does not hide the install result.
                        try
                        {
                            if (File.Exists(archivePath))
                            {
                                File.Delete(archivePath);
                            }
                        }
                        catch
                        {
                        }
                    }

                    LauncherWorkshopClient.ReportDownloadAsync(dep.Id, "theme");
                    ReloadLocalState();
                    ThemePackInstalled?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    // A mod dependency is installed only into chosen targets that have no record
                    // of it present on disk for that build. If every target has one, it is
                    // skipped.
                    var targetsToInstall = selection.InstallTargets
                        .Where(target => !_installedRecords.Any(r =>
                            string.Equals(r.Id, dep.Id, StringComparison.OrdinalIgnoreCase)
                            && LauncherWorkshopStore.MatchesTargetBuild(r, target)
                            && LauncherWorkshopStore.IsRecordPresentOnDisk(r)))
                        .ToList();
                    if (targetsToInstall.Count == 0)
                    {
                        continue;
                    }

                    state.Message = string.Format(
                        CultureInfo.CurrentCulture,
                        T("workshopDepInstalling", "正在安装前置依赖「{0}」…"),
                        dep.LocalizedTitle(_language));
                    RenderList();

                    // No records are removed for a dependency; the empty list makes this an
                    // install-only sync.
                    var depModResult = await LauncherWorkshopStore.SyncModAcrossReposAsync(
                        dep,
                        targetsToInstall,
                        Array.Empty<WorkshopInstalledRecord>(),
                        new InlineProgress<double>(p =>
                        {
                            var clampedProgress = Math.Clamp(p, 0, 1);
                            state.Progress = clampedProgress;

                            var now = Environment.TickCount64;
                            var finalReport = clampedProgress >= 1;
                            var previousTick = Interlocked.Read(ref state.LastProgressUiTick);
                            if (!finalReport && now - previousTick < ProgressUpdateIntervalMs)
                            {
                                return;
                            }

                            if (!finalReport)
                            {
                                if (Interlocked.CompareExchange(ref state.LastProgressUiTick, now, previousTick) != previousTick)
                                {
                                    return;
                                }
                            }
                            else
                            {
                                Interlocked.Exchange(ref state.LastProgressUiTick, now);
                            }

                            if (Interlocked.Exchange(ref state.ProgressDispatchPending, 1) != 0)
                            {
                                return;
                            }

                            if (!DispatcherQueue.TryEnqueue(() =>
                            {
                                Interlocked.Exchange(ref state.ProgressDispatchPending, 0);
                                if (!state.Busy)
                                {
                                    return;
                                }

                                var bar = state.ProgressBar;
                                if (bar is null)
                                {
                                    return;
                                }

                                var value = state.Progress;
                                var indeterminate = value <= 0;
                                if (bar.IsIndeterminate != indeterminate)
                                {
                                    bar.IsIndeterminate = indeterminate;
                                }

                                if (!indeterminate)
                                {
                                    bar.Value = Math.Clamp(value * 100, 0, 100);
                                }
                            }))
                            {
                                Interlocked.Exchange(ref state.ProgressDispatchPending, 0);
                            }
                        }),
                        _lifetime,
                        language: _language).ConfigureAwait(true);

                    if (depModResult.InstalledCount > 0)
                    {
                        LauncherWorkshopClient.ReportDownloadAsync(dep.Id, dep.Kind);
                    }

                    // Local state is reloaded before the result is checked, because a partial
                    // failure may still have installed into some repositories.
                    ReloadLocalState();

                    if (!depModResult.Ok)
                    {
                        state.IsError = true;
                        state.Message = string.Format(
                            CultureInfo.CurrentCulture,
                            T("workshopDepFailed", "前置依赖「{0}」安装失败：{1}"),
                            dep.LocalizedTitle(_language),
                            depModResult.Summary);
                        // Raised on failure as well, since some repositories may already have
                        // changed.
                        ModsChanged?.Invoke(this, EventArgs.Empty);
                        return;
                    }
                }
            }

            // The same throttled handler as ReportRowProgress, used here for the main mod sync.
            var progressLabel = new InlineProgress<double>(p =>
            {
                var clampedProgress = Math.Clamp(p, 0, 1);
                state.Progress = clampedProgress;

                var now = Environment.TickCount64;
                var finalReport = clampedProgress >= 1;
                var previousTick = Interlocked.Read(ref state.LastProgressUiTick);
                if (!finalReport && now - previousTick < ProgressUpdateIntervalMs)
                {
                    return;
                }

                if (!finalReport)
                {
                    if (Interlocked.CompareExchange(ref state.LastProgressUiTick, now, previousTick) != previousTick)
                    {
                        return;
                    }
                }
                else
                {
                    Interlocked.Exchange(ref state.LastProgressUiTick, now);
                }

                if (Interlocked.Exchange(ref state.ProgressDispatchPending, 1) != 0)
                {
                    return;
                }

                if (!DispatcherQueue.TryEnqueue(() =>
                {
                    Interlocked.Exchange(ref state.ProgressDispatchPending, 0);

                    if (!state.Busy)
                    {
                        return;
                    }

                    var bar = state.ProgressBar;
                    if (bar is null)
                    {
                        return;
                    }

                    var value = state.Progress;
                    var indeterminate = value <= 0;
                    if (bar.IsIndeterminate != indeterminate)
                    {
                        bar.IsIndeterminate = indeterminate;
                    }

                    if (!indeterminate)
                    {
                        bar.Value = Math.Clamp(value * 100, 0, 100);
                    }
                }))
                {
                    Interlocked.Exchange(ref state.ProgressDispatchPending, 0);
                }
            });

            ModBatchOperationResult result;

            state.Message = T("workshopDownloading", "正在下载并校验安装包…");
            RenderList();

            result = await LauncherWorkshopStore.SyncModAcrossReposAsync(
                item,
                selection.InstallTargets,
                selection.RemoveRecords,
                progressLabel,
                _lifetime,
                language: _language)
                .ConfigureAwait(true);

            // The summary from the sync call becomes the row message. When the result asks for it,
            // the localized backup notice is added on a new line.
            state.IsError = !result.Ok;
            var summary = result.Summary;
            if (result.ShowBackupNotice)
            {
                var notice = item.LocalizedBackupNotice(_language, T("workshopBackupNoticeDefault", "提示：修改器或存档类 Mod 可能修改游戏进度，建议先在「存档」页备份存档。"));
                if (!string.IsNullOrWhiteSpace(notice))
                {
                    summary = summary + "\n" + notice;
                }
            }
            state.Message = summary;

            // A download is reported only when at least one repository actually received an
            // install, not for removal-only runs.
            if (result.InstalledCount > 0)
            {
                LauncherWorkshopClient.ReportDownloadAsync(item.Id, item.Kind);
            }

            ReloadLocalState();
            ModsChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
            // A cancellation clears the message and leaves IsError as it was set earlier in this
            // run.
            state.Message = string.Empty;
        }
        catch (Exception ex)
        {
            state.IsError = true;
            state.Message = ex.Message;
        }
        finally
        {
            // Busy is cleared and the bar reference dropped before the final render, so the card
            // shows the result message without a progress bar.
            state.Busy = false;
            state.ProgressBar = null;
            RenderList();
        }
    }

    /// <summary>
    /// Builds the set of ids that count as installed for a dependency check: every plugin the host
    /// knows (built-in or not), plugin records whose folder still exists, installed theme packs,
    /// and mods present in every chosen target.
    /// </summary>
    private HashSet<string> ComputeInstalledExtensionIdsForTargets(
        IReadOnlyList<ModTargetBuild> targets)
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (_pluginHost is not null)
        {
            foreach (var plugin in _pluginHost.Plugins)
            {
                if (!string.IsNullOrWhiteSpace(plugin.Manifest.Id))
                {
                    ids.Add(plugin.Manifest.Id);
                }
            }
        }

        foreach (var record in _installedRecords)
        {
            if (string.Equals(record.Kind, "plugin", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(record.InstalledPath)
                && Directory.Exists(record.InstalledPath))
            {
                ids.Add(record.Id);
            }
        }

        foreach (var themeId in _installedThemeIds)
        {
            ids.Add(themeId);
        }

        // Without targets no mod can be present in all of them, so mods are not added.
        if (targets.Count == 0)
        {
            return ids;
        }

        // Only mod records present on disk count. A mod id is added only if each target has a
        // matching record. For example, with targets A and B and mod X installed only into A, X is
        // not added.
        var activeMods = _installedRecords
            .Where(r => string.Equals(r.Kind, "mod", StringComparison.OrdinalIgnoreCase)
                && LauncherWorkshopStore.IsRecordPresentOnDisk(r))
            .ToList();

        foreach (var id in activeMods.Select(r => r.Id).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (targets.All(target => activeMods.Any(r =>
                string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase)
                && LauncherWorkshopStore.MatchesTargetBuild(r, target))))
            {
                ids.Add(id);
            }
        }

        return ids;
    }

    /// <summary>
    /// Installs or updates a single plugin, theme or other non-mod extension, using the same busy,
    /// progress and message flow as ManageModAsync.
    /// </summary>
    private async Task InstallItemAsync(WorkshopItem item)
    {
        SoundRequested?.Invoke(this, "selected");
        var key = ItemKey(item.Kind, item.Id);
        if (!_states.TryGetValue(key, out var state))
        {
            state = new RowState();
        }

        // A busy row ignores the click. The buttons are disabled while busy anyway, but a click
        // can still arrive before the re-render.
        if (state.Busy)
        {
            return;
        }

        state.Busy = true;
        state.IsError = false;
        state.Progress = 0;
        state.ProgressBar = null;
        Interlocked.Exchange(ref state.LastProgressUiTick, 0);
        Interlocked.Exchange(ref state.ProgressDispatchPending, 0);
        state.Message = T("workshopDownloading", "正在下载并校验安装包…");
        _states[key] = state;
        RenderList();

        try
        {
            WorkshopOperationResult result;
            // The same throttled handler as ReportRowProgress, captured over this row's state and
            // used for extension installs.
            void OnExtensionProgress(double p)
            {
                var clampedProgress = Math.Clamp(p, 0, 1);
                state.Progress = clampedProgress;

                var now = Environment.TickCount64;
                var finalReport = clampedProgress >= 1;
                var previousTick = Interlocked.Read(ref state.LastProgressUiTick);
                if (!finalReport && now - previousTick < ProgressUpdateIntervalMs)
                {
                    return;
                }

                if (!finalReport)
                {
                    if (Interlocked.CompareExchange(ref state.LastProgressUiTick, now, previousTick) != previousTick)
                    {
                        return;
                    }
                }
                else
                {
                    Interlocked.Exchange(ref state.LastProgressUiTick, now);
                }

                if (Interlocked.Exchange(ref state.ProgressDispatchPending, 1) != 0)
                {
                    return;
                }

                if (!DispatcherQueue.TryEnqueue(() =>
                {
                    Interlocked.Exchange(ref state.ProgressDispatchPending, 0);

                    if (!state.Busy)
                    {
                        return;
                    }

                    var bar = state.ProgressBar;
                    if (bar is null)
                    {
                        return;
                    }

                    var value = state.Progress;
                    var indeterminate = value <= 0;
                    if (bar.IsIndeterminate != indeterminate)
                    {
                        bar.IsIndeterminate = indeterminate;
                    }

                    if (!indeterminate)
                    {
                        bar.Value = Math.Clamp(value * 100, 0, 100);
                    }
                }))
                {
                    Interlocked.Exchange(ref state.ProgressDispatchPending, 0);
                }
            }

            if (string.Equals(item.Kind, "theme", StringComparison.OrdinalIgnoreCase))
            {
                // Theme installs need the store, the catalog client and the catalog entry. If any
                // is missing, the row shows the unavailable message and the finally block clears
                // busy.
                if (_themeStore is null || _themeClient is null || item.ThemeEntry is null)
                {
                    state.IsError = true;
                    state.Message = T("workshopThemeUnavailable", "主题包商店暂不可用。");
                    return;
                }

                var cacheDir = LauncherPaths.EnsureDir(Path.Combine(LauncherPaths.CacheDir, "theme-packs"));
                var downloadProgress = new InlineProgress<LauncherThemeDownloadProgress>(p =>
                {
                    // Capped at 0.95 as for theme dependencies. The bar only reaches full when
                    // Progress is set to 1 after the install.
                    var fraction = p.Total > 0
                        ? Math.Clamp((double)p.Received / p.Total, 0, 0.95)
                        : 0d;
                    ReportRowProgress(state, fraction);
                });

                var archivePath = await _themeClient.DownloadAsync(
                    item.ThemeEntry,
                    cacheDir,
                    downloadProgress,
                    _lifetime).ConfigureAwait(true);

                // An existing copy is uninstalled before the new archive goes in. The flag tells
                // the catch filter that the old copy is already gone if the install then fails.
                var removed = false;
                try
                {
                    if (_installedThemeIds.Contains(item.Id))
                    {
                        _themeStore.Uninstall(item.Id);
                        removed = true;
                    }

                    await _themeStore.InstallArchiveAsync(archivePath, _lifetime).ConfigureAwait(true);
                    _themeRecords?.Record(
                        item.ThemeEntry.Id,
                        item.ThemeEntry.Version,
                        DateTimeOffset.UtcNow);
                }
                catch when (removed)
                {
                    // The old copy is gone, so the list must stop showing it as installed.
                    ReloadLocalState();
                    ThemePackInstalled?.Invoke(this, EventArgs.Empty);
                    throw;
                }
                finally
                {
                    // The archive is removed on success and failure; errors from the delete are
                    // ignored.
                    try
                    {
                        if (File.Exists(archivePath))
                        {
                            File.Delete(archivePath);
                        }
                    }
                    catch
                    {
                    }
                }

                LauncherWorkshopClient.ReportDownloadAsync(item.Id, "theme");
                // Set directly, not through ReportRowProgress. The finally block then drops the
                // bar and re-renders anyway.
                state.Progress = 1;
                state.Message = T("workshopInstalledOk", "安装完成！");
                ReloadLocalState();
                ThemePackInstalled?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                // Non-theme kinds go through the generic extension installer. Its message is shown
                // whether it succeeded or not.
                result = await LauncherWorkshopStore.InstallOrUpdateExtensionAsync(
                    item,
                    null,
                    new InlineProgress<double>(OnExtensionProgress),
                    _lifetime,
                    language: _language).ConfigureAwait(true);

                state.IsError = !result.Ok;
                state.Message = result.Message;

                if (result.Ok)
                {
                    LauncherWorkshopClient.ReportDownloadAsync(item.Id, item.Kind);
                    // Only plugins need a rescan. New plugins are loaded enabled and announced
                    // before local state is reloaded.
                    if (string.Equals(item.Kind, "plugin", StringComparison.OrdinalIgnoreCase)
                        && _pluginHost is not null)
                    {
                        _pluginHost.ScanForNew(initiallyDisabled: false);
                        PluginsChanged?.Invoke(this, EventArgs.Empty);
                    }

                    ReloadLocalState();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // A cancellation clears the message without marking an error.
            state.Message = string.Empty;
        }
        catch (Exception ex)
        {
            state.IsError = true;
            state.Message = ex.Message;
        }
        finally
        {
            state.Busy = false;
            state.ProgressBar = null;
            RenderList();
        }
    }

    /// <summary>
    /// Throttles progress for one row and sends it to the UI thread. The newest fraction is always
    /// stored, but at most one bar update is queued at a time and non-final updates come at least
    /// ProgressUpdateIntervalMs apart. The queued callback reads Progress when it runs, so a
    /// dropped report still shows if it is the latest value.
    /// </summary>
    private void ReportRowProgress(RowState state, double progress)
    {
        var clampedProgress = Math.Clamp(progress, 0, 1);
        state.Progress = clampedProgress;

        var now = Environment.TickCount64;
        var finalReport = clampedProgress >= 1;
        var previousTick = Interlocked.Read(ref state.LastProgressUiTick);
        // The first report of a run always passes, because the tick was reset to 0. For example,
        // with the last update at 5000, a report at 5040 is dropped and one at 5060 goes through.
        if (!finalReport && now - previousTick < ProgressUpdateIntervalMs)
        {
            return;
        }

        if (!finalReport)
        {
            // Concurrent reporters race to claim the slot; only the one whose compare-exchange
            // sees the unchanged tick goes on, and the others drop out.
            if (Interlocked.CompareExchange(ref state.LastProgressUiTick, now, previousTick) != previousTick)
            {
                return;
            }
        }
        else
        {
            Interlocked.Exchange(ref state.LastProgressUiTick, now);
        }

        // If an update is already queued, this one is skipped; the queued update will read the
        // newest Progress when it runs.
        if (Interlocked.Exchange(ref state.ProgressDispatchPending, 1) != 0)
        {
            return;
        }

        if (!DispatcherQueue.TryEnqueue(() =>
        {
            // The pending flag is cleared first, so reports that arrive while this runs can queue
            // the next update.
            Interlocked.Exchange(ref state.ProgressDispatchPending, 0);

            // The run may have ended, or the card may have been rebuilt without a bar, before this
            // callback runs; in either case there is nothing to update.
            if (!state.Busy)
            {
                return;
            }

            var bar = state.ProgressBar;
            if (bar is null)
            {
                return;
            }

            var value = state.Progress;
            // Zero or less shows an indeterminate bar. The property is written only when it
            // changes. The value is set only in determinate mode, for example 0.37 becomes 37.
            var indeterminate = value <= 0;
            if (bar.IsIndeterminate != indeterminate)
            {
                bar.IsIndeterminate = indeterminate;
            }

            if (!indeterminate)
            {
                bar.Value = Math.Clamp(value * 100, 0, 100);
            }
        }))
        {
            // If queueing failed, the flag is cleared again so later reports are not blocked
            // forever.
            Interlocked.Exchange(ref state.ProgressDispatchPending, 0);
        }
    }

    /// <summary>
    /// Removes an installed theme, plugin or other extension synchronously, then records the
    /// outcome as the row message. Exceptions become an error message, and the list is rendered in
    /// every case.
    /// </summary>
    private void UninstallItem(WorkshopItem item)
    {
        SoundRequested?.Invoke(this, "selected");
        var key = ItemKey(item.Kind, item.Id);
        // The row state is stored at once, so the result message survives the re-render.
        var state = _states.TryGetValue(key, out var existing) ? existing : new RowState();
        _states[key] = state;

        try
        {
            if (string.Equals(item.Kind, "theme", StringComparison.OrdinalIgnoreCase))
            {
                if (_themeStore is not null)
                {
                    _themeStore.Uninstall(item.Id);
                    // Theme install records are pruned to the packs still installed, which drops
                    // the record of the one just removed. When no theme store exists, nothing
                    // happens and the card is only re-rendered.
                    _themeRecords?.Prune(_themeStore.LoadInstalled().Select(p => p.Id));
                    state.IsError = false;
                    state.Message = T("workshopUninstalledOk", "已卸载。");
                    ReloadLocalState();
                    ThemePackInstalled?.Invoke(this, EventArgs.Empty);
                }
            }
            else
            {
                if (string.Equals(item.Kind, "plugin", StringComparison.OrdinalIgnoreCase) && _pluginHost is not null)
                {
                    // The registry entry is removed even when the host reports failure. The host's
                    // message is shown as it is.
                    var (ok, message) = _pluginHost.Remove(item.Id);
                    LauncherWorkshopRegistry.Default().Remove("plugin", item.Id);
                    state.IsError = !ok;
                    state.Message = message;
                    PluginsChanged?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    // Other kinds, and plugins when no host is attached, are removed through the
                    // workshop store.
                    var result = LauncherWorkshopStore.UninstallExtension(item.Kind, item.Id);
                    state.IsError = !result.Ok;
                    state.Message = result.Message;
                }

                ReloadLocalState();
            }
        }
        catch (Exception ex)
        {
            state.IsError = true;
            state.Message = ex.Message;
        }

        RenderList();
    }

    private string KindLabel(string kind)
    {
        // Known kinds get their localized filter label; any other kind is shown as it is in the
        // catalog.
        return kind.ToLowerInvariant() switch
        {
            "plugin" => T("workshopFilterPlugin", "插件"),
            "mod" => T("workshopFilterMod", "Mod"),
            "theme" => T("workshopFilterTheme", "主题"),
            _ => kind,
        };
    }

    /// <summary>
    /// Binary units with one decimal, formatted in the current culture. For example, 1023 gives
    /// "1023 B", 1536 gives "1.5 KB", and 5242880 gives "5.0 MB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        if (bytes < 1024 * 1024)
        {
            return $"{bytes / 1024.0:F1} KB";
        }

        return $"{bytes / (1024.0 * 1024.0):F1} MB";
    }

    /// <summary>
    /// Per-row operation state shared between the UI thread and progress callbacks. It is stored in
    /// _states and read by BuildCard and the throttled progress updates.
    /// </summary>
    private sealed class RowState
    {
        private double _progress;

        public bool Busy { get; set; }

        public double Progress
        {
            // Written by progress callbacks that may run on the reporting thread and read on the
            // UI thread, hence the volatile access.
            get => Volatile.Read(ref _progress);
            set => Volatile.Write(ref _progress, value);
        }

        public string Message { get; set; } = string.Empty;

        public bool IsError { get; set; }

        /// <summary>
        /// Public fields rather than properties so Interlocked can take them by ref. This one holds
        /// the Environment.TickCount64 of the last update allowed through.
        /// </summary>
        public long LastProgressUiTick;

        /// <summary>
        /// 1 while a bar update is queued on the dispatcher and 0 otherwise; it is swapped
        /// atomically to allow only one queued update.
        /// </summary>
        public int ProgressDispatchPending;

        /// <summary>
        /// The bar of the card currently shown for this row. Each render clears it, and BuildCard
        /// sets it again while the row is busy.
        /// </summary>
        public ProgressBar? ProgressBar { get; set; }
    }

    /// <summary>
    /// Unlike Progress&lt;T&gt;, which posts reports through the captured synchronization context,
    /// this calls the handler directly on whatever thread reports. That is why the handlers do
    /// their own throttling and marshal to the DispatcherQueue.
    /// </summary>
    private sealed class InlineProgress<T> : IProgress<T>
    {
        private readonly Action<T> _onReport;

        public InlineProgress(Action<T> onReport)
        {
            _onReport = onReport;
        }

        public void Report(T value) => _onReport(value);
    }
}
