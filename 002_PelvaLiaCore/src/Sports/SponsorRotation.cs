namespace PelvaLia.Core.Sports;

/// <summary>
/// Decides which sponsor comes next for a placement. Pure: the caller passes the sponsors, the log
/// (earlier exposures plus the ones already charged for this game), the sponsor on screen, the clock
/// and the required separation. The result is deterministic - there is no randomness - so a
/// rehearsal can be replayed and still run the same order.
///
/// Three rules, in order:
/// 1. Separation: the same sponsor does not come back before the separation has passed.
/// 2. Guaranteed: whoever is furthest below their guaranteed exposures for the game comes before
///    anyone else - the contractual minimum is paid before the most-seen are repeated.
/// 3. Weighting: past those, the sponsor with the lowest delivered share relative to their weight,
///    then the one not seen the longest. A zero weight counts as a very small weight.
///
/// When nobody is clear of the separation, the longest-unseen sponsor other than the current one
/// comes next (the current one only when there is no other): otherwise the engine would stop.
/// </summary>
public static class SponsorRotation
{
    public static Sponsor Next(IReadOnlyList<Sponsor> sponsors, SponsorPlacement placement,
                               IReadOnlyList<SponsorExposure> log, Guid? current,
                               DateTime now, double separation)
    {
        var pool = sponsors.Where(s => s.IsActive && s.Placements.Contains(placement)
                                       && s.Name.Length > 0).ToList();
        if (pool.Count == 0) return null;

        var delivered = new Dictionary<Guid, int>();
        var lastHere = new Dictionary<Guid, DateTime>();
        foreach (var e in log)
        {
            // Delivered counts exposures in every placement, so the guarantee is per game across
            // placements. The last-seen time is kept for this placement only.
            delivered[e.SponsorID] = delivered.GetValueOrDefault(e.SponsorID) + 1;
            // The latest start is kept, so the log need not be in time order.
            if (e.Placement == placement)
                lastHere[e.SponsorID] = lastHere.TryGetValue(e.SponsorID, out var seen) && seen > e.StartedAt ? seen : e.StartedAt;
        }

        // A sponsor never seen here counts from DateTime.MinValue, so it ranks as the one unseen
        // longest.
        double SinceLastHere(Sponsor s) => (now - (lastHere.TryGetValue(s.Id, out var seen) ? seen : DateTime.MinValue)).TotalSeconds;

        var eligible = pool.Where(s => SinceLastHere(s) >= separation && s.Id != current).ToList();
        if (eligible.Count == 0)
        {
            // Nobody can be separated from the last spot: longest unseen, the current one only as a last resort.
            var any = pool.Where(s => s.Id != current).ToList();
            return (any.Count > 0 ? any : pool).MaxBy(SinceLastHere);
        }

        double totalWeight = eligible.Sum(s => Math.Max(0.01, s.Weight));
        // The +1 keeps the share defined before anyone has aired. With weights 3 and 1 and 2 and 0
        // delivered, 0.75 - 2/3 ≈ 0.08 stands against 0.25 - 0 = 0.25, so the second sponsor goes
        // next.
        double totalDelivered = eligible.Sum(s => delivered.GetValueOrDefault(s.Id)) + 1;
        int GuaranteedLeft(Sponsor s) => Math.Max(0, s.GuaranteedPerGame - delivered.GetValueOrDefault(s.Id));
        double Undershoot(Sponsor s) => Math.Max(0.01, s.Weight) / totalWeight -
                                        delivered.GetValueOrDefault(s.Id) / totalDelivered;
        var byStar = Comparer<Sponsor>.Create((a, b) =>
        {
            if (GuaranteedLeft(a) != GuaranteedLeft(b)) return GuaranteedLeft(b).CompareTo(GuaranteedLeft(a));
            // Shares within 1e-9 count as equal and fall through to the time since last seen.
            if (Math.Abs(Undershoot(a) - Undershoot(b)) > 1e-9) return Undershoot(b).CompareTo(Undershoot(a));
            return SinceLastHere(b).CompareTo(SinceLastHere(a));
        });
        // OrderBy is stable, so sponsors tied on every rule keep their order in the list.
        return eligible.OrderBy(s => s, byStar).First();
    }
}
