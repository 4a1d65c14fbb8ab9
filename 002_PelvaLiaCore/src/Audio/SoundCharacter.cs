namespace PelvaLia.Core.Audio;

/// <summary>The single "Sound Character" control: one dial from natural to controlled that rewrites a profile's
/// outcome-level fields.</summary>
public static class SoundCharacter
{
    public const double Natural = 0.0;
    public const double Balanced = 0.5;
    public const double Controlled = 1.0;

    /// <summary>The words the screen shows for a position.</summary>
    public static string DisplayName(double v) => v switch
    {
        < 0.2 => "Natural",
        < 0.45 => "Mostly natural",
        <= 0.55 => "Balanced",
        < 0.8 => "Mostly controlled",
        _ => "Controlled",
    };

    /// <summary>Rewrites the outcome-level fields; leaves the rest untouched.</summary>
    public static DeviceAudioProfile Apply(double character, DeviceAudioProfile profile)
    {
        var p = profile;
        // Maps the 0–1 dial onto -1..+1, so Balanced changes nothing. Controlled turns a -20
        // threshold and 4:1 ratio into -28 and 6:1.
        double t = (character - 0.5) * 2;

        if (profile.CompressorThreshold is { } threshold)
            p = p with { CompressorThreshold = (float)Math.Clamp(threshold - t * 8, -60, 0) };
        if (profile.CompressorRatio is { } ratio)
            p = p with { CompressorRatio = (float)Math.Clamp(ratio + t * 2, 1, 20) };
        // t <= -0.9 means a character of 0.05 or below.
        if (t <= -0.9)
            p = p with { CompressorEnabled = false };   // a true compressor-off state is naturalness, not a tiny ratio
        // Max(t, 0) means only the controlled half raises pre-gain, by up to 3 dB.
        if (profile.LimiterPreGain is { } gain)
            p = p with { LimiterPreGain = (float)Math.Clamp(gain + Math.Max(t, 0) * 3, -12, 12) };

        return p;
    }
}
