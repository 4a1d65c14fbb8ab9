namespace PelvaLia.Core.Sports;

/// <summary>A point-in-time scoring occurrence, stamped with the time it
/// happened. Tempo and pace are derived from these, so the score itself has to
/// know *when* it changed, not just what it now reads.
/// </summary>
/// <param name="Kind"><see cref="ScoreEventKind.Scored"/> or one of the lamp
/// events.</param>
/// <param name="Side">Whose event it is.</param>
/// <param name="At">The time it happened, in seconds.</param>
/// <param name="By">Points scored, for <see cref="ScoreEventKind.Scored"/>; 0 for a
/// lamp.</param>
public readonly record struct ScoreEvent(ScoreEventKind Kind, ScoreSide Side, double At, int By = 0);

/// <summary>How much a recorded fact may be trusted, for <see cref="Scoreboard"/>'s
/// source arbitration: an operator who has overridden the sensor is not
/// contradicted a moment later by the sensor.</summary>
public static class GameEventSourceInfo
{
    /// <summary>Strictest (3) by <see cref="GameEventSource.OperatorDesk"/>, laxest
    /// (0) by any source not listed. A reading is rejected when a fact already
    /// held is strictly stricter.</summary>
    public static int Trust(this GameEventSource s) => s switch
    {
        GameEventSource.OperatorDesk => 3,
        GameEventSource.Scorekeeper => 2,
        GameEventSource.ScoringMachine => 1,
        _ => 0,
    };
}
