using System.Globalization;
using System.Text.RegularExpressions;

namespace LauncherVI.Engine;

/// <summary>从上游发布里挑要部署的发布与资产。</summary>
internal static class LauncherDeploy
{
    /// <summary>发布时间最新的一个（草稿在解析时已剔除）；时间相同或解析不了时保留列表里靠前的。没有发布返回 null。</summary>
    internal static AdapterRelease? PickRelease(IReadOnlyList<AdapterRelease> releases)
    {
        AdapterRelease? best = null;
        var bestAt = DateTime.MinValue;
        foreach (var release in releases)
        {
            if (release is null)
            {
                continue;
            }
            var at = LauncherVersionNames.ParseTime(release.PublishedAt);
            if (best is null || at > bestAt)
            {
                best = release;
                bestAt = at;
            }
        }
        return best;
    }

    /// <summary>
    /// 本机要用的资产：适配清单声明了 AssetPattern（* 与 ? 通配，忽略大小写）时取第一个匹配的；
    /// 否则优先名字里带 Windows / x64 字样的可解压包，再其次任一可解压包，最后第一个资产。
    /// </summary>
    internal static AdapterAsset? PickAsset(List<AdapterAsset> assets, LauncherAdapter hardware)
    {
        if (assets is null || assets.Count == 0)
        {
            return null;
        }
        var pattern = hardware?.Release?.AssetPattern ?? string.Empty;
        if (pattern.Length > 0)
        {
            var regex = new Regex(
                "^" + Regex.Escape(pattern).Replace("\\*", ".*", StringComparison.Ordinal).Replace("\\?", ".", StringComparison.Ordinal) + "$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            return assets.FirstOrDefault(asset => regex.IsMatch(asset.Name));
        }
        var archives = assets.Where(asset => LauncherArchive.IsExtractable(asset.Name)).ToList();
        return archives.FirstOrDefault(asset => IsForThisMachine(asset.Name))
            ?? archives.FirstOrDefault()
            ?? assets[0];
    }

    private static bool IsForThisMachine(string name)
    {
        var lower = name.ToLower(CultureInfo.InvariantCulture);
        return lower.Contains("win", StringComparison.Ordinal) || lower.Contains("x64", StringComparison.Ordinal) || lower.Contains("amd64", StringComparison.Ordinal);
    }
}
