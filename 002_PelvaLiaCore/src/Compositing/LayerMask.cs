namespace PelvaLia.Core.Compositing;

public sealed record LayerMask
{
    public LayerMaskShape Shape { get; init; }
    public double Radius { get; init; }
    public double FeatherPoints { get; init; } = 1;

    /// <summary>
    /// The radius actually used for a <c>width × height</c> mask. For a circle the stored
    /// <see cref="Radius"/> is ignored and replaced by the largest circle that fits the
    /// rect. For any other shape the stored radius applies, clamped to the same cap.
    /// </summary>
    public double ResolvedRadius(double w, double h)
    {
        // A 200 × 100 mask caps the radius at 50.
        var cap = Math.Min(w, h) / 2;
        // Negative radii become 0, and a negative w or h makes Math.Clamp throw.
        return Shape == LayerMaskShape.Circle ? cap : Math.Clamp(Radius, 0, cap);
    }
}
