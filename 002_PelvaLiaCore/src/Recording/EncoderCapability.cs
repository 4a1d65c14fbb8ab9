namespace PelvaLia.Core.Recording;

/// <summary>
/// An available video encoder's capability report at a given size ([[recording-pipeline]]);
/// knobs it doesn't support must not be set at all.
/// </summary>
public sealed record EncoderCapability(
    VideoCodec Codec,
    int Width,
    int Height,
    bool Available,
    bool SupportsConstantQuality,
    bool Supports10Bit,
    bool CanSetKeyframeInterval = true,
    bool SupportsProfile = true,
    bool SupportsDynamicBitrate = true,
    bool LowPower = false)
{
    /// <summary>
    /// Availability, 10-bit, keyframe and profile support are left out. Example: "HEVC 3840x2160 ·
    /// constant quality · rate caps".
    /// </summary>
    public string Summary =>
        $"{CodecName(Codec)} {Width}x{Height} · {(SupportsConstantQuality ? "constant quality" : "bitrate only")}" +
        $"{(SupportsDynamicBitrate ? " · rate caps" : "")}{(LowPower ? " · low power" : "")}";

    /// <summary>
    /// Every codec other than H.264 and HEVC is labelled ProRes.
    /// </summary>
    static string CodecName(VideoCodec c) => c switch
    {
        VideoCodec.H264 => "H.264",
        VideoCodec.Hevc => "HEVC",
        _ => "ProRes",
    };
}
