namespace PelvaLia.Core.Sports;

/// <summary>
/// A score sheet as a spreadsheet: each row is one player — name, club, pairing, tee time, a total or
/// to-par start, and optionally a score for every hole.
/// </summary>
public static class GolfFieldCsv {
    public const string NoPlayers =
        "No players found. The first row must name the columns: name, group, tee time, to par.";

    /// <summary>The players on a sheet, and the groups they play in.</summary>
    public static (List<GolfPlayer> Players, List<GolfGroup> Groups) Parse(string text, int holes = 18) {
        List<List<string>> records = RosterCsv.Records(text);
        if (records.Count == 0) return ([], []);
        CsvColumns columns = new(records[0]);
        int? name = columns.Index(["name", "player", "golfer", "full name"]);
        int? first = columns.Index(["first", "first name"]);
        int? last = columns.Index(["last", "last name", "surname"]);
        int? club = columns.Index(["club", "team", "school", "country"]);
        int? group = columns.Index(["group", "pairing", "grouping", "flight"]);
        int? tee = columns.Index(["tee", "tee time", "time"]);
        int? toPar = columns.Index(["to par", "topar", "par", "start", "total", "score"]);
        // One column per hole, under any of four spellings ("7", "h7", "hole 7", "hole7"). A hole
        // with no column scores null for everyone.
        List<int?> scores = Enumerable.Range(1, holes).Select(n =>
            columns.Index([$"{n}", $"h{n}", $"hole {n}", $"hole{n}"])).ToList();

        List<GolfPlayer> players = [];
        Dictionary<int, GolfGroup> groups = [];
        foreach (List<string> row in records.Skip(1)) {
            string person = CsvColumns.PersonName(row, name, first, last);
            if (person.Length == 0) continue;
            // Group 0 means ungrouped: such a player is kept but starts no group.
            int number = CsvColumns.Int(CsvColumns.Value(row, group)) ?? 0;
            List<int?> holeScores = scores.Select(hc => CsvColumns.Int(CsvColumns.Value(row, hc))).ToList();
            players.Add(new GolfPlayer {
                Name = person, Club = CsvColumns.Value(row, club), StartToPar = ParseToPar(CsvColumns.Value(row, toPar)) ?? 0,
                Scores = holeScores, Group = number,
            });
            // A group's tee time comes from the first of its players on the sheet.
            if (number > 0 && !groups.ContainsKey(number)) {
                groups[number] = new GolfGroup { Number = number, TeeTime = CsvColumns.Value(row, tee) };
            }
        }
        foreach ((int number, GolfGroup value) in groups.ToList()) {
            // A group stands on the hole after its slowest player's GolfScoring.Thru, capped at
            // the last hole. Players through 5 and 7 put it on 6; all through 18 leaves it on 18.
            int through = players.Where(p => p.Group == number).Select(p => GolfScoring.Thru(p)).DefaultIfEmpty(0).Min();
            value.Hole = Math.Min(holes, through + 1);
        }
        return (players, groups.Values.OrderBy(g => g.Number).ToList());
    }

    /// <summary>A start given as a number under par, or as a count over it ('+4', '2'), or 'E'.</summary>
    public static int? ParseToPar(string text) {
        // The typographic minus is turned into '-' so "−2" parses the same as "-2".
        string t = text.Trim(' ', '\t').Replace('−', '-');
        if (t.Equals("E", StringComparison.OrdinalIgnoreCase)) return 0;
        return CsvColumns.Int(t.StartsWith('+') ? t[1..] : t);
    }
}
