namespace PelvaLia.Core.Companion.Sync;

/// <summary>
/// Two audio matches — one near the start of the take, one near the end —
/// compared to measure how the phone's clock drifted away from the Mac's over
/// the takes. iPhones log their audio at a slightly different rate than the
/// Mac, so a phone that locks on perfectly at the start can be a quarter
/// second off by the end of a long take. Measuring the drift lets the merge
/// step resample the companion file so it stays locked all the way through.
///
/// This is deliberately its own small analysis rather than an extension of
/// <see cref="AudioSyncResult"/>: drift needs two matches taken segments apart,
/// not one, and folding that into the anchor correlation would penalise the
/// ordinary case where two devices share a common clock and only an initial
/// offset exists.
///
/// Pure: it consumes two finished <see cref="AudioSyncResult"/>s, so it is
/// testable on synthetic lags without running the correlator or decoding any
/// media.
/// </summary>
public sealed record AudioDriftResult(AudioSyncResult Head, AudioSyncResult Tail, double SpanSeconds)
{
    /// <summary>
    /// Default gap between the two measured segments. Wide enough that a real
    /// clock-rate difference opens up to a measurable lag change, narrow
    /// enough that both segments are still the same room and the same level.
    /// </summary>
    public const double DriftWindowSeconds = 120.0;

    /// <summary>
    /// Drift in parts-per-million: the change in Mac-minus-device lag, scaled
    /// to a fixed interval. This is the unit a clock spec quotes (a 25 ppm
    /// crystal), which makes a measured value easy to sanity-check against
    /// what the hardware can plausibly do.
    /// </summary>
    public double DriftPpm => !(SpanSeconds > 0)
        ? 0
        : ((Tail.LagSeconds - Head.LagSeconds) / SpanSeconds) * 1_000_000.0;

    /// <summary>
    /// The lag change between the ends of the measured window, in seconds —
    /// i.e. how far the two clocks have walked apart since the start.
    /// </summary>
    public double TotalSlipSeconds => Tail.LagSeconds - Head.LagSeconds;

    /// <summary>
    /// True when both ends matched confidently enough, over a long enough
    /// span, that the measured drift is not a guess.
    /// </summary>
    public bool IsTrustworthy => Head.IsTrustworthy && Tail.IsTrustworthy && SpanSeconds >= 60.0;

    /// <summary>
    /// True when the drift is large enough to be worth correcting. A few
    /// milliseconds of total slip across a take is below any frame rate that
    /// matters and below the noise in the match itself, so applying a
    /// resample for it would rewrite the file to fix nothing visible.
    /// </summary>
    public bool NeedsResampling => IsTrustworthy && System.Math.Abs(TotalSlipSeconds) > 0.016;

    /// <summary>
    /// The lag the device clock has accumulated by program time <paramref name="t"/>,
    /// extrapolated linearly from the two measurements. Used by the merge step
    /// to apply an offset that is correct not just at the anchor but across
    /// the whole take.
    /// </summary>
    public double LagSecondsAt(double t) =>
        !(SpanSeconds > 0)
            ? Head.LagSeconds
            : Head.LagSeconds + ((Tail.LagSeconds - Head.LagSeconds) / SpanSeconds) * t;

    /// <summary>
    /// One-line description for logs and the merge report.
    /// </summary>
    public string Summary => IsTrustworthy
        ? string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"Drift {(long)System.Math.Round(DriftPpm, System.MidpointRounding.AwayFromZero)} ppm · {(long)System.Math.Round(TotalSlipSeconds * 1000, System.MidpointRounding.AwayFromZero)} ms slip over {(long)SpanSeconds}s")
        : "Drift not measurable — one end matched too weakly";

    /// <summary>
    /// Measures drift between two envelopes by correlating a segment near the
    /// start of both and a segment near the end of both, then comparing the
    /// lag each recovers. Returns null when the takes are too short, the
    /// sample rates differ, or either end fails to match.
    /// </summary>
    public static AudioDriftResult? Measure(
        AudioEnvelope a, AudioEnvelope b,
        double maxLagSeconds = 60.0)
    {
        // Copies the window so each correlation sees only that stretch. The clamp trims a window
        // that runs past the end, but the calls below never do: tailStart plus windowSamples
        // equals the shorter envelope's length.
        AudioEnvelope Slice(AudioEnvelope env, int from, int count)
        {
            var length = System.Math.Min(env.Samples.Length, from + count) - from;
            var samples = System.MemoryExtensions.AsSpan(env.Samples, from, length).ToArray();
            return new AudioEnvelope(samples, env.SampleRate);
        }

        // A zero or negative rate would make every window empty. Differing rates would make one
        // lag mean two different times in the two envelopes.
        if (a.SampleRate <= 0 || a.SampleRate != b.SampleRate) return null;

        var rate = a.SampleRate;
        // Worked example: at a rate of 100 samples per second, a 120 s window is 12,000 samples.
        var windowSamples = (int)(DriftWindowSeconds * rate);
        var longestCommon = System.Math.Min(a.Samples.Length, b.Samples.Length);

        // Need the two windows to be disjoint with something to spare either
        // side; a take shorter than three windows cannot show drift at all.
        if (longestCommon < windowSamples * 3) return null;

        // The tail window ends exactly at the end of the shorter envelope, so both tail slices are
        // full length. Example: 12,000-sample windows with 50,000 common samples give tailStart
        // 38,000.
        var tailStart = longestCommon - windowSamples;

        // Both envelopes are cut at the same index, so each window's lag is measured relative to
        // its own shared starting point.
        var head = AudioSyncCorrelator.Correlate(
            Slice(a, 0, windowSamples), Slice(b, 0, windowSamples), maxLagSeconds);
        var tail = AudioSyncCorrelator.Correlate(
            Slice(a, tailStart, windowSamples), Slice(b, tailStart, windowSamples), maxLagSeconds);

        // If either end has no match, there is no second point to compare and so no drift.
        if (head is null || tail is null) return null;

        // The span is the distance between the two window starts, for example 38,000 / 100 = 380
        // s. The three-window minimum guarantees at least 240 s, which clears IsTrustworthy's 60 s
        // floor.
        return new AudioDriftResult(head, tail, tailStart / rate);
    }
}
