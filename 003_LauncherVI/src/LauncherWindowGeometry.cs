/*
 * Computes launcher window rectangles locked to a ratio of 16 to a caller-supplied height part,
 * never narrower than 1280 pixels. ConstrainDrag reshapes a proposed drag rectangle to that ratio,
 * FitWidth sizes and clamps a window into a work area, and IsCompatibleMonitor checks a monitor
 * against a fixed ratio list. All sizing goes through HeightForWidth and RoundDivide, which round
 * to the nearest integer.
 */
using System;

namespace LauncherVI;

/// <summary>
/// Pure window-geometry contract. Width and height are jointly constrained to
/// the monitor's maximum compatible aspect ratio so dragging any edge behaves
/// like a constrained diagonal corner. The computation remains UI-independent.
/// </summary>
internal static class LauncherWindowGeometry
{
    internal const int MinimumWidth = 1280;

    private const int RatioWidth = 16;
    private static readonly (int Width, int Height)[] CompatibleRatios =
    {
        (5, 4), (4, 3), (3, 2), (16, 10), (16, 9), (21, 9), (32, 9),
    };
    private const double RatioTolerance = 0.05;

    internal static int MinimumHeight(int ratioHeight)
        => HeightForWidth(MinimumWidth, ratioHeight);

    internal static bool IsCompatibleMonitor(int pixelWidth, int pixelHeight)
    {
        if (pixelWidth <= 0 || pixelHeight <= 0)
        {
            return false;
        }
        var ratio = (double)pixelWidth / pixelHeight;
        foreach (var (width, height) in CompatibleRatios)
        {
            var expected = (double)width / height;
            // The tolerance is relative to each ratio, so for 16:9 (about 1.778) any ratio within
            // about 0.089 matches; 1920x1080 matches exactly.
            if (Math.Abs(ratio - expected) <= expected * RatioTolerance)
            {
                return true;
            }
        }
        return false;
    }

    internal static LauncherWindowRect ConstrainDrag(
        LauncherWindowRect proposed,
        LauncherWindowRect anchor,
        LauncherSizingEdge edge,
        int ratioHeight)
    {
        var horizontalEdge = edge is LauncherSizingEdge.Left or LauncherSizingEdge.Right;
        var verticalEdge = edge is LauncherSizingEdge.Top or LauncherSizingEdge.Bottom;
        var width = Math.Max(0, proposed.Width);
        var height = Math.Max(0, proposed.Height);
        if (verticalEdge)
        {
            height = Math.Max(height, MinimumHeight(ratioHeight));
            // Top and bottom drags let height drive width; with ratioHeight 9, a height of 900
            // gives width 1600.
            width = RoundDivide(height * (long)RatioWidth, ratioHeight);
        }
        else
        {
            if (!horizontalEdge)
            {
                // Corner drags project the proposed size onto the ratio direction (16,
                // ratioHeight); for 1700x900 with ratioHeight 9 this gives 564800/337, rounded to
                // width 1676.
                width = RoundDivide(
                    RatioWidth * (width * (long)RatioWidth + height * (long)ratioHeight),
                    RatioWidth * RatioWidth + ratioHeight * ratioHeight);
            }
            width = Math.Max(width, MinimumWidth);
            height = HeightForWidth(width, ratioHeight);
        }

        // Top and bottom drags centre the window horizontally on the anchor, and left-side edges
        // keep the proposed right edge fixed.
        var left = verticalEdge
            ? anchor.Left + (anchor.Width - width) / 2
            : edge is LauncherSizingEdge.Left or LauncherSizingEdge.TopLeft or LauncherSizingEdge.BottomLeft
                ? proposed.Right - width
                : proposed.Left;
        // Left and right drags centre vertically on the anchor, and top-side edges keep the
        // proposed bottom edge fixed.
        var top = horizontalEdge
            ? anchor.Top + (anchor.Height - height) / 2
            : edge is LauncherSizingEdge.Top or LauncherSizingEdge.TopLeft or LauncherSizingEdge.TopRight
                ? proposed.Bottom - height
                : proposed.Top;
        return new LauncherWindowRect(left, top, left + width, top + height);
    }

    internal static LauncherWindowRect FitWidth(
        LauncherWindowRect current,
        LauncherWindowRect? workArea,
        int desiredWidth,
        int ratioHeight)
    {
        var width = Math.Max(desiredWidth, MinimumWidth);
        var left = current.Left;
        var top = current.Top;
        if (workArea is { Width: > 0, Height: > 0 } area)
        {
            // Keep both axes within the visible work area without changing the window ratio.
            var maximumWidth = (int)((area.Height * (long)RatioWidth + RatioWidth / 2 - 1) / ratioHeight);
            // MinimumWidth wins over the work-area limits, so a small work area can still get a
            // 1280-wide window.
            width = Math.Max(MinimumWidth, Math.Min(width, Math.Min(area.Width, maximumWidth)));
            // Math.Max keeps Clamp's upper bound at or above its lower bound when the window is
            // wider than the area.
            left = Math.Clamp(left, area.Left, Math.Max(area.Left, area.Right - width));
            top = Math.Clamp(
                top,
                area.Top,
                Math.Max(area.Top, area.Bottom - HeightForWidth(width, ratioHeight)));
        }
        return new LauncherWindowRect(left, top, left + width, top + HeightForWidth(width, ratioHeight));
    }

    private static int HeightForWidth(int width, int ratioHeight)
        => RoundDivide(width * (long)ratioHeight, RatioWidth);

    /// <summary>
    /// Adding half the denominator rounds halves up for non-negative numerators before the cast to
    /// int.
    /// </summary>
    private static int RoundDivide(long numerator, int denominator)
        => (int)((numerator + denominator / 2) / denominator);
}
