namespace PelvaLia.Core.ViewModels.Overlays;

using PelvaLia.Core.Compositing;
using PelvaLia.Core.Json;

/// <summary>The Position row canvas editing (spec §4.2): drag the frame to reposition, the
/// handles to resize (aspect locked by default; clamped so the output never shrinks below
/// 5% of the canvas), or — with Crop — reframe which part of the media shows, the frame
/// following so the picture's scale stays and it never distorts. Pure logic over values so
/// it's unit-testable: callers drive it with gesture totals and apply the result.</summary>
public sealed class PositionCanvasModel
{
    /// <summary>Resizing never shrinks the output below this fraction of the canvas on each
    /// axis (spec §4.2): a drag can't collapse a cam onto itself to where the grab strip
    /// vanishes.</summary>
    public const double MinFraction = 0.05;

    /// <summary>An edge stays within 90% of the media's travel, so a crop can never collapse.</summary>
    public const double MinCropOrigin = 0.0;

    /// <summary>
    /// A left or top crop edge never starts past 90% of the media, so some picture always remains
    /// to its right or below it.
    /// </summary>
    public const double MaxCropOrigin = 0.9;

    /// <summary>
    /// The crop keeps at least 10% of the media on each axis.
    /// </summary>
    public const double MinCropSize = 0.1;

    /// <summary>
    /// A null crop means the whole media shows.
    /// </summary>
    public PositionCanvasModel(RectD frame, SizeD canvas, RectD? crop = null)
    {
        Frame = frame;
        Crop = crop;
        Canvas = canvas;
    }

    public enum Corner { TopLeft, TopRight, BottomLeft, BottomRight }

    public enum Edge { Left, Right, Top, Bottom }

    /// <summary>
    /// Updated by every gesture method. Callers pass the gesture's start rect each time, so dx and
    /// dy are totals since the grab, not increments.
    /// </summary>
    public RectD Frame { get; private set; }

    public RectD? Crop { get; private set; }

    public SizeD Canvas { get; }

    /// <summary>
    /// Readouts show whole canvas units. For example, X 12.5 shows as "X: 12" because Math.Round
    /// rounds half to even.
    /// </summary>
    public string ReadoutX => $"X: {Math.Round(this.Frame.X):0}";

    public string ReadoutY => $"Y: {Math.Round(this.Frame.Y):0}";

    public string ReadoutW => $"W: {Math.Round(this.Frame.Width):0}";

    public string ReadoutH => $"H: {Math.Round(this.Frame.Height):0}";

    private double MinW => this.Canvas.Width * MinFraction;

    private double MinH => this.Canvas.Height * MinFraction;

    /// Drag the whole frame; clamped inside the canvas; size unchanged.
    public RectD Move(RectD start, double dx, double dy)
    {
        var w = start.Width;
        var h = start.Height;
        // Math.Max(0, …) keeps the clamp range valid when the frame is larger than the canvas;
        // Math.Clamp throws if min exceeds max. Such a frame pins to 0.
        var x = Math.Clamp(start.X + dx, 0, Math.Max(0, this.Canvas.Width - w));
        var y = Math.Clamp(start.Y + dy, 0, Math.Max(0, this.Canvas.Height - h));
        return this.Frame = new RectD(x, y, w, h);
    }

    /// Corner handle: the opposite corner stays pinned. <paramref name="keepAspect"/> locks
    /// to the grabbed corner's dragged extents at the start aspect, dominant axis, shrunk
    /// (on both axes now) if the canvas runs out.
    public RectD ResizeCorner(RectD start, Corner corner, double dx, double dy, bool keepAspect)
    {
        var left = corner == Corner.TopLeft || corner == Corner.BottomLeft;
        var top = corner == Corner.TopLeft || corner == Corner.TopRight;
        var anchorX = left ? start.X + start.Width : start.X;
        var anchorY = top ? start.Y + start.Height : start.Y;
        var draggedX = left ? start.X + dx : start.X + start.Width + dx;
        var draggedY = top ? start.Y + dy : start.Y + start.Height + dy;
        // The grabbed corner can't leave the canvas, even mid-drag.
        draggedX = Math.Clamp(draggedX, 0, this.Canvas.Width);
        draggedY = Math.Clamp(draggedY, 0, this.Canvas.Height);

        // The size is the distance to the pinned corner. Dragging past the anchor therefore
        // shrinks toward the minimum rather than flipping the frame to the other side.
        var w = Math.Max(this.MinW, Math.Abs(draggedX - anchorX));
        var h = Math.Max(this.MinH, Math.Abs(draggedY - anchorY));
        if (keepAspect && start.Width > 0 && start.Height > 0)
        {
            var aspect = start.Width / start.Height;
            var roomX = left ? anchorX : this.Canvas.Width - anchorX;
            var roomY = top ? anchorY : this.Canvas.Height - anchorY;
            // The axis dragged proportionally further wins. For example, a 400×300 start dragged
            // to 600×300 gives scale 1.5, so the frame becomes 600×450.
            var scale = Math.Max(w / start.Width, h / start.Height);
            w = start.Width * scale;
            h = w / aspect;
            // Each room check shrinks both axes together so the aspect survives. The height check
            // runs second and can undo a width that just fit.
            if (w > roomX) { w = roomX; h = w / aspect; }
            if (h > roomY) { h = roomY; w = h * aspect; }
        }

        // floating-point dust past the room must not break the frame outside the canvas
        w = Math.Min(w, left ? anchorX : this.Canvas.Width - anchorX);
        h = Math.Min(h, top ? anchorY : this.Canvas.Height - anchorY);

        // Left and top corners grow away from the anchor, so the origin is the anchor minus the
        // size.
        var x = left ? anchorX - w : anchorX;
        var y = top ? anchorY - h : anchorY;
        return this.Frame = new RectD(x, y, w, h);
    }

    /// Edge handle: the opposite edge stays pinned and the aspect is free. <paramref name="edge"/>
    /// is the edge that moves.
    public RectD ResizeEdge(RectD start, Edge edge, double dx, double dy)
    {
        var x = start.X;
        var y = start.Y;
        var w = start.Width;
        var h = start.Height;
        switch (edge)
        {
            case Edge.Left:
                var left = Math.Clamp(start.X + dx, 0, start.X + start.Width - this.MinW);
                w = start.X + start.Width - left;
                x = left;
                break;
            case Edge.Right:
                w = Math.Clamp(start.Width + dx, this.MinW, this.Canvas.Width - start.X);
                break;
            case Edge.Top:
                var top = Math.Clamp(start.Y + dy, 0, start.Y + start.Height - this.MinH);
                h = start.Y + start.Height - top;
                y = top;
                break;
            default:
                h = Math.Clamp(start.Height + dy, this.MinH, this.Canvas.Height - start.Y);
                break;
        }

        return this.Frame = new RectD(x, y, w, h);
    }

    /// Crop mode: enlarge or shrink the handle's own edge, clamped so the crop can't collapse;
    /// the frame follows so the kept picture's scale never changes. Returns the result.
    public (RectD? Crop, RectD Frame) ResizeCrop(RectD? startCrop, RectD frame, Edge edge, double dx, double dy)
    {
        var kept = startCrop ?? new RectD(0, 0, 1, 1);

        // Canvas units per unit of media. A zero-size crop falls back to the frame size, as if the
        // crop spanned the whole media.
        var scaleX = kept.Width > 0 ? frame.Width / kept.Width : frame.Width;
        var scaleY = kept.Height > 0 ? frame.Height / kept.Height : frame.Height;
        var ox = kept.X;
        var oy = kept.Y;
        var ow = kept.Width;
        var oh = kept.Height;

        switch (edge)
        {
            case Edge.Left:
                // A pixel drag becomes a media fraction. For example, a frame 800 wide showing
                // half the media has scaleX 1600, so dx 160 moves the edge by 0.1.
                var left = Math.Clamp(kept.X + dx / scaleX, MinCropOrigin, Math.Min(MaxCropOrigin, kept.X + kept.Width - MinCropSize));
                ow = kept.X + kept.Width - left;
                ox = left;
                break;
            case Edge.Right:
                // The right edge can't pass the media's right side at 1.
                ow = Math.Clamp(kept.Width + dx / scaleX, MinCropSize, 1 - kept.X);
                break;
            case Edge.Top:
                var top = Math.Clamp(kept.Y + dy / scaleY, MinCropOrigin, Math.Min(MaxCropOrigin, kept.Y + kept.Height - MinCropSize));
                oh = kept.Y + kept.Height - top;
                oy = top;
                break;
            default:
                oh = Math.Clamp(kept.Height + dy / scaleY, MinCropSize, 1 - kept.Y);
                break;
        }

        var crop = new RectD(ox, oy, ow, oh);
        // The frame shifts by the crop's shift and resizes with the crop, both at the unchanged
        // scale. The visible picture stays where it was on the canvas.
        var newFrame = new RectD(
            frame.X + (ox - kept.X) * scaleX,
            frame.Y + (oy - kept.Y) * scaleY,
            ow * scaleX,
            oh * scaleY);
        // A crop back at the full media is stored as null, within 1e-9, so floating-point dust
        // doesn't keep a no-op crop.
        this.Crop = IsFull(crop) ? null : crop;
        this.Frame = newFrame;
        return (this.Crop, newFrame);
    }

    private static bool IsFull(RectD r) =>
        Math.Abs(r.X) < 1e-9 && Math.Abs(r.Y) < 1e-9 && Math.Abs(r.Width - 1) < 1e-9 && Math.Abs(r.Height - 1) < 1e-9;
}
