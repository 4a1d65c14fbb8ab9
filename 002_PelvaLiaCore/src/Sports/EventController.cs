using System.Globalization;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Sports;

/// <summary>
/// Everything the Sports tab's buttons do, against whichever event shape the seat uses.
/// </summary>
public sealed class EventController
{
    private readonly IEventHost _host;
    /// <summary>
    /// Maps each graphic on air to its show time on the monotonic clock. The Snapshot fade is
    /// measured from that time.
    /// </summary>
    private readonly Dictionary<SportsEventGraphic, double> _onAir = [];
    /// <summary>Matches whose score the operator has adjusted; these read from the match, not the machine.</summary>
    private readonly HashSet<Guid> _adjustedMatches = [];

    public EventController(IEventHost host)
    {
        _host = host;
        StagedStrokes = [];
    }

    /// <summary>
    /// What's on air and when each went up (seconds on the app's monotonic clock). Read-only to
    /// the rest of the codebase; the controller is the only thing that changes it (<see cref="Show"/>).
    /// </summary>
    public IReadOnlyDictionary<SportsEventGraphic, double> OnAir => _onAir;

    /// <summary>The strip put up by hand. Nil means the strip of the first bout.</summary>
    public Guid? OnAirStripID { get; set; }

    /// <summary>
    /// Golf: what the board reads before Post hole — the Leaderboard shows where the
    /// group stands right now, so the caddie can see the leader trickle down the
    /// boxes without everyone's score moving first. Keyed by player, not board row,
    /// so a staged score survives the board re-sorting under the desk.
    /// </summary>
    public Dictionary<Guid, int> StagedStrokes { get; }
    /// <summary>
    /// Which competitor the Competitor card is about — the desk picks them and the
    /// card goes to air.
    /// </summary>
    public Guid? CardCompetitorID { get; set; }

    /// <summary>
    /// Which round the Bracket slate shows on the big screen, when the caddie has picked
    /// one. Nil follows the fight.
    /// </summary>
    public int? BracketRound { get; set; }

    /// <summary>
    /// The bracket slate's page. The right half of a wide bracket scrolls off the edge of
    /// the frame; paging shows the next tables instead.
    /// </summary>
    public int BracketPage { get; set; }

    /// <summary>What the last action reported, for the desk to show. Nil when it worked.</summary>
    public string? LastMessage { get; private set; }

    public SportsEventSettings Settings => _host.Settings;
    public SportKind Sport => _host.Scoreboard.Sport;
    public SportEventShape Shape => Settings.ShapeFor(Sport);
    public IReadOnlyList<SportsStrip> Strips => _host.MultiStrip.Strips;

    public void Note(string message) => LastMessage = message;

    /// <summary>
    /// Every change goes through here so the settings file is always current and the app re-lays-out.
    /// </summary>
    public void Edit(Action<SportsEventSettings> change)
    {
        change(Settings);
        _host.Changed();
    }

    public void SetShape(SportEventShape shape)
    {
        var sport = Sport;
        Edit(s => s.SetShape(shape, sport));
        HideAll();
    }

    /// <summary>
    /// Start a new event for the current sport.
    /// </summary>
    public void NewEvent()
    {
        // Graphics come off first, so nothing from the old event stays on air over the new one.
        HideAll();
        var sport = Sport;
        switch (Shape)
        {
            case SportEventShape.Field:
                Edit(s =>
                {
                    if (SportEventInfo.IsHoleByHole(sport)) s.Golf = new GolfEvent();
                    else s.Meet = new FieldMeet();
                });
                break;
            case SportEventShape.Tournament:
                Edit(s => s.Tournament = new SportsTournament());
                break;
        }
        BracketRound = null;
        BracketPage = 0;
        LastMessage = null;
    }

    public void SetSport(SportKind sport)
    {
        var changed = _host.Scoreboard.Sport != sport;
        _host.Scoreboard.Sport = sport;
        _host.Changed();
        HideAll();
        // Changed always fires, but the sport's setup is applied only when the sport actually
        // changed.
        if (changed) _host.ApplySportSetup(sport);
    }

    public string StripName(Guid? id)
    {
        // No id gives an empty name. An id that isn't on the seat gives the sport's generic
        // bout-place name.
        if (id is not { } id1) return "";
        return Strips.FirstOrDefault(s => s.Id == id1)?.Name ?? SportEventInfo.BoutPlaceName(Sport);
    }

    public bool IsOn(SportsEventGraphic g) => _onAir.ContainsKey(g);

    public void Toggle(SportsEventGraphic g)
    {
        if (IsOn(g)) Hide(g);
        else Show(g);
    }

    /// <summary>
    /// Full-screen pages replace each other, and so do the lower thirds at the foot, so a new
    /// one takes the seat.
    /// </summary>
    public void Show(SportsEventGraphic g)
    {
        // Show is ignored while the sports scoreboard is locked, so nothing is marked on air.
        if (!_host.SportsScoreboardUnlocked) return;
        if (g.IsFullScreen())
        {
            // The keys are copied with ToList before removing, because removing from a dictionary
            // while enumerating its keys throws.
            foreach (var k in _onAir.Keys.Where(k => k.IsFullScreen()).ToList()) _onAir.Remove(k);
        }
        if (g.IsLowerThird())
        {
            foreach (var k in _onAir.Keys.Where(k => k.IsLowerThird()).ToList()) _onAir.Remove(k);
        }
        // Re-showing a graphic that is already up resets its time, which restarts its fade.
        _onAir[g] = _host.Now;
        // Putting the bout bug up takes the head-to-head scorebug down, so the two never share the foot.
        if (g == SportsEventGraphic.BoutBug && _host.HeadToHeadScorebugVisible)
        {
            _host.HeadToHeadScorebugVisible = false;
        }
    }

    public void Hide(SportsEventGraphic g) => _onAir.Remove(g);
    public void HideAll() => _onAir.Clear();

    /// <summary>
    /// Replaces the current sport's event with that sport's example, on the seat's first strips
    /// — bouts wired to real strips. Always the current sport: a sample that changed sports out from
    /// under the desk is how a meet becomes a wrestling tournament.
    /// </summary>
    public void LoadSample()
    {
        var sport = Sport;
        var shape = Shape;
        if (sport == SportKind.Golf)
        {
            Edit(s => s.Golf = SportsEventSamples.Golf());
        }
        else if (shape == SportEventShape.Field)
        {
            Edit(s => s.Meet = SportsEventSamples.SwimMeet(_host.UtcNow));
        }
        else if (sport == SportKind.Wrestling && shape == SportEventShape.Tournament)
        {
            var mats = EnsureStrips(3, L10n.Get("Mat"));
            var t = SportsEventSamples.Wrestling(mats);
            Edit(s => s.Tournament = t);
            OnAirStripID = mats.FirstOrDefault()?.Id;
        }
        else if (shape == SportEventShape.Tournament)
        {
            var strips = EnsureStrips(4, L10n.Get("Strip"));
            var t = SportsEventSamples.Fencing(strips);
            // The fencing sample is reused for every other tournament sport, with its sport
            // overwritten to the current one.
            t.Sport = sport;
            Edit(s => s.Tournament = t);
            // The fencing sample puts the second strip on air when there are at least two, else
            // the first.
            OnAirStripID = strips.Count > 1 ? strips[1].Id : strips.FirstOrDefault()?.Id;
        }
        else return;
        BracketRound = null;
        BracketPage = 0;
        StagedStrokes.Clear();
        LastMessage = null;
    }

    private List<SportsStrip> EnsureStrips(int count, string prefix)
    {
        var multi = _host.MultiStrip;
        var added = false;
        while (multi.Strips.Count < count)
        {
            // Strips are only ever added, never renamed or removed. New ones are numbered after
            // the existing count: with 2 strips, the next is "Strip 3".
            multi.Strips.Add(new SportsStrip($"{prefix} {multi.Strips.Count + 1}", "", null));
            added = true;
        }
        // Changed is raised once, and only if a strip was added.
        if (added) _host.Changed();
        // Only the first `count` strips are returned, even when the seat has more.
        return [.. multi.Strips.Take(count)];
    }

    // MARK: - Field

    public void ImportHeatSheet(string csv, string fileName)
    {
        var races = FieldHeatSheetCsv.Parse(csv);
        if (races.Count == 0)
        {
            LastMessage = L10n.Get("No swimmers found. The first row must name the columns: event, heat, lane, name, team, seed.");
            return;
        }
        Edit(s =>
        {
            s.Meet.Races = races;
            s.Meet.SourceFile = fileName;
            s.Meet.CurrentRaceID = races[0].Id;
            s.Meet.CurrentHeatID = races[0].Heats.FirstOrDefault()?.Id;
        });
        LastMessage = null;
    }

    // MARK: - Golf

    public void ImportGolfField(string csv, string fileName)
    {
        var parsed = GolfFieldCsv.Parse(csv, Settings.Golf.Holes.Count);
        if (parsed.Players.Count == 0)
        {
            LastMessage = L10n.Get("No players found. The first row must name the columns: name, group, tee time, to par.");
            return;
        }
        Edit(s =>
        {
            s.Golf.Players = parsed.Players;
            s.Golf.Groups = parsed.Groups;
            s.Golf.SourceFile = fileName;
            s.Golf.FeaturedGroup = parsed.Groups.FirstOrDefault()?.Number;
            s.Golf.FeaturedPlayerID = null;
        });
        LastMessage = null;
    }

    public void ImportRoster(string csv, string fileName)
    {
        var sport = Sport;
        // With no tournament name yet, the sport's display name stands in for it when parsing.
        var tournamentName = Settings.Tournament.Name.Length == 0 ? SportKindInfo.DisplayName(sport) : Settings.Tournament.Name;
        var divisions = TournamentRosterCsv.Parse(csv, tournamentName, sport == SportKind.Fencing);
        if (divisions.Count == 0)
        {
            LastMessage = L10n.Get("No one found. The first row must name the columns: name, club, seed, and the event or weight.");
            return;
        }
        Edit(s =>
        {
            s.Tournament.Divisions = divisions;
            s.Tournament.Sport = sport;
            s.Tournament.SourceFile = fileName;
            s.Tournament.SelectedDivisionID = divisions[0].Id;
            // Live bouts point at the old divisions, so they are cleared along with them.
            s.Tournament.Bouts = [];
            // Every ".csv" in the file name is removed, case-sensitively: "open.csv" becomes
            // "open".
            if (s.Tournament.Name.Length == 0) s.Tournament.Name = fileName.Replace(".csv", "");
        });
        BracketRound = null;
        LastMessage = null;
    }

    public void SelectRace(Guid id) => Edit(s =>
    {
        s.Meet.CurrentRaceID = id;
        s.Meet.CurrentHeatID = s.Meet.Races.FirstOrDefault(r => r.Id == id)?.Heats.FirstOrDefault()?.Id;
    });

    public void SelectHeat(Guid id) => Edit(s => s.Meet.CurrentHeatID = id);

    private void EditHeat(Action<FieldHeat> change) => Edit(s =>
    {
        // With no current race or heat, heat edits do nothing.
        if (s.Meet.CurrentRaceIndex is { } r && s.Meet.CurrentHeatIndex is { } c)
        {
            change(s.Meet.Races[r].Heats[c]);
        }
    });

    public void StartClock() => EditHeat(heat =>
    {
        // A running clock is left alone, so a second Start press cannot move the start time and
        // shift every split.
        if (heat.StartedAt is not null) return;
        // Backdating the start by the stopped elapsed time makes a restart resume rather than
        // reset. For example, stopped at 12.5 s and restarted at T, StartedAt becomes T − 12.5 s,
        // so the heat reads 12.5 s at once and counts on from there.
        heat.StartedAt = _host.UtcNow.AddSeconds(-(heat.StoppedElapsed ?? 0d));
        heat.StoppedElapsed = null;
        heat.State = FieldHeatState.Racing;
    });

    public void StopClock() => EditHeat(heat =>
    {
        if (heat.StartedAt is not { } startedAt) return;
        // The elapsed time is frozen into StoppedElapsed and StartedAt is cleared. A null
        // StartedAt is what marks the clock as stopped everywhere else.
        heat.StoppedElapsed = (_host.UtcNow - startedAt).TotalSeconds;
        heat.StartedAt = null;
    });

    /// <summary>
    /// Back to the blocks, results erased — for a false start or reseeding. The results
    /// board comes off too: it was the final answer, and throwing it away with the heat
    /// won't un-put it up over the stream.
    /// </summary>
    public void ResetHeat()
    {
        EditHeat(heat =>
        {
            heat.StartedAt = null;
            heat.StoppedElapsed = null;
            heat.State = FieldHeatState.Seeded;
            foreach (var e in heat.Entries)
            {
                e.Mark = null;
                e.Status = FieldResultStatus.Pending;
                e.HandTimed = false;
            }
        });
        Hide(SportsEventGraphic.ResultsBoard);
    }

    public void Touch(Guid entryId)
    {
        // A touch needs a running clock. The time is read before the edit, so the mark is the
        // moment of the tap.
        if (Settings.Meet.CurrentHeat is not FieldHeat heat || !heat.IsClockRunning
            || heat.Elapsed(_host.UtcNow) is not { } elapsed)
        {
            LastMessage = L10n.Get("Start the clock first, or type the lane's time.");
            return;
        }
        LastMessage = null;
        EditHeat(h =>
        {
            if (h.Entries.FirstOrDefault(e => e.Id == entryId) is not { } e)
            {
                return;
            }
            e.Mark = elapsed;
            e.Status = FieldResultStatus.Finished;
            e.HandTimed = true;
        });
        AfterResult();
    }

    /// <summary>
    /// Types a time after the fact — a lane the clock missed, or a heat run clockless.
    /// Empty text clears a mis-typed one.
    /// </summary>
    public void SetMark(Guid entryId, string text)
    {
        var trimmed = text.Trim(' ', '\t');
        double? value = trimmed.Length == 0 ? null : FieldMark.Parse(trimmed);
        // FieldMark.Parse gives null for text it can't read. That is what separates a bad time
        // from an empty one.
        if (trimmed.Length > 0 && value is null)
        {
            LastMessage = L10n.Get("“%@” is not a time. Type it as 57.88 or 1:00.12.", trimmed);
            return;
        }
        LastMessage = null;
        EditHeat(h =>
        {
            if (h.Entries.FirstOrDefault(e => e.Id == entryId) is not { } e)
            {
                return;
            }
            e.Mark = value;
            // Clearing a mark sends the lane back to Pending.
            e.Status = value is null ? FieldResultStatus.Pending : FieldResultStatus.Finished;
            e.HandTimed = false;
        });
        AfterResult();
    }

    public void SetStatus(Guid entryId, FieldResultStatus status)
    {
        EditHeat(h =>
        {
            if (h.Entries.FirstOrDefault(e => e.Id == entryId) is not { } e)
            {
                return;
            }
            e.Status = status;
            // Any status other than Finished drops the mark, so a DQ or no-show never keeps a
            // time.
            if (status != FieldResultStatus.Finished) e.Mark = null;
        });
        AfterResult();
    }

    private void AfterResult()
    {
        // A heat with every lane in is final. Only once: re-finishing a finished heat
        // must not re-publish over a correction.
        if (Settings.Meet.CurrentHeat is not FieldHeat heat || !heat.IsComplete || heat.State == FieldHeatState.Final)
        {
            return;
        }
        // The clock is stopped before the heat is marked Final, so the frozen time is the last
        // touch.
        StopClock();
        EditHeat(h => h.State = FieldHeatState.Final);
        if (Settings.ResultsAtLastTouch)
        {
            Show(SportsEventGraphic.ResultsBoard);
        }
    }

    public void NextHeat()
    {
        Edit(s =>
        {
            if (s.Meet.CurrentRaceIndex is not { } r || s.Meet.CurrentHeatIndex is not { } c) return;
            // A heat is closed as Final only if someone finished. A heat left empty stays as it
            // was.
            if (s.Meet.Races[r].Heats[c].FinishedCount > 0) s.Meet.Races[r].Heats[c].State = FieldHeatState.Final;
            // At the last heat of the last race nothing moves. The results board still comes off.
            if (c + 1 < s.Meet.Races[r].Heats.Count)
            {
                s.Meet.CurrentHeatID = s.Meet.Races[r].Heats[c + 1].Id;
            }
            else if (r + 1 < s.Meet.Races.Count)
            {
                s.Meet.CurrentRaceID = s.Meet.Races[r + 1].Id;
                s.Meet.CurrentHeatID = s.Meet.Races[r + 1].Heats.FirstOrDefault()?.Id;
            }
        });
        Hide(SportsEventGraphic.ResultsBoard);
    }

    public bool HasNextHeat
    {
        get
        {
            var m = Settings.Meet;
            if (m.CurrentRaceIndex is not { } r || m.CurrentHeatIndex is not { } c) return false;
            return c + 1 < m.Races[r].Heats.Count || r + 1 < m.Races.Count;
        }
    }

    /// <summary>
    /// Adds one swimmer to the current heat — no CSV. Lane defaults to the next free one.
    /// </summary>
    public void AddEntry(string name, string team, int? lane, string seed)
    {
        var trimmed = name.Trim(' ', '\t');
        if (trimmed.Length == 0)
        {
            return;
        }
        Edit(s =>
        {
            if (s.Meet.Races.Count == 0)
            {
                // Adding a swimmer to an empty meet first creates Event 1 with heat 1 and makes it
                // current.
                var first = new FieldRace { Number = 1, Name = L10n.Get("Event 1"), Heats = [new() { Number = 1 }] };
                s.Meet.Races = [first];
                s.Meet.CurrentRaceID = first.Id;
                s.Meet.CurrentHeatID = first.Heats[0].Id;
            }
            if (s.Meet.CurrentRaceIndex is not { } r) return;
            // Each race is given at least one heat, so the index used below always exists.
            if (s.Meet.Races[r].Heats.Count == 0) s.Meet.Races[r].Heats = [new FieldHeat { Number = 1 }];
            // With no current heat, the entry goes into the race's first heat.
            var c = s.Meet.CurrentHeatIndex ?? 0;
            var used = s.Meet.Races[r].Heats[c].Entries.Select(e => e.Lane).ToHashSet();
            // Without a given lane, the lowest free lane from 1 to 99 is used. With lanes 1, 2 and
            // 4 taken, the new swimmer gets 3.
            var assignedLane = lane ?? Enumerable.Range(1, 99).FirstOrDefault(n => !used.Contains(n), 1);
            s.Meet.Races[r].Heats[c].Entries.Add(new FieldEntry
            {
                Lane = assignedLane,
                Name = trimmed,
                Team = team,
                Seed = FieldMark.Parse(seed),
            });
            // The entries are re-sorted so the heat always lists in lane order, whatever lane was
            // typed.
            s.Meet.Races[r].Heats[c].Entries = [.. s.Meet.Races[r].Heats[c].Entries.OrderBy(e => e.Lane)];
        });
    }

    // MARK: - Golf

    /// Stages a score without posting it — the caddie enters the whole group, then posts
    /// the hole once, so the leaderboard moves one hole at a time. Selecting the staged
    /// score again takes it back.
    public void Stage(Guid playerId, int strokes)
    {
        // Staging the same number again clears it. Any other number replaces it.
        if (StagedStrokes.TryGetValue(playerId, out var current) && current == strokes)
        {
            StagedStrokes.Remove(playerId);
        }
        else
        {
            StagedStrokes[playerId] = strokes;
        }
    }

    /// The featured group's staged scores go onto the card for the hole on their sheet.
    /// Only that group: the rest of the field is other groups with their own sheets.
    public void PostHole()
    {
        var golf = Settings.Golf;
        if (golf.GroupAt(golf.FeaturedGroup) is not { } group) return;
        // Hole is 1-based and the score list is 0-based. The range check below keeps a hole
        // outside the card from writing anywhere.
        var index = group.Hole - 1;
        // The staged scores are copied before the edit. Afterwards only the featured group's
        // players are unstaged, so scores staged for players in other groups stay.
        var staged = StagedStrokes.ToDictionary(p => p.Key, p => p.Value);
        Edit(s =>
        {
            foreach (var p in s.Golf.Players.Where(p => p.Group == group.Number))
            {
                if (!staged.TryGetValue(p.Id, out var strokes)) continue;
                while (p.Scores.Count < s.Golf.Holes.Count) p.Scores.Add(null);
                if (index >= 0 && index < p.Scores.Count) p.Scores[index] = strokes;
            }
        });
        foreach (var p in golf.PlayersIn(group.Number)) StagedStrokes.Remove(p.Id);
    }

    /// <summary>
    /// Moves the featured group's sheet by the offset, kept between hole 1 and the last hole.
    /// Staged scores are dropped — a number pointed at the wrong card would be worse than one
    /// that has to be typed twice.
    /// </summary>
    public void MoveFeaturedGroup(int offset)
    {
        Edit(s =>
        {
            if (s.Golf.FeaturedGroup is not { } n || s.Golf.Groups.FirstOrDefault(g => g.Number == n) is not { } group) return;
            // The hole is clamped to 1..hole count. On 18 holes, hole 17 moved by +3 lands on 18,
            // and hole 1 moved by −1 stays on 1.
            group.Hole = Math.Min(Math.Max(1, group.Hole + offset), s.Golf.Holes.Count);
        });
        StagedStrokes.Clear();
    }

    public void FeatureGroup(int number)
    {
        Edit(s =>
        {
            s.Golf.FeaturedGroup = number;
            // Keep the per-player pickers meaningful: if the featured player isn't in
            // the new group, jump to that group's first.
            if (s.Golf.Players.FirstOrDefault(p => p.Id == s.Golf.FeaturedPlayerID) is not { } player
                || player.Group != number)
            {
                if (s.Golf.PlayersIn(number).FirstOrDefault() is { } first)
                {
                    s.Golf.FeaturedPlayerID = first.Id;
                }
            }
        });
        // Staged scores belong to the old group's sheet, so they are dropped.
        StagedStrokes.Clear();
    }

    public void FeaturePlayer(Guid? id) => Edit(s => s.Golf.FeaturedPlayerID = id);

    /// <summary>
    /// Pins a group to one camera. Nil leaves the camera alone.
    /// </summary>
    public void SetGroupCamera(int number, Guid? cameraId)
    {
        Edit(s =>
        {
            if (s.Golf.Groups.FirstOrDefault(g => g.Number == number) is { } group)
            {
                group.CameraID = cameraId;
            }
        });
    }

    public void AddGolfPlayer(string name, int group, string toPar)
    {
        var trimmed = name.Trim(' ', '\t');
        if (trimmed.Length == 0) return;
        Edit(s =>
        {
            s.Golf.Players.Add(new GolfPlayer
            {
                Name = trimmed,
                StartToPar = GolfFieldCsv.ParseToPar(toPar) ?? 0,
                Scores = [.. s.Golf.Holes.Select(_ => (int?)null)],
                Group = group,
            });
            // A player assigned to a group that isn't on the field yet brings the group with them.
            if (group > 0 && !s.Golf.Groups.Any(g => g.Number == group))
            {
                s.Golf.Groups.Add(new GolfGroup { Number = group });
                // Groups stay sorted by number. A group number of 0 or below never creates a
                // group.
                s.Golf.Groups = [.. s.Golf.Groups.OrderBy(g => g.Number)];
            }
        });
    }

    // MARK: - Fencing / wrestling

    public void SelectDivision(Guid id)
    {
        Edit(s => s.Tournament.SelectedDivisionID = id);
        BracketRound = null;
        BracketPage = 0;
    }

    private void EditDivision(Guid id, Action<TournamentDivision> change) => Edit(s =>
    {
        if (s.Tournament.Divisions.FirstOrDefault(d => d.Id == id) is { } d)
        {
            change(d);
        }
    });

    /// <summary>
    /// Where the bracket starts — after the pools when there were any, else straight from the
    /// roster. Either way the bracket is rebuilt and the division's bouts come off the strips.
    /// </summary>
    public void SeedTable(Guid divisionId)
    {
        EditDivision(divisionId, d =>
        {
            List<TournamentCompetitor> field;
            if (d is { UsesPools: true, PoolsEntered: true })
            {
                var pools = TournamentSeeding.PoolRanking(d.Competitors);
                // After pools, only the advancing share of the pool ranking goes into the bracket.
                // Without pools the whole roster is ranked.
                field = pools.Take(TournamentSeeding.AdvancingCount(pools.Count, d.CutPercent)).ToList();
            }
            else { field = TournamentSeeding.RankOrder(d.Competitors); }
            d.Rounds = TournamentBracket.Build([.. field.Select(c => c.Id)]);
        });
        // Rebuilding the bracket leaves the division's live bouts pointing at old matches, so they
        // are taken off the strips.
        Edit(s => s.Tournament.Bouts.RemoveAll(b => b.DivisionID == divisionId));
        BracketRound = null;
        BracketPage = 0;
    }

    /// Puts one match on a strip. A strip runs one match at a time, and a match runs on
    /// one strip.
    public void Assign(Guid matchId, Guid divisionId, Guid stripId)
    {
        Edit(s =>
        {
            // Any bout already on this strip and any bout already running this match are dropped
            // first. This keeps strips and matches one-to-one.
            s.Tournament.Bouts.RemoveAll(b => b.StripID == stripId || b.MatchID == matchId);
            s.Tournament.Bouts.Add(new TournamentLiveBout
            {
                StripID = stripId,
                DivisionID = divisionId,
                MatchID = matchId,
            });
            var order = Strips;
            int Rank(Guid id)
            {
                var i = order.ToList().FindIndex(x => x.Id == id);
                return i >= 0 ? i : int.MaxValue;
            }
            s.Tournament.Bouts = [.. s.Tournament.Bouts.OrderBy(b => Rank(b.StripID))];
        });
    }

    public void ClearStrip(Guid stripId) =>
        Edit(s => s.Tournament.Bouts.RemoveAll(b => b.StripID == stripId));

    private void EditBout(Guid stripId, Action<TournamentLiveBout> change) => Edit(s =>
    {
        if (s.Tournament.Bouts.FirstOrDefault(b => b.StripID == stripId) is { } b)
        {
            change(b);
        }
    });

    /// <summary>
    /// Edits the bracket match a strip is fighting — the next match feeds from it, so this is
    /// where a wrong score has to go.
    /// </summary>
    private void EditMatch(TournamentLiveBout bout, Action<TournamentMatch> change)
    {
        EditDivision(bout.DivisionID, d =>
        {
            if (TournamentBracket.Locate(bout.MatchID, d.Rounds) is { } located)
            {
                change(d.Rounds[located.Item1].Matches[located.Item2]);
            }
        });
    }

    public void StartBout(Guid stripId) =>
        EditBout(stripId, b => b.IsCalled = false);

    public void AdjustScore(Guid stripId, ScoreSide side, int points)
    {
        if (Settings.Tournament.BoutOn(stripId) is not { } bout) return;
        var live = LiveScores(bout);
        // Adjusting overrides whatever the machine reported — the operator is asserting
        // the right reading.
        EditMatch(bout, m =>
        {
            // The adjustment starts from the live reading, which may come from the machine, not
            // from the stored match. The result is floored at 0: a live 4 adjusted by −5 becomes
            // 0.
            if (side == ScoreSide.First) m.ScoreA = Math.Max(0, (live.A ?? 0) + points);
            else m.ScoreB = Math.Max(0, (live.B ?? 0) + points);
        });
        _adjustedMatches.Add(bout.MatchID);
        EditBout(stripId, b => b.IsCalled = false);
    }

    /// <summary>
    /// Sets both scores outright, for a desk where nobody is keeping a live board.
    /// </summary>
    public void SetScores(Guid stripId, int? a, int? b)
    {
        if (Settings.Tournament.BoutOn(stripId) is not { } bout) return;
        EditMatch(bout, m => { m.ScoreA = a; m.ScoreB = b; });
    }

    public void ToggleBoutClock(Guid stripId) => EditBout(stripId, b =>
    {
        if (b.ClockStartedAt is { } startedAt)
        {
            // Each run's time is added to the elapsed total. The Max keeps a clock that stepped
            // backwards from subtracting time.
            b.ClockElapsed += Math.Max(0, (_host.UtcNow - startedAt).TotalSeconds);
            b.ClockStartedAt = null;
        }
        else
        {
            b.ClockStartedAt = _host.UtcNow;
            b.IsCalled = false;
        }
    });

    public void NextPeriod(Guid stripId) => EditBout(stripId, b =>
    {
        b.Period += 1;
        b.ClockElapsed = 0;
        b.ClockStartedAt = null;
    });

    /// <summary>
    /// What the strip is on — from the machine while one is wired to the strip, because the
    /// machine is what the viewer is watching, unless the operator has adjusted the match; else
    /// from the match.
    /// </summary>
    public (int? A, int? B) LiveScores(TournamentLiveBout bout)
    {
        var match = Settings.Tournament.MatchOf(bout)?.Item3;
        // A strip with a machine reports the machine's scores even when the stored match has
        // different ones, until the operator adjusts the match.
        if (!_adjustedMatches.Contains(bout.MatchID) && MachineBoard(bout.StripID) is { } m)
        {
            return (m.First.Score, m.Second.Score);
        }
        return (match?.ScoreA, match?.ScoreB);
    }

    /// <summary>The board off the machine on this strip, or null when no machine is wired here.</summary>
    public Scoreboard? MachineBoard(Guid stripId)
    {
        // A strip counts as wired only when its Piste is non-empty.
        if (Strips.FirstOrDefault(s => s.Id == stripId) is { Piste.Length: > 0 } strip)
        {
            return _host.MachineBoard(strip.Piste);
        }
        return null;
    }

    /// <summary>Seconds left on the bout's clock, or null when the clock hasn't run.</summary>
    public double? ClockSeconds(TournamentLiveBout bout, DateTime now)
    {
        // A wired machine's clock wins over the bout's own clock.
        if (MachineBoard(bout.StripID)?.ClockSeconds is { } onBoard)
        {
            return onBoard;
        }
        // A clock that has never run gives null, so the bug shows no time rather than a full
        // period.
        if (bout.ClockStartedAt is null && bout.ClockElapsed <= 0)
        {
            return null;
        }
        var period = TolerantJson.Clamp(Settings.Tournament.PeriodSeconds, SportsTournament.PeriodRange.Min, SportsTournament.PeriodRange.Max);
        // Time left is the period minus the elapsed time, floored at 0. For example, a 180 s
        // period with 200 s elapsed shows 0. The period is clamped here too, so an out-of-range
        // stored value can't produce a nonsense clock.
        return Math.Max(0, period - bout.Elapsed(now));
    }

    public void Advance(Guid stripId, Guid winner, BoutResult result = BoutResult.Points)
    {
        if (Settings.Tournament.BoutOn(stripId) is not { } bout) return;
        var scores = LiveScores(bout);
        AdvanceProblem? problem = null;
        EditDivision(bout.DivisionID, d =>
        {
            // The scores are read before the edit, so a machine reading goes into the bracket as
            // it stood when Advance was pressed.
            problem = TournamentBracket.Advance(d.Rounds, bout.MatchID, winner, scores.A, scores.B, result);
        });
        // On a problem the bout stays on its strip, so the desk can correct it and try again.
        if (problem is { } p)
        {
            LastMessage = p.Message();
            return;
        }
        LastMessage = null;
        ClearStrip(stripId);
    }

    /// <summary>
    /// Advance a match wherever it is, from the bracket rather than from a strip.
    /// Frees the strip it was on, if any.
    /// </summary>
    public void AdvanceMatch(Guid matchId, Guid divisionId, Guid winner, BoutResult result = BoutResult.Points)
    {
        AdvanceProblem? problem = null;
        // Advancing from the bracket carries no scores.
        EditDivision(divisionId, d => problem = TournamentBracket.Advance(d.Rounds, matchId, winner, null, null, result));
        LastMessage = problem?.Message();
        if (problem is null)
        {
            // Only a successful advance frees the strip the match was on.
            Edit(s => s.Tournament.Bouts.RemoveAll(b => b.MatchID == matchId));
        }
    }

    public void Undo(Guid matchId, Guid divisionId)
    {
        AdvanceProblem? problem = null;
        EditDivision(divisionId, d => problem = TournamentBracket.Undo(d.Rounds, matchId));
        // Undo leaves the strips' bouts as they are.
        LastMessage = problem?.Message();
    }

    /// <summary>
    /// Adds a competitor to the selected division, creating one if the event has none.
    /// </summary>
    public void AddCompetitor(string name, string club, int? rank)
    {
        var trimmed = name.Trim(' ', '\t');
        if (trimmed.Length == 0) return;
        var sport = Sport;
        Edit(s =>
        {
            if (s.Tournament.Divisions.Count == 0)
            {
                var division = new TournamentDivision
                {
                    Name = SportKindInfo.DisplayName(sport),
                    UsesPools = sport == SportKind.Fencing,
                };
                s.Tournament.Divisions = [division];
                s.Tournament.SelectedDivisionID = division.Id;
                s.Tournament.Sport = sport;
            }
            // With no selected division, nothing is added.
            if (s.Tournament.SelectedDivisionIndex is { } i)
            {
                s.Tournament.Divisions[i].Competitors.Add(new TournamentCompetitor
                {
                    Name = trimmed,
                    Club = club,
                    Rank = rank,
                });
            }
        });
    }

    public void SetCutPercent(double value, Guid divisionId) =>
        EditDivision(divisionId, d => d.CutPercent = Math.Min(Math.Max(value, 0), 90));

    public void SetPeriodSeconds(double value) =>
        Edit(s => s.Tournament.PeriodSeconds = TolerantJson.Clamp(value, SportsTournament.PeriodRange.Min, SportsTournament.PeriodRange.Max));

    // MARK: - Snapshot

    /// <summary>
    /// Null when nothing is on air: the seat hides the overlay rather than sending an empty one.
    /// </summary>
    public SportsEventGraphicsSnapshot? Snapshot(double now, double fadeSeconds, SportsGraphicTheme theme)
    {
        // A locked scoreboard sends no overlay even with graphics marked on air.
        if (_onAir.Count == 0 || !_host.SportsScoreboardUnlocked) return null;
        var s = Settings;
        var sport = Sport;
        var utcNow = _host.UtcNow;
        var layers = new List<SportsEventLayer>();
        // Layers come out in the enum's declaration order, not the order they were shown, so
        // stacking follows that order.
        foreach (var graphic in (SportsEventGraphic[])Enum.GetValues(typeof(SportsEventGraphic)))
        {
            if (!_onAir.TryGetValue(graphic, out var t0)) continue;
            // A graphic that is on air but has nothing to show is skipped rather than sent empty.
            // If every one is skipped, the snapshot is null.
            if (ContentFor(graphic, s, sport, utcNow) is not { } content) continue;
            var age = now - t0;
            // Fade-in runs linearly from the show time. With a 0.5 s fade, a layer up for 0.25 s
            // draws at 0.5. Age is clamped to 0..1, so a show time ahead of `now` gives 0. A fade
            // of zero or less draws at full opacity straight away.
            var opacity = fadeSeconds > 0 ? Math.Min(1.0, Math.Max(0, age / fadeSeconds)) : 1.0;
            layers.Add(new SportsEventLayer(graphic, opacity, content));
        }
        return layers.Count > 0 ? new SportsEventGraphicsSnapshot(layers, theme, SportsEventContent.AccentHex(sport)) : null;
    }

    /// <summary>
    /// What a graphic shows right now, or null when it has nothing to show.
    /// </summary>
    private SportsEventGraphicContent? ContentFor(SportsEventGraphic graphic, SportsEventSettings s, SportKind sport, DateTime now)
    {
        switch (graphic)
        {
            case SportsEventGraphic.LaneStrip:
            case SportsEventGraphic.ResultsBoard:
            case SportsEventGraphic.Standings:
            case SportsEventGraphic.EventTitle:
                return SportsEventContent.FieldContent(graphic, s.Meet, sport, s.ShowRecordLine);
            case SportsEventGraphic.GolfTicker:
            case SportsEventGraphic.GolfPlayerBug:
            case SportsEventGraphic.GolfLeaderboard:
            case SportsEventGraphic.GolfHoleCard:
                // The ticker always gets at least 3 entries, whatever the setting.
                return SportsEventContent.GolfContent(graphic, s.Golf, Math.Max(3, s.TickerCount));
            case SportsEventGraphic.BoutBug:
            {
                // Null when nothing on the strip is fighting.
                var t = s.Tournament;
                // The strip on air is the one picked by hand, else the strip of the first bout in
                // strip order.
                if ((OnAirStripID ?? t.Bouts.FirstOrDefault()?.StripID) is not { } stripId
                    || t.BoutOn(stripId) is not { } bout || t.MatchOf(bout) is not { } located)
                {
                    return null;
                }
                var (division, round, match) = located;
                var scores = LiveScores(bout);
                var m = MachineBoard(stripId);
                // Wrestling leads with the division name. Null parts are dropped by OfType, so
                // other sports show only the round. The result is joined with " · " and
                // uppercased.
                var competitionBug = string.Join(" · ", new[]
                {
                    sport == SportKind.Wrestling ? division.Name : null,
                    TournamentBracket.RoundName(division.Rounds[round].TableSize, sport),
                }.OfType<string>()).ToUpperInvariant();
                // Only sports with periods show one. The machine's period wins over the bout's own
                // count.
                var boutBug = sport.Definition().HasPeriods
                    ? (m is null
                        ? "P" + bout.Period.ToString(CultureInfo.InvariantCulture)
                        : "P" + m.Period.ToString(CultureInfo.InvariantCulture))
                    : "";
                var content = SportsEventContent.Side(division.CompetitorOf(match.A), match.SeedA, scores.A);
                var opponent = SportsEventContent.Side(division.CompetitorOf(match.B), match.SeedB, scores.B);
                return new SportsEventGraphicContent.BoutBug(new BoutBugContent(
                    content,
                    opponent,
                    StripName(stripId).ToUpperInvariant(),
                    competitionBug,
                    boutBug,
                    ClockSeconds(bout, now) is { } c ? SportsEventContent.ClockText(c) : null,
                    m?.First.LampOn ?? false,
                    m?.Second.LampOn ?? false));
            }
            case SportsEventGraphic.Bracket:
            {
                // The bracket on screen: the round that was picked, or the fight's own.
                if (s.Tournament.SelectedDivision is not { } division) return null;
                return SportsEventContent.BracketContentFor(division, s.Tournament, sport, BracketRound, BracketPage);
            }
            case SportsEventGraphic.PoolResults:
            {
                // The pool results up on the big screen, with the cut. Nil until the pools are entered.
                if (s.Tournament.SelectedDivision is not { PoolsEntered: true } division) return null;
                var ranked = TournamentSeeding.PoolRanking(division.Competitors);
                var cut = TournamentSeeding.AdvancingCount(ranked.Count, division.CutPercent);
                var rows = ranked.Take(10).Select((c, i) => new EventBoardRow(
                    c.Name.ToUpperInvariant(), (i + 1).ToString(CultureInfo.InvariantCulture), "",
                    c.Club.ToUpperInvariant(), c.WinRatioLabel,
                    TournamentCompetitor.Signed(c.Indicator), false)).ToList();
                return new SportsEventGraphicContent.Board(new BoardContent(
                    division.Name.ToUpperInvariant(), L10n.Get("POOL RESULTS"), rows,
                    L10n.Get("CUT · %lld OF %lld ADVANCE", (long)cut, (long)ranked.Count), cut >= 10 ? null : cut));
            }
            case SportsEventGraphic.TeamScores:
            {
                // The wrestling team table. Nil until any team has points.
                var rows = WrestlingTeamPoints.Standings(s.Tournament).Take(10)
                    .Select((t, i) => new EventBoardRow(
                        t.Team.ToUpperInvariant(), (i + 1).ToString(CultureInfo.InvariantCulture), "", "",
                        t.Points.ToString("F1", CultureInfo.InvariantCulture), "", false))
                    .ToList();
                if (rows.Count == 0) return null;
                return new SportsEventGraphicContent.Board(new BoardContent(
                    s.Tournament.Name.ToUpperInvariant(), L10n.Get("TEAM SCORES"), rows, null, null));
            }
            case SportsEventGraphic.CompetitorCard:
            {
                // The card competitor is looked for across every division, and the first match
                // wins.
                var c = s.Tournament.Divisions.Select(d => d.CompetitorOf(CardCompetitorID))
                    .FirstOrDefault(x => x is not null);
                if (c is null) return null;
                var lines = new List<string>();
                if (c.Rank is { } rank) lines.Add(L10n.Get("Seed %lld", (long)rank));
                if (c.Bouts > 0) lines.Add(L10n.Get("Pools %@ %@", c.WinRatioLabel, TournamentCompetitor.Signed(c.Indicator)));
                // An empty club is dropped, so the line never starts with a separator.
                return new SportsEventGraphicContent.LowerThird(c.Name, string.Join(" · ",
                    new[] { c.Club }.Concat(lines).Where(x => x.Length > 0)), null);
            }
            default:
                return null;
        }
    }
}
