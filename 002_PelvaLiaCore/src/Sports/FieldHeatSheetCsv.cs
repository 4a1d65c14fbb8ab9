/*
 * Turns heat-sheet text into a list of events, each holding its heats and each heat its entries.
 * Rows come from RosterCsv.Records. CsvColumns finds each column by any of several header
 * spellings, so a column that isn't there gives a null index. Each row with a name is filed under
 * an event, found by its number or else its name, then under a heat found by its number. All the
 * sorting happens once every row has been placed. SplitEvent separates a leading number from the
 * event text.
 */
using System.Globalization;

namespace PelvaLia.Core.Sports;

/// <summary>
/// A heat sheet as a spreadsheet: each row is one entry, with the event, the heat, the lane, the
/// competitor, the club and — optionally — the seed mark. Order and spelling don't matter: the
/// columns are found by name.
/// </summary>
public static class FieldHeatSheetCsv {
    public const string NoSwimmers = "No swimmers found. The first row must name the columns: event, heat, lane, name, team, seed.";

    /// <summary>The events parsed from <paramref name="text"/>, with each event's heats and entries.</summary>
    public static List<FieldRace> Parse(string text) {
        List<List<string>> records = RosterCsv.Records(text);
        if (records.Count == 0) return [];
        CsvColumns columns = new(records[0]);
        // An event cell may carry both the number and the name, such as "12 Boys 50 Free", which
        // SplitEvent separates below.
        int? event_ = columns.Index(["event", "event #", "event number", "event no", "evt"]);
        int? race = columns.Index(["event name", "race", "description", "event description"]);
        int? heat = columns.Index(["heat", "heat #", "heat number"]);
        int? lane = columns.Index(["lane", "lane #"]);
        int? name = columns.Index(["name", "swimmer", "athlete", "runner", "competitor", "full name"]);
        int? first = columns.Index(["first", "first name", "firstname"]);
        int? last = columns.Index(["last", "last name", "lastname", "surname"]);
        int? team = columns.Index(["team", "club", "school", "affiliation"]);
        int? seed = columns.Index(["seed", "seed time", "entry time", "seed mark", "entry"]);

        List<FieldRace> races = [];
        Dictionary<string, int> byName = [];
        foreach (List<string> row in records.Skip(1)) {
            string person = CsvColumns.PersonName(row, name, first, last);
            // Rows with no name are skipped, so blank or heading rows add nothing.
            if (person.Length == 0) continue;
            (int? number, string eventText) = SplitEvent(CsvColumns.Value(row, event_));
            string raceName = CsvColumns.Value(row, race).Length == 0 ? eventText : CsvColumns.Value(row, race);
            // Events are grouped by number when there is one, otherwise by name. Two rows with
            // number 4 but different names land in one event, and the first name seen is kept.
            string key = number?.ToString(CultureInfo.InvariantCulture) ?? raceName;
            if (!byName.TryGetValue(key, out int index)) {
                // An event without a number gets its position, so a third new event becomes 3.
                races.Add(new FieldRace { Number = number ?? races.Count + 1, Name = raceName });
                index = races.Count - 1;
                byName[key] = index;
            }
            // A blank or unreadable heat puts the entry in heat 1.
            int heatNumber = CsvColumns.Int(CsvColumns.Value(row, heat)) ?? 1;
            int heatIndex = races[index].Heats.FindIndex(x => x.Number == heatNumber);
            if (heatIndex < 0) {
                races[index].Heats.Add(new FieldHeat { Number = heatNumber });
                heatIndex = races[index].Heats.Count - 1;
            }
            // With no lane, the entry takes its place in arrival order, so the third such entry in
            // a heat gets lane 3.
            int lineThrough = CsvColumns.Int(CsvColumns.Value(row, lane)) ?? races[index].Heats[heatIndex].Entries.Count + 1;
            races[index].Heats[heatIndex].Entries.Add(new FieldEntry {
                Lane = lineThrough, Name = person, Team = CsvColumns.Value(row, team), Seed = FieldMark.Parse(CsvColumns.Value(row, seed)),
            });
        }
        // Sorting happens only after every row is placed, so a sheet listed out of order still
        // comes out by heat and lane.
        foreach (FieldRace race2 in races) {
            race2.Heats = race2.Heats.OrderBy(h => h.Number).ToList();
            foreach (FieldHeat heat2 in race2.Heats) heat2.Entries = heat2.Entries.OrderBy(e => e.Lane).ToList();
        }
        return races.OrderBy(r => r.Number).ToList();
    }

    /// <summary>The number a heat sheet writes in front of an event name, if it has one.</summary>
    public static (int? Number, string Name) SplitEvent(string text) {
        string trimmed = text.Trim(' ', '\t');
        // For "12. Boys 50 Free" the digits are "12", and the trimmed remainder "Boys 50 Free"
        // becomes the name. Without leading digits, the whole trimmed text is the name and the
        // number is null.
        string digits = new(trimmed.TakeWhile(char.IsNumber).ToArray());
        if (CsvColumns.Int(digits) is not int number) return (null, trimmed);
        return (number, trimmed[digits.Length..].Trim(' ', '.', '-', '#', ':'));
    }
}
