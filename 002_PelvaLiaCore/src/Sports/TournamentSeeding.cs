using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Sports;

/// <summary>Ways to order a roster, and the one arithmetic that keeps a pool and its bracket in agreement.</summary>
public static class TournamentSeeding
{
    private static int CompareRank(TournamentCompetitor a, TournamentCompetitor b)
    {
        // A lower rank number sorts first, and ranked sorts before unranked. Anything left is
        // ordered by name, ordinal.
        if (a.Rank is { } ar && b.Rank is { } br && ar != br) return ar.CompareTo(br);
        if (a.Rank != null && b.Rank == null) return -1;
        if (b.Rank != null && a.Rank == null) return 1;
        return string.CompareOrdinal(a.Name, b.Name);
    }

    /// <summary>Best win ratio, then indicator, then touches scored. Ties keep their rank order.</summary>
    public static List<TournamentCompetitor> PoolRanking(IEnumerable<TournamentCompetitor> competitors) =>
        competitors.OrderBy(c => c, Comparer<TournamentCompetitor>.Create((a, b) =>
        {
            // A tolerance lets ratios that differ only by floating-point rounding compare as a
            // tie.
            if (Math.Abs(a.WinRatio - b.WinRatio) > 1e-9) return b.WinRatio.CompareTo(a.WinRatio);
            if (a.Indicator != b.Indicator) return b.Indicator.CompareTo(a.Indicator);
            if (a.TouchesScored != b.TouchesScored) return b.TouchesScored.CompareTo(a.TouchesScored);
            return CompareRank(a, b);
        })).ToList();

    public static List<TournamentCompetitor> RankOrder(IEnumerable<TournamentCompetitor> competitors) =>
        competitors.OrderBy(c => c, Comparer<TournamentCompetitor>.Create(CompareRank)).ToList();

    /// <summary>
    /// How many of a pool's competitors make the direct elimination portion. Two is a floor
    /// even if the cut works out lower, unless there are fewer competitors than that.
    /// </summary>
    public static int AdvancingCount(int total, double cutPercent)
    {
        if (total <= 0) return 0;
        // The cut is clamped to 0–100. For example, 23 competitors with a 20% cut gives 18.4,
        // which becomes 19.
        double scaled = total * (100 - Math.Min(Math.Max(cutPercent, 0), 100)) / 100;
        // The 1e-9 stops a product that should be whole, e.g. 18.000000001, from rounding up. A
        // 100% cut still keeps 2, and a single competitor keeps 1.
        return Math.Min(total, Math.Max(Math.Min(2, total), (int)Math.Ceiling(scaled - 1e-9)));
    }
}

public static class AdvanceProblemInfo
{
    /// <summary>
    /// Any problem not listed gets the next-round-decided message.
    /// </summary>
    public static string Message(this AdvanceProblem p) => L10n.Get(p switch
    {
        AdvanceProblem.NoSuchMatch            => "That bout is no longer in the bracket.",
        AdvanceProblem.NotInMatch             => "That competitor is not in this bout.",
        AdvanceProblem.NotReady               => "This bout is still waiting for a competitor.",
        _                                     => "The next round's bout is already decided. Undo that one first.",
    });
}
