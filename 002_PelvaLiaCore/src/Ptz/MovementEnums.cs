namespace PelvaLia.Core.Ptz;

/// <summary>When a camera movement runs: now, on the cut to this camera, or when fired on cue.</summary>
public enum MovementTiming
{
    Now,
    Armed,
    OnCue,
}

/// <summary>How push and pull actions drive a camera; the same values as <see cref="Settings.DigitalActionMode"/>.</summary>
public enum DigitalActionMode
{
    Auto,
    Motor,
    Digital,
}

public enum MovementOutcome
{
    Completed,
    Cancelled,
    Refused,
}

/// <summary>How a camera movement ended; a refusal carries the reason shown to the operator.</summary>
public sealed record MovementResult(MovementOutcome Outcome, string? Reason = null)
{
    public static MovementResult Completed { get; } = new(MovementOutcome.Completed);
    public static MovementResult Cancelled { get; } = new(MovementOutcome.Cancelled);
    public static MovementResult Refused(string? reason) => new(MovementOutcome.Refused, reason);

    public bool IsRefused => Outcome == MovementOutcome.Refused;
}

/// <summary>The AI tracking modes of a tracking camera; Upper and Lower body exist only over OSC.</summary>
public enum ObsbotTrackMode
{
    SinglePerson,
    MultiPerson,
    Normal,
    UpperBody,
    CloseUp,
    Animal,
    Group,
    Upper,
    Lower,
}

/// <summary>AI tracking speeds; each model supports its own subset.</summary>
public enum ObsbotTrackSpeed
{
    SuperLazy,
    Lazy,
    Slow,
    Standard,
    Fast,
    Crazy,
}
