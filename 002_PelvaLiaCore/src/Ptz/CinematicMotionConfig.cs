/*
 * Holds the settings for a cinematic move between two optional presets, and maps each completion
 * behaviour to and from a fixed text value.
 */
namespace PelvaLia.Core.Ptz;

/// <summary>
/// Cinematic motion configuration.
/// </summary>
public sealed record CinematicMotionConfig
{
    public bool Enabled { get; init; } = false;
    public Guid? StartPresetId { get; init; } = null;
    public Guid? EndPresetId { get; init; } = null;
    public double PreRollSeconds { get; init; } = 3.0;
    public double MotionDurationSeconds { get; init; } = 10.0;
    public CinematicCompletion CompletionBehavior { get; init; } = CinematicCompletion.LoopReverse;
    public double EaseDurationSeconds { get; init; } = 5.0;
}

/// <summary>
/// Extension methods mapping the CinematicCompletion enum to and from its raw string values.
/// </summary>
public static class CinematicCompletionInfo
{
    /// <summary>
    /// Any value other than LoopReverse or LoopRestart, including an undefined enum value, becomes
    /// "Switch Away".
    /// </summary>
    public static string RawValue(this CinematicCompletion c) => c switch
    {
        CinematicCompletion.LoopReverse => "Loop Reverse",
        CinematicCompletion.LoopRestart => "Loop Restart",
        _ => "Switch Away",
    };

    /// <summary>
    /// Matching is exact and case-sensitive, and any other string, including null, falls back to
    /// SwitchAway, so the three named values round-trip through RawValue.
    /// </summary>
    public static CinematicCompletion FromRawValue(string raw) => raw switch
    {
        "Loop Reverse" => CinematicCompletion.LoopReverse,
        "Loop Restart" => CinematicCompletion.LoopRestart,
        _ => CinematicCompletion.SwitchAway,
    };
}
