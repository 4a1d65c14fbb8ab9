using System.Globalization;
using System.Text.Json.Serialization;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Sports;

/// <summary>One bout in a single-elimination table, as stored on a manual tournament.</summary>
public sealed class TournamentMatch
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>First entrant. <c>null</c> while that side is empty.</summary>
    public Guid? A { get; set; }

    /// <summary>Second entrant.</summary>
    public Guid? B { get; set; }

    /// <summary>Seed number of <see cref="A"/>, where it's known.</summary>
    public int? SeedA { get; set; }

    public int? SeedB { get; set; }

    /// <summary>Final score, when one was kept.</summary>
    public int? ScoreA { get; set; }

    public int? ScoreB { get; set; }

    /// <summary>The entrant who won. A match is decided once this is set.</summary>
    public Guid? Winner { get; set; }

    /// <summary>How it was decided. For a bye this is <see cref="BoutResult.Bye"/>.</summary>
    public BoutResult? Result { get; set; }

    [JsonIgnore] public bool IsDecided => Winner != null;

    /// <summary>Both sides are filled and no one has won yet.</summary>
    [JsonIgnore] public bool IsReady => A != null && B != null && Winner == null;

    /// <summary>The entrant who didn't win, once the match is decided. <c>null</c> for a bye.</summary>
    [JsonIgnore]
    public Guid? Loser
    {
        get
        {
            // A bye has no loser, so it removes no one from StillIn.
            if (Winner is not { } w || Result == BoutResult.Bye) return null;
            // Advance accepts only A or B as the winner, so the other side is the loser.
            return w == A ? B : A;
        }
    }

    /// <summary>Compact result string for the bracket cell: "5–2", "FALL", "DEC 9–8".</summary>
    [JsonIgnore]
    public string Note
    {
        get
        {
            if (Winner == null) return "";
            string? score = null;
            if (ScoreA is { } a && ScoreB is { } b)
                score = Winner == A ? $"{a}–{b}" : $"{b}–{a}";
            return Result switch
            {
                BoutResult.Decision or BoutResult.Major or BoutResult.TechFall
                    => string.Join(" ", new[] { Result.Value.ShortLabel(), score }.Where(s => s != null)),
                BoutResult.Fall or BoutResult.Forfeit or BoutResult.Bye
                    => Result.Value.ShortLabel(),
                _ => score ?? "",
            };
        }
    }
}

/// <summary>One column of the bracket — round of 32, quarterfinal, etc.</summary>
public sealed class TournamentRound
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Bracket size for this round.</summary>
    public int TableSize { get; set; }

    public List<TournamentMatch> Matches { get; set; } = new();

    [JsonIgnore] public bool IsComplete => Matches.All(m => m.IsDecided);
    [JsonIgnore] public int Remaining => Matches.Count(m => !m.IsDecided);
}

/// <summary>
/// Label for a round by name — "Final", "Semifinal", "T16", "Round of 32". Kept together here so
/// the editor and the bracket viewer can't drift apart.
/// </summary>
public static class TournamentBracket
{
    /// <summary>Bracket size for a roster: the smallest power of two that holds every entrant.</summary>
    public static int TableSize(int count)
    {
        // Starts at 2, so 0 or 1 entrant still gives a table of 2. For example, 5 entrants give 8,
        // and 16 give 16.
        var size = 2;
        while (size < count) size *= 2;
        return size;
    }

    /// <summary>
    /// Seed numbers by table position, in the standard single-elimination order, so seed 1 and
    /// seed 2 can only meet in the final. <c>16 → [1,16,8,9,4,13,5,12,2,15,7,10,3,14,6,11]</c>.
    /// </summary>
    public static List<int> SeedOrder(int size)
    {
        var order = new List<int> { 1 };
        while (order.Count < size)
        {
            int n = order.Count * 2;
            // Each pass doubles the list and pairs seed s with n+1-s, so every pair sums to n+1:
            // [1] → [1,2] → [1,4,2,3].
            order = order.SelectMany(s => new[] { s, n + 1 - s }).ToList();
        }
        return order;
    }

    /// <summary>
    /// Fencing names rounds from T8 up by table size; other sports get localized names.
    /// </summary>
    public static string RoundName(int tableSize, SportKind sport) => tableSize switch
    {
        2 => L10n.Get("Final"),
        4 => L10n.Get("Semifinal"),
        8 => sport == SportKind.Fencing ? "T8" : L10n.Get("Quarterfinal"),
        _ => sport == SportKind.Fencing ? "T" + tableSize.ToString(CultureInfo.InvariantCulture) : L10n.Get("Round of %lld", (long)tableSize),
    };

    /// <summary>
    /// Build the whole single-elimination table from the bracket order. Byes are resolved and their
    /// winners already advanced, so the first round shows them as decided.
    /// </summary>
    public static List<TournamentRound> Build(IReadOnlyList<Guid> seeded)
    {
        // Fewer than two entrants give no rounds at all.
        if (seeded.Count < 2) return new();

        int size = TableSize(seeded.Count);
        var order = SeedOrder(size);
        var rounds = new List<TournamentRound>();

        var first = new List<TournamentMatch>();
        for (int i = 0; i < size; i += 2)
        {
            int sa = order[i], sb = order[i + 1];
            // `seeded` is in seed order, so seed k is `seeded[k - 1]`. A seed above the roster
            // count leaves that side empty as a bye.
            Guid? a = sa <= seeded.Count ? seeded[sa - 1] : null;
            Guid? b = sb <= seeded.Count ? seeded[sb - 1] : null;
            first.Add(new TournamentMatch { A = a, B = b, SeedA = a != null ? sa : null, SeedB = b != null ? sb : null });
        }
        rounds.Add(new TournamentRound { TableSize = size, Matches = first });

        // Later rounds start empty, one per halving down to the final. A table of 8 gives rounds
        // of 8, 4 and 2.
        for (int s = size / 2; s >= 2; s /= 2)
            rounds.Add(new TournamentRound { TableSize = s, Matches = Enumerable.Range(0, s / 2).Select(_ => new TournamentMatch()).ToList() });

        // A bye is decided before the bracket is printed — there's nothing to referee.
        for (int i = 0; i < rounds[0].Matches.Count; i++)
        {
            var m = rounds[0].Matches[i];
            // Exactly one side is filled. Both sides can't be empty, because pairs sum to size+1
            // and the roster is larger than size/2.
            if ((m.A == null) != (m.B == null))
            {
                Guid w = m.A ?? m.B!.Value;
                m.Winner = w;
                m.Result = BoutResult.Bye;
                // Match i of one round feeds match i/2 of the next.
                Place(w, m.A != null ? m.SeedA : m.SeedB, 0, i, rounds);
            }
        }
        return rounds;
    }

    /// <summary>Record a result and move the winner into the next round. Returns why, if it couldn't.</summary>
    public static AdvanceProblem? Advance(List<TournamentRound> rounds, Guid matchId, Guid winner,
        int? scoreA = null, int? scoreB = null, BoutResult result = BoutResult.Points)
    {
        if (Locate(matchId, rounds) is not { } loc) return AdvanceProblem.NoSuchMatch;
        var (r, i) = loc;
        var m = rounds[r].Matches[i];
        // A bye, or a later bout still waiting on a feeder, is refused here.
        if (m.A == null || m.B == null) return AdvanceProblem.NotReady;
        if (winner != m.A && winner != m.B) return AdvanceProblem.NotInMatch;

        // Refuse rather than orphan a decided result in the round after this one.
        if (r + 1 < rounds.Count && rounds[r + 1].Matches[i / 2].IsDecided && m.Winner != winner)
            return AdvanceProblem.NextAlreadyDecided;

        m.Winner = winner;
        m.Result = result;
        // A null score leaves any stored score untouched.
        if (scoreA != null) m.ScoreA = scoreA;
        if (scoreB != null) m.ScoreB = scoreB;
        // Place overwrites the slot, so a changed winner replaces the earlier one in the next
        // round.
        Place(winner, winner == m.A ? m.SeedA : m.SeedB, r, i, rounds);
        return null;
    }

    /// <summary>Take back a result and pull the winner out of the next round, if nothing there was decided on it.</summary>
    public static AdvanceProblem? Undo(List<TournamentRound> rounds, Guid matchId)
    {
        if (Locate(matchId, rounds) is not { } loc) return AdvanceProblem.NoSuchMatch;
        var (r, i) = loc;
        // A bye has nothing to referee, so Advance could never decide it again.
        if (rounds[r].Matches[i].Result == BoutResult.Bye) return AdvanceProblem.NotReady;
        // The final has no next round to clear.
        if (r + 1 < rounds.Count)
        {
            var next = rounds[r + 1].Matches[i / 2];
            if (next.IsDecided) return AdvanceProblem.NextAlreadyDecided;
            // Even index is side A and odd is side B, the same mapping Place uses.
            if (i % 2 == 0) { next.A = null; next.SeedA = null; }
            else            { next.B = null; next.SeedB = null; }
        }
        // Scores are kept, so a later Advance without scores shows them again.
        rounds[r].Matches[i].Winner = null;
        rounds[r].Matches[i].Result = null;
        return null;
    }

    /// <summary>
    /// Rounds are searched in order and the first match with that id wins.
    /// </summary>
    public static (int Round, int Index)? Locate(Guid matchId, IReadOnlyList<TournamentRound> rounds)
    {
        for (int r = 0; r < rounds.Count; r++)
        {
            int i = rounds[r].Matches.FindIndex(x => x.Id == matchId);
            if (i >= 0) return (r, i);
        }
        return null;
    }

    /// <summary>Put a winner where they belong in round <c>round + 1</c>, or stop at the final.</summary>
    private static void Place(Guid winner, int? seed, int round, int index, List<TournamentRound> rounds)
    {
        // The final's winner has nowhere to advance to.
        if (round + 1 >= rounds.Count) return;
        var next = rounds[round + 1].Matches[index / 2];
        if (index % 2 == 0) { next.A = winner; next.SeedA = seed; }
        else                { next.B = winner; next.SeedB = seed; }
    }
}
