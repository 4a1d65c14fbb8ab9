namespace PelvaLia.Core.Streaming;

using PelvaLia.Core.Settings;

/// <summary>What the machine should say about the service it just watched.</summary>
public abstract record VenueAdvice
{
    /// <summary>Not enough sessions yet to say anything fair.</summary>
    public sealed record NotEnoughEvidence(int Have, int Need) : VenueAdvice;

    /// <summary>The venue held the chosen size; show nothing.</summary>
    public sealed record Keep(StreamSize Size) : VenueAdvice;

    /// <summary>The venue degraded below the chosen size; start lower.</summary>
    public sealed record Lower(StreamSize To, int SustainedKbps) : VenueAdvice;
}

/// <summary>
/// Looks back at how recent services actually went at this venue and says
/// whether the chosen size held, or whether starting one size lower would keep
/// the picture steady.
/// </summary>
public static class VenueBitrateAdvice
{
    /// <summary>Below this there is no pattern, only weather.</summary>
    public const int MinimumSamples = 3;

    /// <summary>
    /// The share of recent sessions that must have degraded before a lower size
    /// is suggested. Stricter and nothing ever learns; looser and a single
    /// isolated event pulls the level down behind a volunteer's back.
    /// </summary>
    public const double DegradedShareToAdvise = 0.34;

    /// <summary>
    /// Samples are taken as oldest first, so TakeLast keeps the newest. A window of zero or less
    /// still keeps one sample, which is then too few to judge.
    /// </summary>
    public static VenueAdvice Advise(IReadOnlyList<VenueBitrateSample> samples, StreamSize chosen, int window = 6)
    {
        // Only the recent ones. A venue can change providers, and an upload that
        // starved a year ago is no case for a size down today.
        var recent = samples.TakeLast(Math.Max(1, window)).ToList();

        // With the default window of 6 this needs at least 3 of the last 6 sessions.
        if (recent.Count < MinimumSamples)
            return new VenueAdvice.NotEnoughEvidence(recent.Count, MinimumSamples);

        var degraded = recent.Where(s => s.Degraded).ToList();

        // The share threshold sits just above one third. With 6 samples, 2 degraded (0.333) keeps
        // the size and 3 (0.5) advises lower. With 3 samples, one bad session alone never triggers
        // it.
        if (degraded.Count / (double)recent.Count < DegradedShareToAdvise)
            return new VenueAdvice.Keep(chosen);

        // The MEDIAN of what services sustained, not the worst. One session a
        // router reboot ate must not set the level for every Sunday after it.
        int sustained = Median(degraded.Select(s => s.SustainedKbps));

        // No size fits inside what the service held: the floor is the floor.
        var suggested = LargestSizeFitting(sustained);

        // Already at or below it, there is nowhere to go. Never suggest lowering
        // from High to High.
        if (suggested.Rank() >= chosen.Rank())
            return new VenueAdvice.Keep(chosen);

        return new VenueAdvice.Lower(suggested, sustained);
    }

    /// <summary>
    /// The largest size whose VIDEO bitrate fits inside <paramref name="kbps"/>,
    /// or Low when none does.
    /// </summary>
    public static StreamSize LargestSizeFitting(int kbps)
    {
        // Checked largest first, which assumes the sizes' bitrates fall in this order. Low comes
        // back even when it does not fit.
        return new[] { StreamSize.High, StreamSize.Medium, StreamSize.Low }
            .FirstOrDefault(s => s.VideoBitrateKbps() <= kbps, StreamSize.Low);
    }

    private static int Median(IEnumerable<int> v)
    {
        // Degraded is never empty here, because the share check needs at least one degraded
        // sample. The zero branch only covers direct calls.
        var s = v.OrderBy(x => x).ToList();
        // For an even count this takes the upper middle: {800, 1200} gives 1200.
        return s.Count == 0 ? 0 : s[s.Count / 2];
    }

    /// <summary>The sentence the wizard and the Venue panel say. Null unless the advice is Lower.</summary>
    public static string? Message(VenueAdvice a) =>
        a is VenueAdvice.Lower l
            ? $"This connection has been dropping below {l.To.DisplayName()} during services — it held about {l.SustainedKbps} kbps. Starting at {l.To.DisplayName()} would keep the picture steady instead of softening part-way through."
            : null;
}
