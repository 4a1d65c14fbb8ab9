namespace PelvaLia.Core.Vision.Speech;

/// <summary>VAD segmentation (ADR-010) and phantom-output thresholds (ADR-011).</summary>
public sealed class SpeechWindowSettings
{
    /// <summary>
    /// Every seconds value is turned into samples at this rate, so it must match the PCM being fed.
    /// </summary>
    public int SampleRate { get; set; } = 16000;

    /// <summary>How often the open voiced segment is re-decoded for interim (unsettled) text.</summary>
    public double ProcessIntervalSeconds { get; set; } = 0.3;

    /// <summary>Continuous silence that closes a segment.</summary>
    public double PauseSeconds { get; set; } = 0.7;

    /// <summary>A segment this long is closed and decoded even if speech continues (watchdog).</summary>
    public double MaxSegmentSeconds { get; set; } = 20.0;

    public double MinSpeechSeconds { get; set; } = 0.3;
    /// <summary>
    /// 0.4 s at 16000 Hz keeps 6400 samples before the onset.
    /// </summary>
    public double PreRollSeconds { get; set; } = 0.4;
    public double VadFrameSeconds { get; set; } = 0.03;

    /// <summary>Energy above the noise floor (dB) that counts as speech.</summary>
    public double VadMarginDb { get; set; } = 9.0;

    /// <summary>Noise-floor follower attack: adapts slowly to rising background so steady music
    /// doesn't hold the segment open for the 20 s watchdog. A falling floor snaps instantly.</summary>
    public double NoiseFloorRiseSeconds { get; set; } = 4.0;
    public double MinimumSpeechRms { get; set; } = 0.002;

    /// <summary>
    /// At or above 0.6 a decode is dropped outright; from 0.2 up only stock phrases are dropped.
    /// </summary>
    public double NoSpeechThreshold { get; set; } = 0.6;
    public double PhantomNoSpeechThreshold { get; set; } = 0.2;
    /// <summary>
    /// This many consecutive repeats of one token, or of an n-gram up to 4 tokens, rejects a
    /// decode.
    /// </summary>
    public int RepeatLimit { get; set; } = 5;
}
