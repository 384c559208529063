/*
 * Tests window placement: LauncherWindowGeometry.FitWidth must bring a requested window inside a
 * work area while keeping 16:9, and LauncherWindowBoundsStore must return saved bounds and reject
 * a non-positive size. The store test is in the "Engine data dir" collection, so it runs one at a
 * time with the other tests that share the engine data folder.
 */
using Xunit;

namespace LauncherVI.Tests.MainWindow;

public sealed class WindowGeometryTests
{
    [Fact]
    public void FitWidthKeepsTheRatioInsideTheWorkArea()
    {
        // Every work-area height from 720 to 1440 px: the rounded height must never pass the
        // bottom of the area, and width:height must stay 16:9 within one pixel of rounding.
        for (var height = 720; height <= 1440; height++)
        {
            var area = new LauncherWindowRect(0, 0, 3840, height);
            // The requested rect runs from top 50 to bottom 1250, so every work area shorter than
            // that forces FitWidth to shrink it.
            var fitted = LauncherWindowGeometry.FitWidth(new LauncherWindowRect(100, 50, 2100, 1200), area, 4000, 9);

            Assert.True(fitted.Bottom <= area.Bottom && fitted.Top >= area.Top, $"height {height}: {fitted}");
            Assert.True(fitted.Right <= area.Right && fitted.Left >= area.Left, $"height {height}: {fitted}");
            // Allows an error of up to 8 in width*9 minus height*16; for example, height 721 with
            // width 1282 gives 11538 − 11536 = 2, which passes.
            Assert.InRange(Math.Abs(fitted.Width * 9 - fitted.Height * 16), 0, 8);
        }
    }
}

/// <summary>
/// Tests in the same xUnit collection never run in parallel, which keeps the shared data folder
/// under one test at a time.
/// </summary>
[Collection("Engine data dir")]
public sealed class WindowBoundsStoreTests
{
    [Fact]
    public void SavedBoundsComeBackAndANonPositiveSizeIsIgnored()
    {
        LauncherVI.Tests.Engine.EngineDataDir.Use();
        // A fresh data folder holds no saved bounds, so Load starts at null.
        Assert.Null(LauncherWindowBoundsStore.Load());

        // The negative X must come back unchanged, which shows Save does not clamp the position.
        var bounds = new LauncherWindowBounds(-1900, 40, 1600, 900, true);
        LauncherWindowBoundsStore.Save(bounds);
        Assert.Equal(bounds, LauncherWindowBoundsStore.Load());

        // The zero width overwrites the valid bounds, and Load then returns null rather than the
        // earlier value.
        LauncherWindowBoundsStore.Save(bounds with { Width = 0 });
        Assert.Null(LauncherWindowBoundsStore.Load());
    }
}
