/*
 * Downloads and verifies an update release, hands the package to an external helper and then
 * closes the window, publishing UI state at each stage. Cancellation follows the window lifetime
 * and, for a background check, also the background cancellation source. The per-run source is
 * stored in _updateAction, so progress callbacks and the finally block act only while this run is
 * still current. Runtime mismatches always become a failure snapshot; other failures do so only in
 * foreground runs, and in background runs they propagate after cleanup.
 */
using System.Globalization;
using System.Runtime.InteropServices.WindowsRuntime;
using LauncherVI.Engine;
using LauncherVI.Plugins;
using LauncherVI.Updates;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using WinRT.Interop;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using VirtualKey = Windows.System.VirtualKey;
using WinColor = Windows.UI.Color;

namespace LauncherVI;

public sealed partial class MainWindow : Window, IPluginHostBridge
{

    /// <summary>
    /// A background run needs _backgroundUpdateCancellation to be set, because its token is used
    /// with the null-forgiving operator.
    /// </summary>
    private async Task InstallReleaseAsync(UpdateRelease release)
    {

        // Captured once, before any state is published, so the catch filters judge the run by how
        // it started.
        bool isBackground = _updateActivity == UpdateUiActivity.BackgroundCheck;
        using CancellationTokenSource action =
            CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        using CancellationTokenSource? linkedBackgroundCancellation =
            isBackground
                ? CancellationTokenSource.CreateLinkedTokenSource(
                    action.Token,
                    _backgroundUpdateCancellation!.Token)
                : null;
        // This token ends the download and the helper launch when the lifetime ends, when this
        // action is cancelled, or, in a background run, when the background source is cancelled.
        CancellationToken installToken =
            linkedBackgroundCancellation?.Token ?? action.Token;
        // Marks this run as current so stale progress updates from an older run are ignored.
        _updateAction = action;
        // Kept so the finally block can carry the failure reason into the restored offer.
        UpdateUiSnapshot? failure = null;
        PublishUpdateState(UpdateUiSnapshot.Preparing(release.Version));
        try
        {
            EnsureUpdateRuntimeMatches(release);
            using UpdateFeedClient client = CreateUpdateOperationClient();
            string package = await client.DownloadVerifiedAsync(
                release,
                UpdateStagingDirectory(),
                installToken,
                (received, total) =>
                {
                    // An unknown or zero total is skipped, which also avoids dividing by zero.
                    if (_closed || action.IsCancellationRequested || total <= 0)
                    {
                        return;
                    }

                    // For example, 5,242,880 of 20,971,520 bytes gives 25.0.
                    double percent = Math.Clamp(received * 100d / total, 0d, 100d);
                    // Progress arrives off the UI thread, so the state change is queued to the
                    // dispatcher.
                    PreferencesPane.DispatcherQueue.TryEnqueue(() =>
                    {
                        // Checked again because the run may have ended or been replaced before the
                        // queued work runs.
                        if (!_closed &&
                            !action.IsCancellationRequested &&
                            _updateAction == action)
                        {
                            PublishUpdateState(new UpdateUiSnapshot(
                                UpdateUiActivity.Downloading,
                                release.Version,
                                percent,
                                true,
                                false,
                                true,
                                null,
                                false,
                                null));
                        }
                    });
                });
            // Stored before the lifetime check so the verified path is kept even when shutdown
            // interrupts.
            _verifiedUpdatePackage = package;
            // If the window is closing, the helper is not launched; the finally block still runs.
            if (_lifetime.IsCancellationRequested)
            {
                return;
            }

            LauncherLog.Write(
                "updates",
                $"Update {release.Version} downloaded and verified");
            PublishUpdateState(UpdateUiSnapshot.FromUiThread(
                UpdatePackageState(package),
                release.Version,
                IsIndeterminate: true,
                CanCancel: !_lifetime.IsCancellationRequested));
            EnsureUpdateDataOutsideInstallation();
            await UpdateHelperLauncher.LaunchAsync(
                release,
                package,
                LauncherBuildInfo.Version,
                installToken);
            // Cleared before closing so the finally block publishes no state for a window that is
            // going away.
            _updateAction = null;
            CloseForUpdate();
        }
        catch (UpdateRuntimeChangedException exception)
        {
            LauncherLog.Write(
                "updates",
                $"更新需要重新安装（本机 {exception.Installed} / 清单 {exception.Required}）");
            // The assignment records the failure for the finally block.
            PublishUpdateState(failure = UpdateUiSnapshot.Failed(
                _text.Get("updateRequiresRuntimeReinstall")));
        }
        catch (OperationCanceledException) when (!isBackground)
        {
            // A user-cancelled foreground run puts the offer back.
            PublishUpdateState(UpdateUiSnapshot.Available(release));
        }
        catch (Exception exception)
            when (!isBackground &&
                (exception is HttpRequestException
                    or IOException
                    or InvalidOperationException
                    or InvalidDataException
                    or CryptographicException
                    or JsonException
                    or ArgumentException
                    or UnauthorizedAccessException
                    or System.Security.SecurityException
                    or System.ComponentModel.Win32Exception))
        {
            // Exceptions outside this list, and any exception in a background run, propagate to
            // the caller once the finally block has run.
            LauncherLog.Write("updates", $"更新下载失败：{exception.Message}");
            PublishUpdateState(failure = UpdateUiSnapshot.Failed(
                $"{_text.Get("updateFailed")}\n{exception.Message}"));
        }
        finally
        {
            // Only the run that still owns _updateAction resets the shared state.
            if (_updateAction == action)
            {
                _updateAction = null;
                // A background run with no update left returns to idle. Otherwise the offer is
                // restored, keeping a failure and its reason, unless a download is in progress.
                if (_updateActivity == UpdateUiActivity.BackgroundCheck &&
                    _availableUpdate is null &&
                    !_lifetime.IsCancellationRequested)
                {
                    PublishUpdateState(UpdateUiSnapshot.Idle(release.Version));
                }
                else if (_updateActivity != UpdateUiActivity.Downloading)
                {
                    PublishUpdateState(UpdateUiSnapshot.AfterInstall(
                        release,
                        isSkipped: IsSkippedUpdate(release),
                        failure));
                }
            }
        }
    }
}
