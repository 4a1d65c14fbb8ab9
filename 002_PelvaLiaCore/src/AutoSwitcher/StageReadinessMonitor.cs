namespace PelvaLia.Core.AutoSwitcher;

/// <summary>Readiness from occupancy + motion; occupied means settled, motion alone means approaching.</summary>
public static class StageReadinessMonitor
{
    public static StageReadiness Classify(bool? occupied, bool? motion)
    {
        // Null counts as false, and occupancy implies motion, so (true, false) is Settled.
        // Approaching needs motion without occupancy.
        bool occ = occupied == true;
        bool mot = motion == true || occ;
        if (!occ && !mot) return StageReadiness.Empty;
        if (!occ && mot) return StageReadiness.Approaching;
        return StageReadiness.Settled;
    }

    /// <summary>Empty → Approaching is the "someone is about to arrive" edge.</summary>
    public static bool ShouldFire(StageReadiness previous, StageReadiness now) =>
        previous == StageReadiness.Empty && now == StageReadiness.Approaching;
}
