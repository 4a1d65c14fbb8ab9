/*
 * Flows children left to right and wraps to a new row when the next one would pass the width;
 * measure and arrange use the same wrapping rule, so arrange places children where measure counted
 * them.
 */
using System;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace PelvaLia.App.Panels.Audio;

/// <summary>A horizontal wrapping panel: the children flow onto as many rows as the
/// available width needs.</summary>
internal sealed class WrapPanelLike : Panel
{
    protected override Size MeasureOverride(Size available)
    {
        double x = 0, y = 0, lineH = 0, width = 0;
        foreach (var child in Children)
        {
            // Unbounded height lets each child report its natural height; its width may still be
            // up to the full panel width.
            child.Measure(new Size(available.Width, double.PositiveInfinity));
            var desired = child.DesiredSize;
            // The x > 0 test keeps an overwide child on its own row rather than wrapping before
            // it; e.g. width 100, chips 60 then 50: 110 > 100, so the second starts row two.
            if (x > 0 && x + desired.Width > available.Width)
            {
                y += lineH;
                x = 0;
                lineH = 0;
            }
            x += desired.Width;
            lineH = Math.Max(lineH, desired.Height);
            width = Math.Max(width, x);
        }
        // The height is the sum of all row heights.
        return new Size(width, y + lineH);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double x = 0, y = 0, lineH = 0;
        foreach (var child in Children)
        {
            var desired = child.DesiredSize;
            if (x > 0 && x + desired.Width > finalSize.Width)
            {
                y += lineH;
                x = 0;
                lineH = 0;
            }
            child.Arrange(new Rect(x, y, desired.Width, desired.Height));
            x += desired.Width;
            lineH = Math.Max(lineH, desired.Height);
        }
        return finalSize;
    }
}
