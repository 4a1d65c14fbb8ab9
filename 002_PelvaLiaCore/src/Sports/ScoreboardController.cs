using PelvaLia.Core.Compositing;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Sports;

/// <summary>
/// Owns the board state and drives the studio from it. A clock start or stop and the touch lamps
/// mark clips through the hooks, and a score arms a replay.
/// </summary>
public sealed class ScoreboardController
{
    /// <summary>
    /// Returns the current time in seconds. Every "At" and "StartedAt" below is on this scale.
    /// </summary>
    private readonly Func<double> _now;
    private readonly Func<SportsScoreboardSettings> _settings;
    private readonly Func<SportsReplaySettings> _replaySettings;
    private readonly Func<bool> _startShotOnMachineStart;
    private readonly IScoreboardHooks? _hooks;

    public Scoreboard Board { get; private set; } = new();
    private readonly BoardStability _stability = new();
    public Dictionary<BoardField, BoardReading> LatestReadings { get; } = new();

    private readonly Dictionary<ScoreSide, double> _flashAt = new();
    private bool _clockWasRunning;
    private double? _lampOffAt;
    /// <summary>
    /// The manual game clock: the count it had at time At, and whether it counts up from there.
    /// Null means the board's own clock is shown.
    /// </summary>
    private (double Seconds, double At, bool Up)? _manualClock;
    /// <summary>
    /// The manual shot clock: the count it had at StartedAt. A null StartedAt means it is paused
    /// and shows Seconds as it is.
    /// </summary>
    private (double Seconds, double? StartedAt)? _manualShot;

    /// <summary>Whether the operator pane shows the scorebug. The persisted opt-out is
    /// <see cref="SportsScoreboardSettings.ScorebugHiddenFromPane"/>.</summary>
    public bool IsScorebugVisible { get; set; }

    /// <summary>A score for which the replay has been armed but the host hasn't claimed yet.</summary>
    public PendingReplay? PendingReplay { get; private set; }

    /// <summary>How many times the clocks have been set by hand. A new game keeps the count.</summary>
    public int ClockEdits { get; private set; }

    /// <summary>
    /// This is true only while the manual clock runs. Stopping or setting it by hand clears the
    /// tuple.
    /// </summary>
    public bool IsManualClockRunning => _manualClock.HasValue;

    public bool HasShotClock => _manualShot.HasValue || Board.ShotClockSeconds is not null;

    public ScoreboardController(
        Func<double> now,
        Func<SportsScoreboardSettings> settings,
        Func<SportsReplaySettings> replaySettings,
        IScoreboardHooks? hooks = null,
        Func<bool>? startShotOnMachineStart = null)
    {
        _now = now;
        _settings = settings;
        _replaySettings = replaySettings;
        _hooks = hooks;
        _startShotOnMachineStart = startShotOnMachineStart ?? (static () => false);
    }

    /// <summary>Show/hide from a composition-pane checkbox. Sets the hidden override, the pane
    /// visibility and the scorebug's visibility setting together.</summary>
    public void SetScorebugFromPane(bool on)
    {
        _settings().ScorebugHiddenFromPane = !on;
        IsScorebugVisible = on;
        _settings().ScorebugVisible = on;
    }

    public void ApplyReadings(IEnumerable<BoardReading> readings, SportsBoardReaderSettings settings)
    {
        foreach (var r in readings)
        {
            LatestReadings[r.Field] = r;
            // Lamp readings ignore this flag. Scores, the period and clocks pass it on to the
            // board.
            var uncertain = r.Confidence < settings.ConfidenceFloor;
            switch (r.Field)
            {
                case BoardField.FirstLamp:
                case BoardField.SecondLamp:
                    if (r.LampLit is { } lit)
                        Apply(new ScoreValue.Flag(lit), ScoreField.Lamp(r.Field == BoardField.FirstLamp ? ScoreSide.First : ScoreSide.Second),
                            GameEventSource.BoardReader);
                    break;
                case BoardField.FirstScore:
                case BoardField.SecondScore:
                case BoardField.Period:
                    // Scores and the period apply only after the stability filter has seen the
                    // same value settings.StableReads times. The value is keyed as invariant text
                    // so that the comparison doesn't depend on the culture.
                    if (r.Number is { } number
                        && _stability.Accept(r.Field, number.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            settings.StableReads))
                    {
                        var field = r.Field == BoardField.Period ? ScoreField.Period
                            : ScoreField.Score(r.Field == BoardField.FirstScore ? ScoreSide.First : ScoreSide.Second);
                        Apply(new ScoreValue.Int(number), field, GameEventSource.BoardReader, uncertain);
                    }
                    break;
                default:
                    // Any other field with seconds counts as a clock: Clock goes to the game clock
                    // and every other field goes to the shot clock.
                    if (r.Seconds is { } seconds)
                        Apply(new ScoreValue.Seconds(seconds), r.Field == BoardField.Clock ? ScoreField.Clock : ScoreField.ShotClock,
                            GameEventSource.BoardReader, uncertain);
                    break;
            }
        }
    }

    public void Apply(ScoreValue value, ScoreField field, GameEventSource source, bool uncertain = false)
    {
        // Any clock value that does not come from the operator desk lets go of the manual clock.
        if ((field == ScoreField.Clock || field == ScoreField.ClockRunning) && source != GameEventSource.OperatorDesk)
            _manualClock = null;
        // Likewise, a shot clock value from anywhere but the desk ends the manual shot clock.
        if (field == ScoreField.ShotClock && source != GameEventSource.OperatorDesk)
            _manualShot = null;
        Handle(Board.Apply(value, field, source, _now(), uncertain));
    }

    /// <summary>
    /// Messages go straight to the board, so they never release a manual clock.
    /// </summary>
    public void Receive(CyranoMessage message) => Handle(Board.Apply(message, _now()));

    public void AdjustScore(ScoreSide side, int points)
    {
        // The score never drops below zero. For example, a score of 2 adjusted by -3 becomes 0.
        Apply(new ScoreValue.Int(Math.Max(0, Board.Side(side).Score + points)),
            ScoreField.Score(side), GameEventSource.OperatorDesk);
        // Taking points back also drops the replay armed for that side.
        if (points < 0 && PendingReplay?.Side == side)
            PendingReplay = null;
    }

    public void AdjustPeriod(int step)
        => Apply(new ScoreValue.Int(Math.Max(1, Board.Period + step)), ScoreField.Period, GameEventSource.OperatorDesk);

    public void ToggleManualClock()
    {
        var now = _now();
        if (_manualClock is { } running)
        {
            // Read the running value before clearing the tuple, because ClockSeconds derives it
            // from _manualClock.
            var left = ClockSeconds(now) ?? 0;
            _manualClock = null;
            // The shot clock keeps the count it was actually running at.
            if (ShotClockSeconds(now) is { } runningShot && _manualShot is not null)
                _manualShot = (runningShot, null);
            Apply(new ScoreValue.Seconds(left), ScoreField.Clock, GameEventSource.OperatorDesk);
            Apply(new ScoreValue.Flag(false), ScoreField.ClockRunning, GameEventSource.OperatorDesk);
            ClockEdits++;
            return;
        }
        // The manual clock isn't running here, so the board value is the shown value.
        var seconds = Board.ClockSeconds ?? 0;
        // A clock standing at zero counts up.
        var up = seconds <= 0 || SportKindInfo.Definition(_settings().Sport).Clock == SportClock.CountsUp;
        Apply(new ScoreValue.Seconds(seconds), ScoreField.Clock, GameEventSource.OperatorDesk);
        Apply(new ScoreValue.Flag(true), ScoreField.ClockRunning, GameEventSource.OperatorDesk);
        // The tuple is set after the Apply calls. Those calls come from the desk, so they don't
        // clear it, and the running count starts from now.
        _manualClock = (seconds, now, up);
        // Starting the clock starts the shot clock too.
        if (_manualShot is { } shot) _manualShot = (shot.Seconds, now);
        ClockEdits++;
    }

    /// <summary>Step the count by hand.</summary>
    public void NudgeClock(double delta) => SetClock((ClockSeconds(_now()) ?? 0) + delta, keepRunning: true);

    /// <summary>
    /// Without keepRunning, or while the manual clock is stopped, this also stops the clock.
    /// NudgeClock on a stopped clock therefore just sets it. Negative values clamp to 0.
    /// </summary>
    public void SetClock(double seconds, bool keepRunning = false)
    {
        seconds = Math.Max(0, seconds);
        if (keepRunning && _manualClock is { } run)
        {
            // Rebase the running clock to the new count at this moment and keep its direction.
            _manualClock = (seconds, _now(), run.Up);
            Apply(new ScoreValue.Seconds(seconds), ScoreField.Clock, GameEventSource.OperatorDesk);
            ClockEdits++;
            return;
        }
        _manualClock = null;
        // A manual shot clock stops at the second it showed.
        if (ShotClockSeconds(_now()) is { } shot && _manualShot is not null) _manualShot = (shot, null);
        Apply(new ScoreValue.Seconds(seconds), ScoreField.Clock, GameEventSource.OperatorDesk);
        Apply(new ScoreValue.Flag(false), ScoreField.ClockRunning, GameEventSource.OperatorDesk);
        ClockEdits++;
    }

    /// <summary>The shot clock now: a manual one counts itself down locally while it runs.</summary>
    public double? ShotClockSeconds(double now)
        => _manualShot is { } m
            ? m.StartedAt is { } at ? Math.Max(0, m.Seconds - (now - at)) : m.Seconds
            : Board.ShotClockSeconds;

    /// <summary>Reset/set the shot clock by hand — it counts from now while the manual clock runs.</summary>
    public void ResetShotClock(double seconds)
    {
        // While the manual clock is stopped, the shot clock waits paused. Starting the clock gives
        // it a start time.
        _manualShot = (Math.Max(0, seconds), _manualClock is null ? null : _now());
        ClockEdits++;
    }

    /// <summary>Stop/clear the shot clock by hand.</summary>
    public void ClearShotClock()
    {
        _manualShot = null;
        Apply(new ScoreValue.Seconds(null), ScoreField.ShotClock, GameEventSource.OperatorDesk);
        ClockEdits++;
    }

    public void ResumeAutomatic() => Board.ResumeAutomatic();

    /// <summary>Clear the board for a fresh game. Per-game state the scorebug reads — flash decay,
    /// lamp persistence, the armed replay — has to go with it, or decaying flashes outlive the
    /// reset. Config (including <see cref="IsScorebugVisible"/>) and the ClockEdits counter persist.</summary>
    public void NewGame()
    {
        // ClockEdits is kept on purpose. Only per-game state is cleared.
        Board.Reset();
        PendingReplay = null;
        _flashAt.Clear();
        _lampOffAt = null;
        _manualClock = null;
        _manualShot = null;
        _clockWasRunning = false;
    }

    /// <summary>
    /// Example: 600 s set at At = 100, read at now = 130, gives 570 when counting down or 630 when
    /// counting up. Only the count-down is floored at 0.
    /// </summary>
    public double? ClockSeconds(double now)
    {
        if (_manualClock is { } m)
        {
            var elapsed = now - m.At;
            return m.Up ? m.Seconds + elapsed : Math.Max(0, m.Seconds - elapsed);
        }
        return Board.ClockSeconds;
    }

    private void Handle(List<ScoreEvent> events)
    {
        var replay = _replaySettings();
        var startShot = _startShotOnMachineStart();
        // This edge detection compares Board.ClockRunning with its value at the previous Handle
        // call. It runs on every Apply, even when there are no events.
        if (Board.ClockRunning && !_clockWasRunning)
        {
            if (replay.MarkStartOnMachineStart) _hooks?.MarkStart(GameEventSource.ScoringMachine, startShot);
            else if (startShot) _hooks?.CutToStartShot();
        }
        else if (!Board.ClockRunning && _clockWasRunning && replay.MarkEndOnClockStop)
            _hooks?.MarkEnd(GameEventSource.ScoringMachine, null);
        _clockWasRunning = Board.ClockRunning;

        var settings = _settings();
        foreach (var e in events)
        {
            switch (e.Kind)
            {
                case ScoreEventKind.Scored:
                    _flashAt[e.Side] = e.At;
                    _hooks?.NoteScore(e.Side, e.By, Board);
                    var at = _hooks?.LatestActionStart;
                    // If the lamp went off before the score, the replay runs to at least lamp-off
                    // plus ReplayAfterLampSeconds. Example: lamp off at 50, 3 s, score at 52 gives
                    // an end of 53.
                    var until = _lampOffAt is { } off
                        ? Math.Max(e.At, off + settings.ReplayAfterLampSeconds)
                        : e.At;
                    // A new score replaces any replay still pending, even one for the other side.
                    PendingReplay = new PendingReplay(at, until, e.Side);
                    break;
                case ScoreEventKind.LampOn:
                    _lampOffAt = null;
                    if (replay.MarkEndOnLamp) _hooks?.MarkEnd(GameEventSource.ScoringMachine, e.At);
                    break;
                case ScoreEventKind.LampOff:
                    _lampOffAt = e.At;
                    // A lamp going off after the score moves the pending replay's end to lamp-off
                    // plus ReplayAfterLampSeconds.
                    if (PendingReplay is { } pending)
                        PendingReplay = pending with { End = e.At + settings.ReplayAfterLampSeconds };
                    break;
            }
        }
    }

    /// <summary>Hands over the pending replay and clears it.</summary>
    public PendingReplay? TakePendingReplay()
    {
        var replay = PendingReplay;
        PendingReplay = null;
        return replay;
    }

    /// <summary>Drops the pending replay.</summary>
    public void ClearPendingReplay() => PendingReplay = null;

    /// <summary>Arm a pending replay, handing back whatever was pending before.</summary>
    public PendingReplay? SwapPendingReplay(PendingReplay pending)
    {
        var displaced = PendingReplay;
        PendingReplay = pending;
        return displaced;
    }

    public static string? ClockText(double? seconds)
    {
        if (seconds is null) return null;
        // Under a minute with a fraction, the text shows tenths, so 45.3 becomes "45.3". Otherwise
        // it shows floored m:ss, so 45 becomes "0:45" and 125.7 becomes "2:05".
        var total = (int)Math.Floor(seconds.Value);
        return seconds < 60 && seconds != Math.Floor(seconds.Value)
            ? seconds.Value.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)
            : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{total / 60}:{total % 60:00}");
    }

    /// <summary>What the overlay draws right now, or null when the bug is hidden or not licensed.
    /// <paramref name="ignoringVisibility"/> is the operator pane's view: the bug on the preview the
    /// buttons target, whether or not the broadcast draws it.</summary>
    public ScorebugSnapshot? Snapshot(double now, bool sportsScoreboardUnlocked, bool ignoringVisibility = false)
    {
        // Without the unlock nothing is drawn, even for the pane.
        if (!(IsScorebugVisible || ignoringVisibility) || !sportsScoreboardUnlocked) return null;
        var settings = _settings();
        return BuildSnapshot(Board, now, settings, _flashAt, ClockSeconds(now), ShotClockSeconds(now),
            settings.FirstShortName, settings.SecondShortName);
    }

    public static ScorebugSnapshot BuildSnapshot(Scoreboard board, double now, SportsScoreboardSettings settings,
        IReadOnlyDictionary<ScoreSide, double> flashAt, double? clockSeconds, double? shotClockSeconds,
        string firstLabel, string secondLabel)
    {
        // The flash is 1 at the score and fades linearly to 0 over ScoreFlashSeconds. With 2 s,
        // 0.5 s after the score gives 0.75. A length of zero or less means no flash and avoids
        // dividing by zero.
        double Flash(ScoreSide side) =>
            flashAt.TryGetValue(side, out var at) && settings.ScoreFlashSeconds > 0
                ? Math.Max(0, 1 - (now - at) / settings.ScoreFlashSeconds) : 0;

        var sport = SportKindInfo.Definition(settings.Sport);
        double? shot = null;
        // A manual shot value wins over the board's. On a count-down clock the shot clock is
        // hidden once less game time is left than shot time. For example, 18 s left with a 24 s
        // shot clock hides it.
        if (sport.HasShotClock
            && (shotClockSeconds ?? board.ShotClockSeconds) is { } shotSeconds
            && (clockSeconds is not { } left || sport.Clock == SportClock.CountsUp || left >= shotSeconds))
        {
            shot = shotSeconds;
        }
        string? downLine = null;
        if (sport.HasDownAndDistance && board.Down is { } down)
        {
            // Down indexes the four labels, so it has to be 1 to 4.
            var ordinal = L10n.Get(new[] { "1st", "2nd", "3rd", "4th" }[down - 1]) + " & ";
            var line = string.IsNullOrEmpty(board.Distance)
                ? L10n.Get(new[] { "1st Down", "2nd Down", "3rd Down", "4th Down" }[down - 1])
                : ordinal + board.Distance;
            if (!string.IsNullOrEmpty(board.BallOn)) line += $" · {L10n.Get("Ball on %@", board.BallOn)}";
            downLine = line;
        }
        // Lane sports without a clock show no period, even when the sport has periods.
        var period = sport.HasPeriods && (sport.Clock != SportClock.None || sport.Sides != SportSides.Lanes)
            ? $"{sport.PeriodName} {board.Period}"
            : null;

        // An empty team color falls back to the built-in blue for the first side and red for the
        // second.
        var design = settings.ActiveDesign;
        return new ScorebugSnapshot(design, settings.Corner, settings.ScorebugPosition, settings.ClampedWidth, sport.Sides,
            firstLabel, secondLabel,
            string.IsNullOrEmpty(settings.FirstColorHex) ? "#1E3A8A" : settings.FirstColorHex,
            string.IsNullOrEmpty(settings.SecondColorHex) ? "#B91C1C" : settings.SecondColorHex,
            board.First.Score, board.Second.Score, Flash(ScoreSide.First), Flash(ScoreSide.Second),
            period, sport.Clock == SportClock.None ? null : ClockText(clockSeconds),
            shot is { } sc ? ((int)Math.Ceiling(sc)).ToString(System.Globalization.CultureInfo.InvariantCulture) : null,
            downLine, sport.HasTouchLamps,
            board.DisplaysLamp(ScoreSide.First, now, settings.LampHoldSeconds),
            board.DisplaysLamp(ScoreSide.Second, now, settings.LampHoldSeconds),
            (board.First.YellowCards, board.First.RedCards), (board.Second.YellowCards, board.Second.RedCards));
    }
}
