namespace PelvaLia.Core.Sports;

using System.Text.Json;

/// The sports camera director's verdict for the current instant — C2's
/// `SportsCutDecision` (which the host enum replaces; same Normal/Hold/Prefer).
public sealed record SportsCutDecision(SportsCutKind Kind, IReadOnlySet<string>? Groups = null)
{
    public static readonly SportsCutDecision Normal = new(SportsCutKind.Normal);
    public static readonly SportsCutDecision Hold = new(SportsCutKind.Hold);
    public static SportsCutDecision Prefer(IReadOnlySet<string> groups) => new(SportsCutKind.Prefer, groups);
}

/// The moment the director sees — C2's `SportsCameraMoment`, with `now`
/// measured on whatever axis the host uses (the rules only subtract). The two
/// durations are how long ago the named event happened; null = never.
public sealed record SportsCameraMoment(
    SportKind Sport,
    GameState State,
    bool ClockRunning,
    bool LampLit,
    double? SecondsSinceActionStart,
    double? SecondsSinceLamp);

/// C2 `SportsCameraRules.isLivePlay` — only the idle and live states can be
/// live play; every other state never is. Within those, trust the running
/// clock. No-clock sports (baseball): action IS Live-state.
public static class SportsCameraRules
{
    /// <summary>
    /// Example: basketball, Pregame, clock running gives live. Baseball has no clock, so Pregame with
    /// a ticking clock is not live; only the Live state is.
    /// </summary>
    public static bool IsLivePlay(SportsCameraMoment m) => m.State switch
    {
        GameState.Pregame or GameState.Live => true,
        // Any other state can be reached even mid-action: a stale ticking
        // clock is NOT live play there.
        _ => false,
    } && (SportKindInfo.Definition(m.Sport).Clock == SportClock.None
          ? m.State == GameState.Live
          : m.ClockRunning);

    /// Hold the current feed while a fencing action is on. Within the clamp
    /// (measured since the countdown start) hold until a lamp lights; past the
    /// clamp, hold only while the clock runs unlit. Judged per tick —
    /// deterministic.
    public static bool IsFencingActionOn(SportsCameraMoment m, SportsCameraSettings s)
    {
        if (m.Sport != SportKind.Fencing || !s.HoldDuringFencingAction) return false;
        // With a 20 s clamp and an action started 12 s ago, a lamp seen 5 s ago lit during this
        // action and ends the hold. A lamp seen 30 s ago predates it, so the hold stands.
        if (m.SecondsSinceActionStart is { } start && start <= s.FencingHoldMaxSeconds)
        {
            if (m.LampLit) return false;
            if (m.SecondsSinceLamp is { } lamp && lamp < start) return false; // action already lit
            return true;
        }
        // Past the clamp, or with no action start at all, fall back to the clock: hold only while
        // it runs unlit.
        return m.ClockRunning && !m.LampLit;
    }

    /// Units only — no live context resolved here; holds are judged against
    /// the real board by `Update`.
    public static SportsCutDecision Decide(SportsCameraMoment m, SportsCameraSettings s)
    {
        if (!s.IsEnabled) return SportsCutDecision.Normal;
        // Checked before any preference, so an active fencing hold overrides the group sets.
        if (IsFencingActionOn(m, s)) return SportsCutDecision.Hold;
        var prefer = IsLivePlay(m) ? s.LivePlayGroups : s.StoppageGroups;
        return prefer.Count == 0 ? SportsCutDecision.Normal : SportsCutDecision.Prefer(prefer);
    }
}

/// C2 `CameraDirector` port — the tick that works out the cut preference for
/// the switcher's pool picks, drives AI tracking and the follow crop when play
/// turns live or stops, and drops a start shot once the switcher moves off it.
/// The host plugs the wiring in through `ICameraDirectorHost`.
public sealed class SportsCameraDirector
{
    private readonly ICameraDirectorHost _host;
    /// <summary>
    /// Null means no state has been pushed yet. Resetting it on disable makes the next enabled tick
    /// re-send tracking and crop even when liveness is unchanged.
    /// </summary>
    private bool? _wasLive;
    private double? _lampSeenAt;

    public SportsCameraDirector(ICameraDirectorHost host) { _host = host; }

    public SportsCutDecision Decision { get; private set; } = SportsCutDecision.Normal;

    /// A source-ID-typed start shot has been honored — kept while the
    /// auto-switcher stays on that source.
    public Guid? StartShotCameraId { get; set; }

    public bool IsHolding => Decision.Kind == SportsCutKind.Hold;

    /// Called from the host's existing ~0.2 s production tick.
    public void Update(double now)
    {
        // Runs before the enabled check, so a start shot is released even while the director is
        // off.
        if (StartShotCameraId is { } shot && _host.CurrentAutoSwitcherSourceId != shot)
        {
            // The switcher is not on the start shot — let the normal verdict take over.
            StartShotCameraId = null;
        }
        var s = _host.Settings;
        if (!s.IsEnabled || !_host.SportsScoreboardUnlocked)
        {
            Decision = SportsCutDecision.Normal;
            _wasLive = null;
            return;
        }
        var board = _host.Board;
        var holdSeconds = _host.Scoreboard.LampHoldSeconds;
        var lamp = board.DisplaysLamp(ScoreSide.First, now, holdSeconds) ||
                   board.DisplaysLamp(ScoreSide.Second, now, holdSeconds);
        // Records the raw lamp, not the held display, so SecondsSinceLamp counts from the last
        // tick a lamp was actually on.
        if (board.First.LampOn || board.Second.LampOn) _lampSeenAt = now;
        var state = _host.FlowState;
        // A running clock promotes Pregame to Live only where the sport has a clock; a clockless
        // sport is live play in the Live state alone.
        if (state == GameState.Pregame && board.ClockRunning
            && SportKindInfo.Definition(_host.Scoreboard.Sport).Clock != SportClock.None) state = GameState.Live;
        var moment = new SportsCameraMoment(
            Sport: _host.Scoreboard.Sport,
            State: state,
            ClockRunning: board.ClockRunning,
            LampLit: lamp,
            SecondsSinceActionStart: _host.LatestActionStartTime is { } t ? now - t : null,
            SecondsSinceLamp: _lampSeenAt is { } l ? now - l : null);
        Decision = SportsCameraRules.Decide(moment, s);
        // A hold counts as live, so tracking and the follow crop stay on through a fencing hold.
        var live = SportsCameraRules.IsLivePlay(moment) || Decision.Kind == SportsCutKind.Hold;
        // Edge-triggered: the host is only called when liveness changes, not on every tick.
        if (_wasLive == live) return;
        _wasLive = live;
        if (s.ObsbotTrackDuringPlay)
            foreach (var id in _host.ObsbotCameraIds) _host.SetAiTracking(id, live);
        foreach (var id in s.FollowCropSourceIDs) _host.SetAutoFrameEnabled(live, id);
    }

    /// The mapping the director applies, exposed for other host types to reuse
    /// (C2 `allows(group:source:)`): under an active Prefer, a source in the
    /// winning group may be picked; a source in no preferred group stays
    /// reachable through the watchdog.
    public bool Allows(string groupLetter, bool anyPreferredInPool) =>
        Decision.Kind != SportsCutKind.Prefer || !anyPreferredInPool || Decision.Groups!.Contains(groupLetter);
}
