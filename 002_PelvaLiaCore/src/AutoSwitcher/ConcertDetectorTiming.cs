/*
 * Converts the mic-channel enum to and from lowercase strings and readable labels, and defines
 * default values for the concert detector's timings and its user settings. The timings are an
 * immutable record with init-only defaults, while the settings are a mutable class.
 */
namespace PelvaLia.Core.AutoSwitcher;

public static class ConcertMicChannelInfo
{
    /// <summary>
    /// Any value other than Right or Both, including an undefined enum value, yields "left", so
    /// Parse(Raw(c)) returns c for the three named channels.
    /// </summary>
    public static string Raw(this ConcertMicChannel c) => c switch
    {
        ConcertMicChannel.Right => "right",
        ConcertMicChannel.Both => "both",
        _ => "left",
    };

    /// <summary>
    /// Matching is exact and case-sensitive: null, empty, "Right" or any other string falls back to
    /// Left.
    /// </summary>
    public static ConcertMicChannel Parse(string? raw) => raw switch
    {
        "right" => ConcertMicChannel.Right,
        "both" => ConcertMicChannel.Both,
        _ => ConcertMicChannel.Left,
    };

    /// <summary>
    /// Produces a label for each channel, with the same Left fallback as Raw.
    /// </summary>
    public static string DisplayName(this ConcertMicChannel c) => c switch
    {
        ConcertMicChannel.Right => "Right Channel",
        ConcertMicChannel.Both => "Both / Mono",
        _ => "Left Channel",
    };
}

/// <summary>
/// Callers override single values with an object initializer or a with-expression; the record
/// compares by value.
/// </summary>
public sealed record ConcertDetectorTimings
{
    public double EnergyHistorySeconds { get; init; } = 1.8346666666666667;
    public double MinimumHistorySeconds { get; init; } = 0.17066666666666666;
    public double VocalQuietSeconds { get; init; } = 0.29866666666666664;
    public double SilenceResetSeconds { get; init; } = 0.5973333333333333;
    public double BeatRefractorySeconds { get; init; } = 0.3;
    public double VocalOnsetCooldownSeconds { get; init; } = 1.5;
    public double VocalSilenceThreshold { get; init; } = 0.018;
    public double VocalOnsetThreshold { get; init; } = 0.045;
    public double MinimumEnergyRangeDb { get; init; } = 3.0;
    public int EnergyWindowBeats { get; init; } = 64;
    public double BassCornerHz { get; init; } = 100.0;
    public double VocalCornerHz { get; init; } = 300.0;
    public double MinimumBeatPeriodSeconds { get; init; } = 0.3;
    public double MaximumBeatPeriodSeconds { get; init; } = 1.5;
    /// <summary>
    /// As a const this is static and compile-time, so it takes no part in equality or
    /// with-expressions.
    /// </summary>
    public const double ReferenceBufferSeconds = 0.021333333333333333;
}

/// <summary>
/// Every property has a public setter and a default, so a fresh instance switches every 8 beats
/// with shots of 4 to 17 beats.
/// </summary>
public sealed class ConcertDetectorSettings
{
    public int BeatsPerSwitch { get; set; } = 8;
    public int MinShotBeats { get; set; } = 4;
    public int MaxShotBeats { get; set; } = 17;
    public bool VaryShotLength { get; set; } = true;
    public bool EnergyPacingEnabled { get; set; } = true;
    public double MidEnergyScale { get; set; } = 0.75;
    public double HighEnergyScale { get; set; } = 0.55;
    public int CutLeadFrames { get; set; } = 3;
    public double ProgramFrameRate { get; set; } = 30.0;
    public bool HoldThroughBuilds { get; set; } = true;
    public float BeatSensitivity { get; set; } = 0.5f;
    public bool VocalOnsetEnabled { get; set; } = true;
    /// <summary>
    /// Without an initializer this holds the enum's zero value.
    /// </summary>
    public ConcertMicChannel SoloMicChannel { get; set; }
    public bool PairBeats { get; set; } = true;
}
