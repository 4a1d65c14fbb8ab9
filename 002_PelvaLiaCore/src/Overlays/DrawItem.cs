/*
 * Immutable draw items for overlays: rectangles, text and images, each deriving from DrawItem.
 * Required geometry and content are positional parameters; styling goes in init-only properties
 * whose defaults are null, zero, or opacity 1.0.
 */
using System.Collections.Generic;
using PelvaLia.Core.Compositing;

namespace PelvaLia.Core.Overlays;

public sealed record RectItem(RectD Rect) : DrawItem
{
    public OverlayColor? Fill { get; init; } = null;
    public LinearGradient? Gradient { get; init; } = null;
    public CornerRadii Radii { get; init; }
    public OverlayColor? StrokeColor { get; init; } = null;
    public double StrokeWidth { get; init; } = 0.0;
    /// <summary>
    /// Record equality compares this list by reference, so two items holding equal but separate
    /// dash lists are not equal.
    /// </summary>
    public IReadOnlyList<double>? Dash { get; init; } = null;
    public ShadowSpec? Shadow { get; init; } = null;
    public double Opacity { get; init; } = 1.0;
}

public sealed record TextItem(
    string Text, FontSpec Font, OverlayColor Color, RectD Box) : DrawItem
{
    public TextAlign Align { get; init; }
    public double Tracking { get; init; } = 0.0;
    public ShadowSpec? Shadow { get; init; } = null;
    /// <summary>
    /// Compared by reference in record equality, like Dash.
    /// </summary>
    public IReadOnlyList<ShadowSpec>? ExtraShadows { get; init; } = null;
    public OverlayColor? OutlineColor { get; init; } = null;
    public double OutlineWidth { get; init; } = 0.0;
    public OverlayColor? Highlight { get; init; } = null;
    public double HighlightPadding { get; init; }
    public double Opacity { get; init; } = 1.0;
    public bool Reveal { get; init; } = false;
}

public sealed record ImageItem(string Source, RectD Dest) : DrawItem
{
    public ImageFit Fit { get; init; } = ImageFit.Fill;
    /// <summary>
    /// Null unless set.
    /// </summary>
    public RectD? Crop { get; init; } = null;
    public double Opacity { get; init; } = 1.0;
}
