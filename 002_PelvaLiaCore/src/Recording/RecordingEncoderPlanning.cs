using System;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.Recording;

/// <summary>
/// How an encoder is told to control quality and bitrate.
/// <para>
/// The states are mutually exclusive: an encoder is given one control, or neither (ProRes, which has no rate at all).
/// </para>
/// </summary>
public abstract record RateControlPlan
{
    /// <summary>Quality mode. <paramref name="Quality"/> is the clamped quality level.</summary>
    public sealed record ConstantQuality(double Quality) : RateControlPlan;

    /// <summary>Bitrate mode, targeting an average number of bits per second.</summary>
    public sealed record AverageBitrate(int BitsPerSecond) : RateControlPlan;

    /// <summary>No rate target — ProRes.</summary>
    public sealed record None : RateControlPlan;
}

/// <summary>
/// Everything an encoder's configure step needs, resolved once.
/// </summary>
public sealed record EncodePlan(
    VideoCodec Codec,
    RecordingCodec Source,
    RateControlPlan RateControl,
    int KeyframeIntervalFrames,
    bool H264HighProfile,
    bool Hdr,
    int Width,
    int Height,
    int FrameRate);

/// <summary>
/// How a recording's encode plan is chosen — codec, rate control, HDR and ProRes wrapper.
/// </summary>
public static class EncodeQualityPolicy
{
    /// <summary>
    /// This list must name the same three variants as the ProRes arm of the switch in Plan, or
    /// ProRes would get a rate target.
    /// </summary>
    public static bool IsProRes(RecordingCodec c) => c is RecordingCodec.ProRes422 or RecordingCodec.ProRes4444 or RecordingCodec.ProResProxy;

    /// <summary>
    /// Constant quality is used when it is requested, the codec is not ProRes and the encoder supports it.
    /// </summary>
    public static bool UsesConstantQuality(RecordingRateControl requested, bool isProRes, EncoderCapability cap)
        => requested == RecordingRateControl.ConsistentQuality && !isProRes && (cap?.SupportsConstantQuality ?? false);

    /// <summary>
    /// Default average bitrate: 8 Mb/s for up to 1920x1088 pixels, 35 Mb/s above.
    /// </summary>
    public static int DefaultAverageBitrate(int width, int height) => width * height <= 1920 * 1088 ? 8_000_000 : 35_000_000;

    /// <summary>
    /// The encode plan for a recording.
    /// </summary>
    public static EncodePlan Plan(RecordingRateControl requested, double qualityLevel, int averageBitrate, int frameRate,
        RecordingCodec codec, int width, int height, bool hdr, EncoderCapability cap)
    {
        bool proRes = IsProRes(codec);
        // Any codec that is neither ProRes nor HEVC falls through to H.264.
        var c = codec switch
        {
            RecordingCodec.ProRes422 or RecordingCodec.ProRes4444 or RecordingCodec.ProResProxy => VideoCodec.ProRes,
            RecordingCodec.Hevc => VideoCodec.Hevc,
            _ => VideoCodec.H264
        };

        // ProRes is tested first, so it never gets a rate target. Constant quality needs an
        // encoder that reports support for it, and a null capability never counts. In every other
        // case the plan falls back to the average bitrate.
        RateControlPlan rate =
            proRes ? new RateControlPlan.None() :
            !UsesConstantQuality(requested, proRes, cap) ? new RateControlPlan.AverageBitrate(averageBitrate) :
            new RateControlPlan.ConstantQuality(RecordingQualityRange.Clamp(qualityLevel));

        // Keyframe every 2 seconds.
        int keyInterval = proRes || !(cap?.CanSetKeyframeInterval ?? true) ? 0 : frameRate * 2;

        // A null capability is taken as able to set the keyframe interval and the profile, but not
        // as able to do constant quality. For example, at 30 fps with no capability the plan has a
        // 60-frame keyframe interval and H.264 High profile.
        return new EncodePlan(
            Codec: c,
            Source: codec,
            RateControl: rate,
            KeyframeIntervalFrames: keyInterval,
            H264HighProfile: c == VideoCodec.H264 && (cap?.SupportsProfile ?? true),
            Hdr: hdr,
            Width: width, Height: height,
            FrameRate: frameRate);
    }

    /// <summary>
    /// Resolves an effective codec: HDR always uses HEVC, and H.264 is replaced by HEVC at 3840 pixels wide and above.
    /// </summary>
    public static RecordingCodec EffectiveCodec(RecordingCodec chosen, bool hdr, int width)
    {
        // HDR is checked before width, so HDR switches H.264 to HEVC at any size. Without HDR,
        // H.264 at 3840 wide becomes HEVC, while H.264 at 2560 wide stays H.264.
        if (hdr) return RecordingCodec.Hevc;
        return chosen == RecordingCodec.H264 && width >= 3840 ? RecordingCodec.Hevc : chosen;
    }

    /// <summary>
    /// A preference's codec, reduced to one the encoder probe said this machine can run.
    /// <para>
    /// HEVC falls back to H.264 with a reason when no HEVC encoder is available. H.264 is never touched.
    /// </para>
    /// </summary>
    public static (RecordingCodec Codec, string Reason) ResolveAvailability(RecordingCodec wanted, Func<VideoCodec, bool> available)
        => wanted == RecordingCodec.Hevc && !available(VideoCodec.Hevc)
            ? (RecordingCodec.H264, "HEVC encoding is not available on this PC, so this recording uses H.264.")
            : (wanted, null);

    /// <summary>
    /// The codec to actually use. ProRes when locked is downgraded to H.264.
    /// </summary>
    public static RecordingCodec Effective(RecordingCodec chosen, bool proResUnlocked)
        => IsProRes(chosen) && !proResUnlocked ? RecordingCodec.H264 : chosen;

    /// <summary>ProRes is MOV-only, so a ProRes codec forces the container.</summary>
    public static RecordingContainer ResolveContainer(RecordingContainer chosen, RecordingCodec codec)
        => IsProRes(codec) ? RecordingContainer.Mov : chosen;

    /// <summary>
    /// Every container other than Mp4 gets the "mov" extension.
    /// </summary>
    public static string FileExtension(RecordingContainer c) => c == RecordingContainer.Mp4 ? "mp4" : "mov";

    /// <summary>The Program Recording output raster for a chosen resolution.</summary>
    public static (int Width, int Height) Dimensions(ProgramRecordingResolution r) =>
        r == ProgramRecordingResolution.Uhd2160 ? (3840, 2160) : (1920, 1080);
}
