/*
 * Scans the launcher and danmaku sources for string keys given to text lookups, and adds keys
 * picked out by per-file patterns. It then requires every key to resolve in the zh-CN table, where
 * a key counts as missing when Get hands it back unchanged. CollectCallKeys finds each lookup call
 * with LookupCall, cuts out its argument text with Arguments, and takes the lowerCamel literals
 * from that text. RepositoryRoot finds the folder that holds the solution, so the relative paths
 * resolve wherever the tests run. A separate test checks that the built-in configuration loads.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace LauncherVI.Tests.Startup;

public sealed class StringTableTests
{
    // Every name the sources look text up through: LauncherText.Get, the Func<string, string> fields the
    // panes keep (_text, _loc, loc, text), the pane wrappers Text/T/Get/warn/FormatDashboard/SetItemText.
    private static readonly Regex LookupCall = new(
        @"(?<![A-Za-z0-9_.])(?:_text|text|_launcherText|_textSource|Text|_loc|loc|_getLauncherText|T|Get|warn|FormatDashboard|SetItemText)[?!]?(?:\.Get)?\(");

    /// <summary>
    /// Only literals that start with a lowercase letter and hold letters and digits alone count as
    /// keys. Ordinary text with spaces, punctuation or a leading capital is passed over.
    /// </summary>
    private static readonly Regex KeyLiteral = new("\"([a-z][A-Za-z0-9]*)\"");

    // Keys chosen in one place and looked up in another (option sets, label switches, status keys, the
    // greeting switch, and the settings categories and rail pages, whose Tag is their label key).
    private static readonly (string File, string Pattern)[] KeySources =
    [
        ("003_LauncherVI/src/Engine/LauncherOptionSets.cs", "\\(\"([a-z][A-Za-z0-9]*)\","),
        ("003_LauncherVI/src/LauncherAccount.cs", "=> \"([a-z][A-Za-z0-9]*)\""),
        ("004_LauncherVIUpdates/src/UpdateUiSnapshot.cs", "=> \"(update[A-Za-z0-9]*)\""),
        ("003_LauncherVI/src/LauncherRepositoryPane.xaml.ui.cs", "^\\s*\"([a-z][A-Za-z0-9]*)\" =>"),
        ("003_LauncherVI/src/MainWindow.AccountSession.cs", "\"(account[A-Z][A-Za-z0-9]*)\""),
        ("003_LauncherVI/src/MainWindow.xaml.cs", "\\bkey = [^;]*?\"([a-z][A-Za-z0-9]*)\""),
        ("003_LauncherVI/src/MainWindow.xaml.cs", "\\bkey = [^;]*?: \"([a-z][A-Za-z0-9]*)\""),
        ("003_LauncherVI/src/PluginsPane.xaml.cs", "\"(plugins[A-Za-z]*PermissionChanged)\""),
        ("003_LauncherVI/src/LauncherThemePlayback.cs", "ShowStatusPanel\\(\"([a-z][A-Za-z0-9]*)\""),
        ("003_LauncherVI/src/SettingsPane.ThemeAndWidgets.cs", "ThemePackStatus\\.Tag = \"([a-z][A-Za-z0-9]*)\""),
        ("003_LauncherVI/src/MainWindow.Helpers.cs", "=> \"([a-z][A-Za-z0-9]*)\","),
        ("003_LauncherVI/src/SettingsPane.xaml", "\\bTag=\"([a-z][A-Za-z0-9]*)\""),
    ];

    [Fact]
    public void EveryKeyUsedInTheCodeHasSimplifiedChineseText()
    {
        var root = RepositoryRoot();
        // The ordinal set drops duplicate keys and keeps the key order stable.
        var keys = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var dir in new[] { "003_LauncherVI/src", "001_LauncherVDanmaku/src" })
        {
            foreach (var file in Directory.EnumerateFiles(Path.Combine(root, dir), "*.cs", SearchOption.AllDirectories))
            {
                // Backslashes become forward slashes so the path checks in CollectCallKeys match
                // on Windows as well.
                CollectCallKeys(file.Replace('\\', '/'), File.ReadAllText(file), keys);
            }
        }
        foreach (var (file, pattern) in KeySources)
        {
            // Multiline lets the "^" in the repository-pane pattern match at the start of each
            // switch arm, not only at the start of the file.
            foreach (Match match in Regex.Matches(File.ReadAllText(Path.Combine(root, file)), pattern, RegexOptions.Multiline))
            {
                keys.Add(match.Groups[1].Value);
            }
        }

        var text = new LauncherText(CultureInfo.GetCultureInfo("zh-CN"));
        // When Get has no entry it returns the key itself, so equality marks the key as
        // untranslated.
        var missing = keys.Where(key => text.Get(key) == key).ToArray();

        // The floor catches a scan that finds almost nothing, for example after a folder has
        // moved. Without it, the empty missing list would pass for the wrong reason.
        Assert.True(keys.Count > 700, "key scan found only " + keys.Count);
        // Confirms the table really loaded zh-CN, so a fallback language cannot hide missing keys.
        Assert.Equal("zh-CN", text.Language);
        Assert.Empty(missing);
    }

    [Fact]
    public void BuiltInConfigurationLoads()
    {
        var configuration = LauncherConfiguration.BuiltIn();

        Assert.Equal(1, configuration.Version);
        Assert.Empty(configuration.Repositories);
        Assert.Empty(configuration.Greetings);
        Assert.NotNull(configuration.Background);
    }

    /// <summary>
    /// Adds the key literals from each lookup call found in one file. It skips files and call forms
    /// where these names refer to something other than text lookup.
    /// </summary>
    private static void CollectCallKeys(string path, string source, ISet<string> keys)
    {
        // These files name other things Text(...): the connection pane's own table and JSON field readers.
        if (path.EndsWith("/ConnectionPane.xaml.cs", StringComparison.Ordinal)
            || path.EndsWith("/LauncherConnectionText.cs", StringComparison.Ordinal)
            || path.Contains("/Engine/RepositoryCatalog", StringComparison.Ordinal)
            || path.EndsWith("/Engine/LauncherReleaseSource.cs", StringComparison.Ordinal))
        {
            return;
        }
        // Bare T(...) and Get(...) are text lookups only in the panes that wrap them.
        var wrapsBareLookups = new[] { "WorkshopPane", "ModsPane", "LauncherRepositoryPane", "WorkshopModDialogs" }
            .Any(name => path.Contains(name, StringComparison.Ordinal));
        foreach (Match call in LookupCall.Matches(source))
        {
            // Outside the panes that wrap lookups, bare T( and Get( are unrelated methods, so
            // their literals would be false keys.
            if ((call.Value.StartsWith("T(", StringComparison.Ordinal) || call.Value.StartsWith("Get(", StringComparison.Ordinal)) && !wrapsBareLookups)
            {
                continue;
            }
            // Under Engine, Text( reads JSON fields and is not a text lookup.
            if (call.Value.StartsWith("Text(", StringComparison.Ordinal) && path.Contains("/Engine/", StringComparison.Ordinal))
            {
                continue;
            }
            // The match ends just after the opening parenthesis, so Arguments starts inside the
            // call. Literals inside nested calls within the argument list are collected too.
            foreach (Match literal in KeyLiteral.Matches(Arguments(source, call.Index + call.Length)))
            {
                keys.Add(literal.Groups[1].Value);
            }
        }
    }

    /// <summary>The text up to the parenthesis that closes the call, skipping string literals.</summary>
    private static string Arguments(string source, int start)
    {
        // Depth starts at 1 because the caller has already consumed the opening parenthesis.
        var depth = 1;
        var i = start;
        for (; i < source.Length && depth > 0; i++)
        {
            switch (source[i])
            {
                case '"':
                    // Skips a string literal so parentheses inside text do not change the depth. A
                    // backslash skips the character after it, so an escaped quote does not end the
                    // literal.
                    for (i++; i < source.Length && source[i] != '"'; i++)
                    {
                        if (source[i] == '\\') i++;
                    }
                    break;
                case '(':
                    depth++;
                    break;
                case ')':
                    depth--;
                    break;
            }
        }
        // On exit, i is one past the closing parenthesis, so i - 1 leaves it out. For T("a") with
        // start 2, the closing parenthesis is at index 5, i ends at 6, and the result is "a" with
        // its quotes. Math.Max returns an empty string when start is already at the end of the
        // source.
        return source[start..Math.Max(start, i - 1)];
    }

    private static string RepositoryRoot()
    {
        // Walks up from the test output folder until it finds the solution file.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "LauncherVI.sln"))) return dir.FullName;
        }
        throw new DirectoryNotFoundException("LauncherVI.sln not found above " + AppContext.BaseDirectory);
    }
}
