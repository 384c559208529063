using System.Diagnostics;
using System.Globalization;
using LauncherVI.Updates;

namespace LauncherVI.UpdateHelper;

/// <summary>
/// Runs from a helper slot staged by UpdateHelperLauncher: reads the protected handoff, holds the
/// slot's lock, waits for the launcher to exit, applies the verified package, and starts the new
/// launcher with the health argument. When the update fails, the previous launcher is started again.
/// </summary>
internal static class Program
{
    private static readonly TimeSpan ParentExitTimeout = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan HealthTimeout = TimeSpan.FromMinutes(2);

    private static string _logPath = string.Empty;

    private static async Task<int> Main()
    {
        var slot = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        var stagingParent = Path.GetDirectoryName(slot)!;
        _logPath = Path.Combine(Path.GetDirectoryName(stagingParent)!, "update-helper.log");
        FileStream? slotLock = null;
        string? install = null;
        try
        {
            slotLock = UpdateHelperStaging.OpenActiveLock(slot);
            var handoff = Path.Combine(slot, UpdateHelperLauncher.HandoffFileName);
            var request = UpdateHelperProtocol.Unprotect(await File.ReadAllBytesAsync(handoff));
            File.Delete(handoff);
            install = request.InstallDirectory;
            Log($"Updating {install} from {request.InstalledVersion}.");
            await WaitForParentExitAsync(
                int.Parse(request.ParentPid, CultureInfo.InvariantCulture),
                long.Parse(request.ParentStartUtcTicks, CultureInfo.InvariantCulture));
            using var client = new UpdateFeedClient();
            var release = client.VerifyConfiguredEnvelope(
                Convert.FromBase64String(request.ManifestBase64),
                new Uri(request.FeedUri, UriKind.Absolute));
            if (!StringComparer.Ordinal.Equals(release.PackageFile, request.PackageFile))
                throw new InvalidDataException("The handoff names another package than the signed manifest.");
            var version = await client.ApplyZipAsync(
                release,
                Path.Combine(slot, request.PackageFile),
                install,
                request.InstalledVersion,
                ConfirmStartedAsync);
            Log($"Updated to {version}.");
            return 0;
        }
        catch (Exception ex)
        {
            Log("Update failed: " + ex);
            // The files are the previous version's again (rolled back or never touched), so the
            // launcher that closed for the update comes back.
            if (install is not null)
                TryStart(Path.Combine(install, "LauncherVI.exe"));
            return 1;
        }
        finally
        {
            slotLock?.Dispose();
            // The running helper's own files stay behind; the launcher's next cleanup takes them.
            UpdateHelperStaging.CleanupAfterUse(stagingParent, slot, "helper-");
        }
    }

    /// <summary>
    /// A process under the parent's id with another start time is a newer process reusing the id,
    /// so the launcher has already gone.
    /// </summary>
    private static async Task WaitForParentExitAsync(int pid, long startUtcTicks)
    {
        Process parent;
        try { parent = Process.GetProcessById(pid); }
        catch (ArgumentException) { return; }
        using (parent)
        {
            try
            {
                if (parent.StartTime.ToUniversalTime().Ticks != startUtcTicks)
                    return;
            }
            catch (InvalidOperationException) { return; }
            using var deadline = new CancellationTokenSource(ParentExitTimeout);
            try { await parent.WaitForExitAsync(deadline.Token); }
            catch (OperationCanceledException) { throw new TimeoutException("The launcher did not exit for the update."); }
        }
    }

    private static async Task<bool> ConfirmStartedAsync(string launcherPath, CancellationToken cancellationToken)
    {
        var pipeName = UpdateHealthReporter.NewPipeName();
        using var server = UpdateHealthReporter.CreateServer(pipeName);
        using var process = Process.Start(new ProcessStartInfo(launcherPath)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(launcherPath),
            ArgumentList = { UpdateHealthReporter.ArgumentPrefix + pipeName }
        }) ?? throw new InvalidOperationException("The new launcher did not start.");
        if (await UpdateHealthReporter.WaitForReportAsync(server, process, HealthTimeout, cancellationToken))
            return true;
        Log("The new launcher did not report that it started.");
        // Its files are about to be rolled back, so it must not keep them open.
        try
        {
            process.Kill(true);
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (InvalidOperationException) { }
        return false;
    }

    private static void TryStart(string path)
    {
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path) })?.Dispose(); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { Log("Could not restart the launcher: " + ex.Message); }
    }

    private static void Log(string message)
    {
        try { File.AppendAllText(_logPath, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
