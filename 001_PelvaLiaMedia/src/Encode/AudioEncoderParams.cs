using PelvaLia.Core.Settings;

namespace PelvaLia.Media.Encode;

/// <summary>Audio codec parameters for the separate-track file writer.</summary>
public sealed record AudioEncoderParams(
    SeparateAudioFormat Format,
    int SampleRate,
    int Channels,
    int BitRate,
    bool GlobalHeader = false);
