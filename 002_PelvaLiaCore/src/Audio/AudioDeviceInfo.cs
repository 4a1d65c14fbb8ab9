namespace PelvaLia.Core.Audio;

/// <summary>An audio input device as seen by the capture layer.</summary>
public sealed record AudioDeviceInfo(
    string Id,
    string Name,
    int Channels = 2,
    int SampleRate = 48000,
    bool IsInternalMic = false,
    bool IsAlive = true);
