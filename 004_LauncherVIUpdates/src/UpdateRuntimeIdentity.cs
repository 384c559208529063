using System.Diagnostics;

namespace LauncherVI.Updates;

public static class UpdateRuntimeIdentity
{
    private static readonly (string Name, string File)[] Components =
    [
        ("net", "coreclr.dll"),
        ("winui", "Microsoft.ui.xaml.dll"),
        ("sdk", "Microsoft.Windows.SDK.NET.dll")
    ];

    public static string Capture(string installDirectory)
    {
        // A blank directory, a missing or unreadable file, or an unusable version yields the empty
        // string rather than a partial fingerprint.
        if (string.IsNullOrWhiteSpace(installDirectory))
        {
            return string.Empty;
        }

        var observed = new List<string>(Components.Length);
        foreach (var (name, file) in Components)
        {
            string? version;
            try
            {
                var path = Path.Combine(installDirectory, file);
                if (!File.Exists(path))
                {
                    return string.Empty;
                }

                version = Normalize(FileVersionInfo.GetVersionInfo(path).FileVersion);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException)
            {
                return string.Empty;
            }

            if (version.Length == 0)
            {
                return string.Empty;
            }

            // Pairs follow the order of Components, so reordering that array makes new
            // fingerprints unequal to ones captured before.
            observed.Add(name + "=" + version);
        }

        return string.Join(";", observed);
    }

    /// <summary>
    /// An empty expected value never matches, so two failed captures do not count as the same
    /// runtime.
    /// </summary>
    public static bool Matches(string installed, string expected)
        => expected is { Length: > 0 } && StringComparer.Ordinal.Equals(installed, expected);

    internal static string Normalize(string? fileVersion)
    {
        if (string.IsNullOrWhiteSpace(fileVersion))
        {
            return string.Empty;
        }

        // Keeps only the text before the first space and turns commas into dots: 8.0.1024.1
        // (build) becomes 8.0.1024.1. Any other character that remains rejects the whole version.
        var core = fileVersion;
        var separator = core.IndexOf(' ');
        if (separator >= 0)
        {
            core = core[..separator];
        }

        core = core.Replace(',', '.');
        foreach (var ch in core)
        {
            if (!char.IsAsciiDigit(ch) && ch != '.')
            {
                return string.Empty;
            }
        }

        return core;
    }
}

public sealed class UpdateRuntimeChangedException : InvalidOperationException
{
    public UpdateRuntimeChangedException(string installed, string required)
        : base("The installed runtime (" + installed + ") differs from the one the update requires (" + required + ").")
    {
        Installed = installed;
        Required = required;
    }

    public string Installed { get; }
    public string Required { get; }
}
