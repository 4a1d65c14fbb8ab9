namespace PelvaLia.Core.Cameras;

/// <summary>
/// The cross-source FPS monitor's verdict for one tick, with the source it concerns
/// when there is one.
/// </summary>
public readonly record struct FpsMonitorDecision(
    FpsMonitorVerdict Verdict,
    Guid? Target = null);
