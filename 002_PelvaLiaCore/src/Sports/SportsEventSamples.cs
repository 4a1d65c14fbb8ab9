/*
 * Builds fixed demo data for four sports: a swim meet, a golf round, a fencing tournament and a
 * wrestling tournament. Each public factory method returns a new object graph. Competitor names
 * come from hand-written lists or from MadeUpName, which turns an integer into a repeatable
 * first/last pairing, so the same index always yields the same person. The fencing and wrestling
 * builders seed a bracket with TournamentBracket.Build and settle whole early rounds with
 * DecideBySeed. They then set scores on chosen matches and attach live bouts to the strips or mats
 * the caller passes in. Only the swim meet reads the clock, through the time it is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Sports;

/// <summary>
/// Built-in demo events for the four disciplines.
/// Numbers here are plausible, internally consistent, and obviously invented.
/// </summary>
public static class SportsEventSamples
{
    /// <summary>
    /// The 26 first names and 25 surnames differ in length, which MadeUpName uses to vary the
    /// pairings.
    /// </summary>
    static readonly string[] FirstNames = { "Alex", "Blake", "Casey", "Drew", "Elliot", "Finn", "Gray",
        "Harper", "Ira", "Jules", "Kai", "Logan", "Morgan", "Noel", "Owen", "Parker", "Quinn", "Reese",
        "Sam", "Tate", "Umar", "Val", "Wes", "Xavi", "Yuri", "Zane" };
    static readonly string[] LastNames = { "Abbott", "Barros", "Castillo", "Dunn", "Ekberg", "Foster",
        "Garza", "Holt", "Iverson", "Jansen", "Kemp", "Larsen", "Moss", "Novak", "Ortiz", "Pike",
        "Quill", "Rhodes", "Soto", "Tran", "Underhill", "Voss", "Webb", "Yates", "Zeller" };

    /// <summary>
    /// The first name is i modulo 26 and the surname is (i / 26 + 7i) modulo 25. For i = 27, first
    /// index 1 gives Blake and surname index (1 + 189) % 25 = 15 gives Pike. A negative i would
    /// give a negative index and throw.
    /// </summary>
    static string MadeUpName(int i) => FirstNames[i % FirstNames.Length] + " " + LastNames[(i / FirstNames.Length + i * 7) % LastNames.Length];

    // MARK: Swim

    static FieldHeat Heat(int number, System.Collections.Generic.IEnumerable<(string Name, string Team, double Seed, double? Mark)> swimmers, FieldHeatState state)
    {
        FieldHeat heat = new FieldHeat { Number = number, State = state};
        // Lanes are numbered from 1 in enumeration order, so the order of the sequence decides
        // lane assignment.
        int lane = 0;
        // An entry with a mark is set to Finished; one without a mark keeps the enum's default
        // status.
        foreach (var s in swimmers)
            heat.Entries.Add(new FieldEntry { Lane = ++lane, Name = s.Name, Team = s.Team, Seed = s.Seed, Mark = s.Mark,Status = s.Mark != null ? FieldResultStatus.Finished : default});
        return heat;
    }

    /// <summary>
    /// A swim meet: the women's 100 free with two heats final, the third in the water and
    /// two more seeded, plus the men's 200 IM and 100 free seeded and waiting to swim.
    /// </summary>
    public static FieldMeet SwimMeet(System.DateTime now)
    {
        // Swimmers, declared at the end of this method, captures this array and assigns teams by
        // index.
        var teams = new[] { "Cedar Valley", "North Ridge", "Lakeside", "Summit Swim", "Riverside" };
        var meet = new FieldMeet { Name = L10n.Get("Fall Invitational"), SourceFile = "Fall Invite heat sheet.csv" };

        // W 100 Free — two heats final, the third racing, two more seeded.
        var w100 = new FieldRace { Number = 12, Name = L10n.Get("Women 100 Free"), AdvanceCount = 8, RecordLabel = L10n.Get("Pool record"), Record = 55.12};
        var h1 = Heat(1, Swimmers(baseIndex: 10, count: 8, seedFrom: 59.2, results: true), FieldHeatState.Final);
        // StoppedElapsed is assigned directly rather than derived from the marks.
        h1.StoppedElapsed=  62.4;
        var h2 = Swimmers(baseIndex: 20, count: 8, seedFrom: 58.1, results: true);
        // List indexes 3 and 4 become lanes 4 and 5 once Heat numbers them, so two generated
        // swimmers are replaced by named ones.
        h2[3]= ("Nadia Fairbanks", "Riverside", 57.55, 57.40);
        h2[4]= ("Lena Kowalczyk", "Summit Swim", 57.98, 58.05);
        var g2 = Heat(2, h2, FieldHeatState.Final);
        g2.StoppedElapsed = 61.1;
        // In the racing heat, only the entries with a mark are finished; the null-marked lanes are
        // still swimming.
        var h3 = Heat(3, new[]{ ("Priya Ramnath", "Cedar Valley", 59.84, (double?)null), ("Hannah Brekke", "North Ridge", 58.92, null),
                ("Mei Tanaka", "Lakeside", 57.61, 57.88), ("Ava Lindqvist", "Cedar Valley", 56.40, 56.71),
                ("Jordan Ellery", "Summit Swim", 56.85, 57.02), ("Sofia Marchetti", "Riverside", 57.90, null),
                ("Claire Odum", "North Ridge", 59.10, null), ("Rosa Delgado", "Lakeside", 60.12, null) }, FieldHeatState.Racing);
        // Heat has already set statuses from the marks, so only the finished entries are flagged
        // hand-timed.
        foreach (var e in h3.Entries.Where(entry => entry.IsFinished))
            e.HandTimed = true;
        // Back-dating the start by 58.41 seconds makes the heat look as if it has been running
        // that long when the method is called, which fits the finished marks near 57–58 seconds.
        h3.StartedAt = now.AddSeconds(-58.41);
        w100.Heats = new System.Collections.Generic.List<FieldHeat>(5)
        {
            h1,
            g2,
            h3,
            Heat(4, Swimmers(40, 8, 55.9, false), FieldHeatState.Seeded),
            Heat(5, Swimmers(50, 7, 55.2, false), FieldHeatState.Seeded)
        };

        // Men 200 IM — its first heat seeded, waiting on the clock.
        var men200im = new FieldRace { Number = 11, Name = L10n.Get("Men 200 IM"), Heats = new System.Collections.Generic.List<FieldHeat>(1)
        {
            Heat(1, Swimmers(baseIndex: 70, count: 8, seedFrom: 122.4, results: false), FieldHeatState.Seeded),
        } };

        // Men 100 Free — two heats seeded.
        var m100 = new FieldRace { Number = 13, Name = L10n.Get("Men 100 Free"), Heats = new System.Collections.Generic.List<FieldHeat>(2)
        {
            Heat(1, Swimmers(80, 8, 50.8, false), FieldHeatState.Seeded),
            Heat(2, Swimmers(90, 8, 49.6, false), FieldHeatState.Seeded),
        } };

        meet.Races = new System.Collections.Generic.List<FieldRace>(3){ men200im, w100, m100 };
        meet.CurrentRaceID = w100.Id;
        // Index 2 is heat 3 only because the Heats list above is built in heat order; reordering
        // that list would move the current heat.
        meet.CurrentHeatID =w100.Heats[2].Id;    // the heat in the water
        return meet;

        // This local function is declared after the return but can still be called above. It
        // yields count swimmers with seeds 0.37 apart, starting at seedFrom.
        System.Collections.Generic.List<(string Name, string Team, double Seed, double? Mark)> Swimmers(int baseIndex, int count, double seedFrom, bool results)
            => Enumerable.Range(0, count).Select(i =>
            {
                double seed = seedFrom + i * 0.37;
                // The mark is the seed plus ((baseIndex + i) % 5) × 0.11 − 0.2, a range from 0.2
                // faster to 0.24 slower. For baseIndex 10 and i = 1: seed 59.57, offset 0.11 −
                // 0.2, mark 59.48. When results is false the mark is null, so the heat is unswum.
                return (MadeUpName(baseIndex + i), teams[(baseIndex + i) % teams.Length], seed, results ? seed + (baseIndex + i) % 5 * 0.11 - 0.2 : (double?)null);
            }).ToList();
    }

    // MARK: Golf

    public static GolfEvent Golf()
    {
        var ev = new GolfEvent { Name = L10n.Get("Pinecrest Invitational"), Round = 3, SourceFile = "Pinecrest field.csv"};
        // Varied yardages over the standard pars: a few holes play noticeably longer or
        // shorter than standard, the way a real scorecard reads.
        int[] yards = { 412, 388, 176, 545, 401, 430, 162, 395, 560, 418, 377, 189, 528, 412, 441, 205, 386, 572 };
        // Yardages pair with the standard holes by position, and each hole keeps its number and
        // par. ev.Holes must be set here, before any MakePlayer call, because HoleScores reads it.
        ev.Holes = GolfEvent.StandardCourse().Select((GolfHole h, int i)=> new GolfHole { Number = h.Number, Par = h.Par, Yards = yards[i]}).ToList();
        // The twelve named players fill groups 7 through 10, three each. Group 10 has played all
        // 18 holes.
        var players = new System.Collections.Generic.List<GolfPlayer>
        {
            //   start  thru today gp
            MakePlayer("Marcus Hale", -7, 13, -4, 7),
            MakePlayer("Daniel Oduya", -6, 13, -2, 7),
            MakePlayer("Liam Brandt", -7, 13, 0, 7),
            MakePlayer("Tomás Reyes", -7, 16, -3, 8),
            MakePlayer("Owen Pryce", -4, 16, -1, 8),
            MakePlayer("Henrik Lund", -2, 16, 0, 8),
            MakePlayer("Ethan Calloway", -4, 12, -2, 9),
            MakePlayer("Mateo Viera", -3, 12, 1, 9),
            MakePlayer("Jonah Ash", -1, 12, 0, 9),
            MakePlayer("Rafael Quint", -7, 18, 1, 10), // fresh off the 18th green
            MakePlayer("Kenji Morrow", -7, 18, -1, 10),
            MakePlayer("Ryo Sato", -2, 18, 2, 10)
        };
        // 58 more spread over the other groups, then 14 who missed the cut
        var statuses = System.Linq.Enumerable.ToList<int>(System.Linq.Enumerable.Concat(System.Linq.Enumerable.Range(1, 6), System.Linq.Enumerable.Range(11, 14)));
        // Three consecutive k values share a group. k / 3 runs 0 to 19 across the 20 entries of
        // statuses (groups 1–6 and 11–24), so groups 1–6 and 11–23 get three players each and
        // group 24 gets only k = 57.
        for (int k = 0; k < 58; k++)
        {
            int gp = statuses[k / 3 % statuses.Count];
            // Groups 1–6 have finished. Later groups are through 22 − gp holes: group 11 is
            // through 11, group 15 through 7, and groups 22 and above are clamped to 0.
            int thru = gp <= 6 ? 18 : System.Math.Max(0, 11 - (gp - 11));
            // Starting to-par cycles from −4 to 4 with k, and today's to-par from −2 to 2.
            players.Add(MakePlayer(MadeUpName(k), k % 9 - 4, thru, k % 5 - 2, gp));
        }
        for (int l = 58; l < 72; l++)
        {
            // The 14 cut players (l = 58 to 71) start at +4 to +7, play no holes and sit in group
            // 0, for which no GolfGroup is created.
            var cut = MakePlayer(MadeUpName(l), 4 + l % 4, 0, 0, 0);
            cut.MadeCut = false;
            players.Add(cut);
        }
        ev.Players = players;
        // Adding 7–10, used only by the named players, to statuses and sorting gives groups 1
        // through 24 in order.
        ev.Groups = statuses.Concat(new[] { 7, 8, 9, 10 }).OrderBy(n => n).Select(MakeGroup).ToList();
        ev.FeaturedGroup = 7; // Hale's group
        ev.FeaturedPlayerID = players[0].Id; // Marcus Hale
        return ev;

        // Holes beyond thru stay null and played holes start at par. Today's to-par is then spread
        // over the played holes one stroke at a time.
        System.Collections.Generic.List<int?> HoleScores(int thru, int today)
        {
            var arr = ev.Holes.Select(_ => (int?)null).ToList();
            for (int j = 0; j < thru; j++)
                arr[j] = ev.Holes[j].Par;
            int remaining = today,k = 0;
            // Each pass moves the remainder one stroke toward zero on hole k % thru, stepping k by
            // 3. With thru 13 and today −4, indexes 0, 3, 6 and 9 each drop one stroke. With thru
            // 3 and today −2, index 0 takes both strokes. With thru 0 the loop never runs and
            // today's score is dropped.
            while (remaining != 0 && thru > 0)
            {
                int sign = remaining < 0 ? -1 : 1;
                arr[k % thru] = arr[k % thru].Value + sign;
                remaining -= sign;
                k += 3;
            }
            return arr;
        }

        GolfPlayer MakePlayer(string name, int start, int thru, int today, int group)
            => new GolfPlayer { Name = name, StartToPar = start, Scores = HoleScores(thru, today), Group = group};

        GolfGroup MakeGroup(int number)
        {
            // The group's hole comes from its least-advanced player, and an empty group counts as
            // 0. The hole is that count plus one, capped at 18: a minimum of 13 gives hole 14, and
            // a finished group shows 18.
            int p = players.Where(player => player.Group == number).Select(player => GolfScoring.Thru(player)).DefaultIfEmpty(0).Min();
            return new GolfGroup { Number = number, TeeTime = "", Hole = System.Math.Min(18, p + 1)};
        }
    }

    // MARK: Fencing

    public static SportsTournament Fencing(System.Collections.Generic.IReadOnlyList<SportsStrip> strips)
    {
        var clubs = new[] { "Summit Fencing", "Lakeshore FA", "Northshore FC", "Pacific Blades", "Capital Épée",
            "Brookline FC", "Westgate Salle", "Harbor Fencing" };
        // The marquee names carry their pool ranks, so the standings board reads like a real provisional ranking.
        var notable = new System.Collections.Generic.Dictionary<int, (string Name, string Club)>
        {
            [1] = ("Samir Haddad", "Summit Fencing"), [2] = ("Felix Okonkwo", "Harbor Fencing"), [3] = ("Arto Laine", "Westgate Salle"), [4] = ("Daniel Kwan", "Lakeshore FA"),
            [9] = ("Ruben Albrecht", "Northshore FC"), [12] = ("Kai Ito", "Pacific Blades"), [17] = ("Arjun Mehta", "Capital Épée"),
            [48] = ("Gergely Szabo", "Harbor Fencing"), [53] = ("Lukas Brandauer", "Northshore FC"), [56] = ("Theo Marchand", "Capital Épée"),
            [61] = ("Matteo Ferri", "Brookline FC"), [64] = ("Jonah Reiss", "Westgate Salle"), [171] = ("Noah Whitcombe", "Lakeshore FA")
        };
        var comps = new System.Collections.Generic.List<TournamentCompetitor>();
        // Ranks missing from notable get MadeUpName(rank + 100) and a club rotating by rank. The
        // pool is (rank − 1) % 32 + 1, so ranks 1 and 33 share pool 1.
        for (int rank = 1; rank <= 212; rank++)
        {
            (string Name, string Club) n = notable.TryGetValue(rank, out var known) ? known : (MadeUpName(rank + 100), clubs[rank % clubs.Length]);
            // Victories fall in tiers by rank, from 6 for the top three to 0 past rank 200.
            // Touches scored fall and touches received rise with rank: rank 1 scores 30 and
            // receives 8, rank 212 scores 9 and receives 34.
            comps.Add(new TournamentCompetitor{ Name = n.Name, Club = n.Club, Rank = rank,  Bouts = 6,
                Victories = rank <= 3 ? 6 : rank <= 16 ? 5 : rank <=40 ? 4 : rank <= 110 ? 3 : rank <= 175 ? 2 : rank <= 200 ? 1 : 0,  TouchesScored = System.Math.Max(5, 30 - rank / 10),
                TouchesReceived = 8 + rank / 8,  Pool = (rank - 1) % 32 + 1});
        }
        var division = new TournamentDivision { Name = L10n.Get("Senior Men's Épée"), Competitors = comps, UsesPools = true, CutPercent = 20.0,TouchesToWin = 15  };
        var ranking = TournamentSeeding.PoolRanking(division.Competitors);   // the ranking after the pools
        int advancing = TournamentSeeding.AdvancingCount(ranking.Count, division.CutPercent);  // how many make the cut
        // The bracket is built from the IDs of the top advancing competitors, in pool-ranking
        // order.
        division.Rounds = TournamentBracket.Build(ranking.Take<TournamentCompetitor>(advancing).Select((TournamentCompetitor c) => c.Id).ToList<System.Guid>());
        // Looks only in the third round (index 2) for a match carrying the given seed on either
        // side, and returns null if none does. It is called after the first two rounds are
        // decided, so it sees the seeds that have advanced there.
        System.Nullable<System.Guid> MatchId(int seed)
        {
            var firstOrDefault = division.Rounds[2].Matches.FirstOrDefault((TournamentMatch v) => v.SeedA == seed || v.SeedB== seed);
            return ((firstOrDefault != null) ? new System.Nullable<System.Guid>(firstOrDefault.Id) : default);
        }
        // ---- history: the first two rounds decided, so the live bouts are in the third ----
        for (int r = 0; r < 2; r++)
            DecideBySeed(division.Rounds, r, 15);

        // ---- live bouts on the first four strips ----
        var sample = new SportsTournament
        {
            Name = L10n.Get("Lakeshore Open"),
            Sport = SportKind.Fencing,
            SourceFile = "Lakeshore M Épée export.csv",
            Divisions = new System.Collections.Generic.List<TournamentDivision>(1)
            {
                division
            }
        };
        sample.SelectedDivisionID= division.Id;
        (int Seed, int? ScoreA, int? ScoreB, bool Called)[] live=
        {
            (9, 9, 7, false),    // #9's bout at 9–7, strip one
            (4, 12, 10, false), // #4's bout at 12–10, strip two
            (1, 15, 11, false), // #1's bout at 15–11, strip three
            (12, null, null, true) // #12's bout called, strip four
        };
        // Live entries pair with strips by index, and the loop stops when strips run out. An entry
        // skipped for a missing match still uses up its strip index, so that strip gets no bout.
        for (int i = 0; i < live.Length; i++)
        {
            if (i >= strips.Count)
                break;
            var l = live[i];
            var match = MatchId(l.Seed);
            if (match == null)
                continue;
            // Locate gives the match's (round, index) position, which is used to reach the match
            // object itself.
            var loc = TournamentBracket.Locate(match.Value, division.Rounds);
            if (loc == null)
                continue;
            var m = division.Rounds[loc.Value.Item1].Matches[loc.Value.Item2];
            // Scores are written straight onto the match without calling Advance, so even #1's
            // 15–11 stays an open bout. The called bout's null scores leave its match unscored.
            m.ScoreA = l.ScoreA;
            m.ScoreB = l.ScoreB;
            sample.Bouts.Add(new TournamentLiveBout { StripID = strips[i].Id, DivisionID = division.Id,  MatchID = match.Value,IsCalled = l.Called,  Period = 2,  ClockElapsed = 0});
        }
        return sample;
    }

    // MARK: Wrestling

    public static SportsTournament Wrestling(System.Collections.Generic.IReadOnlyList<SportsStrip> mats)
    {
        var clubs = new[] { "Ridgeview", "Lincoln Tech", "Harbor State", "Mesa Valley", "Northgate", "Pine Hollow", "Easton", "Clearwater" };
        var weights = new[] { "125", "133", "141", "149", "157", "165", "174", "184", "197", "285" };
        var marquee = new[] { "Vance", "Durant", "Sutter", "Abara", "Hollis", "Nakamura", "Moreno", "Ruiz" };
        var marqueeClubs = new[] { "Harbor State", "Ridgeview", "Mesa Valley", "Northgate", "Easton", "Clearwater", "Lincoln Tech", "Pine Hollow" };
        var forenames = new[] { "Owen", "Caleb", "Reid", "Tobi", "Grant", "Ken", "Isaiah", "Luis" };
        var divisions = new System.Collections.Generic.List<TournamentDivision>();
        // One division is created per weight, each with 16 competitors ranked 1–16.
        for (int w = 0; w < weights.Length; w++)
        {
            string kg = weights[w];
            var comps = new System.Collections.Generic.List<TournamentCompetitor>();
            for (int rank = 1; rank <= 16; rank++)
            {
                // 157 carries the marquee names in seeds 1–8; a few more named seeds at 141 and 125
                string name = MadeUpName(w * 16 + rank + 300), club = clubs[(w + rank) % clubs.Length];
                // At 157, index rank − 1 pairs a forename, a surname and a club, so rank 1 is Owen
                // Vance of Harbor State.
                if (kg == "157" && rank <= 8)
                {
                    name = forenames[rank - 1] + " " + marquee[rank - 1];
                    club = marqueeClubs[rank - 1];
                }
                // These overrides change only the name; the club stays the generated one.
                if (kg == "141" && rank == 1) name = "Mateo Ortega";
                if (kg == "141" && rank == 8) name = "Erik Lindgren";
                if (kg == "125" && rank == 2) name = "Danny Pham";
                if (kg == "125" && rank == 7) name = "Adam Kowalski";
                comps.Add(new TournamentCompetitor { Name = name, Club = club, Rank = rank });
            }
            var division = new TournamentDivision { Name = kg, Competitors = comps, UsesPools = false,  CutPercent = 0   };
            // The bracket is seeded in RankOrder. The first round is then decided with results
            // cycling Decision, Major, Fall and TechFall by match index, and with no fixed touch
            // count.
            division.Rounds = TournamentBracket.Build(TournamentSeeding.RankOrder(comps).Select((TournamentCompetitor c) => c.Id).ToList<System.Guid>());
            DecideBySeed(division.Rounds, 0, null, new BoutResult[]{ BoutResult.Decision,   BoutResult.Major,   BoutResult.Fall,BoutResult.TechFall   });
            divisions.Add(division);
        }
        var sample = new SportsTournament
        {
            Name = L10n.Get("Great Lakes Open"),
            Sport = SportKind.Wrestling,
            SourceFile = "Great Lakes Open brackets.csv",
            Divisions = divisions,
            PeriodSeconds = 120
        };
        // ---- live bouts on the first three mats ----
        int i157 = divisions.FindIndex(new System.Predicate<TournamentDivision>((TournamentDivision d) =>
        {
            // Divisions are found by their name string; each block below does nothing if its
            // weight is missing.
            return d.Name == "157";
        }));
        if (i157 >= 0)
        {
            var div = divisions[i157];
            // round1 holds the full list of rounds. runner is a snapshot of the second round's
            // matches, taken after DecideBySeed has filled it from round one.
            var round1 = div.Rounds;
            var runner = round1[1].Matches.ToList<TournamentMatch>();
            // MarqueeId matches on Surname and yields null when no competitor has it. Touches is
            // true when that wrestler is on either side of the match.
            System.Nullable<System.Guid> MarqueeId(string surname) => div.Competitors.FirstOrDefault((TournamentCompetitor c) => c.Surname == surname)?.Id;
            bool Touches(TournamentMatch m, string surname) => m.A == MarqueeId(surname) || m.B == MarqueeId(surname);
            // Vance — second-round bout won by fall
            var fall = runner.FirstOrDefault((TournamentMatch m) => Touches(m, "Vance"));
            if (fall != null && MarqueeId("Vance") is System.Guid vance)
                TournamentBracket.Advance(round1, fall.Id, vance, null, null, BoutResult.Fall);
            // Abara — second-round bout won 5–3 on a decision
            var decision = runner.FirstOrDefault((TournamentMatch m) => Touches(m, "Abara"));
            if (decision != null && MarqueeId("Abara") is System.Guid abara)
            {
                // The scores follow the sides: 5–3 if Abara is A, otherwise 3–5, so Abara always
                // holds 5.
                int? marqueeScore = decision.A == abara ? 5 : 3, other = decision.A == abara ? 3 : 5;
                TournamentBracket.Advance(round1, decision.Id, abara, marqueeScore, other, BoutResult.Decision);
            }
            // Durant — second-round bout live on the first mat at 7–4
            var cameo = runner.FirstOrDefault((TournamentMatch m) => Touches(m, "Durant"));
            if (cameo != null)
            {
                var found = TournamentBracket.Locate(cameo.Id, round1);
                if (found != null)
                {
                    // 7 goes to side A and 4 to side B, whichever side Durant is on. Without
                    // Advance the bout stays open, and it goes live on the first mat only if a mat
                    // exists.
                    round1[found.Value.Item1].Matches[found.Value.Item2].ScoreA = 7;
                    round1[found.Value.Item1].Matches[found.Value.Item2].ScoreB = 4;
                    if (mats.Count > 0)
                        sample.Bouts.Add(new TournamentLiveBout { StripID = mats[0].Id, DivisionID = div.Id,   MatchID = cameo.Id,IsCalled = false, Period = 2,  ClockElapsed = 36  });

                }
            }

            // 157 becomes the selected division only when it was found.
            sample.SelectedDivisionID = div.Id;
        }
        int i141 = divisions.FindIndex(new System.Predicate<TournamentDivision>((TournamentDivision d) => d.Name == "141"));
        if (i141 >= 0 && mats.Count > 1)
        {
            // The first second-round match at 141 is shown 2–0 in period 1 on the second mat; this
            // needs at least two mats.
            var first = divisions[i141].Rounds[1].Matches.FirstOrDefault();
            if (first != null)
            {
                first.ScoreA = 2;
                first.ScoreB = 0;
                sample.Bouts.Add(new TournamentLiveBout { StripID = mats[1].Id, DivisionID = divisions[i141].Id,  MatchID = first.Id,   IsCalled = false,   Period = 1, ClockElapsed = 45  });
            }
        }

        int i125 = divisions.FindIndex(new System.Predicate<TournamentDivision>((TournamentDivision d) => d.Name == "125"));
        // The third second-round match at 125 goes on the third mat, with its scores, period and
        // clock left at their defaults.
        if (i125 >= 0 && mats.Count > 2 && divisions[i125].Rounds[1].Matches.Count > 2)
            sample.Bouts.Add(new TournamentLiveBout { StripID = mats[2].Id, DivisionID = divisions[i125].Id, MatchID = divisions[i125].Rounds[1].Matches[2].Id  });
        return sample;
    }
    private static void DecideBySeed(System.Collections.Generic.List<TournamentRound> rounds, int round, int? touches, BoutResult[]?results=null)
    {
             // A null results array falls back to a single Decision, so every decided bout then
             // gets that result.
             results ??= new BoutResult[]{ BoutResult.Decision };
             // a made-up outcome for every ready bout in a round: the better seed wins,
             // the loser's score cycling 3–13
            if (round < 0 || round >= rounds.Count)
                return;
            // Matches are snapshotted so Advance can change the round while the loop runs. Matches
            // that are not IsReady are left undecided.
            var matches = rounds[round].Matches.ToList<TournamentMatch>();
            for (int i = 0; i < matches.Count; i++)
            {
                var match = matches[i];
                if (!match.IsReady)
                    continue;
                // The lower seed number wins. A missing seed counts as int.MaxValue, so a seeded
                // side beats an unseeded one, and B wins when both seeds are missing.
                bool high = (match.SeedA ?? int.MaxValue) < (match.SeedB ?? int.MaxValue);
                var winner = high ? match.A!.Value : match.B!.Value;
                // The loser's score is i × 7 % 11 + 3, which stays between 3 and 13: i = 0 gives
                // 3, i = 1 gives 10, i = 2 gives 6.
                int margin = i * 7 % 11 + 3;
                // The winner gets touches when given (15 for fencing), otherwise the loser's score
                // plus 2, so i = 1 becomes 12–10.
                int winnerScore = touches ?? margin + 2;
                // Scores are passed side A first, so the winning side gets winnerScore. The result
                // is picked from results by i, cycling through the array.
                TournamentBracket.Advance(rounds, match.Id, winner,  high ? winnerScore : margin,high ? margin : winnerScore,results[i % results.Length]);
            }
    }
}
