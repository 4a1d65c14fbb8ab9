using System.Collections.Generic;

namespace PelvaLia.Core.Sports;

/// <summary>One side of a two-sided bout bug.</summary>
public sealed record BoutBugSide(string Name, string Club, string Seed, string Score);

/// <summary>One ticker entry: a position, a name, a value and whether that value is negative.</summary>
public sealed record TickerItem(string Position, string Name, string Value, bool Negative);

/// <summary>
/// One lane of a competitor strip: the lane number, the competitor, the team, the mark,
/// and an optional place.
/// </summary>
public sealed record LaneStripLine(int Lane, string Name, string Team, string Mark, int? Place);

/// <summary>One row of an event board.</summary>
/// <param name="Name">Who the row is about.</param>
/// <param name="Place">The standing.</param>
/// <param name="Number">A number worn.</param>
/// <param name="Detail">Club or team.</param>
/// <param name="Value">The result shown for the row.</param>
/// <param name="Note">An extra note for the row.</param>
/// <param name="Dimmed">Whether the row is drawn dimmed.</param>
public sealed record EventBoardRow(string Name, string Place = "", string Number = "", string Detail = "", string Value = "", string Note = "", bool Dimmed = false);

/// <summary>Everything a board graphic draws: a title, a subtitle, the rows, a footer and an optional cut line.</summary>
public sealed record BoardContent(string Title, string Subtitle, IReadOnlyList<EventBoardRow> Rows, string? Footer = null, int? CutAfter = null);

/// <summary>A competitor's status: its kind plus an optional detail.</summary>
public readonly record struct CompetitorStatus(CompetitorStatusKind Kind, string Detail = "")
{
    /// <summary>
    /// Only Out counts as no longer in; every other kind, whatever its Detail, counts as still in.
    /// </summary>
    public bool IsStillIn => Kind != CompetitorStatusKind.Out;
}

/// <summary>Tells which graphics fill the whole screen and which are lower thirds.</summary>
public static class SportsEventGraphicInfo
{
    /// <summary>
    /// This list and the one in IsLowerThird share no member, so no graphic is both. A graphic
    /// named in neither list returns false from both methods, so callers must handle a graphic that
    /// is neither full screen nor lower third.
    /// </summary>
    public static bool IsFullScreen(this SportsEventGraphic g) =>
        g is SportsEventGraphic.Standings or SportsEventGraphic.ResultsBoard
            or SportsEventGraphic.GolfLeaderboard or SportsEventGraphic.Bracket or SportsEventGraphic.PoolResults or SportsEventGraphic.TeamScores;

    /// <summary>
    /// Any graphic added here must stay out of the IsFullScreen list to keep the two sets apart.
    /// </summary>
    public static bool IsLowerThird(this SportsEventGraphic g) =>
        g is SportsEventGraphic.EventTitle or SportsEventGraphic.GolfHoleCard or SportsEventGraphic.CompetitorCard;
}
