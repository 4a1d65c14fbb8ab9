namespace PelvaLia.Core.Cameras;


/// <summary>The user's "forget" dial: the number of DAYS a camera may be gone before the
/// app stops remembering it. Discrete stops (a slider snaps to one). The table has 14
/// stops, from 0 to 7 days. A negative value snaps to -1 = NEVER.</summary>
public static class StaleMemoryHorizon
{
    /// <summary>
    /// Stops are in days: 0.020833 is 30 minutes and 0.041666 is one hour, then 2, 4, 8 and 12
    /// hours before whole days.
    /// </summary>
    public static readonly double[] Stops =
    [
        0, 0.020833333333333332, 0.041666666666666664, 0.08333333333333333, 0.16666666666666666,
        0.3333333333333333, 0.5, 1, 2, 3, 4, 5, 6, 7,
    ];

    /// <summary>
    /// Ties go to the smaller stop because OrderBy is stable, so 1.5 snaps to 1. Anything above 7
    /// snaps to 7.
    /// </summary>
    public static double Snap(double days) => days < 0 ? -1 : Stops.OrderBy(s => Math.Abs(s - days)).First();

    /// <summary>Whether a last-seen stamp has outlived the horizon. -1 = never stale.</summary>
    public static bool IsStale(double? lastSeenSeconds, double nowSeconds, double days) =>
        days >= 0 && lastSeenSeconds is double last && last < nowSeconds - days * 86400;
}
