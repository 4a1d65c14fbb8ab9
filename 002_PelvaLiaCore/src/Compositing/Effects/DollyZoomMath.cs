using PelvaLia.Core.Models;

namespace PelvaLia.Core.Compositing.Effects;

/// <summary>
/// The mirror-zoom dolly effect, over the project's own geometry. Everything
/// here is pure: marker times, the recorded head-zoom channel, and the source
/// rectangle for one playback moment.
/// </summary>
public static class DollyZoomMath
{
    /// <summary>How strongly the background is compensated, in "x" (§12.4).</summary>
    public const double DefaultStrength = 1.6;
    public const double MinStrength = 1.2;
    public const double MaxStrength = 3.0;

    /// <summary>Changes below this are noise, not a zoom; recording writes 0.</summary>
    public const double HeadZoomDeadBand = 0.03;

    /// <summary>Log-units per second of playback, at the channel's cap.</summary>
    public const double HeadZoomGain = 3.0;

    /// <summary>The channel's cap, in log-units per second, either direction.</summary>
    public const double HeadZoomMaxSpeed = 0.8;

    /// <summary>
    /// The share of head motion that enlarges or shrinks the subject.
    /// Measured: pushing in changes the distance to the camera, so the taller
    /// the head gets, the slower it is closing. Growing the subject by the full
    /// <c>H0/H</c> over-corrects and the track slows to a standstill exactly
    /// where the dolly condition <c>(h * z^k) * H = const</c> says it should not;
    /// growing it by this fraction holds the closing rate — and with it the
    /// background scale — constant.
    /// </summary>
    public const double LensCorrectionShare = 0.6;

    /// <summary>
    /// The background's scale at a progress point: 1 at the anchor and
    /// <c>strength</c> at the heaviest one, moving in log-space so the two
    /// directions are the exact inverse of one another. Push-out-only clips
    /// go the whole way to <paramref name="floor"/>, moving the subject with
    /// the exact reciprocal so it stays recording-true again at the end.
    /// </summary>
    public static double BackgroundScale(double progress, bool rushIn, double strength, double floor)
    {
        // Out-of-range strengths are clamped into [1.2, 3.0] rather than rejected.
        var s = Math.Min(MaxStrength, Math.Max(MinStrength, strength));
        // A rush-in heads for s; a rush-out heads for the floor limited to [1/s, 1], so s = 2 with
        // floor 0.3 stops at 0.5.
        var log = Math.Log(rushIn ? s : Math.Max(1 / s, Math.Min(1, floor)));
        // Interpolating the log makes the scale geometric: at progress 0.5 with s = 1.6 it is
        // sqrt(1.6), about 1.265.
        return Math.Exp(log * Math.Min(1, Math.Max(0, progress)));
    }

    /// <summary>
    /// Head-zoom speed for a head height against the last moving value — the
    /// same channel and cap as <see cref="HeadZoom"/>'s tick, so a project that
    /// records it this way plays back exactly as Live Record would. 0 inside
    /// the dead-band, and for an empty frame.
    /// </summary>
    public static float HeadZoomSpeed(double startHeight, double height)
    {
        // A zero or negative height means no face, and it also keeps the log below away from zero
        // and negative ratios.
        if (startHeight <= 0 || height <= 0) return 0;
        // Positive when the head has shrunk below its start height, and negative when it has
        // grown.
        var log = Math.Log(startHeight / height);
        // The dead-band is ln(1.03), about 0.0296, so height changes within 3% give no speed.
        if (Math.Abs(log) <= Math.Log(1 + HeadZoomDeadBand)) return 0;
        // With gain 3 the cap of 0.8 is reached at a log of about 0.267, a height change of
        // roughly 30%.
        return (float)Math.Clamp(log * HeadZoomGain, -HeadZoomMaxSpeed, HeadZoomMaxSpeed);
    }

    /// <summary>
    /// The background's lens factor at one progress point — geometric between
    /// the anchor and its heaviest end, like the body it rides under. 0 stays
    /// 0 (an edit that never rode compensates nothing); without a head curve
    /// there is no safe division, so it comes back unchanged.
    /// </summary>
    public static double LensFactor(double current, double startHeight, double height)
    {
        // The negated comparisons also catch NaN, which returns current unchanged.
        if (!(current > 0) || !(startHeight > 0) || !(height > 0)) return current;
        // A head that doubles from 0.2 to 0.4 multiplies the factor by 0.5^0.6, about 0.66.
        return current * Math.Pow(startHeight / height, LensCorrectionShare);
    }

    /// <summary>
    /// The middle value of the heights measured during the clip — the "start
    /// height" the whole effect is anchored on (§12.5). Null when nothing was
    /// tracked.
    /// </summary>
    public static double? Median(IReadOnlyList<double> values)
    {
        if (values.Count == 0) return null;
        // Sorts a copy, so the caller's list is left in its order; an even count averages the
        // middle two, so {1, 2, 3, 4} gives 2.5.
        var sorted = values.OrderBy(v => v).ToList();
        var mid = sorted.Count / 2;
        return sorted.Count % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2;
    }

    /// <summary>
    /// Whether there is enough background around <paramref name="anchor"/> for
    /// the clip to read as a move rather than a flat scale of one picture. The
    /// check is about room for the rush-out at its heaviest strength, not just
    /// the rest framing — a head that fills the whole frame has nowhere to go
    /// and shows as a plain zoom during the animated pull-out (§12.5).
    /// </summary>
    public static bool HasRoomToStretch((double X, double Y) anchor, RectD visible, double strength)
    {
        var at = MinimumBackgroundScale(anchor, visible);
        // The rush-out needs at least a quarter of the log of strength: at 1.6 that is about
        // 0.118, so the minimum scale must be at most about 0.889.
        var needed = Math.Log(Math.Min(MaxStrength, Math.Max(MinStrength, strength))) * 0.25;
        // The 0.0001 floor avoids dividing by zero when the visible area has collapsed onto the
        // anchor.
        return Math.Log(1 / Math.Max(at, 0.0001)) >= needed;
    }

    /// <summary>
    /// The smallest background scale at which the visible area still fits on
    /// the source picture — the constraint that bounds a rush-out by the
    /// framing around the anchor rather than by a fixed number. 1 means the
    /// anchor already touches an edge and there is no room to move at all.
    /// </summary>
    public static double MinimumBackgroundScale((double X, double Y) anchor, RectD visible)
    {
        double scale = 0;
        // Each side gives the scale about the anchor at which that visible edge meets the
        // picture's edge. An anchor already on that edge is skipped to avoid dividing by zero.
        // With anchor 0.5 and visible MinX 0.3 it gives 0.4.
        if (anchor.X > 0) scale = Math.Max(scale, (anchor.X - visible.MinX) / anchor.X);
        if (anchor.X < 1) scale = Math.Max(scale, (visible.MaxX - anchor.X) / (1 - anchor.X));
        if (anchor.Y > 0) scale = Math.Max(scale, (anchor.Y - visible.MinY) / anchor.Y);
        if (anchor.Y < 1) scale = Math.Max(scale, (visible.MaxY - anchor.Y) / (1 - anchor.Y));
        // The tightest side wins, and the result is kept in [0, 1].
        return Math.Min(1, Math.Max(0, scale));
    }
}
