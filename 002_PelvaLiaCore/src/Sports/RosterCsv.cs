namespace PelvaLia.Core.Sports;

/// <summary>
/// Reads a roster out of a spreadsheet export, without knowing which service produced it.
/// </summary>
/// <remarks>
/// Columns are found by header name rather than position: number, first and last name (or a
/// single name column), position, class, hometown, club and consent, each under a few common
/// spellings. Rows with no name at all are skipped. `Merge` is kept apart from parsing so that
/// re-importing a team keeps what is already known about each player.
/// </remarks>
public static class RosterCsv
{
    public static List<SportsPlayer> Parse(string text)
    {
        var rows = Records(text);
        var players = new List<SportsPlayer>();
        // Empty or all-blank text gives an empty list.
        if (rows.Count == 0) return players;

        // First row is the header, whatever it is called.
        var header = rows[0].Select(c => c.ToLowerInvariant().Trim(' ', '\t')).ToList();
        // If several columns match, the leftmost one wins, whatever order the aliases are listed
        // in.
        int? Find(params string[] names)
        {
            for (var i = 0; i < header.Count; i++)
                if (names.Contains(header[i])) return i;
            return null;
        }

        var numberCol = Find("number", "#", "jersey", "no", "no.");
        var firstCol = Find("first", "first name", "firstname", "given name");
        var lastCol = Find("last", "last name", "lastname", "surname", "family name");
        var nameCol = Find("name", "player", "full name");
        var posCol = Find("position", "pos");
        var classCol = Find("class", "grade", "year");
        var townCol = Find("hometown", "town", "home town");
        var clubCol = Find("club", "school", "team");
        var consentCol = Find("consent", "release", "permission");

        foreach (var row in rows.Skip(1))
        {
            // A missing column or a short row gives an empty string rather than an index error.
            string Value(int? i) => i is int c && c < row.Count ? row[c].Trim(' ', '\t') : "";

            var first = Value(firstCol);
            var last = Value(lastCol);

            if (first.Length == 0 && last.Length == 0)
            {
                // One name column, split at the last space: "Ana Maria Lind" -> "Ana Maria", "Lind".
                var full = Value(nameCol);
                // A name with no space goes entirely into LastName.
                var split = full.LastIndexOf(' ');
                if (split >= 0) { first = full[..split]; last = full[(split + 1)..]; }
                else last = full;
            }
            if (first.Length == 0 && last.Length == 0) continue;

            // Only these values give consent, after lowercasing. Blank, "no" or anything else
            // gives none.
            var consent = Value(consentCol).ToLowerInvariant() is "yes" or "y" or "true" or "1" or "x";

            players.Add(new SportsPlayer
            {
                FirstName = first, LastName = last,
                Number = Value(numberCol),
                Position = Value(posCol),
                ClassYear = Value(classCol),
                Hometown = Value(townCol),
                Club = Value(clubCol),
                HasExportConsent = consent,
            });
        }
        return players;
    }

    /// <summary>
    /// Splits spreadsheet text into rows of cells: small enough to own, rather than take a
    /// dependency for the format that ships almost every roster feed.
    /// </summary>
    /// <remarks>
    /// Cells are separated by tab, comma or semicolon. Handles quoted cells containing the
    /// delimiter and a doubled quote inside one, skips empty rows, and strips a byte-order mark
    /// at the start.
    /// </remarks>
    public static List<List<string>> Records(string text)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var cell = new System.Text.StringBuilder();
        var quoted = false;

        // Normalising CRLF first keeps a quoted line break as a single \n inside the cell.
        var chars = text.Replace("\r\n", "\n").ToCharArray().ToList();
        // The mark must be removed before parsing, or the first header would match no alias.
        if (chars.Count > 0 && chars[0] == '\uFEFF') chars.RemoveAt(0);

        for (var i = 0; i < chars.Count; i++)
        {
            var c = chars[i];
            if (quoted)
            {
                if (c == '"')
                {
                    // A doubled quote inside a quoted cell becomes one literal quote: "a""b" reads
                    // as a"b.
                    if (i + 1 < chars.Count && chars[i + 1] == '"') { cell.Append('"'); i++; }
                    else quoted = false;
                }
                else cell.Append(c);
                continue;
            }

            switch (c)
            {
                // A quote opens quoting even in the middle of a cell: ab"c,d" reads as one cell,
                // abc,d.
                case '"': quoted = true; break;
                case '\t': case ',': case ';':
                    row.Add(cell.ToString()); cell.Clear(); break;
                case '\n': case '\r':
                    row.Add(cell.ToString()); cell.Clear();
                    // Rows whose cells are all empty, such as ",,", are dropped.
                    if (row.Any(f => f.Length > 0)) rows.Add(row);
                    row = [];
                    break;
                default: cell.Append(c); break;
            }
        }
        // This flushes the last row when there is no final newline. An unclosed quote leaves the
        // rest of the text in this cell.
        row.Add(cell.ToString());
        if (row.Any(f => f.Length > 0)) rows.Add(row);
        return rows;
    }

    /// <summary>Adds imported players to a team, updating the ones it already has.</summary>
    /// <remarks>
    /// Players match when both number and last name agree; an imported player without a number
    /// is always added. A matched player keeps the existing id and headshot, and keeps consent
    /// once it has been given. Returns how many were added and how many updated.
    /// </remarks>
    public static (int Added, int Updated) Merge(SportsTeam team, IEnumerable<SportsPlayer> imported)
    {
        int added = 0, updated = 0;
        foreach (var p in imported)
        {
            var existing = p.Number.Length == 0
                ? -1
                : team.Players.FindIndex(e => e.Number == p.Number && e.LastName == p.LastName);
            if (existing >= 0)
            {
                var keep = team.Players[existing];
                // The imported object replaces the existing one, so its other fields win, even
                // empty ones.
                p.Id = keep.Id;
                p.HeadshotFilename = keep.HeadshotFilename;
                // A re-import can grant consent but can never withdraw it.
                p.HasExportConsent = keep.HasExportConsent || p.HasExportConsent;
                team.Players[existing] = p;
                updated++;
            }
            else { team.Players.Add(p); added++; }
        }
        return (added, updated);
    }
}
