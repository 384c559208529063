/*
 * Sets up a dialog for choosing a custom repository. It can be a local executable with arguments
 * and environment variables, or an address looked up in a repository catalog. Local functions
 * inside one setup method capture its parameters, so the browse, detect and script handlers all
 * share one path, environment and busy state, and updateMode refreshes every control from that
 * state. The primary button either checks the local executable or resolves the address,
 * downloading the catalog when the cached one lacks the entry. The busy flag blocks re-entry and
 * closing while that work runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using LauncherVI.Engine;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace LauncherVI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Handlers below assign busy, path and environment; the closures capture these parameters, so
    /// every handler sees the latest values, and the returned getter hands them to the caller.
    /// </summary>
    private Func<(string Path, Dictionary<string, string> Environment, string? VerifiedRepo)> ConfigureCustomRepositoryDialog(
        bool busy,
        string path,
        TextBox arguments,
        InfoBar status,
        RadioButtons modes,
        TextBox address,
        StackPanel localControls,
        TextBox gamePath,
        string gameDir,
        TextBlock info,
        CheckBox passLaunchParams,
        Button detect,
        TextBox environmentBox,
        Dictionary<string, string> environment,
        ContentDialog dialog,
        Button browse,
        Button detectScript,
        TextBox file)
    {
        // Opens the info bar with the given message and severity. The success paths further down
        // set the same three properties inline.
        void showStatus(string message, InfoBarSeverity severity)
        {
            status.Message = message;
            status.Severity = severity;
            status.IsOpen = true;
        }
        // Shows the localized text for the given resource key as a warning.
        void warn(string key)
        {
            showStatus(_text.Get(key), InfoBarSeverity.Warning);
        }
        void detectExecutableArguments(object sender, RoutedEventArgs args)
        {
            // Ignored while a pick or catalog check is running, so detection cannot overwrite
            // state in the middle of that work.
            if (busy)
            {
                return;
            }
            // On success the detected arguments fill the box one per line with CRLF breaks, and
            // the status message shows only the file-name part of the detected source.
            if (!LauncherLocalRepository.TryDetectArguments(path, out string[] detected, out string fileName))
            {
                warn("customRepositoryDetectMissing");
                return;
            }
            arguments.Text = string.Join("\r\n", detected);
            status.Message = string.Format(_text.Get("customRepositoryDetectDoneFormat"), Path.GetFileName(fileName));
            status.Severity = InfoBarSeverity.Success;
            status.IsOpen = true;
        }
        // Index 1 of the mode radio buttons means local executable. Any other index, including -1
        // for no selection, counts as address mode.
        bool localMode() => modes.SelectedIndex == 1;
        void updateMode()
        {
            bool local = localMode();
            address.Visibility = local ? Visibility.Collapsed : Visibility.Visible;
            localControls.Visibility = local ? Visibility.Visible : Visibility.Collapsed;
            // An empty game directory shows a localized placeholder instead of a blank box.
            gamePath.Text = gameDir.Length == 0 ? _text.Get("customRepositoryGamePathUnset") : gameDir;
            info.Text = _text.Get(local ? "customRepositoryHelp" : "customRepositoryAddressHelp");
            // Arguments, launch-parameter passing and detection are usable only in local mode,
            // with a path that passes IsCustomExecutable, and never while busy.
            bool hasPath = local && IsCustomExecutable(path);
            arguments.IsEnabled = !busy && hasPath;
            passLaunchParams.IsEnabled = !busy && hasPath;
            detect.IsEnabled = !busy && hasPath;
            // Environment entries appear as KEY=VALUE lines sorted by key without regard to case.
            // For example, {"b":"2","A":"1"} shows "A=1" then "b=2". The box is hidden when there
            // are no entries.
            environmentBox.Text = string.Join(
                "\r\n",
                environment.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase).Select(pair => pair.Key + "=" + pair.Value));
            environmentBox.Visibility = environment.Count == 0
                ? Visibility.Collapsed
                : Visibility.Visible;
            // In local mode OK needs a valid executable. In address mode it needs text that is not
            // only whitespace; the address is normalized and looked up only when clicked.
            dialog.IsPrimaryButtonEnabled = !busy && (local ? hasPath : address.Text.Trim().Length > 0);
        }
        void setBusy(bool value)
        {
            // Assigns the captured flag that every handler and the Closing handler read, so the
            // dialog cannot close while busy.
            busy = value;
            modes.IsEnabled = address.IsEnabled = browse.IsEnabled = !value;
            detect.IsEnabled = !value && IsCustomExecutable(path);
            detectScript.IsEnabled = !value;
            dialog.IsSecondaryButtonEnabled = !value;
            updateMode();
        }
        async void selectArguments(object sender, RoutedEventArgs args)
        {
            if (busy)
            {
                return;
            }
            // The script picker starts in the Documents library and offers only .cmd and .bat
            // files.
            var picker = new Windows.Storage.Pickers.FileOpenPicker
            {
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary,
                FileTypeFilter = { ".cmd", ".bat" }
            };
            // In a desktop WinUI window the picker must be bound to the window handle before it is
            // shown.
            nint window = WinRT.Interop.WindowNative.GetWindowHandle(this);
            WinRT.Interop.InitializeWithWindow.Initialize(picker, window);
            Windows.Storage.StorageFile? selected = await picker.PickSingleFileAsync();
            if (selected is null)
            {
                return;
            }
            // The script is parsed together with the game executable path. On failure the returned
            // error text goes into the warning and no dialog state changes.
            if (!LauncherLocalRepository.TryReadBatchScript(
                selected.Path,
                LauncherRuntime.GameExePath(),
                out string exe,
                out string[] detected,
                out Dictionary<string, string> detectedEnv,
                out string error))
            {
                status.Message = string.Format(_text.Get("customRepositoryDetectScriptFailed"), error);
                status.Severity = InfoBarSeverity.Warning;
                status.IsOpen = true;
                return;
            }
            // Replaces the path, the arguments and the whole environment dictionary rather than
            // merging with them. The new variable count is shown in the status message.
            path = file.Text = exe;
            arguments.Text = string.Join("\r\n", detected);
            environment = detectedEnv;
            status.Message = string.Format(
                _text.Get("customRepositoryDetectScriptDoneFormat"),
                Path.GetFileName(selected.Path),
                environment.Count);
            status.Severity = InfoBarSeverity.Success;
            status.IsOpen = true;
            updateMode();
        }
        async void selectExecutable(object sender, RoutedEventArgs args)
        {
            if (busy)
            {
                return;
            }
            // Clears any stale status, then disables the controls while the picker is open. The
            // finally block re-enables them after a cancel, an early return or a caught error.
            status.IsOpen = false;
            setBusy(true);
            try
            {
                var picker = new Windows.Storage.Pickers.FileOpenPicker
                {
                    FileTypeFilter = { ".exe" }
                };
                nint window = WinRT.Interop.WindowNative.GetWindowHandle(this);
                WinRT.Interop.InitializeWithWindow.Initialize(picker, window);
                Windows.Storage.StorageFile? selected = await picker.PickSingleFileAsync();
                if (selected is null)
                {
                    return;
                }
                // Xbox titles are rejected with their own warning before the general executable
                // check. The path stays unchanged after either rejection.
                if (LauncherExe.IsXboxTitle(selected.Path))
                {
                    warn("launchXboxTitleAsPort");
                    return;
                }
                if (!IsCustomExecutable(selected.Path))
                {
                    warn("customRepositoryMissing");
                    return;
                }
                file.Text = path = selected.Path;
            }
            catch (Exception error) when (error is IOException
                or UnauthorizedAccessException or InvalidOperationException or System.Runtime.InteropServices.COMException)
            {
                // Picker or file-access failures of the listed kinds show the same warning as an
                // invalid executable. Other exceptions are not caught here.
                warn("customRepositoryMissing");
            }
            finally
            {
                setBusy(false);
            }
        }
        void selectGameDirectory(object sender, RoutedEventArgs args)
        {
            // Hides this dialog before opening settings at the game-directory category. Nothing
            // here shows the dialog again.
            dialog.Hide();
            OpenSettingsCategory(
                PreferencesPane.SelectGameDirectoryCategory,
                null,
                null);
        }

        // Set only when the primary click resolves an address through the catalog. It stays null
        // in local mode.
        string? verifiedRepo = null;
        // Any mode or address change hides the current status and re-evaluates every control.
        modes.SelectionChanged += (_, _) => { status.IsOpen = false; updateMode(); };
        address.TextChanged += (_, _) => { status.IsOpen = false; updateMode(); };
        browse.Click += selectExecutable;
        detect.Click += detectExecutableArguments;
        detectScript.Click += selectArguments;
        dialog.Closing += (_, args) => args.Cancel = busy;
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // Local mode only rechecks the executable. Cancel keeps the dialog open, and no
            // deferral is needed because nothing is awaited.
            if (localMode())
            {
                if (!IsCustomExecutable(path))
                {
                    warn("customRepositoryMissing");
                    args.Cancel = true;
                }
                return;
            }
            // An address that normalizes to an empty string is unusable, so the dialog stays open
            // with the address help shown as a warning.
            string repo = NormalizeOfficialRepository(address.Text);
            if (repo.Length == 0)
            {
                args.Cancel = true;
                warn("customRepositoryAddressHelp");
                return;
            }
            // The deferral holds back the dialog's close decision until the catalog check
            // finishes, so args.Cancel set after the await still takes effect.
            var deferral = args.GetDeferral();
            setBusy(true);
            try
            {
                // The cached catalog is used when it already contains the repo. Otherwise a fresh
                // one is downloaded with a 12-second limit and cached even if it also lacks the
                // repo.
                RepositoryCatalog? latest = LauncherRuntime.RepositoryCatalog;
                if (latest?.Find(repo) is null)
                {
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
                    var downloader = new RepositoryDownloader(
                        LauncherHttpAccess.Client,
                        "https://console.launcher.example",
                        "https://api.launcher.example/repos");
                    latest = await downloader.FetchCatalogAsync(timeout.Token);
                    LauncherRuntime.RepositoryCatalog = latest;
                }
                // verifiedRepo takes the Repo value of the catalog entry rather than the typed
                // text. A null result cancels the close and shows the not-found warning.
                verifiedRepo = latest.Find(repo)?.Repo;
                args.Cancel = verifiedRepo is null;
                if (args.Cancel)
                {
                    warn("customRepositoryNotFound");
                    return;
                }
                _repositoryCatalog = latest;
            }
            catch (Exception error) when (error is HttpRequestException or IOException
                or InvalidDataException or OperationCanceledException or UnauthorizedAccessException)
            {
                // A timeout surfaces as OperationCanceledException. Like network or data errors,
                // it keeps the dialog open with the catalog-unavailable warning.
                args.Cancel = true;
                warn("customRepositoryCatalogUnavailable");
            }
            finally
            {
                // setBusy(false) runs before deferral.Complete, so the Closing handler sees busy
                // as false and lets the dialog close when Cancel is false.
                setBusy(false);
                deferral.Complete();
            }
        };
        // The first pass sets visibility, texts and button states before the dialog is shown.
        updateMode();
        // The closures above update path, environment and verifiedRepo; the caller reads them
        // once the dialog has closed.
        return () => (path, environment, verifiedRepo);
    }
}
