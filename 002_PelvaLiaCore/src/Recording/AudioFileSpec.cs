using PelvaLia.Core.Settings;

namespace PelvaLia.Core.Recording;

/// <summary>
/// The on-disk description of a separate-audio file: its format, bit rate,
/// sample rate and channel count. A <see cref="WriterSpec"/> carries one of
/// these instead of four loose fields, so the four values always travel
/// together.
/// </summary>
public sealed record AudioFileSpec(
    SeparateAudioFormat Format,
    int BitRate,
    int SampleRate,
    int Channels);
