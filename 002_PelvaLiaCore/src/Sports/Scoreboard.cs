namespace PelvaLia.Core.Sports;

/// <summary>A bout's state, as read from scoring equipment.
///
/// Deliberately a small in-memory snapshot with no persistence. It is not
/// thread-safe.
/// </summary>
public sealed class Scoreboard
{
    public ScoreSideState First { get; private set; } = new();
    public ScoreSideState Second { get; private set; } = new();

    /// <summary>Current round of the bout.</summary>
    public int Period { get; set; } = 1;
    public double? ClockSeconds { get; set; }
    public bool ClockRunning { get; set; }
    public double? ShotClockSeconds { get; set; }
    public int? Down { get; set; }
    public string? Distance { get; set; }
    public string? BallOn { get; set; }
    public ScoreSide? Possession { get; set; }

    /// <summary>Side state by lane, for callers switching on <see cref="ScoreSide"/>.</summary>
    public ScoreSideState Side(ScoreSide side) => side == ScoreSide.First ? First : Second;

    /// <summary>Who recorded the fact's value last (the authority a contradicting
    /// reading is judged against), or null if <paramref name="field"/> has never
    /// been written.</summary>
    public GameEventSource? SourceOf(ScoreField field) =>
        _sources.TryGetValue(field, out var source) ? source : null;

    /// <summary>Whether <paramref name="field"/>'s recorded value was last written
    /// as uncertain.</summary>
    public bool IsUncertain(ScoreField field) => _uncertain.Contains(field);

    /// <summary>Whether a fencer's hit may be placed in the video: the lamp is
    /// lit, or it went out within <paramref name="holdSeconds"/> of <paramref name="now"/>.</summary>
    public bool DisplaysLamp(ScoreSide side, double now, double holdSeconds)
    {
        var state = Side(side);
        if (state.LampOn)
        {
            return true;
        }

        // The window is strictly less than the hold. With the lamp off at 10.0 and a hold of 1.5,
        // it is shown until now reaches 11.5. A lamp never lit has no off time and is not shown.
        return state.LampOffAt is { } offAt && now - offAt < holdSeconds;
    }

    /// <summary>Records a reading for one field and returns the score and lamp
    /// events it implies, stamped <paramref name="now"/>. A reading whose value
    /// type does not match the field's kind is ignored. Lamps emit lit/off edges
    /// only.</summary>
    public List<ScoreEvent> Apply(
        ScoreValue value,
        ScoreField field,
        GameEventSource source,
        double now,
        bool uncertain = false)
    {
        var events = new List<ScoreEvent>();

        // A fact claimed by a strictly more trusted source outranks this reading,
        // whether they agree or not: a human who has overridden the sensor is not
        // then contradicted a moment later by the unchanged sensor still reporting
        // the old value.
        if (_sources.TryGetValue(field, out var held) && held.Trust() > source.Trust())
        {
            return events;
        }

        var fieldSide = field.Side;

        switch (field.Kind)
        {
            // A null Int fails this pattern and falls to the default branch, like a kind mismatch.
            // The same holds for cards and period.
            case ScoreFieldKind.Score when value is ScoreValue.Int score && score.Value is { } points:
                // Score, lamp, card and timeout fields must carry a side, or the nullable access
                // throws.
                var side = Side(fieldSide!.Value);
                var before = side.Score;
                side.Score = Math.Max(0, points);
                // The event compares the raw reading with the previous score, so a drop or
                // correction emits nothing. For example, 3 then 5 emits Scored By 2, while 5 then
                // 2 sets 2 silently.
                if (points > before)
                {
                    events.Add(new ScoreEvent(ScoreEventKind.Scored, fieldSide!.Value, now, points - before));
                }

                break;

            case ScoreFieldKind.Lamp when value is ScoreValue.Flag lamp:
                var lampedSide = Side(fieldSide!.Value);
                var wasOn = lampedSide.LampOn;
                lampedSide.LampOn = lamp.Value;
                if (wasOn && !lamp.Value)
                {
                    // Set only on the lit-to-off edge, so repeated off readings keep the original
                    // time and the display hold runs from when the lamp actually went out.
                    lampedSide.LampOffAt = now;
                }

                if (lamp.Value && !wasOn)
                {
                    events.Add(new ScoreEvent(ScoreEventKind.LampOn, fieldSide!.Value, now));
                }
                else if (wasOn && !lamp.Value)
                {
                    events.Add(new ScoreEvent(ScoreEventKind.LampOff, fieldSide!.Value, now));
                }

                break;

            case ScoreFieldKind.YellowCards when value is ScoreValue.Int n && n.Value is { } yellows:
                Side(fieldSide!.Value).YellowCards = Math.Max(0, yellows);
                break;
            case ScoreFieldKind.RedCards when value is ScoreValue.Int n && n.Value is { } reds:
                Side(fieldSide!.Value).RedCards = Math.Max(0, reds);
                break;
            case ScoreFieldKind.TimeoutsLeft when value is ScoreValue.Int n:
                Side(fieldSide!.Value).TimeoutsLeft = n.Value;
                break;

            case ScoreFieldKind.Period when value is ScoreValue.Int n && n.Value is { } round:
                Period = Math.Max(1, round);
                break;
            case ScoreFieldKind.Clock when value is ScoreValue.Seconds n:
                ClockSeconds = n.Value;
                break;
            case ScoreFieldKind.ClockRunning when value is ScoreValue.Flag n:
                ClockRunning = n.Value;
                break;
            case ScoreFieldKind.ShotClock when value is ScoreValue.Seconds n:
                ShotClockSeconds = n.Value;
                break;
            case ScoreFieldKind.Down when value is ScoreValue.Int n:
                // Clamped to 1..4, so 0 becomes 1 and 7 becomes 4. A null value clears the down.
                Down = n.Value is { } dn ? Math.Min(4, Math.Max(1, dn)) : null;
                break;
            case ScoreFieldKind.Distance when value is ScoreValue.Text n:
                Distance = n.Value;
                break;
            case ScoreFieldKind.BallOn when value is ScoreValue.Text n:
                BallOn = n.Value;
                break;
            case ScoreFieldKind.Possession when value is ScoreValue.Side n:
                Possession = n.Value;
                break;

            // A field and value of the wrong kind is a caller bug, not a reading
            // the device could have produced; ignore rather than throw, since this
            // is called once per frame with whatever a port emitted.
            default:
                return events;
        }

        // Authority is claimed only after a value is accepted. Mismatched readings return earlier
        // and never take over a field.
        _sources[field] = source;
        if (uncertain)
        {
            _uncertain.Add(field);
        }
        else
        {
            _uncertain.Remove(field);
        }

        return events;
    }

    /// <summary>Releases every recorded authority and uncertainty flag, so later
    /// readings from any source are accepted again. Values are kept.</summary>
    public void ResumeAutomatic()
    {
        _sources.Clear();
        _uncertain.Clear();
    }

    /// <summary>Back to no authority and no score.</summary>
    public void Reset()
    {
        // New instances replace the sides, so a caller still holding the old First or Second sees
        // the old values.
        First = new ScoreSideState();
        Second = new ScoreSideState();
        Period = 1;
        ClockSeconds = null;
        ClockRunning = false;
        ShotClockSeconds = null;
        Down = null;
        Distance = null;
        BallOn = null;
        Possession = null;
        _sources.Clear();
        _uncertain.Clear();
    }

    /// <summary>Records a parsed message, as if every field it carries had just
    /// been read. How <see cref="GameEventSource.ScoringMachine"/> fields enter
    /// the scoreboard.</summary>
    public List<ScoreEvent> Apply(CyranoMessage message, double now)
    {
        var events = new List<ScoreEvent>();

        // Only info messages carry scoreboard state; applying any other would
        // wipe the lamps and cards each time.
        if (message.Command != CyranoCommand.Info)
        {
            return events;
        }

        // Left feeds First and Right feeds Second.
        var sides = new (ScoreSide Side, CyranoFencer Fencer)[]
        {
            (ScoreSide.First, message.Left),
            (ScoreSide.Second, message.Right),
        };

        foreach (var (side, fencer) in sides)
        {
            // Each field goes through arbitration on its own, so an operator override on one field
            // does not block the machine's other fields.
            if (fencer.Score is { } score)
            {
                events.AddRange(Apply(
                    new ScoreValue.Int(score), ScoreField.Score(side), GameEventSource.ScoringMachine, now));
            }

            // Applied on every info message, so an off reading after a lit one produces the
            // LampOff edge.
            events.AddRange(Apply(
                new ScoreValue.Flag(fencer.LightOn), ScoreField.Lamp(side), GameEventSource.ScoringMachine, now));
            events.AddRange(Apply(
                new ScoreValue.Int(fencer.YellowCards), ScoreField.YellowCards(side), GameEventSource.ScoringMachine, now));
            events.AddRange(Apply(
                new ScoreValue.Int(fencer.RedCards), ScoreField.RedCards(side), GameEventSource.ScoringMachine, now));
        }

        if (message.StopwatchSeconds is { } stopwatch)
        {
            events.AddRange(Apply(new ScoreValue.Seconds(stopwatch), ScoreField.Clock, GameEventSource.ScoringMachine, now));
        }

        if (message.Round is { } round)
        {
            events.AddRange(Apply(new ScoreValue.Int(round), ScoreField.Period, GameEventSource.ScoringMachine, now));
        }

        if (message.State is { } state)
        {
            // Any state other than Fencing, including a pause, stops the clock.
            events.AddRange(Apply(
                new ScoreValue.Flag(state == CyranoState.Fencing),
                ScoreField.ClockRunning,
                GameEventSource.ScoringMachine,
                now));
        }

        return events;
    }

    // Who last set each field, and whether that value may be wrong. Kept apart
    // from the values themselves, so provenance outlives the read that set it.
    private readonly Dictionary<ScoreField, GameEventSource> _sources = [];
    private readonly HashSet<ScoreField> _uncertain = [];
}
