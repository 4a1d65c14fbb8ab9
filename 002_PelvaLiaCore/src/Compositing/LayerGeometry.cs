namespace PelvaLia.Core.Compositing;

/// <summary>CPU companion to <c>layer_uv</c> in the GPU sources — used by hit tests and motion prediction.</summary>
public static class LayerGeometry
{
    /// <summary>Content size after fitting (width, height) into a box. Returns 0 for invalid input.</summary>
    public static (double Width, double Height) FitSize(double contentW, double contentH, double boxW, double boxH, bool fill)
    {
        // Only the content size is checked; a zero or negative box passes through and scales the
        // content to zero or below.
        if (contentW <= 0 || contentH <= 0) return (0, 0);
        var kx = boxW / contentW;
        var ky = boxH / contentH;
        // Fill takes the larger factor so the content covers the box and overflows one axis; fit
        // takes the smaller one so it sits inside. 1920×1080 into 1000×1000 gives 1000×562.5
        // fitted, 1777.8×1000 filled.
        var k = fill ? Math.Max(kx, ky) : Math.Min(kx, ky);
        return (contentW * k, contentH * k);
    }

    /// <summary>Normalised (u,v) of a frame-local point under the layer's fit mode. The GPU resolver uses the same math.</summary>
    public static (double U, double V) FitUv(FitMode mode, double lx, double ly, double w, double h, double contentW, double contentH)
    {
        // Stretch maps the frame straight onto 0‒1. An unknown content size takes the same path.
        if (mode == FitMode.Stretch || contentW <= 0 || contentH <= 0) return (lx / w, ly / h);
        var (fw, fh) = FitSize(contentW, contentH, w, h, mode == FitMode.Fill);
        // The frame centre always lands on 0.5. Under fit, values outside 0‒1 mark the bars around
        // the picture.
        return (0.5 + (lx - w / 2) / fw, 0.5 + (ly - h / 2) / fh);
    }

    /// <summary>The smallest centred scale at which a rolled viewport still shows no empty corner.</summary>
    public static double CoverScale(double degrees, double width, double height)
    {
        var angle = Math.Abs(degrees) * Math.PI / 180;
        var ratio = width >= height ? width / height : height / width;
        // At 0° this is 1. At 10° on 16:9 it is 0.985 + 1.778 × 0.174 ≈ 1.29. Only the size of the
        // angle matters.
        return Math.Cos(angle) + ratio * Math.Sin(angle);
    }

    /// <summary>True when the camera's orientation and the broadcast's orientation disagree. Without an
    /// explicit camera orientation, the video's own dimensions decide.</summary>
    public static bool NeedsLetterbox(double videoWidth, double videoHeight, bool? cameraIsLandscape, bool broadcastIsLandscape)
    {
        // Without an explicit orientation, a square video counts as portrait because the
        // comparison is strict.
        var cameraIsLandscape_ = cameraIsLandscape ?? videoWidth > videoHeight;
        return cameraIsLandscape_ != broadcastIsLandscape;
    }

    /// <summary>Build the per-layer shader parameters from the resolved render list. CPU companion,
    /// kept in this geometry for hit tests, motion prediction and the inspector.
    /// <paramref name="srcW"/> and <paramref name="srcH"/> are the source's pixel dimensions; the crop's
    /// pixel size is derived from them.</summary>
    public static LayerShaderParams Build(RenderList list, RenderLayer layer, double srcW, double srcH)
    {
        var ownSize = layer.Frame;
        var m = layer.Modifiers;

        // Canvas-local → picture space: the inverse of the live capture rect. Identity outside In Picture.
        var toPicture = Mat3.Identity;
        var pictureRect = layer.InPicture ? list.PictureRect : null;
        if (pictureRect is { Width: > 0, Height: > 0 })
        {
            var pr = pictureRect.Value;
            // Stretches the capture rect over the whole canvas. On a 1920-wide canvas with a rect
            // at X 480, width 960, canvas x 480 maps to 0 and 1440 maps to 1920.
            toPicture = Mat3.Scale(list.CanvasWidth / pr.Width, list.CanvasHeight / pr.Height) * Mat3.Translate(-pr.X, -pr.Y);
        }

        // Paint chain: pivot = centre + offset, then rotate, scale, taken to local coordinates.
        var pivot = new PointD(ownSize.MidX, ownSize.MidY);
        // Read right to left: move the pivot to the origin, scale, rotate, then move back with the
        // offset added.
        var transform = Mat3.Translate(pivot.X + m.OffsetX, pivot.Y + m.OffsetY)
                        * Mat3.Rotate(m.RotationDegrees * Math.PI / 180)
                        * Mat3.Scale(m.Scale, m.Scale)
                        * Mat3.Translate(-pivot.X, -pivot.Y);
        var transformInverse = transform.Inverse();

        var perspective = layer.Perspective is { IsIdentity: false } p ? Homography.ForLayer(p, ownSize.Width, ownSize.Height) : Mat3.Identity;
        var perspectiveInverse = perspective.Inverse();

        // A singular paint or perspective matrix, such as scale 0, or an empty frame makes the
        // layer invalid; Map then reports every point as outside.
        var valid = transformInverse.HasValue && perspectiveInverse.HasValue && ownSize.Width > 0 && ownSize.Height > 0;
        var canvasToLayer = valid
            ? perspectiveInverse!.Value * Mat3.Translate(-ownSize.X, -ownSize.Y) * transformInverse!.Value * toPicture
            : Mat3.Identity;

        // No crop means the whole source.
        var crop = layer.Crop ?? new RectD(0, 0, 1, 1);

        // Roll: the same counter-rotation and cover-scale the CPU overlay applies — one figure.
        var rollCos = 1.0;
        var rollSin = 0.0;
        var rollInv = 1.0;
        // CoverScale divides by the frame's sides, so an empty frame keeps the neutral roll.
        if (layer.RollDegrees != 0 && ownSize.Width > 0 && ownSize.Height > 0)
        {
            var countering = -layer.RollDegrees * Math.PI / 180;
            rollCos = Math.Cos(countering);
            rollSin = Math.Sin(countering);
            // The inverse shrinks sample offsets toward the centre, zooming in just enough that
            // the turned layer fills every corner.
            rollInv = 1 / CoverScale(layer.RollDegrees, ownSize.Width, ownSize.Height);
        }

        return new LayerShaderParams {
            CanvasToFrame = canvasToLayer,
            FrameWidth = ownSize.Width,
            FrameHeight = ownSize.Height,
            RollCos = rollCos,
            RollSin = rollSin,
            RollInverseScale = rollInv,
            Crop = crop,
            CropPixelWidth = crop.Width * srcW,
            CropPixelHeight = crop.Height * srcH,
            Fit = layer.Fit,
            Letterbox = layer.Letterbox,
            Valid = valid
        };
    }
}
