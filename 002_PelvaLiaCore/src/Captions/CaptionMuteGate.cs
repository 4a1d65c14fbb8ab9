namespace PelvaLia.Core.Captions;

/// <summary>
/// Whether the audio bound to the captions should keep flowing into the recognizer:
/// only while the master volume is above the audible threshold.
/// </summary>
public static class CaptionMuteGate
{
    public const float AudibleThreshold = 0.0001f;

    /// <summary>
    /// A volume at or below the threshold, or NaN, stops the feed.
    /// </summary>
    public static bool ShouldFeedRecognizer(double masterVolume) => Math.Min(1, masterVolume) > AudibleThreshold;
}
