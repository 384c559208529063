/*
 * Reads display-adapter entries from the Windows registry to infer the machine's graphics vendor
 * and whether a card matching one model pattern is present. Both scans walk the numbered subkeys
 * of the display class key and build a text from ProviderName and DriverDesc. Entries containing
 * any VirtualMarkers keyword are ignored. Detect returns one vendor tag ranked by
 * LauncherRepositoryBrands.Order, and HasBlackwell caches its scan result for the life of the
 * process.
 */
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace LauncherVI.Engine;

internal static class LauncherGpuVendors
{
    // 每个显卡 class 实例都带驱动描述，ROOT\BasicRender 这类虚拟显示也在其中。
    private const string DisplayClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    // RDP、DirectDisplay、Basic Display 这些虚拟显示是哪个制造商都不匹配的。
    private static readonly string[] VirtualMarkers = ["Virtual", "Remote", "Basic Display", "Basic Render", "Indirect Display", "GameViewer", "Parsec", "Sunshine", "Spacedesk", "IddCx"];

    /// <summary>
    /// Collects the vendor tag of each non-virtual adapter, then returns the first tag in
    /// LauncherRepositoryBrands.Order that was seen. On a machine with two vendors, that order
    /// decides, not registry order. Returns empty when nothing is recognized or the registry cannot
    /// be read.
    /// </summary>
    internal static string Detect()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var root = Registry.LocalMachine?.OpenSubKey(DisplayClassKey);
            if (root is null)
            {
                return string.Empty;
            }
            foreach (var child in root.GetSubKeyNames())
            {
                // Only four-digit subkeys such as 0000 or 0001 are treated as adapter instances;
                // any other subkey name is skipped.
                if (!(child is [_, _, _, _] && child.All(char.IsAsciiDigit)))
                {
                    continue;
                }
                using var card = root.OpenSubKey(child);
                if (card is null)
                {
                    continue;
                }
                // A missing registry value comes back as null and interpolates as empty, so an
                // entry with neither value yields an empty text after Trim.
                var vendor = VendorOf($"{card.GetValue("ProviderName")} {card.GetValue("DriverDesc")}".Trim());
                if (vendor.Length > 0)
                {
                    seen.Add(vendor);
                }
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or PlatformNotSupportedException)
        {
            LauncherLog.Write("gpu", $"读取显卡品牌失败：{ex.Message}");
        }
        return LauncherRepositoryBrands.Order.FirstOrDefault(seen.Contains) ?? string.Empty;
    }

    /// <summary>
    /// Virtual markers are checked before vendor words, and the vendor checks run in a fixed order,
    /// so a text containing words of two vendors gets the first matching tag.
    /// </summary>
    private static string VendorOf(string text)
    {
        if (text.Length == 0 || VirtualMarkers.Any(marker => text.Contains(marker, StringComparison.OrdinalIgnoreCase)))
        {
            return string.Empty;
        }
        if (text.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase))
        {
            return "nvidia";
        }
        // 只在 AMD 的品牌词里认证，ATI.ACE、Atiadlxx 这类服务名不算。
        if (text.Contains("Advanced Micro Devices", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Radeon", StringComparison.OrdinalIgnoreCase)
            || text.Contains("ATI Technologies", StringComparison.OrdinalIgnoreCase)
            || text.Contains("AMD", StringComparison.OrdinalIgnoreCase))
        {
            return "amd";
        }
        if (text.Contains("Intel", StringComparison.OrdinalIgnoreCase))
        {
            return "intel";
        }
        return string.Empty;
    }

    /// <summary>
    /// Case-insensitive model pattern: a 50x0 number with x from 5 to 9, any 50x0 number followed
    /// by Ti or SUPER, or the family word itself. Whitespace between the prefix and the number is
    /// optional.
    /// </summary>
    private static readonly Regex BlackwellModel = new(@"RTX\s*50[5-9]0|RTX\s*50\d0\s*(Ti|SUPER)|Blackwell", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly object BlackwellGate = new();
    /// <summary>
    /// Null means not yet scanned. Under the lock the registry is read at most once per process,
    /// and later calls return the stored result.
    /// </summary>
    private static bool? BlackwellCache;

    internal static bool HasBlackwell
    {
        get
        {
            lock (BlackwellGate)
            {
                return BlackwellCache ??= DetectBlackwell();
            }
        }
    }

    /// <summary>
    /// Uses the same subkey walk as Detect but returns true at the first non-virtual entry that
    /// passes the prefilter and matches BlackwellModel. Read failures are logged and count as
    /// false, and HasBlackwell caches that false as well.
    /// </summary>
    private static bool DetectBlackwell()
    {
        try
        {
            using var root = Registry.LocalMachine?.OpenSubKey(DisplayClassKey);
            if (root is null)
            {
                return false;
            }
            foreach (var child in root.GetSubKeyNames())
            {
                if (!(child is [_, _, _, _] && child.All(char.IsAsciiDigit)))
                {
                    continue;
                }
                using var card = root.OpenSubKey(child);
                if (card is null)
                {
                    continue;
                }
                var name = $"{card.GetValue("ProviderName")} {card.GetValue("DriverDesc")}".Trim();
                if (VirtualMarkers.Any(marker => name.Contains(marker, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                // Prefilter: only entries mentioning the vendor name or the model prefix are
                // tested against the pattern.
                if (!name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) && !name.Contains("RTX", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (BlackwellModel.IsMatch(name))
                {
                    return true;
                }
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or PlatformNotSupportedException)
        {
            LauncherLog.Write("gpu", $"读取 Blackwell 型号失败：{ex.Message}");
        }
        return false;
    }
}
