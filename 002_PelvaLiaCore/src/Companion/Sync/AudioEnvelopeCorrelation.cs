using System;
using System.Collections.Generic;
using System.Linq;

namespace PelvaLia.Core.Companion.Sync;

/// <summary>
/// An amplitude envelope of one clip.
/// </summary>
/// <param name="Samples">The envelope samples.</param>
/// <param name="SampleRate">Rate of the envelope in Hz.</param>
public sealed record AudioEnvelope(float[] Samples, double SampleRate)
{
    /// <summary>
    /// The rate every envelope shares, in Hz: one sample per 10&nbsp;ms.
    /// </summary>
    public const double StandardRate = 100.0;

    /// <summary>
    /// Length of the envelope in seconds.
    /// </summary>
    public double DurationSeconds
        => SampleRate > 0 ? Samples.Length / SampleRate : 0;
}

/// <summary>
/// How two clips' amplitude envelopes line up in time.
/// </summary>
/// <param name="LagSeconds">
/// The offset, in seconds, at which the two envelopes match best.
/// </param>
/// <param name="Confidence">
/// How distinct the chosen lag is, from zero to one: the gap between the best
/// overlap score and the best score at any lag more than a quarter of a second
/// away from it, as a fraction of the best score.
/// </param>
/// <param name="OverlapSeconds">How many seconds of the two clips the lag is computed over.</param>
/// <param name="PeakCorrelation">The best overlap score itself.</param>
/// <remarks>
/// <c>Confidence</c> is measured against the <em>second</em> peak, not the
/// average: a periodic source (a drumbeat) scores high at every lag a beat
/// apart, so an average-relative measure would read such a clip as ambiguous
/// when its top-scoring lag is exactly right. The second peak is taken over
/// distant lags specifically so that the shoulders of the winning peak
/// itself do not count against it.
/// </remarks>
public sealed record AudioSyncResult(
    double LagSeconds,
    double Confidence,
    double OverlapSeconds,
    double PeakCorrelation)
{
    /// <summary>
    /// True when the result is confident enough to act on without asking.
    /// </summary>
    /// <remarks>
    /// All three conditions have to hold. A high peak with little overlap is
    /// the classic false positive: two clips can still correlate impressively
    /// at one particular lag if both contain a loud burst there. Requiring the
    /// clips to overlap for a real stretch of their length rules that out.
    /// </remarks>
    public bool IsTrustworthy
        => Confidence >= 0.3 && PeakCorrelation >= 0.5 && OverlapSeconds >= 10;

    /// <summary>
    /// A one line summary of the result, suitable for a result sheet. For example,
    /// "Offset 120 ms · confidence 60% · 180s overlap".
    /// </summary>
    public string Summary
    {
        get
        {
            // Invariant culture keeps the text the same under any thread culture. Halves round
            // away from zero.
            var offset = ((long)Math.Round(LagSeconds * 1000, MidpointRounding.AwayFromZero)).ToString(System.Globalization.CultureInfo.InvariantCulture);

            var conf = ((long)Math.Round(Confidence * 100, MidpointRounding.AwayFromZero)).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Overlap is truncated, not rounded, so 180.9 s shows as 180s.
            var overlap = ((long)OverlapSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture);
            return $"Offset {offset} ms · confidence {conf}% · {overlap}s overlap";
        }
    }
}

/// <summary>
/// Finds the time offset at which two amplitude envelopes match best.
/// </summary>
/// <remarks>
/// Deliberately small: this is a brute force scan over every lag at a coarse
/// stride, refined to a fine stride around whichever lag scores highest — not a
/// spectral method, and not sample accurate.
/// </remarks>
public static class AudioSyncCorrelator
{
    /// <summary>
    /// The smallest number of bins two clips are allowed to overlap by and
    /// still be compared at all.
    /// </summary>
    /// <remarks>
    /// Two seconds at the standard rate (200 bins at the default 100 Hz). Below
    /// this the normalised correlation is computed over too few samples to say
    /// anything: it can reach a perfect score by accident on a short coincidence
    /// and tells you nothing about whether the clips as a whole are related.
    /// </remarks>
    public const int MinimumOverlapBins = 200;

    /// <summary>
    /// How many times coarser the first pass over the lags is than the second.
    /// </summary>
    public const int CoarseFactor = 10;

    /// <summary>
    /// Finds the offset at which two envelopes match best.
    /// </summary>
    /// <param name="maxLagSeconds">
    /// The largest offset, in either direction, that could fairly be claimed.
    /// The search is restricted to this window so that a slight bias in one
    /// envelope cannot drag the chosen lag to an extreme the clip could never
    /// honestly claim.
    /// </param>
    public static AudioSyncResult? Correlate(AudioEnvelope a, AudioEnvelope b, double maxLagSeconds = 60)
    {
        // The negated comparison also rejects a NaN rate. Both envelopes must share one rate for a
        // lag in bins to mean the same time in each.
        if (!(a.SampleRate > 0) || a.SampleRate != b.SampleRate)
            return null;
        if (a.Samples.Length < MinimumOverlapBins || b.Samples.Length < MinimumOverlapBins)
            return null;

        var rate = a.SampleRate;
        var maxLagBins = (int)Math.Round(maxLagSeconds * rate, MidpointRounding.AwayFromZero);

        // Lag L aligns a[i] with b[i - L]. These bounds keep at least MinimumOverlapBins in
        // common. With a at 1000 bins, b at 500 and the default 60 s window (6000 bins), lags run
        // from -300 to 800.
        var lowerLag = -Math.Min(maxLagBins, b.Samples.Length - MinimumOverlapBins);
        var upperLag = Math.Min(maxLagBins, a.Samples.Length - MinimumOverlapBins);
        if (lowerLag > upperLag)
            return null;

        // Coarse pass: score every tenth lag over the whole range.
        var factor = CoarseFactor;
        var coarseA = Decimate(a.Samples, factor);
        var coarseB = Decimate(b.Samples, factor);
        // Integer division truncates toward zero, so the coarse bounds never pass the fine ones:
        // -305 and 805 become -30 and 80, which is -300 and 800 bins. The minimum overlap scales
        // to 20 coarse bins, never below 4.
        var coarseScores = Scan(
            coarseA,
            coarseB,
            SwiftDiv(lowerLag, factor),
            SwiftDiv(upperLag, factor),
            Math.Max(4, MinimumOverlapBins / factor));
        if (coarseScores.Count == 0)
            return null;

        // MaxBy keeps the first of equal scores, so ties go to the lower lag.
        var coarsePeak = coarseScores.MaxBy(s => s.Value);
        // Confidence comes from the coarse scores only. At rate / 10 the quarter-second guard
        // rounds to 3 coarse lags, which is 0.3 s.
        var prominence = Prominence(coarsePeak, coarseScores, rate / factor);

        // Fine pass: every bin, but only within a window around the coarse peak.
        var bestBin = coarsePeak.Lag * factor;
        // 15 bins either side of the coarse peak reach half a coarse step past each neighbouring
        // coarse lag. Coarse lag 12 searches bins 105 to 135, clipped to the lag bounds.
        var radius = factor + factor / 2;
        var lo = Math.Max(lowerLag, bestBin - radius);
        var hi = Math.Min(upperLag, bestBin + radius);

        var fineScores = lo <= hi
            ? Scan(a.Samples, b.Samples, lo, hi, MinimumOverlapBins)
            : new List<Score>();

        if (fineScores.Count == 0)
        {
            // Shouldn't happen once the coarse pass has found something, but
            // fall back to the uncertain answer rather than returning nothing.
            return new AudioSyncResult(bestBin / rate, prominence, coarsePeak.Overlap * factor / rate, coarsePeak.Value);
        }

        var fine = fineScores.MaxBy(s => s.Value);
        // Lag 123 at 100 Hz reports 1.23 s.
        return new AudioSyncResult(fine.Lag / rate, prominence, fine.Overlap / rate, fine.Value);
    }

    /// <summary>
    /// <c>a / b</c>, but named so that the intent at the two call sites in the
    /// coarse pass is unambiguous.
    /// </summary>
    private static int SwiftDiv(int a, int b) => a / b;

    private static float[] Decimate(float[] samples, int factor)
    {
        // With a factor of 1 or less, the input array itself is returned.
        if (factor <= 1)
            return samples;

        var list = new List<float>(samples.Length / factor + 1);
        // Each output is the mean of one block of factor samples. A short last block is averaged
        // over its own length, so 1005 samples give 101 values and the last is the mean of 5.
        for (var i = 0; i < samples.Length; i += factor)
        {
            var end = Math.Min(samples.Length, i + factor);
            var sum = 0f;
            for (var j = i; j < end; j++)
                sum += samples[j];
            list.Add(sum / (end - i));
        }

        return [.. list];
    }

    private static List<Score> Scan(
        float[] a, float[] b, int lowerLag, int upperLag, int minimumOverlap)
    {
        var scores = new List<Score>();
        for (var lag = lowerLag; lag <= upperLag; lag++)
        {
            // The overlap is a range of a's indices; b's index is i - lag.
            var overlapStart = Math.Max(0, lag);
            var overlapEnd = Math.Min(a.Length, b.Length + lag);
            var overlap = overlapEnd - overlapStart;
            if (overlap < minimumOverlap)
                continue;

            var value = NormalisedCorrelation(a, b, lag, overlapStart, overlapEnd);
            // Lags with too little overlap or a flat side are left out, so the scores can have
            // gaps in lag.
            if (value is double score)
                scores.Add(new Score(lag, score, overlap));
        }

        return scores;
    }

    /// <summary>
    /// Pearson's <em>r</em> of the two envelopes over their overlap at the
    /// given lag, or null when there are too few samples or either side is flat.
    /// </summary>
    private static double? NormalisedCorrelation(float[] a, float[] b, int lag, int start, int end)
    {
        var n = end - start;
        if (n <= 1)
            return null;

        // Means come first, then centred sums. The result lies in -1..1.
        double meanA = 0, meanB = 0;
        for (var i = start; i < end; i++)
        {
            meanA += a[i];
            meanB += b[i - lag];
        }
        meanA /= n;
        meanB /= n;

        double dot = 0, energyA = 0, energyB = 0;
        for (var i = start; i < end; i++)
        {
            var da = a[i] - meanA;
            var db = b[i - lag] - meanB;
            dot += da * db;
            energyA += da * da;
            energyB += db * db;
        }

        // The negated form also catches NaN energies.
        if (!(energyA > 1e-9) || !(energyB > 1e-9))
            return null;

        return dot / (Math.Sqrt(energyA) * Math.Sqrt(energyB));
    }

    /// <summary>
    /// How distinct the best peak is from everything else, zero to one.
    /// </summary>
    /// <remarks>
    /// The best peak is measured against the best <em>other</em> peak that is
    /// not merely the best peak's own neighbour. A guard of a quarter of a
    /// second either side keeps the genuine shoulders around a clear peak from
    /// counting against it.
    /// </remarks>
    private static double Prominence(Score best, List<Score> scores, double rate)
    {
        // A non-positive best gives zero confidence and keeps the division below off a zero or
        // negative divisor.
        if (best.Value <= 0)
            return 0;

        var guard = (int)Math.Round(0.25 * rate, MidpointRounding.AwayFromZero);
        var distantBest = scores
            .Where(s => Math.Abs(s.Lag - best.Lag) > guard)
            .Select(s => s.Value)
            .ToList();

        // With no lag outside the guard, the best score itself stands in, clamped to 0..1.
        if (distantBest.Count == 0)
            return Math.Min(1, Math.Max(0, best.Value));

        // Negative distant scores count as zero, so a lone positive peak can reach confidence 1.
        var runnerUp = Math.Max(0, distantBest.Max());

        // Example: a best score of 0.8 and a runner-up of 0.5 give 0.375.
        var value = (best.Value - runnerUp) / best.Value;
        return Math.Min(1, Math.Max(0, value));
    }

    private readonly record struct Score(int Lag, double Value, int Overlap);
}
