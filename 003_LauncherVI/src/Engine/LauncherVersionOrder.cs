/*
 * Orders repository versions newest first by a date-and-ordinal key, then by version numbers,
 * build time and name; Sort applies that comparer to a list.
 */
namespace LauncherVI.Engine;

/// <summary>
/// 仓库版本的新旧顺序：版本名可解析时按日期、再按当天序号；解析不了的按构建时间（序号 0）。
/// 仍然相同时按版本号数字比较，最后按构建时间与名字。
/// </summary>
internal static class LauncherVersionOrder
{
    /// <summary>最新的排在前面。</summary>
    internal static IComparer<RepositoryVersion> NewestFirst { get; } = Comparer<RepositoryVersion>.Create(CompareNewestFirst);

    internal static IEnumerable<RepositoryVersion> Sort(IReadOnlyList<RepositoryVersion> versions) =>
        versions.OrderBy(version => version, NewestFirst);

    /// <summary>a 比 b 新时返回负数，旧时返回正数，相同为 0。</summary>
    internal static int CompareNewestFirst(RepositoryVersion a, RepositoryVersion b)
    {
        if (ReferenceEquals(a, b))
        {
            return 0;
        }
        var left = Key(a);
        var right = Key(b);
        // Comparing b to a reverses the order: a dated 2024-05-02 against b dated 2024-05-01 gives
        // a negative result, so a comes first.
        var byDate = right.Date.CompareTo(left.Date);
        if (byDate != 0)
        {
            return byDate;
        }
        var byOrdinal = right.Ordinal.CompareTo(left.Ordinal);
        if (byOrdinal != 0)
        {
            return byOrdinal;
        }
        var byNumbers = LauncherUpdates.CompareVersions(b.Name, a.Name);
        if (byNumbers != 0)
        {
            return byNumbers;
        }
        var byBuilt = LauncherVersionNames.ParseTime(b.BuiltAt).CompareTo(LauncherVersionNames.ParseTime(a.BuiltAt));
        // The name is the last tie-breaker, compared ignoring case.
        return byBuilt != 0 ? byBuilt : StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name);
    }

    private static LauncherVersionStamp Key(RepositoryVersion version) =>
        LauncherVersionNames.TryParse(version.Name, out var stamp)
            ? stamp
            : new LauncherVersionStamp(LauncherVersionNames.ParseTime(version.BuiltAt), 0);
}
