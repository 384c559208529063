/*
 * Runs one download-and-install of a chosen build at a time. StartApiInstall checks its guards,
 * shows the progress card, streams progress through a Progress callback, and records the installed
 * build. It then attempts a mod migration and sends a telemetry report. Each failure kind gets its
 * own row message, and a finally block clears the job and rebuilds the rows. The cancel button
 * only signals the job and the token; all UI cleanup stays in StartApiInstall's finally.
 */
using LauncherVI.Engine;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
#pragma warning disable CA1416
#pragma warning disable CA2000,CA1869

namespace LauncherVI;

public sealed partial class LauncherRepositoryPane
{
    private async void StartApiInstall(
        RepositoryRecord repository, RepositoryVersion version, RepositoryBuild build, RepositoryRow row)
    {
        // Only one install runs at a time; a second click during a download is ignored.
        if (_job is not null) return;
        if (!build.Asset.IsUsable) { ShowActionNotice("repositoryActionUnavailable"); return; }
        _downloader ??= new RepositoryDownloader(LauncherHttpAccess.Client, "https://console.launcher.example", "https://api.launcher.example/repos");
        // The repo is saved as the selected repo before the download, so other parts of the
        // launcher that read SelectedRepo see it even if the download fails.
        LauncherRuntime.Settings.Ui.SelectedRepo = repository.Repo; LauncherRuntime.Save();
        string directory = LauncherRuntime.Settings.RepoDirFor(repository.Repo, version.Name, build.Id);
        _cancellation = new CancellationTokenSource();
        LauncherJob job = LauncherRuntime.Jobs.Start("download", $"{repository.Repo} {version.Name} {build.Id}", repository.Repo);
        _job = job;
        DemoProgressCard.Visibility = Visibility.Visible; DemoProgressCard.Opacity = 1; DemoProgressMotion.Y = 0;
        DemoProgressBar.Value = 0; DemoProgressPercent.Text = "0%"; DemoProgressStep.Text = Get("repositoryDemoStepPreparing");
        DemoCancelButton.Visibility = Visibility.Visible; DemoCancelButton.IsEnabled = true;
        row.DemoStatus.Visibility = Visibility.Visible; row.DemoBar.Visibility = Visibility.Visible;
        row.DemoBar.Value = 0; row.InstallButton.IsEnabled = false;
        // Progress<T> 在构造时捕获 UI 上下文，进度回调回到 UI 线程执行。
        Progress<(long Done, long Total)> progress = new(value =>
        {
            // Progress that arrives after this job has ended or been replaced is ignored.
            if (!ReferenceEquals(_job, job)) return;
            // For example, Done 512 and Total 2048 give 25%. A Total of 0 or less gives 0%, and
            // the clamp keeps any overshoot at 100%.
            double percent = value.Total > 0 ? Math.Clamp(value.Done * 100.0 / value.Total, 0, 100) : 0;
            string text = string.Format(Get("repositoryDownloadingFormat"), (int)percent, LauncherPaths.FormatBytes(value.Done));
            row.DemoBar.Value = percent; row.DemoStatus.Text = text;
            DemoProgressBar.Value = percent;
            DemoProgressPercent.Text = (int)percent + "%";
            DemoProgressStep.Text = text;
            AutomationProperties.SetName(DemoProgressBar, string.Format(Get("repositoryDemoProgressAutomationFormat"), (int)percent));
            job.SetProgress(percent, text);
        });
        bool installed = false;
        try
        {
            RepositoryDownloadOutcome result = await _downloader!.DownloadAsync(
                    build.Asset, directory, AccessToken(), progress, _cancellation.Token,
                    LauncherRuntime.Settings.EffectivePortsDir)
                .ConfigureAwait(true);
            // If _job no longer refers to this job, the result is neither recorded nor shown.
            if (!ReferenceEquals(_job, job)) return;
            InstalledBuild record = DownloadedBuild(repository, version, build, directory, result);
            // 构建本身已经完整部署成功；自动迁移是附属流程，失败只记日志，不影响部署结果。
            record = LauncherInstalledBuilds.Record(record);
            try
            {
                ModMigrationSummary migration = LauncherWorkshopStore.MigrateModsOnRepoUpgrade(record);
                if (migration.MigratedCount > 0)
                {
                    LauncherLog.Write("repository", $"仓库 {repository.Repo} ({version.Name}) 已自动迁移 {migration.MigratedCount} 个已安装 Mod。");
                }
            }
            catch (Exception ex)
            {
                LauncherLog.Write("repository", "自动迁移 Mod 时发生异常（不影响仓库部署）：" + ex.Message);
            }
            installed = true;
            // The telemetry call is started without waiting, so a slow or failing report does not
            // hold up the install.
            _ = LauncherTelemetryClient.ReportRepoDeployAsync(repository.Repo, CancellationToken.None);
            // The job is marked 100% with the downloaded file path attached.
            job.SetProgress(100, "完成", result.File);
            row.DemoStatus.Text = string.Format(Get("repositoryDownloadDoneFormat"), version.DisplayName);
            row.InstallIcon.Glyph = "\uE73C";
        }
        catch (RepositoryQuotaException quota)
        {
            string message = string.Format(Get("repositoryQuotaFormat"), quota.RetryAfterSeconds);
            // Signed-out users also get a hint about signing in.
            row.DemoStatus.Text = LauncherAuth.IsSignedIn ? message : message + " " + Get("repositoryQuotaGuestHint");
            DemoProgressStep.Text = row.DemoStatus.Text;
        }
        catch (OperationCanceledException) { row.DemoStatus.Text = Get("repositoryDemoStepStopped"); }
        catch (Exception ex) when (ex is IOException or HttpRequestException or InvalidDataException or UnauthorizedAccessException or RepositoryAuthorizationException)
        {
            row.DemoStatus.Text = string.Format(Get("repositoryDownloadFailedFormat"), ex.Message);
            DemoProgressStep.Text = row.DemoStatus.Text;
        }
        finally
        {
            // Cleanup runs only if this call still owns the job, so it does not reset UI that
            // belongs to a newer job.
            if (ReferenceEquals(_job, job))
            {
                job.Finish(installed ? LauncherJobState.Done : LauncherJobState.Failed);
                _job = null;
                _cancellation?.Dispose(); _cancellation = null;
                DemoCancelButton.Visibility = Visibility.Collapsed;
                row.InstallButton.IsEnabled = true; row.DemoBar.Visibility = Visibility.Collapsed;
                // Rebuilding replaces this row, refreshing installed markers and adding the
                // uninstall button for a newly installed repo.
                BuildRepositoryRows();
                if (installed) ShowActionNotice("repositoryDeployRecorded");
            }
        }
    }

    /// <summary>
    /// The record names the folder the downloader put the file in: the ports root plus the asset's
    /// storagePath when the catalog gives one, otherwise the version's own folder.
    /// </summary>
    internal static InstalledBuild DownloadedBuild(
        RepositoryRecord repository, RepositoryVersion version, RepositoryBuild build, string directory, RepositoryDownloadOutcome result) => new()
    {
        Repo = repository.Repo, Version = version.Name, BuildId = build.Id, Directory = Path.GetDirectoryName(result.File) ?? directory,
        FileName = build.Asset.FileName, SizeBytes = build.Asset.SizeBytes, Sha256 = build.Asset.Sha256,
        InstalledAt = DateTime.UtcNow.ToString("o")
    };

    /// <summary>
    /// Null when no user is signed in; the download is attempted with whatever token is available.
    /// </summary>
    private static string? AccessToken() => LauncherAuth.AccessToken;

    private void DemoCancelButton_Click(object sender, RoutedEventArgs args)
    {
        // Does nothing when no download is running. The progress card and row are reset later, in
        // StartApiInstall's finally block.
        if (_job is null) return;
        _job.Cancel(); _cancellation?.Cancel(); DemoProgressStep.Text = Get("repositoryDemoStepStopped");
    }
}
