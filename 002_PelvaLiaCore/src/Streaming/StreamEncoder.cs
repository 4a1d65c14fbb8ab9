namespace PelvaLia.Core.Streaming;

/// <summary>One encoded video access unit in Annex B framing, with its keyframe flag and timestamps.</summary>
public sealed record EncodedVideo(
    byte[] AnnexB,
    bool Keyframe,
    double PtsSeconds,
    double DtsSeconds);

/// <summary>One raw AAC access unit with its presentation timestamp.</summary>
public sealed record EncodedAudio(byte[] RawAac, double PtsSeconds);

/// <summary>Codec parameters shared by encoder and muxer.</summary>
public sealed record StreamEncoderConfig(
    int Width,
    int Height,
    int Fps,
    int VideoBitrate,
    int AudioBitrate,
    int SampleRate = 48_000,
    int Channels = 2,
    double KeyframeIntervalSeconds = 2.0);
