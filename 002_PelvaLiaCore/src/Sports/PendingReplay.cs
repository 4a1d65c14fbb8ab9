namespace PelvaLia.Core.Sports;

/// <summary>
/// A replay waiting to be played: the span from <see cref="Start"/> to
/// <see cref="End"/> and the side that scored.
/// </summary>
public sealed record PendingReplay(double? Start, double End, ScoreSide Side);
