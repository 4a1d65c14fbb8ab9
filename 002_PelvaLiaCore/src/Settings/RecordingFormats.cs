using PelvaLia.Core.Json;

namespace PelvaLia.Core.Settings;

/// <summary>The programme recording's frame size; the raw values are what the control API takes.</summary>
public enum ProgramRecordingResolution
{
    [SwiftRaw("1080p")] Hd1080,
    [SwiftRaw("2160p")] Uhd2160,
}

/// <summary>The codec a recording asks for; ProRes needs its pack (RecordingEncoderPlanning.Effective).</summary>
public enum RecordingCodec
{
    H264,
    Hevc,
    ProRes422,
    ProRes422HQ,
    ProRes4444,
    ProResProxy,
}

/// <summary>The file container; ProRes always lands in a .mov.</summary>
public enum RecordingContainer
{
    Mov,
    Mp4,
}

/// <summary>Consistent quality (constant-quality encode where the encoder can) or a fixed average bitrate.</summary>
public enum RecordingRateControl
{
    ConsistentQuality,
    FixedBitrate,
}

public static class RecordingCodecInfo
{
    /// <summary>The same test the encode plan uses.</summary>
    public static bool IsProRes(this RecordingCodec c) => Recording.EncodeQualityPolicy.IsProRes(c);

    /// <summary>The raw (settings file and control API) spelling.</summary>
    public static string Raw(this ProgramRecordingResolution r) => SwiftEnumRaw.Raw(r);
}
