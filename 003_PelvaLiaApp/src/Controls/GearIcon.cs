/*
 * Draws a gear as a square Grid of vector shapes, all centered and stacked in insertion order:
 * eight rotated tooth rectangles, then a solid body disc over their inner ends, a translucent dark
 * hub, and a faint light rim on top.
 */
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace PelvaLia.App.Controls;

/// <summary>Vector gear glyph drawn from 8 rotated teeth + body + hub (no font glyph).</summary>
public sealed class GearIcon : Grid
{
    public GearIcon(Brush tint, double size)
    {
        Width = Height = size;
        // A CompositeTransform rotates before it translates, so each tooth ends 0.31·size from the
        // center at angle i·45°; for example, i = 2 places it on the right.
        foreach (int i in Enumerable.Range(0, 8))
        {
            var tooth = new Rectangle
            {
                Width = size * 0.18, Height = size * 0.34,
                RadiusX = size * 0.05, RadiusY = size * 0.05,
                Fill = tint,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5),
                RenderTransform = new Microsoft.UI.Xaml.Media.CompositeTransform
                {
                    TranslateY = -size * 0.31,
                    Rotation = i * 45.0,
                    CenterY = size * 0.31
                },
            };
            Children.Add(tooth);
        }
        // The body radius is 0.31·size, while the teeth reach 0.48·size, so only their outer parts
        // show.
        Children.Add(new Ellipse { Width = size * 0.62, Height = size * 0.62, Fill = tint, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        Children.Add(new Ellipse { Width = size * 0.28, Height = size * 0.28, Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(0x70, 0, 0, 0)), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        // This ring has the body's diameter and is added last so its outline sits above the teeth.
        Children.Add(new Ellipse { Width = size * 0.62, Height = size * 0.62, Stroke = new SolidColorBrush(Windows.UI.Color.FromArgb(0x38, 255, 255, 255)), StrokeThickness = 1, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
    }
}
