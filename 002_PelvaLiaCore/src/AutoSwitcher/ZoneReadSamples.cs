using PelvaLia.Core.Models;

namespace PelvaLia.Core.AutoSwitcher;

/// <summary>
/// Observe-first soak-diagnostics accumulator: ring of (time, tier) zone
/// reads, retained per timings.ZoneSampleRetentionSeconds, never affecting
/// any decision. Distribution gives the percentages of each tier over a
/// trailing window (0-100, rounded away from zero).
/// </summary>
public sealed class ZoneReadSamples
{
    private AutoSwitcherTimings _timings;
    private readonly List<(double Time, ZoneTier Tier)> _samples = new();

    public ZoneReadSamples(AutoSwitcherTimings timings)
    {
        _timings = timings;
    }

    public void Add(double now, ZoneTier tier)
    {
        _samples.Add((now, tier));
        var cutoff = now - _timings.ZoneSampleRetentionSeconds;
        // Trimming from the front assumes reads arrive in time order; an older read added later
        // would stay past its retention.
        var keepFrom = _samples.FindIndex(s => s.Time >= cutoff);
        if (keepFrom > 0)
        {
            _samples.RemoveRange(0, keepFrom);
        }
        else if (keepFrom < 0)
        {
            // Only reached when the read just added is itself before the cutoff, which needs a
            // negative retention; the ring is then emptied.
            _samples.Clear();
        }
    }

    /// <summary>
    /// (face, person, motion, empty) percentages over the trailing window,
    /// each rounded away from zero; all zeros when the window is empty.
    /// </summary>
    public (int Face, int Person, int Motion, int Empty) Distribution(double now, double windowSeconds)
    {
        // The window is inclusive at its edge and can only see retained reads, however long
        // windowSeconds is.
        var window = _samples.Where(s => now - s.Time <= windowSeconds).ToList();
        if (window.Count == 0)
        {
            return (0, 0, 0, 0);
        }

        // For example, 2 face reads out of 3 give 66.67, which rounds to 67. Because each share is
        // rounded on its own, the four can sum to 99 or 101.
        int Pct(Func<ZoneTier, bool> f) =>
            (int)Math.Round(100.0 * window.Count(s => f(s.Tier)) / window.Count, MidpointRounding.AwayFromZero);

        return (
            Pct(t => t == ZoneTier.Face),
            Pct(t => t == ZoneTier.Person),
            Pct(t => t == ZoneTier.Motion),
            Pct(t => t <= ZoneTier.Empty));
    }
}
