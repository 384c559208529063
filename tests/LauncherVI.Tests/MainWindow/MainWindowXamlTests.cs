/*
 * Checks that every resource key the main window code reads from Root.Resources is declared with
 * x:Key somewhere in MainWindow.xaml. It gathers the declared keys from the XAML. It then scans
 * the MainWindow*.cs files and LauncherWidgetsSurface.cs with ResourceRead and fails on any key
 * that is read but not declared. RepositoryRoot walks up from the test output folder to find the
 * source tree.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace LauncherVI.Tests.MainWindow;

public sealed class MainWindowXamlTests
{
    // Root.Resources is read by key (indexer casts, SetBrush recolouring an existing brush, the widgets
    // surface's brush lookups); a key missing from MainWindow.xaml only fails at run time.
    private static readonly Regex ResourceRead = new(
        "Root\\.Resources\\[\"([A-Za-z]+)\"\\]|SetBrush\\(Root\\.Resources, \"([A-Za-z]+)\"|_brush\\(\"([A-Za-z]+Brush)\"\\)");

    [Fact]
    public void EveryRootResourceTheCodeReadsIsDeclared()
    {
        var src = Path.Combine(RepositoryRoot(), "003_LauncherVI", "src");
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        // Descendants covers the whole document, so keys in nested dictionaries also count as
        // declared; elements without x:Key yield null, which OfType<string> drops.
        var declared = XDocument.Load(Path.Combine(src, "MainWindow.xaml")).Descendants()
            .Select(element => (string?)element.Attribute(x + "Key"))
            .OfType<string>()
            .ToHashSet(StringComparer.Ordinal);
        var read = Directory.EnumerateFiles(src, "*.cs")
            .Where(file => Path.GetFileName(file).StartsWith("MainWindow", StringComparison.Ordinal)
                || Path.GetFileName(file) == "LauncherWidgetsSurface.cs")
            .SelectMany(file => ResourceRead.Matches(File.ReadAllText(file)))
            .Select(match => match.Groups.Values.Skip(1).First(group => group.Success).Value)
            .ToHashSet(StringComparer.Ordinal);

        // Keeps the test from passing with an empty set if the regex stops matching the way the
        // code reads resources.
        Assert.True(read.Count > 20, "resource scan found only " + read.Count);
        // Order sorts the missing keys, so the failure message lists them in a stable order.
        Assert.Empty(read.Where(key => !declared.Contains(key)).Order());
    }

    private static string RepositoryRoot()
    {
        // Climbs from the output directory through each parent and throws if no ancestor holds
        // LauncherVI.sln.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "LauncherVI.sln"))) return dir.FullName;
        }
        throw new DirectoryNotFoundException("LauncherVI.sln not found above " + AppContext.BaseDirectory);
    }
}
