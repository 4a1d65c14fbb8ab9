using System.Collections.Generic;

namespace PelvaLia.Core.Sports;

/// <summary>A Bout-Bug's sports-matchup payload: both sides, the venue, round, period, clock and each side's lamp.</summary>
public sealed record BoutBugContent(
    BoutBugSide Left,
    BoutBugSide Right,
    string Place,
    string Round,
    string Period,
    string Clock,
    bool LeftLamp,
    bool RightLamp);

/// <summary>One tournament-bracket line. <paramref name="IsEmpty"/> marks a vacant entrant.</summary>
public sealed record BracketLineContent(string Seed, string Name, string Score, bool Won, bool IsEmpty);

/// <summary>One head-to-head pairing's two entrants plus the operator's note. <paramref name="Live"/> marks the
/// pairing as currently live.</summary>
public sealed record BracketCellContent(BracketLineContent Top, BracketLineContent Bottom, string Note, bool Live);

/// <summary>A whole bracket render: a title, a subtitle and the round columns of pairings.</summary>
public sealed record BracketContent(
    string Title,
    string Subtitle,
    IReadOnlyList<IReadOnlyList<BracketCellContent>> Columns);
