namespace PelvaLia.Core.AutoSwitcher;

/// <summary>Last occupancy evaluation of a zone.</summary>
public sealed class StageZoneReading
{
    /// <summary>
    /// SameSignals treats null as equal only to null, so unknown to false counts as a change.
    /// </summary>
    public bool? IsOccupied { get; set; }
    public bool? IsFaceFrontal { get; set; }
    public bool? IsFaceRectPresent { get; set; }
    public bool? IsMotionPresent { get; set; }
    public DateTime CapturedAt { get; set; }

    /// <summary>
    /// Compares the four signal values only; <see cref="CapturedAt"/> is ignored.
    /// </summary>
    public bool SameSignals(StageZoneReading o) =>
        IsOccupied == o.IsOccupied && IsFaceFrontal == o.IsFaceFrontal &&
        IsFaceRectPresent == o.IsFaceRectPresent && IsMotionPresent == o.IsMotionPresent;
}
