/*
 * Tests appearance.json. Saving writes enum names, loading reads them back with the file's
 * fallback rules, a legacy file beside the program is migrated once, and the pinned settings rail
 * pages keep their order. UseDir points LAUNCHER_APPEARANCE_DIR at a new temp folder for each
 * test. The last test reads SettingsPane.xaml to check that its rail checkboxes and category
 * buttons carry the page ids LauncherAppearanceSettings expects.
 */
using System.Xml.Linq;
using Xunit;

namespace LauncherVI.Tests.Settings;

/// <summary>appearance.json lives under LAUNCHER_APPEARANCE_DIR or local app data, so these tests run one at a time.</summary>
[CollectionDefinition("Appearance file", DisableParallelization = true)]
public sealed class AppearanceFileCollection
{
}

[Collection("Appearance file")]
public sealed class AppearanceFileTests
{
    private static string UseDir()
    {
        // A GUID folder name gives each test its own empty file location.
        var dir = Path.Combine(Path.GetTempPath(), "launchervi-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // The variable is process-wide and is not reset afterwards; each test sets its own before
        // reading the file.
        Environment.SetEnvironmentVariable("LAUNCHER_APPEARANCE_DIR", dir);
        return dir;
    }

    [Fact]
    public void SaveWritesEnumNamesAndLoadReadsThemBack()
    {
        var dir = UseDir();
        var settings = LauncherAppearanceSettings.Defaults with
        {
            Theme = AppearanceTheme.Light,
            WindowStyle = AppearanceWindowStyle.Windows10,
            Material = AppearanceMaterial.AcrylicThin,
            MotionEffects = AppearanceMotionEffects.Speed,
            WindowRatio = AppearanceAspectRatio.Ratio16x10,
            ScaleMode = AppearanceScaleMode.Custom,
            UiScale = 110,
            LauncherAccentId = null
        };

        // Save returns true once the file is written.
        Assert.True(LauncherAppearanceFile.Save(settings));
        var json = File.ReadAllText(Path.Combine(dir, "appearance.json"));
        // The exact text, with a space after each colon, expects indented JSON with enum names
        // rather than numbers.
        Assert.Contains("\"windowStyle\": \"Windows10\"", json);
        Assert.Contains("\"motionEffects\": \"Speed\"", json);
        Assert.Contains("\"windowRatio\": \"Ratio16x10\"", json);

        var loaded = LauncherAppearanceFile.Load();
        // Lists compare by reference in record equality, so the loaded list is copied in and the
        // rest of the record is compared field by field.
        Assert.Equal(settings with { PinnedSettingsPages = loaded.PinnedSettingsPages }, loaded);
        // EffectiveMaterial can differ from the stored Material: the saved AcrylicThin comes back
        // as Solid here.
        Assert.Equal(AppearanceMaterial.Solid, loaded.EffectiveMaterial);
    }

    [Fact]
    public void NumericEnumOrScaleWithoutModeAreReadByTheFileRules()
    {
        var dir = UseDir();
        var path = Path.Combine(dir, "appearance.json");
        // A numeric theme and an unknown ratio name both fall back, so the whole file loads as the
        // defaults.
        File.WriteAllText(path, "{ \"theme\": 0, \"windowRatio\": \"Free\" }");
        Assert.Equal(LauncherAppearanceSettings.Defaults, LauncherAppearanceFile.Load());

        // uiScale without scaleMode is read as Custom, and 90 is used as-is whatever the 1920×1080
        // screen size.
        File.WriteAllText(path, "{ \"uiScale\": 90 }");
        var loaded = LauncherAppearanceFile.Load();
        Assert.Equal(AppearanceScaleMode.Custom, loaded.ScaleMode);
        Assert.Equal(90, loaded.EffectiveScalePercent(1920, 1080));
    }

    [Fact]
    public void LegacyFileNextToTheProgramIsMigratedOnce()
    {
        var home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "launchervi-tests", Guid.NewGuid().ToString("N"))).FullName;
        // The legacy file sits in the test output folder, next to the program.
        var legacy = Path.Combine(AppContext.BaseDirectory, "appearance.json");
        // The previous XDG_DATA_HOME is kept so finally can restore it.
        var previousHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // Clearing the override and setting XDG_DATA_HOME moves the destination under the temp
        // home, as the StartsWith check requires.
        Environment.SetEnvironmentVariable("LAUNCHER_APPEARANCE_DIR", null);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        try
        {
            File.WriteAllText(legacy, "{ \"theme\": \"Light\", \"pinnedSettingsPages\": [\"about\"] }");
            var destination = LauncherAppearanceFile.FilePath();
            Assert.StartsWith(home, destination);

            var loaded = LauncherAppearanceFile.Load();

            Assert.Equal(AppearanceTheme.Light, loaded.Theme);
            Assert.Equal(["about"], loaded.PinnedSettingsPages);
            Assert.True(File.Exists(destination));
            // The legacy copy stays; once the destination exists it is no longer read.
            File.WriteAllText(legacy, "{ \"theme\": \"Dark\" }");
            Assert.Equal(AppearanceTheme.Light, LauncherAppearanceFile.Load().Theme);
        }
        finally
        {
            // The legacy file is removed so later runs do not migrate it again.
            File.Delete(legacy);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousHome);
        }
    }

    [Fact]
    public void PinnedRailPagesKeepTheirOrderThroughTheFile()
    {
        UseDir();
        // The list holds an unknown id and a duplicate, to test how the file cleans it.
        var settings = LauncherAppearanceSettings.Defaults with { PinnedSettingsPages = ["about", "general", "bogus", "general"] };

        Assert.True(LauncherAppearanceFile.Save(settings));
        // The unknown id is dropped, the duplicate is kept once, and the order is kept.
        Assert.Equal(["about", "general"], LauncherAppearanceFile.Load().PinnedSettingsPages);

        Assert.True(LauncherAppearanceFile.Save(settings with { PinnedSettingsPages = ["bogus"] }));
        // When no valid page remains, loading gives the default pinned list.
        Assert.Equal(LauncherAppearanceSettings.DefaultPinnedSettingsPages, LauncherAppearanceFile.Load().PinnedSettingsPages);
    }

    [Fact]
    public void SettingsPaneRailBoxesAndCategoriesCarryTheRailPageIds()
    {
        // Climbs from the output folder until the source tree with SettingsPane.xaml is found.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "003_LauncherVI", "src", "SettingsPane.xaml"))) dir = dir.Parent;
        Assert.NotNull(dir);
        var xaml = XDocument.Load(Path.Combine(dir!.FullName, "003_LauncherVI", "src", "SettingsPane.xaml"));
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        string? Tag(XElement element) => (string?)element.Attribute("Tag");
        var named = xaml.Descendants().Where(element => element.Attribute(x + "Name") is not null).ToList();

        // SettingsRailPage_Changed stores the checked boxes in document order.
        var railTags = named.Where(element => ((string)element.Attribute(x + "Name")!).StartsWith("Rail") && element.Name.LocalName == "CheckBox").Select(Tag);
        // The rail checkboxes must appear in exactly the order of SettingsRailPageOrder.
        Assert.Equal(LauncherAppearanceSettings.SettingsRailPageOrder, railTags);
        // Open(..., section) finds the category whose Tag is the rail page id.
        var categoryTags = named.Where(element => element.Attribute("Click")?.Value == "CategoryButton_Click").Select(Tag).ToList();
        // There are 15 distinct category tags, and every rail page id must be one of them.
        Assert.Equal(15, categoryTags.Distinct().Count());
        Assert.All(LauncherAppearanceSettings.SettingsRailPageOrder, page => Assert.Contains(page, categoryTags));
    }
}
