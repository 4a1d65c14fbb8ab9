namespace PelvaLia.Core.Compositing;

/// <summary>
/// A corner-pin: each corner's offset from its own frame corner, as fractions of the frame's
/// width and height. All zero (the default) is the identity, the plain frame.
/// </summary>
public readonly record struct PerspectiveCorners(PointD TopLeft, PointD TopRight, PointD BottomLeft, PointD BottomRight)
{
    /// <summary>True while no corner is moved.</summary>
    public bool IsIdentity => TopLeft == default && TopRight == default && BottomLeft == default && BottomRight == default;

    /// <summary>The four pinned corners in frame-relative pixels for a frame of the given size.</summary>
    public (PointD TL, PointD TR, PointD BL, PointD BR) Displaced(double width, double height) => (
        new(TopLeft.X * width, TopLeft.Y * height),
        new(width + TopRight.X * width, TopRight.Y * height),
        new(BottomLeft.X * width, height + BottomLeft.Y * height),
        new(width + BottomRight.X * width, height + BottomRight.Y * height));
}
