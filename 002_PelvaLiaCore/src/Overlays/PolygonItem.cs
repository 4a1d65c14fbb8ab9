/*
 * A polygon draw item built from its vertex list, with a fill defaulting to OverlayColor.Clear.
 */
using System.Collections.Generic;
using PelvaLia.Core.Compositing;

namespace PelvaLia.Core.Overlays;

public sealed record PolygonItem(
    IReadOnlyList<PointD> Points) : DrawItem
{
    public OverlayColor Fill { get; init; } = OverlayColor.Clear;
    public double Opacity { get; init; } = 1.0;
}
