using System;

namespace PelvaLia.Core.Compositing.Effects;

/// <summary>
/// The crop a target aspect implies, and how one value becomes the next.
///
/// Pure so the two things that have to be right are provable without a
/// Compositor or a panel: which axis gets cut (a crop on the wrong one
/// is a frame that is the right ratio and the wrong picture), and that no two
/// readers disagree about where the kept region is.
/// </summary>
public static class AspectMath
{
    /// <summary>
    /// The sub-rect of a frame whose shape is <paramref name="frameAspect"/>
    /// that is shaped <paramref name="target"/>, in normalized coordinates
    /// (top-left origin, 0..1).
    ///
    /// Target WIDER than the frame: keep all the width, keep less height.
    /// Target NARROWER: keep all the height, keep less width.
    ///
    /// The rule in one line: a crop only ever REMOVES, and it removes the axis
    /// that is too long. An invalid aspect keeps everything.
    /// </summary>
    public static RectD VisibleRect(double frameAspect, double target)
    {
        // A zero or negative aspect on either side keeps the whole frame.
        if (frameAspect <= 0 || target <= 0) return new RectD(0, 0, 1, 1);
        if (target > frameAspect)
        {
            // A 16:9 frame (about 1.778) cropped to 2.39 keeps about 0.744 of the height, starting
            // about 0.128 down.
            var h = frameAspect / target;
            return new RectD(0, (1 - h) / 2, 1, h);
        }
        // A 16:9 frame cropped to 1.0 keeps 0.5625 of the width, starting about 0.219 in.
        var w = target / frameAspect;
        return new RectD((1 - w) / 2, 0, w, 1);
    }

    /// <summary>
    /// Smoothstep. The animator's rate is in LOG space; this is what turns real
    /// time into that rate's time-scale.
    /// </summary>
    public static double Ease(double t)
    {
        // Clamping means progress outside 0..1 eases to exactly 0 or 1.
        var c = Math.Min(1, Math.Max(0, t));
        return c * c * (3 - 2 * c);
    }
}
