/*
 * Drives the install and shader-precompile part of launching a repository build, and keeps the
 * launch hint and diagnostics current. EnsureInstalledAsync reuses a matching installed port or
 * fetches the catalog, downloads and registers a build, then records shader-cache state.
 * CompileShadersAsync then either runs a precompile contract or an adapter-based precompile, or
 * skips the stage. Both report progress into one job bar: deployment fills up to DeployBandEnd,
 * verification marks VerifyBandEnd, and precompilation adds up to 65 more. Per-repository extra
 * states live in the settings launch profile, and the window is minimized while a watched game
 * runs and restored afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using LauncherVI.Engine;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace LauncherVI;

public sealed partial class MainWindow
{
    /// <summary>
    /// A null hint is shown as empty text and hides the hint. The text is assigned only when it
    /// changes, but the help text and the diagnostics tooltip are refreshed on every call.
    /// </summary>
    private void RenderLaunchHint(string hint)
    {
        var text = hint ?? string.Empty;
        if (LaunchHint.Text != text)
        {
            LaunchHint.Text = text;
        }
        LaunchHint.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
        AutomationProperties.SetHelpText(LaunchButton, text);
        ToolTipService.SetToolTip(LaunchButton, DescribeDiagnostics());
    }

    /// <summary>
    /// Returns three lines joined by "\n". Callers either split on "\n" or replace it to fit the
    /// text on one log line.
    /// </summary>
    private static string DescribeDiagnostics()
    {
        return $"数据根目录：{LauncherPaths.DataDir}\n"
            + $"配置文件：{LauncherPaths.SettingsFile}\n"
            + $"部署清单：{LauncherInstalledBuilds.StoreFile}";
    }

    /// <summary>
    /// Runs its body at most once per window, because the guard flag is set before any logging. The
    /// result of the writability probe is kept in _launchLogBroken so LogLaunchDiagnostics can
    /// still report it later.
    /// </summary>
    private void EnsureLaunchDiagnostics()
    {
        if (_launchDiagnosticsLogged)
        {
            return;
        }
        _launchDiagnosticsLogged = true;
        // 先探测再写诊断行，免得「写入失败」这条自己又被排进队里
        _launchLogBroken = !LauncherLog.VerifyWritable("启动器启动");
        LauncherLog.Write("launch", DescribeDiagnostics().Replace("\n", "；") + "；" + LauncherIntegrity.Describe());
        if (_launchLogBroken)
        {
            LauncherLog.Write("launch", "日志写入失败：" + LauncherLog.LastWriteFailure);
        }
    }

    /// <summary>
    /// Echoes the diagnostics into the job's own log, so they are visible in the UI even when the
    /// file log cannot be written. The error line appears if the log was broken at the first probe
    /// or has failed since.
    /// </summary>
    private void LogLaunchDiagnostics(LauncherJob job, string repo)
    {
        EnsureLaunchDiagnostics();
        foreach (var line in DescribeDiagnostics().Split('\n'))
        {
            job.Log(line, "info");
        }
        job.Log("完整性：" + LauncherIntegrity.Describe(), "info");
        if (LauncherRuntime.Settings.GameDir.Length == 0)
        {
            job.Log("游戏目录：未设置（「设置 → 游戏目录」）", "warn");
        }
        else
        {
            job.Log($"游戏目录：{LauncherRuntime.Settings.GameDir}（游戏程序：{LauncherRuntime.GameExePath()}）", "info");
        }
        job.Log($"选中仓库：{repo}（版本 {RepositoryPickerPanel.SelectedVersion}）", "info");
        if (_launchLogBroken || LauncherLog.WriteBroken)
        {
            job.Log("日志写入失败：" + LauncherLog.LastWriteFailure + "（本次诊断可能只剩界面上的这几行）", "error");
        }
    }

    #region Launch orchestration

    /// <summary>
    /// Moves keyboard focus to the picker's target button and suppresses the next open sound before
    /// the panel is shown.
    /// </summary>
    private void OpenRepositoryPicker()
    {
        RepositoryPicker.FocusTargetButton.Focus(FocusState.Keyboard);
        SuppressNextRepositoryPickerOpenSound();
        RepositoryPickerPanel.Show(SelectedRepository);
    }

    /// <summary>
    /// Returns the existing port when one is installed and either no version is selected or its
    /// version matches the selection, ignoring case. Otherwise it fetches the catalog, installs the
    /// build, registers it, settles shader-cache flags, installs extras and adopts the selection.
    /// It returns null on any failure after a failure dialog has been shown.
    /// </summary>
    private async Task<InstalledPort?> EnsureInstalledAsync(LauncherJob job, LauncherAdapter adapter, string repo, CancellationToken token)
    {
        var settings = LauncherRuntime.Settings;
        var installed = LauncherRuntime.InstalledFor(repo);
        var wantedVersion = RepositoryPickerPanel.SelectedVersion;
        if (installed is not null
            && (wantedVersion.Length == 0 || string.Equals(installed.Version, wantedVersion, StringComparison.OrdinalIgnoreCase)))
        {
            return installed;
        }
        StartStage(_text.Get("launchDeploying"));

        // A fetched catalog is cached both on the window and in LauncherRuntime, so VersionFor and
        // later launches can reuse it.
        var downloader = new RepositoryDownloader(LauncherHttpAccess.Client, "https://console.launcher.example", "https://api.launcher.example/repos");
        RepositoryCatalog catalog;
        try
        {
            catalog = await downloader.FetchCatalogAsync(token).ConfigureAwait(true);
            _repositoryCatalog = catalog;
            LauncherRuntime.RepositoryCatalog = catalog;
        }
        catch (Exception error) when (error is System.Net.Http.HttpRequestException or IOException or InvalidDataException or TaskCanceledException or UnauthorizedAccessException)
        {
            await FailAsync(_text.Get("launchDeployFailedTitle"), error.Message).ConfigureAwait(true);
            return null;
        }
        // Download progress fills the deploy band. For example, 50 MB received of 200 MB gives
        // 0.25 × DeployBandEnd. An unknown total (0) reports 0, and the ratio is clamped to the
        // range 0 to 1.
        var progress = new Progress<(long Received, long Total)>(value =>
        {
            var fraction = value.Total > 0 ? Math.Clamp(value.Received / (double)value.Total, 0, 1) : 0;
            var detail = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                _text.Get("launchDownloadingFormat"),
                LauncherPaths.FormatBytes(value.Received), LauncherPaths.FormatBytes(value.Total));
            job.SetProgress(fraction * DeployBandEnd, "部署仓库", detail);
            UpdateStageCaption(detail);
        });
        var result = await LauncherRepositoryInstall.InstallAsync(
            catalog, settings, downloader, repo, wantedVersion, LauncherAuth.AccessToken, progress, token).ConfigureAwait(true);
        if (!result.Ok)
        {
            job.Log(result.Message, "error");
            await FailAsync(_text.Get("launchDeployFailedTitle"), DescribeInstallFailure(result)).ConfigureAwait(true);
            return null;
        }
        // Stops here if cancellation came in after the install succeeded, so a cancelled launch
        // does not register the port or change settings.
        token.ThrowIfCancellationRequested();
        UpdateStageCaption(_text.Get("launchVerifying"));
        job.SetProgress(VerifyBandEnd, "校验通过", result.Build?.Directory ?? string.Empty);

        // Ok results are taken to carry a Build. Registering the port resets its shader state for
        // the repository and clears every extra.* profile entry, so a freshly deployed version
        // starts without stale flags.
        var port = RegisterInstalledPort(adapter, repo, result.Build!);
        settings.ForgetShaderCompiled(repo, "");
        ClearExtraStates(settings, repo);
        var version = VersionFor(repo, port.Version);
        // When the catalog declares no shader-cache support, the version is marked as unsupported
        // so no warmup is attempted. Otherwise a shared cache (any mode except "perPort") that
        // already holds reusable output marks the version as compiled.
        if (version?.ShaderCache is { Supported: false })
        {
            settings.MarkPrecompileUnsupported(repo, port.Version);
        }
        else if (settings.Precompile.CacheMode != "perPort" && HasReusableLocalCache(settings, repo))
        {
            settings.MarkShaderCompiled(repo, port.Version);
            job.Log("本地缓存已有可复用的着色器产物（" + LauncherPrecompile.PortCacheDir(settings, repo) + "），升级版本后无需重跑着色器预编译", "info");
        }
        // One save covers MarkInstalled, the shader flags and the cleared extras before the extras
        // step can fail.
        LauncherRuntime.Save();

        if (!await EnsureExtrasAsync(job, port, repo, token).ConfigureAwait(true))
        {
            return null;
        }
        RepositoryPickerPanel.AdoptSelection(repo, port.Version);
        PersistSelectedRepository();
        UpdateLaunchAvailability();

        return port;
    }

    /// <summary>
    /// Builds the port record from the deployed build. The deploy time is a UTC round-trip ("o")
    /// string. A null adapter leaves AdapterId empty and Launch and Preload null. The port is
    /// marked installed but not saved here; the caller saves it.
    /// </summary>
    private static InstalledPort RegisterInstalledPort(
        LauncherAdapter? adapter,
        string repo,
        InstalledBuild build)
    {
        var port = new InstalledPort
        {
            Repo = repo,
            PortDir = build.Directory,
            Exe = build.FileName,
            Version = build.Version,
            DeployedAt = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
            SizeBytes = build.SizeBytes,
            AdapterId = adapter?.Id ?? string.Empty,
            Source = "repository",
            Launch = adapter?.Launch,
            Preload = adapter?.Preload
        };
        LauncherRuntime.Settings.MarkInstalled(port);
        return port;
    }

    /// <summary>
    /// Runs the executable from its port directory. The cacheDir environment entry is added only
    /// when a cache directory is given, so an empty string adds no entry.
    /// </summary>
    private static LaunchPlan BuildRepositoryLaunch(InstalledPort installed, string cacheDir)
    {
        var env = new Dictionary<string, string>(StringComparer.Ordinal);
        if (cacheDir.Length > 0)
        {
            env["cacheDir"] = cacheDir;
        }
        return new LaunchPlan
        {
            Exe = Path.Combine(installed.PortDir, installed.Exe),
            Workdir = installed.PortDir,
            Env = env
        };
    }

    /// <summary>
    /// Maps the failure kind to a localized message. Quota shows the retry-after seconds, and
    /// guests also get a sign-in hint. Any other kind falls back to the result's own message, or to
    /// a generic no-source text when that message is empty.
    /// </summary>
    private string DescribeInstallFailure(RepositoryInstallResult result)
    {
        return result.Failure switch
        {
            RepositoryInstallFailure.Quota => LauncherAuth.IsSignedIn
                ? string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    _text.Get("repositoryQuotaFormat"),
                    result.RetryAfterSeconds)
                : string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    _text.Get("repositoryQuotaFormat"),
                    result.RetryAfterSeconds) + " " + _text.Get("repositoryQuotaGuestHint"),
            RepositoryInstallFailure.Authorization => _text.Get("repositoryAuthExpired"),
            RepositoryInstallFailure.NoBuild => _text.Get("repositoryBuildNoMatch"),
            _ => result.Message.Length > 0 ? result.Message : _text.Get("launchNoDeploySource")
        };
    }

    /// <summary>
    /// Returns true when the launch may continue, including every skipped or soft-failed warmup. It
    /// returns false only when the precompile was cancelled or a contract that requires it before
    /// launch failed.
    /// </summary>
    private async Task<bool> CompileShadersAsync(
        LauncherJob job,
        LauncherAdapter? adapter,
        LauncherSettings settings,
        InstalledPort installed,
        CancellationToken token)
    {
        // Share of the progress bar given to precompilation, placed on top of VerifyBandEnd.
        const double precompileBand = 65;
        // Used here only to word the attempt counter in the log messages.
        const int maxWarmAttempts = 2;

        var repo = installed.Repo;
        StartStage(_text.Get("launchPrecompiling"));
        job.SetProgress(VerifyBandEnd, "编译着色器", "");

        var version = VersionFor(repo, installed.Version);
        PrecompilePlan? contract = null;
        // A contract plan is built only when the catalog version supports shader caching and
        // declares a precompile section. A build error is logged only when it has text.
        if (version is not null && version.ShaderCache.Supported && version.ShaderCache.Precompile is not null)
        {
            contract = LauncherVersionContract.BuildPrecompilePlan(version, BuildContractContext(installed), out var contractError);
            if (contract is null && contractError.Length > 0)
            {
                job.Log("预编译契约不可用：" + contractError, "warn");
            }
        }
        // The adapter path (no contract) always needs the game path, and a contract needs it only
        // when its version says so.
        var needsGamePath = contract is null
            || (version is not null && LauncherVersionContract.PrecompileNeedsGamePath(version));
        if (needsGamePath && !LauncherRuntime.GameReady())
        {
            job.Log("未设置游戏目录，跳过着色器预热（在「设置 → 游戏目录」里指定后会自动补上）", "warn");
            UpdateStageCaption("未设置游戏目录，跳过着色器预热");
            return true;
        }
        // Without a contract, an adapter is needed. With no adapter, the stage is skipped and
        // later launches retry it, unless the version declares no shader-cache support, in which
        // case that is saved permanently.
        if (contract is null)
        {
            if (adapter is null)
            {
                job.Log(version is null
                    ? $"仓库目录里还查不到 {repo} {installed.Version} 的契约，本次跳过着色器预热（下次启动会重试）"
                    : "该仓库这一个版本没有声明 shaderCache.precompile，本次跳过着色器预热（下次启动会重试）", "warn");
                if (version is not null && !version.ShaderCache.Supported)
                {
                    settings.MarkPrecompileUnsupported(repo, installed.Version);
                    LauncherRuntime.Save();
                    job.Log("该版本声明不支持着色器缓存，已记为「无需预热」，后续启动直接进游戏", "info");
                }
                return true;
            }
            var (supported, reason) = LauncherPrecompile.Support(adapter);
            if (!supported)
            {
                job.Log(reason + "（本次跳过着色器预热）", "warn");
                return true;
            }
        }

        var stageStartedAt = DateTime.UtcNow;
        // Percent is clamped to 0 to 100 and mapped onto the band. For example, 40% gives
        // VerifyBandEnd + 26.
        var progress = new Progress<PrecompileProgress>(value =>
        {
            var fraction = VerifyBandEnd + precompileBand * Math.Clamp(value.Percent, 0, 100) / 100;
            string detail;
            // The caption prefers pipeline counts with an optional time estimate, then the shader
            // count, then current/total. A bare current value is shown as current/current.
            if (value.PipelineTotal > 0)
            {
                detail = string.Format(System.Globalization.CultureInfo.CurrentCulture, _text.Get("launchPipelineFormat"), value.Pipelines, value.PipelineTotal);
                var minutesLeft = value.MinutesLeft;
                if (minutesLeft.HasValue)
                {
                    detail += " · " + string.Format(System.Globalization.CultureInfo.CurrentCulture, _text.Get("launchMinutesLeft"), minutesLeft.GetValueOrDefault());
                }
            }
            else if (value.Shaders > 0)
            {
                detail = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    _text.Get("launchShaderCountFormat"), value.Shaders);
            }
            else if (value.Total > 0)
            {
                detail = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    _text.Get("launchShaderFormat"), value.Current, value.Total);
            }
            else if (value.Current > 0)
            {
                detail = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    _text.Get("launchShaderFormat"), value.Current, value.Current);
            }
            else
            {
                detail = _text.Get("launchPrecompiling");
            }
            // A generic update with no counts replaces the caption only when no caption exists
            // yet, so it does not overwrite a more specific one.
            if (value.Pipelines > 0 || value.Shaders > 0 || value.Total > 0 || value.Current > 0 || _stageCaption.Length == 0)
            {
                UpdateStageCaption(detail);
            }
            // The key joins the stage start ticks with the counters, so it differs between runs
            // even when the counts are the same.
            GateProgress(FormattableString.Invariant($"{stageStartedAt.Ticks}:{value.Pipelines}/{value.PipelineTotal}:{value.Current}/{value.Total}"), fraction);
            job.SetProgress(fraction, "编译着色器", detail);
        });

        // A LARP package contract is rewritten for the selected GPU, the game executable, the data
        // directory and the job count, and its shader heap is prepared before it runs.
        if (contract is not null && LauncherLarpLaunch.IsPackage(contract.Exe))
        {
            var gpu = LauncherLarpLaunch.SelectGpu(LauncherGpuInventory.Detect(false));
            contract = LauncherLarpLaunch.PreparePrecompile(contract, gpu, LauncherRuntime.GameExePath(), LauncherPaths.DataDir, settings.Precompile.Jobs);
            await PrepareLarpShaderHeapAsync(contract.Exe, contract.Args, contract.Workdir, gpu, token).ConfigureAwait(true);
        }
        var logMode = settings.Ui.LogMode;
        var targetCacheDir = contract is not null && contract.CacheDir.Length > 0
            ? contract.CacheDir
            : LauncherPrecompile.PortCacheDir(settings, repo);
        // The target cache is flagged incomplete before the run and cleared only on success, so an
        // interrupted run stays marked. The second argument is true when the shaders are not yet
        // usable for this version.
        LauncherPipelineWarmup.MarkIncomplete(targetCacheDir, !settings.ShadersUsable(repo, installed.Version), true);
        var (ok, failure, cacheDir, exitCode) = contract is not null
            ? await LauncherPrecompile.RunPlanAsync(job, contract, token, progress, logMode).ConfigureAwait(true)
            : await LauncherPrecompile.RunAsync(job, adapter, settings, installed, LauncherRuntime.GameExePath(), token, progress, logMode).ConfigureAwait(true);
        job.Log($"预编译进程退出码 {exitCode.ToString(System.Globalization.CultureInfo.InvariantCulture)}（缓存 {cacheDir}）", "info");

        if (!ok)
        {
            if (token.IsCancellationRequested)
            {
                return false;
            }
            // A failed contract that requires precompiling before launch aborts with a dialog. Any
            // other failure only logs a warning and lets the game start.
            if (contract?.RequireBeforeLaunch ?? false)
            {
                await FailAsync(_text.Get("launchFailedTitle"), failure).ConfigureAwait(true);
                return false;
            }
            job.Log("预编译未完成（" + failure + "），本次跳过预编译并继续启动游戏（下次启动会自动重试）", "warn");
            return true;
        }
        // Clears the flag on the cache directory reported by the run, falling back to the target
        // directory when the run reported none.
        LauncherPipelineWarmup.ClearIncomplete(cacheDir.Length > 0 ? cacheDir : targetCacheDir);
        settings.MarkShaderCompiled(repo, installed.Version);
        settings.Stats.LastPrecompileAt = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
        var attempt = settings.RecordPipelineWarmAttempt(repo, installed.Version);
        var isLarp = LauncherPipelineWarmup.IsLarpRepo(repo);
        // Checks only for output produced since this stage started. For LARP repositories whose
        // preload completed, it checks again without the time limit, so output written earlier
        // still counts.
        var output = PipelineWarmupOutput(settings, repo, stageStartedAt);
        if (!output.Produced && isLarp && LauncherPrecompile.LastLarpPreloadCompleted)
        {
            output = PipelineWarmupOutput(settings, repo, null);
        }
        if (output.Produced)
        {
            settings.MarkPipelineWarmed(repo, installed.Version);
            job.Log($"管线预热产出：{output.Evidence}（{output.Dir}）", "info");
        }
        else
        {
            // Explains the missing output by whether the pipeline index already exists. The
            // expected file names differ for LARP and other repositories.
            var index = settings.CurrentPipelineIndex(repo);
            var expectedFiles = isLarp ? "drawn-pipelines.txt / created-pipelines.bin" : "known-pipelines.bin";
            job.Log(index.Exists
                ? isLarp
                    ? "管线预热没有留下新产物：本次没有写出 warm-manifest-v1.bin 或新的 blobs 缓存"
                    : "管线预热没有留下产物：本次没有写出 host-pipelines.bin，warm-done.txt 也是空的"
                : "管线预热产出：0 条（缓存目录里没有 " + expectedFiles + "，端口读不到已知管线）", "info");
            job.Log(attempt >= maxWarmAttempts
                ? $"管线预热未产出，已达尝试上限（{attempt}/{maxWarmAttempts}）；" + "再玩一局、索引变了会再补一次"
                : $"管线预热未产出，已记录第 {attempt}/{maxWarmAttempts} 次尝试；" + "玩过一局、端口写下索引后，下次启动会再补一次", "warn");
        }
        LauncherRuntime.Save();
        // Only non-LARP ports get the per-executable warmed marker.
        if (!isLarp)
        {
            WriteWarmupMarker(installed);
        }
        return true;
    }

    /// <summary>
    /// Writes a marker file in DataDir\warmed, named by FilePrefix16 of the port executable. The
    /// marker is created once and never overwritten. A missing executable writes nothing, and I/O
    /// errors are only logged.
    /// </summary>
    private static void WriteWarmupMarker(InstalledPort installed)
    {
        try
        {
            var exePath = Path.Combine(installed.PortDir, installed.Exe);
            if (!File.Exists(exePath))
            {
                return;
            }
            var markerDir = Path.Combine(LauncherPaths.DataDir, "warmed");
            Directory.CreateDirectory(markerDir);
            var marker = Path.Combine(markerDir, LauncherBlake3.FilePrefix16(exePath));
            if (!File.Exists(marker))
            {
                File.WriteAllText(marker, "warmed by Launcher VI after its own precompile\r\n");
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            LauncherLog.Write("launch", "写入预热标记失败：" + error.Message);
        }
    }

    /// <summary>
    /// Reuses the catalog from the window or from LauncherRuntime. A failed fetch is only logged
    /// and leaves the catalog null, so VersionFor then returns null and shader steps skip contract
    /// handling.
    /// </summary>
    private async Task EnsureRepositoryCatalogAsync(CancellationToken token)
    {
        _repositoryCatalog ??= LauncherRuntime.RepositoryCatalog;
        if (_repositoryCatalog is not null)
        {
            return;
        }
        try
        {
            var downloader = new RepositoryDownloader(LauncherHttpAccess.Client, "https://console.launcher.example", "https://api.launcher.example/repos");
            _repositoryCatalog = await downloader.FetchCatalogAsync(token).ConfigureAwait(true);
            LauncherRuntime.RepositoryCatalog = _repositoryCatalog;
        }
        catch (Exception error) when (error is System.Net.Http.HttpRequestException or IOException or InvalidDataException or TaskCanceledException or UnauthorizedAccessException)
        {
            LauncherLog.Write("repository", "启动前读取仓库目录失败：" + error.Message);
        }
    }

    /// <summary>
    /// Looks up the version entry by name, ignoring case. It returns null when the catalog, the
    /// repository or the version is missing.
    /// </summary>
    private RepositoryVersion? VersionFor(string repo, string version)
    {
        var catalog = _repositoryCatalog;
        if (catalog is null)
        {
            return null;
        }
        var record = catalog.Find(repo);
        if (record is null)
        {
            return null;
        }
        return record.Versions.FirstOrDefault(item => string.Equals(item.Name, version, StringComparison.OrdinalIgnoreCase));
    }

    private static VersionContractContext BuildContractContext(InstalledPort installed, RepositoryVersion? version = null)
    {
        return LauncherLaunch.BuildContractContext(installed, LauncherRuntime.Settings, version);
    }

    /// <summary>
    /// The NUL separator keeps pairs distinct, for example ("a", "bc") versus ("ab", "c").
    /// </summary>
    private static string TempExtraSkipKey(string repo, string id)
    {
        return repo + "\0" + id;
    }

    private static string ExtraStateKey(string id)
    {
        return RepositoryExtras.StateKey(id);
    }

    /// <summary>
    /// A missing key and a null value both read as an empty string.
    /// </summary>
    private static string ExtraState(LauncherSettings settings, string repo, string id)
    {
        if (!settings.LaunchProfileFor(repo).TryGetValue(ExtraStateKey(id), out var state))
        {
            return string.Empty;
        }
        return state ?? string.Empty;
    }

    private static void MarkExtraState(LauncherSettings settings, string repo, string id, string state)
    {
        MarkExtraStates(settings, repo, [(id, state)]);
    }

    /// <summary>
    /// Copies the profile into a case-insensitive map, applies every update, and saves only when at
    /// least one update was given. An empty sequence writes nothing.
    /// </summary>
    private static void MarkExtraStates(LauncherSettings settings, string repo, IEnumerable<(string Id, string State)> updates)
    {
        var profile = new Dictionary<string, string>(settings.LaunchProfileFor(repo), StringComparer.OrdinalIgnoreCase);
        var changed = false;
        foreach (var (id, state) in updates)
        {
            profile[ExtraStateKey(id)] = state;
            changed = true;
        }
        if (!changed)
        {
            return;
        }
        settings.SaveLaunchProfile(repo, profile);
        LauncherRuntime.Save();
    }

    /// <summary>
    /// Removes only keys that start with "extra.". When onlyIds is given, a key must also be in
    /// that set. Other entries are kept, and nothing is saved unless something was removed.
    /// </summary>
    private static void ClearExtraStates(LauncherSettings settings, string repo, IEnumerable<string>? onlyIds = null)
    {
        var profile = settings.LaunchProfileFor(repo);
        if (profile.Count == 0)
        {
            return;
        }
        var onlyKeys = onlyIds is null
            ? null
            : new HashSet<string>(onlyIds.Select(ExtraStateKey), StringComparer.OrdinalIgnoreCase);
        var kept = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var removed = false;
        foreach (var pair in profile)
        {
            if (pair.Key.StartsWith("extra.", StringComparison.OrdinalIgnoreCase)
                && (onlyKeys is null || onlyKeys.Contains(pair.Key)))
            {
                removed = true;
            }
            else
            {
                kept[pair.Key] = pair.Value;
            }
        }
        if (!removed)
        {
            return;
        }
        settings.SaveLaunchProfile(repo, kept);
        LauncherRuntime.Save();
    }

    /// <summary>
    /// A usable source lists its file URLs, or its single URL when it has no files. Each URL is cut
    /// to 72 characters plus "…", so a 100-character URL shows its first 72. Without a usable
    /// source, the install command is shown joined by spaces.
    /// </summary>
    private static string DescribeExtra(RepositoryExtra extra)
    {
        var source = extra.Source;
        if (source is { IsUsable: true })
        {
            var urls = new List<string>();
            if (source.Files.Count > 0)
            {
                foreach (var file in source.Files)
                {
                    urls.Add(file.Url);
                }
            }
            else
            {
                urls.Add(source.Url);
            }
            var shown = urls.Select(url => url.Length > 72 ? url.Substring(0, 72) + "…" : url);
            return "启动器下载（" + string.Join("、", shown) + "）";
        }
        if (extra.Command.Count <= 0)
        {
            return "契约没有可用的安装方式";
        }
        return "端口自己的下载命令 " + string.Join(' ', extra.Command);
    }

    /// <summary>
    /// Tries the UI language first, then a fixed order of fallbacks. Entries that are empty or only
    /// whitespace are skipped, and the fallback is returned when no language matches.
    /// </summary>
    private string Localized(IReadOnlyDictionary<string, string> map, string fallback)
    {
        foreach (var language in new[] { _text.Language, "zh-CN", "en", "ja", "zh-Hant", "zh-TW" })
        {
            if (map.TryGetValue(language, out var text) && !string.IsNullOrWhiteSpace(text))
            {
                return text;
            }
        }
        return fallback;
    }

    /// <summary>
    /// Logs the failure on one line with line breaks replaced, leaves the loading view and clears
    /// the hint. The error dialog is skipped if the window has already closed.
    /// </summary>
    private async Task FailAsync(string title, string detail)
    {
        LauncherLog.Write("launch", "失败：" + title + " —— " + detail.Replace("\r", string.Empty).Replace("\n", " / "));
        await ReturnFromLaunchLoadingAsync().ConfigureAwait(true);
        SetLaunchHint(null);
        UpdateLaunchAvailability();
        if (!_closed)
        {
            await ShowErrorDialogAsync(title, detail, null).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Queued at low priority, so the game check runs later. The window state and the game process
    /// are checked again inside the callback because either may have changed by then.
    /// </summary>
    private void MinimizeToTaskbarForGame()
    {
        const int SwShowMinNoActive = 7;
        if (_closed || !AppWindow.IsVisible)
        {
            return;
        }
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            var game = _watchedGameProcess;
            if (_closed || !AppWindow.IsVisible || game is null || game.HasExited)
            {
                return;
            }
            try
            {
                var hwnd = Win32Interop.GetWindowFromWindowId(AppWindow.Id);
                // An already minimized window is left as it is, with the flag unset, so the
                // restore step will not bring back a window the user minimized.
                if (hwnd == 0 || IsIconic(hwnd))
                {
                    return;
                }
                // The flag is set before ShowWindow and reset if the call throws, so
                // RestoreFromGameMinimize acts only after a successful automatic minimize.
                _minimizedForGame = true;
                ShowWindow(hwnd, SwShowMinNoActive);
                LauncherLog.Write("launch", "游戏已启动，启动器自动最小化到任务栏");
            }
            catch (Exception error) when (error is ArgumentException or COMException or InvalidOperationException)
            {
                _minimizedForGame = false;
                LauncherLog.Write("launch", "自动最小化到任务栏失败（已忽略）：" + error.Message);
            }
        });
    }

    /// <summary>
    /// Reads and clears the flag first, so each automatic minimize is restored at most once. The
    /// window is restored only while it is still minimized.
    /// </summary>
    private void RestoreFromGameMinimize()
    {
        const int SwRestore = 9;
        var wasMinimized = _minimizedForGame;
        _minimizedForGame = false;
        if (!wasMinimized || _closed || !AppWindow.IsVisible)
        {
            return;
        }
        try
        {
            var hwnd = Win32Interop.GetWindowFromWindowId(AppWindow.Id);
            if (hwnd != 0 && IsIconic(hwnd))
            {
                ShowWindow(hwnd, SwRestore);
                Activate();
                LauncherLog.Write("launch", "游戏已退出，启动器从任务栏恢复");
            }
        }
        catch (Exception error) when (error is ArgumentException or COMException or InvalidOperationException)
        {
            LauncherLog.Write("launch", "从任务栏恢复窗口失败（已忽略）：" + error.Message);
        }
    }

    #endregion
}
