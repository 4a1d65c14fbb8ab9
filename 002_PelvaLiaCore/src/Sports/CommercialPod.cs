namespace PelvaLia.Core.Sports;

/// <summary>
/// Plans a halftime commercial break: HOW MANY spots fit and WHICH sponsors fill them. Pure.
///
/// The sponsor of every spot comes from <see cref="SponsorRotation"/> (guarantee first, then
/// weighting, then the one unseen longest), never the same sponsor twice running while another is
/// available. Within that sponsor the commercial that has aired least recently plays, and each
/// commercial plays at most once per break. The break ends when the clip count is reached, when
/// the next spot would overrun the seconds budget, or when the chosen sponsor has no commercial
/// left.
/// </summary>
public static class CommercialPod
{
    /// <summary>
    /// Plans the break. <paramref name="played"/> carries, for every commercial that has ever
    /// aired, when it last did; a commercial that has never aired comes first.
    /// </summary>
    public static List<CommercialPick> Plan(
        IReadOnlyList<Sponsor> sponsors, IReadOnlyList<SponsorExposure> log,
        IReadOnlyDictionary<Guid, DateTime> played,
        CommercialPodLimit limit, int count, double seconds, DateTime now)
    {
        // Only sponsors with at least one active spot of positive length take part. With none, the
        // break is empty.
        var active = sponsors.Where(s => s.Commercials.Any(c => c.IsActive && c.DurationSeconds > 0)).ToList();
        var plan = new List<CommercialPick>();
        if (active.Count == 0) return plan;
        // A working copy of the log: the commercials already chosen are charged to it, so the
        // rotation sees them before the log on disk has grown.
        var working = log.ToList();
        var used = new HashSet<Guid>();
        var total = 0.0;
        Guid? previous = null;

        do
        {
            if (limit == CommercialPodLimit.Clips && plan.Count >= Math.Max(0, count)) break;

            var sponsor = SponsorRotation.Next(active, SponsorPlacement.Commercial, working, previous, now, 0);
            if (sponsor == null) break;

            var spots = sponsor.Commercials.Where(c => c.IsActive && c.DurationSeconds > 0 && !used.Contains(c.Id)).ToList();
            // The chosen sponsor having nothing unused ends the whole break, even when other
            // sponsors still have spots.
            if (spots.Count == 0) break;

            // The spot on offer is the one that aired longest ago; one that never has comes first.
            var spot = spots.MinBy(c => played.TryGetValue(c.Id, out var at) ? at : DateTime.MinValue);
            // A spot that would overrun ends the break, and no shorter spot is tried. With 60
            // seconds, 45 used and a 30-second spot next, the break stops at 45.
            if (limit == CommercialPodLimit.Seconds && total + spot.DurationSeconds > seconds) break;

            plan.Add(new CommercialPick(sponsor.Id, spot));
            used.Add(spot.Id);
            total += spot.DurationSeconds;
            previous = sponsor.Id;
            // The spot is charged at now with its length, so delivered counts and guarantees shift
            // before the next pick.
            working.Add(new SponsorExposure(sponsor.Id, sponsor.Name, SponsorPlacement.Commercial, now, spot.DurationSeconds));
        } while (plan.Count <= 200);  // safety: never an endless break

        return plan;
    }
}
