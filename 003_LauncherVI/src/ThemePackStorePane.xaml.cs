/*
 * Settings page that fetches a theme pack catalog, draws one card per entry, downloads and
 * installs one pack at a time with progress and cancel, and lets the user pick an installed pack
 * as active. Initialize supplies the store, lifetime token and catalog client, and the first fetch
 * starts once the pane is both initialized and loaded, in either order. Per-pack phase, progress
 * and messages live in _states and survive Render, which rebuilds every card from scratch, while
 * _rows points at the latest cards' progress controls so progress reports can update them without
 * a rebuild. The host learns results through PackInstalled and SetActiveRequested, and pushes the
 * installed list back through SetInstalled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using LauncherVI.Engine;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace LauncherVI;

// The 主题包商店 page of the settings dialog：拉取 catalog → 展示包信息 → 下载（带
// 进度、可取消） → 安装 → 设为当前主题。
public sealed partial class ThemePackStorePane : UserControl
{
    /// <summary>
    /// Folder under the launcher cache directory that holds downloaded archives and the install
    /// record file.
    /// </summary>
    private const string ThemePacksDirectoryName = "theme-packs";

    /// <summary>
    /// Default colors used for brushes until ApplyPalette supplies the theme's own.
    /// </summary>
    private static readonly Color FallbackText = Color.FromArgb(255, 243, 245, 251);
    private static readonly Color FallbackMuted = Color.FromArgb(255, 150, 161, 190);
    private static readonly Color FallbackLine = Color.FromArgb(255, 42, 50, 75);
    private static readonly Color FallbackAccent = Color.FromArgb(255, 255, 122, 163);
    private static readonly Color FallbackAccentSoft = Color.FromArgb(255, 47, 29, 44);

    /// <summary>
    /// Per-pack state keyed by catalog id with ordinal comparison; StateOf creates entries on
    /// demand and nothing removes them, so a row's phase and message survive every Render.
    /// </summary>
    private readonly Dictionary<string, RowState> _states = new(StringComparer.Ordinal);
    /// <summary>
    /// Catalog id to the progress controls of the card built by the latest Render; cleared and
    /// refilled on each rebuild so OnProgress only touches cards that are on screen.
    /// </summary>
    private readonly Dictionary<string, PackRow> _rows = new(StringComparer.Ordinal);

    private LauncherThemePackStore? _store;
    private LauncherThemeCatalogClient? _client;
    private LauncherThemeInstallRecords? _records;
    private LauncherThemeCatalog? _catalog;
    /// <summary>
    /// Installed packs as last pushed by SetInstalled; decides the installed, update and set-active
    /// states of each card.
    /// </summary>
    private IReadOnlyList<LauncherThemePack> _installed = Array.Empty<LauncherThemePack>();
    private string? _activeId;
    /// <summary>
    /// Settings lifetime token; each download's token is linked to it.
    /// </summary>
    private CancellationToken _lifetime;
    /// <summary>
    /// Non-null only while InstallAsync is running, which makes it the single-install lock.
    /// </summary>
    private CancellationTokenSource? _downloadCancellation;
    private string? _downloadThemeId;
    /// <summary>
    /// Localization lookup; until ApplyLocalization runs it returns the key itself.
    /// </summary>
    private Func<string, string> _loc = key => key;
    private LauncherText? _text;
    private Brush _textBrush = new SolidColorBrush(FallbackText);
    private Brush _mutedBrush = new SolidColorBrush(FallbackMuted);
    private Brush _lineBrush = new SolidColorBrush(FallbackLine);
    private Brush _accentBrush = new SolidColorBrush(FallbackAccent);
    private Brush _accentSoftBrush = new SolidColorBrush(FallbackAccentSoft);
    /// <summary>
    /// _initialized and _shown together gate the first catalog fetch: whichever of Initialize and
    /// OnLoaded arrives second starts RefreshAsync.
    /// </summary>
    private bool _initialized;
    private bool _shown;
    private bool _catalogLoading;
    private string? _catalogError;
    /// <summary>
    /// Install records read once at the start of each Render, so StatusText compares versions
    /// against a snapshot instead of rereading the file for every row.
    /// </summary>
    private IReadOnlyDictionary<string, RecordedInstall> _recordSnapshot = EmptyRecords;

    /// <summary>
    /// Shared empty map used when no record store exists.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, RecordedInstall> EmptyRecords =
        new Dictionary<string, RecordedInstall>(StringComparer.Ordinal);

    /// <summary>
    /// Loaded and Unloaded only track whether the pane is on screen, which decides when the first
    /// fetch starts.
    /// </summary>
    public ThemePackStorePane()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Raised after InstallAsync installed a pack or removed its older copy, so the host can reload
    /// its installed list.
    /// </summary>
    internal event Action? PackInstalled;
    /// <summary>
    /// Carries the catalog id of the clicked pack; the pane does not change _activeId itself and
    /// waits for the host to call SetInstalled.
    /// </summary>
    internal event Action<string>? SetActiveRequested;

    internal static string RecordPath =>
        Path.Combine(DownloadDirectory, "installed.json");

    private static string DownloadDirectory =>
        Path.Combine(LauncherPaths.CacheDir, ThemePacksDirectoryName);

    /// <summary>
    /// Must run before any fetch or install; until then RefreshAsync returns at once and Refresh
    /// stays disabled.
    /// </summary>
    internal void Initialize(
        LauncherThemePackStore store,
        CancellationToken lifetime,
        string? catalogUrl = null)
    {
        _store = store;
        _lifetime = lifetime;
        // If building the client or the record store throws one of the listed exceptions, the
        // client stays null, the message shows in the error panel and Refresh stays disabled.
        try
        {
            _client = new LauncherThemeCatalogClient(
                LauncherHttpAccess.Client,
                catalogUrl);
            _records = new LauncherThemeInstallRecords(RecordPath);
        }
        catch (Exception error) when (error is ArgumentException
            or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            _client = null;
            _catalogError = error.Message;
        }

        // Header and rows are redrawn even after a failed setup so the error panel becomes
        // visible.
        _initialized = true;
        UpdateHeader();
        Render();
        // If the pane is already loaded, OnLoaded ran earlier and skipped the fetch because
        // _initialized was false, so it starts here.
        if (_shown)
        {
            _ = RefreshAsync();
        }
    }

    internal void ApplyLocalization(LauncherText text)
    {
        // Kept for its Language, which picks each entry's label in BuildRow; rows are rebuilt
        // because they copy strings when built.
        _text = text;
        _loc = text.Get;
        StoreRefreshButton.Content = _loc("themeStoreRefresh");
        StoreRetryButton.Content = _loc("themeStoreRetry");
        StoreHeading.Text = _loc("themeStoreHeading");
        StoreDescription.Text = _loc("themeStoreDescription");
        StoreLoadingText.Text = _loc("themeStoreLoading");
        StoreEmptyText.Text = _loc("themeStoreEmpty");
        // Automation names mirror the visible button text in the new language.
        AutomationProperties.SetName(StoreRefreshButton, StoreRefreshButton.Content?.ToString() ?? string.Empty);
        AutomationProperties.SetName(StoreRetryButton, StoreRetryButton.Content?.ToString() ?? string.Empty);
        UpdateHeader();
        Render();
    }

    internal void ApplyPalette(
        Brush card, Brush line, Brush text, Brush muted, Brush accent, Brush accentSoft)
    {
        // Stored brushes are used by cards built in code; SetBrush copies the same colors into the
        // XAML resources.
        _textBrush = text;
        _mutedBrush = muted;
        _lineBrush = line;
        _accentBrush = accent;
        _accentSoftBrush = accentSoft;
        SetBrush("StoreTextBrush", text);
        SetBrush("StoreMutedBrush", muted);
        SetBrush("StoreLineBrush", line);
        SetBrush("StoreAccentBrush", accent);
        SetBrush("StoreAccentSoftBrush", accentSoft);
        UpdateHeader();
        Render();
    }

    internal void SetInstalled(IReadOnlyList<LauncherThemePack>? packs, string? activeId)
    {
        // Null means nothing installed. Prune drops records for ids that are no longer installed;
        // file errors are ignored so the list still updates.
        _installed = packs ?? Array.Empty<LauncherThemePack>();
        _activeId = activeId;
        if (_records is not null)
        {
            try
            {
                _records.Prune(_installed.Select(pack => pack.Id));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
            }
        }
        Render();
    }

    // Best-effort rebinding of the XAML brushes when the palette changes.
    private void SetBrush(string key, Brush brush)
    {
        // Only solid brushes are copied; the resource's color is changed in place so everything
        // bound to that resource object updates, and other brush types leave the resource
        // unchanged.
        if (Resources[key] is SolidColorBrush target && brush is SolidColorBrush source)
        {
            target.Color = source.Color;
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs args)
    {
        _shown = true;
        // Fetches only when nothing has been loaded yet: an existing catalog, a stored error or a
        // running fetch all skip it, so after a failure a new fetch needs an explicit refresh.
        if (_initialized && _catalog is null && _catalogError is null && !_catalogLoading)
        {
            _ = RefreshAsync();
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs args)
    {
        _shown = false;
    }

    private void Refresh_Click(object sender, RoutedEventArgs args)
    {
        _ = RefreshAsync();
    }

    /// <summary>
    /// _catalogLoading stops overlapping fetches; header and rows are redrawn before the request so
    /// the loading ring appears and old rows vanish.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (!_initialized || _catalogLoading || _client is null)
        {
            return;
        }
        _catalogLoading = true;
        _catalogError = null;
        UpdateHeader();
        Render();
        try
        {
            // A success replaces the catalog; a cancellation caused by the settings lifetime keeps
            // the previous catalog and shows no error.
            _catalog = await _client.FetchAsync(_lifetime);
            _catalogError = null;
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            // The settings window is gone; nothing to show.
        }
        catch (LauncherThemeCatalogException error)
        {
            // A failure clears the catalog, so Render leaves no rows and only the error panel
            // shows.
            _catalog = null;
            _catalogError = error.Message;
        }
        catch (Exception error) when (error is HttpRequestException or IOException
            or InvalidDataException)
        {
            _catalog = null;
            _catalogError = error.Message;
        }
        finally
        {
            // Runs for every outcome, so Refresh becomes enabled again and the header leaves its
            // loading state.
            _catalogLoading = false;
            UpdateHeader();
            Render();
        }
    }

    private void UpdateHeader()
    {
        // Loading, error and empty are mutually exclusive: error only when not loading, empty only
        // when neither loading nor failed and the catalog has zero packs.
        var loading = _catalogLoading;
        StoreLoadingRing.IsActive = loading;
        StoreLoadingPanel.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        StoreRefreshButton.IsEnabled = _initialized && _client is not null && !loading;

        var failed = !loading && _catalogError is not null;
        StoreErrorPanel.Visibility = failed ? Visibility.Visible : Visibility.Collapsed;
        if (failed)
        {
            // Trailing ASCII or ideographic full stops and spaces are trimmed, so a detail of
            // "Timed out." enters the format as "Timed out".
            var detail = (_catalogError ?? string.Empty).TrimEnd('.', '。', ' ');
            StoreErrorText.Text = string.Format(
                CultureInfo.CurrentCulture, _loc("themeStoreFailedFormat"), detail);
        }

        var empty = !loading && !failed && _catalog is not null && _catalog.Packs.Count == 0;
        StoreEmptyText.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Returns the same instance for an id every time, so callers mutate it in place and the change
    /// persists across rebuilds.
    /// </summary>
    private RowState StateOf(string id)
    {
        if (!_states.TryGetValue(id, out var state))
        {
            state = new RowState();
            _states[id] = state;
        }
        return state;
    }

    // Rebuilds the pack rows from the catalog and the current install state.
    private void Render()
    {
        _recordSnapshot = _records?.ReadAll() ?? EmptyRecords;
        StorePacksPanel.Children.Clear();
        _rows.Clear();
        // With no catalog (not yet fetched, or failed) the list stays empty.
        if (_catalog is null)
        {
            return;
        }
        foreach (var entry in _catalog.Packs)
        {
            StorePacksPanel.Children.Add(BuildRow(entry));
        }
    }

    private Border BuildRow(LauncherThemeCatalogEntry entry)
    {
        // A busy row shows only Cancel and its progress; an idle row shows Download and, if
        // installed, Set active.
        var state = StateOf(entry.Id);
        var installed = _installed.Any(pack => pack.Id == entry.Id);
        var busy = state.Phase is RowPhase.Downloading or RowPhase.Installing;

        var card = new Border
        {
            Background = _accentSoftBrush,
            BorderBrush = _lineBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8, 10, 8),
        };
        var stack = new StackPanel { Spacing = 4 };
        card.Child = stack;

        stack.Children.Add(new TextBlock
        {
            Text = entry.DisplayName,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = _textBrush,
            TextWrapping = TextWrapping.Wrap,
        });

        // Second line joins the upper-cased game variant, the formatted size and the version with
        // middle dots.
        var game = entry.GameVariant.ToUpperInvariant();
        stack.Children.Add(new TextBlock
        {
            Text = $"{game} · {LauncherPaths.FormatBytes(entry.SizeBytes)} · {entry.Version}",
            FontSize = 12,
            Foreground = _mutedBrush,
            TextWrapping = TextWrapping.Wrap,
        });

        // Uses "zh-CN" as the label language until ApplyLocalization has run.
        var label = entry.Label(_text?.Language ?? "zh-CN");
        if (!string.IsNullOrWhiteSpace(label))
        {
            stack.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 12,
                Foreground = _mutedBrush,
                TextWrapping = TextWrapping.Wrap,
            });
        }

        // Error messages use the accent brush; all other status text is muted.
        var message = new TextBlock
        {
            Text = StatusText(entry, state),
            FontSize = 12,
            Foreground = state.MessageIsError ? _accentBrush : _mutedBrush,
            TextWrapping = TextWrapping.Wrap,
        };
        stack.Children.Add(message);

        // Progress bar with a status line, hidden while idle.
        var progressPanel = new StackPanel
        {
            Spacing = 2,
            Visibility = Visibility.Collapsed,
        };
        var progress = new ProgressBar { Minimum = 0, Maximum = 100, Height = 4, Foreground = _accentBrush };
        var progressText = new TextBlock
        {
            FontSize = 12,
            Foreground = _mutedBrush,
            TextWrapping = TextWrapping.Wrap,
        };
        progressPanel.Children.Add(progress);
        progressPanel.Children.Add(progressText);
        stack.Children.Add(progressPanel);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 2, 0, 0),
        };
        var download = new Button
        {
            MinHeight = 30,
            Content = _loc("themeStoreDownload"),
        };
        var cancel = new Button
        {
            MinHeight = 30,
            Content = _loc("themeStoreCancel"),
            Visibility = Visibility.Collapsed,
        };
        // Set active appears only for installed packs and is disabled when the pack is already the
        // active one.
        var setActive = new Button
        {
            MinHeight = 30,
            Content = _loc("themeStoreSetActive"),
            Visibility = installed ? Visibility.Visible : Visibility.Collapsed,
            IsEnabled = installed && !string.Equals(_activeId, entry.Id, StringComparison.Ordinal),
        };
        AutomationProperties.SetName(download, entry.DisplayName + " · " + _loc("themeStoreDownload"));
        AutomationProperties.SetName(cancel, entry.DisplayName + " · " + _loc("themeStoreCancel"));
        AutomationProperties.SetName(setActive, entry.DisplayName + " · " + _loc("themeStoreSetActive"));

        // Handlers capture this entry, so each button acts on the pack its card was built for;
        // InstallAsync reports failures through the row's message, not the discarded task.
        download.Click += (_, _) => _ = InstallAsync(entry);
        cancel.Click += (_, _) => CancelDownload(entry.Id);
        setActive.Click += (_, _) => SetActiveRequested?.Invoke(entry.Id);
        // Disabled on a busy row or without a store; another pack's running install leaves it
        // enabled, but InstallAsync then returns without doing anything.
        download.IsEnabled = !busy && _store is not null;

        actions.Children.Add(download);
        actions.Children.Add(cancel);
        actions.Children.Add(setActive);
        stack.Children.Add(actions);

        var row = new PackRow(entry)
        {
            ProgressPanel = progressPanel,
            Progress = progress,
            ProgressText = progressText,
        };
        _rows[entry.Id] = row;
        // A freshly built card starts with its progress panel collapsed, so busy rows restore it
        // from RowState.
        if (busy)
        {
            UpdateProgressUi(row, state);
        }

        if (state.Phase == RowPhase.Downloading)
        {
            cancel.Visibility = Visibility.Visible;
            download.Visibility = Visibility.Collapsed;
            setActive.Visibility = Visibility.Collapsed;
        }
        else if (state.Phase == RowPhase.Installing)
        {
            download.Visibility = Visibility.Collapsed;
            cancel.Visibility = Visibility.Visible;
            setActive.Visibility = Visibility.Collapsed;
        }

        LauncherCornerStyle.Sweep(card);
        return card;
    }

    private string StatusText(LauncherThemeCatalogEntry entry, RowState state)
    {
        if (!string.IsNullOrEmpty(state.Message))
        {
            return state.Message;
        }

        var installed = _installed.Any(pack => pack.Id == entry.Id);
        var installedVersion = _recordSnapshot.TryGetValue(entry.Id, out var record) ? record.Version : null;
        if (state.Phase is RowPhase.Downloading or RowPhase.Installing)
        {
            return string.Empty;
        }
        if (!installed)
        {
            return _loc("themeStoreNotInstalled");
        }
        if (string.Equals(_activeId, entry.Id, StringComparison.Ordinal))
        {
            return _loc("themeStoreActive");
        }
        if (installedVersion is not null
            && !string.Equals(installedVersion, entry.Version, StringComparison.Ordinal))
        {
            return string.Format(
                CultureInfo.CurrentCulture, _loc("themeStoreUpdateFormat"), entry.Version);
        }
        return _loc("themeStoreInstalled");
    }

    private void UpdateProgressUi(PackRow row, RowState state)
    {
        row.ProgressPanel.Visibility = Visibility.Visible;
        // A reported total of zero or less falls back to the catalog size. Example: 3,000 received
        // of 12,000 gives 25 percent; a total of zero shows an empty bar.
        var total = state.Total > 0 ? state.Total : row.Entry.SizeBytes;
        var received = Math.Clamp(state.Received, 0, total);
        row.Progress.Value = total > 0
            ? Math.Clamp(received * 100.0 / total, 0.0, 100.0)
            : 0.0;
        // Format arguments are the percent, then the received and total sizes, formatted by
        // FormatBytes.
        row.ProgressText.Text = state.Phase == RowPhase.Installing
            ? _loc("themeStoreInstalling")
            : string.Format(
                CultureInfo.CurrentCulture,
                _loc("themeStoreProgressFormat"),
                row.Progress.Value,
                LauncherPaths.FormatBytes(received),
                LauncherPaths.FormatBytes(total));
    }

    /// <summary>
    /// Progress&lt;T&gt; posts reports to the context captured when InstallAsync created it;
    /// reports arriving after the phase left Downloading are dropped so they cannot reopen the bar.
    /// </summary>
    private void OnProgress(string id, LauncherThemeDownloadProgress value)
    {
        var state = StateOf(id);
        if (state.Phase != RowPhase.Downloading)
        {
            return;
        }
        state.Received = value.Received;
        state.Total = value.Total;
        if (_rows.TryGetValue(id, out var row))
        {
            UpdateProgressUi(row, state);
        }
    }

    private void CancelDownload(string id)
    {
        // Cancel on any card other than the one that started the running download does nothing.
        if (string.Equals(_downloadThemeId, id, StringComparison.Ordinal))
        {
            _downloadCancellation?.Cancel();
        }
    }

    /// <summary>
    /// Sequence: download with progress, switch to Installing, uninstall an older copy if one
    /// exists, install the archive, record the version, then release the lock and rebuild the rows.
    /// </summary>
    private async Task InstallAsync(LauncherThemeCatalogEntry entry)
    {
        if (_client is null)
        {
            SetMessage(entry.Id, _loc("themeStoreUnavailable"), error: true);
            return;
        }
        var store = _store;
        if (store is null)
        {
            SetMessage(entry.Id, _loc("themeStoreUnavailable"), error: true);
            return;
        }
        // Only one install runs at a time; a second request returns silently.
        if (_downloadCancellation is not null)
        {
            return;
        }

        var state = StateOf(entry.Id);
        state.Phase = RowPhase.Downloading;
        state.Received = 0;
        // Total is preset to the catalog size so the bar has a denominator before the first
        // progress report.
        state.Total = entry.SizeBytes;
        state.Message = null;
        state.MessageIsError = false;
        _downloadThemeId = entry.Id;
        // Linked so both the card's Cancel and the settings lifetime stop the download.
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime);
        _downloadCancellation = cancellation;
        // Rebuild now so the card shows Cancel and its progress bar.
        Render();

        string? downloaded = null;
        var installed = false;
        var removed = false;
        try
        {
            var progress = new Progress<LauncherThemeDownloadProgress>(
                value => OnProgress(entry.Id, value));
            downloaded = await _client.DownloadAsync(
                entry, DownloadDirectory, progress, cancellation.Token);

            // The archive is on disk from here on; if the install fails, the message below names
            // where it was kept.
            state.Phase = RowPhase.Installing;
            Render();

            if (_installed.Any(pack => pack.Id == entry.Id))
            {
                // Updating an installed pack: the catalog pack id is our stable
                // identifier, so replacing it in place keeps the user's active
                // selection pointing at the same pack.
                store.Uninstall(entry.Id);
                removed = true;
            }
            // Once the old pack is gone only the settings lifetime may stop the install.
            var pack = await store.InstallArchiveAsync(downloaded, removed ? _lifetime : cancellation.Token);
            // Written under the installed pack's id, and StatusText looks records up by the
            // catalog id.
            installed = true;
            _records?.Record(pack.Id, entry.Version, DateTimeOffset.UtcNow);
            state.Phase = RowPhase.Idle;
            state.Message = string.Format(
                CultureInfo.CurrentCulture, _loc("themeStoreInstalledFormat"), pack.DisplayName);
            state.MessageIsError = false;
            // The archive is deleted after a successful install and downloaded is nulled, so later
            // failure handling treats the file as gone.
            TryDeleteFile(downloaded);
            downloaded = null;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            SetMessage(entry.Id, _loc("themeStoreCancelled"), error: false);
        }
        catch (LauncherThemeDownloadException error)
        {
            // Network failures and integrity failures get fixed messages (hash and size mismatch
            // share one); other kinds embed the exception message.
            SetMessage(entry.Id, error.Failure switch
            {
                LauncherThemeDownloadFailure.Network => _loc("themeStoreNetworkFailed"),
                LauncherThemeDownloadFailure.HashMismatch
                or LauncherThemeDownloadFailure.SizeMismatch => _loc("themeStoreVerifyFailed"),
                _ => string.Format(
                    CultureInfo.CurrentCulture,
                    _loc("themeStoreInstallFailedFormat"),
                    error.Message),
            }, error: true);
        }
        catch (LauncherThemePackSpaceException)
        {
            SetMessage(entry.Id, _loc("themePackNoSpace"), error: true);
        }
        catch (LauncherThemePackAlreadyInstalledException)
        {
            SetMessage(entry.Id, _loc("themePackInstallConflict"), error: true);
        }
        catch (Exception error) when (IsStoreError(error))
        {
            // Once the archive has been downloaded, say where the kept file is
            // instead of showing a raw error.
            SetMessage(entry.Id, downloaded is null
                ? string.Format(
                    CultureInfo.CurrentCulture,
                    _loc("themeStoreInstallFailedFormat"),
                    Describe(error))
                : string.Format(
                    CultureInfo.CurrentCulture, _loc("themeStoreKeptFileFormat"), downloaded), error: true);
        }
        finally
        {
            // Deletes the archive only when cancellation arrived after the download finished but
            // before the install completed, for example Cancel pressed while Installing, and no
            // older copy of the pack was removed. Failed installs keep the file; see the message above.
            if (cancellation.IsCancellationRequested
                && downloaded is not null
                && !installed
                && !removed)
            {
                TryDeleteFile(downloaded);
            }
            // Clears the lock for every outcome so another download can start.
            _downloadCancellation = null;
            _downloadThemeId = null;
            cancellation.Dispose();
            // Paths that set no message, such as an exception no catch matched, still return the
            // row to Idle before the rebuild.
            if (state.Phase is RowPhase.Downloading or RowPhase.Installing)
            {
                state.Phase = RowPhase.Idle;
            }
            Render();
        }

        // Also raised when the old copy was removed but the new install failed, so the host
        // reloads a list that no longer holds the pack.
        if (installed || removed)
        {
            PackInstalled?.Invoke();
        }
    }

    /// <summary>
    /// Also forces the row Idle; it does not rebuild, and inside InstallAsync the finally block's
    /// Render shows the message.
    /// </summary>
    private void SetMessage(string id, string message, bool error)
    {
        var state = StateOf(id);
        state.Phase = RowPhase.Idle;
        state.Message = message;
        state.MessageIsError = error;
    }

    /// <summary>
    /// Exception types treated as install failures and shown as a row message instead of escaping
    /// InstallAsync.
    /// </summary>
    private static bool IsStoreError(Exception error) =>
        error is LauncherThemePackStoreException or IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException or SecurityException;

    // Maps the store's typed failures onto localized text instead of surfacing a
    // raw exception message.
    private string Describe(Exception error)
    {
        // Checked in order: space, validation (unsupported when its inner exception is
        // NotSupportedException, otherwise invalid), bad data, conflict, access; anything else
        // falls back to the raw message.
        if (error is LauncherThemePackSpaceException)
        {
            return _loc("themePackNoSpace");
        }
        if (error is LauncherThemePackValidationException validation)
        {
            return validation.InnerException is NotSupportedException
                ? _loc("themePackInstallUnsupported")
                : _loc("themePackInstallInvalid");
        }
        if (error is InvalidDataException)
        {
            return _loc("themePackInstallInvalid");
        }
        if (error is LauncherThemePackAlreadyInstalledException)
        {
            return _loc("themePackInstallConflict");
        }
        if (error is UnauthorizedAccessException or SecurityException)
        {
            return _loc("themePackInstallAccessDenied");
        }
        return error.Message;
    }

    /// <summary>
    /// Delete failures are ignored and leave the file in place.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Mutable per-pack state that outlives card rebuilds; Received and Total are byte counts from
    /// the latest progress report.
    /// </summary>
    private sealed class RowState
    {
        internal RowPhase Phase { get; set; }
        internal long Received { get; set; }
        internal long Total { get; set; }
        internal string? Message { get; set; }
        internal bool MessageIsError { get; set; }
    }

    /// <summary>
    /// Progress controls of the card built by the latest Render; BuildRow replaces the default
    /// instances through the init setters.
    /// </summary>
    private sealed class PackRow
    {
        internal PackRow(LauncherThemeCatalogEntry entry)
        {
            Entry = entry;
        }

        internal LauncherThemeCatalogEntry Entry { get; }
        internal StackPanel ProgressPanel { get; init; } = new();
        internal ProgressBar Progress { get; init; } = new();
        internal TextBlock ProgressText { get; init; } = new();
    }

    /// <summary>
    /// Idle is the default value, so new RowState instances start idle.
    /// </summary>
    private enum RowPhase
    {
        Idle,
        Downloading,
        Installing,
    }
}
