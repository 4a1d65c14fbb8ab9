namespace PelvaLia.Core.Sports;

/// <summary>Timing shared by the sports graphics that fade in, hold and fade out.</summary>
public static class PlayerGraphicContext
{
    /// <summary>
    /// Opacity <paramref name="now"/> for a graphic shown at <paramref name="shownAt"/>: it fades
    /// in over <paramref name="fade"/> seconds, holds <paramref name="hold"/> seconds, then fades
    /// out. A hold of zero or less keeps it up until it is taken down.
    /// </summary>
    public static double Opacity(double now, double shownAt, double hold, double fade)
    {
        var t = now - shownAt;
        if (t < 0) return 0;
        var fadeIn = fade > 0 ? Math.Min(1, t / fade) : 1;
        if (hold <= 0 || t <= fade + hold) return fadeIn;
        return fade > 0 ? Math.Max(0, 1 - (t - fade - hold) / fade) : 0;
    }
}
