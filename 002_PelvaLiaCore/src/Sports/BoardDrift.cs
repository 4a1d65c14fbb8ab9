namespace PelvaLia.Core.Sports;

/// <summary>What checking a calibrated board found.</summary>
public enum BoardDriftKind
{
    /// <summary>
    /// Carries zero shifts, like Lost.
    /// </summary>
    OnTarget,

    /// <summary>The same board, in the same place, its boxes moved with it.</summary>
    Moved,

    /// <summary>Nothing to compare against — the board could not be read at all.</summary>
    Lost,
}

/// <param name="Kind">What was found.</param>
/// <param name="ShiftX">The boxes' measured move right, as a fraction of the
/// frame — meaningful only when <c>Kind</c> is <see cref="BoardDriftKind.Moved"/>.</param>
/// <param name="ShiftY">The measured move down.</param>
public readonly record struct BoardDriftStatus(
    BoardDriftKind Kind, double ShiftX = 0, double ShiftY = 0)
{
    /// <summary>
    /// Record struct equality compares the kind and both shifts, so only a status with zero shifts
    /// equals OnTarget.
    /// </summary>
    public static readonly BoardDriftStatus OnTarget = new(BoardDriftKind.OnTarget);
    public static readonly BoardDriftStatus Lost = new(BoardDriftKind.Lost);

    /// <summary>
    /// Shifts are frame fractions, positive to the right and downwards.
    /// </summary>
    public static BoardDriftStatus Moved(double dx, double dy) =>
        new(BoardDriftKind.Moved, dx, dy);
}
