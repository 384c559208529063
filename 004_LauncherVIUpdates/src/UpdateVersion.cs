/*
 * Validates and orders four-part numeric versions, and maps release labels such as 0.2.3 or
 * 0.2.3-alpha.4 into that form. Comparable picks which form applies, and Compare orders the parts
 * numerically.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace LauncherVI.Updates;

internal static class UpdateVersion
{
    private static readonly Regex Pattern = new(
        @"\A(0|[1-9][0-9]{0,9})\.(0|[1-9][0-9]{0,9})\.(0|[1-9][0-9]{0,9})\.(0|[1-9][0-9]{0,9})\z",
        RegexOptions.CultureInvariant);

    internal static bool IsValid(string value)
    {
        // 43 is four ten-digit parts plus three dots. TryParse additionally rejects parts above
        // Int32.MaxValue, such as 9999999999, which the regex allows.
        return value is { Length: <= 43 }
            && Pattern.IsMatch(value)
            && value.Split('.').All(part => int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out _));
    }

    internal static int Compare(string first, string second)
    {
        if (!IsValid(first) || !IsValid(second))
        {
            throw new ArgumentException("Versions must contain exactly four Int32 components.");
        }
        var a = first.Split('.').Select(int.Parse).ToArray();
        var b = second.Split('.').Select(int.Parse).ToArray();
        for (var i = 0; i < 4; i++)
        {
            var comparison = a[i].CompareTo(b[i]);
            if (comparison != 0)
            {
                return comparison;
            }
        }
        return 0;
    }

    internal static string MapReleaseLabel(string value)
    {
        var stable = Regex.Match(value, @"\A(0|[1-9][0-9]{0,9})\.(0|[1-9][0-9]{0,9})\.(0|[1-9][0-9]{0,9})\z", RegexOptions.CultureInvariant);
        if (stable.Success)
        {
            // A plain label gets a fourth part of 0, so 0.2.3 becomes 0.2.3.0.
            return $"{int.Parse(stable.Groups[1].Value)}.{int.Parse(stable.Groups[2].Value)}.{int.Parse(stable.Groups[3].Value)}.0";
        }
        var match = Regex.Match(value, @"\A(0|[1-9][0-9]{0,9})\.(0|[1-9][0-9]{0,9})\.(0|[1-9][0-9]{0,9})-(alpha|rc)(?:\.([0-9]{1,9}))?\z", RegexOptions.CultureInvariant);
        if (!match.Success)
        {
            throw new ArgumentException("Expected a release label such as 0.2.3.", nameof(value));
        }
        var major = int.Parse(match.Groups[1].Value);
        var minor = int.Parse(match.Groups[2].Value);
        var patch = int.Parse(match.Groups[3].Value);
        var prereleasePatch = match.Groups[5].Success ? int.Parse(match.Groups[5].Value) : 1;
        if (prereleasePatch == 0) prereleasePatch = 1;
        return $"{major}.{minor}.{patch}.{prereleasePatch}";
    }

    internal static string Comparable(string value)
        => IsValid(value) ? value : MapReleaseLabel(value);
}
