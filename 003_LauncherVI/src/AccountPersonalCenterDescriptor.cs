namespace LauncherVI;

/// <summary>
/// Where the account's personal centre lives: the account site's origin, which
/// LAUNCHER_AUTH_ORIGIN can point at a loopback development server.
/// </summary>
internal sealed record AccountPersonalCenterDescriptor(Uri Address)
{
    internal static Uri BuiltInAddress { get; } = new("https://console.vi.solvovik.top");

    internal static AccountPersonalCenterDescriptor Current =>
        new(LauncherData.ServiceOrigin("LAUNCHER_AUTH_ORIGIN", BuiltInAddress.AbsoluteUri));

    /// <summary>True when the two addresses name different sites.</summary>
    internal static bool IsChanged(Uri current, Uri builtIn) =>
        Uri.Compare(current, builtIn, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0;
}
