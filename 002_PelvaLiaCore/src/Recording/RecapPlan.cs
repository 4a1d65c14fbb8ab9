namespace PelvaLia.Core.Recording;

/// <summary>
/// The pure bookkeeping behind a recording recap: which regions of the source to cut out, padded
/// with a little context either side of a line, and merged wherever those regions touch.
///
/// Pure so it can be tested without a stream — padding can push a region past either end of the
/// recording, two lines a second apart should be one continuous take rather than a flash cut
/// between them, and the order has to follow the start times numerically (a moment at 2s before one at 12s).
/// </summary>
public static class RecapPlan
{
    /// <summary>How much of the source to keep either side of a line, and so how busy the clip
    /// feels — long enough to see what is happening, short enough to believe it is a recap.</summary>
    public const double DefaultHandleSeconds = 0.6;

    /// <summary>One region to cut: <paramref name="Start"/> and <paramref name="Duration"/> in
    /// seconds on the source timeline, plus the line that makes the region worth keeping.</summary>
    public sealed record Clip(double Start, double Duration, string Text)
    {
        public double End => Start + Duration;
    }

    /// <summary>
    /// Merges moments into padded clips sorted by start, joining any whose padded regions touch
    /// or overlap — two lines a beat apart are one continuous take, not a flash cut between them.
    /// <paramref name="handleSeconds"/> clamps to non-negative; regions outside
    /// <c>[0, sourceDuration]</c> get clamped too, and regions left empty after clamping are dropped.
    /// </summary>
    public static IReadOnlyList<Clip> Clips(
        IReadOnlyList<RecordingRecap.Moment> moments,
        double sourceDuration,
        double handleSeconds = DefaultHandleSeconds)
    {
        if (sourceDuration <= 0)
        {
            return [];
        }

        var handle = Math.Max(0, handleSeconds);
        var padded = moments
            .Select(m =>
            {
                var start = Math.Max(0, m.Start - handle);
                // Max(End, Start) treats an End before Start as a zero-length point before
                // padding. Example: a moment at 0.3–2.0 with a 0.6 handle becomes 0–2.6.
                var end = Math.Min(sourceDuration, Math.Max(m.End, m.Start) + handle);
                return new Clip(start, end - start, m.Text);
            })
            .Where(c => c.Duration > 0)
            .OrderBy(c => c.Start)
            .ToList();
        // A moment starting past sourceDuration leaves a negative span and is filtered out, so
        // this can be empty even when moments were given.
        if (padded.Count == 0)
        {
            return [];
        }

        var merged = new List<Clip> { padded[0] };
        // Clips are sorted by start, so each one only needs checking against the last merged clip.
        foreach (var next in padded.Skip(1))
        {
            var last = merged[^1];
            // Touching edges merge too: 1.0–2.6 followed by 2.6–4.0 becomes one 1.0–4.0 clip.
            if (next.Start <= last.End)
            {
                // Max because next may sit wholly inside last.
                var end = Math.Max(last.End, next.End);
                var text = last.Text;
                // Empty text and a repeat of the current text are not appended. The check is
                // against the joined text so far.
                if (next.Text.Length > 0 && next.Text != last.Text)
                {
                    text = last.Text.Length == 0 ? next.Text : last.Text + " " + next.Text;
                }

                merged[^1] = new Clip(last.Start, end - last.Start, text);
            }
            else
            {
                merged.Add(next);
            }
        }

        return merged;
    }

    /// <summary>Total length of a clip sequence — the running time of the finished recap.</summary>
    public static double TotalDuration(IEnumerable<Clip> clips) => clips.Sum(c => c.Duration);

    /// <summary>The recap's file name, built from the recording's own name. Kept here so a pure
    /// test can pin the format without reading a file.</summary>
    public static string FileName(string recordingName) => "Recap-" + recordingName + ".mov";
}
