// Stand-in for the launcher site's online-count (presence) endpoint. The source names neither its
// address nor its reply, so this reports no count and the greeting shows none. Replace it with the
// real client when the endpoint is known.
namespace LauncherVI;

internal static class LauncherPresenceClient
{
    /// <summary>The number of people online for this window's page id, or null when unknown.</summary>
    internal static Task<int?> FetchOnlineAsync(Guid pageId, CancellationToken cancellation) =>
        Task.FromResult<int?>(null);
}
