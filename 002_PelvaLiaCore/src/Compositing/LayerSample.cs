namespace PelvaLia.Core.Compositing;

/// <summary>Where an output pixel came from: its region, its layer UV, and its normalised position inside
/// the layer's own frame. Mirrors layer_sample() in composite.metal / overlay_content.comp.</summary>
public readonly record struct LayerSample(ContentRegion Region, double U, double V, double FrameU, double FrameV);

/// <summary>Per-layer shader parameters — the GPU's mirror of PelvaLia.Core.Compositing.LayerGeometry.
/// Every field is laid out for direct upload as a CPU-built uniform buffer.</summary>
public sealed class LayerShaderParams
{
    public required Mat3 CanvasToFrame { get; init; }
    public double FrameWidth { get; init; }
    public double FrameHeight { get; init; }
    public double RollCos { get; init; } = 1;
    public double RollSin { get; init; }
    public double RollInverseScale { get; init; } = 1;
    public RectD Crop { get; init; } = new(0, 0, 1, 1);
    public double CropPixelWidth { get; init; }
    public double CropPixelHeight { get; init; }
    public FitMode Fit { get; init; }
    public LetterboxStyle Letterbox { get; init; }
    public bool Valid { get; init; } = true;

    public LayerSample Map(PointD canvasPoint)
    {
        var frame = CanvasToFrame.Apply(canvasPoint);
        // A perspective divide can yield infinities or NaN. The frame bounds are half-open, so x
        // equal to FrameWidth is outside.
        if (!Valid || !double.IsFinite(frame.X) || !double.IsFinite(frame.Y) || frame.X < 0 || frame.Y < 0 ||
            frame.X >= FrameWidth || frame.Y >= FrameHeight)
            return new LayerSample(ContentRegion.Outside, 0, 0, 0, 0);

        // FrameU/FrameV are taken before the roll, so they give the fixed viewport position.
        double u = frame.X / FrameWidth, v = frame.Y / FrameHeight;
        // Roll first: the viewport is the fixed rectangle; the layer behind it is turned.
        var cx = FrameWidth / 2; var cy = FrameHeight / 2;
        var dx = frame.X - cx; var dy = frame.Y - cy;
        // Turns the offset from the centre by the counter-roll, then scales it by the inverse
        // cover scale so no sample leaves the frame's corners.
        var lx = cx + (dx * RollCos - dy * RollSin) * RollInverseScale;
        var ly = cy + (dx * RollSin + dy * RollCos) * RollInverseScale;
        // The crop's pixel size is the content size, so fitting keeps the crop's aspect rather
        // than the source's.
        var (fu, fv) = LayerGeometry.FitUv(Fit, lx, ly, FrameWidth, FrameHeight, CropPixelWidth, CropPixelHeight);
        var outside = fu < 0 || fu > 1 || fv < 0 || fv > 1;
        // Center repeats the edge texels beyond the picture, so it never reports Background.
        if (outside && Fit == FitMode.Center) { fu = Math.Clamp(fu, 0, 1); fv = Math.Clamp(fv, 0, 1); outside = false; }
        // Frame UV is placed inside the crop window of the source.
        return new LayerSample(outside ? ContentRegion.Bar : ContentRegion.Content,
            Crop.X + fu * Crop.Width, Crop.Y + fv * Crop.Height, u, v);
    }
}
