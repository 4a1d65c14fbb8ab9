/*
 * Models a digital pan-tilt-zoom as a window over the source frame in normalized 0..1 coordinates.
 * The window has a centre and a size, where size 1 is the largest window of the target aspect that
 * fits. MaximumExtent converts a size into a width and height. Clamped keeps the window inside the
 * frame and above a pixel-derived minimum, and Stepped advances it one time step from pan, tilt
 * and zoom rates. CrawlPlan works out a timed move toward where those rates would lead, and
 * RampedProgress with InterpolatedEased or Interpolated turns elapsed time into the windows in
 * between.
 */
using PelvaLia.Core.Compositing;

namespace PelvaLia.Core.Ptz;

public static class VirtualPtzEngine
{
    public const double MinimumShortSidePixels = 1080.0;

    public static bool IsEligible(double width, double height) =>
        Math.Min(width, height) >= MinimumShortSidePixels;

    /// <summary>
    /// Largest normalized width and height for the aspect: aspect 2 gives (1, 0.5) and 0.5 gives
    /// (0.5, 1), while a non-positive aspect falls back to the full square.
    /// </summary>
    public static (double X, double Y) MaximumExtent(double normalizedAspect)
    {
        if (normalizedAspect <= 0) return (1, 1);
        if (normalizedAspect >= 1) return (1, 1 / normalizedAspect);
        return (normalizedAspect, 1);
    }

    public static double MinimumSize(double shortSideFloor, double sourceWidth, double sourceHeight, double normalizedAspect)
    {
        var extent = MaximumExtent(normalizedAspect);
        // Pixels on the short side of a full-size window: 3840x2160 with aspect 1 gives min(3840,
        // 2160) = 2160, so a 1080 floor yields 0.5.
        var shortSide = Math.Min(extent.X * sourceWidth, extent.Y * sourceHeight);
        if (shortSide <= 0 || shortSideFloor <= 0) return 1;
        return Math.Min(1, shortSideFloor / shortSide);
    }

    public static VirtualPtzWindow Clamped(VirtualPtzWindow w, double normalizedAspect, double minimumSize)
    {
        // The floor is the larger of 0.1 and minimumSize, never above 1, and the window's size is
        // raised to it and capped at 1.
        var size = Math.Min(1, Math.Max(Math.Min(1, Math.Max(0.1, minimumSize)), w.Size));
        var extent = MaximumExtent(normalizedAspect);
        var halfX = extent.X * size / 2;
        var halfY = extent.Y * size / 2;
        // Centres stay at least half a window from each edge, so size 0.5 with extent (1, 1) keeps
        // each centre within 0.25..0.75.
        return new VirtualPtzWindow(
            Math.Min(1 - halfX, Math.Max(halfX, w.CenterX)),
            Math.Min(1 - halfY, Math.Max(halfY, w.CenterY)),
            size);
    }

    public static RectD? CropRect(VirtualPtzWindow w, double normalizedAspect)
    {
        // The full window yields no crop; any other window gives a top-left-origin rect in
        // normalized units.
        if (w == VirtualPtzWindow.Full) return null;
        var extent = MaximumExtent(normalizedAspect);
        var width = extent.X * w.Size;
        var height = extent.Y * w.Size;
        return new RectD(w.CenterX - width / 2, w.CenterY - height / 2, width, height);
    }

    public static VirtualPtzWindow Stepped(
        VirtualPtzWindow w, double pan, double tilt, double zoom, double dt,
        double panRate, double zoomRate, double minimumSize, double normalizedAspect)
    {
        // A zero or negative step returns the window unchanged and unclamped.
        if (dt <= 0) return w;
        return Clamped(Travelled(w, pan, tilt, zoom, dt, panRate, zoomRate, normalizedAspect), normalizedAspect, minimumSize);
    }

    private static VirtualPtzWindow Travelled(
        VirtualPtzWindow w, double pan, double tilt, double zoom, double dt,
        double panRate, double zoomRate, double normalizedAspect)
    {
        // Zoom scales size exponentially, so equal time gives equal ratios: zoom 1 with zoomRate
        // ln 2 over 1 s halves it. Pan distance scales with the new size, so a tighter window
        // moves proportionally less across the frame, and positive pan or tilt lowers the centre
        // coordinate.
        var size = w.Size * Math.Exp(-zoom * zoomRate * dt);
        var extent = MaximumExtent(normalizedAspect);
        return new VirtualPtzWindow(
            w.CenterX - pan * panRate * extent.X * size * dt,
            w.CenterY - tilt * panRate * extent.Y * size * dt,
            size);
    }

    public static (VirtualPtzWindow To, double Seconds) CrawlPlan(
        VirtualPtzWindow from, double pan, double tilt, double zoom, double seconds,
        double panRate, double zoomRate, double minimumSize, double normalizedAspect)
    {
        if (seconds <= 0) return (from, 0);
        var target = Travelled(from, pan, tilt, zoom, seconds, panRate, zoomRate, normalizedAspect);
        var clamped = Clamped(target, normalizedAspect, minimumSize);
        // Time is cut to the share of the move the clamp allows on the most limited axis, so the
        // move keeps the requested speed instead of spreading a shorter distance over the full
        // time. For example, an X move of 0.4 clamped to 0.1 over 4 s gives fraction 0.25 and 1 s.
        var fraction = 1.0;

        void Limit(double requested, double achieved)
        {
            // Axes with no requested movement are skipped, which also avoids dividing by zero.
            if (Math.Abs(requested) <= 1e-9) return;
            fraction = Math.Min(fraction, Math.Max(0, Math.Min(1, Math.Abs(achieved) / Math.Abs(requested))));
        }

        // Zoom is compared in log space to match the exponential change in Travelled; the 0.0001
        // floor keeps the logs finite.
        Limit(Math.Log(Math.Max(target.Size, 0.0001)) - Math.Log(Math.Max(from.Size, 0.0001)),
              Math.Log(Math.Max(clamped.Size, 0.0001)) - Math.Log(Math.Max(from.Size, 0.0001)));
        Limit(target.CenterX - from.CenterX, clamped.CenterX - from.CenterX);
        Limit(target.CenterY - from.CenterY, clamped.CenterY - from.CenterY);
        return (clamped, seconds * fraction);
    }

    /// <summary>
    /// Fraction of a plan covered at <paramref name="elapsed"/> seconds, for a path that eases
    /// in and out over <paramref name="ramp"/> seconds at each end: constant speed through the
    /// middle, a quadratic start and a mirrored finish, so velocity is continuous and zero where
    /// the movement begins and ends. <paramref name="ramp"/> is clamped to half the duration so
    /// the two ramps never overlap; zero gives a straight line. Monotonic, runs 0 to 1.
    /// </summary>
    public static double RampedProgress(double elapsed, double duration, double ramp)
    {
        if (duration <= 0) return 1;

        var t = Math.Min(duration, Math.Max(0, elapsed));
        var r = Math.Min(duration / 2, Math.Max(0, ramp));
        if (r <= 0) return t / duration;

        // Speed is 1/(duration - r) between the ramps: integrate a linear build-up for `r`,
        // hold, then a mirrored wind-down.
        var v = 1 / (duration - r);
        // With duration 4 and ramp 1, v = 1/3: t = 1 gives 1/6, t = 2 gives 0.5, t = 3 gives 5/6
        // and t = 4 gives 1.
        if (t < r) return v * t * t / (2 * r);
        if (t <= duration - r) return (v * r / 2) + v * (t - r);
        var remaining = duration - t;
        return 1 - (v * remaining * remaining / (2 * r));
    }

    public static VirtualPtzWindow Interpolated(VirtualPtzWindow from, VirtualPtzWindow to, double progress)
    {
        var clamped = Math.Min(1, Math.Max(0, progress));
        // Smoothstep 3p² − 2p³: progress 0.25 becomes 0.15625, and 0.5 stays 0.5.
        return InterpolatedEased(from, to, clamped * clamped * (3 - (2 * clamped)));
    }

    /// <summary>
    /// Pan and zoom between two windows by an already-eased amount.
    /// </summary>
    public static VirtualPtzWindow InterpolatedEased(VirtualPtzWindow from, VirtualPtzWindow to, double eased)
    {
        var p = Math.Min(1, Math.Max(0, eased));
        // Returning the target itself at the end means exp/log rounding cannot leave the final
        // window slightly off.
        if (p >= 1) return to;
        var fromSize = Math.Max(from.Size, 0.0001);
        var toSize = Math.Max(to.Size, 0.0001);
        // Size is interpolated geometrically so the zoom looks uniform: sizes 1 and 0.25 at p =
        // 0.5 give 0.5, not 0.625.
        return new VirtualPtzWindow(
            from.CenterX + (to.CenterX - from.CenterX) * p,
            from.CenterY + (to.CenterY - from.CenterY) * p,
            Math.Exp(Math.Log(fromSize) + ((Math.Log(toSize) - Math.Log(fromSize)) * p)));
    }
}
