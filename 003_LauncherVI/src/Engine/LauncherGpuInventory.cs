/*
 * Builds a cached list of the machine's physical display adapters from the registry's
 * display-class key, for launch-parameter hints. Read walks each numbered driver subkey and passes
 * its description and provider text to Classify, which rejects virtual or remote adapters and
 * derives vendor, model and architecture using regexes. Read then adds memory and driver version,
 * drops duplicates and sorts the list. Detect serialises access through one lock and keeps the
 * result until a refresh is requested. The Has* and advisory helpers query that list, or a
 * caller-supplied one, and return localisation keys rather than text.
 */
using System.IO;
using System.Security;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace LauncherVI.Engine;

/// 本机显卡清单：启动参数提示的估算依据，只报厂商、型号、世代、显存与驱动版本。
/// Virtual/远程显示适配器挡在厂商分派之前。
internal static class LauncherGpuInventory {
    private const string DisplayClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    /// 虚拟/远程显示适配器标记：这些显卡不参与厂商识别，也不出现在启动提示的显卡说明里。
    private static readonly string[] VirtualMarkers =
    {
        "Virtual", "Remote", "Basic Display", "Basic Render", "Indirect Display",
        "GameViewer", "Parsec", "Sunshine", "Spacedesk", "IddCx",
    };

    /// <summary>
    /// Guards both the read and the assignment of _cached, so concurrent first callers run the
    /// registry scan only once.
    /// </summary>
    private static readonly object Gate = new();
    private static IReadOnlyList<GpuAdapter>? _cached;

    /// 探测并缓存；之后的调用不再碰注册表，除非要求刷新。
    internal static IReadOnlyList<GpuAdapter> Detect(bool refresh = false)
    {
        lock (Gate)
        {
            // A failed or empty scan still stores a non-null list, so later calls return that
            // empty result until refresh is true.
            if (_cached != null && !refresh)
            {
                return _cached;
            }

            _cached = Read();
            return _cached;
        }
    }

    /// 本机显示类枚举键（0000、0001…）下的 DriverDesc 与 ProviderName。
    private static IReadOnlyList<GpuAdapter> Read()
    {
        var found = new List<GpuAdapter>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var root = Registry.LocalMachine?.OpenSubKey(DisplayClassKey);
            if (root == null)
            {
                return Array.Empty<GpuAdapter>();
            }

            foreach (var name in root.GetSubKeyNames())
            {
                // Only four-digit instance names such as 0000 or 0001 are adapter entries; any
                // other subkey name under the class key is skipped.
                if (name.Length != 4 || !name.All(char.IsAsciiDigit))
                {
                    continue;
                }

                using var instance = root.OpenSubKey(name);
                if (instance == null)
                {
                    continue;
                }

                // DriverDesc 与 ProviderName 一并参与虚拟判定与厂商识别。
                var description = string.Join(" ",
                    (instance.GetValue("DriverDesc") as string ?? string.Empty).Trim(),
                    (instance.GetValue("ProviderName") as string ?? string.Empty).Trim());
                // Because Join always inserts a space, the description is never empty, even when
                // both values are missing. Such an entry falls through Classify with no vendor and
                // is dropped by the vendor check below.
                var adapter = Classify(description) with
                {
                    DedicatedMemoryMiB = instance.GetValue("HardwareInformation.qwMemorySize") is long bytes and > 0
                        ? bytes / 1048576L
                        : 0L,
                    DriverVersion = instance.GetValue("DriverVersion") as string ?? string.Empty,
                };
                // Entries with no recognised vendor, including virtual ones, are discarded. The
                // duplicate key pairs name with memory, so two subkeys both reading "GeForce RTX
                // 40" with 8192 MiB keep just the first one seen.
                if (adapter.Vendor.Length == 0 || !seen.Add(adapter.Name + "|" + adapter.DedicatedMemoryMiB))
                {
                    continue;
                }

                found.Add(adapter);
            }
        }
        catch (Exception exception) when (exception is SecurityException or IOException
                                                   or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            LauncherLog.Write("gpu", "读取显卡清单失败：" + exception.Message);
        }

        // Sorts by the vendor's position in RepositoryBuildMatcher.VendorOrder and then by name. A
        // vendor missing from that array gets index -1 and sorts first.
        return found
            .OrderBy(adapter => Array.IndexOf(RepositoryBuildMatcher.VendorOrder, adapter.Vendor))
            .ThenBy(adapter => adapter.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// 空描述与虚拟/远程显示条目返回空适配器。
    internal static GpuAdapter Classify(string description)
    {
        var text = description ?? string.Empty;
        // The marker check runs before vendor matching, so an adapter whose text contains both
        // NVIDIA and "Remote" is still rejected.
        if (text.Length == 0 || VirtualMarkers.Any(marker => text.Contains(marker, StringComparison.OrdinalIgnoreCase)))
        {
            return new GpuAdapter(string.Empty, string.Empty, string.Empty, string.Empty);
        }

        var vendor = Vendor(text);
        var model = Model(text, vendor);
        // When no model pattern matches, the name falls back to the whole trimmed
        // description-plus-provider text.
        return new GpuAdapter(vendor, model, Architecture(text, vendor),
            model.Length > 0 ? model : text.Trim());
    }

    private static string Vendor(string text)
    {
        // The order of the checks matters: NVIDIA is tested before AMD and Intel, so text that
        // names several vendors resolves to the first match.
        if (text.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase))
        {
            return "Nvidia";
        }

        if (text.Contains("Advanced Micro Devices", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Radeon", StringComparison.OrdinalIgnoreCase)
            || text.Contains("ATI Technologies", StringComparison.OrdinalIgnoreCase)
            || text.Contains("AMD", StringComparison.OrdinalIgnoreCase))
        {
            return "AMD";
        }

        if (text.Contains("Intel", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Arc", StringComparison.OrdinalIgnoreCase))
        {
            return "Intel";
        }

        return string.Empty;
    }

    private static string Model(string text, string vendor)
    {
        if (vendor == "Nvidia")
        {
            var rtx = Regex.Match(text, @"RTX\s*(?<series>[2345])\d{3}", RegexOptions.IgnoreCase);
            if (rtx.Success)
            {
                // Only the generation digit is kept, so "RTX 4070" becomes "GeForce RTX 40" and
                // every card in one series shares a name.
                return "GeForce RTX " + rtx.Groups["series"].Value + "0";
            }

            var gtx = Regex.Match(text, @"GTX\s*(?<series>1[06])\d{2}", RegexOptions.IgnoreCase);
            if (gtx.Success)
            {
                // The series group is two digits, so "GTX 1660 Ti" becomes "GeForce GTX 16".
                return "GeForce GTX " + gtx.Groups["series"].Value;
            }
        }

        if (vendor == "AMD")
        {
            var radeon = Regex.Match(text, @"RX\s*(?<model>\d{4}(?:\s*(?:XTX|XT|GRE|M))?)", RegexOptions.IgnoreCase);
            if (radeon.Success)
            {
                // Keeps the full four digits plus an optional XTX/XT/GRE/M suffix, so "rx 7900
                // xtx" becomes "Radeon RX 7900 XTX".
                return "Radeon RX " + radeon.Groups["model"].Value.ToUpperInvariant();
            }
        }

        if (vendor == "Intel")
        {
            // Accepts "(TM)", "(R)" or whitespace between "Arc" and the model, so "Intel(R)
            // Arc(TM) A770 Graphics" yields "Intel Arc A770".
            var arc = Regex.Match(text, @"Arc(?:\(TM\)|\(R\)|\s)*(?<model>[AB]\d{3})", RegexOptions.IgnoreCase);
            if (arc.Success)
            {
                return "Intel Arc " + arc.Groups["model"].Value.ToUpperInvariant();
            }
        }

        return string.Empty;
    }

    /// 按型号推导图形世代；识别不出时返回空。
    private static string Architecture(string text, string vendor)
    {
        if (vendor == "Nvidia")
        {
            var rtx = Regex.Match(text, @"RTX\s*(?<series>[2345])\d{3}", RegexOptions.IgnoreCase);
            if (rtx.Success)
            {
                return rtx.Groups["series"].Value switch
                {
                    "2" => "Turing",
                    "3" => "Ampere",
                    "4" => "Ada",
                    "5" => "Blackwell",
                    _ => string.Empty,
                };
            }

            // GTX 16xx is checked before GTX 10xx, and both map from the same digits the model
            // regex reads.
            if (Regex.IsMatch(text, @"GTX\s*16\d{2}", RegexOptions.IgnoreCase))
            {
                return "Turing";
            }

            if (Regex.IsMatch(text, @"GTX\s*10\d{2}", RegexOptions.IgnoreCase))
            {
                return "Pascal";
            }
        }

        if (vendor == "AMD")
        {
            // Requires four digits after RX, so a three-digit card such as "RX 580" gets no
            // architecture. "RX 6600" reads series 6 and maps to RDNA 2.
            var radeon = Regex.Match(text, @"RX\s*(?<series>\d)\d{3}", RegexOptions.IgnoreCase);
            if (radeon.Success)
            {
                return radeon.Groups["series"].Value switch
                {
                    "9" => "RDNA 4",
                    "7" => "RDNA 3",
                    "6" => "RDNA 2",
                    "5" => "RDNA",
                    _ => string.Empty,
                };
            }
        }

        if (vendor == "Intel")
        {
            if (Regex.IsMatch(text, @"Arc(?:\(TM\)|\(R\)|\s)*A\d{3}", RegexOptions.IgnoreCase))
            {
                return "Alchemist";
            }

            if (Regex.IsMatch(text, @"Arc(?:\(TM\)|\(R\)|\s)*B\d{3}", RegexOptions.IgnoreCase))
            {
                return "Battlemage";
            }
        }

        return string.Empty;
    }

    /// 给界面说明行用的一行摘要。
    internal static string Describe(IReadOnlyList<GpuAdapter> adapters)
    {
        if (adapters.Count == 0)
        {
            return string.Empty;
        }

        // Joins adapters with " / " and appends the architecture only when it is known, e.g.
        // "GeForce RTX 40 · Ada / Intel Arc A770 · Alchemist".
        return string.Join(" / ", adapters.Select(adapter =>
            adapter.Architecture.Length > 0 ? adapter.Name + " · " + adapter.Architecture : adapter.Name));
    }

    internal static bool HasVendor(string vendor, IReadOnlyList<GpuAdapter>? adapters = null)
    {
        // With no list passed, this uses the cached detection, which may trigger the first
        // registry scan.
        return (adapters ?? Detect()).Any(a => string.Equals(a.Vendor, vendor, StringComparison.OrdinalIgnoreCase));
    }

    internal static bool HasArchitecture(string arch, IReadOnlyList<GpuAdapter>? adapters = null)
    {
        return (adapters ?? Detect()).Any(a => string.Equals(a.Architecture, arch, StringComparison.OrdinalIgnoreCase));
    }

    /// 启用 DLSS 而本机没有 NVIDIA 显卡时返回文案本地化键，否则返回空。
    internal static string? DlssAdvisoryKey(string dlss, IReadOnlyList<GpuAdapter>? adapters = null)
    {
        var all = adapters ?? Detect();
        // No hint is given when the inventory is empty, so a failed detection never produces a
        // warning that the card does not support DLSS.
        if (all.Count == 0 || string.IsNullOrEmpty(dlss) || string.Equals(dlss, "off", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Any DLSS value other than empty or "off" counts as enabled, e.g. "quality" on an
        // AMD-only machine returns the non-NVIDIA key.
        return HasVendor("Nvidia", all) ? null : "launchParamsDlssNonNvidiaHint";
    }

    /// 补帧建议只根据本机清单比较偏好与适配器厂商/世代；FSR 只能提示硬件世代，不能提示版本。
    internal static string? FgTypeAdvisoryKey(string fgType, IReadOnlyList<GpuAdapter>? adapters = null)
    {
        var all = adapters ?? Detect();
        if (all.Count == 0 || string.IsNullOrEmpty(fgType))
        {
            return null;
        }

        if (string.Equals(fgType, "dlss", StringComparison.OrdinalIgnoreCase) && !HasVendor("Nvidia", all))
        {
            return "launchParamsFgDlssNonNvidiaHint";
        }

        // FSR4 is checked only against the RDNA 4 architecture, so any adapter of an older or
        // unrecognised generation triggers the hint.
        if (string.Equals(fgType, "fsr4", StringComparison.OrdinalIgnoreCase) && !HasArchitecture("RDNA 4", all))
        {
            return "launchParamsFgFsr4Hint";
        }

        return null;
    }
}
