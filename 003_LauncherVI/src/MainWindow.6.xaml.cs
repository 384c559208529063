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

    private async Task<bool> ConfirmSkippedUpdateDependencyAsync(PluginRuntimeStatus status)
    {
        // Continuations run asynchronously, so code awaiting closedTcs never runs inline inside
        // the dialog's Closed handler.
        TaskCompletionSource closedTcs =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        void OnDialogClosed(ContentDialog sender, ContentDialogClosedEventArgs args)
        {
            // Unsubscribe first, so a reused dialog does not complete this call again when it
            // closes later.
            sender.Closed -= OnDialogClosed;
            closedTcs.TrySetResult();
        }

        ResettingContentDialog dialog = CreateResettingContentDialog(
            _text.Get("updatePluginCheckFailedTitle"),
            string.Format(
                CultureInfo.CurrentCulture,
                _text.Get("updatePluginCheckFailedBody"),
                status.ErrorSummary),
            _text.Get("updateDialogInstall"),
            _text.Get("updateDialogLater"));
        dialog.Closed += OnDialogClosed;
        bool proceed = await PerformDialogActionAsync(dialog) == ContentDialogResult.Primary;
        // The dialog result can arrive before Closed fires. Waiting here ensures the dialog is
        // fully gone before the caller continues or opens another one.
        await closedTcs.Task;
        return proceed;
    }

    private async Task TryInstallAvailableUpdateAsync()
    {
        // Read once so later changes to _availableUpdate do not affect this run.
        UpdateRelease? release = _availableUpdate;
        if (release is null)
        {
            return;
        }

        bool isBackground = _updateActivity == UpdateUiActivity.BackgroundCheck;
        PluginCompatibilityProbeResult probe =
            await _meteor.ProbeUpdateCompatibilityAsync(release.Version);
        // Incompatible plugins block the install: the offer stays visible but without an install
        // action.
        if (probe.State == PluginCompatibilityState.Incompatible)
        {
            string detail = string.Join(
                "、",
                probe.AffectedPlugins.Select(plugin => plugin.DisplayName));
            PublishUpdateState(UpdateUiSnapshot.Available(release) with
            {
                Status = string.Format(
                    CultureInfo.CurrentCulture,
                    _text.Get("updatePluginIncompatibleInline"),
                    release.Version,
                    detail),
                HasInstallAction = false,
            });
            return;
        }

        if (probe.State == PluginCompatibilityState.Unknown)
        {
            // Background runs never prompt. They log the undetermined plugins and leave the update
            // offered.
            if (isBackground)
            {
                LauncherLog.Write(
                    "updates",
                    "后台更新暂不可用的插件：" +
                    string.Join(
                        "、",
                        probe.Statuses
                            .Where(
                                status => status.State ==
                                    PluginCompatibilityState.Unknown)
                            .Select(status => status.Manifest.Name)));
                PublishUpdateState(UpdateUiSnapshot.Available(release) with
                {
                    Status = string.Format(
                        CultureInfo.CurrentCulture,
                        _text.Get("updateAvailableFormat"),
                        release.Version),
                });
                return;
            }

            // Only the first undetermined plugin is described in the confirmation dialog.
            PluginRuntimeStatus unknownStatus = probe.Statuses.First(
                status => status.State == PluginCompatibilityState.Unknown);
            if (!await ConfirmSkippedUpdateDependencyAsync(unknownStatus))
            {
                PublishUpdateState(UpdateUiSnapshot.Available(release));
                return;
            }
        }

        using CancellationTokenSource action =
            CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
        using CancellationTokenSource? linkedBackgroundCancellation =
            isBackground
                ? CancellationTokenSource.CreateLinkedTokenSource(
                    action.Token,
                    _backgroundUpdateCancellation!.Token)
                : null;
        // A background install also stops when background cancellation fires. A foreground install
        // stops only on window closing or its own cancellation.
        CancellationToken installToken =
            linkedBackgroundCancellation?.Token ?? action.Token;
        _updateAction = action;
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
                    // A total of zero or less means the size is unknown, so no percentage is
                    // reported. This also avoids dividing by zero.
                    if (_closed || action.IsCancellationRequested || total <= 0)
                    {
                        return;
                    }

                    // For example, 512 of 2048 bytes gives 25. The clamp keeps it within 0–100 if
                    // more bytes arrive than reported.
                    double percent = Math.Clamp(received * 100d / total, 0d, 100d);
                    PreferencesPane.DispatcherQueue.TryEnqueue(() =>
                    {
                        // Checked again on the UI thread because the queued update may run after
                        // cancellation, or after a newer action has replaced _updateAction. A
                        // stale percentage must not overwrite newer state.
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
            // Recorded before the closing check, so a verified package is kept even when the
            // window is shutting down.
            _verifiedUpdatePackage = package;
            if (_closing.IsCancellationRequested)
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
                CanCancel: !_closing.IsCancellationRequested));
            await _meteor.PrepareForUpdateAsync();
            EnsureUpdateDataOutsideInstallation();
            await UpdateHelperLauncher.LaunchAsync(
                release,
                package,
                LauncherBuildInfo.Version,
                installToken);
            // Cleared before closing so the finally block does not publish a state for a window
            // that is going away.
            _updateAction = null;
            CloseForUpdate();
        }
        catch (UpdateRuntimeChangedException exception)
        {
            LauncherLog.Write(
                "updates",
                $"更新需要重新安装（本机 {exception.Installed} / 清单 {exception.Required}）");
            PublishUpdateState(UpdateUiSnapshot.Failed(
                _text.Get("updateRequiresRuntimeReinstall")));
        }
        catch (OperationCanceledException) when (!isBackground)
        {
            // In background runs, cancellation and these errors are not caught here; they
            // propagate to the caller.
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
            LauncherLog.Write("updates", $"更新下载失败：{exception.Message}");
            PublishUpdateState(UpdateUiSnapshot.Failed(
                $"{_text.Get("updateFailed")}\n{exception.Message}"));
        }
        finally
        {
            // Only the action that still owns _updateAction resets the UI, so a newer action's
            // state is never overwritten.
            if (_updateAction == action)
            {
                _updateAction = null;
                // A background run with no update left returns to idle. Otherwise the offer is
                // restored unless a download is in progress.
                if (_updateActivity == UpdateUiActivity.BackgroundCheck &&
                    _availableUpdate is null &&
                    !_closing.IsCancellationRequested)
                {
                    await ClearRetainedPluginCompatibilitySnapshotsAsync();
                    PublishUpdateState(UpdateUiSnapshot.Idle(release.Version));
                }
                else if (_updateActivity != UpdateUiActivity.Downloading)
                {
                    PublishUpdateState(UpdateUiSnapshot.Available(
                        release,
                        isSkipped: IsSkippedUpdate(release)));
                }
            }
        }
    }
}
