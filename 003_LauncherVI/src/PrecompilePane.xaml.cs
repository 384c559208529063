/*
 * Shader precompilation settings pane. It loads the saved precompile options into its controls and
 * writes each user edit back to LauncherRuntime.Settings, saving at once. It decides whether the
 * selected repository can be precompiled, using either a catalog version contract or the
 * repository's adapter, and it runs one precompile job at a time with live progress. Refresh fills
 * the controls under the _loading flag and then calls UpdateSupport; when no catalog is known,
 * UpdateSupport starts a single catalog fetch that calls back into it. Run_Click owns _job and
 * _cancellation until its finally block clears them, and CancelPendingRun cancels that token.
 */
using System.Globalization;
using LauncherVI.Engine;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace LauncherVI;

public sealed partial class PrecompilePane : UserControl
{
    /// <summary>模式 Tag 与 <c>LauncherOptionSets.PrecompileModes</c> 保持一致。</summary>
    private static readonly (string Key, string Tag)[] Modes = LauncherOptionSets.PrecompileModes;

    /// <summary>
    /// Returns the key unchanged until ApplyLocalization installs a translator, so labels set
    /// before then show raw keys.
    /// </summary>
    private Func<string, string> _loc = key => key;
    /// <summary>
    /// Locale passed to the catalog record's Title. ApplyLocalization derives it from the UI
    /// language.
    /// </summary>
    private string _locale = "zh-CN";
    private Storyboard? _entranceStoryboard;
    /// <summary>
    /// True while code is writing control values, so the change handlers skip those programmatic
    /// changes instead of saving them back. It starts true because events may fire during
    /// InitializeComponent.
    /// </summary>
    private bool _loading = true;

    /// <summary>进行中的预编译任务；为 null 时可再次执行。</summary>
    private LauncherJob? _job;
    /// <summary>
    /// Created for each run in Run_Click and disposed in its finally block. CancelPendingRun
    /// cancels it.
    /// </summary>
    private CancellationTokenSource? _cancellation;

    public PrecompilePane()
    {
        InitializeComponent();
        // 主窗口可能在首页激活前就构建本框架；实际显示时重查一次，语言/仓库变更不会滞留。
        Loaded += (_, _) => Refresh();
    }

    /// <summary>刷新文案与选项列表。</summary>
    internal void ApplyLocalization(LauncherText text)
    {
        _loc = text.Get;
        // For example, "zh-Hant" becomes "zh-TW", and any language not listed falls back to
        // "zh-CN".
        _locale = text.Language switch
        {
            "zh-Hant" => "zh-TW",
            "en" => "en",
            "ja" => "ja",
            _ => "zh-CN",
        };
        ModeTitle.Text = _loc("precompileModeTitle");
        ModeHint.Text = _loc("precompileModeHint");
        ModeLabel.Text = _loc("precompileModeLabel");
        JobsLabel.Text = _loc("precompileJobsLabel");
        RunTitle.Text = _loc("precompileRunTitle");
        RunHint.Text = _loc("precompileRunHint");
        RunButton.Content = _loc("precompileRun");
        ArgsTitle.Text = _loc("precompileArgsTitle");
        ArgsHint.Text = _loc("precompileArgsHint");
        // Rebuilding the selector replaces its items with retranslated ones, so Refresh then
        // reselects the saved mode.
        FillSelectors();
        Refresh();
    }

    private void FillSelectors()
    {
        // Guards Mode_Changed while items are cleared and added, so a selection change caused by
        // the rebuild is not saved as a user choice.
        _loading = true;
        ModeSelector.Items.Clear();
        foreach (var (key, tag) in Modes)
            ModeSelector.Items.Add(new ComboBoxItem { Content = _loc(key), Tag = tag });
        _loading = false;
    }

    /// <summary>
    /// Copies each colour into the pane's own brush resources rather than replacing them, so
    /// elements that reference those resources update in place. Every argument must be a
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

    /// <summary>返回可用且可见的可聚焦控件。</summary>
    internal Control[] FocusStops()
    {
        // The array order is the focus order. Disabled or hidden controls are dropped, such as
        // RunButton while a job runs or while precompilation is unsupported.
        return new Control[] { OnLaunchToggle, ModeSelector, JobsBox, RunButton, ArgsBox }
            .Where(control => control.IsEnabled && control.Visibility == Visibility.Visible)
            .ToArray();
    }

    /// <summary>从持久化配置刷新控件（语言/仓库/运行上下文变化时）。</summary>
    internal void Refresh()
    {
        var settings = LauncherRuntime.Settings;
        var precompile = settings.Precompile;

        _loading = true;
        OnLaunchToggle.IsOn = precompile.OnLaunch;
        SelectByValue(ModeSelector, precompile.Mode);
        JobsBox.Value = precompile.Jobs;
        // ExtraArgs are shown one per line, and Args_LostFocus splits the text back into a list on
        // the same line breaks.
        ArgsBox.Text = string.Join(Environment.NewLine, precompile.ExtraArgs);
        _loading = false;

        // 选中仓库时使用其独立缓存目录，否则使用默认缓存目录。
        string selected = settings.Ui.SelectedRepo;
        // An empty selection or "@local" uses the default cache directory.
        var cacheDirectory = selected.Length > 0 && selected != "@local"
            ? LauncherPrecompile.PortCacheDir(settings, selected)
            : LauncherPrecompile.ResolveCacheDir(settings);
        CacheLocationHint.Text = _loc("gameDirShaderLabel") + " · " + cacheDirectory;

        UpdateSupport();
    }

    private static void SelectByValue(ComboBox selector, string value)
    {
        // Tags are compared case-insensitively, so "Fast" matches a saved "fast". If a saved mode
        // matches nothing, the first item is selected.
        for (int i = 0; i < selector.Items.Count; i++)
        {
            if (selector.Items[i] is ComboBoxItem item && item.Tag is string tag
                && string.Equals(tag, value, StringComparison.OrdinalIgnoreCase))
            {
                selector.SelectedIndex = i;
                return;
            }
        }
        selector.SelectedIndex = 0;
    }


    /// <summary>仓库目录未知时按需补读远端目录（只刷新状态文案）。</summary>
    private bool _fetchingCatalog;
    /// <summary>
    /// Once a fetch fails, the flag stays set for the life of the pane, so UpdateSupport stops
    /// retrying and shows the unsupported text instead.
    /// </summary>
    private bool _catalogFetchFailed;
    private RepositoryCatalog? _catalog;

    /// <summary>
    /// Fetches at most once. It returns early while a fetch is running, after a failure, or once a
    /// catalog is known. It first adopts a catalog already held by LauncherRuntime. Otherwise it
    /// downloads one and stores it globally for other readers. In both cases it ends by calling
    /// UpdateSupport, which replaces the "checking" text.
    /// </summary>
    private async Task EnsureCatalogAsync()
    {
        if (_fetchingCatalog || _catalogFetchFailed || _catalog != null) return;
        _catalog = LauncherRuntime.RepositoryCatalog;
        if (_catalog != null)
        {
            UpdateSupport();
            return;
        }
        _fetchingCatalog = true;
        try
        {
            var downloader = new RepositoryDownloader(
                LauncherHttpAccess.Client, "https://console.launcher.example", "https://api.launcher.example/repos");
            // ConfigureAwait(true) resumes on the UI thread, which UpdateSupport needs because it
            // touches controls.
            _catalog = await downloader.FetchCatalogAsync(CancellationToken.None).ConfigureAwait(true);
            LauncherRuntime.RepositoryCatalog = _catalog;
        }
        catch (Exception error) when (error is HttpRequestException or IOException
            or InvalidDataException or TaskCanceledException or UnauthorizedAccessException)
        {
            _catalogFetchFailed = true;
            LauncherLog.Write("precompile", "读取仓库目录失败：" + error.Message);
        }
        finally { _fetchingCatalog = false; }
        UpdateSupport();
    }

    /// <summary>当前仓库的已装记录；运行时没有时由已安装版本列表合成。</summary>
    private static InstalledPort? ResolveInstalled(LauncherSettings settings, string repo,
                                                   LauncherAdapter? adapter)
    {
        // A runtime record wins. Otherwise a record is built from installed builds of this
        // repository whose directory still exists.
        var runtime = LauncherRuntime.InstalledFor(repo);
        if (runtime != null) return runtime;

        // 优先取所选版本，否则取最后一条已安装记录。
        var records = LauncherInstalledBuilds.Load()
            .Where(entry => string.Equals(entry.Repo, repo, StringComparison.OrdinalIgnoreCase)
                         && Directory.Exists(entry.Directory)).ToList();
        if (records.Count == 0) return null;
        string wanted = settings.Ui.SelectedVersion;
        var selected = wanted.Length > 0
            ? records.FirstOrDefault(entry => string.Equals(entry.Version, wanted, StringComparison.OrdinalIgnoreCase))
            : null;
        // If the wanted version is empty or not found, the last loaded record is used.
        selected ??= records[^1];
        return new InstalledPort
        {
            Repo = selected.Repo, PortDir = selected.Directory, Exe = selected.FileName,
            Version = selected.Version, DeployedAt = selected.InstalledAt, SizeBytes = selected.SizeBytes,
            AdapterId = adapter?.Id ?? string.Empty, Source = "repository", Launch = adapter?.Launch, Preload = adapter?.Preload,
        };
    }

    /// <summary>
    /// Picks the catalog version to use: the installed version if it is non-empty, else the
    /// UI-selected version, else the first version listed. It returns null with a null record when
    /// the catalog lacks the repository. It also picks up any catalog LauncherRuntime gained since.
    /// </summary>
    private RepositoryVersion? ResolveContractVersion(LauncherSettings settings, string repo,
                                                      InstalledPort? installed,
                                                      out RepositoryRecord? record)
    {
        _catalog = LauncherRuntime.RepositoryCatalog ?? _catalog;
        record = _catalog?.Find(repo);
        if (record == null) return null;
        string? installedVersion = installed?.Version;
        string targetVersion = installedVersion is { Length: > 0 } ? installedVersion : settings.Ui.SelectedVersion;
        var selectedVersion = targetVersion.Length > 0
            ? record.Versions.FirstOrDefault(item => string.Equals(item.Name, targetVersion, StringComparison.OrdinalIgnoreCase))
            : null;
        selectedVersion ??= record.Versions.FirstOrDefault();
        return selectedVersion;
    }

    /// <summary>更新支持状态文案，并决定「立即执行」按钮是否可用。</summary>
    private void UpdateSupport()
    {
        var settings = LauncherRuntime.Settings;
        string repo = settings.Ui.SelectedRepo;
        if (string.IsNullOrWhiteSpace(repo))
        {
            SupportStatus.Text = _loc("precompileNoRepo");
            RunButton.IsEnabled = false;
            return;
        }
        if (repo == "@local")
        {
            SupportStatus.Text = _loc("precompileLocalUnsupported");
            RunButton.IsEnabled = false;
            return;
        }

        var adapter = LauncherRuntime.AdapterFor(repo);
        var installed = ResolveInstalled(settings, repo, adapter);
        var contractVersion = ResolveContractVersion(settings, repo, installed, out var selectedRecord);
        string repositoryTitle = selectedRecord?.Title(_locale) ?? adapter?.Title ?? repo;
        // A contract counts only when it is marked Supported and also has a Precompile section.
        bool contractSupported = contractVersion?.ShaderCache is { Supported: true, Precompile: not null };
        // An explicit Supported=false is treated as a definite answer, so no catalog fetch is
        // started for it.
        bool hasOfficialTemplateContract = contractVersion is { ShaderCache.Supported: false };
        var (adapterSupported, adapterReason) = adapter is not null
            ? LauncherPrecompile.Support(adapter)
            : (false, string.Empty);
        if (!contractSupported && !adapterSupported)
        {
            // 仓库目录未知且契约未声明不支持时，先补读目录再判断。
            if (_catalog == null && !hasOfficialTemplateContract && !_catalogFetchFailed)
            {
                SupportStatus.Text = string.Format(CultureInfo.CurrentCulture, _loc("precompileChecking"), repositoryTitle);
                RunButton.IsEnabled = false;
                // Fire-and-forget. EnsureCatalogAsync calls UpdateSupport when it finishes, and
                // its guards stop repeated fetches when this branch is reached again.
                _ = EnsureCatalogAsync();
                return;
            }
            // 否则显示适配器给出的原因或通用的不支持文案。
            SupportStatus.Text = adapter != null && adapterReason.Length > 0
                ? adapterReason
                : string.Format(CultureInfo.CurrentCulture, _loc("precompileUnsupported"), repositoryTitle);
            RunButton.IsEnabled = false;
            return;
        }
        if (installed == null)
        {
            SupportStatus.Text = string.Format(CultureInfo.CurrentCulture, _loc("precompileNotInstalled"), repositoryTitle);
            RunButton.IsEnabled = false;
            return;
        }
        if (string.IsNullOrWhiteSpace(settings.GameDir))
        {
            SupportStatus.Text = string.Format(CultureInfo.CurrentCulture, _loc("precompileNeedGameDir"), repositoryTitle);
            RunButton.IsEnabled = false;
            return;
        }
        SupportStatus.Text = string.Format(CultureInfo.CurrentCulture, _loc("precompileSupported"), repositoryTitle);
        // Enabled only while no job runs. Run_Click's finally calls UpdateSupport again, which
        // re-enables the button.
        RunButton.IsEnabled = _job == null;
    }

    private void OnLaunch_Toggled(object sender, RoutedEventArgs args)
    {
        if (_loading) return;
        LauncherRuntime.Settings.Precompile.OnLaunch = OnLaunchToggle.IsOn;
        LauncherRuntime.Save();
    }

    private void Mode_Changed(object sender, SelectionChangedEventArgs args)
    {
        if (_loading) return;
        if (ModeSelector.SelectedItem is ComboBoxItem { Tag: string tag })
            LauncherRuntime.Settings.Precompile.Mode = tag;
        LauncherRuntime.Save();
    }

    private void Jobs_Changed(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (_loading || double.IsNaN(args.NewValue)) return;
        // For example, 200 is stored as 128 and -3 as 0. NaN, from a cleared box, returns early
        // and keeps the saved value.
        LauncherRuntime.Settings.Precompile.Jobs = (int)Math.Clamp(args.NewValue, 0, 128);
        LauncherRuntime.Save();
    }

    /// <summary>失焦才保存，避免逐字符写配置。</summary>
    private void Args_LostFocus(object sender, RoutedEventArgs args)
    {
        if (_loading) return;
        // For example, "  -a \r\n\r\n-b" becomes ["-a", "-b"]: blank lines and surrounding spaces
        // are dropped.
        LauncherRuntime.Settings.Precompile.ExtraArgs = (ArgsBox.Text ?? string.Empty)
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        LauncherRuntime.Save();
    }

    /// <summary>切页动效只移动内容层；重新进入时先停掉上一次动画。</summary>
    internal void AnimateEntrance(bool reduceMotion)
    {
        // Stops the previous storyboard so it cannot keep animating against the new starting
        // values.
        _entranceStoryboard?.Stop();
        _entranceStoryboard = null;
        if (reduceMotion)
        {
            // Reduced motion jumps straight to the final state.
            PaneBody.Opacity = 1;
            PaneMotion.Y = 0;
            return;
        }

        // Starts hidden and 8 pixels low, then fades in over 230 ms and rises over 290 ms, both
        // easing out.
        PaneBody.Opacity = 0;
        PaneMotion.Y = 8;
        var storyboard = new Storyboard();
        var fade = new DoubleAnimation
        {
            To = 1,
            Duration = TimeSpan.FromMilliseconds(230),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        Storyboard.SetTarget(fade, PaneBody);
        Storyboard.SetTargetProperty(fade, nameof(Opacity));
        storyboard.Children.Add(fade);

        var lift = new DoubleAnimation
        {
            To = 0,
            Duration = TimeSpan.FromMilliseconds(290),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        Storyboard.SetTarget(lift, PaneMotion);
        Storyboard.SetTargetProperty(lift, nameof(TranslateTransform.Y));
        storyboard.Children.Add(lift);

        _entranceStoryboard = storyboard;
        storyboard.Begin();
    }

    private async void Run_Click(object sender, RoutedEventArgs args)
    {
        // Guards against re-entry while a job is running, independent of the button's enabled
        // state.
        if (_job != null) return;
        var settings = LauncherRuntime.Settings;
        string repo = settings.Ui.SelectedRepo;
        if (string.IsNullOrWhiteSpace(repo) || repo == "@local") return;
        var adapter = LauncherRuntime.AdapterFor(repo);
        var installed = ResolveInstalled(settings, repo, adapter);
        var contractVersion = ResolveContractVersion(settings, repo, installed, out var contractRecord);
        // The support checks are repeated here rather than trusting the button. Without an
        // installed record, no job is created.
        if (installed == null) return;

        // 契约优先；没有可用契约时回退到适配器自带的预编译。
        PrecompilePlan? plan = null;
        string contractReason = string.Empty;
        if (contractVersion is { ShaderCache: { Supported: true, Precompile: not null } contract })
        {
            var context = LauncherLaunch.BuildContractContext(installed, settings, contractVersion);
            // May return null with a reason. That reason is shown only if the adapter path is also
            // unavailable.
            plan = LauncherVersionContract.BuildPrecompilePlan(contractVersion, context, out contractReason);
            if (plan != null)
            {
                // Each user extra argument is expanded with the same context and appended after
                // the plan's own arguments. Arguments that expand to an empty string are skipped.
                foreach (string raw in settings.Precompile.ExtraArgs)
                {
                    string extra = LauncherVersionContract.Expand(raw, context);
                    if (extra.Length > 0) plan.Args.Add(extra);
                }
            }
        }
        // Falls back to the adapter. If it is missing or unsupported too, the method returns
        // before any job or token exists.
        if (plan == null && (adapter == null || !LauncherPrecompile.Support(adapter).Supported))
        {
            if (contractReason.Length > 0) RunStatus.Text = contractReason;
            return;
        }

        // The token and job are set before the first await, so CancelPendingRun and the re-entry
        // guard see them immediately.
        _cancellation = new CancellationTokenSource();
        _job = LauncherRuntime.Jobs.Start("precompile", repo, repo);
        RunButton.IsEnabled = false;
        RunProgress.Visibility = Visibility.Visible;
        RunProgress.Value = 0;
        RunStatus.Text = _loc("precompileRunning");
        var job = _job;
        // Changed may fire off the UI thread, so updates are queued on the dispatcher. The
        // ReferenceEquals check drops updates once this job is no longer current.
        job.Changed += changed => DispatcherQueue.TryEnqueue(() =>
        {
            if (!ReferenceEquals(_job, changed)) return;
            var progress = changed.Snapshot().Progress;
            RunProgress.Value = Math.Clamp(progress.Percent, 0, 100);
            string detail = progress.Detail.Length > 0 ? progress.Detail : progress.Phase;
            // For example, Percent 40 with an empty Detail and Phase "link" shows "40% · link".
            // The bar value is clamped to 0–100, but the text is not.
            RunStatus.Text = detail.Length > 0 ? $"{progress.Percent}% · {detail}" : _loc("precompileRunning");
        });

        bool completed = false;
        try
        {
            // Runs the contract plan if one was built, otherwise the adapter. adapter is non-null
            // there because the check above returned when both were missing. On failure, compiled
            // holds the message that is shown.
            var (done, compiled, cachePath, exitCode) = plan != null
                ? await LauncherPrecompile.RunPlanAsync(job, plan, _cancellation.Token, null, settings.Ui.LogMode)
                    .ConfigureAwait(true)
                : await LauncherPrecompile.RunAsync(job, adapter!, settings, installed, LauncherRuntime.GameExePath(),
                    _cancellation.Token, null, settings.Ui.LogMode).ConfigureAwait(true);
            LauncherLog.Write("precompile", $"预编译进程退出码 {exitCode.ToString(CultureInfo.InvariantCulture)}（缓存 {cachePath}）");
            completed = done;
            // UI text is updated only if this run is still the current job.
            if (ReferenceEquals(_job, job))
            {
                RunStatus.Text = done ? string.Format(_loc("precompileDone"), cachePath) : compiled;
                RunProgress.Value = done ? 100 : 0;
            }
            if (done)
            {
                // 只有成功跑完才标记该版本已预编译。
                settings.MarkShaderCompiled(repo, installed.Version);
                // 记录最近一次成功预编译的时间。
                settings.Stats.LastPrecompileAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                LauncherRuntime.Save();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves completed false, so the job finishes as Failed.
            if (ReferenceEquals(_job, job)) RunStatus.Text = _loc("precompileCancelled");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            if (ReferenceEquals(_job, job)) RunStatus.Text = error.Message;
        }
        finally
        {
            // Cleanup runs once for the current job, and UpdateSupport then re-enables RunButton.
            if (ReferenceEquals(_job, job))
            {
                job.Finish(completed ? LauncherJobState.Done : LauncherJobState.Failed);
                _job = null;
                _cancellation?.Dispose();
                _cancellation = null;
                RunProgress.Visibility = Visibility.Collapsed;
                UpdateSupport();
            }
        }
    }

    /// <summary>离开预编译页：取消进行中的编译。</summary>
    internal void CancelPendingRun() => _cancellation?.Cancel();
}
