namespace PelvaLia.Core.Creators;

/// <summary>
/// Linear blend of two source frames: a slow span re-presents source frames at a fraction of
/// playback speed, and blending each one with the next frame smears motion across the slow
/// span instead of doubling or stuttering.
/// </summary>
public static class FrameBlend
{
    /// <summary>Linear position of source time between two captured frames; 0 when unbounded or inverted.</summary>
    public static double Position(double time, double earlier, double? later)
    {
        // Returning 0 means the earlier frame is shown alone.
        if (later is not { } t2 || t2 <= earlier) return 0;
        return Math.Clamp((time - earlier) / (t2 - earlier), 0, 1);
    }

    /// <summary>
    /// A position within 0.001 of the earlier frame counts as that frame, so no blend is needed.
    /// </summary>
    public static bool IsBetween(double position) => position is > 0.001 and < 1;

    const int Scale = 256;

    public static void Blend(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b, double position, Span<byte> dest)
    {
        // The weights are 8-bit fixed point and sum to 256, with +128 rounding before the shift.
        // Position 0.25 gives weight 64, so a 200 and b 100 yield 175. Only the shortest span's
        // length is written.
        var scale = (int)Math.Round(Math.Clamp(position, 0, 1) * Scale);
        var count = Math.Min(Math.Min(a.Length, b.Length), dest.Length);
        for (var i = 0; i < count; i++)
            dest[i] = (byte)((a[i] * (Scale - scale) + b[i] * scale + (Scale / 2)) >> 8);
    }
}
