namespace PelvaLia.Core.Sports;

using PelvaLia.Core.Localization;

/// <summary>The game's clock state.</summary>
public enum GameState
{
    Pregame,
    Live,
    Timeout,
    CommercialBreak,
    Halftime,
    Final,
}

/// <summary>Where a state change came from.</summary>
public enum GameEventSource
{
    /// <summary>The official clock's sync.</summary>
    Clock,
    /// <summary>An operator — confirmations of a proposed final run from here.</summary>
    OperatorDesk,
    /// <summary>A scorekeeper on a companion device.</summary>
    Scorekeeper,
    /// <summary>A fencing scoring machine (Cyrano) or its lamps.</summary>
    ScoringMachine,
    /// <summary>The board reader watching the venue scoreboard.</summary>
    BoardReader,
}

public static class GameStateInfo
{
    public static string DisplayName(this GameState s) => s switch
    {
        GameState.Pregame => L10n.Get("Pre-game"),
        GameState.Live => L10n.Get("Live"),
        GameState.Timeout => L10n.Get("Timeout"),
        GameState.CommercialBreak => L10n.Get("Break"),
        GameState.Halftime => L10n.Get("Halftime"),
        _ => L10n.Get("Final"),
    };
}

/// <summary>The transitions the schema allows.</summary>
public enum GameEventKind
{
    Start,
    Timeout,
    StartBreak,
    Resume,
    /// <summary>End of a period; the machine decides what comes next.</summary>
    PeriodEnded,
    /// <summary>Operator confirms a proposed final.</summary>
    ConfirmFinal,
    StartOvertime,
    /// <summary>Emergency path: operator only.</summary>
    Override,
}

/// <summary>
/// Side is read only for Timeout, and Target only for Override. Every other kind carries the
/// defaults.
/// </summary>
public readonly record struct GameEvent(
    GameEventKind Kind,
    GameSide Side = GameSide.First,
    GameState Target = GameState.Pregame)
{
    public static GameEvent Start => new(GameEventKind.Start);
    public static GameEvent TimeoutBy(GameSide side) => new(GameEventKind.Timeout, side);
    public static GameEvent StartBreak => new(GameEventKind.StartBreak);
    public static GameEvent Resume => new(GameEventKind.Resume);
    public static GameEvent PeriodEnded => new(GameEventKind.PeriodEnded);
    public static GameEvent ConfirmFinal => new(GameEventKind.ConfirmFinal);
    public static GameEvent StartOvertime => new(GameEventKind.StartOvertime);

    public static GameEvent Override(GameState target) =>
        new(GameEventKind.Override, Target: target);
}

/// <summary>
/// One game's state graph. Clock events are accepted as they come; confirming a final,
/// starting overtime and overrides are reserved for the operator.
/// </summary>
public sealed class GameStateMachine(SportDefinition definition)
{
    public SportDefinition Definition { get; } = definition;
    public GameState State { get; private set; } = GameState.Pregame;
    public int Period { get; private set; } = 1;
    public bool IsFinalProposed { get; private set; }
    public GameSide? LastTimeoutSide { get; private set; }
    public GameEventSource? LastSource { get; private set; }

    /// <summary>Whether the current period is past regulation.</summary>
    public bool IsOvertime => Period > Definition.RegulationPeriods;

    /// <summary>
    /// Applies <paramref name="e"/>; returns whether anything changed. Events that don't
    /// fit the state, and non-operator confirmations, are ignored.
    /// </summary>
    public bool Handle(GameEvent e, GameEventSource source)
    {
        // Override is handled before the transition table, so it can jump from any state to any
        // state, even Pregame. Period is left as it is.
        if (e.Kind == GameEventKind.Override)
        {
            if (source != GameEventSource.OperatorDesk) return false;
            State = e.Target;
            IsFinalProposed = false;
            LastSource = source;
            return true;
        }

        // A final can be confirmed, or overtime started, only by the operator and only while a
        // final is proposed. Anything else returns false before the table.
        if (e.Kind is GameEventKind.ConfirmFinal or GameEventKind.StartOvertime &&
            (source != GameEventSource.OperatorDesk || !IsFinalProposed))
            return false;

        var changed = false;
        // Pairs not listed fall through with changed still false, so an ignored event leaves
        // LastSource untouched.
        switch ((State, e.Kind))
        {
            case (GameState.Pregame, GameEventKind.Start):
                State = GameState.Live;
                changed = true;
                break;
            case (GameState.Live, GameEventKind.Timeout):
                State = GameState.Timeout;
                LastTimeoutSide = e.Side;
                changed = true;
                break;
            case (GameState.Live or GameState.Timeout, GameEventKind.StartBreak):
                State = GameState.CommercialBreak;
                changed = true;
                break;
            case (GameState.Timeout or GameState.CommercialBreak, GameEventKind.Resume):
                State = GameState.Live;
                changed = true;
                break;
            // Period advances here rather than when the half ended, so Halftime still shows the
            // period just played.
            case (GameState.Halftime, GameEventKind.Resume):
                State = GameState.Live;
                Period++;
                changed = true;
                break;
            case (GameState.Live, GameEventKind.PeriodEnded):
                changed =
                    EndPeriod();
                break;
            case (GameState.Live, GameEventKind.ConfirmFinal):
                State = GameState.Final;
                IsFinalProposed = false;
                changed = true;
                break;
            // The state stays Live while Period passes regulation, so IsOvertime turns true. With
            // 4 regulation periods, period 4 becomes 5.
            case (GameState.Live, GameEventKind.StartOvertime):
                IsFinalProposed = false;
                Period++;
                changed = true;
                break;
        }
        if (changed) LastSource = source;
        return changed;
    }

    /// <summary>One period just ended in Live. No state, period or flag changes on false.</summary>
    bool EndPeriod()
    {
        // While a proposal waits for the operator, repeated period ends change nothing.
        if (IsFinalProposed) return false;
        // This also holds in overtime, so the end of every overtime period proposes a final again.
        if (Period >= Definition.RegulationPeriods)
        {
            IsFinalProposed = true;
        }
        else
        {
            // Period does not advance here; Resume from Halftime does it. With halftime after
            // period 2: period 2 ends, Halftime, resume, then period 3.
            if (Definition.HalftimeAfterPeriod is { } h && Period == h)
                State = GameState.Halftime;
            else
                Period++;
        }
        return true;
    }
}
