namespace PelvaLia.Core.Creators;

/// <summary>
/// The reference speed-ramp curve, shared by video and audio so a rendered slow-down moves the
/// picture and the voice identically: full speed, ease down to a slow rate, hold, ease back up
/// to full speed before the clip ends.
/// </summary>
public sealed record SpeedRampProfile(
    double ClipSeconds,
    double SlowRate,
    double RampInAt,
    double RampInLength,
    double RampOutLength)
{
    public const int Steps = 2400;

    /// <summary>
    /// Rules the curve relies on: the clip is at least 0.5 s and the slow rate stays within
    /// 0.05..1. Ramp-out is fitted first, then the ramp-in start, then the ramp-in length in what
    /// remains, so the three segments never overlap or run past the clip.
    /// </summary>
    public SpeedRampProfile Normalized()
    {
        var clip = Math.Max(0.5, double.IsFinite(ClipSeconds) ? ClipSeconds : 0.5);
        var slow = Math.Clamp(double.IsFinite(SlowRate) ? SlowRate : 1.0, 0.05, 1.0);
        var rampOut = Math.Min(Math.Max(0, RampOutLength), clip);
        var rampIn = Math.Max(0, Math.Min(Math.Max(0, RampInAt), clip - rampOut));
        var rampInLength = Math.Max(0, Math.Min(Math.Max(0, RampInLength), clip - rampOut - rampIn));
        return new SpeedRampProfile(clip, slow, rampIn, rampInLength, rampOut);
    }

    static double Smooth(double t)
    {
        var x = Math.Clamp(t, 0, 1);
        return x * x * (3 - 2 * x);
    }

    /// <summary>Instantaneous source seconds per output second at clip-time u.</summary>
    public double SpeedAt(double u)
    {
        var p = Normalized();
        var rampInEnd = p.RampInAt + p.RampInLength;
        var rampOutStart = p.ClipSeconds - p.RampOutLength;
        if (u <= p.RampInAt) return 1;
        // A zero-length ramp never reaches this division, because u <= RampInAt has already
        // returned.
        if (u < rampInEnd) return 1 + (p.SlowRate - 1) * Smooth((u - p.RampInAt) / p.RampInLength);
        if (u <= rampOutStart) return p.SlowRate;
        if (u < p.ClipSeconds) return p.SlowRate + (1 - p.SlowRate) * Smooth((u - rampOutStart) / p.RampOutLength);
        return 1;
    }

    /// <summary>Cumulative output seconds at each of the Steps+1 sample boundaries.</summary>
    public double[] Table()
    {
        var p = Normalized();
        var dt = p.ClipSeconds / Steps;
        var t = new double[Steps + 1];
        // Output time per step is dt divided by the speed at the step's midpoint. At a 0.5 rate,
        // each 1/2400 of the clip takes twice as long. Speed is never below 0.05, so the division
        // is safe.
        for (var i = 1; i <= Steps; i++) t[i] = t[i - 1] + dt / SpeedAt((i - 0.5) * dt);
        return t;
    }

    public double OutputSeconds { get { var t = Table(); return t[^1]; } }

    /// <summary>Piecewise-linear inversion: source time for a given output time.</summary>
    public double SourceTime(double output, double[]? table = null)
    {
        var p = Normalized();
        // FramePlan passes its table here so the 2400 samples are not rebuilt for every frame.
        table ??= Table();
        var o = Math.Clamp(output, 0, table[^1]);
        int lo = 0, hi = table.Length - 1;
        while (hi - lo > 1)
        {
            var mid = (lo + hi) / 2;
            if (table[mid] <= o) lo = mid; else hi = mid;
        }
        var span = table[hi] - table[lo];
        var f = span > 0 ? (o - table[lo]) / span : 0.0;
        // The fractional sample index maps back to source seconds. For example, lo 1200 and f 0.5
        // in a 4 s clip give 1200.5 / 2400 * 4 = 2.00083 s.
        return (lo + f) / Steps * p.ClipSeconds;
    }

    /// <summary>One source timestamp per output frame at the given output fps (the video's own plan).</summary>
    public double[] FramePlan(double fps)
    {
        if (fps <= 0) return [];
        var table = Table();
        // The count includes the frame at output time 0. For example, 3.0 s at 30 fps gives 91
        // frames.
        var count = Math.Max(1, (int)Math.Floor(table[^1] * fps) + 1);
        var plan = new double[count];
        for (var i = 0; i < count; i++) plan[i] = SourceTime(i / fps, table);
        return plan;
    }

    public static SpeedRampProfile From(CinematicStageTuning t, double? availableSeconds = null) => new SpeedRampProfile(
        Math.Min(t.SpeedRampClipSeconds, availableSeconds ?? t.SpeedRampClipSeconds),
        t.SpeedRampSlowRate, t.SpeedRampInAtSeconds, t.SpeedRampInSeconds, t.SpeedRampOutSeconds).Normalized();
}
