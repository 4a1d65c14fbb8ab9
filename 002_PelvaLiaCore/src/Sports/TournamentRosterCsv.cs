/*
 * Turns roster text into divisions of competitors. Columns are found by header name through
 * CsvColumns. Each named row becomes a TournamentCompetitor, filed under the division its row
 * names, or under defaultDivision when that cell is blank. Divisions are created in the order they
 * first appear, each taking the usesPools flag. Pool results are optional and fall back to zero.
 */
namespace PelvaLia.Core.Sports;

/// <summary>
/// A roster as a spreadsheet: name, club, seed, and the event or weight class, plus — where a pool
/// has been recorded — victories, bouts and touches, or a single indicator column in place of the
/// touches.
/// </summary>
public static class TournamentRosterCsv {
    public const string NoOne =
        "No one found. The first row must name the columns: name, club, seed, and the event or weight.";

    public static List<TournamentDivision> Parse(string text, string defaultDivision, bool usesPools) {
        List<List<string>> records = RosterCsv.Records(text);
        if (records.Count == 0) return [];
        CsvColumns columns = new(records[0]);
        int? name = columns.Index(["name", "fencer", "wrestler", "athlete", "competitor", "fighter", "full name"]);
        int? first = columns.Index(["first", "first name", "firstname"]);
        int? last = columns.Index(["last", "last name", "lastname", "surname"]);
        int? club = columns.Index(["club", "team", "school", "affiliation", "country"]);
        // A header of just "#" is read as the seed or rank.
        int? rank = columns.Index(["seed", "rank", "ranking", "rating seed", "#"]);
        int? division = columns.Index(["division", "event", "weight", "weight class", "class", "bracket"]);
        int? pool = columns.Index(["pool", "pool #", "pool number"]);
        // Single-letter headers count here, so "v" or "w" means victories and "m" or "b" means
        // bouts.
        int? victories = columns.Index(["v", "victories", "wins", "w"]);
        int? bouts = columns.Index(["m", "bouts", "matches", "b"]);
        int? scored = columns.Index(["ts", "touches scored", "scored"]);
        int? received = columns.Index(["tr", "touches received", "received"]);
        int? indicator = columns.Index(["ind", "indicator", "+/-"]);

        List<TournamentDivision> divisions = [];
        Dictionary<string, int> byName = [];
        foreach (List<string> row in records.Skip(1)) {
            string person = CsvColumns.PersonName(row, name, first, last);
            if (person.Length == 0) continue;
            string divisionName = CsvColumns.Value(row, division).Length == 0 ? defaultDivision : CsvColumns.Value(row, division);
            // Divisions are keyed by their exact text with the default comparer, so "Foil" and
            // "foil" become two divisions.
            if (!byName.TryGetValue(divisionName, out int index)) {
                divisions.Add(new TournamentDivision { Name = divisionName, UsesPools = usesPools });
                index = divisions.Count - 1;
                byName[divisionName] = index;
            }
            // Rank and Pool stay null when blank, while the result counts default to 0.
            var competitor = new TournamentCompetitor {
                Name = person, Club = CsvColumns.Value(row, club), Rank = CsvColumns.Int(CsvColumns.Value(row, rank)),
                Pool = CsvColumns.Int(CsvColumns.Value(row, pool)), Victories = CsvColumns.Int(CsvColumns.Value(row, victories)) ?? 0,
                Bouts = CsvColumns.Int(CsvColumns.Value(row, bouts)) ?? 0, TouchesScored = CsvColumns.Int(CsvColumns.Value(row, scored)) ?? 0,
                TouchesReceived = CsvColumns.Int(CsvColumns.Value(row, received)) ?? 0,
            };
            // A single indicator column, where that's how the sheet was kept: it's the difference
            // between the two touch columns, so the touches are taken from it.
            if (scored is null && received is null) {
                // Used only when neither touch column exists. "+5" gives 5 scored and 0 received.
                // "−3", written with a Unicode minus, becomes -3 and gives 0 scored and 3
                // received.
                int? difference = CsvColumns.Int(CsvColumns.Value(row, indicator).Replace("+", "").Replace('−', '-'));
                if (difference is int d) { competitor.TouchesScored = Math.Max(0, d); competitor.TouchesReceived = Math.Max(0, -d); }
            }
            divisions[index].Competitors.Add(competitor);
        }
        // Divisions come back in first-seen order, unsorted.
        return divisions;
    }
}
