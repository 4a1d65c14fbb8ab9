namespace PelvaLia.Core.Ptz.Brands;

/// <summary>
/// The camera state the app uses. Every knob is nullable, so a value the camera did not
/// report stays "not shown".
/// </summary>
public sealed record BirdDogState
{
    public string? HostName { get; init; }
    /// <summary>
    /// FirmwareMajor is recomputed from this on every read, so a copy made with a different
    /// Firmware never carries a stale major version.
    /// </summary>
    public string? Firmware { get; init; }
    public string? Hardware { get; init; }

    /// <summary>Current exposure mode.</summary>
    public string? ExposureMode { get; init; }

    public int? Iris { get; init; }
    public int? Gain { get; init; }
    public int? Shutter { get; init; }

    public bool? ExposureCompEnabled { get; init; }
    public int? ExposureCompLevel { get; init; }

    public string? WhiteBalanceMode { get; init; }
    public int? ColorTemperature { get; init; }
    public int? RedGain { get; init; }
    public int? BlueGain { get; init; }

    public int? Brightness { get; init; }
    public int? Contrast { get; init; }
    public int? Saturation { get; init; }
    public int? Sharpness { get; init; }

    /// <summary>
    /// FrameRate parses this on every read. Only null skips ParseFrameRate and yields F60, so any
    /// non-null string, even an unknown one, goes to the parser.
    /// </summary>
    public string? VideoFormat { get; init; }
    public bool? NdiAudioAnalog { get; init; }

    public bool? TallyModeOn { get; init; }

    public bool? OnboardTallyOn { get; init; }

    public bool? TallyRestWhite { get; init; }

    /// <summary>
    /// The firmware's major version, if <see cref="Firmware"/> is one.
    /// </summary>
    public int? FirmwareMajor => BirdDogCamera.FirmwareMajor(Firmware);

    /// <summary>
    /// The rate encoded in <see cref="VideoFormat"/>; 60 when no format is known.
    /// </summary>
    public BirdDogFrameRate FrameRate =>
        VideoFormat is not null ? BirdDogCamera.ParseFrameRate(VideoFormat) : BirdDogFrameRate.F60;
}
