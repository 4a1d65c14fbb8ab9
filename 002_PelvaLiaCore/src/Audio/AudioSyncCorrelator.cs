namespace PelvaLia.Core.Audio;

using System.Linq;

/// <summary>Mono envelope: RMS of the PCM input per consecutive bin, at the envelope rate (10 ms per bin at the standard rate).</summary>
public sealed record AudioEnvelope
{
    public AudioEnvelope(float[] Samples, double SampleRate)
    {
        this.Samples = Samples;
        this.SampleRate = SampleRate;
    }

    public float[] Samples { get; init; }
    public double SampleRate { get; init; }

    /// <summary>
    /// A non-positive rate reports zero duration instead of dividing by it.
    /// </summary>
    public double DurationSeconds => SampleRate > 0 ? Samples.Length / SampleRate : 0;

    public const double StandardRate = 100; // Hz — 10 ms per bin.

    public static AudioEnvelope FromPcm(ReadOnlySpan<float> mono, double sampleRate, double envelopeRate = StandardRate)
    {
        var binSize = Math.Max(1, (int)Math.Round(sampleRate / envelopeRate));
        // Trailing samples that do not fill a whole bin are dropped.
        var bins = mono.Length / binSize;
        var result = new float[bins];
        for (var b = 0; b < bins; b++)
        {
            double sum = 0;
            for (var i = 0; i < binSize; i++)
            {
                var s = mono[b * binSize + i];
                sum += s * (double)s;
            }
            result[b] = (float)Math.Sqrt(sum / binSize);
        }
        // The returned rate is sampleRate / binSize, which is not always the requested rate. 22050
        // Hz gives 220.5, rounded to even 220, so the envelope runs at about 100.227 Hz. Correlate
        // refuses to compare that with a 100 Hz envelope.
        return new AudioEnvelope(result, sampleRate / binSize);
    }

    public void Deconstruct(out float[] Samples, out double SampleRate)
    {
        Samples = this.Samples;
        SampleRate = this.SampleRate;
    }
}

/// <summary>
/// What the correlator concluded — a winning lag in seconds (positive means events in the first envelope appear that much later than in the second) and a 0–1 confidence built from how far the peak rose above the best candidate outside the peak's own neighbourhood.
/// </summary>
public sealed record AudioSyncResult
{
    public AudioSyncResult(double LagSeconds, double Confidence, double OverlapSeconds, double PeakCorrelation)
    {
        this.LagSeconds = LagSeconds;
        this.Confidence = Confidence;
        this.OverlapSeconds = OverlapSeconds;
        this.PeakCorrelation = PeakCorrelation;
    }

    public double LagSeconds { get; init; }
    public double Confidence { get; init; }
    public double OverlapSeconds { get; init; }
    public double PeakCorrelation { get; init; }

    /// <summary>
    /// A lag can be scored with as little as 2 s of overlap but still fail the 10 s requirement
    /// here.
    /// </summary>
    public bool IsTrustworthy => Confidence >= 0.300 && PeakCorrelation >= 0.500 && OverlapSeconds >= 10;

    public string Summary => $"Offset {(int)Math.Round(LagSeconds * 1000)} ms · confidence {(int)Math.Round(Confidence * 100)}% · {(int)OverlapSeconds}s overlap";

    public void Deconstruct(out double LagSeconds, out double Confidence, out double OverlapSeconds, out double PeakCorrelation)
    {
        LagSeconds = this.LagSeconds;
        Confidence = this.Confidence;
        OverlapSeconds = this.OverlapSeconds;
        PeakCorrelation = this.PeakCorrelation;
    }
}

/// <summary>
/// Finds the offset between two envelopes by normalized (Pearson) cross-correlation.
///
/// Coarse-then-refine: score every <see cref="CoarseFactor"/>-th lag on envelopes averaged down by that factor, then score every lag within 1.5 coarse steps of the coarse peak at full resolution.
/// </summary>
public static class AudioSyncCorrelator
{
    /// <summary>Lags with less overlap than this are not scored. 200 x 10 ms = 2 s at the standard rate.</summary>
    public const int MinimumOverlapBins = 200;

    /// <summary>Coarse pass scores every Nth lag on envelopes averaged down by N.</summary>
    public const int CoarseFactor = 10;

    /// <summary>Seconds sampled from the head and from the tail of a long take.</summary>
    public const double DriftWindowSeconds = 120;

    /// <summary>Every lag in range is scored by Pearson correlation over the bins where both envelopes overlap. Returns null when the envelopes can't be compared.</summary>
    public static AudioSyncResult? Correlate(AudioEnvelope a, AudioEnvelope b, double maxLagSeconds = 60)
    {
        if (a.SampleRate <= 0 || a.SampleRate != b.SampleRate) return null; // Invariant: sync never mixes rates.
        if (a.Samples.Length < MinimumOverlapBins || b.Samples.Length < MinimumOverlapBins) return null;
        var rate = a.SampleRate;
        var maxLag = (int)Math.Round(maxLagSeconds * rate);
        var lowerLag = -Math.Min(maxLag, b.Samples.Length - MinimumOverlapBins);
        var upperLag = Math.Min(maxLag, a.Samples.Length - MinimumOverlapBins);
        if (lowerLag > upperLag) return null;

        var factor = CoarseFactor;
        var decimatedA = Decimate(a.Samples, factor);
        var decimatedB = Decimate(b.Samples, factor);
        // Truncating toward zero keeps the coarse range inside the full range. For example,
        // lowerLag -6005 becomes -600, which is -6000 at full resolution. Flooring would give
        // -601, which is -6010 and out of range. The coarse minimum overlap is max(4, 20) = 20
        // decimated bins.
        var coarse = Scan(decimatedA, decimatedB, TruncDiv(lowerLag, factor), TruncDiv(upperLag, factor), Math.Max(4, MinimumOverlapBins / factor));
        if (coarse.Count == 0) return null;
        var coarseBest = coarse.MaxBy(s => s.Value);
        // Confidence comes only from the coarse scores, at the decimated rate. At the standard
        // rate the 250 ms exclusion is round(0.25 * 10) = 3 coarse lags. The fine pass never
        // changes it.
        var confidence = Prominence(coarseBest, coarse, rate / factor);

        var centerLag = coarseBest.Lag * factor;
        // 15 bins, which is ±150 ms at the standard rate. The window is clamped to the range the
        // overlap rule allows.
        var window = factor + factor / 2;          // 1.5 coarse steps
        var lower = Math.Max(lowerLag, centerLag - window);
        var upper = Math.Min(upperLag, centerLag + window);
        var fine = lower <= upper ? Scan(a.Samples, b.Samples, lower, upper, MinimumOverlapBins) : [];
        // Without any fine score, fall back to the coarse lag. The overlap is scaled back to full
        // bins, so it is approximate when the last decimated group was short.
        if (fine.Count == 0)
            return new AudioSyncResult(centerLag / rate, confidence, coarseBest.Overlap * factor / rate, coarseBest.Value);

        var best = fine.MaxBy(s => s.Value);
        return new AudioSyncResult(best.Lag / rate, confidence, best.Overlap / rate, best.Value);
    }

    private static int TruncDiv(int a, int b) => a / b; // Truncation toward zero, not flooring.

    /// <summary>Average-downsample by the factor; the last group may be shorter.</summary>
    private static float[] Decimate(float[] samples, int factor)
    {
        // A factor of 1 or less returns the input array itself, not a copy.
        if (factor <= 1) return samples;
        var result = new List<float>(samples.Length / factor + 1);
        for (var start = 0; start < samples.Length; start += factor)
        {
            var end = Math.Min(samples.Length, start + factor);
            float sum = 0;
            for (var i = start; i < end; i++) sum += samples[i];
            result.Add(sum / (end - start));
        }
        return result.ToArray();
    }

    private static List<Score> Scan(float[] a, float[] b, int lowerLag, int upperLag, int minimumOverlap)
    {
        var all = new List<Score>(Math.Max(0, upperLag - lowerLag + 1));
        for (var lag = lowerLag; lag <= upperLag; lag++)
        {
            // Sample a[i] is paired with b[i - lag]. The overlap is the range where both indices
            // are valid. Lags with too little overlap, or a flat overlap, are skipped, so the list
            // may be empty or have gaps.
            var start = Math.Max(0, lag);
            var end = Math.Min(a.Length, b.Length + lag);
            var overlap = end - start;
            if (overlap < minimumOverlap) continue;
            var correlation = NormalizedCorrelation(a, b, lag, start, end);
            if (correlation is { } value)
                all.Add(new Score(lag, value, overlap));
        }
        return all;
    }

    private static double? NormalizedCorrelation(float[] a, float[] b, int lag, int start, int end)
    {
        var count = end - start;
        if (count <= 1) return null;
        double meanA = 0, meanB = 0;
        for (var i = start; i < end; i++)
        {
            meanA += a[i];
            meanB += b[i - lag];
        }
        meanA /= count;
        meanB /= count;
        double num = 0, denA = 0, denB = 0;
        for (var i = start; i < end; i++)
        {
            var da = a[i] - meanA;
            var db = b[i - lag] - meanB;
            num += da * db;
            denA += da * da;
            denB += db * db;
        }
        // A nearly constant stretch, such as silence, has no defined correlation. It yields no
        // score rather than dividing by almost zero.
        if (denA <= 1e-9 || denB <= 1e-9) return null;
        return num / (Math.Sqrt(denA) * Math.Sqrt(denB));
    }

    /// <summary>Confidence: how far the peak rises above the best score more than 250 ms away from it, relative to the peak (1.0 is perfect).</summary>
    private static double Prominence(Score best, List<Score> all, double rate)
    {
        // A non-positive peak means no real match, so confidence is 0.
        if (best.Value <= 0) return 0;
        var exclude = (int)Math.Round(0.25 * rate); // 250 ms around the peak is not counted as a rival.
        double? runnerUp = null;
        foreach (var s in all)
        {
            if (Math.Abs(s.Lag - best.Lag) <= exclude) continue;
            if (runnerUp is null || s.Value > runnerUp) runnerUp = s.Value;
        }
        // With no rival outside the exclusion zone, confidence is the peak correlation itself.
        if (runnerUp is not { } ru) return Math.Min(1, Math.Max(0, best.Value));
        // A negative runner-up counts as 0. Example: peak 0.8 and runner-up 0.5 give (0.8 - 0.5) /
        // 0.8 = 0.375.
        var confidence = (best.Value - Math.Max(0, ru)) / best.Value;
        return Math.Min(1, Math.Max(0, confidence));
    }

    /// <summary>Head and tail are each a full <see cref="Correlate"/> run over the first and last 120 s; the change in lag across the span between them is the drift.</summary>
    public static AudioDriftResult? MeasureDrift(AudioEnvelope a, AudioEnvelope b, double maxLagSeconds = 60)
    {
        if (a.SampleRate <= 0 || a.SampleRate != b.SampleRate) return null;
        var rate = a.SampleRate;
        var window = (int)(DriftWindowSeconds * rate);
        var usable = Math.Min(a.Samples.Length, b.Samples.Length);
        // At the standard rate the window is 12000 bins, so at least 36000 bins (6 minutes) of
        // common length are required. This also makes the span at least 240 s.
        if (usable < window * 3) return null; // Needs a middle to say anything about the slope.
        AudioEnvelope Slice(AudioEnvelope e, int from, int count) =>
            new(e.Samples[from..Math.Min(e.Samples.Length, from + count)], e.SampleRate);
        // Both envelopes are cut at the same indices. A 600 s take gives tailStart 48000 and a
        // span of 480 s between the two window starts.
        var tailStart = usable - window;

        var head = Correlate(Slice(a, 0, window), Slice(b, 0, window), maxLagSeconds);
        var tail = Correlate(Slice(a, tailStart, window), Slice(b, tailStart, window), maxLagSeconds);
        if (head is null || tail is null) return null;
        return new AudioDriftResult(head, tail, tailStart / rate);
    }

    private readonly record struct Score(int Lag, double Value, int Overlap);
}

/// <summary>Sync measured at the head and at the tail of a long take; the change in lag between them is clock drift, expressed in parts per million and as total slip.</summary>
public sealed record AudioDriftResult
{
    public AudioDriftResult(AudioSyncResult Head, AudioSyncResult Tail, double SpanSeconds)
    {
        this.Head = Head;
        this.Tail = Tail;
        this.SpanSeconds = SpanSeconds;
    }

    public AudioSyncResult Head { get; init; }
    public AudioSyncResult Tail { get; init; }
    public double SpanSeconds { get; init; }

    /// <summary>
    /// Example: head lag 0.500 s and tail lag 0.524 s over 480 s give 0.024 / 480 * 1e6 = 50 ppm,
    /// and 24 ms of slip.
    /// </summary>
    public double DriftPpm => SpanSeconds > 0 ? (Tail.LagSeconds - Head.LagSeconds) / SpanSeconds * 1_000_000 : 0;
    public double TotalSlipSeconds => Tail.LagSeconds - Head.LagSeconds;

    /// <summary>True only when both ends are individually trustworthy and the span is at least a minute.</summary>
    public bool IsTrustworthy => Head.IsTrustworthy && Tail.IsTrustworthy && SpanSeconds >= 60;

    /// <summary>Slip above 16 ms across the span is worth resampling.</summary>
    public bool NeedsResampling => IsTrustworthy && Math.Abs(TotalSlipSeconds) > 0.016;

    /// <summary>Lag at time t, in seconds, interpolated linearly between head and tail.</summary>
    public double LagSecondsAt(double t) => SpanSeconds > 0 ? Head.LagSeconds + (Tail.LagSeconds - Head.LagSeconds) / SpanSeconds * t : Head.LagSeconds;

    public string Summary => IsTrustworthy ? $"Drift {(int)Math.Round(DriftPpm)} ppm · {(int)Math.Round(TotalSlipSeconds * 1000)} ms slip over {(int)SpanSeconds}s" : "Drift not measurable — one end matched too weakly";

    public void Deconstruct(out AudioSyncResult Head, out AudioSyncResult Tail, out double SpanSeconds)
    {
        Head = this.Head;
        Tail = this.Tail;
        SpanSeconds = this.SpanSeconds;
    }
}
