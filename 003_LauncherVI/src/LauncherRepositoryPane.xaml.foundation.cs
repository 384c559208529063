/*
 * Sets up the pane's shared state and the repository section. The constructor reads the palette
 * brushes, wires the saves buttons and applies fallback text and colours. Pane_Loaded then
 * triggers LoadApiRepositoriesAsync, which calls BuildRepositoryRows once before fetching, to show
 * loading text, and once afterwards to show an error, an empty note or one row per catalog entry.
 * Inside each row, choosing a version fills the build picker through PopulateBuildBox, and the
 * install button hands the chosen pair to StartApiInstall. ShowSection switches between the
 * repositories and saves sections with a staged animation, and FocusStops exposes the keyboard
 * order for whichever section is shown.
 */
using System.Net.Http;
using System.IO;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using LauncherVI.Engine;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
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
    /// Set while a saves import, export or restore is running; the handlers check it at entry and
    /// return early when it is set.
    /// </summary>
    private bool _savesBusy;
    private Button? _selectedSaveCard;
    /// <summary>
    /// _apiLoading is true while a fetch is in flight, which makes BuildRepositoryRows show loading
    /// text. _apiRequested ensures Pane_Loaded starts the fetch only once per pane instance, even
    /// if the pane is loaded again.
    /// </summary>
    private bool _apiLoading;
    private bool _apiRequested;
    /// <summary>
    /// Created lazily by whichever of the catalog fetch or the install runs first, then shared by
    /// both.
    /// </summary>
    private RepositoryDownloader? _downloader;
    private Brush _installedBrush;
    private Brush _availableBrush;
    /// <summary>
    /// The running storyboards are kept so a newer transition can stop an older one; completion
    /// handlers compare against the field to ignore stale runs.
    /// </summary>
    private Storyboard? _sectionStoryboard;
    private Storyboard? _noticeStoryboard;
    private bool _showSaves;
    /// <summary>
    /// False until the first ShowSection, which then shows the target section without an outgoing
    /// animation.
    /// </summary>
    private bool _hasSelectedSection;
    private bool _reduceMotion;
    /// <summary>
    /// A non-null job means an install is running. StartApiInstall refuses to start a second one,
    /// and the cancel button acts only on this job.
    /// </summary>
    private LauncherJob? _job;
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Remembers which text key the visible action notice shows, so ApplyLocalization can
    /// re-translate it while it is on screen.
    /// </summary>
    private string? _actionNoticeKey;
    private Brush _cardBrush;
    private Brush _lineBrush;
    private Brush _titleBrush;
    private Brush _textBrush;
    private Brush _mutedBrush;
    private Brush _accentBrush;
    private Brush _accentSoftBrush;
    private Brush _onAccentSoftBrush;

    private readonly List<RepositoryRow> _rows = [];
    private readonly List<Control> _focusStops = [];

    // 版本与构建来自本站 API。
    private IReadOnlyList<RepositoryRecord> _apiRepositories = Array.Empty<RepositoryRecord>();
    private string _apiError = string.Empty;
    private string _language = "zh-CN";
    /// <summary>
    /// How long the action notice stays fully visible before NoticeTimer_Tick fades it out; each
    /// new notice restarts the full interval.
    /// </summary>
    private readonly DispatcherTimer _noticeTimer = new() { Interval = TimeSpan.FromMilliseconds(2600) };

    /// <summary>
    /// The translation function supplied by ApplyLocalization; it starts as the built-in fallback
    /// table so Get works before any localization arrives.
    /// </summary>
    private Func<string, string> _text = FallbackText;

    /// <summary>
    /// The order matters: StateBrush falls back to _accentBrush, so the accent brush must be read
    /// before the state brushes. DemoCancelButton goes into _focusStops first because
    /// BuildRepositoryRows removes every stop except that one.
    /// </summary>
    public LauncherRepositoryPane()
    {
        InitializeComponent();
        _cardBrush = (Brush)Resources["RepositoryCardBrush"];
        _lineBrush = (Brush)Resources["RepositoryLineBrush"];
        _titleBrush = (Brush)Resources["RepositoryTitleBrush"];
        _textBrush = (Brush)Resources["RepositoryTextBrush"];
        _mutedBrush = (Brush)Resources["RepositoryMutedBrush"];
        _accentBrush = (Brush)Resources["RepositoryAccentBrush"];
        _accentSoftBrush = (Brush)Resources["RepositoryAccentSoftBrush"];
        _onAccentSoftBrush = (Brush)Resources["RepositoryOnAccentSoftBrush"];
        _focusStops.Add(DemoCancelButton);
        _installedBrush = StateBrush("SystemFillColorSuccessBrush");
        _availableBrush = StateBrush("SystemFillColorCautionBrush");
        ApplyLocalization(FallbackText);
        _noticeTimer.Tick += NoticeTimer_Tick;
        InitSavesActions();
        ApplyPalette(_cardBrush, _lineBrush, _titleBrush, _textBrush, _mutedBrush, _accentBrush, _accentSoftBrush, _onAccentSoftBrush);
    }

    /// <summary>
    /// True while any row's version or build dropdown is open.
    /// </summary>
    internal bool IsMenuOpen => _rows.Any(row => row.VersionBox.IsDropDownOpen || row.BuildBox.IsDropDownOpen);

    /// <summary>
    /// Pairs each row's update and install buttons for left and right navigation; a positive
    /// direction moves from update to install and a negative one moves back. Rows without an update
    /// button, including every row built by BuildRepositoryRow, never match, so the result is null.
    /// </summary>
    internal Control? FindHorizontalStop(Control focused, int direction)
    {
        foreach (RepositoryRow row in _rows)
        {
            if (row.UpdateButton is null) continue;
            if (ReferenceEquals(focused, row.UpdateButton) && direction > 0) return row.InstallButton;
            if (ReferenceEquals(focused, row.InstallButton) && direction < 0) return row.UpdateButton;
        }
        return null;
    }

    internal void ShowSection(bool showSaves, bool reduceMotion)
    {
        _reduceMotion = reduceMotion;
        // Asking for the section already shown does nothing except record the reduce-motion
        // preference for later notices.
        if (_hasSelectedSection && _showSaves == showSaves) return;
        _sectionStoryboard?.Stop();
        _sectionStoryboard = null;
        bool initial = !_hasSelectedSection;
        bool outgoingIsSaves = _showSaves;
        // A transition is starting from a possibly half-finished one, so the outgoing section is
        // reset to fully visible, the other is hidden and both header offsets go back to zero
        // before the new animation starts.
        if (!initial)
        {
            FrameworkElement current = outgoingIsSaves ? SavesSection : RepositoriesSection;
            StackPanel other = outgoingIsSaves ? RepositoriesSection : SavesSection;
            current.Visibility = Visibility.Visible;
            current.Opacity = 1;
            other.Visibility = Visibility.Collapsed;
            other.Opacity = 1;
            (outgoingIsSaves ? SavesHeaderMotion : RepositoryHeaderMotion).Y = 0;
            (outgoingIsSaves ? RepositoryHeaderMotion : SavesHeaderMotion).Y = 0;
        }
        else
        {
            StackPanel target = showSaves ? SavesSection : RepositoriesSection;
            // On the first call the target starts collapsed, so the code below brings it in
            // without an outgoing section.
            target.Visibility = Visibility.Collapsed;
            target.Opacity = 1;
        }
        FrameworkElement incoming = showSaves ? SavesSection : RepositoriesSection;
        TranslateTransform incomingMotion = showSaves ? SavesHeaderMotion : RepositoryHeaderMotion;
        FrameworkElement? outgoing = initial ? null : outgoingIsSaves ? SavesSection : RepositoriesSection;
        TranslateTransform outgoingMotion = outgoingIsSaves ? SavesHeaderMotion : RepositoryHeaderMotion;
        _showSaves = showSaves;
        _hasSelectedSection = true;
        // The saves refresh is queued instead of run inline. It checks _showSaves again when it
        // runs, so a quick switch back to repositories skips the rebuild.
        if (showSaves) DispatcherQueue.TryEnqueue(() => { if (_showSaves) RefreshSaves(); });
        // Every section switch starts at the top of the scroller, with no scroll animation.
        PaneScroller.ChangeView(null, 0, null, disableAnimation: true);
        incoming.IsHitTestVisible = true;
        if (outgoing is not null) outgoing.IsHitTestVisible = false;
        if (reduceMotion)
        {
            if (outgoing is not null) { outgoing.Visibility = Visibility.Collapsed; outgoing.Opacity = 1; outgoingMotion.Y = 0; }
            incoming.Visibility = Visibility.Visible;
            incoming.Opacity = 1;
            incomingMotion.Y = 0;
            return;
        }
        incoming.Visibility = Visibility.Visible;
        incoming.Opacity = 0.0;
        // The incoming section starts transparent and 8 px lower before the storyboard moves it
        // into place.
        incomingMotion.Y = 8;
        // 新内容延迟进入并降低初始高度，让离开内容先削弱，避免两组内容同时争抢视觉层级。
        Storyboard storyboard = new();
        if (outgoing is not null)
        {
            AddAnimation(storyboard, outgoing, "Opacity", 1, 0, 0, 150, 0);
            AddAnimation(storyboard, outgoingMotion, "Y", 0, -5, 0, 180, 0);
        }
        // Timing: the outgoing section fades over 150 ms and slides up 5 px over 180 ms. The
        // incoming one waits 65 ms (0 on the first show), fades over 240 ms and settles over 290
        // ms, so a switch finishes at 355 ms.
        AddAnimation(storyboard, incoming, "Opacity", 0, 1, initial ? 0 : 65, 240, 0);
        AddAnimation(storyboard, incomingMotion, "Y", 8, 0, initial ? 0 : 65, 290, 0);
        storyboard.Completed += (_, _) =>
        {
            // A storyboard replaced by a newer switch must not collapse the section the newer one
            // is showing.
            if (!ReferenceEquals(_sectionStoryboard, storyboard)) return;
            if (outgoing is not null) { outgoing.Visibility = Visibility.Collapsed; outgoing.Opacity = 1; outgoingMotion.Y = 0; }
            incoming.Opacity = 1;
            incomingMotion.Y = 0;
            storyboard.Stop();
            _sectionStoryboard = null;
        };
        _sectionStoryboard = storyboard;
        storyboard.Begin();
    }

    /// <summary>
    /// A blank language is ignored. The value only affects TitleLocale, which rows pick up the next
    /// time they are built, because nothing is rebuilt here.
    /// </summary>
    internal void ApplyLanguage(string language)
    {
        if (!string.IsNullOrWhiteSpace(language)) _language = language;
    }

    internal void ApplyLocalization(Func<string, string> text)
    {
        // A null function falls back to the built-in table, so Get always has a source.
        _text = text ?? FallbackText;
        RepositoryHeading.Text = Get("repositoryHeading");
        RepositoryDescription.Text = Get("repositoryDescription");
        DemoBannerTitle.Text = Get("repositoryDemoBannerTitle");
        DemoBannerBody.Text = Get("repositoryDemoBannerBody");
        RepositoryEmptyText.Text = Get("repositoryLocalEmptyTitle") + "：" + Get("repositoryLocalEmptyBody");

        CandidatesHeading.Text = Get("repositoryCandidatesHeading");
        CandidatesDescription.Text = Get("repositoryCandidatesDescription");

        DemoProgressTitle.Text = Get("repositoryDemoProgressTitle");
        DemoCancelText.Text = Get("repositoryDemoCancel");
        AutomationProperties.SetName(DemoCancelButton, DemoCancelText.Text);

        SavesHeading.Text = Get("savesHeading");
        SavesDescription.Text = Get("savesDescription");
        SavesUnavailableTitle.Text = Get("savesUnavailableTitle");
        SavesUnavailableBody.Text = Get("savesUnavailableBody");
        SavesEmptyTitle.Text = Get("savesEmptyTitle");
        SavesEmptyBody.Text = Get("savesEmptyBody");
        SavesBrowseButton.Content = Get("savesBrowsePreviewAction");
        SavesBackupButton.Content = Get("savesBackupAction");
        SavesRefreshButton.Content = Get("savesRefreshAction");
        SavesImportButton.Content = Get("savesImportAction");
        SavesExportButton.Content = Get("savesExportAction");
        SavesRestoreButton.Content = Get("savesRestoreAction");
        SaveRevealActionButton.Content = Get("savesRevealAction");
        SaveExportSlotActionButton.Content = Get("savesExportSlotAction");
        SaveSetActiveActionButton.Content = Get("savesSetActiveAction");
        SaveDeleteActionButton.Content = Get("savesDeleteAction");
        SavesActionNoticeText.Text = string.Empty;

        // Existing rows are relabelled in place, because rows are otherwise only relabelled when
        // they are rebuilt.
        foreach (RepositoryRow row in _rows)
        {
            ToolTipService.SetToolTip(row.InstallButton, Get("repositoryInstallTooltip"));
            AutomationProperties.SetName(row.InstallButton, Get("repositoryInstallTooltip") + " · " + row.Name);
            if (row.UpdateButton is not null)
            {
                row.UpdateButton.Content = Get("repositoryUpdatePreviewAction");
                ToolTipService.SetToolTip(row.UpdateButton, Get("repositoryUpdatePreviewTooltip"));
                AutomationProperties.SetName(row.UpdateButton, Get("repositoryUpdatePreviewAction") + " · " + Get("repositoryUpdatePreviewTooltip"));
            }
        }
        // A notice that is still showing is re-translated from its stored key instead of being
        // hidden.
        if (_actionNoticeKey is not null) ActionNoticeText.Text = Get(_actionNoticeKey);
    }

    /// <summary>
    /// Built again on every call, so dialogs always use the palette most recently passed to
    /// ApplyPalette.
    /// </summary>
    private LauncherDialogTheme DialogTheme() => LauncherDialogTheme.FromBrushes(
        _cardBrush, _lineBrush, _titleBrush, _textBrush, _mutedBrush, _accentBrush, LauncherDialogTheme.RoundedFromResources());

    /// <summary>
    /// The brushes are stored first so that rows and save cards built later use them. Existing
    /// repository rows are recoloured in place; save slot cards are not touched here and pick up
    /// the stored brushes on their next RefreshSaves.
    /// </summary>
    internal void ApplyPalette(
        Brush card,
        Brush line,
        Brush title,
        Brush text,
        Brush muted,
        Brush accent,
        Brush accentSoft,
        Brush onAccentSoft)
    {
        _cardBrush = card;
        _lineBrush = line;
        _titleBrush = title;
        _textBrush = text;
        _mutedBrush = muted;
        _accentBrush = accent;
        _accentSoftBrush = accentSoft;
        _onAccentSoftBrush = onAccentSoft;

        RepositoryHeading.Foreground = title;
        RepositoryDescription.Foreground = muted;
        DemoBanner.Background = accentSoft;
        DemoBanner.BorderBrush = line;
        DemoBannerTitle.Foreground = onAccentSoft;
        DemoBannerBody.Foreground = onAccentSoft;
        DemoBannerIcon.Foreground = onAccentSoft;
        foreach (Button button in new[] { SaveRevealActionButton, SaveExportSlotActionButton, SaveSetActiveActionButton, SaveDeleteActionButton, SavesBrowseButton, SavesBackupButton, SavesRefreshButton, SavesImportButton, SavesExportButton, SavesRestoreButton })
        {
            button.Background = accentSoft;
            button.Foreground = onAccentSoft;
            SetFocusBrushes(button, accent, accentSoft);
        }
        SavesActionNoticeText.Foreground = accent;
        CandidatesHeading.Foreground = title;
        CandidatesDescription.Foreground = muted;
        RepositoryEmptyText.Foreground = muted;
        DemoProgressCard.Background = card;
        DemoProgressCard.BorderBrush = line;
        DemoProgressTitle.Foreground = text;
        DemoProgressStep.Foreground = muted;
        DemoProgressPercent.Foreground = accent;
        DemoProgressBar.Foreground = accent;
        DemoCancelButton.BorderBrush = line;
        DemoCancelButton.Foreground = muted;
        ActionNotice.Background = accentSoft;
        ActionNotice.BorderBrush = line;
        ActionNoticeText.Foreground = onAccentSoft;
        SavesHeading.Foreground = title;
        SavesDescription.Foreground = muted;
        SavesStatusCard.Background = card;
        SavesStatusCard.BorderBrush = line;
        SavesUnavailableTitle.Foreground = text;
        SavesUnavailableBody.Foreground = muted;
        SavesIcon.Foreground = accent;
        SavesEmptyCard.Background = card;
        SavesEmptyCard.BorderBrush = line;
        SavesEmptyTitle.Foreground = muted;
        SavesEmptyBody.Foreground = muted;

        foreach (RepositoryRow row in _rows)
        {
            row.Card.Background = card;
            row.Card.BorderBrush = line;
            row.NameText.Foreground = text;
            row.Status.Foreground = muted;
            // The icon frame and badges use the soft accent with an accent foreground, while the
            // install button uses the soft accent with the on-soft-accent foreground.
            row.ApplyIconPalette(accentSoft, accent);
            row.ApplyChipPalette(accentSoft, accent);
            row.InstallButton.Background = accentSoft;
            row.InstallIcon.Foreground = onAccentSoft;
            if (row.UpdateButton is not null)
            {
                row.UpdateButton.Background = accentSoft;
                row.UpdateButton.Foreground = onAccentSoft;
                SetFocusBrushes(row.UpdateButton, accent, accentSoft);
            }
            row.DemoStatus.Foreground = accent;
            row.DemoBar.Foreground = accent;
            SetFocusBrushes(row.InstallButton, accent, accentSoft);
        }
        SetFocusBrushes(DemoCancelButton, accent, accentSoft);
    }

    internal Control[] FocusStops()
    {
        if (!_showSaves)
        {
            // In the repositories section, stops that are disabled, hidden or not tab stops are
            // filtered out, for example a disabled install button or a collapsed build picker.
            return [.. _focusStops.Where(control =>
                control.IsEnabled && control.Visibility == Visibility.Visible && control.IsTabStop)];
        }
        // In the saves section the slot cards come first, followed by the action buttons in a
        // fixed order; none of these are filtered.
        return [.. _saveRowStops, SaveRevealActionButton, SaveExportSlotActionButton, SaveSetActiveActionButton, SaveDeleteActionButton,
            SavesBrowseButton, SavesBackupButton, SavesRestoreButton, SavesImportButton, SavesExportButton, SavesRefreshButton];
    }

    internal void ReloadRepositoryRows()
    {
        // Before the pane is loaded nothing is built, since Pane_Loaded performs the first build
        // itself.
        if (!IsLoaded) return;
        BuildRepositoryRows();
    }

    private void BuildRepositoryRows()
    {
        RepositoryListPanel.Children.Clear();
        _rows.Clear();
        // Every row control is removed from the focus list, but the cancel button stays because it
        // belongs to the pane rather than to a row.
        _focusStops.RemoveAll(control => !ReferenceEquals(control, DemoCancelButton));

        // Loading text takes precedence over an error, an error over an empty catalog, and only a
        // non-empty catalog produces rows.
        if (_apiLoading)
        {
            ShowRepositoryEmpty(Get("repositoryApiLoading"));
            return;
        }
        if (_apiError.Length > 0)
        {
            ShowRepositoryEmpty(_apiError);
            return;
        }
        if (_apiRepositories.Count == 0)
        {
            ShowRepositoryEmpty(Get("repositoryApiEmpty"));
            return;
        }
        RepositoryEmptyText.Visibility = Visibility.Collapsed;
        foreach (RepositoryRecord repository in _apiRepositories)
            RepositoryListPanel.Children.Add(BuildRepositoryRow(repository).Card);
    }

    /// <summary>候选区状态文案（加载中/读取失败/目录为空）统一进占位文本框。</summary>
    private void ShowRepositoryEmpty(string text)
    {
        RepositoryEmptyText.Text = text;
        RepositoryEmptyText.Visibility = Visibility.Visible;
    }

    private RepositoryRow BuildRepositoryRow(RepositoryRecord repository)
    {
        // showUpdatePreview is false, so rows built here never get an update button.
        RepositoryRow row = new(
            repository.Repo, false, BrandsOf(repository), LauncherIcons.Resolve(repository.Repo, repository.Icon));
        row.NameText.Text = repository.Title(TitleLocale);
        row.Status.Text = repository.Description(TitleLocale);
        row.ApplyIconPalette(_accentSoftBrush, _accentBrush);
        row.ApplyChipPalette(_accentSoftBrush, _accentBrush);
        // 先按品牌过滤版本；具体构建在选中版本后再匹配。
        IReadOnlyList<RepositoryVersion> filtered = RepositoryBuildMatcher.FilterVersionsByVendors(
            repository.Versions, LauncherRepositoryFilterStore.SelectedBrands,
            version => LauncherInstalledBuilds.IsVersionInstalled(repository.Repo, version.Name));
        // Only the brand-filtered versions are listed, in the order LauncherVersionOrder.Sort
        // returns; each is coloured by whether it is installed.
        foreach (RepositoryVersion version in LauncherVersionOrder.Sort(filtered))
        {
            bool installed = LauncherInstalledBuilds.IsVersionInstalled(repository.Repo, version.Name);
            ComboBoxItem item = new()
            {
                Content = version.DisplayName + " · " + (installed ? Get("repositoryVersionInstalled") : Get("repositoryVersionAvailable")),
                Tag = version, FontSize = 11, Foreground = installed ? _installedBrush : _availableBrush
            };
            row.VersionBox.Items.Add(item);
        }
        // The handler is attached before SelectedIndex is set below, so selecting index 0 fills
        // the build picker straight away.
        row.VersionBox.SelectionChanged += (_, _) =>
        {
            if (row.VersionBox.SelectedItem is ComboBoxItem { Tag: RepositoryVersion selected })
                PopulateBuildBox(row, repository, selected);
        };
        // When versions exist but none pass the brand filter, the row is disabled and explains
        // why. A repository with no versions at all is left enabled, and its install click shows
        // the unavailable notice.
        if (filtered.Count > 0) row.VersionBox.SelectedIndex = 0;
        else if (repository.Versions.Count > 0)
        {
            row.VersionBox.IsEnabled = false;
            row.BuildBox.Visibility = Visibility.Collapsed;
            row.InstallButton.IsEnabled = false;
            row.DemoStatus.Visibility = Visibility.Visible;
            row.DemoStatus.Text = Get("repositoryNoCompatibleVersions");
        }
        // The selection is read when the button is clicked; a missing version or build shows the
        // unavailable notice instead of starting a download.
        row.InstallButton.Click += (_, _) =>
        {
            RepositoryVersion? version = SelectedVersion(row);
            if (version is null) { ShowActionNotice("repositoryActionUnavailable"); return; }
            RepositoryBuild? build = SelectedBuild(row);
            if (build is null) { ShowActionNotice("repositoryActionUnavailable"); return; }
            StartApiInstall(repository, version, build, row);
        };
        ToolTipService.SetToolTip(row.InstallButton, Get("repositoryDownloadAction"));
        AutomationProperties.SetName(row.InstallButton, Get("repositoryDownloadAction") + " · " + row.NameText.Text);
        AutomationProperties.SetName(row.VersionBox, row.NameText.Text + " · " + Get("repositoryVersionLabel"));
        AutomationProperties.SetName(row.BuildBox, row.NameText.Text + " · " + Get("repositoryBuildLabel"));
        // The compact layout is recomputed on every size change of the row.
        row.RootGrid.SizeChanged += (_, args) => ConfigureResponsiveRow(row, args.NewSize.Width);
        _rows.Add(row);
        // Focus order within a row is version picker, build picker, install button, and then the
        // uninstall button when present.
        _focusStops.Add(row.VersionBox);
        _focusStops.Add(row.BuildBox);
        _focusStops.Add(row.InstallButton);
        // A repo deployed on this machine also gets the remove button for its local port.
        if (LauncherRuntime.Catalog.Find(repository.Repo) is { Installed: true } project) AddUninstallButton(row, project);
        LauncherCornerStyle.Sweep(row.Card);
        return row;
    }

    private static RepositoryVersion? SelectedVersion(RepositoryRow row)
        => (row.VersionBox.SelectedItem as ComboBoxItem)?.Tag as RepositoryVersion;

    private static RepositoryBuild? SelectedBuild(RepositoryRow row)
        => (row.BuildBox.SelectedItem as ComboBoxItem)?.Tag as RepositoryBuild;

    private void PopulateBuildBox(RepositoryRow row, RepositoryRecord repository, RepositoryVersion version)
    {
        row.BuildBox.Items.Clear();
        IReadOnlyList<RepositoryBuild> builds = version.Builds;
        // Automatic matching runs only when there is more than one build to choose between.
        RepositoryBuild? autoMatch = builds.Count > 1
            ? RepositoryBuildMatcher.SelectByVendors(builds, LauncherRepositoryFilterStore.SelectedBrands)
            : null;
        // With one build the picker stays hidden but still holds that build, so SelectedBuild
        // returns it. With no builds the picker is empty and an install click shows the
        // unavailable notice.
        if (builds.Count <= 1)
        {
            row.BuildBox.Visibility = Visibility.Collapsed;
            if (builds.Count == 1)
            {
                row.BuildBox.Items.Add(new ComboBoxItem { Tag = builds[0] });
                row.BuildBox.SelectedIndex = 0;
            }
        }
        else
        {
            row.BuildBox.Visibility = Visibility.Visible;
            foreach (RepositoryBuild build in builds)
            {
                // Each build is labelled with the version's build time, its localized label, its
                // vendors and its installed state.
                bool installed = LauncherInstalledBuilds.Find(repository.Repo, version.Name, build.Id) is not null;
                ComboBoxItem item = new()
                {
                    Content = $"{BuiltAtText(version.BuiltAt)} · {build.Label(TitleLocale)} · {VendorsOf(build)} · {(installed ? Get("repositoryVersionInstalled") : Get("repositoryVersionAvailable"))}",
                    Tag = build, FontSize = 11, Foreground = installed ? _installedBrush : _availableBrush
                };
                row.BuildBox.Items.Add(item);
            }
            List<RepositoryBuild> ordered = builds.ToList();
            // 有自动匹配就选它；否则选第一个并提示。
            row.BuildBox.SelectedIndex = autoMatch is null ? 0 : Math.Max(0, ordered.IndexOf(autoMatch));
        }
        // The install icon and tooltip depend on whether any build of this version is installed,
        // not only the selected build.
        bool installedVersion = LauncherInstalledBuilds.IsVersionInstalled(repository.Repo, version.Name);
        row.InstallIcon.Glyph = installedVersion ? "\uE72C" : "\uE896";
        ToolTipService.SetToolTip(row.InstallButton, installedVersion ? Get("repositoryReinstallAction") : Get("repositoryDownloadAction"));
        // The match or no-match message appears only when there is a real choice of builds;
        // otherwise the status line is hidden.
        if (builds.Count > 1)
        {
            row.DemoStatus.Visibility = Visibility.Visible;
            row.DemoStatus.Text = autoMatch is null
                ? Get("repositoryBuildNoMatch")
                : string.Format(Get("repositoryBuildMatchedFormat"), autoMatch.Label(TitleLocale));
        }
        else row.DemoStatus.Visibility = Visibility.Collapsed;
    }

    /// <summary>构建适配的显卡厂商；数据里可能多厂商共存。</summary>
    private static string VendorsOf(RepositoryBuild build)
        => build.Vendors.Count == 0 ? "NVIDIA / AMD" : string.Join(" + ", build.Vendors);

    /// <summary>构建时间 ISO-8601（往往带 Z）→ 本机时间 yyyy.MM.dd HH:mm；解析不了就空着。</summary>
    private static string BuiltAtText(string? builtAt)
    {
        // With AssumeUniversal, a value without an offset is read as UTC before being converted to
        // local time for display.
        if (string.IsNullOrWhiteSpace(builtAt)) return string.Empty;
        if (!DateTimeOffset.TryParse(builtAt, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal
                | System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTimeOffset parsed))
            return string.Empty;
        return parsed.ToLocalTime().ToString("yyyy.MM.dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so a category such as "nvidia" or any unknown category
    /// is dropped.
    /// </summary>
    private static IReadOnlyList<string> BrandsOf(RepositoryRecord repository)
        => repository.Categories.Select(category => category switch
        {
            "Nvidia" => "nvidia",
            "AMD" => "amd",
            "Intel" => "intel",
            _ => null
        }).OfType<string>().ToList();

    /// <summary>
    /// Anything other than the three listed languages, including the default "zh-CN", maps to
    /// "zh-CN".
    /// </summary>
    private string TitleLocale => _language switch
    {
        "zh-Hant" => "zh-TW",
        "en" => "en",
        "ja" => "ja",
        _ => "zh-CN"
    };

    /// <summary>
    /// Reads a brush from the application resources; when the key is missing, is not a brush or the
    /// lookup throws, it returns _accentBrush.
    /// </summary>
    private Brush StateBrush(string key)
    {
        try
        {
            if (Application.Current?.Resources?.TryGetValue(key, out object? value) == true && value is Brush brush)
                return brush;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            LauncherLog.Write("repository", "读取状态色失败：" + ex.Message);
        }
        return _accentBrush;
    }

    private async Task LoadApiRepositoriesAsync()
    {
        _downloader ??= new RepositoryDownloader(LauncherHttpAccess.Client, "https://console.launcher.example", "https://api.launcher.example/repos");
        _apiLoading = true;
        _apiError = string.Empty;
        // This first rebuild shows the loading text while the fetch is pending.
        BuildRepositoryRows();
        try
        {
            RepositoryCatalog catalog = await _downloader.FetchCatalogAsync(CancellationToken.None).ConfigureAwait(true);
            // The fetched catalog is also published on LauncherRuntime for other parts of the
            // launcher.
            LauncherRuntime.RepositoryCatalog = catalog;
            _apiRepositories = catalog.Repositories;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or TaskCanceledException or UnauthorizedAccessException)
        {
            // After a failure the previous repository list is kept, but the error text takes
            // precedence in BuildRepositoryRows.
            _apiError = string.Format(Get("repositoryApiErrorFormat"), ex.Message);
        }
        finally
        {
            _apiLoading = false;
            // Runs on success and on a caught failure, so the loading text is always replaced.
            BuildRepositoryRows();
        }
    }

    private static void ConfigureResponsiveRow(RepositoryRow row, double width)
    {
        // Below 315 px the actions move to the second row, spanning both the text and action
        // columns, right-aligned, while the main text widens to take the action column. For
        // example, a width of 300 is compact and 320 is not.
        bool compact = width < 315;
        Grid.SetRow(row.Actions, compact ? 1 : 0);
        Grid.SetColumn(row.Actions, compact ? 1 : 2);
        Grid.SetColumnSpan(row.Actions, compact ? 2 : 1);
        row.Actions.HorizontalAlignment = compact ? HorizontalAlignment.Right : HorizontalAlignment.Stretch;
        Grid.SetColumnSpan(row.Main, compact ? 2 : 1);
    }
}
