/*
 * Maps each AdaptiveAudioMode to a display name, a spoken explanation, a per-reading step limit
 * and a total drift limit, and AdaptiveAudio.Adjust reads the two limits to bound every move it
 * makes. In each method, any mode other than Off, Conservative or Normal falls through to the
 * Strong values.
 */
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.Audio;

/// How far Adaptive Audio is ever allowed to wander (spec 20 §22).
public static class AdaptiveAudioModeInfo
{
    /// <summary>
    /// An undefined enum value also shows as "Strong".
    /// </summary>
    public static string DisplayName(AdaptiveAudioMode m) => m switch
    {
        AdaptiveAudioMode.Off          => "Off",
        AdaptiveAudioMode.Conservative => "Conservative",
        AdaptiveAudioMode.Normal       => "Normal",
        _                              => "Strong",
    };

    /// <summary>
    /// The figures in this text repeat MaximumStepDb and MaximumDriftDb, so change them together.
    /// </summary>
    public static string Explanation(AdaptiveAudioMode m) => m switch
    {
        AdaptiveAudioMode.Off          => "Settings stay exactly where the analysis left them.",
        AdaptiveAudioMode.Conservative => "Half a decibel at a time, never more than 3 dB from " +
                                          "where it started.",
        AdaptiveAudioMode.Normal       => "A decibel at a time, never more than 6 dB from where " +
                                          "it started.",
        _                              => "Two decibels at a time, up to 10 dB. For a service " +
                                          "whose level is genuinely all over the place.",
    };

    /// The largest single change allowed, and the furthest it may have wandered in total.
    public static double MaximumStepDb(AdaptiveAudioMode m) => m switch
    {
        AdaptiveAudioMode.Off          => 0,
        AdaptiveAudioMode.Conservative => 0.5,
        AdaptiveAudioMode.Normal       => 1,
        _                              => 2,
    };

    /// <summary>
    /// Drift is measured from the baseline value. Under Normal, a baseline threshold of -20 dB
    /// stays within -26 to -14 dB, however many steps are taken.
    /// </summary>
    public static double MaximumDriftDb(AdaptiveAudioMode m) => m switch
    {
        AdaptiveAudioMode.Off          => 0,
        AdaptiveAudioMode.Conservative => 3,
        AdaptiveAudioMode.Normal       => 6,
        _                              => 10,
    };
}
