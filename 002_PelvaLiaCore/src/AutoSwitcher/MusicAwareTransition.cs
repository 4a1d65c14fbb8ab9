namespace PelvaLia.Core.AutoSwitcher;

/// <summary>
/// Decides whether a switch wants to wait for a musical boundary or land where it was asked
/// (the music-aware transition).
///
/// Pure logic over an explicit timebase: every number is in the same seconds as the playhead.
/// Obtaining the boundaries — onset detection over the audio — is the host's job,
/// and it is slow enough that it must never run while a decision is being made.
/// </summary>
public static class MusicAwareTransition
{
    /// <summary>
    /// When IsImmediate is true, WaitSeconds and AlignedTo are 0. Reason is null only when the
    /// switch waits.
    /// </summary>
    public readonly record struct Timing(
        bool IsImmediate,
        Reason? Reason,
        double WaitSeconds,
        double AlignedTo
    );

    public enum Reason
    {
        AlreadyAligned,
        NoBoundaryInReach,
        NotAligning,
    }

    public static Timing TimingFor(
        double requestedAt,
        IReadOnlyList<double> boundaries,
        double lookahead,
        double tolerance,
        bool isEnabled = true
    )
    {
        if (!isEnabled)
            return new Timing(true, Core.AutoSwitcher.MusicAwareTransition.Reason.NotAligning, 0, 0);

        // Written as a negation so that a NaN lookahead also falls back to cutting now.
        if (!(lookahead > 0))
            return new Timing(true, Core.AutoSwitcher.MusicAwareTransition.Reason.NoBoundaryInReach, 0, 0);

        // Includes a boundary exactly at requestedAt. The input need not be sorted.
        var candidates = boundaries.Where(b => b >= requestedAt).OrderBy(b => b).ToList();

        // A boundary we missed by less than the tolerance is the beat we are on: aligning
        // means switching now, not stopping a full beat later.
        if (boundaries.Count > 0)
        {
            // Searches boundaries on both sides of the request, and ties keep the first in the
            // list. With tolerance 0.05, a boundary at 9.97 aligns a request at 10.
            var nearest = boundaries[0];
            foreach (var b in boundaries)
            {
                if (Math.Abs(b - requestedAt) < Math.Abs(nearest - requestedAt))
                    nearest = b;
            }
            if (Math.Abs(nearest - requestedAt) <= tolerance)
                return new Timing(true, Core.AutoSwitcher.MusicAwareTransition.Reason.AlreadyAligned, 0, 0);
        }

        // A request at 10 with the next boundary at 10.8 and a lookahead of 0.5 cuts now.
        if (candidates.Count == 0 || candidates[0] - requestedAt > lookahead)
            return new Timing(true, Core.AutoSwitcher.MusicAwareTransition.Reason.NoBoundaryInReach, 0, 0);

        return new Timing(false, null, candidates[0] - requestedAt, candidates[0]);
    }

    /// <summary>
    /// Continue observed onsets out past the end of the analysed window by the median
    /// spacing between them.
    ///
    /// Two things this buys. A switch requested near the end of the lookahead now has
    /// boundaries beyond it to aim at — without this, <see cref="TimingFor"/> quietly falls
    /// back to cutting now. And the pause stops flickering: a beat that is a little late
    /// stops counting as "aligned now" <i>and</i> <i>too far away to wait for</i> at the
    /// same moment.
    /// </summary>
    public static List<double> ProjectedBoundaries(IReadOnlyList<double> onsets, double end)
    {
        var observed = onsets.OrderBy(o => o).ToList();

        // Two onsets are an interval, not a tempo.
        if (observed.Count < 3)
            return observed;

        var spacings = observed
            .Zip(observed.Skip(1), (a, b) => b - a)
            .Where(x => x > 0)
            .OrderBy(x => x)
            .ToList();

        if (spacings.Count == 0)
            return observed;

        // With an even count this takes the upper middle: for spacings 0.5, 0.5, 0.6 and 0.6 it
        // picks 0.6.
        var interval = spacings[spacings.Count / 2];
        var result = new List<double>(observed);
        // Projection starts from the last observed onset. An end at or before it adds nothing, and
        // the loop ends because interval is always positive.
        var next = observed[^1] + interval;

        while (next <= end)
        {
            result.Add(next);
            next += interval;
        }

        return result;
    }
}
