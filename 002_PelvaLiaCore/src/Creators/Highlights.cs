using PelvaLia.Core.Compositing;
using PelvaLia.Core.Overlays;

namespace PelvaLia.Core.Creators;

/// <summary>Ein 0..1-Koordinatenpunkt auf dem Foto.</summary>
public readonly record struct UnitPoint(double X, double Y);

/// <summary>Eine auswählbare Hervorhebungs-Form.</summary>
public abstract record HighlightShape;

/// <summary>Sanftes Leuchten um einen Punkt.</summary>
public sealed record SpotShape(UnitPoint Center) : HighlightShape;

/// <summary>Abgerundete Block-Markierungen je Textzeile (aus OCR).</summary>
public sealed record TextShape(
    IReadOnlyList<RectD> Lines) : HighlightShape;

/// <summary>Freihand-Marker.</summary>
public sealed record InkShape(
    Guid Id,
    IReadOnlyList<UnitPoint> Points,
    double Width,
    OverlayColor Color) : HighlightShape;
