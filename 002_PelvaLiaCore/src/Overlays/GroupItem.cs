using PelvaLia.Core.Compositing;

namespace PelvaLia.Core.Overlays;

/// <summary>A flattened, serialization-ready node of a scene — the unit a renderer draws. GroupItem wraps children
/// with an offset and/or clip and/or opacity.</summary>
public sealed record GroupItem(IReadOnlyList<DrawItem> Children) : DrawItem
{
    /// <summary>Clip rectangle in the content's local space; null = no clip.</summary>
    public RectD? Clip { get; init; }
    public CornerRadii ClipRadii { get; init; }
    /// <summary>
    /// Offsets default to zero and rotation defaults to 0 degrees, so an unset group draws its
    /// children in place.
    /// </summary>
    public double OffsetX { get; init; }
    public double OffsetY { get; init; }
    /// <summary>Opacity applied to the group as a whole.</summary>
    public double Opacity { get; init; } = 1.0;
    public LinearGradient? OpacityMask { get; init; }
    public double RotationDegrees { get; init; }
    public PointD Pivot { get; init; }
}
