/*
 * Turns remote control calls into sports-production actions: scoreboard clock and status, player
 * graphics, breaks, halftime, game cards and previews, commercials, the multi-strip view, sound
 * pads and talkback. Most commands that change the program check a feature lock first, then that
 * the needed subsystem exists, then whether the call may touch on-air output, and only then parse
 * the action. After a change they record a note on the call and read the new state back into the
 * result. Every command returns an already completed task through Done. The reach commands always
 * report unavailable, and the last helpers build stage zone cards, recall zones, measure zone
 * coverage and set static scene overrides.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using PelvaLia.Core.Control;
using PelvaLia.Core.Models;
using PelvaLia.Core.Scripture;
using PelvaLia.Core.Sports;
using PelvaLia.Core.Audio;
using PelvaLia.Core.ViewModels.Audio;
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.ViewModels.AutoSwitcher;

namespace PelvaLia.Core.State;

public sealed partial class StudioCommands : IStudioCommands
{
    public Task<ControlResult> SportsClock(ControlCall call, string action, double? seconds)
    {
        // The lock is checked before on-air permission, so a locked scoreboard reports locked even
        // to a call that could not go on air.
        if (SportsLocked("sportsScoreboard")) return Done(Locked("The scoreboard"));
        if (!call.AllowsOnAir) return Done(ControlResult.Fail("not_permitted", NotOnAir));
        var board = S.SportsScoreboard; var settings = S.SportsScoreboardSettings;
        // The action is lowercased before matching, so "shotFull" and "SHOTFULL" both reach the
        // "shotfull" case.
        switch (action.ToLowerInvariant())
        {
            // The when guards make set and nudge match only when seconds is given; without it they
            // fall through to the default error.
            case "set" when seconds is { } s: board.SetClock(s); break;
            case "nudge" when seconds is { } n: board.NudgeClock(n); break;
            // Start and stop check the running flag before toggling, so repeating either one does
            // not flip the clock back.
            case "start": if (!board.IsManualClockRunning) board.ToggleManualClock(); break;
            case "stop": if (board.IsManualClockRunning) board.ToggleManualClock(); break;
            case "shotfull": board.ResetShotClock(settings.ShotClockFullSeconds); break;
            case "shotshort": board.ResetShotClock(settings.ShotClockShortSeconds); break;
            case "shotoff": board.ClearShotClock(); break;
            default: return Done(BadParams("action must be set, nudge, start, stop, shotFull, shotShort or shotOff (set and nudge need seconds)."));
        }
        call.Note("Clock: " + action);
        // Running counts either the manual clock or the board's own clock, and both clock values
        // are read at the same SportsNow instant.
        return Done(ControlResult.Ok(
            ("clock", ScoreboardController.ClockText(board.ClockSeconds(SportsNow))),
            ("running", board.IsManualClockRunning || board.Board.ClockRunning),
            ("shotClock", board.ShotClockSeconds(SportsNow))));
    }
    /// <summary>
    /// Read-only status: it checks the lock but not on-air permission.
    /// </summary>
    public Task<ControlResult> SportsScoreboardStatus(ControlCall call)
    {
        if (SportsLocked("sportsScoreboard")) return Done(Locked("The scoreboard"));
        var settings = S.SportsScoreboardSettings; var board = S.SportsScoreboard;
        var live = board.Board;
        // Each side reports its configured short name together with the live score and lamp state
        // from the board.
        object Side(ScoreSide side, string name) =>
            new { name, score = live.Side(side).Score, lamp = live.Side(side).LampOn };
        return Done(ControlResult.Ok(
            ("sport", settings.Sport.ToString()),
            ("scorebugVisible", board.IsScorebugVisible),
            ("first", Side(ScoreSide.First, settings.FirstShortName)),
            ("second", Side(ScoreSide.Second, settings.SecondShortName)),
            ("period", live.Period),
            ("clock", ScoreboardController.ClockText(board.ClockSeconds(SportsNow))),
            ("replayQueued", board.PendingReplay != null)));
    }
    public Task<ControlResult> SportsPlayerGraphic(ControlCall call, bool hide, string? code)
    {
        if (SportsLocked("sportsScoreboard")) return Done(Locked("Player graphics"));
        if (!call.AllowsOnAir) return Done(ControlResult.Fail("not_permitted", NotOnAir));
        var graphics = S.SportsTeams;
        // A null code counts as a hide request, so calling with no code clears the player graphic.
        if (hide || code is null)
        {
            graphics.Hide();
            return Done(ControlResult.Ok(("showing", false)));
        }
        if (!graphics.Show(code))
            return Done(ControlResult.Fail("not_found", graphics.LastMessage ?? "Nothing to show for that code."));
        call.Note("Showed the player graphic " + code);
        return Done(ControlResult.Ok(("showing", true), ("code", code)));
    }
    public Task<ControlResult> SportsBreak(ControlCall call, bool? hold, bool? start)
    {
        var flow = S.SportsFlow;
        if (flow == null) return Done(Unavailable("Game breaks"));
        if (!call.AllowsOnAir) return Done(ControlResult.Fail("not_permitted", NotOnAir));
        // Hold is applied only when start is not given, and only while a break is running; once
        // start is given, hold is ignored.
        if (start == null && hold is { } held)
        {
            if (!flow.IsInBreak) return Done(ControlResult.Fail("no_break", "No break is running."));
            flow.SetHold(held);
            return Done(ControlResult.Ok(("inBreak", true), ("held", flow.IsHeld)));
        }
        // Without start the call toggles: for example, a call with no arguments during a break
        // ends it, and the same call outside a break starts one.
        var begin = start ?? !flow.IsInBreak;
        if (begin) flow.StartBreak(); else flow.EndBreak();
        call.Note(begin ? "Started a break" : "Ended the break");
        return Done(ControlResult.Ok(("inBreak", flow.IsInBreak)));
    }
    public Task<ControlResult> SportsHalftime(ControlCall call, string action, string? step)
    {
        var flow = S.SportsFlow;
        if (flow == null) return Done(Unavailable("Halftime"));
        if (!call.AllowsOnAir) return Done(ControlResult.Fail("not_permitted", NotOnAir));
        // Start and end run whether or not halftime is on. The other actions first need halftime
        // running, so an unknown action while halftime is off reports no_halftime rather than a
        // parameter error.
        switch (action.ToLowerInvariant())
        {
            case "start": flow.Halftime(); break;
            case "end": flow.ResumePlay(); break;
            default:
                if (!flow.IsHalftimeOn)
                    return Done(ControlResult.Fail("no_halftime", "Halftime is not running."));
                switch (action.ToLowerInvariant())
                {
                    case "skip": flow.SkipHalftimeStep(); break;
                    case "hold": flow.SetHold(true); break;
                    case "release": flow.SetHold(false); break;
                    case "goto":
                        // The step name is parsed without regard to case; a null or unmatched step
                        // fails here before the flow is asked.
                        if (!Enum.TryParse<HalftimeStep>(step, true, out var where))
                            return Done(ControlResult.Fail("no_step", "step must be card, sponsors or countdown."));
                        if (!flow.GoToHalftimeStep(where))
                            return Done(ControlResult.Fail("no_step", "That step is not part of this halftime."));
                        break;
                    default: return Done(BadParams("action must be start, skip, hold, release, goto or end."));
                }
                break;
        }
        call.Note("Halftime: " + action);
        // The step is null when the flow has no halftime steps.
        return Done(ControlResult.Ok(("halftime", flow.IsHalftimeOn), ("held", flow.IsHeld),
            ("step", flow.HalftimeSteps?.Step.ToString())));
    }
    public Task<ControlResult> SportsGameCard(ControlCall call, string? card, bool confirm)
    {
        var flow = S.SportsFlow;
        if (flow == null) return Done(Unavailable("Game cards"));
        if (!call.AllowsOnAir) return Done(ControlResult.Fail("not_permitted", NotOnAir));
        // Card names are matched case-sensitively, unlike the other actions here, and a null card
        // means resume.
        switch (card)
        {
            case "timeoutFirst": flow.ToggleTimeout(ScoreSide.First); break;
            case "timeoutSecond": flow.ToggleTimeout(ScoreSide.Second); break;
            case "halftime": flow.ToggleHalftime(); break;
            case "final":
                // Ending the game is refused without confirm, before the flow is touched.
                if (!confirm) return Done(ControlResult.Fail("confirm_required", "Ending the game needs confirm: true."));
                flow.ConfirmFinal(); break;
            case "resume": case null: flow.ResumePlay(); break;
            default: return Done(BadParams("card must be timeoutFirst, timeoutSecond, halftime, final or resume."));
        }
        call.Note("Game card: " + (card ?? "resume"));
        return Done(ControlResult.Ok(("card", card ?? "resume")));
    }
    public Task<ControlResult> SportsGamePreview(ControlCall call, string action, string? graphic, bool confirm)
    {
        var flow = S.SportsFlow;
        if (flow == null) return Done(Unavailable("Game preview"));
        // Show and cancel do not check on-air permission; only take does, because take is the step
        // that reaches program.
        switch (action.ToLowerInvariant())
        {
            case "show":
                if (graphic != null && GameFlowPreview.FromApiName(graphic) is { } preview)
                {
                    flow.ShowPreview(preview);
                    return Done(ControlResult.Ok(("preview", graphic)));
                }
                return Done(BadParams("graphic must be timeoutFirst, timeoutSecond, halftime, final or break."));
            case "take":
                if (!call.AllowsOnAir) return Done(ControlResult.Fail("not_permitted", NotOnAir));
                if (flow.Preview == null) return Done(ControlResult.Fail("no_preview", "Nothing is in the preview."));
                // Confirm is needed if the caller names the final card or if the preview already
                // holds it, so taking a staged final without naming it still needs confirm: true.
                if ((graphic == "final" || Equals(flow.Preview, GameFlowPreview.FromApiName("final"))) && !confirm)
                    return Done(ControlResult.Fail("confirm_required", "Taking the final card needs confirm: true."));
                flow.TakePreview();
                call.Note("Took the preview to program");
                return Done(ControlResult.Ok(("taken", true)));
            case "cancel":
                flow.CancelPreview();
                return Done(ControlResult.Ok(("preview", null)));
            default: return Done(BadParams("action must be show, take or cancel."));
        }
    }
    /// <summary>
    /// Read-only, with no lock or on-air permission check.
    /// </summary>
    public Task<ControlResult> SportsBreakStatus(ControlCall call)
    {
        var flow = S.SportsFlow;
        if (flow == null) return Done(Unavailable("Game breaks"));
        return Done(ControlResult.Ok(
            ("inBreak", flow.IsInBreak), ("playingCommercial", flow.IsPlayingCommercial),
            ("commercialInCorner", flow.IsCommercialInCorner), ("preview", flow.Preview.HasValue),
            ("halftime", flow.IsHalftimeOn), ("held", flow.IsHeld)));
    }
    public Task<ControlResult> SportsCommercial(ControlCall call, string action)
    {
        // This command uses the commercialBreak lock, not the scoreboard lock.
        if (SportsLocked("commercialBreak")) return Done(Locked("Commercial breaks"));
        var flow = S.SportsFlow;
        if (flow == null) return Done(Unavailable("Commercial breaks"));
        if (!call.AllowsOnAir) return Done(ControlResult.Fail("not_permitted", NotOnAir));
        // The playing check runs before the action is parsed, so a misspelled action with no
        // commercial playing reports no_commercial.
        if (!flow.IsPlayingCommercial)
            return Done(ControlResult.Fail("no_commercial", "No commercial is playing."));
        switch (action.ToLowerInvariant())
        {
            case "skip": flow.SkipCommercial(); break;
            case "liveafter": flow.GoLiveAfterThisCommercial(); break;
            case "backtolive": flow.StopCommercials(); break;
            default: return Done(BadParams("action must be skip, liveAfter or backToLive."));
        }
        call.Note("Commercial: " + action);
        return Done(ControlResult.Ok(("playing", flow.IsPlayingCommercial),
            ("inCorner", flow.IsCommercialInCorner)));
    }
    /// <summary>
    /// No lock is checked here; only on-air permission.
    /// </summary>
    public Task<ControlResult> SportsMultistrip(ControlCall call, string action, string? strip)
    {
        var controller = S.SportsStrips;
        var settings = S.SportsMultiStripSettings;
        if (!call.AllowsOnAir) return Done(ControlResult.Fail("not_permitted", NotOnAir));
        switch (action.ToLowerInvariant())
        {
            // Grid is handled the same way as show.
            case "show": case "grid": controller.Show(settings); break;
            case "hide": controller.Hide(); break;
            case "select":
                // The first strip whose name or piste matches by Is is used, so when strips share
                // a name the earlier one in settings wins.
                var match = settings.Strips.FirstOrDefault(x => Is(x.Name, strip) || Is(x.Piste, strip));
                if (match == null)
                    return Done(ControlResult.Fail("unknown_strip", "No strip matches that name or piste."));
                controller.Select(match.Id, settings);
                break;
            default: return Done(BadParams("action must be show, hide, grid or select."));
        }
        call.Note("Multi-view: " + action);
        // The result reads back on-air state, the selected strip, every strip name and the
        // measured ceiling after the change.
        return Done(ControlResult.Ok(("onAir", controller.IsOnAir), ("selected", controller.SelectedStripID),
            ("strips", settings.Strips.Select(x => x.Name).ToList()),
            ("measuredCeiling", controller.MeasuredCeiling)));
    }
    public Task<ControlResult> SportsSoundPad(ControlCall call, string? pad, bool stop)
    {
        if (SportsLocked("sportsScoreboard")) return Done(Locked("Sound pads"));
        if (!call.AllowsOnAir) return Done(ControlResult.Fail("not_permitted", NotOnAir));
        var pads = S.SportsAudio.Pads;
        var player = S.SoundPads;
        // With no pad and no stop the call only lists pads. The listing works without a player,
        // and every pad then shows as not playing.
        if (pad is null && !stop)
            return Done(ControlResult.Ok(("pads", pads.Select(p => new
            {
                id = p.Key, title = p.Name, category = p.Category.ToString(),
                builtIn = p.IsBuiltIn, hidden = p.IsHidden, loops = p.Loops, playing = player?.IsPlaying(p.Key) == true
            }).ToList())));
        if (player == null) return Done(Unavailable("Sound pads"));
        if (pad is null)
        {
            // Stop-all toggles each pad that reports playing, since stopping is done through
            // Toggle.
            foreach (var playing in pads.Where(p => player.IsPlaying(p.Key)))
                player.Toggle(playing);
            return Done(ControlResult.Ok(("stopped", true)));
        }
        var asked = pads.FirstOrDefault(p => Is(p.Key, pad) || Is(p.Name, pad));
        if (asked == null) return Done(ControlResult.Fail("not_found", "No sound pad matches that."));
        var isPlaying = player.IsPlaying(asked.Key);
        // Stop toggles only a playing pad, so stopping a silent pad succeeds without starting it.
        if (stop)
        {
            if (isPlaying) player.Toggle(asked);
            return Done(ControlResult.Ok(("stopped", asked.Name)));
        }
        // An already playing pad is reported as played without a toggle, which would stop it.
        if (isPlaying) return Done(ControlResult.Ok(("played", asked.Name)));
        // Toggle returns a problem text on failure and null on success.
        var problem = player.Toggle(asked);
        if (problem != null) return Done(ControlResult.Fail("unavailable", problem));
        call.Note("Played the sound pad " + asked.Name);
        return Done(ControlResult.Ok(("played", asked.Name)));
    }
    public Task<ControlResult> SportsTalkback(ControlCall call, bool? talk)
    {
        var commentary = S.SportsCommentary;
        // Talkback needs a booth that is switched on.
        if (commentary is null || !commentary.BoothIsOn)
            return Done(ControlResult.Fail("no_booth", "Set the booth headphones and a talkback microphone in Settings first."));
        // A null talk flips the current talking state.
        commentary.SetTalking(talk ?? !commentary.IsTalking);
        return Done(ControlResult.Ok(("talking", commentary.IsTalking)));
    }
    /// <summary>
    /// The reach map and the reach scan are not available through these commands.
    /// </summary>
    public Task<ControlResult> ReachMap(ControlCall call, ControlCamera camera)
        => Task.FromResult(Unavailable("The reach map"));

    /// <summary>
    /// Always reports the reach scan as unavailable, whatever camera is passed.
    /// </summary>
    public Task<ControlResult> ReachScan(ControlCall call, ControlCamera camera)
        => Task.FromResult(Unavailable("The reach scan"));

    /// <summary>
    /// Always reports the reach scan as unavailable.
    /// </summary>
    public Task<ControlResult> ReachScanCancel(ControlCall call)
        => Task.FromResult(Unavailable("The reach scan"));

    /// <summary>
    /// Always reports the reach map as unavailable; the coordinates and preset number are ignored.
    /// </summary>
    public Task<ControlResult> ReachStorePreset(ControlCall call, ControlCamera camera, double u, double v, int preset)
        => Task.FromResult(Unavailable("The reach map"));

    // — The stage zones the operator has framed, and what covers them

    /// <summary>
    /// One card per zone with a stored preset, marking the zone that is
    /// active on its camera.
    /// </summary>
    public IReadOnlyList<StageZoneCard> StageZoneCards()
    {
        var cards = new List<StageZoneCard>();
        foreach (var (camera, zones) in StageZonesByCamera())
        {
            // The active zone id looked up for this camera is compared with each zone id to set
            // the card's active flag.
            S.Settings.ActiveStageZoneIdsBySource.TryGetValue(camera, out var active);
            // A camera with no saved source name gets an empty name, not null.
            var name = S.Settings.SavedSourceNames.GetValueOrDefault(camera) ?? "";
            // Zones without a preset slot cannot be recalled, so they get no card.
            foreach (var zone in zones.Where(z => z.PresetSlot.HasValue))
                cards.Add(new StageZoneCard(camera, zone.Id, zone.Name, CameraLabel(camera), name, zone.Id == active));
        }
        return cards;
    }

    /// <summary>
    /// Recall one zone by id; an unknown id does nothing.
    /// </summary>
    public void RecallStageZoneById(Guid camera, Guid zoneId)
    {
        // Takes the first zone in ZonesFor(camera) with the matching id.
        if ((ZonesFor(camera).FirstOrDefault(z => z.Id == zoneId)) is { } zone)
            RecallZone(camera, zone);
    }

    /// <summary>
    /// How much of the show's camera set has usable zones: cameras with
    /// stored zones out of the cameras the active scene uses.
    /// </summary>
    public (int covered, int total) ZoneCoverage()
    {
        // With no active scene the result is (0, 0), so a caller gets a zero total, not a ratio.
        if (S.ActiveScene is not { } scene) return (0, 0);
        // Distinct counts a camera used by several sources only once: sources on cameras A, A and
        // B give a total of 2, and if only A has zones the result is (1, 2).
        var cameras = scene.Sources.Select(s => s.SourceId).Distinct().ToList();
        var zoned = StageZonesByCamera();
        return (cameras.Count(zoned.ContainsKey), cameras.Count);
    }

    /// <summary>Turn one camera's static scene override on or off.</summary>
    public void SetStaticSceneOverride(Guid camera, bool on)
    {
        // On is stored as a true entry and off removes the key, so only the key's presence marks
        // an override.
        if (on) S.Settings.StaticSceneOverrides[camera] = true;
        else S.Settings.StaticSceneOverrides.Remove(camera);
        // SettingsChanged runs after both branches so either change is announced.
        S.SettingsChanged();
    }

    /// <summary>
    /// One default JsonSerializerOptions instance, created once and shared by the whole class.
    /// </summary>
    private static readonly JsonSerializerOptions ZoneOptions = new();
}
