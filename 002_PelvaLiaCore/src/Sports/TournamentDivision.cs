using System.Text.Json.Serialization;

namespace PelvaLia.Core.Sports;

/// <summary>
/// A tournament run by hand rather than against a pool sheet.
/// </summary>
public sealed class TournamentDivision
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>e.g. "M20". Free text apart from that.</summary>
    public string Name { get; set; } = "";

    public List<TournamentCompetitor> Competitors { get; set; } = new();
    public bool UsesPools { get; set; } = true;

    /// <summary>% cut after pools before the table. Ignored when there are no pools.</summary>
    public double CutPercent { get; set; } = 20;

    /// <summary>Touches needed to win a bout.</summary>
    public int TouchesToWin { get; set; } = 15;

    public List<TournamentRound> Rounds { get; set; } = new();

    /// <summary>The competitor with the given id, if there is one.</summary>
    public TournamentCompetitor? CompetitorOf(Guid? id) =>
        id is { } g ? Competitors.FirstOrDefault(c => c.Id == g) : null;

    /// <summary>
    /// Pools count as entered as soon as anyone has a bout recorded.
    /// </summary>
    [JsonIgnore] public bool PoolsEntered => Competitors.Any(c => c.Bouts > 0);

    [JsonIgnore]
    public int PoolCount => Competitors.Where(c => c.Pool != null).Select(c => c.Pool).Distinct().Count();

    /// <summary>The round still being fought, or the last one once all are complete.</summary>
    [JsonIgnore]
    public int? CurrentRoundIndex =>
        Rounds.Count == 0 ? null : Rounds.FindIndex(r => !r.IsComplete) is var i && i >= 0 ? i : Rounds.Count - 1;

    /// <summary>
    /// Competitors who haven't lost yet. With no table at all everyone's still
    /// available, so the sheet reads the same whether or not there's a draw behind it.
    /// </summary>
    [JsonIgnore]
    public HashSet<Guid> StillIn
    {
        get
        {
            if (Rounds.Count == 0) return Competitors.Select(c => c.Id).ToHashSet();
            // Starts from those placed in round 0, so anyone cut after pools is never in the set.
            var alive = Rounds[0].Matches.SelectMany(m => new[] { m.A, m.B }.OfType<Guid>()).ToHashSet();
            foreach (var round in Rounds)
                foreach (var m in round.Matches)
                    if (m.Loser is { } g) alive.Remove(g);
            return alive;
        }
    }

    /// <summary>How many competitors were placed in the table.</summary>
    [JsonIgnore]
    public int MadeTheCut => Rounds.Count == 0 ? 0 : Rounds[0].Matches.Sum(m => new[] { m.A, m.B }.OfType<Guid>().Count());

    /// <summary>
    /// An index out of range gives an empty label.
    /// </summary>
    public string RoundName(int index, SportKind sport) =>
        index >= 0 && index < Rounds.Count ? TournamentBracket.RoundName(Rounds[index].TableSize, sport) : "";
}
