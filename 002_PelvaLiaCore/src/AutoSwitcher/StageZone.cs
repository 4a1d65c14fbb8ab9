using PelvaLia.Core.Compositing;
using PelvaLia.Core.Settings;
using System.Text.Json.Serialization;

namespace PelvaLia.Core.AutoSwitcher;

/// <summary>
/// A region of the photographed scene the user wants the vision pass to pay attention to.
///
/// Points are in normalized scene coordinates (0–1) with a TOP-LEFT origin — the coordinate
/// space the rest of the app uses for overlay rects and scene positions (see
/// <see cref="PelvaLia.Core.Compositing.RectD"/>). Normalized, not pixels, on purpose: the
/// zone has to survive a resolution change, a layer resize, and a pan/zoom.
///
/// This is used unchanged as both the in-frame region-of-interest (which pixels to analyze) and
/// the containment region (whether a detected person or face counts).
/// </summary>
public sealed class StageZone
{
    /// <summary>
    /// IsValid, BoundingBox and Contains are all recomputed from this list on every access.
    /// </summary>
    public List<PointD> Points { get; set; } = new();

    public StageZone() { }
    public StageZone(IEnumerable<PointD> points) => Points = points.ToList();

    /// <summary>A polygon needs at least three points before it bounds anything.</summary>
    [JsonIgnore] public bool IsValid => Points.Count >= 3;

    /// <summary>Bounding box of the polygon in normalized coordinates, for the cheap motion pass.</summary>
    [JsonIgnore]
    public RectD BoundingBox
    {
        get
        {
            // An empty polygon yields the default rect, and one or two points give a degenerate
            // box.
            if (Points.Count == 0) return default;
            double minX = Points.Min(p => p.X), maxX = Points.Max(p => p.X);
            double minY = Points.Min(p => p.Y), maxY = Points.Max(p => p.Y);
            return new RectD(minX, minY, maxX - minX, maxY - minY);
        }
    }

    /// <summary>
    /// Even-odd point-in-polygon test.
    /// </summary>
    public bool Contains(PointD p)
    {
        if (Points.Count < 3) return false;
        bool inside = false;
        // j trails i, starting at the last point, so the closing edge is tested and the first
        // point need not be repeated.
        for (int i = 0, j = Points.Count - 1; i < Points.Count; j = i++)
        {
            var pi = Points[i];
            var pj = Points[j];
            // The straddle test rejects horizontal edges, so pj.Y − pi.Y is never zero in the
            // division. Each crossing to the right of p toggles inside.
            if ((pi.Y > p.Y) != (pj.Y > p.Y)
                && p.X < (pj.X - pi.X) * (p.Y - pi.Y) / (pj.Y - pi.Y) + pi.X)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>
    /// Maps the zone through a centre zoom (at least 1) and, when given a non-empty crop rect,
    /// into that crop's normalized space.
    /// </summary>
    public StageZone MappedIntoLayer(double zoomLevel, RectD? cropRect)
    {
        // Zoom scales about the centre (0.5, 0.5), so at zoom 2, x 0.25 maps to 0 and x 0.75 maps
        // to 1. Zoom below 1 is treated as 1, and mapped points can fall outside 0–1.
        double zoom = Math.Max(1, zoomLevel);
        // A crop without positive width and height is ignored, which also keeps the division below
        // off zero.
        RectD? crop = cropRect is { Width: > 0, Height: > 0 } c ? c : null;
        // This builds a new zone and leaves this zone's points unchanged.
        return new StageZone(Points.Select(p =>
        {
            var scenePoint = new PointD((p.X - 0.5) * zoom + 0.5, (p.Y - 0.5) * zoom + 0.5);
            // For example, a crop with MinX 0.5 and width 0.5 maps x 0.75 to 0.5.
            if (crop is { } rect)
                scenePoint = new PointD((scenePoint.X - rect.MinX) / rect.Width, (scenePoint.Y - rect.MinY) / rect.Height);
            return scenePoint;
        }));
    }
}

/// <summary>
/// Each fallback arm covers every mode not named. MultiSample tests the 3×3 grid of corners, edge
/// midpoints and centre, while the fallback containment test checks only the four corners. Flipping
/// Y 0.1 with height 0.2 gives Y 0.7, and flipping twice restores the box.
/// </summary>
public static class StageZoneContainment
{
    /// <summary>Display names, not debug strings — these go straight into the settings UI.</summary>
    public static string DisplayName(this StageZoneContainmentMode m) => m switch
    {
        StageZoneContainmentMode.Center => "Center of body / face",
        StageZoneContainmentMode.BottomCenter => "Feet (bottom-center)",
        StageZoneContainmentMode.TopCenter => "Head (top-center)",
        StageZoneContainmentMode.MultiSample => "Any sample point inside (most permissive)",
        _ => "Whole detection box inside (most strict)",
    };

    public static string Subtitle(this StageZoneContainmentMode m) => m switch
    {
        StageZoneContainmentMode.Center => "The middle of the detected person or face must be inside the polygon. Good general default.",
        StageZoneContainmentMode.BottomCenter => "Foot position must be inside. Best when the zone is drawn on the floor.",
        StageZoneContainmentMode.TopCenter => "Head position must be inside. Best when the zone is drawn around faces or upper body.",
        StageZoneContainmentMode.MultiSample => "Counts if any of nine evenly-spaced sample points across the box is inside the polygon. More forgiving for partial overlaps.",
        _ => "Only counts when the entire detection box fits inside the polygon. Safest but rejects edge cases.",
    };

    /// <summary>Tests a detection box (normalized, top-left origin) against the zone.</summary>
    public static bool Contains(this StageZoneContainmentMode mode, RectD bbox, StageZone zone) => mode switch
    {
        StageZoneContainmentMode.Center => zone.Contains(new PointD(bbox.MidX, bbox.MidY)),
        StageZoneContainmentMode.BottomCenter => zone.Contains(new PointD(bbox.MidX, bbox.MaxY)),
        StageZoneContainmentMode.TopCenter => zone.Contains(new PointD(bbox.MidX, bbox.MinY)),
        StageZoneContainmentMode.MultiSample =>
            new[] { bbox.MinX, bbox.MidX, bbox.MaxX }.SelectMany(x => new[] { bbox.MinY, bbox.MidY, bbox.MaxY },
                (x, y) => new PointD(x, y)).Any(zone.Contains),
        _ =>
            zone.Contains(new PointD(bbox.MinX, bbox.MinY))
            && zone.Contains(new PointD(bbox.MaxX, bbox.MinY))
            && zone.Contains(new PointD(bbox.MinX, bbox.MaxY))
            && zone.Contains(new PointD(bbox.MaxX, bbox.MaxY)),
    };

    /// <summary>
    /// Flips a box between a bottom-left and a top-left vertical origin.
    /// </summary>
    public static RectD FlippedForVisionTopLeft(this RectD r) => new(r.X, 1 - r.MaxY, r.Width, r.Height);
}
