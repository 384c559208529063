/*
 * Talks to the public website for workshop data. FetchCatalogAsync runs the extensions catalog
 * request and the theme catalog request concurrently, then awaits each in turn. A failure in
 * either becomes an error string on the returned snapshot instead of an exception, unless the
 * caller's token was cancelled, and whatever did arrive is merged with the themes.
 * ReportDownloadAsync posts a small JSON download report and never surfaces an error.
 */
using System.Net.Http;
using System.Text.Json;

namespace LauncherVI;

internal static class LauncherWorkshopClient
{
    /// <summary>
    /// Each call builds a new client using the public-website network scope and a user agent
    /// carrying the launcher version. The caller owns and disposes it.
    /// </summary>
    private static HttpClient CreateWebsiteClient(TimeSpan timeout)
    {
        var client = new HttpClient(LauncherConnectionHttp.CreateHandler(LauncherConnectionRuntime.Settings, LauncherNetworkScope.PublicWebsite))
        {
            Timeout = timeout
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("LauncherVI/" + LauncherBuildInfo.DisplayVersion);
        return client;
    }

    internal static async Task<WorkshopCatalogSnapshot> FetchCatalogAsync(CancellationToken cancellation)
    {
        // These defaults stand if the extensions fetch fails: an empty list, an empty
        // case-insensitive download map and an empty timestamp.
        IReadOnlyList<WorkshopItem> extensions = Array.Empty<WorkshopItem>();
        IReadOnlyDictionary<string, int> themeDownloads = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var updatedAt = string.Empty;
        string? extensionsError = null;
        string? themesError = null;
        LauncherThemeCatalog? themeCatalog = null;

        // A non-success status throws from EnsureSuccessStatusCode, which the catch below turns
        // into extensionsError.
        var extensionsTask = Task.Run(async () =>
        {
            using var client = CreateWebsiteClient(TimeSpan.FromSeconds(12));
            using var response = await client.GetAsync(
                    LauncherWorkshopCatalogParser.ExtensionsCatalogUrl,
                    cancellation)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return LauncherWorkshopCatalogParser.ParseExtensionsJson(
                await response.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false));
        }, cancellation);

        var themeTask = Task.Run(async () =>
        {
            // This uses the shared client from LauncherHttpAccess rather than CreateWebsiteClient,
            // so nothing is disposed here.
            var themeClient = new LauncherThemeCatalogClient(
                LauncherVI.Engine.LauncherHttpAccess.Client, null);
            return await themeClient.FetchAsync(cancellation).ConfigureAwait(false);
        }, cancellation);

        // Both tasks are already running, so awaiting extensions first does not delay the theme
        // request.
        try
        {
            (extensions, themeDownloads, updatedAt) =
                await extensionsTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Rethrown only when the caller's token is cancelled. A cancellation from the
            // 12-second client timeout leaves the token untouched, so it falls to the general
            // catch and is recorded as an error.
            throw;
        }
        catch (Exception ex)
        {
            extensionsError = ex.Message;
            LauncherVI.Engine.LauncherLog.Write(
                    "workshop",
                    "Extensions catalog fetch failed: " + ex.Message);
        }

        try
        {
            themeCatalog = await themeTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            themesError = ex.Message;
            LauncherVI.Engine.LauncherLog.Write(
                "workshop",
                "Themes catalog fetch failed: " + ex.Message);
        }

        // When the theme fetch failed, themeCatalog is still null here and is passed to the merge
        // as null.
        return new WorkshopCatalogSnapshot(
            LauncherWorkshopCatalogParser.MergeWithThemes(
                extensions,
                themeDownloads,
                themeCatalog),
            updatedAt,
            extensionsError,
            themesError);
    }

    internal static async Task ReportDownloadAsync(
        string id,
        string kind,
        CancellationToken cancellation = default)
    {
        // A blank id sends nothing.
        if (string.IsNullOrWhiteSpace(id))
        {
            return;
        }

        try
        {
            using var client = CreateWebsiteClient(TimeSpan.FromSeconds(5));
            // System.Text.Json keeps the anonymous property names as written, so the body keys are
            // id, kind and machineHash.
            var payload = JsonSerializer.Serialize(new
            {
                id,
                kind,
                machineHash = LauncherTelemetryClient.MachineHash
            });
            using var content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json");
            using var response = await client.PostAsync(
                    LauncherWorkshopCatalogParser.ExtensionsDownloadReportUrl,
                    content,
                    cancellation)
                .ConfigureAwait(false);
            // The status is read but not acted on. The empty catch below swallows every exception,
            // cancellation included, so this method never throws to its caller.
            _ = response.StatusCode;
        }
        catch
        {
        }
    }
}
