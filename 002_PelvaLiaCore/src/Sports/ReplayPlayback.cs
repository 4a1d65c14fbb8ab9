namespace PelvaLia.Core.Sports;

/// Pure Instant Replay playback arithmetic, kept free of side effects.
public static class ReplayPlayback
{
    /// Non-negative distance from a two-point mark to the clicked span's end plus seek-back.
    public static double SecondsFromEnd(double endMark, double spanEnd, double beforeEnd)
        => Math.Max(0, spanEnd - endMark) + Math.Max(0, beforeEnd);

    /// Start the saved clip by the same distance from its end. Beginning replays start at zero.
    public static double StartOffset(ReplayWhich which, double clipDuration, double secondsFromEnd)
        => which == ReplayWhich.End && clipDuration > 0
            ? Math.Max(0, clipDuration - Math.Max(0, secondsFromEnd))
            : 0;

    /// Next angle, wrapping continuously and returning null for a one-angle instance.
    public static int? NextAngle(int? index, int count)
        => count > 1 ? ((index ?? -1) + 1) % count : null;

    /// Keep the bounded elapsed portion of the previous track present on a replacement.
    public static double AlignedTime(double time, double fromDuration, double toDuration)
        => Math.Min(Math.Max(0, toDuration - (fromDuration - time)), Math.Max(0, toDuration));

    /// Source-order queue built from the current source and sources played in the player.
    public static List<int> UpcomingAngles(int? current, ISet<int> played, int count, bool angles)
    {
        // A zero or negative count gives an empty queue on both paths.
        if (count <= 0)
        {
            return [];
        }
        if (!angles)
        {
            // Without angles only source 0 is offered, and only before anything is current or
            // played.
            return current is null && played.Count == 0 ? [0] : [];
        }
        // A null current starts the queue at 0. For example, current 1 with count 4 and played {3}
        // gives [2].
        var start = (current ?? -1) + 1;
        // The guard keeps Range's count non-negative, so the last angle as current yields an empty
        // queue.
        return start >= count ? [] : Enumerable.Range(start, count - start).Where(i => !played.Contains(i)).ToList();
    }

    /// Fraction remaining against the replay podium's peak duration.
    public static double RemainingFraction(double remaining, double peak)
        => peak > 0 ? Math.Min(1, Math.Max(0, remaining / peak)) : 0;
}
