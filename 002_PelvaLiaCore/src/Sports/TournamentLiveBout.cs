/*
 * TournamentLiveBout holds the state of a bout on a strip, including a clock that can be paused
 * and resumed. SportsTournament owns the divisions and the live bouts, and links a live bout back
 * to its division, round and match through stored ids.
 */
using System.Text.Json.Serialization;

namespace PelvaLia.Core.Sports;

/// <summary>
/// One bout being fought right now, reduced to what the viewer and the score boards need.
/// </summary>
public sealed class TournamentLiveBout
{
    public Guid StripID { get; set; }
    public Guid DivisionID { get; set; }
    public Guid MatchID { get; set; }
    public bool IsCalled { get; set; } = true;
    public int Period { get; set; } = 1;

    /// <summary>
    /// While the clock runs this holds when it started, and ClockElapsed holds the seconds banked
    /// from earlier runs.
    /// </summary>
    public DateTime? ClockStartedAt { get; set; }
    public double ClockElapsed { get; set; }

    /// <summary>
    /// Adds the running stretch to the banked seconds, clamped at zero if now is before the start:
    /// 60 banked plus a start 10 s ago gives 70.
    /// </summary>
    public double Elapsed(DateTime now) =>
        ClockElapsed + (ClockStartedAt is { } t ? Math.Max(0, (now - t).TotalSeconds) : 0);
}

/// <summary>A manually run tournament: its divisions and the bouts live on each strip.</summary>
public sealed class SportsTournament
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public SportKind Sport { get; set; } = SportKind.Fencing;
    public List<TournamentDivision> Divisions { get; set; } = new();
    public Guid? SelectedDivisionID { get; set; }

    /// <summary>The file the roster was imported from, if any.</summary>
    public string SourceFile { get; set; } = "";

    public List<TournamentLiveBout> Bouts { get; set; } = new();
    public double PeriodSeconds { get; set; } = 180;
    public static readonly (double Min, double Max) PeriodRange = (30, 600);

    [JsonIgnore]
    public int? SelectedDivisionIndex
    {
        get
        {
            // An unset id or one matching no division falls back to the first division; the result
            // is null only when there are no divisions.
            if (SelectedDivisionID is { } id)
            {
                int matched = Divisions.FindIndex(d => d.Id == id);
                if (matched >= 0) return matched;
            }
            return Divisions.Count > 0 ? 0 : null;
        }
    }

    [JsonIgnore] public TournamentDivision? SelectedDivision =>
        SelectedDivisionIndex is { } i ? Divisions[i] : null;

    [JsonIgnore] public int CompetitorCount => Divisions.Sum(d => d.Competitors.Count);

    public TournamentLiveBout? BoutOn(Guid stripId) => Bouts.FirstOrDefault(b => b.StripID == stripId);

    /// <summary>
    /// Searches every round of the bout's division for its match id, returning null when either the
    /// division or the match is gone.
    /// </summary>
    public (TournamentDivision Division, int Round, TournamentMatch Match)? MatchOf(TournamentLiveBout bout)
    {
        var d = Divisions.FirstOrDefault(x => x.Id == bout.DivisionID);
        if (d == null) return null;
        for (int r = 0; r < d.Rounds.Count; r++)
        {
            var m = d.Rounds[r].Matches.FirstOrDefault(x => x.Id == bout.MatchID);
            if (m != null) return (d, r, m);
        }
        return null;
    }

    /// <summary>
    /// If several live bouts name the same match, the first one's strip is returned.
    /// </summary>
    public Guid? StripOf(Guid matchId) => Bouts.FirstOrDefault(b => b.MatchID == matchId)?.StripID;
}
