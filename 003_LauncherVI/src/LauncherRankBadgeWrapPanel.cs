/*
 * Lays visible children out left to right and starts a new row when the next child would overflow
 * the width, with 5 between columns and 4 between rows. Measure and arrange share one Flow
 * routine. Only the measure pass asks children for their size, and the arrange pass places them
 * using the DesiredSize from that pass, so both passes must see the same children and width.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace LauncherVI;

public sealed class LauncherRankBadgeWrapPanel : Panel
{
    private const double ColumnSpacing = 5;
    private const double RowSpacing = 4;

    protected override Size MeasureOverride(Size availableSize) => Flow(availableSize.Width, false);

    protected override Size ArrangeOverride(Size finalSize)
    {
        Flow(finalSize.Width, true);
        return finalSize;
    }

    private Size Flow(double availableWidth, bool arrange)
    {
        var x = 0.0;
        var y = 0.0;
        var rowHeight = 0.0;
        var width = 0.0;
        foreach (var child in Children)
        {
            // Collapsed children take no space and add no gap.
            if (child.Visibility == Visibility.Collapsed)
            {
                continue;
            }
            if (!arrange)
            {
                child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            }
            var size = child.DesiredSize;
            // The x > 0 check keeps a child wider than the row on a row of its own instead of
            // wrapping forever. With width 100 and three 40-wide children, they land at 0 and 45,
            // and the third wraps because 85+5+40=130.
            if (x > 0 && x + ColumnSpacing + size.Width > availableWidth)
            {
                y += rowHeight + RowSpacing;
                x = rowHeight = 0;
            }
            var left = x == 0 ? 0 : x + ColumnSpacing;
            if (arrange)
            {
                child.Arrange(new Rect(left, y, size.Width, size.Height));
            }
            x = left + size.Width;
            rowHeight = Math.Max(rowHeight, size.Height);
            width = Math.Max(width, x);
        }
        // Width is capped at the available width, and height is the sum of all rows, counting the
        // last one.
        return new Size(Math.Min(width, availableWidth), y + rowHeight);
    }
}
