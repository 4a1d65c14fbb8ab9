/*
 * Turns sports-pack control requests (instant replay, saved replays, highlight marks, held frames,
 * play review, and the scorebug and score) into calls on services held by S, and returns a
 * ControlResult of key/value pairs. Most commands first check whether the pack feature is locked,
 * then check call.AllowsOnAir if the action changes program output, then fetch the service from S
 * and report it unavailable when it is null. They then delegate to that service and record a note
 * on the call. Commands that await replay or review work are async; the rest wrap their result in
 * Done.
 */
using PelvaLia.Core.Control;
using PelvaLia.Core.Sports;

namespace PelvaLia.Core.State;

public sealed partial class StudioCommands
{
    // ---- Instant replay ----------------------------------------------

    public async Task<ControlResult> SportsReplay(ControlCall call, string which, bool? all, bool? slow, bool? angles)
    {
        // The lock check comes before the permission and availability checks, so a locked pack
        // reports Locked even when the caller lacks on-air permission or replay is missing.
        if (SportsLocked("sportsReplay")) return Locked("Instant replay");
        if (!call.AllowsOnAir) return ControlResult.Fail("not_permitted", NotOnAir);
        var replay = S.SportsReplay;
        if (replay is null) return Unavailable("Instant replay");
        // Any value that Is does not match to "start", including null or a typo, selects the end
        // mark.
        var side = Is(which, "start") ? ReplayWhich.Start : ReplayWhich.End;
        // Omitted flags count as false, and the result echoes the options actually used.
        var options = new ReplayOptions(all ?? false, slow ?? false, angles ?? false);
        // Busy is sampled before ReplayAsync, so pressedWhileBusy reports the state at the press,
        // not the state after the replay call.
        var busy = replay.IsRunning || replay.IsPreparing;
        call.Note($"Replayed from the {side.ToString().ToLowerInvariant()} mark");
        await replay.ReplayAsync(side, options);
        return ControlResult.Ok(
            ("which", side.ToString().ToLowerInvariant()),
            ("all", options.All),
            ("slow", options.Slow),
            ("angles", options.Angles),
            ("pressedWhileBusy", busy));
    }

    /// <summary>
    /// Stopping has no lock or on-air check, so a replay can be stopped whenever the replay service
    /// exists.
    /// </summary>
    public Task<ControlResult> SportsReplayStop(ControlCall call)
    {
        var replay = S.SportsReplay;
        if (replay is null) return Done(Unavailable("Instant replay"));
        // This is captured before Stop, so "stopped" reports whether anything was running or
        // playing; Stop is called either way.
        var wasRunning = replay.IsRunning || replay.IsPlaying;
        replay.Stop();
        call.Note("Stopped the replay");
        return Done(ControlResult.Ok(("stopped", wasRunning)));
    }

    public async Task<ControlResult> SportsReplayScore(ControlCall call)
    {
        if (SportsLocked("sportsReplay")) return Locked("Instant replay");
        if (!call.AllowsOnAir) return ControlResult.Fail("not_permitted", NotOnAir);
        var replay = S.SportsReplay;
        // Availability is checked before TakePendingReplay, so a missing replay service leaves the
        // scoreboard's queued replay untouched.
        if (replay is null) return Unavailable("Instant replay");
        var pending = S.SportsScoreboard.TakePendingReplay();
        // A null pending replay fails here before any replay call or note.
        if (pending is null) return ControlResult.Fail("nothing_queued", "No score replay is queued.");
        call.Note("Replayed the score");
        await replay.ReplayScoreAsync(pending.Start, pending.End);
        return ControlResult.Ok(("replaying", true));
    }

    public Task<ControlResult> SportsReplayStatus(ControlCall call)
    {
        var replay = S.SportsReplay;
        if (replay is null) return Done(Unavailable("Instant replay"));
        // Now is read once, so every age and lit check uses the same instant. For example, now
        // 130.5 with a start tapped at 125 gives startMarkedSecondsAgo 5.5; an age is null when
        // there is no mark.
        var now = SportsNow;
        // The savedReplays field lists only the paths of the last 20 saved replays, not all of
        // them.
        return Done(ControlResult.Ok(
            ("running", replay.IsRunning),
            ("playing", replay.IsPlaying),
            ("preparing", replay.IsPreparing),
            ("markers", replay.Markers.Count),
            ("startMarkedSecondsAgo", replay.LatestStart is { } start ? now - start.TappedAt : (double?)null),
            ("endMarkedSecondsAgo", replay.LatestEnd is { } end ? now - end.TappedAt : null),
            ("startLit", replay.IsStartLit(now)),
            ("endLit", replay.IsEndLit(now)),
            ("savedReplays", replay.SavedReplays.TakeLast(20).Select(x => x.Path).ToList()),
            ("liveSlow", replay.LiveSlow),
            ("liveAngles", replay.LiveAngles),
            ("remainingSeconds", replay.RemainingSeconds()),
            ("holdingFrame", replay.IsHoldingFrame),
            ("replaysFolder", replay.Host.ReplaysFolder()),
            ("problem", replay.LastProblem)));
    }

    public Task<ControlResult> SportsReplaySelfTest(ControlCall call, string? action)
    {
        var test = S.SportsReplaySelfTest;
        // A null or empty action is treated as "status".
        switch (string.IsNullOrEmpty(action) ? "status" : action)
        {
            case "start":
                // Only "start" needs on-air permission, because the self-test plays replays on
                // program.
                if (!call.AllowsOnAir) return Done(ControlResult.Fail("not_permitted", "The self-test plays replays on program; this session was approved without on-air permission."));
                break;
            case "status":
                // Status returns the report before the lock check, so it still works when the pack
                // is locked.
                return Done(ControlResult.Ok(test.Report()));
            default:
                return Done(ControlResult.Fail("bad_params", "action is start or status."));
        }

        if (SportsLocked("sportsReplay")) return Done(ControlResult.Fail("locked", "Instant replay is part of the Sports Pack."));
        // A false return means a test, replay or held frame is already active, and it is reported
        // as busy.
        if (!S.StartSportsReplaySelfTest()) return Done(ControlResult.Fail("busy", "A self-test is already running, or a replay or held frame is on program."));
        call.Note("Replay self-test started");
        return Done(ControlResult.Ok(test.Report()));
    }

    // ---- Saved replays -------------------------------------------------

    public static string SavedReplayTitle(Sports.SavedReplay saved)
        => saved.CameraName.Split(" (")[0] + " " + saved.CreatedAt.ToLocalTime().ToString("T", System.Globalization.CultureInfo.CurrentCulture);

    public Task<ControlResult> SportsSavedReplays(ControlCall call)
    {
        // Listing saved replays only reads state, so it needs no on-air permission.
        if (SportsLocked("sportsReplay")) return Done(Locked("Saved replays"));
        // A missing replay service yields an empty list rather than an Unavailable result.
        var saved = S.SportsReplay?.SavedReplays ?? Array.Empty<Sports.SavedReplay>();
        var archive = S.SportsArchive;
        // The current game is placed first, so a clip found in both the current and an archived
        // game is tied to the current one.
        var games = (archive?.Current is { } current ? new[] { current } : Array.Empty<Sports.GameLog>()).Concat(archive?.Games ?? new List<Sports.GameLog>()).ToList();
        var array = new System.Text.Json.Nodes.JsonArray();
        foreach (var clip in saved)
        {
            // Each clip scans every game's clips. Game is null, and the JSON "game" is null, when
            // no game log holds the clip's id.
            var game = games.FirstOrDefault(g => g.Clips.Any(c => c.Id == clip.Id));
            // Ids are uppercase hyphenated GUIDs. The time is UTC in ISO form ending in Z, while
            // the title uses local time in the current culture.
            array.Add(new System.Text.Json.Nodes.JsonObject
            {
                ["id"] = clip.Id.ToString("D").ToUpperInvariant(),
                ["title"] = SavedReplayTitle(clip),
                ["camera"] = clip.CameraName,
                ["duration"] = clip.DurationSeconds,
                ["time"] = clip.CreatedAt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture),
                ["game"] = game?.Title,
            });
        }
        return Done(ControlResult.Ok(new System.Text.Json.Nodes.JsonObject { ["replays"] = array }));
    }

    public Task<ControlResult> SportsSavedReplay(ControlCall call, string id, bool delete)
    {
        if (SportsLocked("sportsReplay")) return Done(Locked("Saved replays"));
        if (!call.AllowsOnAir) return Done(ControlResult.Fail("not_permitted", NotOnAir));
        var replay = S.SportsReplay;
        // A missing service, an unparseable id and an unknown id all give the same not_found
        // result.
        if (replay is null || !Guid.TryParse(id, out var guid) || replay.SavedReplays.FirstOrDefault(r => r.Id == guid) is not { } saved)
            return Done(ControlResult.Fail("not_found", "id must be a saved replay id from sports_saved_replays."));

        // Deleting skips the busy check below. DeleteSaved returns a problem text, or null on
        // success.
        if (delete)
        {
            var problem = replay.DeleteSaved(guid);
            if (problem is not null) return Done(ControlResult.Fail("refused", problem));
            call.Note($"Deleted saved replay {SavedReplayTitle(saved)}");
            return Done(ControlResult.Ok(("deleted", guid.ToString("D").ToUpperInvariant())));
        }
        // Replaying again is refused while a replay is playing, preparing or holding a frame;
        // IsRunning is not checked here.
        if (replay.IsPlaying || replay.IsPreparing || replay.IsHoldingFrame)
            return Done(ControlResult.Fail("busy", "A replay is already on program. Stop it first."));
        replay.PlayAgain(saved);
        call.Note($"Replayed {SavedReplayTitle(saved)}");
        return Done(ControlResult.Ok(("playing", guid.ToString("D").ToUpperInvariant())));
    }

    // ---- Highlight marks and the start shot ---------------------------

    public Task<ControlResult> SportsMark(ControlCall call, bool isStart, string? player, bool cut)
    {
        if (SportsLocked("sportsReplay")) return Done(Locked("Highlight marks"));
        var replay = S.SportsReplay;
        if (replay is null) return Done(Unavailable("Highlight marks"));
        // On-air permission is needed only when the mark also cuts to the start shot, because
        // plain marks do not touch program.
        if (cut && !call.AllowsOnAir) return Done(ControlResult.Fail("not_permitted", NotOnAir));
        // Only a start mark can cut. An end mark ignores the cut flag, and both marks are
        // attributed to the operator desk.
        var marker = isStart
            ? replay.MarkStart(source: GameEventSource.OperatorDesk, cutToStartShot: cut, player: player)
            : replay.MarkEnd(source: GameEventSource.OperatorDesk, player: player);
        call.Note(isStart ? "Marked the start of the action" : "Marked the end of the action");
        // The new marker's id is returned so the caller can refer to it.
        return Done(ControlResult.Ok(("kind", isStart ? "start" : "end"), ("id", marker.Id)));
    }

    public async Task<ControlResult> SportsHoldFrame(ControlCall call, string? kind)
    {
        if (SportsLocked("sportsReplay")) return Locked("Hold frame");
        if (!call.AllowsOnAir) return ControlResult.Fail("not_permitted", NotOnAir);
        var replay = S.SportsReplay;
        if (replay is null) return Unavailable("Hold frame");
        // Any kind other than "spotlight", including null, gives a photo finish.
        var frame = Is(kind, "spotlight") ? HeldFrameKind.Spotlight : HeldFrameKind.PhotoFinish;
        // The same call turns the held frame on or off, and the result reports only the kind, not
        // whether it is now showing.
        await replay.ToggleHeldFrameAsync(frame);
        call.Note("Toggled the held frame");
        return ControlResult.Ok(("kind", frame == HeldFrameKind.Spotlight ? "spotlight" : "photoFinish"));
    }

    public Task<ControlResult> SportsHighlightReel(ControlCall call, IReadOnlyList<string>? ids)
    {
        if (SportsLocked("sportsReplay")) return Done(Locked("The highlight reel"));
        if (!call.AllowsOnAir) return Done(ControlResult.Fail("not_permitted", NotOnAir));
        var replay = S.SportsReplay;
        // This pattern fails for both a null replay service and an empty saved list.
        if (replay is not { SavedReplays.Count: > 0 }) return Done(ControlResult.Fail("not_found", "No replays have been saved yet."));
        HashSet<Guid>? selection = null;
        if (ids is not null)
        {
            // Ids that do not parse are silently dropped, and duplicates collapse. For example,
            // ["A", "bad", "A"] gives a set of one.
            selection = ids.Select(i => Guid.TryParse(i, out var g) ? g : Guid.Empty).Where(g => g != Guid.Empty).ToHashSet();
            var saved = replay.SavedReplays.Select(r => r.Id).ToHashSet();
            // The command fails if no id parsed or any parsed id is not a saved replay.
            if (selection.Count == 0 || !selection.IsSubsetOf(saved))
                return Done(ControlResult.Fail("not_found", "ids must be saved replay ids from sports_saved_replays."));
        }
        // A null selection means every saved replay is played.
        replay.PlayHighlightReel(selection);
        call.Note("Played the highlight reel");
        return Done(ControlResult.Ok(("replays", selection?.Count ?? replay.SavedReplays.Count)));
    }

    public Task<ControlResult> SportsStartShot(ControlCall call, bool cut)
    {
        var replay = S.SportsReplay;
        if (replay is null) return Done(Unavailable("Start shots"));
        // A request without cut succeeds with no action, before the on-air check.
        if (!cut) return Done(ControlResult.Ok(("cut", false)));
        if (!call.AllowsOnAir) return Done(ControlResult.Fail("not_permitted", NotOnAir));
        // The result reports whether the host actually cut.
        var didCut = replay.Host.CutToStartShot();
        call.Note("Cut to the start shot");
        return Done(ControlResult.Ok(("cut", didCut)));
    }

    // ---- Play review ---------------------------------------------------

    public async Task<ControlResult> SportsReviewStart(ControlCall call, string? by)
    {
        var review = S.SportsReview;
        if (review is null) return Unavailable("Play review");
        if (!call.AllowsOnAir) return ControlResult.Fail("not_permitted", NotOnAir);
        // A side that parses makes that team the caller; a null or unknown side makes the official
        // the caller.
        var caller = ParseSide(by) is { } side ? Sports.PlayReviewCaller.Team(side) : Sports.PlayReviewCaller.Official;
        // The refusal is checked before the note and StartAsync, so a refused review leaves no
        // trace.
        if (review.StartRefusal(caller) is { } refusal) return ControlResult.Fail("refused", refusal);
        call.Note("Started a play review");
        await review.StartAsync(caller);
        // IsActive is read after the await, so it reflects whether the review actually started.
        return ControlResult.Ok(("started", review.IsActive), ("by", caller.Wire));
    }

    public Task<ControlResult> SportsReviewRule(ControlCall call, string? ruling)
    {
        var review = S.SportsReview;
        if (review is null) return Done(Unavailable("Play review"));
        if (!call.AllowsOnAir) return Done(ControlResult.Fail("not_permitted", NotOnAir));
        // The ruling may be given as either its id or its title.
        var match = review.Rules().Rulings.FirstOrDefault(r => Is(r.Id, ruling) || Is(r.Title, ruling));
        if (match is null) return Done(ControlResult.Fail("invalid_params", "No ruling matches that."));
        // Rule returns a refusal text, or null when the ruling was applied.
        if (review.Rule(match.Id) is { } refusal) return Done(ControlResult.Fail("refused", refusal));
        call.Note($"Ruled: {match.Title}");
        return Done(ControlResult.Ok(("ruled", match.Title)));
    }

    public Task<ControlResult> SportsReviewMirror(ControlCall call, string? reviewer, bool? onProgram)
    {
        var review = S.SportsReview;
        if (review is null) return Done(Unavailable("Play review"));
        // The reviewer may be named by device id (hyphenated GUID) or by name. Mirroring needs no
        // on-air permission.
        if (reviewer is not null)
        {
            var match = review.Reviewers.Values.FirstOrDefault(r => Is(r.DeviceId.ToString("D"), reviewer) || Is(r.Name, reviewer));
            if (match is null) return Done(ControlResult.Fail("not_found", "No reviewer matches that."));
            review.Mirror(match.DeviceId);
        }
        // The mirror choice above is applied before this permission check, so a call refused here
        // has still changed which reviewer is mirrored.
        if (onProgram is { } mirror)
        {
            if (!call.AllowsOnAir) return Done(ControlResult.Fail("not_permitted", NotOnAir));
            if (mirror) review.PutOnProgram(); else review.TakeOffProgram();
        }
        return Done(ControlResult.Ok(("mirrored", review.MirroredDeviceId), ("onProgram", review.IsOnProgram)));
    }

    public Task<ControlResult> SportsReviewCancel(ControlCall call)
    {
        var review = S.SportsReview;
        if (review is null) return Done(Unavailable("Play review"));
        // This is captured before Cancel, so "calledOff" reports whether a review was active;
        // Cancel runs either way.
        var was = review.IsActive;
        review.Cancel();
        call.Note("Called off the play review");
        return Done(ControlResult.Ok(("calledOff", was)));
    }

    public Task<ControlResult> SportsReviewStatus(ControlCall call)
    {
        var review = S.SportsReview;
        if (review is null) return Done(Unavailable("Play review"));
        // The review's status entries are passed through unchanged as result pairs.
        return Done(ControlResult.Ok(review.Status().Select(kv => (kv.Key, kv.Value)).ToArray()));
    }

    // ---- The scorebug, its look, and the score ------------------------

    public Task<ControlResult> SportsScorebug(ControlCall call, bool? visible)
    {
        if (SportsLocked("sportsScoreboard")) return Done(Locked("The scoreboard"));
        if (!call.AllowsOnAir) return Done(ControlResult.Fail("not_permitted", NotOnAir));
        var scoreboard = S.SportsScoreboard;
        // A null visible toggles the current scorebug state.
        scoreboard.SetScorebugFromPane(visible ?? !scoreboard.IsScorebugVisible);
        call.Note(scoreboard.IsScorebugVisible ? "Showed the scorebug" : "Hid the scorebug");
        return Done(ControlResult.Ok(("visible", scoreboard.IsScorebugVisible)));
    }

    public Task<ControlResult> SportsScorebugLook(ControlCall call, string? style, string? corner)
    {
        if (SportsLocked("sportsScoreboard")) return Done(Locked("The scoreboard"));
        var settings = S.SportsScoreboardSettings;
        if (style is not null)
        {
            // The style may be an enum name or its display name. Casting to nullable makes a miss
            // give null, not the enum's first value.
            if (Enum.GetValues<ScorebugStyle>().Cast<ScorebugStyle?>().FirstOrDefault(v =>
                    Is(v!.Value.ToString(), style) || Is(ScorebugEnumInfo.DisplayName(v.Value), style)) is not { } picked)
                return Done(ControlResult.Fail("unknown_style", "No scorebug style matches that."));
            settings.Style = picked;
            // Picking a style clears any custom design, and the name reported below comes from
            // ActiveDesign.
            settings.CustomDesignID = null;
        }
        if (corner is not null)
        {
            // Corner parsing ignores case. If it fails, a style set just above stays on settings,
            // but SportsSettingsChanged is not called.
            if (!Enum.TryParse<ScorebugCorner>(corner, true, out var c)) return Done(ControlResult.Fail("unknown_corner", "No scorebug corner matches that."));
            settings.Corner = c;
        }
        // This runs even when neither style nor corner was given.
        S.SportsSettingsChanged();
        call.Note("Changed the scorebug look");
        return Done(ControlResult.Ok(("style", settings.ActiveDesign.Name), ("corner", settings.Corner.ToString())));
    }

    public Task<ControlResult> SportsScore(ControlCall call, string? side, int? score, int? add)
    {
        if (SportsLocked("sportsScoreboard")) return Done(Locked("The scoreboard"));
        if (ParseSide(side) is not { } parsed) return Done(BadParams("side must be first or second."));
        if (score is null && add is null) return Done(BadParams("Give score or add."));
        var scoreboard = S.SportsScoreboard;
        // An absolute score wins over add and becomes a delta: current 14 with score 21 gives
        // delta 7. Add is used only when score is null.
        var delta = score is { } s ? s - scoreboard.Board.Side(parsed).Score : add!.Value;
        scoreboard.AdjustScore(parsed, delta);
        // The note uses the side text as given, while the result normalises it to first or second.
        call.Note($"Changed the {side} score to {scoreboard.Board.Side(parsed).Score}");
        return Done(ControlResult.Ok(("side", parsed == Sports.ScoreSide.First ? "first" : "second"), ("score", scoreboard.Board.Side(parsed).Score)));
    }

    public Task<ControlResult> SportsScoringPlay(ControlCall call, string? side, int points, string? number)
    {
        if (SportsLocked("sportsScoreboard")) return Done(Locked("The scoreboard"));
        if (ParseSide(side) is not { } parsed) return Done(BadParams("side must be first or second."));
        // Points and number are passed through unchecked, and the teams service's last message is
        // returned as the note.
        S.SportsTeams.Credit(parsed, number, points);
        call.Note($"Credited {points} to {number}");
        return Done(ControlResult.Ok(("side", side), ("points", points), ("number", number), ("note", S.SportsTeams.LastMessage)));
    }
}
