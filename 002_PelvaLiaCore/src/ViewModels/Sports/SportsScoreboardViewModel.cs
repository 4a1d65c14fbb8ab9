using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;
using PelvaLia.Core.Sports;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Sports;

/// <summary>One score row: who the side is, its short name, the digits and where they came from.</summary>
public sealed record ScoreSideRow(
    ScoreSide Side,
    string ShortName,
    int Score,
    IReadOnlyList<int> Increments,
    bool LampLit,
    string? SourceTag,
    bool Uncertain,
    string TakeAwayHelp);

/// <summary>
///     The operator-facing state of the sports scoreboard: the score sheet with manual score, period,
///     clock and hold-to-resume beside a live preview of the graphic, team names and colours, and the
///     corner presets (PRODUCT_SPECIFICATION.md 5.8, SPORTS_SCOREBOARD_SPECIFICATION.md 10).
///     Everything it does goes through the same graphics pipeline a supplier writes to, so a change
///     appears on preview but stays off air until a clean operator take.
/// </summary>
public sealed class SportsScoreboardViewModel
{
    /// <summary>
    /// The empty clock field shows this pattern as its placeholder.
    /// </summary>
    public const string ClockPlaceholder = "m:ss";

    private readonly Studio _studio;
    private readonly Func<ControlLevel> _level;

    public SportsScoreboardViewModel(Studio studio, Func<ControlLevel>? level = null)
    {
        _studio = studio;
        // With no level supplied, the screen behaves as the full level. The level is read again on
        // every Shows… property, so a change of level takes effect at the next read without
        // rebuilding this object.
        _level = level ?? (() => ControlLevel.Full);
    }

    private ScoreboardController Board => _studio.SportsScoreboard;
    private SportsScoreboardSettings Settings => _studio.SportsScoreboardSettings;
    /// <summary>
    /// Lamp, clock and shot clock readings all use this monotonic time, so each read is measured
    /// against the same kind of clock.
    /// </summary>
    private double Now => _studio.Clock.Monotonic.TotalSeconds;

    // ---- the styles and the sport ---------------------------------------------------------

    /// <summary>
    ///     The corner the scorebug sits in. A corner that collides with the lower third or a
    ///     sponsor lockup is switched off and flagged — the operator picks another rather than
    ///     this screen silently moving one (PRODUCT_SPECIFICATION.md 8.1).
    /// </summary>
    public IReadOnlyList<ScorebugCorner> Corners { get; } = Enum.GetValues<ScorebugCorner>();

    /// <summary>
    ///     The look the scorebug is drawn in. Changing it keeps every team, score, clock and
    ///     period the board holds.
    /// </summary>
    public IReadOnlyList<ScorebugStyle> Styles { get; } = Enum.GetValues<ScorebugStyle>();

    /// <summary>
    /// Definition and everything built on it are worked out again from this on each read, so a
    /// change of sport shows at once.
    /// </summary>
    public SportKind Sport => Settings.Sport;

    /// <summary>
    ///     What this sport tracks, and how far it counts — so the screen shows exactly the fields
    ///     that mean something for it (American football's down, distance, clock and shot clock;
    ///     a sport with no set count gets a free tally instead).
    /// </summary>
    public SportDefinition Definition => SportKindInfo.Definition(Sport);

    /// <summary>A label for the current period, formatted for the sport.</summary>
    public string PeriodName => $"{Definition.PeriodName} {Board.Board.Period}";

    /// <summary>
    ///     Whether the active sport shows a period. Sports with no periods hide the period
    ///     stepper rather than leaving it to mean nothing.
    /// </summary>
    public bool ShowsPeriod => Definition.HasPeriods;

    /// <summary>
    ///     Whether the active sport shows a clock. <see cref="SportClock.None"/> sports have no
    ///     readable time and lose the clock readout and start/stop the same way they lose the
    ///     period and shot clock.
    /// </summary>
    public bool ShowsClock => Definition.Clock != SportClock.None;

    /// <summary>Whether the active sport tracks a shot clock — shown only when it does, from the full level up.</summary>
    public bool ShowsShotClock => Definition.HasShotClock && _level() >= ControlLevel.Full;

    /// <summary>Whether the active sport tracks a down and distance — shown from the full level up.</summary>
    public bool ShowsDown => Definition.HasDownAndDistance && _level() >= ControlLevel.Full;

    /// <summary>
    ///     Whether the automatic time and score sources can be switched back on from this screen
    ///     (third-level control). At lower levels the screen still shows the readings and the
    ///     clock can always be corrected with the stepper.
    /// </summary>
    public bool ShowsResumeAutomatic => _level() >= ControlLevel.Full;

    /// <summary>
    ///     Whether the corner and style controls are shown. The scorebug is produced content
    ///     (PRODUCT_SPECIFICATION.md 8.1), so at the simplified level these are not offered.
    /// </summary>
    public bool ShowsCorner => _level() >= ControlLevel.Full;

    /// <summary>
    /// Follows the same level rule as ShowsCorner.
    /// </summary>
    public bool ShowsStyle => _level() >= ControlLevel.Full;

    /// <summary>
    /// Read from the controller rather than settings, so it reflects what the board currently
    /// shows.
    /// </summary>
    public bool ScorebugOn => Board.IsScorebugVisible;

    /// <summary>The corner the scorebug is drawn in.</summary>
    public ScorebugCorner Corner => Settings.Corner;

    public void SetScorebug(bool on)
    {
        // Goes through Commit like the settings edits, so the change is announced the same way.
        Commit(() => Board.SetScorebugFromPane(on));
    }

    public void SetCorner(ScorebugCorner corner)
    {
        Commit(() => Settings.Corner = corner);
    }

    /// <summary>The look the scorebug is drawn in.</summary>
    public ScorebugStyle Style => Settings.Style;

    public void SetStyle(ScorebugStyle style)
    {
        Commit(() =>
        {
            Settings.Style = style;
            // Going back to a built-in look drops any bound custom design, so the next open
            // picks the new look (PRODUCT_SPECIFICATION.md 8.1).
            Settings.CustomDesignID = null;
        });
    }

    /// <summary>
    /// Any side other than First reads the second name.
    /// </summary>
    private string Name(ScoreSide side) =>
        side == ScoreSide.First ? Settings.FirstShortName : Settings.SecondShortName;

    /// <summary>One score row for the display.</summary>
    public ScoreSideRow Row(ScoreSide side)
    {
        var score = Board.Board;
        var state = score.Side(side);
        var field = ScoreField.Score(side);
        // A source not listed here gets no tag (null) rather than a wrong one.
        var source = score.SourceOf(field) switch
        {
            GameEventSource.OperatorDesk => L10n.Get("YOU"),
            GameEventSource.Scorekeeper => L10n.Get("KEEPER"),
            GameEventSource.ScoringMachine => L10n.Get("MACHINE"),
            GameEventSource.BoardReader => L10n.Get("BOARD"),
            _ => null,
        };
        // The lamp is asked for only when the sport has touch lamps. Otherwise it stays off
        // without calling DisplaysLamp.
        return new ScoreSideRow(
            side,
            Name(side),
            state.Score,
            Definition.ScoreIncrements,
            Definition.HasTouchLamps && score.DisplaysLamp(side, Now, Settings.LampHoldSeconds),
            source,
            score.IsUncertain(field),
            L10n.Get("Take a point away"));
    }

    /// <summary>The source tag's tooltip.</summary>
    public string SourceHelp(ScoreSideRow row) =>
        row.Uncertain
            ? L10n.Get("The board reader was not sure of this reading — check it")
            : L10n.Get("Where this value came from");

    /// <summary>
    /// The count is handed to L10n.Get separately, so translations can place and pluralise it
    /// themselves.
    /// </summary>
    public string AddHelp(int points) => L10n.Get("Add %lld", points);

    /// <summary>Adds points by hand — a keeper's missed touch, or throwing the automation out.</summary>
    public void Add(ScoreSide side, int points) => Board.AdjustScore(side, points);

    /// <summary>
    ///     Takes one point back — the fast correction for a point scored against the wrong side.
    ///     Going the other way from <see cref="Add"/>, so the one gesture has the same meaning on
    ///     every sport and every surface taps "−1".
    /// </summary>
    public void TakeAway(ScoreSide side) => Board.AdjustScore(side, -1);

    /// <summary>
    ///     Renames a side. Names are display text, so they are trimmed, cut to a length the
    ///     graphic can carry whole and upper-cased; a name left empty becomes "HOME" or "AWAY",
    ///     because a side with no name cannot be told apart in any of the styles.
    /// </summary>
    public void Rename(ScoreSide side, string text)
    {
        var name = text.Trim();
        if (name.Length > 15)
        {
            // Trimmed first, then cut to 15 characters, so surrounding spaces never use up the
            // length. A 20-letter name keeps its first 15.
            name = name[..15];
        }

        name = name.ToUpperInvariant();
        // Checked after trimming, so a name of only spaces also falls back to the default.
        if (name.Length == 0)
        {
            name = side == ScoreSide.First ? "HOME" : "AWAY";
        }

        Commit(() =>
        {
            // Any side other than First writes the second name, matching Name.
            if (side == ScoreSide.First)
            {
                Settings.FirstShortName = name;
            }
            else
            {
                Settings.SecondShortName = name;
            }
        });
    }

    /// <summary>
    ///     A score the automation has taken, fields edited and a replay left running — what the
    ///     pill offers to review. Null once replayed or cleared.
    /// </summary>
    public PendingReplay? Pending => Board.PendingReplay;

    /// <summary>"Replay Home's Score" — who scored, in the vocabulary the rest of this screen uses.</summary>
    public string? ReplayScoreLabel =>
        Pending is { } pending ? L10n.Get("Replay %@'s Score", Name(pending.Side)) : null;

    /// <summary>The tooltip under it, in beginner language.</summary>
    public string ReplayScoreHelp =>
        L10n.Get("Plays the play that just scored, from Mark Start to the end of the scoring action");

    /// <summary>
    ///     Puts the play that just scored on air once. Consumes the pending replay; a no-op
    ///     when there is none, or when this sports surface has no replay controller wired.
    /// </summary>
    public Task ReplayScoreAsync()
    {
        // The pending replay is taken before the replay controller is checked, so with no
        // controller wired it is still cleared and the pill goes away.
        var pending = Board.TakePendingReplay();
        return pending is not null && _studio.SportsReplay is { } replay
            ? replay.ReplayScoreAsync(pending.Start, pending.End)
            : Task.CompletedTask;
    }

    /// <summary>Steps the period forward by hand.</summary>
    public void NextPeriod() => Board.AdjustPeriod(1);

    /// <summary>Steps the period back by hand.</summary>
    public void PreviousPeriod() => Board.AdjustPeriod(-1);

    // ---- the clock, by hand ---------------------------------------------------------------

    /// <summary>The running or stopped clock, or a dash when there is no time to show.</summary>
    public string ClockText => ScoreboardController.ClockText(Board.ClockSeconds(Now)) ?? "–:––";

    /// <summary>Whether the clock is counting. On the automatic source the automation owns it.</summary>
    public bool ClockRunning => Board.IsManualClockRunning || Board.Board.ClockRunning;

    /// <summary>"Start" or "Stop" — the button is what happens next.</summary>
    public string ClockToggleHelp =>
        ClockRunning ? L10n.Get("Stop the clock") : L10n.Get("Start the clock");

    /// <summary>Accepted forms, in beginner language.</summary>
    public string ClockFieldHelp =>
        L10n.Get("Type a time and press Return — 12:00, 45.3 or 1:05.3 for tenths. A running clock keeps running from it. With no time set, the clock counts up from zero.");

    /// <summary>
    ///     How far one stepper press moves the clock by the keyboard: a second, Shift for a
    ///     tenth, Option for ten seconds. The buttons themselves move a whole second.
    /// </summary>
    public static double StepFor(bool shift, bool alt) => shift ? 0.1 : alt ? 10 : 1;

    /// <summary>The tooltip under the stepper, naming the same keys out loud.</summary>
    public string StepperHelp =>
        L10n.Get("Add or take off a second — Shift for a tenth of a second, Option for ten seconds");

    /// <summary>
    ///     Moves the clock by the given number of seconds — a down button press subtracts. The
    ///     moved clock keeps running if it was running (SPORTS_SCOREBOARD_SPECIFICATION.md 6.1).
    /// </summary>
    public void NudgeClock(double delta) => Board.NudgeClock(delta);

    /// <summary>
    /// This toggles only the manual clock.
    /// </summary>
    public void ToggleClock() => Board.ToggleManualClock();

    /// <summary>
    ///     Sets the clock from a typed time. Returns false for a time the clock cannot hold, so
    ///     the caller can refuse the field instead of guessing at what was meant.
    /// </summary>
    public bool TrySetClock(string text)
    {
        // Trimmed before parsing, so stray spaces around "1:05.3" still parse. A failed parse
        // returns before the board is touched, so a refused field leaves the clock as it was.
        if (BoardParsing.Clock(text.Trim()) is not { } seconds)
        {
            return false;
        }

        // Keeps a running clock running from the typed time, as the field's tooltip promises.
        Board.SetClock(seconds, keepRunning: true);
        return true;
    }

    /// <summary>The shot clock readout, in whole seconds — basketball's 24, American football's 40.</summary>
    public string ShotClockText =>
        Board.ShotClockSeconds(Now) is { } seconds
            ? Math.Ceiling(seconds).ToString("0", System.Globalization.CultureInfo.InvariantCulture)
            : "––";

    /// <summary>
    /// Uses &lt;= 0 rather than == 0, so a reading that has run past zero still counts as at zero.
    /// Null means no shot clock is running, and that is never at zero.
    /// </summary>
    public bool ShotClockAtZero => Board.ShotClockSeconds(Now) is { } seconds && seconds <= 0;

    /// <summary>The full shot clock, from settings — 24 by default, 40 for American football.</summary>
    public double ShotFull => Settings.ShotClockFullSeconds;

    /// <summary>The short shot clock, from settings — 14 by default, 25 for American football.</summary>
    public double ShotShort => Settings.ShotClockShortSeconds;

    /// <summary>The full reset's button label — the sport's own length.</summary>
    public string ShotFullLabel => ShotFull.ToString("0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The short reset's button label — the sport's own length.</summary>
    public string ShotShortLabel => ShotShort.ToString("0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Restarts the shot clock from the full length, now.</summary>
    public void ResetShotClockFull() => Board.ResetShotClock(ShotFull);

    /// <summary>Restarts the shot clock from the short length, now.</summary>
    public void ResetShotClockShort() => Board.ResetShotClock(ShotShort);

    /// <summary>
    /// After clearing, the shot clock reading is null, so the readout shows a dash and
    /// ShotClockAtZero is false.
    /// </summary>
    public void ShotClockOff() => Board.ClearShotClock();

    // ---- down and distance ----------------------------------------------------------------

    /// <summary>The down the board reports, or null when it reports none.</summary>
    public int? Down => Board.Board.Down;

    /// <summary>
    /// Null means the board shows no distance, which is also what a blank entry in SetDistance
    /// stores.
    /// </summary>
    public string? Distance => Board.Board.Distance;

    public string? BallOn => Board.Board.BallOn;

    /// <summary>
    ///     Sets the down by hand. Clicking the down already shown clears it — the way back to
    ///     "no down", since a neutral zone, a kickoff or a turnover has nothing to show.
    /// </summary>
    public void SetDown(int down)
    {
        // A click on the down already shown sends null rather than the same number. This is the
        // only way from this screen back to no down.
        var clear = Board.Board.Down == down;
        Board.Apply(
            new ScoreValue.Int(clear ? null : down),
            ScoreField.Down,
            GameEventSource.OperatorDesk,
            false);
    }

    /// <summary>The tooltip under one down, in beginner language and the app's own units.</summary>
    public string DownHelp(int down) =>
        L10n.Get("Down %lld — click again to show no down", down);

    /// <summary>
    ///     Free text — "10", "Goal", "1st & 10" are all legitimate. An empty line is the same as
    ///     show nothing, which is what the text fields' placeholder says.
    /// </summary>
    public void SetDistance(string text) => Board.Apply(
        new ScoreValue.Text(string.IsNullOrWhiteSpace(text) ? null : text.Trim()),
        ScoreField.Distance,
        GameEventSource.OperatorDesk,
        false);

    /// <summary>
    /// An empty or blank entry is stored as null, meaning show nothing, the same rule as
    /// SetDistance.
    /// </summary>
    public void SetBallOn(string text) => Board.Apply(
        new ScoreValue.Text(string.IsNullOrWhiteSpace(text) ? null : text.Trim()),
        ScoreField.BallOn,
        GameEventSource.OperatorDesk,
        false);

    /// <summary>Hands every field back to its automatic source.</summary>
    public void ResumeAutomatic() => Board.ResumeAutomatic();

    /// <summary>"Resume AUTO" — say what it does, not the mode's name.</summary>
    public string ResumeHelp => L10n.Get("Hands every field back to the scoring machine, the board reader and the scorekeeper");

    /// <summary>"Panthers 24 – 17 Falcons · Quarter 3".</summary>
    public string Summary
    {
        get
        {
            var score = Board.Board;
            // Names come straight from settings, as Name does, so the summary and the rows always
            // agree. For example "PANTHERS 24 – 17 FALCONS".
            var text = $"{Settings.FirstShortName} {score.First.Score} – {score.Second.Score} {Settings.SecondShortName}";
            if (Definition.HasPeriods)
            {
                // Sports without periods leave the period out entirely rather than showing a bare
                // number.
                text += " · " + PeriodName;
            }

            // The separator is part of each localised phrase, so a translation can change the
            // punctuation too.
            return text + (ScorebugOn ? L10n.Get(" · scorebug on") : L10n.Get(" · scorebug off"));
        }
    }

    // ---- internals ------------------------------------------------------------------------

    private void Commit(Action change)
    {
        // The change runs before the notification, so whatever listens for it reads the new
        // settings.
        change();
        // Only settings edits (scorebug, corner, style, names) go through here. Score, clock,
        // period and down changes go to the board directly.
        _studio.SportsSettingsChanged();
    }
}
