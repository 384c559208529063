/*
 * Turns the game's startup output into loading-screen captions and progress values, and runs the
 * pre-launch checks for the selected port. The checks cover whether the port's contract needs a
 * game directory, whether the game archives are complete, whether the shader cache directory is
 * writable, and whether a pipeline warmup should run. It also builds the status text for the
 * repository picker and the launch hint. Every progress value passes through GateProgress, which
 * shares _lastProgressKey and _lastProgressChangeAt under _progressGate. UI updates from parsed
 * lines are posted through DispatcherQueue. A preflight step that blocks launch logs to the
 * LauncherJob, finishes it as Failed and returns false.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Headers;
using System.Reflection;
using LauncherVI.Engine;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using WinRT;

namespace LauncherVI;

public sealed partial class MainWindow : Window, IPluginHostBridge
{
    /// <summary>
    /// 同一条进度文案在 4 秒内重复出现时照常给出百分比；停留更久则不再给出百分比
    /// </summary>
    private double? GateProgress(string key, double percent)
    {
        // The lock keeps the key and its change time updated as a pair, even when lines arrive
        // from more than one thread.
        lock (_progressGate)
        {
            // A new key restarts the 4-second window. For example, "pipeline 3/10" at t=0 returns
            // the percent, the same key at t=3 still returns it, and at t=5 it returns null.
            if (!string.Equals(key, _lastProgressKey, StringComparison.Ordinal))
            {
                _lastProgressKey = key;
                _lastProgressChangeAt = DateTime.UtcNow;
                return percent;
            }

            // Returning null lets the caption stay on screen while dropping the percentage, so a
            // stalled step stops showing a frozen number.
            return (DateTime.UtcNow - _lastProgressChangeAt).TotalSeconds <= 4
                ? percent
                : null;
        }
    }

    /// <summary>
    /// 着色器/管线预热：把游戏启动输出里的进度行同步到启动遮蔽的文案与进度。
    /// 按文案或计数去重
    /// </summary>
    private void ApplyGameStartupLine(string line)
    {
        // Empty lines are ignored. So are lines that arrive after the window closed or when no
        // launch loading surface (in-flight launch, inline loading or loading screen) is active.
        if (line.Length == 0 || _closed || (!_launchInFlight && !_inlineLaunchLoading && !_launchLoadingScreenOpen)
        )
        {
            return;
        }

        // Highlight needles are checked before any numeric parser, so a line that matches one is
        // shown verbatim even if it also carries counts.
        foreach (var needle in StartupHighlights)
        {
            if (!line.Contains(needle, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Long lines are cut for the caption. For example, a 120-character line becomes its
            // first 90 characters plus an ellipsis.
            var caption = line.Length > 90 ? line[..90] + "…" : line;
            // Highlights carry no progress of their own, so they get a fixed value one point into
            // the band above ShaderBandEnd.
            var shownHighlight = GateProgress(caption, ShaderBandEnd + 1);
            // The result of TryEnqueue is discarded; if the queue refuses the work, that update is
            // simply lost.
            _ = DispatcherQueue.TryEnqueue(() =>
            {
                SetGameLaunchLoadingStatus(caption, shownHighlight);
            });
            return;
        }

        // A queued-pipeline line has a total but nothing done yet. A total of zero falls through
        // to the later parsers.
        if (LauncherPrecompileParsing.ParseLarpQueued(line) is (_, var queuedTotal)
            && queuedTotal > 0
        )
        {
            // CompareExchange with 0 and 0 is used only as an atomic read. Taking the max keeps
            // the largest total seen so far as the denominator.
            var peak = Math.Max(Interlocked.CompareExchange(ref _larpPipelinePeak, 0, 0), queuedTotal);
            Interlocked.Exchange(ref _larpPipelinePeak, peak);
            // At queue time the caption shows 0 of the peak.
            var caption = string.Format(
                CultureInfo.CurrentCulture,
                _text.Get("launchPipelineFormat"),
                0,
                peak);
            // The key includes the peak, so a larger total restarts the 4-second gate.
            var shownLarp = GateProgress($"larp-pipeline 0/{peak}", ShaderBandEnd + 1);
            _ = DispatcherQueue.TryEnqueue(() =>
            {
                SetGameLaunchLoadingStatus(caption, shownLarp);
            });
            return;
        }

        if (LauncherPrecompileParsing.ParseLarpBeingMade(line) is { } remainingLarp)
        {
            // The remaining count also raises the peak, so the peak is never below remaining and
            // completed is never negative. For example, peak 200 and remaining 50 give completed
            // 150.
            var peak = Math.Max(Interlocked.CompareExchange(ref _larpPipelinePeak, 0, 0), remainingLarp);
            Interlocked.Exchange(ref _larpPipelinePeak, peak);
            // A peak of zero means nothing was ever queued and nothing remains; the line then
            // falls through to the generic pipeline and shader parsers.
            if (peak > 0)
            {
                var completed = Math.Max(0, peak - remainingLarp);
                // Continuing the example, 150 of 200 is 75 percent. That maps to ShaderBandEnd + 3
                // on the next line.
                var percentLarp = Math.Clamp((double)completed * 100 / peak, 0, 100);
                var caption = string.Format(
                    CultureInfo.CurrentCulture,
                    _text.Get("launchPipelineFormat"),
                    completed,
                    peak);
                // larp 管线创建阶段占 95 - 99% 尾段
                var pubLarp = ShaderBandEnd + percentLarp * 4 / 100;
                // Each new completed count gives a new key, so steady progress keeps the
                // percentage visible and only a stall hides it.
                var shownLarp = GateProgress($"larp-pipeline {completed}/{peak}", pubLarp);
                _ = DispatcherQueue.TryEnqueue(() =>
                {
                    SetGameLaunchLoadingStatus(caption, shownLarp);
                });
                return;
            }
        }

        // This generic pipeline parser supplies its own percent and an optional ETA in minutes.
        if (LauncherPrecompile.ParsePipelines(line) is (var pcDone, var pcTotal, var pcPercent, var etaMin)
        )
        {
            var caption = string.Format(
                CultureInfo.CurrentCulture,
                _text.Get("launchPipelineFormat"),
                pcDone,
                pcTotal);
            if (etaMin is { } eta)
            {
                // The ETA is appended only when the parser found one.
                caption += $"（约剩 {eta} 分钟）";
            }

            // 管线阶段占 95–99%
            var pub = ShaderBandEnd + Math.Clamp(pcPercent, 0, 100) * 4d / 100;
            // For example, pcPercent 50 maps to ShaderBandEnd + 2. Out-of-range percents are
            // clamped before mapping.
            var shownPipeline = GateProgress($"pipeline {pcDone}/{pcTotal}", pub);
            _ = DispatcherQueue.TryEnqueue(() =>
            {
                SetGameLaunchLoadingStatus(caption, shownPipeline);
            });
            return;
        }

        // 百分比与计数解析各自兜底：缺一个也要能刷出文案 + 进度
        var progress = LauncherPrecompile.ParseProgress(line);
        // Counts and percent are parsed independently of each other.
        var counts = LauncherPrecompile.ParseCounts(line);
        if (progress is null && counts is null)
        {
            return;
        }

        // A parsed percent maps into the same 4-point band. For example, 25 gives ShaderBandEnd +
        // 1. Without a percent, the value is fixed at ShaderBandEnd + 1.
        var percent = progress is (var progressPercent, _) ? ShaderBandEnd + Math.Clamp(progressPercent, 0.0, 100.0) * 4 / 100 : ShaderBandEnd + 1;
        // A total of zero falls back to the generic starting caption instead of showing "x/0".
        var text = counts is (var shaderDone, var shaderTotal) && shaderTotal > 0
            ? string.Format(CultureInfo.CurrentCulture, _text.Get("launchShaderFormat"), shaderDone, shaderTotal)
            : _text.Get("launchStarting");
        // The key comes from the counts when they exist, even with a zero total, so unchanged
        // counts let the percentage lapse after 4 seconds.
        var key = counts is (var keyDone, var keyTotal) ? $"{keyDone}/{keyTotal}" : text;
        var shown = GateProgress(key, percent);
        _ = DispatcherQueue.TryEnqueue(() =>
        {
            SetGameLaunchLoadingStatus(text, shown);
        });
    }

    /// <summary>
    /// Polls every 250 ms for up to 120 seconds. It stops when the process exits, gets a main
    /// window handle, the token is cancelled or process access throws InvalidOperationException. It
    /// returns without saying which case ended the wait, so a caller can't tell readiness from
    /// timeout or exit.
    /// </summary>
    private static async Task WaitForGameReadyAsync(Process process, CancellationToken token)
    {
        var deadline = DateTime.UtcNow.AddSeconds(120);
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                token.ThrowIfCancellationRequested();
                if (process.HasExited)
                {
                    break;
                }
                // Process caches its properties, so Refresh is needed before each read of
                // MainWindowHandle or the handle would never change.
                process.Refresh();
                if (process.MainWindowHandle != IntPtr.Zero)
                {
                    break;
                }
                // ConfigureAwait(true) resumes on the captured context.
                await Task.Delay(250, token).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (InvalidOperationException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// 目录拉回来之后刷新所选仓库的展示与启动状态
    /// </summary>
    private void RefreshSelectionAfterCatalog()
    {
        // Display comes first, then hint and availability, which read the same selection, and
        // finally persistence of the chosen repository.
        RenderRepositorySelection();
        UpdateLaunchHint();
        UpdateLaunchAvailability();
        PersistSelectedRepository();
    }

    private void RenderRepositorySelection()
    {
        var repo = RepositoryPickerPanel.SelectedRepo;
        var chooseText = _text.Get("repository");
        // No selection shows the picker placeholder with empty detail and icon.
        if (repo.Length == 0)
        {
            // The custom repository is identified by CustomRepositoryId and shows the file name of
            // its configured executable.
            RepositoryPicker.ShowSelection(null, string.Empty, string.Empty, string.Empty, chooseText);
        }
        else if (repo == CustomRepositoryId)
        {
            // 本地仓库按安装物本身的文件名显示
            RepositoryPicker.ShowSelection(
                repo,
                _text.Get("customRepository"),
                Path.GetFileName(LauncherRuntime.Settings.Ui.CustomRepositoryExecutable),
                string.Empty,
                chooseText);
        }
        else
        {
            // A repository missing from the catalog still renders, just without an icon.
            var remote = LauncherRuntime.Catalog.Find(repo);
            RepositoryPicker.ShowSelection(
                repo,
                repo,
                DescribeRepositoryDetail(repo),
                remote?.IconPath ?? string.Empty,
                chooseText);
        }
        // The update badge compares the last stored update check against the installed record for
        // this repository.
        var updates = LauncherRuntime.Settings.Updates.LastResult;
        string? latestVersion = updates
            ?.Updates
            .FirstOrDefault(candidate => string.Equals(candidate.Repo, repo, StringComparison.OrdinalIgnoreCase))
            ?.LatestVersion;
        // A badge needs a latest version, an installed record and a differing version string. Any
        // difference counts, not only a newer one, and an uninstalled repository never shows a
        // badge.
        var hasUpdate = !string.IsNullOrEmpty(latestVersion)
            && LauncherRuntime.Settings.FindInstalled(repo) is { } installedForUpdate
            && !string.Equals(installedForUpdate.Version, latestVersion, StringComparison.OrdinalIgnoreCase);
        RepositoryPicker.SetUpdateAvailable(hasUpdate);
    }

    private string DescribeRepositoryDetail(string repo)
    {
        // A picked version is described directly; otherwise the detail falls back to install or
        // catalog status.
        var version = RepositoryPickerPanel.SelectedVersion;
        return version.Length > 0
            ? LauncherRepositoryPickerPanel.DescribeVersion(_text, version, string.Empty)
            : DescribeRepositoryStatus(repo);
    }

    private string DescribeRepositoryStatus(string repo)
    {
        // Precedence runs installed version first, then deployable catalog entry, then
        // unavailable.
        var installed = LauncherRuntime.InstalledFor(repo);
        if (installed is not null)
        {
            return string.Format(
                CultureInfo.CurrentCulture,
                _text.Get("repositoryRowInstalled"),
                installed.Version);
        }

        var catalogProject = LauncherRuntime.Catalog.Find(repo);
        if (catalogProject?.Deployable == true)
        {
            // Zero stars switches to a text with no star count instead of showing "0".
            return catalogProject.Stars > 0
                ? string.Format(
                    CultureInfo.CurrentCulture,
                    _text.Get("repositoryRowAvailable"),
                    catalogProject.Stars)
                : _text.Get("repositoryRowAvailableNoStars");
        }

        return _text.Get("repositoryRowUnavailable");
    }

    private string? SelectedRepository => RepositoryPicker.SelectedRepository;

    /// <summary>这个版本启动前着色器是否已可直接使用</summary>
    private bool ShadersReady(string repo, string version)
    {
        // There are three ways to count as ready: the settings mark shaders usable, the version
        // opts out of shader caching, or a shared cache holds reusable output.
        var settings = LauncherRuntime.Settings;
        if (settings.ShadersUsable(repo, version))
        {
            return true;
        }
        // 不使用着色器缓存的版本直接认
        var port = VersionFor(repo, version);
        // A null port doesn't count as opting out; it falls through to the cache check.
        if (port?.ShaderCache is { Supported: false })
        {
            return true;
        }
        // 缓存不按端口独立存放时，认端口缓存目录里可复用的产物
        if (settings.Precompile.CacheMode != "perPort" && HasReusableLocalCache(settings, repo))
        {
            return true;
        }
        return false;
    }

    private static bool HasReusableLocalCache(LauncherSettings settings, string repo)
    {
        // The larp flag is passed through, so larp repositories are judged against their own kind
        // of cache output.
        return LauncherPipelineWarmup.HasReusableCache(
            LauncherPrecompile.PortCacheDir(settings, repo),
            LauncherPipelineWarmup.IsLarpRepo(repo));
    }

    /// <summary>
    /// 端口管线预热产物所在目录（取完整路径并去重）
    /// </summary>
    private static IEnumerable<string> PipelineWarmupDirs(LauncherSettings settings, string repo)
    {
        // The list holds one directory. The loop still resolves it to a full path, skips a path
        // GetFullPath rejects and deduplicates case-insensitively. As an iterator, none of this
        // runs until the result is enumerated.
        var ordered = new List<string>();
        ordered.Add(settings.PipelineWarmupDir(repo));
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var dir in ordered)
        {
            string canonical;
            try
            {
                canonical = Path.GetFullPath(dir);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                continue;
            }
            if (seen.Add(canonical))
            {
                yield return canonical;
            }
        }
    }

    private static LauncherPipelineWarmup.WarmOutput PipelineWarmupOutput(
        LauncherSettings settings,
        string repo,
        DateTime? sinceUtc = null)
    {
        // A null sinceUtc, the default, passes no time limit through to Output.
        return LauncherPipelineWarmup.Output(
            PipelineWarmupDirs(settings, repo),
            sinceUtc,
            LauncherPipelineWarmup.IsLarpRepo(repo));
    }

    /// <summary>
    /// 这次启动该不该顺带跑管线预热：上次中断、索引变了或尚未预热（且未达尝试上限）时要跑；
    /// 端口已写下预热产物时记为已预热
    /// </summary>
    private static bool PipelineWarmupPending(LauncherJob job, LauncherSettings settings, string repo, string version)
    {
        // Order matters: an interruption marker and a larp index change bypass the produced-output
        // shortcut; then come the stored warm flag, an index change and the attempt limit.
        var isLarp = LauncherPipelineWarmup.IsLarpRepo(repo);
        var incomplete = LauncherPipelineWarmup.HasPipelineIncompleteMarker(
            LauncherPrecompile.PortCacheDir(settings, repo));
        var currentIndex = settings.CurrentPipelineIndex(repo);
        // An index change needs a current index on disk that differs from the one recorded for
        // this version.
        var indexChanged = currentIndex.Exists
            && settings.RecordedPipelineIndex(repo, version) != currentIndex;
        // A non-larp index change doesn't block the shortcut, so existing warmup output still wins
        // over it.
        if (!incomplete && !(isLarp && indexChanged))
        {
            var satisfied = PipelineWarmupOutput(settings, repo);
            if (satisfied.Produced)
            {
                // Settings are saved and logged only when the warm flag actually flips, so
                // repeated launches don't rewrite them.
                if (!settings.IsPipelineWarm(repo, version))
                {
                    settings.MarkPipelineWarmed(repo, version);
                    LauncherRuntime.Save();
                    job.Log($"端口已写下 {satisfied.Evidence}（{satisfied.Dir}），记为管线已预热", "info");
                }
                return false;
            }
        }

        // An interrupted warmup always reruns, even if the version is already marked warm.
        if (incomplete)
        {
            job.Log("上次管线预热中途中断，本次接着补完剩余管线", "info");
            return true;
        }
        if (settings.IsPipelineWarm(repo, version))
        {
            return false;
        }
        // This is reached for a larp index change when the version isn't marked warm, or for a
        // non-larp change when no output was found.
        if (indexChanged)
        {
            var indexName = isLarp ? "drawn-pipelines.txt / created-pipelines.bin" : "known-pipelines.bin";
            job.Log("缓存目录里已有管线索引 " + indexName + $"（{currentIndex.Size.ToString("N0", CultureInfo.InvariantCulture)} 字节），本次补跑预热", "info");
            return true;
        }

        // Attempts are counted per repository and version. For example, with 0 previous attempts
        // the log shows attempt 1 of the limit.
        var attempts = settings.PipelineWarmAttempts(repo, version);
        if (attempts >= LauncherSettings.PipelineWarmAttemptLimit)
        {
            job.Log("管线预热已达尝试上限，本次跳过；再玩一局、索引变了会再补一次", "info");
            return false;
        }
        job.Log($"着色器已翻译，管线尚未预热（第 {attempts + 1}/{LauncherSettings.PipelineWarmAttemptLimit} 次尝试）", "info");
        return true;
    }

    private bool LaunchNeedsGamePath(string repo, string version, LauncherAdapter? adapter)
        => ContractNeedsGamePath(repo, version, adapter) == true;

    /// <summary>
    /// 当前目录契约/回落适配器的启动命令是否引用 `${paths.game}`；null 表示无从判断
    /// </summary>
    private bool? ContractNeedsGamePath(string repo, string version, LauncherAdapter? adapter)
    {
        // The version's contract in the catalog takes priority. The adapter is consulted only when
        // the version is empty or not listed, and a null adapter yields null (unknown).
        if (version.Length > 0)
        {
            // A null _repositoryCatalog also sends the decision to the adapter fallback.
            var record = _repositoryCatalog?.Find(repo);
            var port = record?.Versions.FirstOrDefault(item =>
                string.Equals(item.Name, version, StringComparison.OrdinalIgnoreCase));
            if (port is not null)
            {
                return LauncherVersionContract.NeedsGamePath(port);
            }
        }
        return adapter is null ? null : AdapterNeedsGamePath(adapter);
    }

    private static bool AdapterNeedsGamePath(LauncherAdapter adapter)
    {
        if (adapter is null)
        {
            return false;
        }
        // Launch checks the argument template, the always-on arguments and environment values.
        // Preload checks only its template and environment.
        if (adapter.Launch is { } launch
            && (TemplateNeedsGamePath(launch.ArgsTemplate)
                || TemplateNeedsGamePath(launch.AlwaysArgs)
                || launch.Env.Values.Any(LauncherVersionContract.ReferencesGamePlaceholder)))
        {
            return true;
        }
        if (adapter.Preload is { } preload
            && (TemplateNeedsGamePath(preload.ArgsTemplate)
                || preload.Env.Values.Any(LauncherVersionContract.ReferencesGamePlaceholder)))
        {
            return true;
        }
        return false;
    }

    private static bool TemplateNeedsGamePath(IEnumerable<LaunchTemplateItem> items)
    {
        foreach (var item in items)
        {
            // && binds tighter than ||, so nested Args are searched recursively only when present;
            // any hit at any depth returns true.
            if (LauncherVersionContract.ReferencesGamePlaceholder(item.Literal)
                || LauncherVersionContract.ReferencesGamePlaceholder(item.Value)
                || item.Args is { } nested && TemplateNeedsGamePath(nested))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// 引用 paths.game 的契约没有可用游戏目录（或游戏归档不全）时拦住启动，
    /// 并在启动台里给出明确提示
    /// </summary>
    private async Task<bool> PreflightGamePathAsync(
        LauncherJob job,
        string repo,
        LauncherAdapter? adapter)
    {
        var settings = LauncherRuntime.Settings;
        var version = RepositoryPickerPanel.SelectedVersion;
        // Without a picked version, the installed version is used, or an empty string if nothing
        // is installed.
        if (version.Length <= 0)
        {
            version = LauncherRuntime.InstalledFor(repo)?.Version ?? string.Empty;
        }
        // Contracts that don't reference the game path, or whose need can't be determined, skip
        // all game-directory checks.
        if (!LaunchNeedsGamePath(repo, version, adapter))
        {
            job.Log("启动前预检：契约没有引用游戏路径，跳过游戏目录检查", "info");
            return true;
        }
        // 先校正被套在子目录里的游戏目录，再决定报哪条错
        if (!ArchiveCheckDisabled(settings.Params))
        {
            await ResolveNestedGameDirectoryAsync(job).ConfigureAwait(true);
        }
        if (LauncherRuntime.GameReady())
        {
            var archiveProblem = await DescribeArchiveProblemAsync(job).ConfigureAwait(true);
            if (archiveProblem is not null)
            {
                // The job is finished before the failure dialog is awaited, so its log already
                // holds the reason.
                job.Finish(LauncherJobState.Failed, null, archiveProblem);
                await FailAsync(_text.Get("launchGameArchivesTitle"), archiveProblem).ConfigureAwait(true);
                return false;
            }
            job.Log("启动前预检：游戏目录就绪 " + settings.GameDir, "info");
            return true;
        }

        // FailGamePathPreflight finishes the job; its return value picks the "missing" hint over
        // the "invalid" one.
        SetLaunchHintSticky(_text.Get(FailGamePathPreflight(job, settings) ? "launchGameDirMissingHint" : "launchGameDirInvalidHint"));
        return false;
    }

    /// <summary>
    /// 游戏目录未设置或里面找不到游戏程序时，把原因写进启动任务并让它以失败结束；返回是否是游戏目录未设置
    /// </summary>
    internal static bool FailGamePathPreflight(LauncherJob job, LauncherSettings settings)
    {
        // A whitespace-only directory counts as unset. Only that case returns true.
        var missingGamePath = string.IsNullOrWhiteSpace(settings.GameDir);
        var reason = missingGamePath
            ? "未设置游戏目录"
            : $"游戏目录里找不到游戏程序（gameDir={settings.GameDir}，gameExe={(settings.GameExe.Length > 0 ? settings.GameExe : "game_scarlett_master.exe")}）";
        job.Log($"启动前预检未通过：{reason}；这份契约的启动参数引用了游戏路径，端口没有它就会在自己的目录里找游戏然后退出。请到「设置 → 游戏目录」里指定。", "error");
        job.Finish(LauncherJobState.Failed, null, reason);
        return missingGamePath;
    }

    /// <summary>
    /// 游戏目录已就绪之后检查游戏归档是否齐全；有问题时返回给玩家看的说明，否则 null。
    /// 扫描放进 Task.Run 保持异步
    /// </summary>
    private async Task<string?> DescribeArchiveProblemAsync(LauncherJob job)
    {
        var settings = LauncherRuntime.Settings;
        var gameExe = LauncherRuntime.GameExePath();
        // Without a resolvable game executable there is nothing to inspect, so no problem is
        // reported.
        if (gameExe.Length == 0)
        {
            return null;
        }
        if (ArchiveCheckDisabled(settings.Params))
        {
            job.Log("启动前预检：已用 --set DARNER_ARCHIVE_CHECK=0 关掉端口归档检查，跳过归档预检", "info");
            return null;
        }
        LauncherGameAssets.ArchiveCheck check;
        try
        {
            // Only IO and access errors are caught and turned into a skipped check; any other
            // exception from Inspect reaches the caller.
            check = await Task.Run(() => LauncherGameAssets.Inspect(gameExe)).ConfigureAwait(true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            job.Log($"启动前预检：归档检查读盘失败（{error.GetType().Name} {error.Message}），跳过", "warn");
            return null;
        }
        // If the executable path has no directory part, the configured game directory is used
        // instead.
        var gameDir = Path.GetDirectoryName(gameExe) ?? settings.GameDir;
        if (check.Ok)
        {
            // 原版游戏缺随附标题 DLL 时只告警不拦
            if (string.Equals(Path.GetFileName(gameExe), "game_scarlett_master.exe", StringComparison.OrdinalIgnoreCase)
                && LauncherGameAssets.MissingArchives(gameDir).Count < LauncherGameAssets.Archives.Length)
            {
                var missingTitles = LauncherGameAssets.MissingTitleDlls(gameDir);
                if (missingTitles.Count > 0)
                {
                    job.Log(
                        $"启动前预检警告：{gameDir} 缺少 {missingTitles.Count} 个随附标题 DLL"
                            + $"（{string.Join("、", missingTitles)}），运行时可能报 missing binding 并在初始化阶段崩溃",
                        "warn");
                }
            }
            return null;
        }
        // Missing title DLLs add an extra line to every failure message below.
        var titleMissing = LauncherGameAssets.MissingTitleDlls(gameDir);
        var titleLine = titleMissing.Count == 0
            ? string.Empty
            : "\n" + string.Format(CultureInfo.CurrentCulture, _text.Get("launchGameTitleDllsMissingFormat"), titleMissing.Count, string.Join("、", titleMissing), gameDir);
        if (titleMissing.Count > 0)
        {
            job.Log($"启动前预检未通过：{gameDir} 还缺 {titleMissing.Count} 个随附标题 DLL（{string.Join("、", titleMissing)}）", "error");
        }
        // Archives found in another folder take priority. That message names where the .rpf set
        // actually is.
        if (check.ArchiveDir.Length > 0)
        {
            job.Log($"启动前预检未通过：{gameDir} 里没有归档，整套 .rpf 在 {check.ArchiveDir}", "error");
            return string.Format(
                CultureInfo.CurrentCulture,
                _text.Get("launchGameArchivesNestedFormat"),
                check.ArchiveDir,
                gameDir) + titleLine;
        }
        // All archives missing gets its own message; otherwise the partial message lists what is
        // missing.
        if (check.Missing.Count == LauncherGameAssets.Archives.Length)
        {
            job.Log($"启动前预检未通过：{gameDir} 里一个游戏归档都没有", "error");
            return string.Format(CultureInfo.CurrentCulture, _text.Get("launchGameArchivesEmptyFormat"), gameDir) + titleLine;
        }
        var list = string.Join("、", check.Missing);
        job.Log($"启动前预检未通过：{gameDir} 缺 {check.Missing.Count} 个归档 —— {list}", "error");
        return string.Format(
            CultureInfo.CurrentCulture,
            _text.Get("launchGameArchivesPartialFormat"),
            check.Missing.Count,
            list,
            gameDir) + titleLine;
    }

    /// <summary>
    /// 玩家是否用 `--set DARNER_ARCHIVE_CHECK=0` 或同样写法的附加参数关掉了归档检查；
    /// 值只在 trim 后精确等于 "0" 时才算
    /// </summary>
    private static bool ArchiveCheckDisabled(LaunchParamsSettings parameters)
    {
        // Two forms disable the check: an enabled --set named DARNER_ARCHIVE_CHECK, matched
        // case-insensitively, whose trimmed value is exactly "0", or a raw extra argument that,
        // trimmed, equals "DARNER_ARCHIVE_CHECK=0" with no spaces around the equals sign.
        foreach (var set in LauncherLaunch.EnabledSets(parameters.ExtraSets))
        {
            if (string.Equals(set.Name, "DARNER_ARCHIVE_CHECK", StringComparison.OrdinalIgnoreCase)
                && string.Equals(set.Value.Trim(), "0", StringComparison.Ordinal))
            {
                return true;
            }
        }
        foreach (var raw in parameters.ExtraArgs)
        {
            if (string.Equals(raw.Trim(), "DARNER_ARCHIVE_CHECK=0", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    private async Task<bool> PreflightCacheDirAsync(LauncherJob job, string repo, InstalledPort installed)
    {
        var settings = LauncherRuntime.Settings;
        var port = VersionFor(repo, installed.Version);
        // Only an explicit Supported false skips the check; an unknown port still gets probed.
        if (port is { ShaderCache.Supported: false })
        {
            job.Log("启动前预检：该版本不使用着色器缓存，跳过缓存目录检查", "info");
            return true;
        }
        var cacheDir = LauncherPrecompile.PortCacheDir(settings, repo);
        // An empty cache path is logged as a warning and lets launch continue.
        if (cacheDir.Length == 0)
        {
            job.Log("启动前预检：没有解析出缓存目录，跳过缓存目录检查", "warn");
            return true;
        }
        job.Log("启动前预检：试写缓存目录 " + cacheDir, "info");
        // The write probe runs on the thread pool; its result reports which step failed, the
        // directory and the error.
        var probe = await Task.Run(() => LauncherPrecompile.EnsureCacheWritable(cacheDir)).ConfigureAwait(true);
        if (probe.Ok)
        {
            job.Log("启动前预检：缓存目录可写 " + probe.Dir, "info");
            return true;
        }
        // The step text tells the player whether creating the directory or writing into it failed.
        var step = _text.Get(probe.Step == LauncherPrecompile.CacheProbeStep.Create
            ? "launchCacheStepCreate"
            : "launchCacheStepWrite");
        var message = string.Format(CultureInfo.CurrentCulture, _text.Get("launchCacheFailedFormat"), probe.Dir, step, probe.Error);
        message += "\n" + _text.Get("launchCacheHint");
        // 附上权限相关的环境说明（低完整性级别、启动日志写不了）
        var context = DescribePermissionContext();
        if (context.Length > 0)
        {
            message += "\n" + context;
        }
        job.Log($"启动前预检未通过：着色器缓存{(probe.Step == LauncherPrecompile.CacheProbeStep.Create ? "创建" : "写入")}失败 —— {probe.Dir}：{probe.Error}", "error");
        job.Finish(LauncherJobState.Failed, null, message);
        await FailAsync(_text.Get("launchCacheFailedTitle"), message).ConfigureAwait(true);
        return false;
    }

    /// <summary>
    /// Returns an empty string when the process doesn't run at low integrity and logging works.
    /// </summary>
    private string DescribePermissionContext()
    {
        var lines = new List<string>();
        if (LauncherIntegrity.IsLow)
        {
            lines.Add(_text.Get("launchLowIntegrityHint"));
        }
        if (_launchLogBroken || LauncherLog.WriteBroken)
        {
            lines.Add(string.Format(
                CultureInfo.CurrentCulture,
                _text.Get("launchLogUnavailableFormat"),
                LauncherLog.LogFilePath));
        }
        return string.Join("\n", lines);
    }

    private string ComposeLaunchStatus()
    {
        // Diagnostics are ensured and the catalog is loaded lazily before status is built.
        EnsureLaunchDiagnostics();
        _repositoryCatalog ??= LauncherRuntime.RepositoryCatalog;
        var notices = new List<string>();
        if (LauncherIntegrity.IsLow)
        {
            notices.Add(_text.Get("launchStatusLowIntegrity"));
        }
        if (_launchLogBroken || LauncherLog.WriteBroken)
        {
            notices.Add(_text.Get("launchStatusLogBroken"));
        }
        var line = SelectedRepository is { Length: > 0 } repo
            ? ComposeRepositoryStatus(repo)
            : _text.Get("chooseRepository");
        // Notices sit above the repository line, one per row.
        return notices.Count == 0 ? line : string.Join("\n", notices) + "\n" + line;
    }

    private string ComposeRepositoryStatus(string repo)
    {
        var settings = LauncherRuntime.Settings;
        // An uninstalled repository gets an empty status line.
        if (LauncherRuntime.InstalledFor(repo) is null)
        {
            return string.Empty;
        }
        var cacheItems = new List<string>();
        if (string.IsNullOrWhiteSpace(settings.GameDir))
        {
            cacheItems.Add(_text.Get("launchStatusGameDirMissing"));
        }
        if (!settings.Precompile.OnLaunch)
        {
            cacheItems.Add(_text.Get("launchStatusWarmDisabled"));
        }
        // Items are joined with " · ". The result is empty when the game directory is set and
        // launch-time warmup is on.
        return string.Join(" · ", cacheItems);
    }

    private string DescribeShaderStatus(string repo, InstalledPort? installed)
    {
        if (installed is null)
        {
            // The order is: not deployed, then shaders ready, then warmup disabled, then whether
            // warmup can run.
            return _text.Get("launchStatusWarmNotDeployed");
        }
        var settings = LauncherRuntime.Settings;
        if (ShadersReady(repo, installed.Version))
        {
            return _text.Get("launchShadersReady");
        }
        if (!settings.Precompile.OnLaunch)
        {
            return _text.Get("launchStatusWarmDisabled");
        }
        var needsGamePath = ContractNeedsGamePath(repo, installed.Version, LauncherRuntime.AdapterFor(repo));
        // An unknown need (null) is treated like a real need: warmup counts as pending only if the
        // game is ready.
        return needsGamePath == false || LauncherRuntime.GameReady()
            ? _text.Get("launchStatusWarmPending")
            : _text.Get("launchStatusWarmSkippedNoGame");
    }
}
