/*
 * Holds the user's connection and proxy choices as an immutable record with default values.
 * Normalize replaces any out-of-range value with the matching default, and ProxyFor turns the
 * settings into a proxy mode plus, for a custom proxy, a proxy URI for one network scope. Host and
 * port validation is shared through TryNormalizeHost and TryParsePort.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace LauncherVI;

internal sealed record LauncherConnectionSettings(
    LauncherConnectionSource ManualSource = LauncherConnectionSource.GitHub,
    bool AutomaticSource = true,
    LauncherProxyMode ProxyMode = LauncherProxyMode.System,
    LauncherProxyProtocol ProxyProtocol = LauncherProxyProtocol.Http,
    string ProxyHost = "127.0.0.1",
    int ProxyPort = 7890,
    bool ProxyDownloads = true,
    bool ProxyWebsite = false)
{
    internal static readonly LauncherConnectionSettings Defaults = new();

    /// <summary>
    /// Each field is checked on its own, so one bad value such as port 0 resets only that field,
    /// leaving the rest as they are.
    /// </summary>
    internal LauncherConnectionSettings Normalize()
    {
        return this with
        {
            ManualSource = Enum.IsDefined(ManualSource) ? ManualSource : Defaults.ManualSource,
            ProxyMode = Enum.IsDefined(ProxyMode) ? ProxyMode : Defaults.ProxyMode,
            ProxyProtocol = Enum.IsDefined(ProxyProtocol) ? ProxyProtocol : Defaults.ProxyProtocol,
            ProxyHost = TryNormalizeHost(ProxyHost, out var host) ? host : Defaults.ProxyHost,
            ProxyPort = ProxyPort is > 0 and <= 65_535 ? ProxyPort : Defaults.ProxyPort
        };
    }

    internal (LauncherProxyMode Mode, Uri? Address) ProxyFor(LauncherNetworkScope scope)
    {
        // A scope that isn't opted in behaves exactly like a disabled proxy.
        if (!(scope == LauncherNetworkScope.Download ? ProxyDownloads : ProxyWebsite) ||
            ProxyMode == LauncherProxyMode.Disabled)
        {
            return (LauncherProxyMode.Disabled, null);
        }
        if (ProxyMode == LauncherProxyMode.System)
        {
            return (LauncherProxyMode.System, null);
        }
        // Undefined mode values and invalid hosts or ports fall back to no proxy instead of
        // throwing.
        if (ProxyMode != LauncherProxyMode.Custom || ProxyPort is < 1 or > 65_535 ||
            !TryNormalizeHost(ProxyHost, out var host))
        {
            return (LauncherProxyMode.Disabled, null);
        }
        var scheme = ProxyProtocol switch
        {
            LauncherProxyProtocol.Https => "https",
            LauncherProxyProtocol.Socks5 => "socks5",
            _ => "http"
        };
        var literalHost = host.Contains(':') ? "[" + host + "]" : host;
        return (LauncherProxyMode.Custom, new Uri($"{scheme}://{literalHost}:{
            ProxyPort.ToString(CultureInfo.InvariantCulture)}"));
    }

    internal static bool TryNormalizeHost(string? value, out string host)
    {
        host = string.Empty;
        var text = value?.Trim() ?? string.Empty;
        // The 253-character limit matches the maximum length of a DNS name; an empty or
        // all-whitespace value fails here.
        if (text.Length is > 253 or 0)
        {
            return false;
        }
        var hadBrackets = text.StartsWith('[') && text.EndsWith(']');
        if (text.StartsWith('[') && !hadBrackets)
        {
            return false;
        }
        var inner = hadBrackets ? text[1..^1] : text;
        // A colon can only mean IPv6 here. Zone ids containing '%' are refused, and the parsed
        // address's canonical text is returned without brackets.
        if (inner.Contains(':'))
        {
            if (inner.Contains('%') || !IPAddress.TryParse(inner, out var ip) ||
                ip.AddressFamily != AddressFamily.InterNetworkV6)
            {
                return false;
            }
            host = ip.ToString();
            return true;
        }
        // Brackets around a non-IPv6 value are rejected. Names are limited to ASCII letters,
        // digits, '-' and '.', and are lowercased, so "Proxy.LAN" becomes "proxy.lan".
        if (hadBrackets || inner.Length > 253 || inner.Any(ch =>
                !char.IsAsciiLetterOrDigit(ch) && ch is not '-' and not '.') ||
            Uri.CheckHostName(inner) is not (UriHostNameType.Dns or UriHostNameType.IPv4))
        {
            return false;
        }
        host = inner.ToLowerInvariant();
        return true;
    }

    /// <summary>
    /// NumberStyles.None refuses signs and separators, so "+80" and "1,080" fail, and 0 is excluded
    /// by the range check.
    /// </summary>
    internal static bool TryParsePort(string? value, out int port) =>
        int.TryParse(value?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out port) &&
        port is > 0 and <= 65_535;
}
