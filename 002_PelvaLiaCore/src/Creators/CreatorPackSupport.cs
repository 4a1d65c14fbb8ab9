namespace PelvaLia.Core.Creators;

/// <summary>The slate the operator raised by hand from a pack action.</summary>
public enum CinematicSlateMode
{
    Off,
    Preview,
}

/// <summary>What marking a take did.</summary>
public enum TeleprompterTakeResult
{
    Marked,
    /// <summary>This take was already marked.</summary>
    Duplicate,
    /// <summary>Nothing is rolling to mark.</summary>
    NotRolling,
}

/// <summary>Live adjustments to the teleprompter's pace, on top of its set speed.</summary>
public sealed class TeleprompterOptions
{
    /// <summary>The pace change as a fraction of the set speed: 0.1 is 10% faster, -0.1 slower.</summary>
    public double SpeedOffset { get; set; }
}
