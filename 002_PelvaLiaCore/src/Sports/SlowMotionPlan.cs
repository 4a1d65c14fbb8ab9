namespace PelvaLia.Core.Sports;

/// <summary>
/// Picks the frames a slow-motion replay is built from.
///
/// A rate of 0.5 is half speed, which is twice as many output frames as the
/// source has: one new frame between each pair of old ones, made by blending
/// the two neighbouring source frames.
/// </summary>
public static class SlowMotionPlan
{
    /// <summary>
    /// Which two source frames each output frame is built from, and where between
    /// them: (first, weight of the second; 0 is the first frame alone). The last
    /// source frame is held rather than required to have a successor, so the clip
    /// ends on what would have ended it.
    /// </summary>
    public static List<(int, double)> BlendPlan(int sourceFrameCount, double rate)
    {
        var plan = new List<(int, double)>();
        // No frames, a rate of zero or less, or a rate above 1 (a speed-up) gives an empty plan.
        if (sourceFrameCount <= 0 || rate <= 0 || rate > 1) return plan;
        // For example, 5 frames at 0.5 gives floor(4 / 0.5) + 1 = 9 outputs at positions 0, 0.5, …
        // 4, and the last is (4, 0).
        int outputs = (int)Math.Floor((sourceFrameCount - 1) / rate) + 1;
        for (int i = 0; i < outputs; i++)
        {
            double position = i * rate;
            // Min keeps the frame index inside the source.
            int frame = Math.Min((int)position, sourceFrameCount - 1);
            plan.Add((frame, position - frame));
        }
        return plan;
    }
}
