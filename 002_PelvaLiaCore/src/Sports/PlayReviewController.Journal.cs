/*
 * Ends a review and reports on it. Rule matches a ruling and charges a timeout when the ledger
 * says so. It then picks the angle to keep from the mirrored reviewer or the mirror, saves a frame
 * and replay, logs the result and puts the ruling on the indicator before calling Finish; Cancel
 * logs without a ruling. Finish closes the review on each opened tablet, takes the picture off
 * programme, cancels pending work and clears the per-review state. Housekeep, IndicatorSnapshot
 * and Status read that state for upkeep, the on-air indicator and the operator's summary.
 */
using System.Globalization;
using PelvaLia.Core.Json;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Sports;

public sealed partial class PlayReviewController
{
    public string? Rule(string rulingId)
    {
        var active = Current;
        if (active == null) return Refuse(L10n.Get("No review is under way."));
        var rules = Rules();
        // A ruling can be named by its id or by its title in any letter case; the first match in
        // rule order wins.
        var ruling = rules.Rulings.FirstOrDefault(r => r.Id == rulingId ||
                                                       string.Equals(r.Title, rulingId, StringComparison.OrdinalIgnoreCase));
        if (ruling == null)
        {
            return Refuse(L10n.Get(
                "These rules have no ruling called %@.", rulingId));
        }

        var settings = _host.Settings.Clamped();
        // now is the host's clock, the one IndicatorSnapshot and Housekeep compare Until against;
        // the log's elapsed time uses UtcNow instead.
        var now = _host.Now;
        // When the ledger says the call costs a timeout, take one.
        if (active.Caller.Side is { } caller && Ledger.Record(caller, ruling.Outcome, rules)
            && _host.Board.Side(caller).TimeoutsLeft is { } timeouts && timeouts > 0)
            _host.SetTimeoutsLeft(caller, timeouts - 1);

        // The angle to leave on: the one the mirror had up when the ruling was given, otherwise the first angle.
        var finalState = MirroredDeviceId is { } mirrored && Reviewers.TryGetValue(mirrored, out var r2)
            ? r2.LastState
            : null;
        // Without a mirrored reviewer's report the mirror's own state is used; both can be
        // missing.
        finalState ??= _mirror?.CurrentState;

        // A focused index that no angle has falls back to the first angle; with no angles at all,
        // no replay is kept.
        var finalAngle = finalState is not null
            ? active.Angles.FirstOrDefault(a => a.Index == finalState.FocusedAngle)
            : null;
        finalAngle ??= active.Angles.FirstOrDefault();

        // The frame is saved whether or not an angle was found.
        var frame = _host.SaveFinalFrame(_host.ReviewFolder(), _host.LocalStamp);
        if (finalAngle is not null)
            _host.KeepReplay(new SavedReplay(Guid.NewGuid(), finalAngle.ClipPath,
                L10n.Get("%@ (review)", finalAngle.CameraName), _host.UtcNow, active.Duration));
        // Inserted at the front so the log reads newest first; Status shows its first 20.
        _log.Insert(0, new PlayReviewLogEntry(
            active.Id,
            active.CallerName,
            active.StartedAt,
            (_host.UtcNow - active.StartedAt).TotalSeconds,
            ruling,
            finalAngle?.CameraName,
            finalState?.Time,
            frame,
            finalAngle?.ClipPath));

        // The ruling stays on the indicator for a while after the review ends.
        CurrentRuling = new ShownRuling(ruling.Title.ToUpperInvariant(), now + settings.RulingOnAirSeconds);

        // Finish hands the ruling title to each tablet's close message; the sports state is
        // broadcast after Current has been cleared.
        Finish(ruling.Title);
        _host.BroadcastSportsState();
        return null;
    }

    public void Cancel()
    {
        var active = Current;
        if (active == null) return;
        // A called-off review is logged with no ruling, angle, time, frame or clip, and Status
        // shows it as Called off.
        _log.Insert(0, new PlayReviewLogEntry(active.Id, active.CallerName, active.StartedAt,
            (_host.UtcNow - active.StartedAt).TotalSeconds, null, null, null, null, null));
        Finish();
    }

    /// <summary>Tear the review down. The ruling, when there is one, is sent before this.</summary>
    private void Finish(string? ruling = null)
    {
        // Tablets are told first, while Reviewers still lists them; only opened reviewers that are
        // still connected get the close, with an empty ruling when there is none.
        if (Current is { } active)
        {
            foreach (var reviewer in Reviewers.Values.Where(r => r.Opened))
                if (_host.ReviewDevices().FirstOrDefault(d => d.DeviceId == reviewer.DeviceId) is { } device)
                    _host.SendToConnection("companionReviewClose",
                        new Dictionary<string, string> { ["reviewId"] = active.Id.ToString("D").ToUpperInvariant(),
                                                          ["ruling"] = ruling ?? "" },
                        device.ConnectionId);
        }

        // Taking the picture off programme also puts back the source it replaced, if no other
        // override was selected meanwhile.
        TakeOffProgram();
        // Stops every WithDeadline step still running; the source isn't replaced here, StartAsync
        // makes a new one.
        _cts.Cancel();
        _mirror?.Dispose();
        _mirror = null;
        // Clearing Current is what each pending await detects, by id, to stop touching this
        // review.
        Current = null;
        _reviewers.Clear();
        MirroredDeviceId = null;
    }

    // ---------------------------------------------------------------------------------------
    // Housekeeping and what is on the review deck's indicator
    // ---------------------------------------------------------------------------------------

    /// <summary>
    /// Clears a ruling whose time is up, notices when the review's picture was taken off programme elsewhere,
    /// and keeps the tablets supplied.
    /// </summary>
    public void Housekeep()
    {
        var now = _host.Now;
        // An expired ruling is cleared even when no review is running.
        if (CurrentRuling is { } shown && now >= shown.Until)
            CurrentRuling = null;

        if (Current == null) return;
        // If the host no longer holds the review's override, it is dropped without clearing it or
        // restoring the earlier source.
        if (IsOnProgram && _overrideId is { } selected && !_host.IsStillOverride(selected))
        {
            IsOnProgram = false;
            _overrideId = null;
            _restoreOverride = null;
        }
        // Runs on each housekeeping pass, so a tablet that connects with no other event still gets
        // the review.
        Pump();
    }

    /// <summary>Whether the indicator needs ticking faster than its own cadence.</summary>
    public bool NeedsTick => Current != null || CurrentRuling != null;

    public ReplayIndicatorSnapshot? IndicatorSnapshot(double now, SportsReplaySettings replay)
    {
        var settings = _host.Settings.Clamped();
        string text;
        // A ruling still on air replaces the review bug; the bug adds the clock, two spaces apart,
        // only when ClockOnAir is set and the clock has started.
        if (CurrentRuling is { } ruling && now < ruling.Until) text = ruling.Title;
        else if (Current is { } active)
            text = settings.ClockOnAir && active.ClockStarted
                ? settings.BugText + "  " + PlayReviewClock.Text(active.Clock.Remaining(now))
                : settings.BugText;
        else return null;
        // Width is the replay indicator's fraction raised to at least 0.05, doubled and capped at
        // 0.5: 0.1 gives 0.2, 0.3 gives 0.5, 0.01 gives 0.1.
        return new ReplayIndicatorSnapshot(ReplayIndicatorMode.Text, text, null, replay.IndicatorCorner,
            Math.Min(0.5, Math.Max(replay.IndicatorWidthFraction, 0.05) * 2.0),
            replay.IndicatorColorHex);
    }

    /// <summary>A summary of the review state for the operator and remote control.</summary>
    public Dictionary<string, object?> Status()
    {
        var rules = Rules();
        // An outcome equal to its default value is reported as upheld, any other as overturned.
        var status = new Dictionary<string, object?>
        {
            ["active"] = Current != null,
            ["onProgram"] = IsOnProgram,
            ["rulings"] = rules.Rulings.Select(x => new Dictionary<string, object?>
            {
                ["id"] = x.Id,
                ["title"] = x.Title,
                ["outcome"] = x.Outcome == default ? "upheld" : "overturned",
            }).ToList(),
            ["ruleSet"] = SwiftEnumRaw.Raw(PlayReviewRuleSetInfo.Resolved(_host.Settings.RuleSet, _host.Sport)),
        };

        var challengesLeft = new Dictionary<string, object?>();
        // Remaining challenges are keyed by each team's caller name.
        foreach (var side in new[] { ScoreSide.First, ScoreSide.Second })
            challengesLeft[CallerName(PlayReviewCaller.Team(side))] = Ledger.Remaining(side, rules);
        status["challengesLeft"] = challengesLeft;

        if (LastProblem != null) status["lastProblem"] = LastProblem;

        var active = Current;
        if (active != null)
        {
            var now = _host.Now;
            status["caller"] = active.CallerName;
            status["clockRemaining"] = PlayReviewClock.Text(active.ClockRemaining(now));
            status["clockRunning"] = active.ClockStarted;
            status["clockExpired"] = active.ClockExpired(now);
            // While writing, the stage shows angle progress; once ready, it shows proxy progress
            // if proxies have started, otherwise that it is waiting for a tablet.
            status["stage"] = active.CurrentStage is Stage.Writing writing
                ? $"writing {writing.Done} of {writing.Total} angles"
                : active.ProxiesStarted
                    ? $"ready; {active.ProxiesMade} of {active.Angles.Count} angles prepared for the tablets"
                    : "ready; waiting for a Review Station";
            status["angles"] = active.Angles.Select(a => a.CameraName).ToList();
            status["packaging"] = active.IsPackaging;
            status["durationSeconds"] = active.Duration;
            status["mirrored"] = MirroredDeviceId is { } mirrored && _reviewers.TryGetValue(mirrored, out var shown)
                ? shown.Name
                : null;
            // Sorted by name with ordinal comparison, so the order doesn't follow the
            // dictionary's.
            status["reviewers"] = _reviewers.Values
                .OrderBy(x => x.Name, StringComparer.Ordinal)
                .Select(x =>
                {
                    var entry = new Dictionary<string, object?>
                    {
                        ["name"] = x.Name,
                        ["deviceId"] = x.DeviceId.ToString("D").ToUpperInvariant(),
                        ["anglesReceived"] = x.AnglesReceived.Count,
                        ["anglesTotal"] = active.Angles.Count,
                        ["quiet"] = IsQuiet(x),
                    };
                    if (x.LastState is { } state)
                    {
                        // The focused angle is named by its camera, or by its raw index when no
                        // angle has that index.
                        entry["angle"] = active.Angles.FirstOrDefault(a => a.Index == state.FocusedAngle)?.CameraName
                                         ?? state.FocusedAngle.ToString(CultureInfo.InvariantCulture);
                        entry["time"] = state.Time;
                        entry["rate"] = state.Rate;
                        entry["layout"] = (int)state.Layout;
                        entry["strokes"] = state.Strokes.Count;
                        entry["zoomed"] = state.Zooms.Count > 0;
                    }
                    return entry;
                }).ToList();
        }

        // Seconds are kept to one decimal: 12.34 becomes 12.3.
        status["log"] = _log.Take(20).Select(e => new Dictionary<string, object?>
        {
            ["caller"] = e.CallerName,
            ["ruling"] = e.Ruling?.Title ?? "Called off",
            ["seconds"] = Math.Round(e.Seconds * 10.0) / 10.0,
            ["finalAngle"] = e.FinalAngleName,
            ["frame"] = e.FramePath,
        }).ToList();
        return status;
    }
}
