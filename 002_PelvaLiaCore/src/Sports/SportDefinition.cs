namespace PelvaLia.Core.Sports;

/// <summary>
/// Everything a control app needs to know about a game that is not the score or the clock:
/// what the periods are called, how many there are, the halftime break, whether the clock
/// counts up or down.
/// </summary>
public sealed record SportDefinition(
    SportKind Sport,
    /// <summary>What the two sides are called: home and away, left and right, or lanes.</summary>
    SportSides Sides,
    /// <summary>What Periods is labelled, and what the tile on the chyron calls each one.</summary>
    string PeriodName,
    /// <summary>
    /// Regulation only.
    /// </summary>
    int RegulationPeriods,
    /// <summary>
    /// After which period the halftime break comes. Null for the sports with nothing between.
    /// </summary>
    int? HalftimeAfterPeriod,
    SportClock Clock,
    /// <summary>The plus buttons.</summary>
    IReadOnlyList<int> ScoreIncrements,
    /// <summary>Fencing has no periods to show; every other sport does.</summary>
    bool HasPeriods = true,
    /// <summary>American football is the one sport with downs and yards.</summary>
    bool HasDownAndDistance = false,
    /// <summary>Basketball's shot clock.</summary>
    bool HasShotClock = false,
    /// <summary>Fencing's lamps.</summary>
    bool HasTouchLamps = false,
    /// <summary>Soccer and fencing carry them.</summary>
    bool HasCards = false)
{
    /// <summary>
    /// The definition a control app starts with for a sport, before there is anything to load.
    /// </summary>
    public static SportDefinition Standard(SportKind sport)
    {
        // The period name is user-facing; the period itself is data.
        static string P(string s) => Localization.L10n.Get(s);
        // The positional order is sides, period name, regulation periods, halftime-after, clock,
        // score buttons. Football plays 4 quarters with halftime after the 2nd, and soccer plays 2
        // halves with halftime after the 1st. Fencing keeps a count of 3 even though its periods
        // are hidden. Any kind not listed, including one added to the enum later, falls to the
        // last arm: left and right sides, three counted-down rounds and a plus-one button.
        return sport switch
        {
            SportKind.Football => new(sport, SportSides.HomeAway, P("Quarter"), 4, 2, SportClock.CountsDown, [1, 2, 3, 6],
                HasDownAndDistance: true),
            SportKind.Basketball => new(sport, SportSides.HomeAway, P("Quarter"), 4, 2, SportClock.CountsDown, [1, 2, 3],
                HasShotClock: true),
            SportKind.Fencing => new(sport, SportSides.LeftRight, P("Period"), 3, null, SportClock.CountsDown, [1],
                HasPeriods: false, HasTouchLamps: true, HasCards: true),
            SportKind.Volleyball => new(sport, SportSides.HomeAway, P("Set"), 5, null, SportClock.None, [1],
                HasPeriods: true),
            SportKind.Soccer => new(sport, SportSides.HomeAway, P("Half"), 2, 1, SportClock.CountsUp, [1],
                HasCards: true),
            SportKind.Wrestling => new(sport, SportSides.LeftRight, P("Period"), 3, null, SportClock.CountsDown, [1, 2, 3, 4]),
            SportKind.IceHockey => new(sport, SportSides.HomeAway, P("Period"), 3, null, SportClock.CountsDown, [1]),
            SportKind.Swimming => new(sport, SportSides.Lanes, P("Heat"), 1, null, SportClock.CountsUp, None),
            // Baseball has no game clock.
            SportKind.Baseball => new(sport, SportSides.HomeAway, P("Inning"), 9, null, SportClock.None, [1]),
            SportKind.Softball => new(sport, SportSides.HomeAway, P("Inning"), 7, null, SportClock.None, [1]),
            SportKind.Lacrosse => new(sport, SportSides.HomeAway, P("Quarter"), 4, 2, SportClock.CountsDown, [1]),
            SportKind.Track => new(sport, SportSides.Lanes, P("Heat"), 1, null, SportClock.CountsUp, None),
            SportKind.Golf => new(sport, SportSides.Lanes, P("Round"), 4, null, SportClock.None, None),
            _ => new(sport, SportSides.LeftRight, P("Round"), 3, null, SportClock.CountsDown, [1]),
        };
    }

    /// <summary>
    /// One shared empty list for the sports with no plus buttons: swimming, track and golf. It has
    /// no elements, so sharing it carries no changes between definitions.
    /// </summary>
    static readonly int[] None = [];

    /// <summary>
    /// Built once, in the enum's underlying-value order.
    /// </summary>
    public static IReadOnlyList<SportKind> AllSports { get; } = Enum.GetValues<SportKind>();
}

public static class SportKindInfo
{
    /// <summary>Sport names are user-facing product names, translated; everything else is data.</summary>
    public static string DisplayName(this SportKind s)
    {
        // Other sports use the enum member's name as the translation key, so renaming a member
        // changes its lookup. Ice Hockey needs the space spelled out.
        var key = s == SportKind.IceHockey ? "Ice Hockey" : s.ToString();
        return Localization.L10n.Get(key);
    }

    /// <summary>An SF Symbol name for the sport.</summary>
    public static string Icon(this SportKind s) => s switch
    {
        SportKind.Football => "football",
        SportKind.Basketball => "basketball",
        SportKind.Fencing => "figure.fencing",
        SportKind.Volleyball => "volleyball",
        SportKind.Soccer => "soccerball",
        SportKind.Wrestling => "figure.wrestling",
        SportKind.IceHockey => "hockey.puck",
        SportKind.Swimming => "figure.pool.swim",
        SportKind.Baseball => "baseball",
        SportKind.Softball => "baseball",
        SportKind.Lacrosse => "figure.lacrosse",
        SportKind.Track => "figure.run",
        SportKind.Golf => "figure.golf",
        _ => "figure.boxing",
    };

    /// <summary>
    /// Each call builds a new definition, with period names translated at that moment. Score lists
    /// are fresh arrays, so two definitions of the same sport do not compare equal as records. The
    /// exception is when both hold the shared empty list.
    /// </summary>
    public static SportDefinition Definition(this SportKind s) => SportDefinition.Standard(s);
}
