namespace PelvaLia.Core.Sports;

/// <summary>
/// Placings and standings for a field event, derived live from the results.
/// </summary>
public sealed record FieldStanding(FieldEntry Entry, int HeatNumber, int Place);

/// <summary>
/// Ranks a complete field event's marks.
/// </summary>
public static class FieldRanking
{
    /// <summary>
    /// Marks closer than 0.0005 count as dead level. 7.1201 and 7.1204 tie, but 7.12 and 7.13 do
    /// not.
    /// </summary>
    private static bool Same(double a, double b) => Math.Abs(a - b) < 0.0005;

    private static int Compare(FieldEntry a, FieldEntry b, FieldOrder order)
    {
        // Only finished entries reach this through SortedFinished; a missing mark would compare as
        // 0.
        double ma = a.Mark.GetValueOrDefault(), mb = b.Mark.GetValueOrDefault();
        return Same(ma, mb)
            ? a.Lane.CompareTo(b.Lane)                                // dead level: lane breaks the tie
            : order == FieldOrder.LowestFirst ? ma.CompareTo(mb) : mb.CompareTo(ma);
    }

    private static List<FieldEntry> SortedFinished(IEnumerable<FieldEntry> entries, FieldOrder order)
    {
        var comparer = Comparer<FieldEntry>.Create((a, b) => Compare(a, b, order));
        return entries.Where(e => e.IsFinished).OrderBy(e => e, comparer).ToList();
    }

    /// <summary>Place per finished entry, by mark.</summary>
    public static Dictionary<Guid, int> Places(IEnumerable<FieldEntry> entries, FieldOrder order)
    {
        var sorted = SortedFinished(entries, order);
        var places = new Dictionary<Guid, int>();
        double? previous = null;
        int place = 0;
        for (int i = 0; i < sorted.Count; i++)
        {
            // Each mark is checked against the one just before it. Marks 8.10, 8.10, 7.95 give
            // places 1, 1, 3.
            double? mark = sorted[i].Mark!.Value;
            // A dead-level mark shares one place; the next place leaves a gap.
            if (previous is double prev && Same(prev, mark!.Value))
                places[sorted[i].Id] = place;
            else
                places[sorted[i].Id] = place = i + 1;
            previous = mark;
        }
        return places;
    }

    /// <summary>Finished entries first by mark, then everyone else by lane.</summary>
    public static List<FieldEntry> Ranked(IReadOnlyList<FieldEntry> entries, FieldOrder order)
    {
        var finished = SortedFinished(entries, order);
        // Pending entries come after every finished one. Entries neither pending nor finished come
        // last.
        var pending = entries.Where(e => e.Status == FieldResultStatus.Pending).OrderBy(e => e.Lane).ToList();
        var other = entries.Where(e => e.Status != FieldResultStatus.Pending && !e.IsFinished).OrderBy(e => e.Lane).ToList();
        return [.. finished, .. pending, .. other];
    }

    /// <summary>Every finished entry with its heat and place. The results view.</summary>
    public static List<FieldStanding> Standings(FieldRace race, FieldOrder order)
    {
        var heats = race.Heats.SelectMany(h => h.Entries.Select(e => (h.Number, e))).ToList();
        var heatOf = new Dictionary<Guid, int>();
        // An entry listed in more than one heat keeps the first heat's number.
        foreach (var (number, entry) in heats) heatOf.TryAdd(entry.Id, number);

        var entries = heats.Select(a => a.e).ToList();
        // Places are ranked across all heats together, so they are overall places, not places
        // within a heat.
        var places = Places(entries, order);
        return SortedFinished(entries, order)
            .Select(e => new FieldStanding(e, heatOf.GetValueOrDefault(e.Id), places.GetValueOrDefault(e.Id)))
            .ToList();
    }

    /// <summary>Next entry to finish: the best seed still pending.</summary>
    public static Guid? NextToFinish(IReadOnlyList<FieldEntry> entries, FieldOrder order)
    {
        FieldEntry? best = null;
        foreach (var e in entries.Where(e => e.Status == FieldResultStatus.Pending))
        {
            // The first pending entry is kept even without a seed. A seeded entry replaces an
            // unseeded best, but an unseeded one never displaces a best. Equal seeds keep the
            // earlier entry.
            if (best == null) { best = e; continue; }
            if (e.Seed is not double s) continue;
            if (best.Seed is not double b) { best = e; continue; }
            if (order == FieldOrder.LowestFirst ? s < b : s > b) best = e;
        }
        return best?.Id;
    }
}
