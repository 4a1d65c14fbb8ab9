using PelvaLia.Core.Compositing;

namespace PelvaLia.Media.Compositor;

/// <summary>
/// The per-layer constant buffer of the layer shader (96 floats, 24 float4 rows), built from the
/// Core's <see cref="LayerShaderParams"/> — the same figures <see cref="LayerShaderParams.Map"/>
/// uses on the CPU. Rows: 0 canvas bounds (x, y, w, h); 1 canvas size, frame size; 2–4 canvas→frame
/// matrix rows; 5 roll cos, roll sin, roll inverse scale, opacity; 6 crop (normalised x, y, w, h);
/// 7 crop pixel size, fit mode, letterbox style; 8 source size, rotation, flags; 9 blend mode,
/// green-screen fade level, privacy rect count, 0; 10–13 picture constants; 14–21 up to eight
/// privacy rects as two per row; 22–23 zero.
/// </summary>
public static class LayerConstants
{
    public const int Floats = 96;
    private const int MaxPrivacyRects = 8;

    /// <summary>Flag bits of row 8's w.</summary>
    [Flags]
    public enum LayerFlags
    {
        None = 0,
        ReflectHorizontal = 1,
        ReflectVertical = 2,
        Invert = 4,
        GreenScreen = 8,
        Replacement = 16,
        KeyTransparent = 32,
    }

    /// <summary>The source size once the effects' rotation is applied: a quarter turn swaps the sides.</summary>
    public static (double Width, double Height) EffectedSize(double width, double height, VisualEffectsSpec? fx)
    {
        var turns = (((fx?.Rotation ?? 0) / 90) % 4 + 4) % 4;
        return turns % 2 == 1 ? (height, width) : (width, height);
    }

    /// <summary>The canvas rectangle the layer's frame covers (its four corners mapped back from
    /// frame to canvas space), clipped to the canvas; null when the layer is invalid or falls outside.</summary>
    public static RectD? CanvasBounds(LayerShaderParams geom, double canvasWidth, double canvasHeight)
    {
        if (!geom.Valid || geom.CanvasToFrame.Inverse() is not { } frameToCanvas) return null;
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        foreach (var (x, y) in new[] { (0.0, 0.0), (geom.FrameWidth, 0.0), (0.0, geom.FrameHeight), (geom.FrameWidth, geom.FrameHeight) })
        {
            var p = frameToCanvas.Apply(new PointD(x, y));
            if (!double.IsFinite(p.X) || !double.IsFinite(p.Y)) return new RectD(0, 0, canvasWidth, canvasHeight);
            minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y);
            maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y);
        }
        minX = Math.Max(0, Math.Floor(minX)); minY = Math.Max(0, Math.Floor(minY));
        maxX = Math.Min(canvasWidth, Math.Ceiling(maxX)); maxY = Math.Min(canvasHeight, Math.Ceiling(maxY));
        return maxX > minX && maxY > minY ? new RectD(minX, minY, maxX - minX, maxY - minY) : null;
    }

    /// <summary>Packs the layer's constants; see the class summary for the layout.</summary>
    public static float[] Pack(RenderList list, RenderLayer layer, int sourceWidth, int sourceHeight, bool replacement, RectD bounds)
    {
        var fx = layer.Effects;
        var (fw, fh) = EffectedSize(sourceWidth, sourceHeight, fx);
        var geom = LayerGeometry.Build(list, layer, fw, fh);
        var m = geom.CanvasToFrame;
        var flags = LayerFlags.None;
        if (fx is { ReflectHorizontal: true }) flags |= LayerFlags.ReflectHorizontal;
        if (fx is { ReflectVertical: true }) flags |= LayerFlags.ReflectVertical;
        if (fx is { Invert: true }) flags |= LayerFlags.Invert;
        if (fx is { GreenScreenEnabled: true }) flags |= LayerFlags.GreenScreen;
        if (replacement) flags |= LayerFlags.Replacement;
        if (fx is { GreenScreenTransparent: true }) flags |= LayerFlags.KeyTransparent;
        var privacy = layer.PrivacyRects.Take(MaxPrivacyRects).ToList();

        var c = new float[Floats];
        void Row(int row, double x, double y, double z, double w)
        {
            c[row * 4] = (float)x; c[row * 4 + 1] = (float)y; c[row * 4 + 2] = (float)z; c[row * 4 + 3] = (float)w;
        }
        Row(0, bounds.X, bounds.Y, bounds.Width, bounds.Height);
        Row(1, list.CanvasWidth, list.CanvasHeight, geom.FrameWidth, geom.FrameHeight);
        Row(2, m.M11, m.M12, m.M13, 0);
        Row(3, m.M21, m.M22, m.M23, 0);
        Row(4, m.M31, m.M32, m.M33, 0);
        Row(5, geom.RollCos, geom.RollSin, geom.RollInverseScale, layer.Opacity * layer.Modifiers.Opacity);
        Row(6, geom.Crop.X, geom.Crop.Y, geom.Crop.Width, geom.Crop.Height);
        Row(7, geom.CropPixelWidth, geom.CropPixelHeight, (int)geom.Fit, (int)geom.Letterbox);
        Row(8, sourceWidth, sourceHeight, fx?.Rotation ?? 0, (int)flags);
        Row(9, (int)layer.Blend, fx?.GreenScreenFadeLevel ?? 0, privacy.Count, 0);
        var picture = PictureConstants.Pack(fx);
        Array.Copy(picture, 0, c, 40, Math.Min(picture.Length, 16));
        for (int i = 0; i < privacy.Count; i++)
        {
            var r = privacy[i];
            c[56 + i * 4] = (float)r.X; c[57 + i * 4] = (float)r.Y; c[58 + i * 4] = (float)r.Width; c[59 + i * 4] = (float)r.Height;
        }
        return c;
    }
}
