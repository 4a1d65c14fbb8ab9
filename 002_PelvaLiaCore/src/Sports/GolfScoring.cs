using System.Globalization;
using System.Text.Json.Serialization;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Sports;

/// <summary>One hole of the course.</summary>
public sealed class GolfHole
{
    public int Number { get; set; }
    public int Par { get; set; }
    public int Yards { get; set; }
}

/// <summary>
/// One competitor and the strokes played per hole today.
/// </summary>
public sealed class GolfPlayer
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Club { get; set; } = "";

    /// <summary>Score to par going into today's round (usually 0).</summary>
    public int StartToPar { get; set; }

    /// <summary>Strokes per hole today; null where the hole is not yet played.</summary>
    public List<int?> Scores { get; set; } = [];

    /// <summary>False once a player has missed the cut in a multi-round event.</summary>
    public bool MadeCut { get; set; } = true;

    /// <summary>Tee-time group number.</summary>
    public int Group { get; set; }

    [JsonIgnore] public string ShortName
    {
        // "Ana Maria Lopez" becomes "A. Maria Lopez". A single word, or a blank name, returns Name
        // unchanged.
        get { var s = Name.Split(' ', StringSplitOptions.RemoveEmptyEntries); return s.Length > 1 ? $"{s[0][0]}. {string.Join(" ", s.Skip(1))}" : Name; }
    }

    /// <summary>
    /// A blank name has no words, so Name itself is returned.
    /// </summary>
    [JsonIgnore] public string Surname => Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? Name;
}

/// <summary>A tee-time group: the players who walk the course together.</summary>
public sealed class GolfGroup
{
    public int Number { get; set; }

    /// <summary>Tee time label, as typed.</summary>
    public string TeeTime { get; set; } = "";

    /// <summary>Hole the group is currently on (1-based).</summary>
    public int Hole { get; set; } = 1;

    /// <summary>Camera following this group, if any.</summary>
    public Guid? CameraID { get; set; }
}

/// <summary>The whole event: course, players, groups, and the featured flags.</summary>
public sealed class GolfEvent
{
    public string Name { get; set; } = "";
    public int Round { get; set; } = 1;

    /// <summary>The file this event was imported from, if any.</summary>
    public string SourceFile { get; set; } = "";

    /// <summary>
    /// New events start on the 18-hole par-72 course with yardage left at 0.
    /// </summary>
    public List<GolfHole> Holes { get; set; } = StandardCourse();
    public List<GolfPlayer> Players { get; set; } = [];
    public List<GolfGroup> Groups { get; set; } = [];

    /// <summary>Group whose hole the inset follows, when following by group.</summary>
    public int? FeaturedGroup { get; set; }

    /// <summary>Player whose hole the inset follows, when following by player.</summary>
    public Guid? FeaturedPlayerID { get; set; }

    /// <summary>Par 72, the shape of most club courses.</summary>
    public static readonly int[] StandardPars = [4, 4, 3, 5, 4, 4, 3, 4, 5, 4, 4, 3, 5, 4, 4, 3, 4, 5];

    public static List<GolfHole> StandardCourse() => StandardPars.Select((p, i) => new GolfHole { Number = i + 1, Par = p }).ToList();

    /// <summary>
    /// Returns null when no hole carries that number.
    /// </summary>
    public GolfHole HoleAt(int number) => Holes.FirstOrDefault(h => h.Number == number);
    public GolfGroup? GroupAt(int? number) => number is int n ? Groups.FirstOrDefault(g => g.Number == n) : null;
    public List<GolfPlayer> PlayersIn(int group) => Players.Where(p => p.Group == group).ToList();
}

/// <summary>One row of the leaderboard.</summary>
public sealed record GolfStanding(GolfPlayer Player, int Position, bool Tied, int Total, int Today, int Thru)
{
    /// <summary>
    /// Invariant culture keeps the digits the same whatever the machine's locale.
    /// </summary>
    public string PositionLabel => (Tied ? "T" : "") + Position.ToString(CultureInfo.InvariantCulture);
}

/// <summary>Turning strokes into par, totals, and standings.</summary>
public static class GolfScoring
{
    /// <summary>Score to par today, over holes actually played.</summary>
    public static int Today(GolfPlayer player, IReadOnlyList<GolfHole> holes)
    {
        int result = 0;
        // Scores are matched to holes by list position, not by hole Number. Scores beyond the
        // course length are ignored here, though Thru still counts them.
        for (int i = 0; i < Math.Min(player.Scores.Count, holes.Count); i++)
            if (player.Scores[i] is int s)
                result += s - holes[i].Par;
        return result;
    }

    /// <summary>Holes played today.</summary>
    public static int Thru(GolfPlayer player) => player.Scores.Count(s => s is not null);

    /// <summary>Score to par for the whole event so far.</summary>
    public static int Total(GolfPlayer player, IReadOnlyList<GolfHole> holes) => player.StartToPar + Today(player, holes);

    /// <summary>"E", "−3", "+1".</summary>
    public static string ToParLabel(int value) => value == 0 ? "E"
        : value > 0 ? "+" + value.ToString(CultureInfo.InvariantCulture)
        : "−" + (-value).ToString(CultureInfo.InvariantCulture);

    /// <summary>How far through the round: "F" when finished, otherwise the holes played.</summary>
    public static string ThruLabel(int thru, int holes) => thru >= holes && holes > 0 ? "F"
        : thru == 0 ? "–" : thru.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Standings by total to par, ties credited as <c>T</c>. Lowest first; on a
    /// dead level, more holes thru sits higher.
    /// </summary>
    public static List<GolfStanding> Leaderboard(GolfEvent e)
    {
        // Players who missed the cut get no row at all.
        var rows = e.Players
            .Where(p => p.MadeCut)
            .Select(p => (Player: p, Total: Total(p, e.Holes), Today: Today(p, e.Holes), Thru: Thru(p)))
            .OrderBy(r => r, Comparer<(GolfPlayer Player, int Total, int Today, int Thru)>.Create((a, b) =>
                a.Total != b.Total ? a.Total.CompareTo(b.Total)
                : a.Thru != b.Thru ? b.Thru.CompareTo(a.Thru)        // more holes thru ranks ahead at a level score
                : string.CompareOrdinal(a.Player.Name, b.Player.Name)))
            .ToList();

        // Counting by total marks every member of a tie, the first included, with T.
        var tieCount = rows.GroupBy(r => r.Total).ToDictionary(g => g.Key, g => g.Count());

        var standings = new List<GolfStanding>();
        int position = 0;
        int? previousTotal = null;
        for (int i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            // previousTotal starts null, so the first row always takes position 1. Totals −5, −3,
            // −3, −1 give 1, T2, T2, 4.
            if (r.Total != previousTotal)
            {
                position = i + 1;                       // T2, T2, T4 — the next number is positional
                previousTotal = r.Total;
            }
            standings.Add(new GolfStanding(r.Player, position, tieCount[r.Total] > 1, r.Total, r.Today, r.Thru));
        }
        return standings;
    }

    /// <summary>
    /// The strokes offered when entering one hole: birdie through triple bogey,
    /// never fewer than one stroke.
    /// </summary>
    public static List<int> StrokeChoices(int par)
    {
        // Par 4 offers 3 to 7. On par 1 the range is clamped to start at one stroke, giving 1 to
        // 4.
        int from = Math.Max(1, par - 1);
        // The count runs from 'from' up to par + 3 inclusive, hence the +1.
        return Enumerable.Range(from, par + 3 - from + 1).ToList();
    }

    /// <summary>"Birdie", "Eagle", "Par" — the name of a stroke count on a hole.</summary>
    public static string ScoreName(int strokes, int par) => (strokes - par) switch
    {
        <= -3 => L10n.Get("Albatross"),
        -2 => strokes == 1 ? L10n.Get("Ace") : L10n.Get("Eagle"),
        -1 => strokes == 1 ? L10n.Get("Ace") : L10n.Get("Birdie"),
        0 => L10n.Get("Par"),
        1 => L10n.Get("Bogey"),
        2 => L10n.Get("Double Bogey"),
        var over => L10n.Get("+%lld", (long)over),
    };
}
