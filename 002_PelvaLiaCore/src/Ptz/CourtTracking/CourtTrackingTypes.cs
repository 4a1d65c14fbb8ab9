using PelvaLia.Core.Cameras;

namespace PelvaLia.Core.Ptz.CourtTracking;

/// <summary>A camera frame's pixels and the key that identifies it.</summary>
public readonly record struct CourtFrame(BgraFrame Pixels, long Key);

/// <summary>The session's side of the normalized status contract.</summary>
public sealed record CourtTrackingStatus
{
    /// <summary>
    /// A fresh status reports Searching until the session says otherwise.
    /// </summary>
    public PlayState State { get; init; } = PlayState.Searching;
    public double DetectionFps { get; init; }
    /// <summary>
    /// Defaults to an empty list, so readers need no null check.
    /// </summary>
    public IReadOnlyList<CourtDetection> Detections { get; init; } = [];
    public CourtRect? Crop { get; init; }
    public bool Paused { get; init; }
    /// <summary>Why detection is suppressed, else null.</summary>
    public string? Message { get; init; }
    public double LatencySeconds { get; init; }
}

/// <summary>Tunables for the court session.</summary>
public sealed record CourtSessionTuning
{
    /// <summary>Weight of the newest beat cost in the measured detection interval.</summary>
    public double IntervalSmoothing { get; init; } = 0.2;
    /// <summary>Divisor for the poll cadence.</summary>
    public double PollDivisor { get; init; } = 2.0;
    /// <summary>The charge for a stall, in spent passes.</summary>
    public double StallPasses { get; init; } = 3.0;
}
