using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Compositing;

namespace PelvaLia.Core.Vision;

public sealed class FaceGeometrySettings
{
    /// <summary>Nose depth as a fraction of the eye distance, used as the yaw divisor.</summary>
    public double NoseDepthRatio { get; set; } = 0.6;

    /// <summary>YuNet's own per-face score; below this the row is discarded outright.</summary>
    public double MinScore { get; set; } = 0.6;
}

/// <summary>Converts a YuNet face row (15 floats: x, y, w, h, five landmarks as x/y pairs,
/// score last) into a FaceObservation in normalized image coordinates.
///
/// Landmark order used here: row[4..5] and row[6..7] are the two eyes, row[8..9] the nose.
/// Positive roll is the image-Y-down direction; yaw comes from the nose offset along the
/// eye axis.</summary>
public static class FaceGeometry
{
    /// <summary>Required length of one decoded YuNet row.</summary>
    public const int YuNetRowLength = 15;

    /// <summary>Converts one decoded row, or null when the row is too short, the image size
    /// is not positive, its score is below settings.MinScore, the eyes coincide, or the
    /// clamped box is empty. Yaw/roll are radians.</summary>
    public static FaceObservation? FromYuNetRow(
        ReadOnlySpan<float> row, int imageWidth, int imageHeight,
        FaceGeometrySettings? settings = null)
    {
        // Defaults apply per call when no settings are passed.
        var s = settings ?? new FaceGeometrySettings();
        if (row.Length < YuNetRowLength || imageWidth <= 0 || imageHeight <= 0) return null;
        // Index 14 is the detector score, the last field of the row.
        if (row[14] < s.MinScore) return null;

        var (yaw, roll) = YawRoll(row[4], row[5], row[6], row[7], row[8], row[9], s);
        // NaN yaw marks coincident eyes, where no eye axis exists.
        if (double.IsNaN(yaw)) return null;

        // Clamp before computing the extent so an out-of-frame box can't produce a
        // negative width or height.
        var left = Math.Clamp(row[0] / imageWidth, 0f, 1f);
        var top = Math.Clamp(row[1] / imageHeight, 0f, 1f);
        var right = Math.Clamp((row[0] + row[2]) / imageWidth, 0f, 1f);
        var bottom = Math.Clamp((row[1] + row[3]) / imageHeight, 0f, 1f);
        // A box lying wholly outside the frame clamps to zero extent and is dropped here.
        if (right <= left || bottom <= top) return null;

        return new FaceObservation(
            new RectD(left, top, right - left, bottom - top), yaw, roll);
    }

    /// <summary>Head pose from the eye and nose landmarks:
    ///   roll = atan2(right.y - left.y, right.x - left.x)   // image-Y-down
    ///   center = (left + right) / 2
    ///   yaw = asin(clamp(((nose - center) · (right - left)) / eyeDistance
    ///                    / (noseDepthRatio * eyeDistance), -1, 1))
    ///
    /// Both in radians. A degenerate zero eye distance returns NaN yaw.</summary>
    public static (double yaw, double roll) YawRoll(
        double leftEyeX, double leftEyeY, double rightEyeX, double rightEyeY,
        double noseX, double noseY, FaceGeometrySettings? settings = null)
    {
        var s = settings ?? new FaceGeometrySettings();
        double dx = rightEyeX - leftEyeX;
        double dy = rightEyeY - leftEyeY;
        double eyeDistance = Math.Sqrt(dx * dx + dy * dy);
        // The threshold is in the caller's landmark units, pixels for YuNet rows.
        if (eyeDistance < 1e-6) return (double.NaN, 0);

        double roll = Math.Atan2(dy, dx);
        double cx = (leftEyeX + rightEyeX) / 2, cy = (leftEyeY + rightEyeY) / 2;
        // Dot product over eyeDistance is the nose offset along the eye axis; dividing by the
        // assumed nose depth gives the sine of yaw. Example: eyes (0,0) and (10,0), nose (8,5):
        // offset 30 / 10 = 3, depth 0.6 × 10 = 6, so asin(0.5) ≈ 0.524 rad, roll 0.
        double asin = ((noseX - cx) * dx + (noseY - cy) * dy)
                    / eyeDistance / (s.NoseDepthRatio * eyeDistance);
        // Clamping keeps Asin defined, so extreme offsets saturate at ±π/2.
        double yaw = Math.Asin(Math.Clamp(asin, -1.0, 1.0));
        return (yaw, roll);
    }
}
