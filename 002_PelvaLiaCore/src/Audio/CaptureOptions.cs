namespace PelvaLia.Core.Audio;

/// <summary>
/// How one capture session should be driven.
/// </summary>
public sealed record CaptureOptions(
    int SampleRate,
    int Channels,
    EchoCancellationOptions? EchoCancellation = null,
    bool Exclusive = false,
    int BufferMilliseconds = 20);
