namespace PelvaLia.Core.AutoSwitcher;

/// <summary>
/// Tunable knobs for how Concert mode cuts to music.
/// </summary>
public sealed record MusicPacing(
    int TypicalBeats,
    int MinBeats,
    int MaxBeats,
    bool VaryLength,
    bool EnergyPacing,
    double MidEnergyScale,
    double HighEnergyScale)
{
    /// <summary>Eight beats typical, varied between four and seventeen, shortened as energy rises.</summary>
    public static MusicPacing Default => new(
        TypicalBeats: 8,
        MinBeats: 4,
        MaxBeats: 17,
        VaryLength: true,
        EnergyPacing: true,
        MidEnergyScale: 0.75,
        HighEnergyScale: 0.55);
}

/// <summary>
/// The song's beat grid from the live onset detector: the beat period, the phase of a beat and
/// how firmly the onsets fit it.
/// </summary>
public readonly record struct BeatGrid(double Period, double Phase, double Lock);

/// <summary>
/// Beat-synchronous music pacing, in beat units so the cut rhythm rides the actual tempo rather
/// than a fixed stopwatch.
/// </summary>
public static class MusicCutPlanner
{
    /// <summary>
    /// The z-score of the 90th percentile, so the min-max range spans the central 80% of the
    /// log-normal shot lengths.
    /// </summary>
    private const double Z90 = 1.2815515655;

    /// <summary>
    /// An energy change larger than this since one bar ago is a build or a drop.
    /// </summary>
    public const double BuildJump = 0.25;

    /// <summary>
    /// Below this lock NextBeat returns null, so cuts are not timed to a grid the onsets barely
    /// fit.
    /// </summary>
    public const double MinimumPhaseLock = 0.6;

    /// <summary>
    /// Draws a log-normal shot length from two uniform samples in (0, 1). With the defaults, z = 0
    /// gives 8 beats, or 6 at mid energy.
    /// </summary>
    public static int TargetBeats(MusicPacing p, EnergyLevel? energy, double u1, double u2)
    {
        // The bounds are accepted in either order, and shots are never shorter than one beat.
        int lower = Math.Max(1, Math.Min(p.MinBeats, p.MaxBeats));
        int upper = Math.Max(lower, Math.Max(p.MinBeats, p.MaxBeats));
        double typical = Math.Min(Math.Max(p.TypicalBeats, lower), upper);
        double target = typical;
        if (p.VaryLength && upper > lower)
        {
            // With the defaults, ln(17 / 4) / 2.563 is about 0.56, so z = 1.28 stretches 8 beats
            // to about 16.5.
            double sigma = Math.Log(upper / (double)lower) / (2 * Z90);
            // This is a Box-Muller normal sample. The floor keeps Log(0) from going infinite and
            // caps |z| near 7.4.
            double z = Math.Sqrt(-2 * Math.Log(Math.Max(u1, 1e-12))) * Math.Cos(2 * Math.PI * u2);
            target = typical * Math.Exp(sigma * z);
        }
        if (p.EnergyPacing && energy is { } e) target *= EnergyScale(e, p);
        // Energy scaling and rounding (2.5 becomes 3) are applied before the clamp, so the result
        // always stays within lower and upper.
        return (int)Math.Min(Math.Max(Math.Round(target, MidpointRounding.AwayFromZero), lower), upper);
    }

    public static double EnergyScale(EnergyLevel energy, MusicPacing p) => energy switch
    {
        EnergyLevel.Low => 1.0,
        EnergyLevel.Mid => p.MidEnergyScale,
        _ => p.HighEnergyScale
    };

    /// <summary>Three even bands over the normalized energy.</summary>
    public static EnergyLevel EnergyLevelOf(double normalized) => normalized switch
    {
        < 1.0 / 3 => EnergyLevel.Low,
        < 2.0 / 3 => EnergyLevel.Mid,
        _ => EnergyLevel.High
    };

    /// <summary>True when energy moved by more than BuildJump since one bar ago, a build or a drop.</summary>
    public static bool IsBuildOrDrop(double energyNow, double energyOneBarAgo) =>
        Math.Abs(energyNow - energyOneBarAgo) > BuildJump;

    /// <summary>
    /// Fit a beat grid to live onsets over a period (second) range.
    ///
    /// <para>Each candidate period is anchored at the LAST onset and scored by its LOCK, how well
    /// the onsets line up on that grid.</para>
    /// </summary>
    public static BeatGrid? FitBeatGrid(
        IReadOnlyList<double> onsets, double periodLower, double periodUpper, double octaveTolerance = 0.1)
    {
        // With fewer than four onsets there is too little to fit. A nonpositive lower bound would
        // stall the sweep.
        if (onsets.Count < 4 || periodLower <= 0) return null;
        double anchor = onsets[onsets.Count - 1];
        // The sweep resolution scales with the period. At 0.3 s the step is 5 ms, and 0.3 to 1.0 s
        // tries about 141 periods.
        double step = periodLower / 60;

        var grids = new List<BeatGrid>();
        for (double period = periodLower; period <= periodUpper; period += step)
            grids.Add(Grid(onsets, anchor, period));

        // Only local maxima of the lock curve are candidates. Of those within octaveTolerance of
        // the best lock, the one with the longest period wins.
        var candidates = new List<BeatGrid>();
        for (int i = 0; i < grids.Count; i++)
        {
            // Ties count as maxima, so a flat plateau still yields candidates, and the ends
            // qualify when they are not below their neighbour.
            bool localMax = (i == 0 || grids[i].Lock >= grids[i - 1].Lock)
                         && (i == grids.Count - 1 || grids[i].Lock >= grids[i + 1].Lock);
            if (localMax) candidates.Add(grids[i]);
        }
        if (candidates.Count == 0) return null;
        double best = candidates.Max(g => g.Lock);
        // This also rejects a NaN lock.
        if (!(best > 0)) return null;
        // Onsets that fit period P fit P/2 and P/3 just as firmly, so taking the longest period
        // within tolerance avoids locking onto a subdivision.
        for (int i = candidates.Count - 1; i >= 0; i--)
            if (candidates[i].Lock >= best - octaveTolerance) return candidates[i];
        return null;
    }

    private static BeatGrid Grid(IReadOnlyList<double> onsets, double anchor, double period)
    {
        double cos = 0, sin = 0;
        foreach (var t in onsets)
        {
            // The anchor onset sits at angle zero, so the fitted phase is measured from it.
            double a = 2 * Math.PI * (t - anchor) / period;
            cos += Math.Cos(a);
            sin += Math.Sin(a);
        }
        // 1 when every onset shares the same phase, 0 when their phases cancel out.
        double @lock = Math.Sqrt(cos * cos + sin * sin) / onsets.Count;
        // Atan2 lies in (-pi, pi], which keeps the phase within half a period of the last onset.
        return new BeatGrid(period, anchor + Math.Atan2(sin, cos) / (2 * Math.PI) * period, @lock);
    }

    /// <summary>
    /// Seconds to cross-dissolve into the next shot, from the detected BPM: none at or above
    /// <paramref name="dissolveBelowBpm"/>, growing towards <paramref name="longest"/> as the tempo
    /// falls to <paramref name="slowestBpm"/>. Null without a usable BPM.
    /// </summary>
    public static double? TempoTransitionSeconds(
        double bpm, double dissolveBelowBpm, double shortest, double longest, double slowestBpm)
    {
        // Zero, negative and NaN BPM give null.
        if (!(bpm > 0)) return null;
        if (bpm >= dissolveBelowBpm) return 0;

        // The range is accepted in either order and never goes below zero.
        double low = Math.Max(0, Math.Min(shortest, longest));
        double high = Math.Max(shortest, longest);
        double span = dissolveBelowBpm - slowestBpm;
        // If slowestBpm is not below the threshold, every slower tempo gets the longest dissolve.
        // For example, thresholds 90/60, range 0.2 to 1.0 s and 75 BPM give 0.6 s.
        double t = span > 0 ? Math.Clamp((dissolveBelowBpm - bpm) / span, 0, 1) : 1;
        return low + t * (high - low);
    }

    /// <summary>The next grid beat strictly after <paramref name="now"/>, or null without a
    /// trustworthy grid.</summary>
    public static double? NextBeat(double now, BeatGrid grid)
    {
        if (!(grid.Period > 0) || grid.Lock < MinimumPhaseLock) return null;
        double next = grid.Phase + Math.Ceiling((now - grid.Phase) / grid.Period) * grid.Period;
        // An exact hit on now is pushed one period on. For example, phase 0.2, period 0.5 and now
        // 1.2 give 1.7.
        if (next <= now) next += grid.Period;
        return next;
    }

    /// <summary>
    /// When the switch must fire for its first visible frame to land ON the beat.
    ///
    /// <para>Both the lead frames, converted to seconds at the frame rate, and the pipeline delay
    /// in seconds are deducted. With both at zero the switch fires exactly on the beat.</para>
    /// </summary>
    public static double FireTime(double beatAt, int leadFrames, double frameRate, double pipelineDelay) =>
        beatAt - Math.Max(0, leadFrames) * (1d / Math.Max(frameRate, 1)) - Math.Max(0d, pipelineDelay);

    /// <summary>Drops the shots picked most recently, so the rotation cannot loop.</summary>
    public static List<T> WithoutRecent<T>(
        IReadOnlyList<T> candidates, IReadOnlyList<T> recentPicks, int noRevisitCuts) where T : IEquatable<T>
    {
        // A nonpositive window disables filtering. Every path returns a new list.
        if (noRevisitCuts <= 0) return [.. candidates];
        var recent = recentPicks.Skip(Math.Max(0, recentPicks.Count - noRevisitCuts)).ToList();
        var fresh = candidates.Where(c => !recent.Contains(c)).ToList();
        // When every candidate was picked recently, all of them come back, so a non-empty input
        // always leaves a pick.
        return fresh.Count > 0 ? fresh : [.. candidates];
    }

    /// <summary>
    /// A nonpositive threshold never forces a return to the wide shot.
    /// </summary>
    public static bool ShouldReturnToWide(int shotsSinceWide, int returnAfterShots) =>
        returnAfterShots > 0 && shotsSinceWide >= returnAfterShots;

    /// <summary>With a uniform <paramref name="u"/>, true with probability 1 - 1/bias once bias exceeds one.</summary>
    public static bool SteerPhraseStart(double bias, double u) => bias > 1 && u < 1 - 1 / bias;
}
