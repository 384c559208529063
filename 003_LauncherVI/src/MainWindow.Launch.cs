/*
 * Launches a game port from the main window. The click handler either asks for a game directory or
 * starts RunLaunchFlowAsync. That flow deploys the selected repository and checks its extras and
 * launch profile. It then runs preflight and shader warmup, builds a LaunchPlan, starts the
 * tracked process, waits for it to exit and reports abnormal exits. Window fields such as
 * _launchInFlight, _launchCancellation, _launchJob, _gameProcess, _watchedGameProcess and
 * _forceStoppedProcesses are shared with other code, and the finally block clears each one only if
 * it still holds this launch's object. Custom repositories skip deployment and start through
 * LauncherLocalRepository; their plan is used only for logging and crash reports.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using LauncherVI.Engine;
using LauncherVI.Plugins;
using Microsoft.UI.Xaml;

namespace LauncherVI;

public sealed partial class MainWindow
{
    private void LaunchButton_Click(object sender, RoutedEventArgs args)
    {
        // Without a game directory the button reads "choose game directory" (UpdateLaunchAvailability).
        if (!LauncherRuntime.HasGameDirectory)
        {
            // The directory picker task is discarded and the handler returns, so the game only
            // launches on a later click once a directory is set.
            _ = ChooseGameDirectoryAsync();
            return;
        }
        // The flow task is not awaited; the click handler returns at once while the flow continues
        // on the UI context.
        _ = RunLaunchFlowAsync();
    }

    /// <summary>
    /// A force stop is recognised later through _forceStoppedByUser and _forceStoppedProcesses, so
    /// the resulting exit finishes the job as Done instead of showing a crash dialog.
    /// </summary>
    private void ForceStopButton_Click(object sender, RoutedEventArgs args) => ForceStopCurrentLaunch();

    /// <summary>
    /// 启动主流程：目录 → 诊断 → 加载页 → 部署 → 附加组件 → 预检 → 着色器 → 启动计划 → 启动进程 → 等待退出
    /// </summary>
    private async Task RunLaunchFlowAsync()
    {
        // Re-entrancy guard: a click while a launch is starting, or after the window has closed,
        // does nothing.
        if (_launchInFlight || _closed)
        {
            return;
        }
        var repo = SelectedRepository;
        if (string.IsNullOrEmpty(repo))
        {
            OpenRepositoryPicker();
            return;
        }
        var settings = LauncherRuntime.Settings;
        var custom = repo == CustomRepositoryId;
        // A custom repository with an unusable executable opens its editor instead of launching;
        // the user has to click launch again afterwards.
        if (custom && !IsCustomExecutable(settings.Ui.CustomRepositoryExecutable))
        {
            await EditCustomRepositoryAsync();
            return;
        }

        // Launch state is reset before the try block, so the finally block can restore it on every
        // exit path.
        _launchInFlight = true;
        _forceStoppedByUser = false;
        // The counter is reset with Interlocked.Exchange, so the write is atomic with respect to
        // other Interlocked updates of the same field.
        Interlocked.Exchange(ref _larpPipelinePeak, 0);
        var cancellation = new CancellationTokenSource();
        // The token source is published so other window code can cancel this launch; finally
        // clears the field only if it still holds this instance.
        _launchCancellation = cancellation;
        var token = cancellation.Token;
        var job = LauncherRuntime.Jobs.Start("launch", "启动游戏", repo);
        _launchJob = job;
        Process? process = null;
        LaunchPlan? plan = null;
        InstalledPort? installed = null;
        LauncherBenchmarkCollector? benchmark = null;
        var sessionName = repo;
        var sessionVersion = string.Empty;
        try
        {
            // Every await uses ConfigureAwait(true), so continuations return to the UI thread that
            // the stage, dialog and button updates need.
            await BeginGameLaunchLoadingAsync().ConfigureAwait(true);
            await EnsureRepositoryCatalogAsync(token).ConfigureAwait(true);
            LogLaunchDiagnostics(job, repo);
            if (custom)
            {
                plan = BuildCustomRepositoryLaunch(settings);
                sessionName = _text.Get("customRepository");
            }
            else
            {
                var adapter = LauncherRuntime.AdapterFor(repo);
                // A null result means deployment did not complete; the job is marked Failed
                // without a dialog at this point.
                installed = await EnsureInstalledAsync(job, adapter, repo, token).ConfigureAwait(true);
                if (installed is null)
                {
                    job.Finish(LauncherJobState.Failed, null, "部署未完成");
                    return;
                }
                sessionVersion = installed.Version;
                if (!await EnsureExtrasAsync(job, installed, repo, token).ConfigureAwait(true))
                {
                    job.Finish(LauncherJobState.Failed, null, "附加组件未就绪");
                    return;
                }
                await EnsureLaunchProfileAsync(job, repo, installed, token).ConfigureAwait(true);
                // The adapter is fetched again because EnsureLaunchProfileAsync may have saved a
                // newly detected profile that changes what AdapterFor returns.
                adapter = LauncherRuntime.AdapterFor(repo);
                // The || short-circuits, so the cache directory is checked only after the game
                // path passes; either failure ends the flow here.
                if (!await PreflightGamePathAsync(job, repo, adapter).ConfigureAwait(true)
                    || !await PreflightCacheDirAsync(job, repo, installed).ConfigureAwait(true))
                {
                    return;
                }
                // Shaders compile only when precompile-on-launch is enabled and the shaders for
                // this version are not ready or pipeline warmup is pending. A failed compile
                // finishes the job as Cancelled if the token was cancelled, and as Failed
                // otherwise.
                if (settings.Precompile.OnLaunch
                    && (!ShadersReady(repo, installed.Version) || PipelineWarmupPending(job, settings, repo, installed.Version))
                    && !await CompileShadersAsync(job, adapter, settings, installed, token).ConfigureAwait(true))
                {
                    job.Finish(token.IsCancellationRequested ? LauncherJobState.Cancelled : LauncherJobState.Failed, null, "着色器预热未完成");
                    return;
                }
                // Cancelling after a successful compile still stops here, through
                // OperationCanceledException, before any plan is built.
                token.ThrowIfCancellationRequested();
                // planError carries the reason shown in both the job log and the failure dialog
                // when no plan can be built.
                plan = BuildInstalledLaunchPlan(job, repo, installed, adapter, out var planError);
                if (plan is null)
                {
                    job.Finish(LauncherJobState.Failed, null, planError);
                    await FailAsync(_text.Get("launchFailedTitle"), planError).ConfigureAwait(true);
                    return;
                }
            }

            // From here the custom and installed paths share the same plan handling.
            EnsureScriptPackageGameDir(plan);
            ApplyPendingSaveSlot(job, repo);
            // When there is no plugin host, ?? [] turns the loop into a no-op; ApplyMods runs
            // before the process starts.
            foreach (var note in _pluginHost?.ApplyMods(plan, repo, sessionName, sessionVersion) ?? [])
            {
                job.Log(note, "info");
            }
            foreach (var note in plan.Notes)
            {
                job.Log(note, "info");
            }
            var session = new LaunchSessionInfo
            {
                RepositoryId = repo,
                RepositoryName = sessionName,
                RepositoryVersion = sessionVersion,
                GameExecutable = LauncherRuntime.GameExePath()
            };
            _pluginHost?.NotifyLaunching(session);
            // Limits the recovery relaunch to one attempt per flow; RecoveryPlan receives it to
            // decide whether another try is allowed.
            var recoveryTried = false;

        // The recovery path jumps back here with a new plan, so startup, output capture, timing
        // and exit handling all run again.
        relaunch:
            StartStage(_text.Get("launchStarting"));
            job.SetProgress(ShaderBandEnd, "启动游戏", plan.Exe);
            job.Log($"启动：{plan.Exe} {string.Join(' ', plan.Args)}（工作目录 {plan.Workdir}）", "info");
            // A new Output is created for each attempt, so failures seen in a first run do not
            // carry into the relaunch.
            var larpOutput = new LauncherLarpLaunch.Output();
            // Every output line goes to the job log, the failure detector, the benchmark collector
            // and the startup line handler. On the custom path it is called from Process output
            // events, which run off the UI thread.
            void Sink(string line)
            {
                job.Log(line, "info");
                larpOutput.Observe(line);
                benchmark?.ObserveOutput(line);
                ApplyGameStartupLine(line);
            }
            var startedUtc = DateTime.UtcNow;
            try
            {
                // Custom repositories start with redirected output through StartCustomRepository;
                // installed ports start through LauncherExe.StartTracked with the plan's
                // executable, arguments, working directory and environment.
                process = custom
                    ? StartCustomRepository(settings, Sink)
                    : LauncherExe.StartTracked(plan.Exe, plan.Args, plan.Workdir, plan.Env, Sink, settings.Ui.LogMode);
            }
            catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                // Only these start failures become a failed job plus dialog; other exception types
                // leave the flow uncaught.
                job.Finish(LauncherJobState.Failed, null, error.Message);
                await FailAsync(_text.Get("launchFailedTitle"), error.Message).ConfigureAwait(true);
                return;
            }
            // Both fields point at the same process so force stop and watchers can find it; the
            // finally block or the recovery path resets them.
            _gameProcess = process;
            _watchedGameProcess = process;
            UpdateForceStopButton();
            LauncherLog.Write("launch", $"游戏进程已启动（pid {process.Id}）");
            // Plugins get a copy of the session info with the new process id added.
            _pluginHost?.NotifyStarted(new LaunchSessionInfo
            {
                RepositoryId = session.RepositoryId,
                RepositoryName = session.RepositoryName,
                RepositoryVersion = session.RepositoryVersion,
                GameExecutable = session.GameExecutable,
                ProcessId = process.Id
            });
            // The collector gates its FPS sampling on player input (PlayerActivityGate) itself.
            benchmark = LauncherBenchmarkCollector.Start(process.Id, repo, sessionVersion);

            // Cancelling while waiting for readiness surfaces as OperationCanceledException and
            // ends in the catch below.
            await WaitForGameReadyAsync(process, token).ConfigureAwait(true);
            StopStage();
            // A port that closes at once ("直接关了") is told apart from one that reached the game.
            var earlyExit = await ExitCodeSoonAsync(process, TimeSpan.FromSeconds(2)).ConfigureAwait(true);
            // After the 2-second early-exit probe, progress jumps to 100 regardless of whether the
            // process already exited.
            job.SetProgress(100, "游戏已启动", string.Empty);
            await ReturnFromLaunchLoadingAsync().ConfigureAwait(true);
            // _launchInFlight is cleared before waiting for the game to exit, so
            // UpdateLaunchAvailability sees the start phase as over while this method keeps
            // awaiting the process.
            _launchInFlight = false;
            UpdateLaunchAvailability();
            // A null early exit code means the process was still running after 2 seconds, and only
            // then is the window minimized.
            if (earlyExit is null)
            {
                MinimizeToTaskbarForGame();
            }

            // This wait takes no token, so once the game runs, cancelling does not end it; only
            // the process exiting does, for example after a force stop.
            await process.WaitForExitAsync().ConfigureAwait(true);
            var exitCode = process.ExitCode;
            RestoreFromGameMinimize();
            _pluginHost?.NotifyExited(new GameExitInfo
            {
                RepositoryId = repo,
                ExitCode = exitCode,
                Duration = DateTime.UtcNow - startedUtc
            });
            if (benchmark is not null)
            {
                // The benchmark report uses the window lifetime token, not the launch token, which
                // has no effect once the game is running.
                await benchmark.ReportAsync(LauncherAccountClient.CurrentAccessToken, _lifetime.Token).ConfigureAwait(true);
            }
            job.Log($"游戏进程退出码 {exitCode.ToString(CultureInfo.InvariantCulture)}", exitCode == 0 ? "info" : "warn");
            // A clean exit, or any exit after a force stop (user flag or process in the stopped
            // set), finishes as Done without a crash dialog.
            if (exitCode == 0 || _forceStoppedByUser || _forceStoppedProcesses.Contains(process))
            {
                job.Finish(LauncherJobState.Done);
                return;
            }
            // Once per launch a larp package that lost its device or ran out of VRAM is started again
            // with frame generation off and a smaller stream budget (LauncherLarpLaunch.RecoveryPlan).
            if (!custom && LauncherLarpLaunch.RecoveryPlan(plan, LauncherLarpLaunch.SelectGpu(LauncherGpuInventory.Detect(false)),
                    exitCode, larpOutput.Failures, recoveryTried) is { } recovery)
            {
                recoveryTried = true;
                job.Log($"larp 运行失败（{larpOutput.Failures}，退出码 {exitCode}），按恢复方案重新启动一次", "warn");
                // Before jumping back, the old collector and process are disposed and nulled, so
                // finally does not dispose them twice. _launchInFlight is set again because the
                // start phase begins anew.
                plan = recovery;
                benchmark?.Dispose();
                benchmark = null;
                _gameProcess = _watchedGameProcess = null;
                process.Dispose();
                process = null;
                _launchInFlight = true;
                await BeginGameLaunchLoadingAsync().ConfigureAwait(true);
                goto relaunch;
            }
            // The summary is multi-line; the log entry replaces newlines with " / " so it stays on
            // one line.
            var summary = DescribeGameExit(plan, exitCode, startedUtc, larpOutput.Failures);
            job.Finish(LauncherJobState.Failed, null, summary);
            LauncherLog.Write("launch", "游戏异常退出：" + summary.Replace("\n", " / "));
            // The crash report is built from the same plan and summary that the dialog shows.
            var report = BuildCrashDiagnosticReport(repo, exitCode, summary, plan);
            await ShowGameCrashDialogAsync(summary, exitCode, false, report).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Covers both token cancellation and force stop; _forceStoppedByUser chooses which
            // reason is recorded.
            job.Finish(LauncherJobState.Cancelled, null, _forceStoppedByUser ? "强行停止" : "取消启动");
        }
        finally
        {
            // Finally runs on every path, including the early returns inside the try block.
            benchmark?.Dispose();
            StopStage();
            _launchInFlight = false;
            // Shared fields are cleared only if they still refer to this launch's objects, so
            // newer values set elsewhere are left alone.
            if (ReferenceEquals(_launchCancellation, cancellation))
            {
                _launchCancellation = null;
            }
            cancellation.Dispose();
            if (ReferenceEquals(_launchJob, job))
            {
                _launchJob = null;
            }
            if (process is not null)
            {
                if (ReferenceEquals(_gameProcess, process))
                {
                    _gameProcess = null;
                }
                if (ReferenceEquals(_watchedGameProcess, process))
                {
                    _watchedGameProcess = null;
                }
                // The process is removed from the force-stopped set so the set does not keep
                // references across launches.
                _forceStoppedProcesses.Remove(process);
                process.Dispose();
            }
            // The loading page is also left when the flow ended before reaching the earlier return
            // from loading.
            await ReturnFromLaunchLoadingAsync().ConfigureAwait(true);
            UpdateLaunchAvailability();
            UpdateForceStopButton();
        }
    }

    /// <summary>
    /// 目录契约优先；其次适配器模板；都没有时直接运行已部署的程序。larp 包再补上运行时与预设。
    /// </summary>
    private LaunchPlan? BuildInstalledLaunchPlan(LauncherJob job, string repo, InstalledPort installed, LauncherAdapter? adapter, out string error)
    {
        var settings = LauncherRuntime.Settings;
        var gameExe = LauncherRuntime.GameExePath();
        var cacheDir = LauncherPrecompile.PortCacheDir(settings, repo);
        error = string.Empty;
        LaunchPlan? plan;
        // A contract version for this repo and installed version takes priority; its builder fills
        // error itself when it returns null.
        if (VersionFor(repo, installed.Version) is { } version)
        {
            plan = LauncherLaunch.BuildContractLaunchPlan(version, settings, installed, adapter, out error);
        }
        else if (adapter?.Launch is not null)
        {
            // A null plan from the adapter template is reported with the missing-game-directory
            // hint.
            plan = LauncherLaunch.BuildLaunch(adapter, settings, installed, gameExe, cacheDir);
            if (plan is null)
            {
                error = _text.Get("launchGameDirMissingHint");
            }
        }
        else
        {
            // With neither a contract nor an adapter template, the deployed program is run
            // directly.
            plan = BuildRepositoryLaunch(installed, cacheDir);
        }
        if (plan is null)
        {
            // The generic no-deploy-source message is used only when no more specific error was
            // set.
            if (error.Length == 0)
            {
                error = _text.Get("launchNoDeploySource");
            }
            job.Log("启动计划不可用：" + error, "error");
            return null;
        }
        // Plans whose executable is a larp package also get a selected GPU, the game executable
        // and the data directory through Prepare.
        if (LauncherLarpLaunch.IsPackage(plan.Exe))
        {
            var gpu = LauncherLarpLaunch.SelectGpu(LauncherGpuInventory.Detect(false));
            plan = LauncherLarpLaunch.Prepare(plan, gpu, gameExe, LauncherPaths.DataDir);
        }
        return plan;
    }

    /// <summary>本地自定义仓库：只用于日志与崩溃报告的计划；真正启动走 LauncherLocalRepository.StartInfo。</summary>
    private static LaunchPlan BuildCustomRepositoryLaunch(LauncherSettings settings)
    {
        var exe = settings.Ui.CustomRepositoryExecutable;
        // Arguments and environment come from the same inputs StartCustomRepository passes to
        // StartInfo, so the logged plan matches what is actually started.
        var (arguments, environment) = LauncherLocalRepository.BuildEffectiveLaunch(
            exe,
            settings.Ui.CustomRepositoryArguments,
            settings.GameDir,
            LauncherRuntime.GameExePath(),
            settings.Ui.CustomRepositoryEnvironment,
            CustomPassThrough(settings));
        return new LaunchPlan
        {
            Exe = exe,
            Args = arguments.ToList(),
            Env = new Dictionary<string, string>(environment, StringComparer.Ordinal),
            Workdir = Path.GetDirectoryName(exe) ?? string.Empty
        };
    }

    /// <summary>
    /// Launch parameters are passed through only when the custom repository setting enables it;
    /// otherwise null is passed.
    /// </summary>
    private static LauncherLocalRepository.LocalLaunchPassThrough? CustomPassThrough(LauncherSettings settings) =>
        settings.Ui.CustomRepositoryPassLaunchParams
            ? LauncherLaunch.BuildLocalPassThrough(settings.EffectiveParamsFor(CustomRepositoryId))
            : null;

    private static Process StartCustomRepository(LauncherSettings settings, Action<string> sink)
    {
        var info = LauncherLocalRepository.StartInfo(
            settings.Ui.CustomRepositoryExecutable,
            settings.Ui.CustomRepositoryArguments,
            settings.GameDir,
            LauncherRuntime.GameExePath(),
            settings.Ui.CustomRepositoryEnvironment,
            CustomPassThrough(settings));
        // Output is redirected so each line reaches the sink; CreateNoWindow keeps a console
        // window from appearing.
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        info.CreateNoWindow = true;
        var process = new Process { StartInfo = info, EnableRaisingEvents = true };
        // Blank lines are dropped, and stdout and stderr feed the same sink.
        process.OutputDataReceived += (_, args) => { if (!string.IsNullOrWhiteSpace(args.Data)) sink(args.Data); };
        process.ErrorDataReceived += (_, args) => { if (!string.IsNullOrWhiteSpace(args.Data)) sink(args.Data); };
        // Handlers are attached before Start, and BeginOutputReadLine and BeginErrorReadLine are
        // called after it, as Process requires.
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>退出码说明，加上本次启动之后写下的崩溃日志、端口日志、转储与 larp 输出里认出的故障。</summary>
    internal static string DescribeGameExit(LaunchPlan plan, int exitCode, DateTime startedUtc, LauncherLarpLaunch.Failure failures)
    {
        // The first line is the exit code title, followed by its hint after a colon when the hint
        // is not empty.
        var diagnosis = LauncherLaunch.DescribeExitCode(exitCode);
        var lines = new List<string> { diagnosis.Hint.Length > 0 ? diagnosis.Title + "：" + diagnosis.Hint : diagnosis.Title };
        // Each scan adds a line only when it finds something written after this launch started.
        // The crash and victory logs take local time, while the port log and dumps take UTC.
        if (LauncherLaunch.ScanGameCrashLog(plan, startedUtc.ToLocalTime()) is { } crash)
        {
            lines.Add($"{crash.Name}：{crash.Exception} {crash.Frame}".TrimEnd());
        }
        if (LauncherLaunch.ScanVictoryLog(startedUtc.ToLocalTime()) is { } victory)
        {
            lines.Add($"{victory.Name}：显存分配被拒 {victory.RefusedMb} MB（{victory.Error}），可用 {victory.AvailableMb}/{victory.TotalMb} MB");
        }
        if (LauncherPortLog.Scan(startedUtc) is { } port)
        {
            lines.Add(port.File + "：" + port.Report);
        }
        if (LauncherTitleDumps.Collect(startedUtc, LauncherPaths.DataDir, LauncherPaths.LogDir) is { } dumps)
        {
            lines.Add("崩溃转储：" + dumps);
        }
        if (failures != LauncherLarpLaunch.Failure.None)
        {
            lines.Add("larp 输出：" + failures);
        }
        // For example, an exit code plus one port log finding yields two lines joined by a
        // newline.
        return string.Join("\n", lines);
    }

    /// <summary>存档槽切换挂起时先把目标槽放进游戏读取的存档目录。</summary>
    private static void ApplyPendingSaveSlot(LauncherJob job, string repo)
    {
        var settings = LauncherRuntime.Settings;
        var savesDir = LauncherSaves.ResolveSavesDirFor(settings, repo);
        // An empty saves directory means there is nothing to switch.
        if (savesDir.Length == 0)
        {
            return;
        }
        // The callback persists the settings and reports success, so the pending slot state is
        // saved once it is applied.
        var result = LauncherSaves.ApplyPendingSlot(settings, repo, savesDir, () =>
        {
            LauncherRuntime.Save();
            return true;
        });
        // A null result means no slot switch was pending, and nothing is logged.
        if (result is not null)
        {
            job.Log(result.Ok ? "已切换到挂起的存档槽：" + result.SavesDir : "切换存档槽失败：" + result.Error, result.Ok ? "info" : "warn");
        }
    }

    /// <summary>
    /// 启动条目缺失或与磁盘对不上时重新探测端口并保存，使 LauncherRuntime.AdapterFor 拿到生效后的适配器。
    /// </summary>
    private static async Task EnsureLaunchProfileAsync(LauncherJob job, string repo, InstalledPort installed, CancellationToken token)
    {
        var profiles = LauncherRuntime.Profiles;
        // A profile that is still fresh for this port directory skips detection entirely.
        if (profiles.IsFresh(repo, installed.PortDir))
        {
            return;
        }
        var profile = await LauncherProfile.DetectAsync(installed.PortDir, installed.Exe, LauncherRuntime.AdapterFor(repo), repo, true, token).ConfigureAwait(true);
        // An empty entry means detection failed; it is logged as a warning and the launch
        // continues with the existing profile.
        if (profile.Entry.Length == 0)
        {
            job.Log("启动条目探测失败：" + profile.Reason, "warn");
            return;
        }
        profiles.Set(repo, profile);
        job.Log("已探测启动条目：" + profile.Entry, "info");
    }

    /// <summary>
    /// 游戏目录指向了真正目录的上层时（归档在子目录里），改用那个子目录。
    /// </summary>
    private async Task ResolveNestedGameDirectoryAsync(LauncherJob job)
    {
        var gameDir = LauncherRuntime.Settings.GameDir;
        // The search runs only when every listed archive is missing, for example 3 of 3. If even
        // one archive is present, the directory is kept.
        if (gameDir.Length == 0 || !Directory.Exists(gameDir) || LauncherGameAssets.MissingArchives(gameDir).Count < LauncherGameAssets.Archives.Length)
        {
            return;
        }
        // The directory search runs on the thread pool to keep the UI responsive.
        var nested = await Task.Run(() => LauncherGameAssets.FindNestedArchiveDir(gameDir)).ConfigureAwait(true);
        // Paths are compared as full paths, case-insensitively, so the same directory written
        // differently is not treated as nested.
        if (nested.Length == 0 || string.Equals(Path.GetFullPath(nested), Path.GetFullPath(gameDir), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        job.Log($"游戏目录套在上层：{gameDir} → {nested}", "info");
        // Selecting the nested directory changes the runtime game directory, so the launch hint is
        // refreshed.
        LauncherRuntime.SelectGameDirectory(nested);
        UpdateLaunchHint();
    }

    /// <summary>
    /// larp 包预编译前：按显卡选出着色器堆大小并记下，再把包里附带的管线清单并进缓存目录的清单。
    /// </summary>
    private static async Task PrepareLarpShaderHeapAsync(string exe, IReadOnlyList<string> args, string workdir, GpuAdapter? gpu, CancellationToken token)
    {
        // The heap size is derived from the selected GPU; here it is only written to the log.
        var heap = LauncherLarpLaunch.ShaderHeapMiB(gpu);
        LauncherLog.Write("launch", $"larp 预编译：{exe} {string.Join(' ', args)}（显卡 {gpu?.Name ?? "未识别"}，着色器堆 {heap} MiB）");
        var seed = Path.Combine(workdir, "drawn-pipelines.txt");
        var cacheDir = Environment.GetEnvironmentVariable("LARP_PIPELINE_CACHE_DIR");
        // Merging needs both the seed list in the working directory and the pipeline cache
        // directory from the environment variable.
        if (!File.Exists(seed) || string.IsNullOrEmpty(cacheDir))
        {
            return;
        }
        try
        {
            // The merge runs on the thread pool; an OperationCanceledException from the token is
            // not caught by the filter below.
            var (before, imported) = await Task.Run(() => LauncherLarpLaunch.MergePipelineListFile(Path.Combine(cacheDir, "drawn-pipelines.txt"), seed), token).ConfigureAwait(true);
            LauncherLog.Write("launch", $"larp 管线清单：原有 {before} 条，并入 {imported} 条");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // IO and access errors are only logged, so precompilation continues without the merged
            // list.
            LauncherLog.Write("launch", "合并 larp 管线清单失败：" + error.Message);
        }
    }

    /// <summary>
    /// 检查版本声明的附加组件；缺的让玩家选择下载或暂时跳过，下载后按 extra.&lt;id&gt; 记下状态。
    /// 返回 false 时启动中止。
    /// </summary>
    private async Task<bool> EnsureExtrasAsync(LauncherJob job, InstalledPort port, string repo, CancellationToken token)
    {
        var version = VersionFor(repo, port.Version);
        // With no contract version, no extras, or no XAML root for a dialog, launching proceeds.
        if (version is null || version.Extras.Count == 0 || Root.XamlRoot is not { } xamlRoot)
        {
            return true;
        }
        var settings = LauncherRuntime.Settings;
        var context = BuildContractContext(port, version);
        var profile = settings.LaunchProfileFor(repo);
        // Temporary skips hold for one deployed build; a new deployment asks again.
        var generation = StringComparer.Ordinal.GetHashCode(port.Version + "|" + port.DeployedAt);
        if (_extrasTempSkipGeneration != generation)
        {
            _extrasTempSkipGeneration = generation;
            _extrasTempSkippedInLaunch.Clear();
        }
        var pending = new List<PendingRepositoryExtra>();
        foreach (var extra in version.Extras)
        {
            // An extra is offered only if it is actionable, was not temporarily skipped for this
            // deployment, and is still waiting for download.
            if (!extra.IsActionable
                || _extrasTempSkippedInLaunch.Contains(TempExtraSkipKey(repo, extra.Id))
                || RepositoryExtras.CheckExtraReadiness(version, context, profile, extra.Id) != RepositoryExtras.ExtraReadiness.PendingDownload)
            {
                continue;
            }
            var target = LauncherVersionContract.Expand(extra.Target, context, profile);
            // A relative target is resolved against the port directory.
            if (!Path.IsPathRooted(target))
            {
                target = Path.Combine(port.PortDir, target);
            }
            // Size is the source size plus its files' sizes, for example 100 + 20 + 30 = 150
            // bytes, and 0 when there is no source.
            var size = extra.Source is { } source ? source.SizeBytes + source.Files.Sum(file => file.SizeBytes) : 0;
            pending.Add(new PendingRepositoryExtra(extra, target, false, Localized(extra.Titles, extra.Id), Localized(extra.Bodies, DescribeExtra(extra)), size));
        }
        if (pending.Count == 0)
        {
            return true;
        }
        var theme = LauncherDialogTheme.FromPalette(_palette, _appearance.WindowStyle == AppearanceWindowStyle.Windows11);
        var selection = await RepositoryExtrasDialog.ShowAsync(xamlRoot, pending, _text, theme, DispatcherQueue, token).ConfigureAwait(true);
        // A temporary skip records the unselected extras for this deployment only and continues
        // without downloading anything.
        if (selection.Action == RepositoryExtrasDialogAction.SkipAllTemporary)
        {
            foreach (var item in selection.Unselected)
            {
                _extrasTempSkippedInLaunch.Add(TempExtraSkipKey(repo, item.Extra.Id));
            }
            job.Log("附加组件本次暂不下载：" + string.Join("、", selection.Unselected.Select(item => item.Title)), "info");
            return true;
        }
        // Otherwise unselected extras are stored as skipped in settings, which persists beyond
        // this deployment.
        MarkExtraStates(settings, repo, selection.Unselected.Select(item => (item.Extra.Id, RepositoryExtras.SkippedState)));
        foreach (var item in selection.Selected)
        {
            // Cancellation is checked between extras, so it takes effect before the next install
            // starts.
            token.ThrowIfCancellationRequested();
            UpdateStageCaption(Localized(item.Extra.Downloading, item.Title));
            var failure = await InstallExtraAsync(job, item, token).ConfigureAwait(true);
            if (failure is not null)
            {
                job.Log($"附加组件 {item.Extra.Id} 安装失败：{failure}", "error");
                // The first failure stops the loop and aborts the launch; extras installed earlier
                // stay marked installed.
                await FailAsync(_text.Get("launchFailedTitle"), item.Title + "：" + failure).ConfigureAwait(true);
                return false;
            }
            MarkExtraState(settings, repo, item.Extra.Id, "installed");
            job.Log($"附加组件 {item.Extra.Id} 已安装到 {item.Target}", "info");
        }
        return true;
    }

    /// <summary>下载并解开一个附加组件，或运行它声明的命令；成功返回 null，否则返回原因。</summary>
    private static async Task<string?> InstallExtraAsync(LauncherJob job, PendingRepositoryExtra item, CancellationToken token)
    {
        var extra = item.Extra;
        try
        {
            // Without a usable source, the declared command runs with a 30-minute timeout and the
            // target passed in; its combined output becomes the failure reason.
            if (extra.Source is not { IsUsable: true } source)
            {
                var result = await LauncherProcess.RunAsync(extra.Command[0], extra.Command.Skip(1), TimeSpan.FromMinutes(30), item.Target, token).ConfigureAwait(true);
                return result.Ok ? null : result.Combined;
            }
            // A file list is used when present; otherwise a single file named from the URL path is
            // downloaded.
            var files = source.Files.Count > 0
                ? source.Files.Select(file => (file.Url, Name: file.FileName, file.Dir, file.Sha256, file.SizeBytes)).ToList()
                : [(source.Url, Name: Path.GetFileName(new Uri(source.Url).AbsolutePath), source.Dir, source.Sha256, source.SizeBytes)];
            foreach (var file in files)
            {
                var download = Path.Combine(LauncherPaths.DownloadDir, "extras", extra.Id, file.Name);
                var progress = new Progress<(long Received, long Total)>(value =>
                    job.SetProgress(DeployBandEnd, "下载附加组件", LauncherPaths.FormatBytes(value.Received) + " / " + LauncherPaths.FormatBytes(value.Total)));
                // An unknown size caps the download at 4L << 30 bytes (4 GiB).
                var limit = file.SizeBytes > 0 ? file.SizeBytes : 4L << 30;
                // The hash is checked only when the extra declares one.
                var fetched = await LauncherNet.DownloadAsync(file.Url, download, limit, progress, token, file.Sha256.Length > 0 ? file.Sha256 : null).ConfigureAwait(true);
                var destination = file.Dir.Length > 0 ? Path.Combine(item.Target, file.Dir) : item.Target;
                // Archives are unpacked into the destination, and other files are copied there,
                // overwriting any existing copy.
                if (LauncherArchive.IsExtractable(fetched.File))
                {
                    await LauncherArchive.ExtractAsync(fetched.File, destination, line => job.Log(line, "info"), token).ConfigureAwait(true);
                }
                else
                {
                    Directory.CreateDirectory(destination);
                    File.Copy(fetched.File, Path.Combine(destination, file.Name), true);
                }
            }
            return null;
        }
        catch (Exception error) when (error is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException or UriFormatException or System.ComponentModel.Win32Exception)
        {
            // Only these exception types become a failure reason; cancellation propagates to the
            // caller.
            return error.Message;
        }
    }
}
