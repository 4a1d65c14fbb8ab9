/*
 * Builds the text content for on-screen sports graphics from track-style meets, golf events and
 * elimination tournaments, and reads registration CSV columns by header. Each public content
 * method picks a layout from the requested graphic kind, pulls the current race, leaderboard or
 * bracket round, and maps entries into row, line or cell records, returning null when the data for
 * that graphic is missing. Shared helpers shorten names into surnames and team codes, and all
 * visible wording goes through L10n.Get. Bracket paging depends on BracketPageSize being used the
 * same way by BracketPages and BracketContentFor.
 */
namespace PelvaLia.Core.Sports;

using System.Globalization;
using PelvaLia.Core.Localization;

public static class SportsEventContent
{
    // region Shared

    public const int BracketPageSize = 4;

    /// <summary>
    /// Each listed sport has its own hex colour string; any other SportKind value falls through to
    /// the last one.
    /// </summary>
    public static string AccentHex(SportKind sport) => sport switch
    {
        SportKind.Swimming => "#64D2FF",
        SportKind.Golf => "#30D158",
        SportKind.Fencing => "#BF5AF2",
        SportKind.Wrestling => "#FF9F0A",
        SportKind.Track => "#FF6961",
        _ => "#0A84FF",
    };

    public static string ClockText(double seconds)
    {
        // Rounds up, so 61.2 seconds becomes 62 and shows as "1:02"; negative input clamps to
        // "0:00", and minutes are not capped, so 3725 shows "62:05".
        var s = Math.Max(0, (int)Math.Ceiling(seconds));
        return string.Create(CultureInfo.InvariantCulture, $"{s / 60}:{s % 60:00}");
    }

    /// <summary>
    /// Takes the last space-separated word; for an empty or all-space name LastOrDefault yields
    /// null and the name is returned unchanged.
    /// </summary>
    private static string Surname(string name) =>
        name.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? name;

    public static string TeamCode(string team)
    {
        // RemoveEmptyEntries keeps every word non-empty, so the [..1] slices and w[0] below cannot
        // fail.
        var words = team.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return "";
        var head = words[words.Length - 1];
        // With three or more words the code is the first three initials, e.g. "New York Athletic
        // Club" gives "NYA"; later words are ignored.
        if (words.Length >= 3)
            return string.Concat(words.Take(3).Select(w => w[0])).ToUpperInvariant();
        // Two words: both initials and a consonant of the last; one word:
        // its distinctive consonants.
        var consonants = new string(head.Skip(1).Where(c => !"aeiouAEIOU".Contains(c)).ToArray());
        // Two words: "Santa Clara" takes S, C and the first non-vowel after the head's first
        // letter, l, giving "SCL"; one word: "Stanford" gives S plus "tn", so "STN". Only vowels
        // are filtered, so digits or punctuation count as consonants, and the Math.Min bounds let
        // short words yield shorter codes.
        return (words.Length == 2
            ? words[0][..1] + head[..1] + consonants[..Math.Min(1, consonants.Length)]
            : head[..1] + consonants[..Math.Min(2, consonants.Length)]).ToUpperInvariant();
    }

    // region Field skin

    public static SportsEventGraphicContent? FieldContent(
        SportsEventGraphic graphic, FieldMeet meet, SportKind sport, bool showRecord) =>
        meet.CurrentRace is { } race && meet.CurrentHeat is { } heat
            ? FieldContent(graphic, meet, sport, showRecord, race, heat)
            : null;

    private static SportsEventGraphicContent? FieldContent(
        SportsEventGraphic graphic, FieldMeet meet, SportKind sport, bool showRecord, FieldRace race, FieldHeat heat)
    {
        // Places maps entry ids to places; entries missing from it show no place.
        var places = FieldRanking.Places(heat.Entries, meet.Order);
        // The cast gives the conditional a delegate type; LowestFirst meets format marks with
        // FieldMark.Format, all others with FormatScore.
        var format = meet.Order == FieldOrder.LowestFirst
            ? (Func<double, string>)FieldMark.Format
            : FieldMark.FormatScore;
        switch (graphic)
        {
            case SportsEventGraphic.LaneStrip:
            {
                // Lines run in lane order; a finished entry shows its formatted mark (null if it
                // has none), an unfinished one shows its short status label, with an empty label
                // turned into null.
                var lines = heat.Entries.OrderBy(e => e.Lane).Select(e => new LaneStripLine(
                    e.Lane,
                    Surname(e.Name).ToUpperInvariant(),
                    TeamCode(e.Team),
                    e.IsFinished
                        ? e.Mark is { } mark ? format(mark) : null
                        : FieldResultStatusInfo.ShortLabel(e.Status).Length == 0 ? null : FieldResultStatusInfo.ShortLabel(e.Status),
                    places.TryGetValue(e.Id, out var place) ? place : null)).ToList();
                // The record footer appears only when requested and the race has a record.
                var footer = showRecord && race.Record is { } record
                    ? race.RecordLabel.ToUpperInvariant() + " " + format(record)
                    : null;
                return new SportsEventGraphicContent.LaneStrip(lines, footer);
            }
            case SportsEventGraphic.ResultsBoard:
            {
                var standings = FieldRanking.Standings(race, meet.Order);
                // Qualification comes from standings across the race, so a row is marked by its
                // overall place, not its place in this heat.
                var qualified = standings.Where(s => s.Place <= race.AdvanceCount)
                    .Select(s => s.Entry.Id).ToHashSet();
                // Rows follow the heat's ranked order; the AdvanceCount guard keeps marks off when
                // nobody advances, swimming uses "FINAL" rather than "Q", and unfinished entries
                // are dimmed.
                var rows = FieldRanking.Ranked(heat.Entries, meet.Order).Select(e => new EventBoardRow(
                    Surname(e.Name).ToUpperInvariant(),
                    places.TryGetValue(e.Id, out var place) ? place.ToString(CultureInfo.InvariantCulture) : "",
                    e.Lane.ToString(CultureInfo.InvariantCulture),
                    TeamCode(e.Team),
                    e.IsFinished
                        ? e.Mark is { } mark ? format(mark) : ""
                        : FieldResultStatusInfo.ShortLabel(e.Status),
                    race.AdvanceCount > 0 && qualified.Contains(e.Id)
                        ? sport == SportKind.Swimming ? L10n.Get("FINAL") : L10n.Get("Q")
                        : "",
                    Dimmed: !e.IsFinished)).ToList();
                return new SportsEventGraphicContent.Board(new BoardContent(
                    race.Name.ToUpperInvariant(),
                    L10n.Get("HEAT %lld · RESULTS", (long)heat.Number),
                    rows));
            }
            case SportsEventGraphic.Standings:
            {
                // Only the top 12 standings are shown, each with the heat it came from.
                var standings = FieldRanking.Standings(race, meet.Order).Take(12).Select(st => new EventBoardRow(
                    st.Entry.Name.ToUpperInvariant(),
                    st.Place.ToString(CultureInfo.InvariantCulture),
                    L10n.Get("H%lld", (long)st.HeatNumber),
                    TeamCode(st.Entry.Team),
                    st.Entry.Mark is { } mark ? format(mark) : "")).ToList();
                var footer = race.AdvanceCount > 0
                    ? sport == SportKind.Swimming
                        ? L10n.Get("TOP %lld SWIM THE FINAL", (long)race.AdvanceCount)
                        : L10n.Get("TOP %lld ADVANCE", (long)race.AdvanceCount)
                    : null;
                // AdvanceCount is passed as the last argument only when it falls inside the shown
                // rows: 8 of 12 rows passes 8, while 12 of 12 passes null.
                return new SportsEventGraphicContent.Board(new BoardContent(
                    race.Name.ToUpperInvariant(),
                    L10n.Get("STANDINGS"),
                    standings,
                    footer, race.AdvanceCount > 0 && race.AdvanceCount < standings.Count ? race.AdvanceCount : null));
            }
            case SportsEventGraphic.EventTitle:
                // The meet name is appended to the second line only when it is non-empty.
                return new SportsEventGraphicContent.LowerThird(
                    L10n.Get("Event %lld · %@", (long)race.Number, race.Name),
                    L10n.Get("Heat %lld of %lld", (long)heat.Number, (long)race.Heats.Count)
                        + (meet.Name.Length == 0 ? "" : " · " + meet.Name));
            // Graphic kinds that have no field layout produce no content.
            default:
                return null;
        }
    }

    // region Golf skin

    public static SportsEventGraphicContent? GolfContent(SportsEventGraphic graphic, GolfEvent golf, int count)
    {
        var board = GolfScoring.Leaderboard(golf);
        // An empty leaderboard yields null for every golf graphic.
        if (board.Count == 0) return null;
        var holes = golf.Holes.Count;
        switch (graphic)
        {
            case SportsEventGraphic.GolfTicker:
                // The ticker shows the first count entries and flags those under par (a negative
                // total).
                return new SportsEventGraphicContent.Ticker(
                    "R" + golf.Round.ToString(CultureInfo.InvariantCulture),
                    board.Take(count).Select(b => new TickerItem(
                        b.PositionLabel, b.Player.Surname.ToUpperInvariant(),
                        GolfScoring.ToParLabel(b.Total), b.Total < 0)).ToList());
            case SportsEventGraphic.GolfPlayerBug:
            {
                // Needs both a featured player and that player on the leaderboard; either missing
                // gives null.
                if (golf.FeaturedPlayerID is not { } id) return null;
                if (board.FirstOrDefault(s => s.Player.Id == id) is not { } b) return null;
                // Only position 1 gets the leader prefix.
                var lead = b.Position == 1 ? L10n.Get("LEADER · ") : "";
                return new SportsEventGraphicContent.PlayerBug(
                    GolfScoring.ToParLabel(b.Total), b.Player.Name.ToUpperInvariant(),
                    lead + L10n.Get("THRU %@ · TODAY %@",
                        GolfScoring.ThruLabel(b.Thru, holes), GolfScoring.ToParLabel(b.Today)),
                    b.Total < 0);
            }
            case SportsEventGraphic.GolfLeaderboard:
            {
                // The leaderboard is capped at ten rows and leaves the two middle columns blank.
                var rows = board.Take(10).Select(b => new EventBoardRow(
                    b.Player.ShortName.ToUpperInvariant(), b.PositionLabel, "", "",
                    GolfScoring.ToParLabel(b.Total), GolfScoring.ThruLabel(b.Thru, holes))).ToList();
                return new SportsEventGraphicContent.Board(new BoardContent(
                    L10n.Get("LEADERBOARD"), L10n.Get("ROUND %lld", (long)golf.Round), rows));
            }
            case SportsEventGraphic.GolfHoleCard:
            {
                // The featured group and its current hole must both resolve, otherwise there is no
                // card.
                if (golf.GroupAt(golf.FeaturedGroup) is not { } group) return null;
                if (golf.HoleAt(group.Hole) is not { } hole) return null;
                var names = string.Join(" · ",
                    golf.PlayersIn(group.Number).Select(p => p.Surname));
                // Yardage is added only when positive.
                var yards = hole.Yards > 0 ? L10n.Get(" · %lld yards", (long)hole.Yards) : "";
                return new SportsEventGraphicContent.LowerThird(
                    L10n.Get("Hole %lld · Par %lld", (long)hole.Number, (long)hole.Par) + yards,
                    names,
                    hole.Number.ToString(CultureInfo.InvariantCulture));
            }
            default:
                return null;
        }
    }

    // region Fencing skin

    public static int BracketPages(TournamentDivision division, int round) =>
        round >= 0 && round < division.Rounds.Count
            ? Math.Max(1, (int)Math.Ceiling(division.Rounds[round].Matches.Count / (double)BracketPageSize))
            : 1;

    public static SportsEventGraphicContent? BracketContentFor(
        TournamentDivision division, SportsTournament tournament, SportKind sport, int? wanted, int wantedPage)
    {
        // Without a current round there is no bracket to show.
        if (division.CurrentRoundIndex is not { } current) return null;
        // The requested round, or the current one, is clamped into the division's rounds.
        var roundIndex = Math.Min(Math.Max(wanted ?? current, 0), division.Rounds.Count - 1);
        // A later round rarely has every page of the earlier one; clamp rather
        // than showing an empty quarter.
        var total = BracketPages(division, roundIndex);
        // Clamps the page to the pages this round has, e.g. page 5 of a 3-page round becomes page
        // 2.
        var page = Math.Min(Math.Max(wantedPage, 0), total - 1);

        var rounds = new List<IReadOnlyList<BracketCellContent>>();
        var slots = BracketPageSize;
        var first = page * BracketPageSize;
        // Each later round shows half as many matches, starting at half the offset, so a page
        // follows its slice of the tree to the end. With 16 matches and page 1: matches 4–7, then
        // 2–3, then match 1.
        for (var i = roundIndex; i < division.Rounds.Count && slots >= 1; i++)
        {
            var round = division.Rounds[i];
            // Skip and Take are bounded by the match count, so a shorter round yields a partial or
            // empty list instead of failing.
            var range = round.Matches.Skip(Math.Min(first, round.Matches.Count))
                .Take(Math.Min(first + slots, round.Matches.Count)
                    - Math.Min(first, round.Matches.Count));
            // A side counts as the winner only when Winner is set and equals it; the note is
            // hidden for points results, and a cell is live when the match has a strip.
            rounds.Add(range.Select(m => new BracketCellContent(
                BracketLine(division.CompetitorOf(m.A), m.SeedA, m.ScoreA, m.Winner is not null && m.Winner == m.A),
                BracketLine(division.CompetitorOf(m.B), m.SeedB, m.ScoreB, m.Winner is not null && m.Winner == m.B),
                m.Result == BoutResult.Points ? "" : m.Note,
                tournament.StripOf(m.Id) is not null)).ToList());
            // Stops once a round has shown a single match, since that match is the end of this
            // page's slice.
            if (slots == 1) break;
            slots /= 2;
            first /= 2;
        }

        var stage = TournamentBracket.RoundName(division.Rounds[roundIndex].TableSize, sport);
        // Four pages read as quarters, two as halves, other counts as "PART n OF m"; a single page
        // leaves the section empty, and the filter below drops it from the footer.
        var section = total == 4 ? L10n.Get("QUARTER %lld", (long)(page + 1))
            : total == 2 ? page == 0 ? L10n.Get("TOP HALF") : L10n.Get("BOTTOM HALF")
            : total > 1 ? L10n.Get("PART %lld OF %lld", (long)(page + 1), (long)total) : "";
        var kind = sport == SportKind.Fencing ? L10n.Get("DIRECT ELIMINATION") : L10n.Get("CHAMPIONSHIP");
        var footer = string.Join(" · ", new[] { stage.ToUpperInvariant(), section }.Where(s => s.Length > 0));
        return new SportsEventGraphicContent.Bracket(new BracketContent(
            division.Name.ToUpperInvariant() + " · " + kind, footer, rounds));
    }

    /// <summary>
    /// A missing competitor shows "TBD" and sets the last flag; missing seed or score show empty.
    /// </summary>
    private static BracketLineContent BracketLine(TournamentCompetitor? c, int? seed, int? score, bool won) =>
        new(seed?.ToString(CultureInfo.InvariantCulture) ?? "",
            c?.Surname.ToUpperInvariant() ?? L10n.Get("TBD"),
            score?.ToString(CultureInfo.InvariantCulture) ?? "",
            won, c is null);

    /// <summary>
    /// Like BracketLine, but a missing score shows an en dash.
    /// </summary>
    public static BoutBugSide Side(TournamentCompetitor? c, int? seed, int? score) =>
        new(c?.Surname.ToUpperInvariant() ?? L10n.Get("TBD"),
            c?.Club.ToUpperInvariant() ?? "",
            seed?.ToString(CultureInfo.InvariantCulture) ?? "",
            score?.ToString(CultureInfo.InvariantCulture) ?? "–");

    /// <summary>Who is fencing, who is waiting, who is out: from the bout tree,
    /// so the list reads like a tournament board rather than a spreadsheet.</summary>
    public static Dictionary<Guid, CompetitorStatus> RosterStatus(
        TournamentDivision division, SportsTournament tournament, SportKind sport,
        Func<Guid, string> stripName)
    {
        var status = new Dictionary<Guid, CompetitorStatus>();
        // Before any rounds exist every competitor is NotSeeded.
        if (division.Rounds.Count == 0)
        {
            foreach (var c in division.Competitors)
                status[c.Id] = new CompetitorStatus(CompetitorStatusKind.NotSeeded);
            return status;
        }
        // Everyone starts as out, labelled "Pools" when the division uses pools, and is moved up
        // only by appearing in the tree.
        foreach (var c in division.Competitors)
            status[c.Id] = new CompetitorStatus(
                CompetitorStatusKind.Out,
                division.UsesPools ? L10n.Get("Pools") : "");
        // Rounds are walked in order, so a status from a later round replaces an earlier one.
        for (var i = 0; i < division.Rounds.Count; i++)
        {
            var round = division.Rounds[i];
            var roundName = TournamentBracket.RoundName(round.TableSize, sport);
            foreach (var m in round.Matches)
            {
                // In an undecided match a competitor becomes Waiting unless they already hold a
                // Won status; ids not in Competitors are added here too.
                if (m.Winner is null)
                    foreach (var id in new[] { m.A, m.B }.OfType<Guid>())
                        // A bout fencing now puts its competitor OnStrip; only
                        // the still-to-come read as waiting.
                        if (!status.TryGetValue(id, out var was)
                            || was.Kind != CompetitorStatusKind.Won)
                            status[id] = new CompetitorStatus(CompetitorStatusKind.Waiting);
                if (m.Winner is { } winner)
                {
                    // A bye sends the winner on as Waiting; a real win in the last round makes a
                    // Champion, elsewhere Won with the round name.
                    status[winner] = m.Result.GetValueOrDefault() != BoutResult.Bye
                        ? i == division.Rounds.Count - 1
                            ? new CompetitorStatus(CompetitorStatusKind.Champion)
                            : new CompetitorStatus(CompetitorStatusKind.Won, roundName)
                        : new CompetitorStatus(CompetitorStatusKind.Waiting);
                }
                if (m.Loser is { } loser)
                    status[loser] = new CompetitorStatus(CompetitorStatusKind.Out, roundName);
            }
        }
        // Bouts in progress for this division override all tree statuses, as Called or OnStrip
        // with the strip name.
        foreach (var bout in tournament.Bouts.Where(b => b.DivisionID == division.Id))
        {
            // Bouts whose match cannot be resolved are skipped.
            if (tournament.MatchOf(bout) is not (_, _, { } match)) continue;
            foreach (var id in new[] { match.A, match.B }.OfType<Guid>())
                status[id] = bout.IsCalled
                    ? new CompetitorStatus(CompetitorStatusKind.Called)
                    : new CompetitorStatus(CompetitorStatusKind.OnStrip, stripName(bout.StripID));
        }
        return status;
    }
}

/// <summary>Header-addressed CSV columns, for the registration feed the
/// tournament desks export straight from their own system.</summary>
internal sealed class CsvColumns
{
    /// <summary>
    /// Header names lowercased and trimmed of spaces and tabs, in file order.
    /// </summary>
    private readonly List<string> _names;

    public CsvColumns(IEnumerable<string> header) =>
        _names = header.Select(h => h.ToLowerInvariant().Trim(' ', '\t')).ToList();

    /// <summary>The first column whose header is one of the names (in that form); null when none is.</summary>
    public int? Index(IEnumerable<string> names)
    {
        // The first matching name in the caller's list wins, whatever its column position; names
        // must already be lowercase and trimmed, and a duplicate header resolves to its first
        // column.
        foreach (var name in names)
        {
            var i = _names.IndexOf(name);
            if (i >= 0) return i;
        }
        return null;
    }

    /// <summary>
    /// A null index or a row too short for it gives "", so ragged rows read as blank cells.
    /// </summary>
    public static string Value(IReadOnlyList<string> row, int? i) =>
        i is { } n && n < row.Count ? row[n].Trim(' ', '\t') : "";

    /// <summary>
    /// Only a leading sign is allowed: separators, decimals or overflow give null.
    /// </summary>
    public static int? Int(string s) =>
        int.TryParse(s, System.Globalization.NumberStyles.AllowLeadingSign,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>One "first last" name column, or first and last as two; reversed
    /// "Last, First" is read reversed.</summary>
    public static string PersonName(IReadOnlyList<string> row, int? name, int? first, int? last)
    {
        var n = Value(row, name);
        if (n.Length > 0)
        {
            // "Last, First": FIE sheets carry the fencer that way, so turn it
            // back into a presentable name.
            if (n.Contains(',') && !n.Contains(" ,"))
            {
                // Splits at the first comma only: "DUPONT, Marie" becomes "Marie Dupont", only the
                // surname part is recased, and "SMITH, JOHN, JR" keeps "JOHN, JR" as the given
                // part.
                var parts = n.Split([','], 2).Select(p => p.Trim(' ', '\t')).ToList();
                // A comma with nothing after it leaves the name as written.
                if (parts.Count == 2 && parts[1].Length > 0)
                    return parts[1] + " " + Capitalized(parts[0]);
            }
            return n;
        }
        // Without a name column, the non-empty first and last values are joined with one space.
        return string.Join(" ", new[] { Value(row, first), Value(row, last) }.Where(s => s.Length > 0));
    }

    /// <summary>ALL CAPS sheet names to natural case, name parts and all:
    /// hyphenated and bracketed parts each get their own capital.</summary>
    public static string Capitalized(string s)
    {
        // Letters are cased per part, so "JEAN-PIERRE O'NEIL (JR)" becomes "Jean-Pierre O'neil
        // (Jr)": an apostrophe does not start a part, and digits never reset it.
        var chars = s.ToCharArray();
        var wordStart = true;
        for (var i = 0; i < chars.Length; i++)
        {
            if (char.IsLetter(chars[i]))
            {
                chars[i] = wordStart ? char.ToUpperInvariant(chars[i]) : char.ToLowerInvariant(chars[i]);
                wordStart = false;
            }
            else if (char.IsWhiteSpace(chars[i]) || chars[i] is '-' or '(' or '.' or ',')
            {
                // A hyphen, bracket, dot or comma starts a new name part.
                wordStart = true;
            }
        }
        return new string(chars);
    }
}
