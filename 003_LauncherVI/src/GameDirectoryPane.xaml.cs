/*
 * Settings pane for choosing the game directory, the port and shader storage folders, the shader
 * cache mode and the launcher's data folder, plus a scan for candidate game folders. Refresh
 * copies LauncherRuntime.Settings into the controls while _loading is set, then recomputes which
 * controls are enabled, the list of installed ports and the cache size label. Edits are committed
 * on lost focus, Enter or a folder pick: they are checked, saved through LauncherRuntime.Save and
 * followed by a partial or full refresh. Cache size measurement and scanning run on background
 * tasks, and their results return to the UI thread.
 */
using LauncherVI.Engine;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Storage.Pickers;

namespace LauncherVI;

public sealed partial class GameDirectoryPane : UserControl
{
    /// <summary>
    /// Until ApplyLocalization runs, lookups return the key itself, so controls show raw keys
    /// rather than throwing.
    /// </summary>
    private Func<string, string> _loc = key => key;
    /// <summary>
    /// Held so that a later entrance can stop an animation that is still running before it starts a
    /// new one.
    /// </summary>
    private Storyboard? _entranceStoryboard;
    private LauncherText? _text;
    /// <summary>
    /// Set while a cache clear is running, so a second click returns at once instead of starting an
    /// overlapping clear.
    /// </summary>
    private bool _cacheClearing;
    /// <summary>
    /// Starts true, so change handlers do nothing until the first Refresh has filled the controls.
    /// It is set again on every Refresh, so a value written into a control is not saved back as if
    /// the user had edited it.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Non-null only while a scan is running; Scan_Click reads it to decide between starting a scan
    /// and cancelling one.
    /// </summary>
    private CancellationTokenSource? _scanCancellation;
    /// <summary>
    /// Counter shared by UpdateCacheSize, MeasureCacheSizeAsync and Unloaded. A measurement writes
    /// its label only if the value it captured is still current.
    /// </summary>
    private int _cacheSizeGeneration;

    public GameDirectoryPane()
    {
        InitializeComponent();
        // Each load rereads the settings, so the pane shows values that changed while it was not
        // shown.
        Loaded += (_, _) => Refresh();
        // The size walks the cache tree on a background task and may finish after leaving the
        // page. A generation check keeps one visit's label from overwriting the next visit's.
        Unloaded += (_, _) => _cacheSizeGeneration++;
    }

    /// <summary>
    /// Sets every caption, then builds accessible names from the captions. Composite names such as
    /// "label · Browse" let a screen reader tell apart the many buttons that share the same Browse
    /// or Open text. It ends with Refresh because UpdateStorageAvailability sets the storage
    /// placeholders again, depending on whether a game directory is chosen.
    /// </summary>
    internal void ApplyLocalization(LauncherText text)
    {
        _text = text;
        _loc = text.Get;
        DetectTitle.Text = _loc("gameDirDetectTitle");
        DetectHint.Text = _loc("gameDirDetectHint");
        BrowseButton.Content = _loc("gameDirBrowse");
        ScanButton.Content = _loc("gameDirScan");
        RevealButton.Content = _loc("gameDirOpen");
        StorageTitle.Text = _loc("gameDirStorageTitle");
        RepoDirHint.Text = _loc("gameDirDefaultHint");
        ShaderDirHint.Text = _loc("gameDirDefaultHint");
        PortsBrowseButton.Content = _loc("gameDirBrowse");
        PortsOpenButton.Content = _loc("gameDirOpen");
        RepoDirLabel.Text = _loc("gameDirRepoLabel");
        ShaderDirLabel.Text = _loc("gameDirShaderLabel");
        VersionIsolationToggle.Header = _loc("gameDirVersionIsolation");
        VersionIsolationToggle.OnContent = _loc("gameDirVersionIsolationOn");
        VersionIsolationToggle.OffContent = _loc("gameDirVersionIsolationOff");
        ClearCacheButton.Content = _loc("precompileClearCache");
        DataDirLabel.Text = _loc("gameDirDataLabel");
        DataDirHint.Text = _loc("gameDirDataHint");
        ShaderBrowseButton.Content = _loc("gameDirBrowse");
        ShaderOpenButton.Content = _loc("gameDirOpen");
        DataDirBrowseButton.Content = _loc("gameDirBrowse");
        OpenDataButton.Content = _loc("gameDirOpen");
        DataDirApplyButton.Content = _loc("gameDirDataApply");
        // These placeholders are replaced by the "unset" text in UpdateStorageAvailability while
        // no game directory is chosen.
        PortsDirBox.PlaceholderText = _loc("gameDirRepoPlaceholder");
        ShaderDirBox.PlaceholderText = _loc("gameDirShaderPlaceholder");
        AutomationProperties.SetName(GameDirBox, DetectTitle.Text);
        AutomationProperties.SetName(PortsDirBox, StorageTitle.Text);
        AutomationProperties.SetName(DataDirBox, DataDirLabel.Text);
        AutomationProperties.SetName(DataDirBrowseButton, $"{DataDirLabel.Text} · {DataDirBrowseButton.Content}");
        AutomationProperties.SetName(DataDirApplyButton, DataDirApplyButton.Content?.ToString() ?? "");
        AutomationProperties.SetName(BrowseButton, $"{DetectTitle.Text} · {BrowseButton.Content}");
        AutomationProperties.SetName(PortsBrowseButton, $"{RepoDirLabel.Text} · {PortsBrowseButton.Content}");
        AutomationProperties.SetName(PortsOpenButton, $"{RepoDirLabel.Text} · {PortsOpenButton.Content}");
        AutomationProperties.SetName(PortsDirBox, RepoDirLabel.Text);
        AutomationProperties.SetName(ShaderDirBox, ShaderDirLabel.Text);
        AutomationProperties.SetName(ShaderBrowseButton, $"{ShaderDirLabel.Text} · {ShaderBrowseButton.Content}");
        AutomationProperties.SetName(ShaderOpenButton, $"{ShaderDirLabel.Text} · {ShaderOpenButton.Content}");
        AutomationProperties.SetName(VersionIsolationToggle, VersionIsolationToggle.Header?.ToString() ?? "");
        Refresh();
    }

    /// <summary>
    /// Changes the Color of the pane's own resource brushes instead of swapping in new brushes, so
    /// every element that already uses those resources repaints in place. Each argument must be a
    /// SolidColorBrush, or the cast throws InvalidCastException.
    /// </summary>
    internal void ApplyPalette(Brush surface, Brush line, Brush text, Brush muted, Brush accent, Brush accentSoft)
    {
        ((SolidColorBrush)Resources["PaneCardBrush"]).Color = ((SolidColorBrush)surface).Color;
        ((SolidColorBrush)Resources["PaneLineBrush"]).Color = ((SolidColorBrush)line).Color;
        ((SolidColorBrush)Resources["PaneTextBrush"]).Color = ((SolidColorBrush)text).Color;
        ((SolidColorBrush)Resources["PaneMutedBrush"]).Color = ((SolidColorBrush)muted).Color;
        ((SolidColorBrush)Resources["PaneAccentBrush"]).Color = ((SolidColorBrush)accent).Color;
        ((SolidColorBrush)Resources["PaneAccentSoftBrush"]).Color = ((SolidColorBrush)accentSoft).Color;
    }

    /// <summary>
    /// Returns the pane's controls in visual order for focus navigation. Disabled or hidden
    /// controls are dropped, so the storage fields are skipped while no game directory is chosen.
    /// </summary>
    internal Control[] FocusStops()
    {
        return new Control[] {
            GameDirBox, BrowseButton, RevealButton, ScanButton,
            PortsDirBox, PortsBrowseButton, PortsOpenButton,
            ShaderDirBox, ShaderBrowseButton, ShaderOpenButton,
            VersionIsolationToggle, ClearCacheButton,
            DataDirBox, DataDirBrowseButton, OpenDataButton, DataDirApplyButton
        }.Where(control => control.IsEnabled && control.Visibility == Visibility.Visible).ToArray();
    }

    internal void Refresh()
    {
        LauncherSettings settings = LauncherRuntime.Settings;
        // Writing IsOn raises Toggled; with _loading set, VersionIsolation_Toggled returns without
        // saving the value just read.
        _loading = true;
        GameDirBox.Text = settings.GameDir;
        PortsDirBox.Text = settings.DeployRoot;
        ShaderDirBox.Text = settings.ShaderRoot;
        // Only the exact value "perPort" shows the toggle as on; any other cache mode shows it as
        // off.
        VersionIsolationToggle.IsOn = settings.Precompile.CacheMode == "perPort";
        DataDirBox.Text = LauncherPaths.DataDir;
        _loading = false;
        // Must follow the text assignments, because availability tests Directory.Exists on the
        // text now in the boxes.
        UpdateStorageAvailability();
        UpdateDetected();
        UpdateCacheSize();
    }

    // The storage locations are meaningless before a game directory is chosen: disable the
    // controls and say so instead of pointing at some default location the user did not ask for.
    private void UpdateStorageAvailability()
    {
        // The game directory itself and its Reveal button are never disabled here; only the
        // storage fields depend on a choice having been made.
        bool chosen = LauncherRuntime.HasGameDirectory;
        string unset = _loc("gameDirStatusUnset");
        // Open buttons are enabled only when the text in the matching box names a folder that
        // exists right now.
        RevealButton.IsEnabled = chosen && Directory.Exists(GameDirBox.Text);
        PortsDirBox.IsEnabled = chosen;
        PortsBrowseButton.IsEnabled = chosen;
        PortsOpenButton.IsEnabled = chosen && Directory.Exists(PortsDirBox.Text);
        ShaderDirBox.IsEnabled = chosen;
        ShaderBrowseButton.IsEnabled = chosen;
        ShaderOpenButton.IsEnabled = chosen && Directory.Exists(ShaderDirBox.Text);
        PortsDirBox.PlaceholderText = chosen ? _loc("gameDirRepoPlaceholder") : unset;
        ShaderDirBox.PlaceholderText = chosen ? _loc("gameDirShaderPlaceholder") : unset;
        // The data folder does not depend on a game directory, so only its existence is checked.
        OpenDataButton.IsEnabled = Directory.Exists(LauncherPaths.DataDir);
    }

    // Walking a cache tree of thousands of files is not free, so the byte count runs off the
    // UI thread and lands when it lands; the path half is immediate.
    private void UpdateCacheSize()
    {
        string dir = LauncherPrecompile.ResolveCacheDir(LauncherRuntime.Settings);
        // Example: if this makes the counter 5 and the page unloads, Unloaded raises it to 6, so
        // the result measured for 5 is dropped.
        int generation = ++_cacheSizeGeneration;
        // The path appears at once with an ellipsis; the size is appended when the background walk
        // finishes.
        CacheSizeValue.Text = dir + " · …";
        // Cached directories belong to an installed port; with none there is nothing to clear.
        ClearCacheButton.IsEnabled = LauncherRuntime.InstalledFor(LauncherRuntime.Settings.Ui.SelectedRepo) != null;
        // A page that is not loaded has no one to show the figure to.
        if (!IsLoaded) return;
        // The task is not awaited; MeasureCacheSizeAsync catches the IO failures it expects and
        // decides for itself whether to write the label.
        _ = MeasureCacheSizeAsync(dir, generation);
    }

    private async Task MeasureCacheSizeAsync(string dir, int generation)
    {
        // Walking thousands of files must not block the UI thread; the delay before a final
        // figure landing is acceptable, a frozen window is not.
        long bytes;
        // A missing cache directory counts as zero bytes. ConfigureAwait(true) resumes on the UI
        // thread, which the label writes below require.
        try { bytes = await Task.Run(() => Directory.Exists(dir) ? LauncherPaths.DirSize(dir, 200000) : 0L).ConfigureAwait(true); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The walk can fail part-way; the byte count is only a label, so degrade to the
            // path alone rather than claim an error with no actionable content.
            if (generation == _cacheSizeGeneration) CacheSizeValue.Text = dir;
            return;
        }
        // A newer measurement or an unload has happened since this one started, so its figure is
        // dropped.
        if (generation != _cacheSizeGeneration) return;
        CacheSizeValue.Text = dir + " · " + LauncherPaths.FormatBytes(bytes);
    }

    private void VersionIsolation_Toggled(object sender, RoutedEventArgs args)
    {
        // Ignores the Toggled event raised when Refresh writes IsOn.
        if (_loading) return;
        LauncherRuntime.Settings.Precompile.CacheMode = VersionIsolationToggle.IsOn ? "perPort" : "shared";
        LauncherRuntime.Save();
        // The cache mode feeds ResolveCacheDir, so the path and size shown may change.
        UpdateCacheSize();
    }

    private async void ClearCache_Click(object sender, RoutedEventArgs args)
    {
        LauncherSettings settings = LauncherRuntime.Settings;
        string repo = settings.Ui.SelectedRepo;
        // With no selected repo there is nothing to clear, so it only shows a message and sends no
        // request.
        if (repo.Length == 0)
        {
            CacheStatus.Text = _loc("precompileNoRepo");
            return;
        }
        if (_cacheClearing) return;
        _cacheClearing = true;
        ClearCacheButton.IsEnabled = false;
        CacheStatus.Text = _loc("precompileClearing");
        try
        {
            // settings and repo were read before the await, so the clear works on the repo that
            // was selected at the time of the click.
            await Task.Run(() => LauncherPrecompile.ClearCache(settings, repo));
            CacheStatus.Text = _loc("precompileCleared");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            CacheStatus.Text = exception.Message;
        }
        finally
        {
            _cacheClearing = false;
            // Runs on success and on failure: UpdateCacheSize enables the button again when the
            // repo still has an installed port, and measures the size after the clear.
            UpdateCacheSize();
        }
    }

    /// <summary>
    /// Rebuilds the list of installed ports: only entries whose PortDir is non-empty and exists,
    /// sorted by repo name without regard to case, at most the first 12.
    /// </summary>
    private void UpdateDetected()
    {
        DetectedList.Children.Clear();
        List<InstalledPort> ports = LauncherRuntime.Settings.Installed.Values
            .Where(entry => entry.PortDir.Length > 0 && Directory.Exists(entry.PortDir))
            .OrderBy(entry => entry.Repo, StringComparer.OrdinalIgnoreCase)
            .Take(12)
            .ToList();
        // With no matching ports the list is collapsed rather than left empty.
        if (ports.Count == 0)
        {
            DetectedList.Visibility = Visibility.Collapsed;
            return;
        }
        DetectedList.Visibility = Visibility.Visible;
        foreach (InstalledPort entry in ports)
        {
            // Two columns: the label takes the remaining width and wraps, and the Reveal button
            // keeps its natural width on the right.
            Grid row = new() { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock label = new()
            {
                Text = entry.Repo + " · " + entry.Version,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)Resources["PaneMutedBrush"],
                VerticalAlignment = VerticalAlignment.Center
            };
            Button open = new()
            {
                Content = _loc("gameDirReveal"),
                MinHeight = 30,
                Padding = new Thickness(10, 4, 10, 4)
            };
            // Copied to a local so that each button's handler keeps its own row's folder.
            string dir = entry.PortDir;
            open.Click += (_, _) => LauncherPaths.RevealInExplorer(dir);
            Grid.SetColumn(open, 1);
            row.Children.Add(label);
            row.Children.Add(open);
            DetectedList.Children.Add(row);
        }
    }

    private async void Browse_Click(object sender, RoutedEventArgs args)
    {
        string? path = await PickFolderAsync();
        // Null means the picker was cancelled or failed; in both cases the current value stays.
        if (path == null) return;
        GameDirBox.Text = path;
        ApplyGameDir(path);
    }

    // Shared by the detect field and the storage fields: it belongs to no one control,
    // so any field's browse button picks a folder through it.
    private async Task<string?> PickFolderAsync()
    {
        try
        {
            FolderPicker picker = new() { SuggestedStartLocation = PickerLocationId.ComputerFolder };
            // A FolderPicker needs at least one file type filter before it is shown.
            picker.FileTypeFilter.Add("*");
            IntPtr handle = App.MainWindowHandle();
            // In a desktop WinUI app the picker must be tied to a window handle; with no handle it
            // is shown without one.
            if (handle != IntPtr.Zero) WinRT.Interop.InitializeWithWindow.Initialize(picker, handle);
            return (await picker.PickSingleFolderAsync())?.Path;
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.Runtime.InteropServices.COMException or UnauthorizedAccessException)
        {
            ScanStatus.Text = exception.Message;
            return null;
        }
    }

    private void GameDirBox_LostFocus(object sender, RoutedEventArgs args)
    {
        ApplyGameDir(GameDirBox.Text);
    }

    private void GameDirBox_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs args)
    {
        // Enter on a keyboard, A on a gamepad.
        if (args.Key is not (global::Windows.System.VirtualKey.Enter or global::Windows.System.VirtualKey.GamepadA)) return;
        // Marks the key as handled so it is not processed further once the value has been applied.
        args.Handled = true;
        ApplyGameDir(GameDirBox.Text);
    }

    /// <summary>
    /// Common commit path for typing, browsing and choosing a scan result. An empty value is passed
    /// on to SelectGameDirectory; a non-empty path that does not exist is rejected with a message,
    /// and nothing is saved.
    /// </summary>
    private void ApplyGameDir(string value)
    {
        if (_loading) return;
        string path = (value ?? "").Trim();
        if (path.Length > 0 && !Directory.Exists(path))
        {
            ScanStatus.Text = _loc("gameDirStatusMissing");
            return;
        }
        LauncherRuntime.SelectGameDirectory(path);
        ScanStatus.Text = "";
        // A full Refresh is needed because the chosen game directory controls whether every
        // storage field is available.
        Refresh();
    }

    private void PortsDirBox_LostFocus(object sender, RoutedEventArgs args)
    {
        // Storage paths cannot be set before a game directory is chosen; the disabled box cannot
        // normally lose focus with an edit in that state.
        if (_loading || !LauncherRuntime.HasGameDirectory) return;
        string path = (PortsDirBox.Text ?? "").Trim();
        if (path.Length > 0)
        {
            // A non-empty path is created if it is missing. On failure the message is shown and
            // the setting keeps its old value; an empty path is saved as it is.
            try { LauncherPaths.EnsureDir(path); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                ScanStatus.Text = exception.Message;
                return;
            }
        }
        LauncherRuntime.Settings.DeployRoot = path;
        LauncherRuntime.Save();
        ScanStatus.Text = "";
        UpdateStorageAvailability();
        UpdateDetected();
    }

    private async void PortsBrowse_Click(object sender, RoutedEventArgs args)
    {
        string? path = await PickFolderAsync();
        if (path == null) return;
        PortsDirBox.Text = path;
        // A picked folder goes through the same create-and-save path as a typed one.
        PortsDirBox_LostFocus(PortsDirBox, new RoutedEventArgs());
    }

    private void ShaderDirBox_LostFocus(object sender, RoutedEventArgs args)
    {
        // Same rules as the ports folder; the cache size is refreshed afterwards because the cache
        // directory is resolved from these settings.
        if (_loading || !LauncherRuntime.HasGameDirectory) return;
        string path = (ShaderDirBox.Text ?? "").Trim();
        if (path.Length > 0)
        {
            try { LauncherPaths.EnsureDir(path); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                ScanStatus.Text = exception.Message;
                return;
            }
        }
        LauncherRuntime.Settings.ShaderRoot = path;
        LauncherRuntime.Save();
        ScanStatus.Text = "";
        UpdateStorageAvailability();
        UpdateCacheSize();
    }

    private async void ShaderBrowse_Click(object sender, RoutedEventArgs args)
    {
        string? path = await PickFolderAsync();
        if (path == null) return;
        ShaderDirBox.Text = path;
        ShaderDirBox_LostFocus(ShaderDirBox, new RoutedEventArgs());
    }

    private void PortsOpen_Click(object sender, RoutedEventArgs args)
    {
        OpenDirectory(PortsDirBox.Text);
    }

    private void ShaderOpen_Click(object sender, RoutedEventArgs args)
    {
        OpenDirectory(ShaderDirBox.Text);
    }

    private async void DataDirBrowse_Click(object sender, RoutedEventArgs args)
    {
        string? path = await PickFolderAsync();
        // Only fills the box; nothing moves until Apply is clicked.
        if (path != null) DataDirBox.Text = path;
    }

    private void DataDirApply_Click(object sender, RoutedEventArgs args)
    {
        string path = (DataDirBox.Text ?? "").Trim();
        if (path.Length == 0)
        {
            DataDirHint.Text = _loc("gameDirDataEmpty");
            return;
        }
        // Remember the folder in use before the migration, so that on failure the box snaps
        // back to the folder the launcher is actually using.
        string before = LauncherPaths.DataDir;
        try
        {
            // A return of zero is shown as the "same folder" message, and any other count fills
            // the migrated-count text.
            int moved = LauncherPaths.MigrateData(path);
            DataDirHint.Text = moved == 0
                ? _loc("gameDirDataSame")
                : string.Format(System.Globalization.CultureInfo.CurrentCulture, _loc("gameDirDataMigrated"), moved);
            // Shows the folder LauncherPaths now reports, which is what is in use even if it
            // differs from the text typed.
            DataDirBox.Text = LauncherPaths.DataDir;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or NotSupportedException)
        {
            // On failure the box returns to the folder recorded before the attempt, and the error
            // is shown in the hint.
            DataDirBox.Text = before;
            DataDirHint.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture, _loc("gameDirDataFailed"), exception.Message);
        }
        UpdateStorageAvailability();
    }

    /// <summary>
    /// Uses the saved game directory, not the box text, so an unsaved edit is not revealed.
    /// </summary>
    private void Reveal_Click(object sender, RoutedEventArgs args)
    {
        string gameDir = LauncherRuntime.Settings.GameDir;
        if (gameDir.Length > 0 && Directory.Exists(gameDir)) LauncherPaths.RevealInExplorer(gameDir);
    }

    private void OpenData_Click(object sender, RoutedEventArgs args)
    {
        LauncherPaths.RevealInExplorer(LauncherPaths.DataDir);
    }

    private static void OpenDirectory(string value)
    {
        string path = (value ?? "").Trim();
        if (path.Length > 0 && Directory.Exists(path)) LauncherPaths.RevealInExplorer(path);
    }

    private async void Scan_Click(object sender, RoutedEventArgs args)
    {
        // A second click while a scan is running only cancels it; the running call's finally block
        // resets the button and state.
        if (_scanCancellation != null)
        {
            _scanCancellation.Cancel();
            return;
        }
        _scanCancellation = new CancellationTokenSource();
        ScanButton.Content = _loc("gameDirScanCancel");
        ScanProgress.Visibility = Visibility.Visible;
        ScanStatus.Text = _loc("gameDirScanRunning");
        // The installed-port list is cleared while scanning; scan results take its place, and it
        // only comes back on the next Refresh.
        DetectedList.Children.Clear();
        DetectedList.Visibility = Visibility.Collapsed;
        CancellationToken token = _scanCancellation.Token;
        try
        {
            // A time cap bounds the walk: a deep, wide tree on a loaded disk could otherwise
            // run for minutes.
            LauncherScan.ScanResult outcome = await Task.Run(
                () => LauncherScan.FindGameDirs(2, 6000, TimeSpan.FromSeconds(20), null, token), token);
            // A scan can return normally after cancel was requested; the result is then dropped
            // and reported as cancelled.
            if (token.IsCancellationRequested)
            {
                ScanStatus.Text = _loc("gameDirScanCancelled");
                return;
            }
            if (outcome.Found.Count == 0)
            {
                // An empty result is reported differently when the 20-second cap ended the walk,
                // since folders may still exist.
                ScanStatus.Text = outcome.TimedOut ? _loc("gameDirScanTimeout") : _loc("gameDirScanEmpty");
                return;
            }
            ScanStatus.Text = string.Format(_loc("gameDirScanFound"), outcome.Found.Count);
            DetectedList.Visibility = Visibility.Visible;
            // The status reports the full count, but only the first 20 folders become buttons.
            foreach (string dir in outcome.Found.Take(20))
            {
                Button choice = new()
                {
                    Content = dir,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    MinHeight = 32,
                    Padding = new Thickness(10, 4, 10, 4)
                };
                // Choosing a result fills the box and commits it through the same checks as typing
                // the path.
                choice.Click += (_, _) =>
                {
                    GameDirBox.Text = dir;
                    ApplyGameDir(dir);
                };
                DetectedList.Children.Add(choice);
            }
        }
        catch (OperationCanceledException)
        {
            ScanStatus.Text = _loc("gameDirScanCancelled");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            ScanStatus.Text = exception.Message;
        }
        finally
        {
            // Always runs, so the next click starts a new scan instead of trying to cancel a
            // disposed source.
            _scanCancellation.Dispose();
            _scanCancellation = null;
            ScanButton.Content = _loc("gameDirScan");
            ScanProgress.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Stops any earlier entrance first. With reduced motion the pane jumps to its final state;
    /// otherwise it fades from 0 to 1 over 230 ms and slides up 8 units over 290 ms, both easing
    /// out.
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
        Storyboard storyboard = new();
        DoubleAnimation opacity = new()
        {
            To = 1,
            Duration = TimeSpan.FromMilliseconds(230),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(opacity, PaneBody);
        Storyboard.SetTargetProperty(opacity, "Opacity");
        storyboard.Children.Add(opacity);
        DoubleAnimation motion = new()
        {
            To = 0,
            Duration = TimeSpan.FromMilliseconds(290),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(motion, PaneMotion);
        Storyboard.SetTargetProperty(motion, "Y");
        storyboard.Children.Add(motion);
        // Kept so that the next call can stop this animation before it starts its own.
        _entranceStoryboard = storyboard;
        storyboard.Begin();
    }
}
