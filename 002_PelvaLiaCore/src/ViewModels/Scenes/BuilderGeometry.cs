using PelvaLia.Core.Compositing;

namespace PelvaLia.Core.ViewModels.Scenes;

/// <summary>
/// Geometry for the scene builder's 2-D working area: zoom and fit, the pasteboard clamp,
/// move and nudge, corner and edge resize, edge crop, corner pin and handle hit-testing.
/// PURE — the view feeds pointer deltas, these return new values.
/// </summary>
public static class BuilderGeometry
{
    public const double PasteboardPad = 0.22, MinSize = 0.05;
    public const double NudgeShiftMultiplier = 10.0;
    public const double CornerHandleSize = 18.0;
    /// <summary>How far a corner-pin corner can travel, as a fraction of the frame (±1.5).</summary>
    public const double CornerPinLimit = 1.5;
    /// <summary>Crop origin can reach 90% in (toward top-left).</summary>
    public const double CropOriginMax = 0.9;
    /// <summary>Crop keeps ≥10% from the opposite edge.</summary>
    public const double CropSizeMin = 0.1;
    public const double GrabStrip = 0.1;

    /// <summary>Builder zoom bounds and step factor.</summary>
    public const double ZoomMin = 0.5, ZoomMax = 8.0, ZoomStep = 1.25;

    /// <summary>Fit-to-pasteboard scale for a <paramref name="availW"/>×<paramref name="availH"/> viewport:
    /// <c>min(availW/(W·1.44), availH/(H·1.44))</c> (canvas plus 0.22 pasteboard on each side).</summary>
    public static double FitScale(double canvasW, double canvasH, double availW, double availH)
    {
        // This is the canvas plus the pad on both sides: 1920 wide becomes 2764.8, so a 1382.4
        // wide viewport fits at 0.5 if the height allows.
        double pastW = canvasW * (1 + 2 * PasteboardPad), pastH = canvasH * (1 + 2 * PasteboardPad);
        // The 1e-4 floor keeps the scale positive when the viewport has zero or negative size.
        return Math.Max(1e-4, Math.Min(availW / pastW, availH / pastH));
    }
    /// <summary>
    /// The result caps at exactly ZoomMax, so CanZoomIn turns false there. For example, 7.45·1.25 =
    /// 9.31 becomes 8.
    /// </summary>
    public static double ZoomIn(double zoom) => Math.Min(ZoomMax, zoom * ZoomStep);
    public static double ZoomOut(double zoom) => Math.Max(ZoomMin, zoom / ZoomStep);
    public static bool CanZoomIn(double zoom) => zoom < ZoomMax;
    public static bool CanZoomOut(double zoom) => zoom > ZoomMin;

    // ---- PASTEBOARD clamp ----

    /// <summary>Clamp a canvas-space rect to the 0.22-canvas overflow pasteboard on both axes. Edge-only:
    /// an off-pasteboard origin snaps to the nearest legal edge.</summary>
    public static RectD ClampToPasteboard(RectD r, double canvasW, double canvasH) =>
        r with { X = ClampAxis(r.X, r.Width, canvasW), Y = ClampAxis(r.Y, r.Height, canvasH) };

    private static double ClampAxis(double origin, double size, double canvas)
    {
        double lo = -PasteboardPad * canvas;            // pasteboard left/top edge
        double hi = (1.0 + PasteboardPad) * canvas - size; // origin that keeps the rect INSIDE the right/bottom edge
        // When the rect fits, the origin stays within [-0.22·canvas, 1.22·canvas − size]. This
        // check also stops Math.Clamp from getting a minimum above its maximum, which it rejects
        // with an exception.
        if (hi >= lo) return Math.Clamp(origin, lo, hi);        // rect fits → standard clamp
        // rect LARGER than the pasteboard on this axis: keep at least 10% of the canvas
        // extent of the rect overlapping the pasteboard on either side.
        double minHi = lo - size + CropSizeMin * canvas;       // right edge pin
        // With canvas 1000 and size 2000 the origin range is [-2120, 1120]. At either end, 100 px
        // (10% of the canvas) of the rect still overlaps the pasteboard.
        double maxLo = (1.0 + PasteboardPad) * canvas - CropSizeMin * canvas;  // left edge pin
        return Math.Clamp(origin, minHi, maxLo);
    }

    // ---- Move (center handle + edge-strip grab): direct 1:1 drag, edge-only clamp ----

    /// <summary>Applies a drag delta to the drag-START rect; shift locks the dominant axis first, and the
    /// result is clamped to the pasteboard.</summary>
    public static RectD Move(RectD start, double dx, double dy, double canvasW, double canvasH, bool constrainAxis)
    {
        if (constrainAxis)
        {
            // When the magnitudes are equal, the horizontal move is kept.
            if (Math.Abs(dx) >= Math.Abs(dy)) dy = 0; else dx = 0;
        }
        // Deltas are totals since the drag began, applied to the start rect rather than added up
        // per event.
        RectD moved = start with { X = start.X + dx, Y = start.Y + dy };
        return ClampToPasteboard(moved, canvasW, canvasH);
    }

    /// <summary>One unit step (×10 with shift) for an arrow key
    /// (the pasteboard clamp is applied by the caller).</summary>
    public static RectD Nudge(RectD r, int dirX, int dirY, bool shift)
    {
        // Steps are in canvas units.
        double step = shift ? NudgeShiftMultiplier : 1.0;
        return r with { X = r.X + dirX * step, Y = r.Y + dirY * step };
    }

    // ---- Corner (uniform) resize — the opposite corner stays pinned ----

    /// <summary>Drag one corner by <paramref name="dx"/>,<paramref name="dy"/> (canvas-space), keeping
    /// the OPPOSITE corner fixed; min size enforced. Unless <paramref name="freeAspect"/> is set, the
    /// drag is projected ONTO the drag-start width/height vector, so both sides keep their drag-start
    /// proportion. <paramref name="freeAspect"/> (Shift) = free per-axis corner tugs.</summary>
    public static RectD ResizeCorner(RectD start, HandleCorner corner, double dx, double dy, double canvasW, double canvasH, bool freeAspect)
    {
        // Dragged corner's sign: negative x for the left corners, negative y for the top corners.
        int sx = corner is HandleCorner.TopLeft || corner == HandleCorner.BottomLeft ? -1 : 1;
        int sy = corner is HandleCorner.TopLeft || corner == HandleCorner.TopRight ? -1 : 1;
        double fixedX = sx < 0 ? start.MaxX : start.MinX;   // pinned (opposite) corner
        double fixedY = sy < 0 ? start.MaxY : start.MinY;

        double w, h;
        if (freeAspect) { w = start.Width + sx * dx; h = start.Height + sy * dy; }
        else
        {
            // UNIFORM: pj = ((e + d)·e) / |e|²  where e = (sx*W0, sy*H0) — the drag-start
            // width/height vector. Projecting the dragged corner ONTO it keeps the rect's
            // width:height ratio.
            double ex = sx * start.Width, ey = sy * start.Height;
            double den = ex * ex + ey * ey;
            // A zero-size start rect gives no vector to project onto and would divide by zero.
            if (den <= 0) return start;
            // Example: a 200×100 rect dragged by its bottom-right corner with dx=20, dy=0 gives
            // pj=(220·200+100·100)/50000=1.08, so 216×108.
            double pj = ((ex + dx) * ex + (ey + dy) * ey) / den;
            w = start.Width * pj; h = start.Height * pj;
        }
        // The whole result is rejected, not clamped. A rect that is too small, or flipped past the
        // pinned corner by a negative pj, returns the drag-start rect.
        if (w < MinSize * canvasW || h < MinSize * canvasH) return start;

        // Left and top corners place the origin one size before the pinned edge, so MaxX and MaxY
        // stay put.
        double x = sx < 0 ? fixedX - w : fixedX;
        double y = sy < 0 ? fixedY - h : fixedY;
        return new RectD(x, y, w, h);
    }

    // ---- Edge-handle resize: only the dragged edge moves; min size holds ----

    /// <summary>Drag one edge midpoint along its axis by (dx,dy). Only that edge moves; the others stay.
    /// A result below the minimum size keeps the drag-start rect.</summary>
    public static RectD ResizeEdge(RectD start, HandleEdge edge, double dx, double dy, double canvasW, double canvasH)
    {
        RectD r = start;
        switch (edge)
        {
            // The origin moves by dx and the width shrinks by dx, so the right edge stays.
            // Left/Right ignore dy, and Top/Bottom ignore dx.
            case HandleEdge.Left:   r = new RectD(start.X + dx, start.Y, start.Width - dx, start.Height); break;
            case HandleEdge.Right:  r = start with { Width = start.Width + dx }; break;
            case HandleEdge.Top:    r = new RectD(start.X, start.Y + dy, start.Width, start.Height - dy); break;
            case HandleEdge.Bottom: r = start with { Height = start.Height + dy }; break;
        }
        // Below the minimum size, the drag-start rect is returned, not a min-size rect.
        return r.Width < MinSize * canvasW || r.Height < MinSize * canvasH ? start : r;
    }

    // ---- Edge CROP ----

    /// <summary>The on-canvas frame and the normalised crop after a crop drag.</summary>
    public readonly record struct CropResult(RectD Frame, RectD Crop);

    /// <summary>Drags one edge of the crop rectangle. <paramref name="frame"/> is a layer's on-canvas
    /// footprint, the crop is normalised layer-local (null = whole layer), and the drag delta is in
    /// canvas pixels along the edge's axis. PURE — returns the possibly-shifted frame plus the new crop.</summary>
    public static CropResult CropEdge(RectD frame, RectD? crop, HandleEdge edge, double dx, double dy)
    {
        RectD c = crop ?? new RectD(0, 0, 1, 1);
        bool horizontal = edge is HandleEdge.Left or HandleEdge.Right;   // Left/Right move along x
        // This is canvas pixels per normalised crop unit. A 400 px wide frame showing crop width
        // 0.5 gives 800, so dx=40 moves the crop edge by 0.05.
        double scale = horizontal ? frame.Width / c.Width : frame.Height / c.Height;
        // A zero-size frame or crop lands here, and the crop comes back unchanged.
        if (scale <= 0 || !double.IsFinite(scale)) return new CropResult(frame, c);
        double d = (horizontal ? dx : dy) / scale;            // pixels → normalised crop units

        // Clamp by the crop edge that is MOVING:
        // origin ∈ [0, 0.9] and size ≥ 0.1 keep the crop inside the layer.
        double cx = c.X, cy = c.Y, cw = c.Width, ch = c.Height;
        switch (edge)
        {
            case HandleEdge.Left:
                // The origin stays ≥ 0 and ≤ 0.9, and the width stays ≥ 0.1.
                d = Math.Clamp(d, -cx, Math.Min(cw - CropSizeMin, CropOriginMax - cx));
                cx += d; cw -= d; break;
            case HandleEdge.Right:
                // The width stays ≥ 0.1 and the right edge stays ≤ 1.
                d = Math.Clamp(d, CropSizeMin - cw, 1.0 - (cx + cw));
                cw += d; break;
            case HandleEdge.Top:
                d = Math.Clamp(d, -cy, Math.Min(ch - CropSizeMin, CropOriginMax - cy));
                cy += d; ch -= d; break;
            default: // Bottom
                d = Math.Clamp(d, CropSizeMin - ch, 1.0 - (cy + ch));
                ch += d; break;
        }

        // This uses the clamped d, so the frame stops moving once the crop reaches a limit.
        double shift = d * scale;     // normalised units → pixels
        // The frame edge moves by the same pixels as the crop edge, so the content still visible
        // keeps its canvas position.
        RectD f = edge switch          // crop over a fixed layer: frame tracks the drag 1:1
        {
            HandleEdge.Left => new RectD(frame.X + shift, frame.Y, frame.Width - shift, frame.Height),
            HandleEdge.Right => frame with { Width = frame.Width + shift },
            HandleEdge.Top => new RectD(frame.X, frame.Y + shift, frame.Width, frame.Height - shift),
            _ => frame with { Height = frame.Height + shift },
        };
        var newCrop = new RectD(cx, cy, cw, ch);
        // Values within 1e-9 of the whole layer snap back to exactly 0,0,1,1.
        return new CropResult(f, IsFullCrop(newCrop) ? new RectD(0, 0, 1, 1) : newCrop);
    }

    /// <summary>True when a normalised-layer-space crop covers everything (null or the full frame).</summary>
    public static bool IsFullCrop(RectD? crop) => crop is not { } c
        || (Math.Abs(c.X) < 1e-9 && Math.Abs(c.Y) < 1e-9 && Math.Abs(c.Width - 1.0) < 1e-9 && Math.Abs(c.Height - 1.0) < 1e-9);

    // ---- Corner pin: one pinned corner moves, pasteboard-free ----

    /// <summary>Drag ONE pin corner by (dx,dy) canvas px. Normalised deltas; each corner clamps to
    /// ±<see cref="CornerPinLimit"/> independently.</summary>
    public static PerspectiveCorners CornerPin(PerspectiveCorners start, HandleCorner corner, double dx, double dy, double frameW, double frameH)
    {
        // A zero or negative frame size would divide by zero, so the corners come back unchanged.
        if (frameW <= 0 || frameH <= 0) return start;
        // Canvas pixels become frame fractions: dx=40 on a 400 px frame moves the corner by 0.1.
        double fx = dx / frameW, fy = dy / frameH;
        // X and Y clamp separately, and no pasteboard clamp applies.
        PointD Move(PointD p) => new(Math.Clamp(p.X + fx, -CornerPinLimit, CornerPinLimit), Math.Clamp(p.Y + fy, -CornerPinLimit, CornerPinLimit));
        return corner switch
        {
            HandleCorner.TopLeft => start with { TopLeft = Move(start.TopLeft) },
            HandleCorner.TopRight => start with { TopRight = Move(start.TopRight) },
            HandleCorner.BottomLeft => start with { BottomLeft = Move(start.BottomLeft) },
            _ => start with { BottomRight = Move(start.BottomRight) },
        };
    }

    // ---- Handle geometry (canvas-space; the view scales by ViewScale) ----

    /// <summary>The display quad in canvas-space: the perspective hull in perspective
    /// mode, else the plain frame.</summary>
    public static (PointD TL, PointD TR, PointD BL, PointD BR) Quad(RectD frame, PerspectiveCorners? persp)
    {
        // Displaced yields frame-relative points, and this shifts them by the frame origin into
        // canvas space.
        PointD O(PointD q) => new(frame.X + q.X, frame.Y + q.Y);
        (PointD TL, PointD TR, PointD BL, PointD BR) q = (persp ?? default).Displaced(frame.Width, frame.Height);
        return (O(q.TL), O(q.TR), O(q.BL), O(q.BR));
    }
    /// <summary>
    /// These are midpoints of the quad's sides, so edge handles follow a perspective-displaced
    /// outline.
    /// </summary>
    public static PointD EdgeMidpoint((PointD TL, PointD TR, PointD BL, PointD BR) q, HandleEdge e) => e switch
    {
        HandleEdge.Top => Mid(q.TL, q.TR), HandleEdge.Bottom => Mid(q.BL, q.BR),
        HandleEdge.Left => Mid(q.TL, q.BL), _ => Mid(q.TR, q.BR),
    };
    private static PointD Mid(PointD a, PointD b) => new((a.X + b.X) / 2, (a.Y + b.Y) / 2);

    /// <summary>Right-pill sub-label, e.g. <c>1888 × 304</c>.</summary>
    public static string ResolutionLabel(RectD frame) => $"{(int)Math.Round(frame.Width)} × {(int)Math.Round(frame.Height)}";

    /// <summary>Exact hit test against the convex display quad (either winding).</summary>
    public static bool Contains(RectD frame, PerspectiveCorners? persp, PointD p)
    {
        var q = Quad(frame, persp);
        // This is perimeter order. The tuple order from Quad (TL, TR, BL, BR) would make two edges
        // cross.
        var pts = new[] { q.TL, q.TR, q.BR, q.BL };   // convex winding
        double sign = 0;
        for (int i = 0; i < 4; i++)
        {
            PointD a = pts[i], b = pts[(i + 1) % 4];
            double cross = (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
            // A point on an edge line gives no sign, so points on the outline count as inside.
            if (Math.Abs(cross) < 1e-9) continue;
            // The first non-zero cross product fixes the winding, and any later opposite sign
            // means the point is outside.
            if (sign == 0) sign = Math.Sign(cross);
            else if (Math.Sign(cross) != sign) return false;
        }
        return true;
    }

    /// <summary>Alt-click cycling — the next layer in stacking order (front-to-back, wrapping).</summary>
    public static Guid? CycleSelection(IReadOnlyList<Guid> stackedFrontToBack, Guid? current)
    {
        // An empty stack leaves nothing to select.
        if (stackedFrontToBack.Count == 0) return null;
        // A null or unlisted current gives -1, so selection starts at the front-most layer. The
        // last layer wraps to index 0.
        int idx = current.HasValue ? stackedFrontToBack.ToList().IndexOf((Guid)current) : -1;
        return stackedFrontToBack[(idx + 1) % stackedFrontToBack.Count];
    }
    public static double SlotAspect(bool vertical) => vertical ? 1.0 : 16.0 / 9.0;
}
