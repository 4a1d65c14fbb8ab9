using System.Collections.Generic;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Overlays;

namespace PelvaLia.Core.Scenes.Templates;

/// <summary>A rounded rectangle as screen-space offsets; fill and stroke are
/// optional.</summary>
public sealed record ArtRoundRect(RectD Rect, double Radius,
    OverlayColor? Fill, OverlayColor? Stroke = null, double StrokeWidth = 0) : ArtOp;

/// <summary>Text in screen-space offsets.</summary>
public sealed record ArtText(string Text, RectD Box, double Size, TemplateFont Font, bool Heavy, OverlayColor Color, TextAlign Align)
    : ArtOp
{
    /// <summary>
    /// Set only through an object initializer, not the positional constructor, so a text op built
    /// without one keeps 12.
    /// </summary>
    public double MinSize { get; init; } = 12;
    /// <summary>
    /// Off unless set; like MinSize, it counts in record equality.
    /// </summary>
    public bool Shadow { get; init; }
}

/// <summary>An emoji glyph in screen-space offsets.</summary>
public sealed record ArtEmoji(string Glyph, PointD Center, double Size) : ArtOp;

/// <summary>A placeholder polygon with an optional label.</summary>
public sealed record ArtPlaceholder(RectD Rect, IReadOnlyList<PointD> Outline, string? Label) : ArtOp;
