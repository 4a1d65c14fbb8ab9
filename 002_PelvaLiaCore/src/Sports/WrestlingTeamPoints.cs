namespace PelvaLia.Core.Sports;

/// <summary>Team standings from finished bouts: Bye 0, Points or Decision 2, Major 3,
/// Tech Fall 3.5, anything else 4. <see cref="Moves"/> lists the move keys with their
/// point values.</summary>
public static class WrestlingTeamPoints
{
    public static double Points(BoutResult result) => result switch
    {
        BoutResult.Bye => 0,
        BoutResult.Points or BoutResult.Decision => 2,
        BoutResult.Major => 3,
        BoutResult.TechFall => 3.5,
        _ => 4,
    };

    /// <summary>Points per club (competitors without a club are left out), highest first,
    /// ties ordered by club name.</summary>
    public static List<(string Team, double Points)> Standings(SportsTournament tournament)
    {
        var points = new Dictionary<string, double>();
        foreach (var division in tournament.Divisions)
        {
            // Seeds each club that has a competitor at 0, so clubs without wins still get a row.
            foreach (var club in division.Competitors.Where(c => c.Club.Length > 0))
                points[club.Club] = points.GetValueOrDefault(club.Club);
            foreach (var round in division.Rounds)
            foreach (var match in round.Matches)
            {
                // A bout with no winner or no result yet adds nothing.
                if (match.Winner is not { } winner || match.Result is not { } result)
                    continue;
                // A winner not found in this division, or one with no club, scores for nobody.
                var club = division.CompetitorOf(winner)?.Club;
                if (club is { Length: > 0 })
                    points[club] = points.GetValueOrDefault(club) + Points(result);
            }
        }
        // Most points first, then ordinal club name: A 6, B 6, C 8 orders C, A, B.
        return points.Select(p => (p.Key, p.Value)).OrderBy(t => t, Comparer<(string Team, double Points)>.Create(
            (a, b) => a.Points != b.Points ? b.Points.CompareTo(a.Points) : string.CompareOrdinal(a.Team, b.Team))).ToList();
    }

    public static readonly (string Key, int Points)[] Moves =
        [("TD", 3), ("ESC", 1), ("REV", 2), ("NF2", 2), ("NF3", 3), ("NF4", 4), ("PEN", 1)];
}
