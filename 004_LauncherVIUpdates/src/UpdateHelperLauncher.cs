using System.Diagnostics;
using System.Globalization;

namespace LauncherVI.Updates;

/// <summary>
/// The launcher's side of the update helper: stages the helper out of the installation (so it can
/// replace every installed file), hands it the verified release and package, and starts it.
/// </summary>
public static class UpdateHelperLauncher
{
    internal const string HandoffFileName = "update.handoff";
    /// <summary>
    /// A fresh slot is unlocked between staging and the helper opening its lock; this age keeps
    /// cleanup away from it meanwhile.
    /// </summary>
    private static readonly TimeSpan StaleAge = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Removes idle helper slots and transactions of earlier updates. Failures are left for the
    /// next run.
    /// </summary>
    public static void CleanupPreviousRuns() => CleanupPreviousRuns(AppContext.BaseDirectory);

    internal static void CleanupPreviousRuns(string installDirectory)
    {
        string root;
        try { root = UpdateHelperStaging.GetRuntimeRoot(installDirectory); }
        catch (InvalidOperationException) { return; }
        foreach (var (folder, prefix) in new[] { ("staging", "helper-"), ("transactions", "tx-") })
        {
            try { UpdateHelperStaging.CleanupStale(Path.Combine(root, folder), prefix, StaleAge); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { }
        }
    }

    /// <summary>
    /// The package is copied into the helper's slot under its bare release name, which is the name
    /// the handoff carries. The caller closes the launcher once this returns.
    /// </summary>
    public static async Task LaunchAsync(UpdateRelease release, string packagePath, string installedVersion, CancellationToken cancellationToken)
    {
        var install = Path.TrimEndingDirectorySeparator(Path.GetFullPath(AppContext.BaseDirectory));
        var stagingParent = Path.Combine(UpdateHelperStaging.GetRuntimeRoot(install), "staging");
        var staging = await UpdateHelperStaging.CreateAsync(install, stagingParent, release.SizeBytes, cancellationToken).ConfigureAwait(false);
        try
        {
            File.Copy(packagePath, Path.Combine(staging.DirectoryPath, release.PackageFile), false);
            using var self = Process.GetCurrentProcess();
            var request = new UpdateHelperRequest(
                1,
                install,
                installedVersion,
                release.FeedUri.AbsoluteUri,
                Convert.ToBase64String(release.ExportSignedManifest()),
                release.PackageFile,
                Environment.ProcessId.ToString(CultureInfo.InvariantCulture),
                self.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture));
            await File.WriteAllBytesAsync(Path.Combine(staging.DirectoryPath, HandoffFileName), UpdateHelperProtocol.Protect(request), cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            using var helper = Process.Start(new ProcessStartInfo(staging.HelperExecutablePath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = staging.DirectoryPath
            }) ?? throw new InvalidOperationException("The update helper did not start.");
        }
        catch
        {
            UpdateHelperStaging.CleanupAfterUse(stagingParent, staging.DirectoryPath, "helper-");
            throw;
        }
    }
}
