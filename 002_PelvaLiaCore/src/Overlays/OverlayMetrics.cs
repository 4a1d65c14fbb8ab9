/*
 * Defines immutable value types for overlay styling: fonts, vertical font metrics, per-corner
 * radii, linear gradients and shadows. TextMeasure extends ITextMeasurer so callers get tracked
 * text width and line height from a font in one call. The gradient helpers take their endpoints
 * from a rectangle's edges.
 */
using System.Collections.Generic;
using PelvaLia.Core.Compositing;

namespace PelvaLia.Core.Overlays;

// Font/stroke/corner-radii value types plus text-measurement helpers.

/// <summary>A font value: family + size + weight (+ italic/underline/tabular digits).</summary>
public sealed record FontSpec(string Family, double Size,
    int Weight = FontSpec.Regular, bool Italic = false, bool Underline = false, bool TabularDigits = false)
{
    // Font weight scale.
    public const int Thin = 100, Light = 300, Regular = 400, Medium = 500, SemiBold = 600, Bold = 700, Heavy = 800;
    /// <summary>
    /// Returns a copy that differs only in Size, so weight and style flags carry over.
    /// </summary>
    public FontSpec At(double size) => this with { Size = size };
}

public readonly record struct FontMetricsPts(double Ascent, double Descent, double LineGap)
{
    /// <summary>
    /// Sums all three parts, so ascent 10, descent 3 and gap 2 give 15.
    /// </summary>
    public double LineHeight => Ascent + Descent + LineGap;
}

public static class TextMeasure
{
    /// <summary>
    /// Adds tracking once per UTF-16 char, trailing one included, so a measured width of 40,
    /// tracking 0.5 and "abcd" give 42.
    /// </summary>
    public static double Width(this ITextMeasurer m, string text, FontSpec font, double tracking)
        => m.Width(text, font) + tracking * text.Length;
    public static double LineHeight(this ITextMeasurer m, FontSpec font) => m.Metrics(font).LineHeight;
}

/// <summary>Per-corner radii in points.</summary>
public readonly record struct CornerRadii(double TopLeft, double TopRight, double BottomRight, double BottomLeft)
{
    public static readonly CornerRadii Zero = new(0, 0, 0, 0);
    public static CornerRadii Uniform(double r) => new(r, r, r, r);
    /// <summary>
    /// Negative radii count as zero.
    /// </summary>
    public bool IsZero => TopLeft <= 0 && TopRight <= 0 && BottomRight <= 0 && BottomLeft <= 0;
}

public readonly record struct GradientStop(double Offset, OverlayColor Color);
public sealed record LinearGradient(PointD Start, PointD End, IReadOnlyList<GradientStop> Stops)
{
    /// <summary>
    /// Runs from top to bottom along the rectangle's vertical midline.
    /// </summary>
    public static LinearGradient Vertical(RectD r, params GradientStop[] stops) =>
        new(new PointD(r.MidX, r.MinY), new PointD(r.MidX, r.MaxY), stops);
    public static LinearGradient Horizontal(RectD r, params GradientStop[] stops) =>
        new(new PointD(r.MinX, r.MidY), new PointD(r.MaxX, r.MidY), stops);
}
public sealed record ShadowSpec(OverlayColor Color, double Radius, double OffsetX, double OffsetY);

/// <summary>A structural overlay draw item.</summary>
public abstract record DrawItem
{
}
