/*
 * Defines the immutable record types that a scene template emits as drawing instructions, with one
 * subtype for each kind of shape and its geometry and colors.
 */
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Overlays;

namespace PelvaLia.Core.Scenes.Templates;

/// <summary>
/// One drawing instruction. A template emits a list of these in roughly
/// bottom-to-top order (later ops appear in front).
/// </summary>
public abstract record ArtOp;

public sealed record ArtGradient(IReadOnlyList<OverlayColor> Colors, PointD Start, PointD End, RectD Area) : ArtOp;
/// <summary>
/// RotationDegrees is optional and defaults to 0, so callers can leave it out.
/// </summary>
public sealed record ArtRectOp(RectD Rect, OverlayColor Color, double RotationDegrees = 0) : ArtOp;
public sealed record ArtEllipseOp(RectD Rect, OverlayColor Color) : ArtOp;

/// <summary>
/// Styling is set through init-only properties instead of constructor parameters, so any left unset
/// keep their defaults: null colors, zero widths and radii, and Clear false.
/// </summary>
public sealed record ArtPolygon(IReadOnlyList<PointD> Points) : ArtOp
{
    public OverlayColor? Fill { get; init; }
    public OverlayColor? Stroke { get; init; }
    public double StrokeWidth { get; init; }
    public bool Clear { get; init; }
    public double GlowRadius { get; init; }
    public OverlayColor? GlowColor { get; init; }
    public double ShadowRadius { get; init; }
    public double ShadowOffsetY { get; init; }
}

public sealed record ArtLineOp(PointD From, PointD To, OverlayColor Color, double Width) : ArtOp;
public sealed record ArtBand(RectD Rect, OverlayColor Top, OverlayColor Bottom) : ArtOp;
