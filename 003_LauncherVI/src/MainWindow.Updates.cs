/*
 * Checks for, announces and prepares launcher updates. A check may run only while no other update
 * action is active. It runs under a token linked to the window lifetime, asks the signed feed for
 * a newer release, fetches notes, and offers a dialog unless an automatic check meets the skipped
 * tag. It then publishes a final snapshot to the preferences pane. Installation reuses the release
 * recorded by the last check, and staging paths are confined to a directory whose whole chain is
 * free of reparse points.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Graphics;
using Windows.System;
using Windows.UI.ViewManagement;
using LauncherVI.Engine;
using LauncherVI.Updates;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using PluginUri = System.Uri;

namespace LauncherVI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Cancels before disposing, then clears both fields, so later checks see no action in progress
    /// and no feed.
    /// </summary>
    private void DisposeUpdateSupport()
    {
        _updateAction?.Cancel();
        _updateAction?.Dispose();
        _updateAction = null;
        _updateFeed?.Dispose();
        _updateFeed = null;
    }

    /// <summary>
    /// An async void event handler that starts a check as interactive. The preferences pane cannot
    /// await it.
    /// </summary>
    private async void UpdateCheckRequested(
        object? sender,
        EventArgs args) =>
        await CheckForUpdatesAsync(true).ConfigureAwait(true);

    /// <summary>
    /// _updateAction doubles as a busy flag, so a second request while one is running returns at
    /// once. An automatic check on a build without a feed or trust configuration returns silently,
    /// while an interactive one reports NotConfigured.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool interactive)
    {
        if (_closed || _updateAction is not null)
            return;
        if (_updateFeed is null || !UpdateTrustConfiguration.Compiled.IsConfigured)
        {
            if (interactive)
                PublishUpdateState(new UpdateUiSnapshot(
                    UpdateUiActivity.NotConfigured,
                    null,
                    null,
                    false,
                    false,
                    false));
            return;
        }
        // Captured before any await, so a skip chosen during this check does not change its
        // outcome.
        var previousSkip =
            LauncherRuntime.Settings.Updates.SkippedTag;
        // Linked to the window lifetime, so closing the window cancels the check.
        var action =
            CancellationTokenSource.CreateLinkedTokenSource(
                _lifetime.Token);
        try
        {
            _updateAction = action;
            // A fresh action supersedes any release verified by an older action.
            _availableUpdate = null;
            _availableUpdateNotes = null;
            _availableUpdateNotesFailed = false;
            _verifiedUpdatePackage = null;
            var resultActivity = UpdateUiActivity.UpToDate;
            PublishUpdateState(new UpdateUiSnapshot(
                UpdateUiActivity.Checking,
                null,
                null,
                true,
                false,
                true));
            try
            {
                // A fresh client is created for each check and disposed when it finishes.
                // _updateFeed serves only as a gate.
                using var feed = CreateUpdateOperationClient();
                var release = await feed.CheckAsync(
                    LauncherBuildInfo.Version,
                    action.Token);
                // The window may have closed, or the action been cancelled, while the feed request
                // was in flight.
                if (_closed || action.IsCancellationRequested)
                    return;
                _availableUpdate = release;
                // A null release means the running version is current. The finally block still
                // publishes the UpToDate result.
                if (release is null)
                {
                    resultActivity = UpdateUiActivity.UpToDate;
                    LauncherLog.Write(
                        "update",
                        $"检查更新：签名清单验签通过，本机 {LauncherBuildInfo.Version} 已是最新");
                    return;
                }
                resultActivity = UpdateUiActivity.Available;
                LauncherLog.Write(
                    "update",
                    $"检查更新：发现新版本 {release.Version}（feed={release.FeedUri.Host}）");
                // Notes are fetched before any dialog, and a failed fetch is recorded as a flag
                // rather than thrown.
                var notes = await FetchUpdateNotesAsync(
                        release.Version,
                        release.FeedUri,
                        action.Token)
                    .ConfigureAwait(true);
                _availableUpdateNotes = notes.Notes;
                _availableUpdateNotesFailed = notes.Failed;
                if (_closed || action.IsCancellationRequested)
                    return;
                // Only automatic checks honour the skipped tag, compared without regard to case:
                // with a skipped tag of "v2.1", a timer check finding "V2.1" shows no dialog,
                // while a manual check still does.
                var skipped = !interactive &&
                    string.Equals(
                        previousSkip,
                        release.Version,
                        StringComparison.OrdinalIgnoreCase);
                if (!skipped)
                    await ShowUpdateDialogAsync(
                            action,
                            release.Version,
                            _availableUpdateNotes,
                            _availableUpdateNotesFailed)
                        .ConfigureAwait(true);
            }
            catch (OperationCanceledException) when (action.IsCancellationRequested)
            {
            }
            catch (Exception ex) when (
                ex is HttpRequestException or
                IOException or
                InvalidOperationException or
                InvalidDataException or
                System.Security.Cryptography.CryptographicException or
                JsonException or
                ArgumentException)
            {
                // Only the listed failure types are caught and logged. Only an interactive check
                // marks the result Failed and shows a notice.
                LauncherLog.Write("update", $"检查更新失败：{ex.Message}");
                if (!_closed && interactive)
                {
                    resultActivity = UpdateUiActivity.Failed;
                    ShowLauncherNotice(
                        _text.Get("updates"),
                        _text.Get("updateFailed"));
                }
            }
            finally
            {
                // Only the action that is still current clears the busy field and publishes, so a
                // finishing older action cannot overwrite the state of a newer one.
                if (ReferenceEquals(_updateAction, action))
                {
                    _updateAction = null;
                    if (!_closed)
                        PublishUpdateState(new UpdateUiSnapshot(
                            resultActivity,
                            _availableUpdate?.Version,
                            null,
                            false,
                            _availableUpdate is not null,
                            UpdateTrustConfiguration.Compiled.IsConfigured));
                }
            }
        }
        finally
        {
            // Runs on every path, including the early returns after cancellation.
            action?.Dispose();
        }
    }

    /// <summary>
    /// Compares the runtime identity captured from the installed application folder with the one
    /// the release declares, and throws on any mismatch.
    /// </summary>
    private static void EnsureUpdateRuntimeMatches(UpdateRelease release)
    {
        var deployed = UpdateRuntimeIdentity.Capture(AppContext.BaseDirectory);
        if (!UpdateRuntimeIdentity.Matches(deployed, release.Runtime))
            throw new UpdateRuntimeChangedException(deployed, release.Runtime);
    }

    /// <summary>
    /// The notes repository comes from the update settings that are current when the call is made.
    /// </summary>
    private static async Task<UpdateNotesResult> FetchUpdateNotesAsync(
        string version,
        PluginUri feedUri,
        CancellationToken cancellation)
    {
        var repo = LauncherRuntime.Settings.Updates.NotesRepo;
        return await UpdateNotesClient
            .FetchAsync(version, feedUri, repo, cancellation)
            .ConfigureAwait(true);
    }

    /// <summary>
    /// Proceeds only while the window is open, no check or install is running, a feed exists and
    /// the last check recorded a release.
    /// </summary>
    private async void UpdateInstallRequested(
        object? sender,
        EventArgs args)
    {
        if (_closed ||
            _updateAction is not null ||
            _updateFeed is null ||
            _availableUpdate is not { } release)
            return;
        await InstallReleaseAsync(release).ConfigureAwait(true);
    }

    /// <summary>
    /// Records the activity, then adds the latest notes and skip tag to the snapshot. NotesFailed
    /// is reported only when the notes are blank, so any notes that did arrive take precedence over
    /// the failure flag.
    /// </summary>
    private void PublishUpdateState(UpdateUiSnapshot snapshot)
    {
        _updateActivity = snapshot.Activity;
        var notes = _availableUpdateNotes;
        var skip = LauncherRuntime.Settings.Updates.SkippedTag;
        PreferencesPane.SetUpdateSnapshot(
            snapshot with
            {
                Notes = notes,
                NotesFailed =
                    string.IsNullOrWhiteSpace(notes) &&
                    _availableUpdateNotesFailed,
                SkippedTag = skip
            },
            key => _text.Get(key));
    }

    /// <summary>
    /// The handler is built from the current connection settings in download scope.
    /// </summary>
    private static UpdateFeedClient CreateUpdateOperationClient() =>
        new(LauncherConnectionHttp.CreateHandler(
            LauncherConnectionRuntime.Settings,
            LauncherNetworkScope.Download));

    /// <summary>
    /// Checks the data directory and every configured absolute path: game, deploy, shader, saves,
    /// backups and each installed port directory. Relative entries are skipped.
    /// </summary>
    private static void EnsureUpdateDataOutsideInstallation()
    {
        LauncherPaths.EnsureDataOutsideInstallation(
            LauncherPaths.DataDir);
        var settings = LauncherRuntime.Settings;
        foreach (var path in new[]
                 {
                     settings.GameDir,
                     settings.DeployRoot,
                     settings.ShaderRoot,
                     settings.Saves.Dir,
                     settings.Saves.BackupDir
                 }.Concat(
                     settings.Installed.Values
                         .Select(port => port.PortDir)))
        {
            if (Path.IsPathFullyQualified(path))
                LauncherPaths.EnsureDataOutsideInstallation(path);
        }
    }

    /// <summary>
    /// A fully qualified LAUNCHER_UPDATE_DATA_DIR overrides the default root under local
    /// application data. A relative value is ignored, and "staging" is appended to whichever root
    /// is used.
    /// </summary>
    private static string UpdateStagingDirectory()
    {
        EnsureUpdateDataOutsideInstallation();
        var explicitData = Environment.GetEnvironmentVariable(
            "LAUNCHER_UPDATE_DATA_DIR");
        var root = Path.Combine(
            explicitData is not null && Path.IsPathFullyQualified(explicitData)
                ? Path.GetFullPath(explicitData)
                : Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData),
                    "Solvovik",
                    "LauncherVI",
                    "Updates"),
            "staging");
        // The first check covers the parts that already exist. The one after creation covers the
        // whole chain, including directories that did not exist before.
        EnsureUpdatePath(root);
        Directory.CreateDirectory(root);
        EnsureUpdatePath(root);
        return root;
    }

    /// <summary>
    /// Walks from the full path up to the drive root, where GetDirectoryName returns null. For
    /// …\Updates\staging it tests staging, then Updates, and so on up to C:\. Missing levels are
    /// skipped, and any existing level marked as a reparse point throws.
    /// </summary>
    private static void EnsureUpdatePath(string path)
    {
        for (var full = Path.GetFullPath(path);
             full is not null;
             full = Path.GetDirectoryName(full))
        {
            if ((Directory.Exists(full) || File.Exists(full)) &&
                (File.GetAttributes(full) &
                 FileAttributes.ReparsePoint) != 0)
                throw new IOException(
                    "Update staging cannot use a reparse point.");
        }
    }

    /// <summary>
    /// Passes the command-line arguments without the executable path. Listed failures, including
    /// cancellation on close, are traced by type name only and never stop startup.
    /// </summary>
    private async Task ReportUpdateHealthIfRequestedAsync()
    {
        try
        {
            await UpdateHealthReporter.ReportIfRequestedAsync(
                Environment.GetCommandLineArgs().Skip(1).ToArray(),
                _lifetime.Token);
        }
        catch (Exception ex) when (
            ex is IOException or
            OperationCanceledException or
            TimeoutException or
            ArgumentException)
        {
            Trace.TraceError(
                "Update health handshake failed: {0}",
                ex.GetType().Name);
        }
    }
}
