namespace PelvaLia.Core.Audio;

/// <summary>The button's lifecycle.</summary>
public abstract record AutoSoundPhase
{
    public sealed record Idle : AutoSoundPhase;

    /// <summary>Collecting. The button shows how long is left.</summary>
    public sealed record Listening(double SecondsRemaining) : AutoSoundPhase;

    public sealed record Analysing : AutoSoundPhase;

    /// <summary>
    /// Apply and the before/after comparison only act while the phase is Finished.
    /// </summary>
    public sealed record Finished(AudioAnalysis Analysis, BroadcastRecommendation Recommendation) : AutoSoundPhase;

    public sealed record Failed(string Message) : AutoSoundPhase;
}
