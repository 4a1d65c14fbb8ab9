using FFmpeg.AutoGen;
using PelvaLia.Core.Recording;
using PelvaLia.Core.Settings;

namespace PelvaLia.Media.Encode;

/// <summary>FFmpeg encode-stage failure (unavailable codec, send/open error).</summary>
public sealed class FfmpegException(string message) : Exception(message);

/// <summary>
/// Codec context configuration from the resolved plan.
/// </summary>
public sealed record VideoEncoderParams(
    VideoCodec Codec,
    int Width,
    int Height,
    int FrameRate,
    RateControlPlan RateControl,
    int KeyframeIntervalFrames,
    bool Hdr = false,
    bool H264High = true,
    bool GlobalHeader = false,
    bool LowLatency = false,
    int ProResProfile = 3,
    int Timescale = 90000,
    bool HdrFramesConverted = false);
