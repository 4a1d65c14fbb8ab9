/*
 * Enumerates input and output devices and raises DevicesChanged with a change kind and a string.
 * The file-sink factory reports whether it supports a format, separately from opening a sink.
 */
using System.Threading.Channels;

namespace PelvaLia.Core.Audio;

public enum DeviceChangeKind
{
    Added,
    Removed,
    StateChanged,
    DefaultChanged,
    PropertyChanged,
}

public interface IAudioDeviceEnumerator : IDisposable
{
    IReadOnlyList<AudioDeviceInfo> InputDevices();
    IReadOnlyList<AudioDeviceInfo> OutputDevices();
    event Action<DeviceChangeKind, string>? DevicesChanged;
    bool IsInternalMicrophone(string deviceId);
}

public interface IAudioFileSinkFactory
{
    bool Supports(string format);
    IAudioFileSink Open(string path, string format, int sampleRate, int channels, int bitrateKbps);
}
