/*
 * Builds and drives the repository row cards and the whole saves section of the pane. Each saves
 * button is wired once in InitSavesActions to a handler that calls LauncherSaves and reports back
 * through ShowSavesNoticeText. Most successful operations then call RefreshSaves, which rebuilds
 * every slot card. The _selectedSave* fields and _selectedSaveCard are shared state between the
 * slot cards and the four action buttons. RefreshSaves always clears that selection, because the
 * cards it pointed to have been thrown away. Long operations set _savesBusy only after a picker
 * returns a path, so a cancelled picker never blocks the next click.
 */
using LauncherVI.Engine;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Windows.Storage.Pickers;
using WinRT.Interop;
#pragma warning disable CA1416
#pragma warning disable CA2000,CA1869

namespace LauncherVI;

public sealed partial class LauncherRepositoryPane : UserControl
{
    /// <summary>
    /// Builds a repository card in code as a three-column grid (a 23 px icon column, a star-sized
    /// main column and an auto-sized action column) with two auto rows. The second row is filled
    /// only when ConfigureResponsiveRow moves the actions below the text. The control references
    /// are kept as properties so the pane can recolour and relabel rows without walking the visual
    /// tree.
    /// </summary>
    private sealed class RepositoryRow
    {
        private readonly Border _iconFrame;
        private readonly Microsoft.UI.Xaml.Controls.Image _icon;
        private readonly FontIcon _iconFallback;
        private const string RepositoryGlyph = "\uE8B7";

        /// <summary>
        /// Each brand badge's border and text are kept as a pair so that ApplyChipPalette can
        /// recolour them after construction.
        /// </summary>
        private readonly List<(Border Border, TextBlock Text)> _chips = [];

        /// <summary>
        /// brands are turned into badges in the order given, and tags whose label is empty are
        /// skipped. UpdateButton exists only when showUpdatePreview is true; BuildRepositoryRow
        /// passes false, so it is null for every row built there.
        /// </summary>
        public RepositoryRow(
            string name,
            bool showUpdatePreview,
            IReadOnlyList<string> brands,
            string iconPath)
        {
            Name = name;
            Card = new Border
            {
                Padding = new Thickness(11, 9, 9, 9), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6)
            };
            RootGrid = new Grid { ColumnSpacing = 10, RowSpacing = 4 };
            RootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(23) });
            RootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            RootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            RootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Card.Child = RootGrid;

            // The image starts collapsed, so the glyph fallback shows until SetIcon finds a real
            // file.
            _icon = new Microsoft.UI.Xaml.Controls.Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill, Visibility = Visibility.Collapsed };
            // The decorative image is kept out of the control and content views of UI Automation,
            // so screen readers do not announce it.
            AutomationProperties.SetAccessibilityView(_icon, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
            _iconFallback = new FontIcon { Glyph = RepositoryGlyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 12 };
            _iconFrame = new Border
            {
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(5),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 0, 0),
                Child = new Grid { Children = { _icon, _iconFallback } }
            };
            // SetIcon shows the image as soon as the source is assigned, before decoding has
            // finished, so a later decode failure reaches this handler and swaps back to the
            // glyph.
            _icon.ImageFailed += (_, _) => ShowFallback();
            // Spanning both rows keeps the icon pinned top-left even when compact mode pushes the
            // actions into the second row.
            Grid.SetRowSpan(_iconFrame, 2);
            RootGrid.Children.Add(_iconFrame);
            SetIcon(iconPath);

            Main = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(Main, 1);
            RootGrid.Children.Add(Main);

            NameText = new TextBlock
            {
                Text = name, FontSize = 13, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap
            };
            Main.Children.Add(NameText);
            Status = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap };
            Main.Children.Add(Status);

            // brands 是 Vendors 品牌 tag（nvidia/amd/intel）；脱离数据源时就会空，只剩版本下拉。
            BrandChips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(0, 2, 0, 0) };
            // For example, brands ["nvidia", "amd"] give two badges if
            // LauncherRepositoryBrands.LabelOf returns a non-empty label for both; an unknown tag
            // with an empty label adds nothing.
            foreach (string ext in brands)
            {
                string label = LauncherRepositoryBrands.LabelOf(ext);
                if (label.Length == 0) continue;
                TextBlock text = new() { Text = label, FontSize = 9 };
                Border badge = new() { CornerRadius = new CornerRadius(3), Padding = new Thickness(4, 0, 4, 1), VerticalAlignment = VerticalAlignment.Center, Child = text };
                AutomationProperties.SetAccessibilityView(badge, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
                _chips.Add((badge, text));
                BrandChips.Children.Add(badge);
            }
            // With no badges the empty panel is collapsed so it adds no spacing under the status
            // text.
            BrandChips.Visibility = _chips.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            Main.Children.Add(BrandChips);

            VersionBox = new ComboBox { MinWidth = 128, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 2, 0, 0) };
            Main.Children.Add(VersionBox);
            // The build picker stays hidden until PopulateBuildBox finds more than one build to
            // choose from.
            BuildBox = new ComboBox { MinWidth = 128, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Left, Visibility = Visibility.Collapsed };
            Main.Children.Add(BuildBox);
            DemoStatus = new TextBlock { FontSize = 10, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
            Main.Children.Add(DemoStatus);
            DemoBar = new ProgressBar
            {
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                Height = 4,
                Visibility = Visibility.Collapsed
            };
            Main.Children.Add(DemoBar);

            Actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(Actions, 2);
            RootGrid.Children.Add(Actions);
            // This is the only place UpdateButton is created, which is why all later code checks
            // it for null.
            if (showUpdatePreview)
            {
                UpdateButton = new Button
                {
                    MinWidth = 52,
                    Height = 32,
                    Padding = new Thickness(7, 3, 7, 3),
                    BorderThickness = new Thickness(0),
                    CornerRadius = new CornerRadius(5)
                };
                Actions.Children.Add(UpdateButton);
            }
            InstallButton = new Button { Width = 34, Height = 34, Padding = new Thickness(0), BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(5) };
            InstallIcon = new FontIcon { Glyph = "\uE896", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 14 };
            InstallButton.Content = InstallIcon;
            Actions.Children.Add(InstallButton);
        }

        public string Name { get; }
        public Border Card { get; }
        public Grid RootGrid { get; }
        public StackPanel Main { get; }
        public StackPanel BrandChips { get; }
        public ComboBox VersionBox { get; }
        public ComboBox BuildBox { get; }
        public StackPanel Actions { get; }
        public TextBlock NameText { get; }
        public TextBlock Status { get; }
        public TextBlock DemoStatus { get; }
        public ProgressBar DemoBar { get; }
        public Button? UpdateButton { get; }
        public Button InstallButton { get; }
        public FontIcon InstallIcon { get; }

        /// <summary>
        /// Recolours every badge recorded in _chips; a row with no brands has nothing to recolour.
        /// </summary>
        internal void ApplyChipPalette(Brush background, Brush foreground)
        {
            foreach ((Border border, TextBlock text) in _chips)
            {
                border.Background = background;
                text.Foreground = foreground;
            }
        }

        /// <summary>
        /// Only the frame background and the glyph colour change here; the bitmap itself is never
        /// tinted.
        /// </summary>
        internal void ApplyIconPalette(Brush background, Brush foreground)
        {
            _iconFrame.Background = background;
            _iconFallback.Foreground = foreground;
        }

        /// <summary>图标路径为空、文件不存在或解码失败都退回内置字形图标。</summary>
        internal void SetIcon(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) { ShowFallback(); return; }
            try
            {
                // The existence check sits inside the try block because a malformed path can throw
                // here as well as in Path.GetFullPath and new Uri below; every one of those
                // failures ends in the fallback glyph.
                if (!File.Exists(path)) { ShowFallback(); return; }
                // DecodePixelWidth 只约束解码宽度、保持比例，图标不会被拉伸变形。
                _icon.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage
                {
                    UriSource = new Uri(Path.GetFullPath(path)),
                    DecodePixelWidth = 48
                };
                // The swap happens only after a source has been assigned; ImageFailed can still
                // reverse it if decoding fails.
                _icon.Visibility = Visibility.Visible;
                _iconFallback.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or UriFormatException)
            {
                ShowFallback();
            }
        }

        /// <summary>
        /// Shared by SetIcon's early exits, its catch block and the ImageFailed handler, so every
        /// failure path leaves the same state.
        /// </summary>
        private void ShowFallback()
        {
            _icon.Visibility = Visibility.Collapsed;
            _iconFallback.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Adds a delete-style button to the row's action strip and registers it in _focusStops. It
    /// lives and dies with the row when BuildRepositoryRows rebuilds the list.
    /// </summary>
    private void AddUninstallButton(RepositoryRow row, CatalogProject project)
    {
        Button button = new()
        {
            Width = 34,
            Height = 34,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(5),
            Content = new FontIcon { Glyph = "\uE74D", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 14 }
        };
        ToolTipService.SetToolTip(button, Get("repositoryRemoveTooltip"));
        AutomationProperties.SetName(button, Get("repositoryRemoveTooltip") + " · " + row.NameText.Text);
        // Only the repo id is captured. The title is read from NameText when the button is
        // clicked, so it matches what the row shows at that moment.
        string repo = project.Repo;
        button.Click += (_, _) => _ = RemovePortAsync(repo, row.NameText.Text);
        Grid.SetColumn(button, 2);
        row.Actions.Children.Add(button);
        _focusStops.Add(button);
    }

    /// <summary>
    /// Asks for confirmation first; any result other than Primary, including closing the dialog,
    /// leaves the port in place. After removal the rows are rebuilt so the uninstall button
    /// reflects the catalog's new state.
    /// </summary>
    private async Task RemovePortAsync(string repo, string title)
    {
        ContentDialogResult result = await LauncherDialog.Create(
                XamlRoot, DialogTheme(), Get("removePortTitle"),
                LauncherDialog.Text(string.Format(Get("removePortBody"), title), DialogTheme(), false, 13),
                Get("removePortConfirm"), null, Get("cancel"), ContentDialogButton.Close)
            .ShowAsync();
        if (result != ContentDialogResult.Primary) return;
        LauncherCatalog.RemovePort(LauncherRuntime.Settings, repo);
        LauncherLog.Write("repository", $"已移除本地端口 {repo}");
        ReloadRepositoryRows();
    }

    /// <summary>
    /// Called once from the constructor. The async handlers are started with a discard, so each one
    /// handles its own errors and reports them through the notice text.
    /// </summary>
    private void InitSavesActions()
    {
        SavesImportButton.Click += (_, _) => _ = ImportSavesAsync();
        SavesExportButton.Click += (_, _) => _ = ExportSavesAsync();
        SavesRestoreButton.Click += (_, _) => _ = RestoreSavesAsync();
        SavesBackupButton.Click += SavesBackup_Click;
        SavesRefreshButton.Click += SavesRefresh_Click;
        SavesBrowseButton.Click += SavesBrowseButton_Click;
        SaveRevealActionButton.Click += SaveRevealActionButton_Click;
        SaveExportSlotActionButton.Click += (_, _) => _ = ExportSelectedSlotAsync();
        SaveSetActiveActionButton.Click += SaveSetActiveActionButton_Click;
        SaveDeleteActionButton.Click += SaveDeleteActionButton_Click;
    }

    /// <summary>
    /// Does nothing when no slot is selected or the selected slot has no directory.
    /// </summary>
    private void SaveRevealActionButton_Click(object sender, RoutedEventArgs args)
    {
        if (_selectedSaveDir.Length > 0) LauncherPaths.RevealInExplorer(_selectedSaveDir);
    }

    private void SaveSetActiveActionButton_Click(object sender, RoutedEventArgs args)
    {
        // An empty id means nothing is selected, so the button is inert.
        if (_selectedSaveId.Length == 0) return;
        MarkActiveSlot(_selectedSaveRoot, _selectedSaveId);
    }

    /// <summary>
    /// The selected root and id are copied into locals before the await so the delete uses the
    /// selection that was current at click time. The selection is cleared afterwards whatever the
    /// dialog result was.
    /// </summary>
    private async void SaveDeleteActionButton_Click(object sender, RoutedEventArgs args)
    {
        if (_selectedSaveId.Length == 0) return;
        string sourceDir = _selectedSaveRoot;
        string slotId = _selectedSaveId;
        await DeleteSlotAsync(sourceDir, slotId);
        ClearSaveSelection();
    }

    /// <summary>
    /// The selection fields use empty strings, never null, to mean "nothing selected"; every action
    /// handler tests _selectedSaveId.Length for that.
    /// </summary>
    private string _selectedSaveRoot = string.Empty;
    private string _selectedSaveId = string.Empty;
    private string _selectedSaveDir = string.Empty;
    private string _selectedSaveTitle = string.Empty;
    /// <summary>
    /// Holds the slot card buttons in display order for FocusStops; RefreshSaves empties and
    /// refills it together with the panel.
    /// </summary>
    private readonly List<Control> _saveRowStops = [];

    /// <summary>
    /// Only one card is highlighted at a time: the previous card gets the normal card and line
    /// brushes back before the new one takes the accent brushes.
    /// </summary>
    private void SelectSave(string root, string id, string dir, string title, Button card)
    {
        if (_selectedSaveCard is not null)
        {
            _selectedSaveCard.Background = _cardBrush;
            _selectedSaveCard.BorderBrush = _lineBrush;
        }
        _selectedSaveRoot = root;
        _selectedSaveId = id;
        _selectedSaveDir = dir;
        _selectedSaveTitle = title;
        _selectedSaveCard = card;
        card.Background = _accentSoftBrush;
        card.BorderBrush = _accentBrush;
        UpdateSaveSelectionActions();
    }

    private void ClearSaveSelection()
    {
        if (_selectedSaveCard is not null)
        {
            _selectedSaveCard.Background = _cardBrush;
            _selectedSaveCard.BorderBrush = _lineBrush;
        }
        _selectedSaveRoot = string.Empty;
        _selectedSaveId = string.Empty;
        _selectedSaveDir = string.Empty;
        _selectedSaveTitle = string.Empty;
        _selectedSaveCard = null;
        UpdateSaveSelectionActions();
    }

    /// <summary>
    /// The set-active button changes its label to the reapply text when the selected id equals the
    /// current repo's active slot, compared case-insensitively; for example, an active "slot2" with
    /// "SLOT2" selected shows reapply. Accessible names are reset every time because the label can
    /// change.
    /// </summary>
    private void UpdateSaveSelectionActions()
    {
        bool active = _selectedSaveId.Length > 0 &&
                      string.Equals(ActiveSlotForCurrentRepo(), _selectedSaveId, StringComparison.OrdinalIgnoreCase);
        string setText = Get(active ? "savesReapplyAction" : "savesSetActiveAction");
        SaveSetActiveActionButton.Content = setText;
        AutomationProperties.SetName(SaveRevealActionButton, Get("savesRevealAction"));
        AutomationProperties.SetName(SaveExportSlotActionButton, Get("savesExportSlotAction"));
        AutomationProperties.SetName(SaveSetActiveActionButton, setText);
        AutomationProperties.SetName(SaveDeleteActionButton, Get("savesDeleteAction"));
    }

    /// <summary>
    /// Resolved again on every call from the currently selected repo, so a repo switch or a new Dir
    /// setting takes effect on the next operation without any cached value.
    /// </summary>
    private string SavesDirNow()
    {
        LauncherSettings settings = LauncherRuntime.Settings;
        return LauncherSaves.ResolveSavesDirFor(settings, settings.Ui.SelectedRepo);
    }

    /// <summary>
    /// The archive types offered by the import picker; the picker filters by these extensions only
    /// and does not check the contents.
    /// </summary>
    private static readonly string[] SaveArchiveExtensions =
    [
        ".zip", ".7z", ".rar", ".tar", ".gz", ".tgz", ".bz2", ".tbz2", ".tbz", ".xz", ".txz",
        ".zst", ".tzst", ".lzma", ".tlz", ".cab", ".iso", ".lzh", ".lha", ".cpio"
    ];

    /// <summary>WinUI 3 用 FileOpenPicker 取单个文件路径（导入/还原）。</summary>
    private static async Task<string?> PickOpenFileAsync(string[] extensions, string startFolder = "")
    {
        // Builds a single-file open picker with one filter entry per extension and returns the
        // chosen path, or null when the user cancels.
        FileOpenPicker picker = new() { SuggestedStartLocation = PickerLocationId.ComputerFolder };
        foreach (string extension in extensions) picker.FileTypeFilter.Add(extension);
        if (startFolder.Length > 0 && Directory.Exists(startFolder))
        {
            try { picker.SuggestedStartLocation = PickerLocationId.ComputerFolder; }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
            }
        }
        // A WinUI 3 desktop picker has to be bound to the owning window handle; when no handle is
        // available the binding is skipped and the picker is shown as is.
        IntPtr hwnd = App.MainWindowHandle();
        if (hwnd != IntPtr.Zero) InitializeWithWindow.Initialize(picker, hwnd);
        Windows.Storage.StorageFile file = await picker.PickSingleFileAsync();
        return file?.Path;
    }

    /// <summary>
    /// The busy check runs before the picker, but the flag is set only once a file has been chosen.
    /// The finally block clears it on every exit, including the early return after a cancelled
    /// picker.
    /// </summary>
    private async Task ImportSavesAsync()
    {
        if (_savesBusy) return;
        try
        {
            string? archive = await PickOpenFileAsync(SaveArchiveExtensions);
            if (archive is null) return;
            _savesBusy = true;
            ShowSavesNotice("savesImportWorking");
            // ConfigureAwait(true) keeps the continuation on the UI thread, because the lines
            // after it update controls and settings.
            SaveOperationResult result = await LauncherSaves.ImportArchiveAsync(LauncherRuntime.Settings, archive, SavesDirNow(), ReportSavesProgress, CancellationToken.None).ConfigureAwait(true);
            if (result.Ok && result.Slots.Count > 0)
            {
                // 导入成功后记下导入到的目录和槽位。
                string active = ActiveSlotForCurrentRepo();
                // Keeps the current repo's active slot if it was among the imported slots,
                // otherwise takes the first imported slot. For example, with active "auto" and
                // imported [a, auto], "auto" is chosen; with imported [a, b], "a" is chosen.
                SaveSlot slot = result.Slots.FirstOrDefault(s => string.Equals(s.Id, active, StringComparison.OrdinalIgnoreCase)) ?? result.Slots[0];
                // refreshUi is false because RefreshSaves runs a few lines later; the notice set
                // by MarkActiveSlot is then replaced by the import summary.
                MarkActiveSlot(result.SavesDir, slot.Id, refreshUi: false);
            }
            // On success the notice shows the imported count; on failure it shows the error text,
            // or an empty string when the result carries none.
            ShowSavesNoticeText(result.Ok ? string.Format(Get("savesImportDone"), result.Imported) : result.Error ?? string.Empty);
            RefreshSaves();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException or System.Runtime.InteropServices.COMException)
        {
            ShowSavesNoticeText(ex.Message);
        }
        finally { _savesBusy = false; }
    }

    private async Task ExportSavesAsync()
    {
        if (_savesBusy) return;
        try
        {
            // The suggested name is "vi-saves-" followed by the local time in yyyyMMdd-HHmm form,
            // and ZIP is the only type offered.
            FileSavePicker picker = new()
            {
                SuggestedStartLocation = PickerLocationId.Downloads,
                SuggestedFileName = $"vi-saves-{DateTime.Now:yyyyMMdd-HHmm}"
            };
            picker.FileTypeChoices.Add("ZIP", [".zip"]);
            IntPtr hwnd = App.MainWindowHandle();
            if (hwnd != IntPtr.Zero) InitializeWithWindow.Initialize(picker, hwnd);
            Windows.Storage.StorageFile? file = await picker.PickSaveFileAsync();
            if (file is null) return;
            _savesBusy = true;
            // The export runs synchronously on the UI thread, after the busy flag is set.
            SaveOperationResult result = LauncherSaves.Export(LauncherRuntime.Settings, SavesDirNow(), file.Path);
            ShowSavesNoticeText(result.Ok ? string.Format(Get("savesExportDone"), result.Imported) : result.Error ?? string.Empty);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            LauncherLog.Write("saves", "导出存档失败：" + ex.Message);
            ShowSavesNoticeText(ex.Message);
        }
        finally { _savesBusy = false; }
    }

    private async Task ExportSelectedSlotAsync()
    {
        if (_savesBusy || _selectedSaveId.Length == 0) return;
        try
        {
            // Builds a file-name-safe fragment from the first 32 characters of the slot id; any
            // character that is not a letter, digit, '-' or '_' becomes '-'. For example, "my
            // save.1" becomes "my-save-1".
            string safeSlot = new(_selectedSaveId.Take(32).Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '-').ToArray());
            FileSavePicker picker = new()
            {
                SuggestedStartLocation = PickerLocationId.Downloads,
                SuggestedFileName = $"vi-save-{safeSlot}-{DateTime.Now:yyyyMMdd-HHmm}"
            };
            picker.FileTypeChoices.Add("ZIP", [".zip"]);
            IntPtr hwnd = App.MainWindowHandle();
            if (hwnd != IntPtr.Zero) InitializeWithWindow.Initialize(picker, hwnd);
            Windows.Storage.StorageFile? file = await picker.PickSaveFileAsync();
            if (file is null) return;
            _savesBusy = true;
            // Exports from the root the selected card came from; when that root is empty, it falls
            // back to the current repo's saves directory.
            string sourceDir = _selectedSaveRoot.Length > 0 ? _selectedSaveRoot : SavesDirNow();
            // Only the selected slot id is passed, so the archive holds just that slot.
            SaveOperationResult result = LauncherSaves.Export(LauncherRuntime.Settings, sourceDir, file.Path, [_selectedSaveId]);
            ShowSavesNoticeText(result.Ok ? string.Format(Get("savesExportDone"), result.Imported) : result.Error ?? string.Empty);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            LauncherLog.Write("saves", "导出槽位失败：" + ex.Message);
            ShowSavesNoticeText(ex.Message);
        }
        finally { _savesBusy = false; }
    }

    /// <summary>Progress messages can come from a worker thread once extraction has started, so they are queued to the UI.</summary>
    private void ReportSavesProgress(string message) => DispatcherQueue.TryEnqueue(() => ShowSavesNoticeText(message));

    private async Task RestoreSavesAsync()
    {
        if (_savesBusy) return;
        try
        {
            LauncherSettings settings = LauncherRuntime.Settings;
            // The picker is offered the backup directory as a starting folder and filters for ZIP
            // files only.
            string? archive = await PickOpenFileAsync([".zip"], LauncherSaves.BackupDirOf(settings));
            if (archive is null) return;
            _savesBusy = true;
            ShowSavesNotice("savesRestoreWorking");
            // Progress text may arrive from a worker thread and is routed through
            // ReportSavesProgress; after the await, the final result replaces it.
            SaveOperationResult result = await LauncherSaves.RestoreBackupAsync(settings, archive, SavesDirNow(), ReportSavesProgress, CancellationToken.None).ConfigureAwait(true);
            ShowSavesNoticeText(result.Ok ? string.Format(Get("savesRestoreDone"), result.Imported) : result.Error ?? string.Empty);
            RefreshSaves();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException or System.Runtime.InteropServices.COMException)
        {
            ShowSavesNoticeText(ex.Message);
        }
        finally { _savesBusy = false; }
    }

    // 按当前仓库记住激活槽位的 id 和它的来源 SavesDir。
    internal void MarkActiveSlot(string sourceSavesDir, string slotId, bool refreshUi = true)
    {
        LauncherSettings settings = LauncherRuntime.Settings;
        string repo = settings.Ui.SelectedRepo;
        // The shared ActiveSlot is always overwritten, even when a repo is selected, and
        // ActiveSlotForCurrentRepo reads it as the fallback.
        settings.Saves.ActiveSlot = slotId;
        if (repo.Length > 0)
        {
            // The per-repo entry is written only for a named repo, so an empty selection never
            // creates an empty-key active slot.
            settings.Saves.ActiveSlots[repo] = slotId;
        }
        // The source directory is stored even when repo is empty, under the empty key;
        // DeleteSlotAsync removes that key when it clears the shared active slot.
        settings.Saves.PendingSlotSources[repo] = sourceSavesDir;
        // Settings are saved before any UI refresh, so the active slot persists even if the
        // refresh fails.
        LauncherRuntime.Save();
        ShowSavesNoticeText(string.Format(Get("savesActiveDone"), slotId));
        if (refreshUi) RefreshSaves();
    }

    /// <summary>
    /// Deletes a slot after confirmation and then removes every active-slot reference to that id,
    /// compared case-insensitively. This happens no matter which root the reference came from, so
    /// no repo is left pointing at a slot that no longer exists.
    /// </summary>
    private async Task DeleteSlotAsync(string sourceSavesDir, string slotId)
    {
        LauncherSettings settings = LauncherRuntime.Settings;
        ContentDialogResult result = await LauncherDialog.Create(
                XamlRoot, DialogTheme(), Get("savesDeleteTitle"),
                LauncherDialog.Text(string.Format(Get("savesDeleteBody"), slotId), DialogTheme(), false, 13),
                Get("savesDeleteConfirm"), null, Get("cancel"), ContentDialogButton.Close)
            .ShowAsync();
        if (result != ContentDialogResult.Primary) return;
        try
        {
            // An empty source directory means the card had no known root, so the current repo's
            // saves directory is used instead.
            string dir = string.IsNullOrEmpty(sourceSavesDir) ? SavesDirNow() : sourceSavesDir;
            SaveOperationResult deleted = LauncherSaves.DeleteSlot(dir, slotId);
            // A failed delete stops here, with no settings change and no refresh.
            if (!deleted.Ok) { ShowSavesNoticeText(deleted.Error ?? Get("savesDeleteFailed")); return; }
            // 如果删掉的是当前激活槽位，整个激活状态一起归零，避免引用一个已经不存在的槽位。
            bool sharedActive = string.Equals(settings.Saves.ActiveSlot, slotId, StringComparison.OrdinalIgnoreCase);
            if (sharedActive || settings.Saves.ActiveSlots.Values.Any(v => string.Equals(v, slotId, StringComparison.OrdinalIgnoreCase)))
            {
                if (sharedActive) settings.Saves.ActiveSlot = string.Empty;
                // The matching keys are copied into a list first, because removing entries while
                // enumerating the dictionary would throw.
                List<string> repos = settings.Saves.ActiveSlots
                    .Where(pair => string.Equals(pair.Value, slotId, StringComparison.OrdinalIgnoreCase))
                    .Select(pair => pair.Key).ToList();
                foreach (string repo in repos)
                {
                    settings.Saves.ActiveSlots.Remove(repo);
                    settings.Saves.PendingSlotSources.Remove(repo);
                }
                // This matches the empty-key source entry that MarkActiveSlot writes when no repo
                // is selected.
                if (sharedActive) settings.Saves.PendingSlotSources.Remove(string.Empty);
                LauncherRuntime.Save();
            }
            ShowSavesNotice("savesDeleteDone");
            RefreshSaves();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            LauncherLog.Write("saves", "删除存档槽失败：" + ex.Message);
            ShowSavesNoticeText(ex.Message);
        }
    }

    /// <summary>当前仓库实际生效的激活槽位 id：优先按仓库读，没有才退回旧的通用配置。</summary>
    private string ActiveSlotForCurrentRepo()
    {
        LauncherSettings settings = LauncherRuntime.Settings;
        string repo = settings.Ui.SelectedRepo;
        // For example, with repo "x" and ActiveSlots["x"] equal to "", the empty per-repo value is
        // ignored and the shared ActiveSlot is returned.
        return repo.Length > 0 && settings.Saves.ActiveSlots.TryGetValue(repo, out string? slot) && slot.Length > 0
            ? slot
            : settings.Saves.ActiveSlot;
    }

    /// <summary>WinUI 3 用 WinRT Interop 设置文件夹选择器拥有者后 await。</summary>
    private async Task PickSavesFolderAsync()
    {
        try
        {
            FolderPicker picker = new() { SuggestedStartLocation = PickerLocationId.Desktop };
            // FolderPicker requires at least one file type filter; "*" accepts any type.
            picker.FileTypeFilter.Add("*");
            IntPtr hwnd = App.MainWindowHandle();
            if (hwnd != IntPtr.Zero)
            {
                WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
            }
            Windows.Storage.StorageFolder result = await picker.PickSingleFolderAsync();
            if (result is not null)
            {
                // Setting an explicit Dir also makes RefreshSaves stop scanning other discovered
                // roots, because it only scans them while Dir is empty.
                LauncherRuntime.Settings.Saves.Dir = result.Path;
                LauncherRuntime.Save();
                RefreshSaves();
                ShowSavesNotice("savesBrowseDone");
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException or UnauthorizedAccessException)
        {
            LauncherLog.Write("saves", "选择存档文件夹失败：" + ex.Message);
            ShowSavesNoticeText(ex.Message);
        }
    }

    /// <summary>
    /// Backs up the current saves directory. Only after a successful backup does it prune the
    /// backup directory to settings.Saves.KeepBackups and refresh the list.
    /// </summary>
    private void SavesBackup_Click(object sender, RoutedEventArgs args)
    {
        LauncherSettings settings = LauncherRuntime.Settings;
        try
        {
            SaveOperationResult result = LauncherSaves.Backup(settings, SavesDirNow());
            if (result.Ok)
            {
                LauncherSaves.PruneBackups(LauncherSaves.BackupDirOf(settings), settings.Saves.KeepBackups);
                RefreshSaves();
                ShowSavesNotice("savesBackupDone");
            }
            else
            {
                ShowSavesNoticeText(result.Error ?? string.Empty);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            ShowSavesNoticeText(ex.Message);
        }
    }

    private void SavesRefresh_Click(object sender, RoutedEventArgs args)
    {
        RefreshSaves();
    }

    /// <summary>
    /// Rebuilds the slot list from scratch. The active root's slots come first, then slots from
    /// other discovered roots that are not duplicates, but only when no explicit Dir is configured.
    /// At most 30 cards are shown, each marked active or not as described below.
    /// </summary>
    internal void RefreshSaves()
    {
        SavesSlotsPanel.Children.Clear();
        _saveRowStops.Clear();
        LauncherSettings settings = LauncherRuntime.Settings;
        List<SaveRoot> roots = LauncherSaves.DiscoverRoots(settings);
        List<(SaveRoot Root, SaveSlot Slot)> slots = [];
        // Duplicates are detected by the key id|title|size, ignoring case. For example,
        // "1|Farm|2048" found in the active root and again in another root is listed only once, as
        // the active root's copy.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        string activeSavesDir = LauncherSaves.CanonicalPath(SavesDirNow());
        SaveRoot? activeRoot = roots.FirstOrDefault(r =>
            string.Equals(LauncherSaves.CanonicalPath(r.SavesDir), activeSavesDir, StringComparison.OrdinalIgnoreCase));
        // The active root's slots are listed without error handling here, unlike the other roots
        // below.
        List<SaveSlot> activeSlots = activeRoot is not null ? LauncherSaves.ListSlots(activeRoot.SavesDir) : [];
        // 先加当前仓库期望目录里的槽位，避免扫描顺序把它们排在别的目录后面。
        if (activeRoot is not null)
        {
            foreach (SaveSlot slot in activeSlots)
            {
                // Slots in the active root are added without a duplicate check, so all of them
                // always appear; they only seed the seen set for the other roots.
                seen.Add($"{slot.Id}|{slot.Title}|{slot.Size}");
                slots.Add((activeRoot, slot));
            }
        }
        // Other roots are scanned only when the user has not chosen an explicit saves directory.
        if (settings.Saves.Dir.Length == 0)
        {
            foreach (SaveRoot root in roots)
            {
                if (activeRoot is not null && string.Equals(LauncherSaves.CanonicalPath(root.SavesDir), activeSavesDir, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // A root that cannot be read is skipped silently, so one bad directory does not
                // hide the others.
                try
                {
                    foreach (SaveSlot slot in LauncherSaves.ListSlots(root.SavesDir))
                    {
                        if (!seen.Add($"{slot.Id}|{slot.Title}|{slot.Size}"))
                        {
                            continue;
                        }
                        slots.Add((root, slot));
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
        string repo = settings.Ui.SelectedRepo;
        // The pending source is the directory recorded by MarkActiveSlot for this repo, if any, in
        // canonical form so it can be compared with each card's root.
        string pendingDir = repo.Length > 0 && settings.Saves.PendingSlotSources.TryGetValue(repo, out string? pd)
            ? LauncherSaves.CanonicalPath(pd) : string.Empty;
        string activeSlotId = ActiveSlotForCurrentRepo();
        // True only when the active id exists in the active root; this decides the fallback rule
        // for highlighting duplicates.
        bool hasActiveSlot = activeSlotId.Length > 0 && activeSlots.Any(slot =>
            string.Equals(slot.Id, activeSlotId, StringComparison.OrdinalIgnoreCase));
        bool hasRoot = roots.Count > 0;
        // The status card is shown only when no root was discovered. The empty card is shown only
        // when roots exist but no slots were found.
        SavesStatusCard.Visibility = hasRoot ? Visibility.Collapsed : Visibility.Visible;
        SavesEmptyCard.Visibility = hasRoot && slots.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        SavesEmptyTitle.Text = Get("savesEmptyTitle");
        SavesEmptyBody.Text = Get("savesEmptyBody");
        // The old cards are gone, so any selection pointing at them is dropped and the action
        // buttons fall back to their unselected labels.
        ClearSaveSelection();
        // The limit applies after de-duplication and after ordering the active root first, so the
        // active root's slots are the least likely to be cut.
        const int maxSlots = 30;
        foreach ((SaveRoot root, SaveSlot slot) in slots.Take(maxSlots))
        {
            // Falls back to the raw id when the cleaned title is empty.
            string displayTitle = slot.CleanTitle.Length > 0 ? slot.CleanTitle : slot.Id;
            string? badge;
            // An autosave gets the autosave badge, a numbered manual slot gets the formatted
            // number badge, and any other slot gets no badge.
            if (slot.IsAutosave)
            {
                badge = Get("savesSlotAutosaveBadge");
            }
            else if (slot.SlotNumber is int slotNumber)
            {
                badge = string.Format(System.Globalization.CultureInfo.CurrentCulture, Get("savesSlotManualBadgeFormat"), slotNumber);
            }
            else
            {
                badge = null;
            }
            string meta = slot.IsAutosave
                ? $"{root.Label} · {Get("savesSlotAutosaveHint")} · {slot.ModifiedLabel} · {slot.SizeLabel}"
                : $"{root.Label} · {slot.ModifiedLabel} · {slot.SizeLabel}";
            // Example: active id "s1" appears in root A, the active directory, and in root B with
            // a different size. With no pending source, hasActiveSlot is true, so only A's card is
            // marked active. If a pending source names B, only B's card is marked.
            string slotSavesDir = LauncherSaves.CanonicalPath(root.SavesDir);
            bool isActive = activeSlotId.Length > 0
                && string.Equals(activeSlotId, slot.Id, StringComparison.OrdinalIgnoreCase)
                // 导入时优先按「导入来源目录 + 槽位」打标记。若没有导入来源记录，
                // 就退回常规的激活槽判断，确保重复槽位只能高亮真正生效的那一份。
                && (pendingDir.Length > 0
                    ? string.Equals(slotSavesDir, pendingDir, StringComparison.OrdinalIgnoreCase)
                    : !hasActiveSlot || string.Equals(slotSavesDir, activeSavesDir, StringComparison.OrdinalIgnoreCase));
            Button card = new() { Padding = new Thickness(12, 10, 12, 10), BorderThickness = new Thickness(1), BorderBrush = _lineBrush, Background = _cardBrush, CornerRadius = new CornerRadius(10), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Center };
            Grid row = new() { ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Border slotIconFrame = new() { Width = 48, Height = 48, CornerRadius = new CornerRadius(10), Background = _accentSoftBrush, VerticalAlignment = VerticalAlignment.Center, Child = new FontIcon { Glyph = "\uE8D5", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 19, Foreground = _onAccentSoftBrush } };
            Grid.SetColumn(slotIconFrame, 0);
            row.Children.Add(slotIconFrame);
            StackPanel info = new() { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
            StackPanel titleRow = new() { Orientation = Orientation.Horizontal, Spacing = 7, VerticalAlignment = VerticalAlignment.Center };
            titleRow.Children.Add(new TextBlock { Text = displayTitle, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = _textBrush, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
            if (badge is not null)
            {
                titleRow.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(6, 1, 6, 1),
                    BorderThickness = new Thickness(1),
                    BorderBrush = _lineBrush,
                    Background = slot.IsAutosave ? _cardBrush : _accentSoftBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = badge,
                        FontSize = 10,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = slot.IsAutosave ? _mutedBrush : _onAccentSoftBrush
                    }
                });
            }
            info.Children.Add(titleRow);
            info.Children.Add(new TextBlock { Text = meta, FontSize = 11, Foreground = _mutedBrush, TextWrapping = TextWrapping.Wrap });
            Grid.SetColumn(info, 1);
            row.Children.Add(info);
            StackPanel endPanel = new() { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
            if (isActive) endPanel.Children.Add(new TextBlock { Text = Get("savesActiveAction"), FontSize = 11, Foreground = _accentBrush, VerticalAlignment = VerticalAlignment.Center });
            endPanel.Children.Add(new FontIcon { Glyph = "\uE76C", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 11, Foreground = _mutedBrush, VerticalAlignment = VerticalAlignment.Center });
            Grid.SetColumn(endPanel, 2);
            row.Children.Add(endPanel);
            card.Content = row;
            // The click handler captures this card's root and slot so that selecting a card fills
            // the selection fields without any lookup.
            card.Click += (_, _) => SelectSave(root.SavesDir, slot.Id, slot.Dir, displayTitle, card);
            // Hover tinting is skipped for the selected card so that its accent highlight survives
            // the pointer moving over it and away.
            card.PointerEntered += (_, _) => { if (_selectedSaveCard != card) card.Background = _accentSoftBrush; };
            card.PointerExited += (_, _) => { if (_selectedSaveCard != card) card.Background = _cardBrush; };
            AutomationProperties.SetName(card, displayTitle + " · " + meta);
            // 给 UIA 自动化用的稳定 ID。
            AutomationProperties.SetAutomationId(card, "SaveSlot_" + slot.Id);
            LauncherCornerStyle.Sweep(card);
            _saveRowStops.Add(card);
            SavesSlotsPanel.Children.Add(card);
        }
    }

    private void ShowSavesNotice(string key) => ShowSavesNoticeText(Get(key));

    /// <summary>
    /// Unlike the action notice, this text has no timer and stays until the next message replaces
    /// it. With reduced motion it appears at once; otherwise it fades in over 190 ms while rising 5
    /// px over 225 ms.
    /// </summary>
    private void ShowSavesNoticeText(string message)
    {
        SavesActionNoticeText.Text = message;
        SavesActionNoticeText.Visibility = Visibility.Visible;
        if (_reduceMotion)
        {
            SavesActionNoticeText.Opacity = 1;
            return;
        }
        AnimatePair(SavesActionNoticeText, SavesActionNoticeMotion, 0, 1, 5, 0, 0, 190);
    }

}
