using PelvaLia.Core.Models;

namespace PelvaLia.Core.Overlays;

/// <summary>
/// Which pass a video overlay is on, turned into media positions and dissolve weights.
/// </summary>
/// <remarks>
/// Pure state, sitting next to <see cref="TickerVisibilityState"/>, so the counting and the
/// weights can be tested without a media player.
/// </remarks>
public sealed class VideoPlaybackPlan
{
    private int? _target;

    /// <summary>
    /// Starts a plan whose target is the play count of <paramref name="mode"/>.
    /// </summary>
    public VideoPlaybackPlan(VideoLoopMode mode)
    {
        _target = VideoLoopModeInfo.PlayCount(mode);
    }

    /// <summary>End-of-source events counted against the target.</summary>
    public int Completed { get; private set; }

    /// <summary>Null means repeat without end.</summary>
    public int? Target => _target;

    /// <summary>
    /// Re-reads the target from a new loop mode.
    /// </summary>
    public void ApplyLoopMode(VideoLoopMode mode) => _target = VideoLoopModeInfo.PlayCount(mode);

    /// <summary>
    /// Count one end of a pass and report whether there is another to start.
    /// </summary>
    public bool EndOfPass()
    {
        // Completed is kept when ApplyLoopMode changes the target, so passes already played count
        // toward the new one.
        Completed++;
        // With a target of 3, the first two ends return true and the third returns false.
        return _target == null || (Completed < _target.Value);
    }

    /// <summary>
    /// True once a finite target has been reached.
    /// </summary>
    public bool IsFinished => _target != null && Completed >= _target.Value;

    /// <summary>New build, fresh count.</summary>
    public void Reset() => Completed = 0;

    /// <summary>
    /// The crossfade length, never negative and at most half the duration.
    /// </summary>
    public static double EffectiveFade(double crossfade, double duration) =>
        Math.Min(Math.Max(0, crossfade), Math.Max(0, duration) / 2);

    /// <summary>
    /// Where a given pass begins on the timeline, each pass overlapping the previous one by the fade.
    /// </summary>
    public static double PassOffset(int pass, double duration, double fade) =>
        pass * (duration - fade);

    /// <summary>
    /// What a sample at a pass's own position is worth on the timeline.
    /// </summary>
    public static double TimelineTime(int pass, double sampleTime, double duration, double fade) =>
        PassOffset(pass, duration, fade) + sampleTime;

    /// <summary>
    /// The outgoing pass's weight into the incoming — zero for all but the end of a pass that
    /// has a successor, and zero whenever the fade is off.
    /// </summary>
    public static double NextPassWeight(double passTime, double duration, double fade,
        bool hasNextPass)
    {
        // This guard also keeps the division below from ever running with a zero fade.
        if (!hasNextPass || fade <= 0)
            return 0;

        // (t − (d − fade)) / fade reaches 1 exactly at the end of the pass.
        return Math.Clamp((passTime - (duration - fade)) / fade, 0, 1);
    }

    /// <summary>
    /// The incoming pass's own position while it is being faded over.
    /// </summary>
    /// <returns>
    /// Negative before the fade begins.
    /// </returns>
    public static double NextPassTime(double passTime, double duration, double fade) =>
        passTime - (duration - fade);

    /// <summary>
    /// Blend two equal-length BGRA frames — 0 is all <paramref name="from"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Integer arithmetic, so the same answer every time: a dissolve recomputed in floating
    /// point would differ by rounding and no pixel test could be exact about it.
    /// </para>
    /// <para>
    /// Every byte is blended, the alpha included.
    /// </para>
    /// </remarks>
    public static void Dissolve(
        ReadOnlySpan<byte> from, ReadOnlySpan<byte> to, Span<byte> dest, double weight)
    {
        // The weight is scaled to 0..256 rather than 0..255, so a weight of 1 reproduces `to`
        // exactly. For example, 0.5 gives 128.
        var amount = (int)Math.Round(Math.Clamp(weight, 0, 1) * 256);
        // Only the shortest span's length is blended. Bytes of dest beyond it are left untouched.
        var n = Math.Min(Math.Min(from.Length, to.Length), dest.Length);

        // Adding 128 rounds to nearest before the shift. With from 200, to 100 and amount 128, the
        // result is (25600 + 12800 + 128) >> 8 = 150. The largest possible sum, 255·256 + 128,
        // still shifts down to 255, so the cast to byte never wraps.
        for (var i = 0; i < n; i++)
            dest[i] = (byte)((from[i] * (256 - amount) + to[i] * amount + 128) >> 8);
    }
}
