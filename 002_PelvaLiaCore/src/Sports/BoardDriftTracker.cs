using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Sports;

/// <summary>Turns each reading's displacement into a status that never flickers: once the border's
/// shift runs past the tolerance, every subsequent check must be off it too.</summary>
public sealed class BoardDriftTracker
{
    /// <summary>The status the operator is being shown.</summary>
    public BoardDriftStatus Published { get; private set; } = BoardDriftStatus.OnTarget;
    /// <summary>The latest check, published or not.</summary>
    public BoardDriftStatus Last { get; private set; } = BoardDriftStatus.OnTarget;

    private int _streak;

    /// <summary>Returns true when the status the operator sees changed.</summary>
    public bool Apply(
        (double Horizontal, double Vertical)? shift,
        SportsBoardReaderSettings settings)
    {
        var tolerance = TolerantJson.Clamp(
            settings.DriftTolerance,
            SportsBoardReaderSettings.DriftToleranceRange.Min,
            SportsBoardReaderSettings.DriftToleranceRange.Max);
        // No reading means the board is lost. Otherwise the shift's straight-line length is
        // tested: (3, 4) is 5 away, so it counts as moved only when the tolerance is below 5.
        BoardDriftStatus status = shift is not { } s
            ? BoardDriftStatus.Lost
            : Math.Sqrt(s.Horizontal * s.Horizontal + s.Vertical * s.Vertical) > tolerance
                ? BoardDriftStatus.Moved(s.Horizontal, s.Vertical)
                : BoardDriftStatus.OnTarget;

        Last = status;

        // A single on-target reading clears the streak and the published status at once, so only
        // going off target is debounced, never coming back.
        if (status.Kind == BoardDriftKind.OnTarget)
        {
            _streak = 0;
            Published = BoardDriftStatus.OnTarget;
            return false;
        }

        _streak++;
        // A DriftChecks of zero or below still needs one reading, so every off-target reading can
        // publish.
        if (_streak < Math.Max(1, settings.DriftChecks))
        {
            return false;
        }

        // This republishes only on leaving OnTarget or on switching between Lost and Moved. Moved
        // followed by Moved keeps the first offsets on show.
        bool changed = Published.Kind == BoardDriftKind.OnTarget ||
                       Published.Kind == BoardDriftKind.Lost != (status.Kind == BoardDriftKind.Lost);
        if (changed)
        {
            Published = status;
        }

        return changed;
    }

    /// <summary>Call when a board is (re)applied: the new setup is held to the standard from zero.</summary>
    public void Reset()
    {
        _streak = 0;
        Last = BoardDriftStatus.OnTarget;
        Published = BoardDriftStatus.OnTarget;
    }

    /// <summary>The one sentence that says whether the camera has been bumped. Gone means the
    /// scoreboard is off the stage, so it gets the alarming wording; a shift says what to do.</summary>
    public static string Message(BoardDriftStatus status) => status.Kind switch
    {
        BoardDriftKind.Lost => L10n.Get(
            "Scoreboard reader: the board is out of view — check the camera"),
        _ => L10n.Get("Scoreboard reader: the camera moved — the boxes are off the board"),
    };
}
