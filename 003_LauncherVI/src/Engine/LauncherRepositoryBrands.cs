namespace LauncherVI.Engine;

/// <summary>Closed set of GPU brand keys used on catalogue and detail pages (matches website tags).</summary>
internal static class LauncherRepositoryBrands
{
    internal const string Nvidia = "nvidia";
    internal const string Amd = "amd";
    internal const string Intel = "intel";

    /// <summary>Fixed display order for stacked brand marks.</summary>
    internal static readonly string[] Order = [Nvidia, Amd, Intel];

    private static readonly Dictionary<string, string> Labels = new(StringComparer.OrdinalIgnoreCase)
    {
        [Nvidia] = "NVIDIA",
        [Amd] = "AMD",
        [Intel] = "Intel"
    };

    internal static string LabelOf(string key) =>
        string.IsNullOrWhiteSpace(key)
            ? string.Empty
            : Labels.TryGetValue(key, out var label) ? label : string.Empty;

    /// <summary>
    /// The lookup ignores case, so "NVIDIA" counts as known.
    /// </summary>
    internal static bool IsKnown(string key) =>
        key != null && Labels.ContainsKey(key);

    /// <summary>Normalises lowercase site tags to brand keys, preserving <see cref="Order"/>.</summary>
    internal static List<string> FromTags(IEnumerable<string> tags)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (tags is not null)
        {
            foreach (var raw in tags)
            {
                if (string.IsNullOrWhiteSpace(raw))
                {
                    continue;
                }

                // Surrounding spaces are trimmed before the lookup. Tags that are not brands are
                // ignored.
                var key = raw.Trim().ToLowerInvariant();
                if (Labels.ContainsKey(key))
                {
                    set.Add(key);
                }
            }
        }

        // The output always follows Order, and duplicates collapse. For example, ["Intel", "
        // nvidia", "NVIDIA"] gives ["nvidia", "intel"].
        return Order.Where(set.Contains).ToList();
    }
}
