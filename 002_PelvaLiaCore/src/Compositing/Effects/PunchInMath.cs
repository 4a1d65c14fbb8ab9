using PelvaLia.Core.Models;

namespace PelvaLia.Core.Compositing.Effects;

/// <summary>
/// The one curve and the one crop formula the punch-in animates over — shared
/// by the export pass (<see cref="CompositionRenderer"/>) and the monitor
/// overlay (<see cref="PelvaLia.App.Editing.EffectPreview"/>) so the two
/// agree at every sample (§12.3).
/// </summary>
public static class PunchInMath
{
    /// <summary>
    /// The animation amount for a playback moment: 0 until the clip starts,
    /// easing in over <paramref name="easeIn"/>, resting at 1 through the hold,
    /// then easing back out. <c>null</c> past the end of the envelope, which is
    /// where the effect hands back to the full frame.
    /// <para/>
    /// <paramref name="releasedAt"/> cuts the hold short — the Click & Zoom mode
    /// (§12.3) plans its envelope once, at click time, for the whole window
    /// ahead; releasing the mouse just ends the hold early, so the two always
    /// sample the same curve from the same start.
    /// </summary>
    public static double? Amount(
        double elapsed, double easeIn, double hold, double easeOut,
        double? releasedAt = null)
    {
        double In(double t)
        {
            // An ease-in of zero or less means the zoom is fully in at once.
            if (easeIn <= 0) return 1;
            var linear = Math.Min(1, t / easeIn);
            // Cubic ease-out: a third of the way in, the amount is already about 0.70.
            return 1 - Math.Pow(1 - linear, 3);
        }

        // Before the start this gives 0 rather than null, so the overlay exists but shows no zoom.
        if (elapsed < 0) return 0;
        var holdEnd = Math.Max(0, easeIn) + Math.Max(0, hold);
        // The release is clamped to [0, holdEnd]: a release after the hold has no effect, and one
        // during the ease-in turns at a partial amount.
        var turnAt = releasedAt is { } released
            ? Math.Min(Math.Max(0, released), holdEnd)
            : holdEnd;
        if (elapsed < turnAt) return In(elapsed);
        // Without an ease-out the effect ends right at the turn.
        if (easeOut <= 0) return null;
        var p = (elapsed - turnAt) / easeOut;
        if (p >= 1) return null;
        var eased = p * p * (3 - 2 * p);
        // The ease-out starts from the amount reached at the turn, so an early release never jumps
        // up to 1 first.
        return In(turnAt) * (1 - eased);
    }

    /// <summary>
    /// The zoom factor for an overlay amount — toward <paramref name="target"/>
    /// at 1, and exactly 1 (a clean clear) at 0.
    /// </summary>
    public static double Zoom(double amount, double target)
        => 1 + (Math.Max(1, target) - 1) * Math.Min(1, Math.Max(0, amount));

    /// <summary>
    /// The crop rectangle, in <paramref name="extent"/> units — one formula for
    /// both the export pass and the overlay. Centred on the subject, clamped
    /// to the frame; at zoom 1 it is the whole extent.
    /// </summary>
    public static RectD CropRect(RectD extent, (double X, double Y) focus, double zoom)
    {
        // A zoom below 1 counts as 1, so the crop never grows past the extent.
        var z = Math.Max(1, zoom);
        var w = extent.Width / z;
        var h = extent.Height / z;
        // For example, with a 1920-wide extent, zoom 2 and focus 0.5, w is 960 and x is 480.
        var x = extent.MinX + focus.X * extent.Width - w / 2;
        var y = extent.MinY + focus.Y * extent.Height - h / 2;
        // Clamp into the frame; at zoom = 1 exactly (w == extent width) the
        // corners collapse to the extent's own.
        x = Math.Min(Math.Max(x, extent.MinX), extent.MaxX - w);
        y = Math.Min(Math.Max(y, extent.MinY), extent.MaxY - h);
        return new RectD(x, y, w, h);
    }

    /// <summary>
    /// Where the camera points, as fractions of the picture with the origin at
    /// the <b>bottom</b> left (the convention the effects controller reads): centred on the
    /// subject, not the frame — a talking head sits low and off-centre. No face
    /// means the middle, a little above centre.
    /// </summary>
    public static (double X, double Y) FocusPoint(RectD? faceBottomLeft)
    {
        // Rejects both a null box and one of zero or negative size.
        if (faceBottomLeft is not { Width: > 0, Height: > 0 } face)
            return (0.5, 0.6);
        // Bottom-left UV of the box: aim at its middle, pulled up a
        // little — a point above the nose reads as centred on the person.
        return (face.MidX, face.MidY + face.Height * 0.3);
    }

    /// <summary>
    /// A tracked face rectangle flipped from the top-left convention into the
    /// bottom-left convention the punch-in works in.
    /// </summary>
    public static RectD ToBottomLeft(RectD topLeft)
        => new(topLeft.X, 1 - topLeft.MaxY, topLeft.Width, topLeft.Height);
}
