// Stand-in for LiveKit.Rtc (the LiveKit client SDK: rooms, participants, tracks, media streams), which
// is not served here. A room service is not rebuilt: a Room can be made, wired and disposed, but
// ConnectAsync refuses, so no participant, track or frame ever arrives; sources made for publishing
// take frames and drop them, since nothing is published.
using LiveKit.Proto;

namespace LiveKit.Rtc;

public class RoomOptions
{
    public bool AutoSubscribe { get; set; } = true;
    public bool AdaptiveStream { get; set; }
    public E2EEOptions? E2EE { get; set; }
}

public class E2EEOptions
{
    public KeyProviderOptions KeyProviderOptions { get; set; } = new();
    public EncryptionType EncryptionType { get; set; } = EncryptionType.Gcm;
}

public class KeyProviderOptions
{
    public byte[]? SharedKey { get; set; }
}

public class KeyProvider
{
    private readonly Dictionary<int, byte[]> _keys = new();
    /// <summary>Keeps the shared key for a key index.</summary>
    public void SetSharedKey(byte[] key, int keyIndex) { lock (_keys) _keys[keyIndex] = key; }
}

public class E2EEManager
{
    public KeyProvider? KeyProvider { get; } = new();
}

public class DataPublishOptions
{
    public List<string> DestinationIdentities { get; set; } = [];
    public string? Topic { get; set; }
    public bool Reliable { get; set; } = true;
}

public class VideoEncodingOptions
{
    public uint MaxBitrate { get; set; }
    public uint MaxFramerate { get; set; }
}

public class TrackPublishOptions
{
    public TrackSource Source { get; set; }
    public bool Simulcast { get; set; } = true;
    public VideoEncodingOptions? VideoEncoding { get; set; }
}

public abstract class Participant
{
    public string Identity { get; protected init; } = "";
    public string Name { get; protected init; } = "";
    public string Metadata { get; protected init; } = "";
}

public class RemoteParticipant : Participant
{
    public IReadOnlyDictionary<string, RemoteTrackPublication> TrackPublications { get; } =
        new Dictionary<string, RemoteTrackPublication>();
}

public class LocalParticipant : Participant
{
    public Task PublishDataAsync(byte[] data, DataPublishOptions options) =>
        throw new InvalidOperationException("Not connected.");
    public Task PublishTrackAsync(LocalTrack track, TrackPublishOptions options, CancellationToken ct = default) =>
        throw new InvalidOperationException("Not connected.");
}

public abstract class Track
{
    public string Sid { get; protected init; } = "";
    public string Name { get; protected init; } = "";
    public TrackKind Kind { get; protected init; }
}

public abstract class RemoteTrack : Track { }
public sealed class RemoteVideoTrack : RemoteTrack { }
public sealed class RemoteAudioTrack : RemoteTrack { }

public abstract class LocalTrack : Track { }

public sealed class LocalAudioTrack : LocalTrack
{
    public AudioSource Source { get; }
    private LocalAudioTrack(string name, AudioSource source) { Name = name; Source = source; Kind = TrackKind.KindAudio; }
    public static LocalAudioTrack Create(string name, AudioSource source) => new(name, source);
}

public sealed class LocalVideoTrack : LocalTrack
{
    public VideoSource Source { get; }
    private LocalVideoTrack(string name, VideoSource source) { Name = name; Source = source; Kind = TrackKind.KindVideo; }
    public static LocalVideoTrack Create(string name, VideoSource source) => new(name, source);
}

public class TrackPublication
{
    public Track? Track { get; init; }
    public TrackKind Kind { get; init; }
}

public sealed class RemoteTrackPublication : TrackPublication { }

public sealed class TrackSubscribedEventArgs : EventArgs
{
    public required Track Track { get; init; }
    public required RemoteTrackPublication Publication { get; init; }
    public required Participant Participant { get; init; }
}

public sealed class ActiveSpeakersChangedEventArgs : EventArgs
{
    public IReadOnlyList<Participant> Speakers { get; init; } = [];
}

public sealed class DataReceivedEventArgs : EventArgs
{
    public ReadOnlyMemory<byte> Data { get; init; }
    public Participant? Participant { get; init; }
    public string? Topic { get; init; }
}

/// <summary>A LiveKit room. In this build no room service is reached: connecting refuses.</summary>
public sealed class Room : IDisposable
{
    private readonly Dictionary<string, RemoteParticipant> _remote = new();

    public event EventHandler<RemoteParticipant>? ParticipantConnected;
    public event EventHandler<RemoteParticipant>? ParticipantDisconnected;
    public event EventHandler<TrackSubscribedEventArgs>? TrackSubscribed;
    public event EventHandler<TrackSubscribedEventArgs>? TrackUnsubscribed;
    public event EventHandler<ActiveSpeakersChangedEventArgs>? ActiveSpeakersChanged;
    public event EventHandler<Participant>? ParticipantMetadataChanged;
    public event EventHandler<Participant>? ParticipantNameChanged;
    public event EventHandler<DataReceivedEventArgs>? DataReceived;
    public event EventHandler<DisconnectReason>? Disconnected;

    public IReadOnlyDictionary<string, RemoteParticipant> RemoteParticipants => _remote;
    public LocalParticipant? LocalParticipant { get; private set; }
    public E2EEManager? E2EEManager { get; private set; }
    public bool IsConnected { get; private set; }

    public Task ConnectAsync(string url, string token, RoomOptions options, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        throw new NotSupportedException(
            "The LiveKit client is a stand-in in this build (stubs/LiveKit); no room service can be reached.");
    }

    public Task DisconnectAsync()
    {
        var was = IsConnected;
        IsConnected = false;
        LocalParticipant = null;
        _remote.Clear();
        if (was) Disconnected?.Invoke(this, DisconnectReason.ClientInitiated);
        return Task.CompletedTask;
    }

    public void Dispose() => _ = DisconnectAsync();
}

/// <summary>Audio to publish; without a published track its frames are dropped.</summary>
public sealed class AudioSource : IDisposable
{
    public int SampleRate { get; }
    public int NumChannels { get; }
    public int QueueSizeMs { get; }
    public AudioSource(int sampleRate, int numChannels, int queueSizeMs = 1000)
    { SampleRate = sampleRate; NumChannels = numChannels; QueueSizeMs = queueSizeMs; }
    public Task CaptureFrameAsync(AudioFrame frame) => Task.CompletedTask;
    public void Dispose() { }
}

/// <summary>Video to publish; without a published track its frames are dropped.</summary>
public sealed class VideoSource : IDisposable
{
    public int Width { get; }
    public int Height { get; }
    public VideoSource(int width, int height) { Width = width; Height = height; }
    public void CaptureFrame(VideoFrame frame, long timestampUs, VideoRotation rotation) { }
    public void Dispose() { }
}

public sealed class AudioFrame
{
    private readonly short[] _data;
    public int SampleRate { get; }
    public int NumChannels { get; }
    public int SamplesPerChannel { get; }
    /// <summary>Interleaved 16-bit samples.</summary>
    public ReadOnlySpan<short> Data => _data;
    public AudioFrame(short[] data, int sampleRate, int numChannels, int samplesPerChannel)
    { _data = data; SampleRate = sampleRate; NumChannels = numChannels; SamplesPerChannel = samplesPerChannel; }
}

public sealed class VideoFrame
{
    private readonly byte[] _data;
    public int Width { get; }
    public int Height { get; }
    public VideoBufferType Type { get; }
    public ReadOnlySpan<byte> Data => _data;
    public VideoFrame(int width, int height, VideoBufferType type, byte[] data, Action? release = null)
    { Width = width; Height = height; Type = type; _data = data; }
}

public sealed class AudioFrameEvent
{
    public required AudioFrame Frame { get; init; }
}

public sealed class VideoFrameEvent
{
    public required VideoFrame Frame { get; init; }
    public long TimestampUs { get; init; }
}

/// <summary>Frames of a remote video track; a track only comes from a connected room, so none
/// arrive here and the stream ends when its reader cancels.</summary>
public sealed class VideoStream : IAsyncEnumerable<VideoFrameEvent>, IDisposable
{
    public Track Track { get; }
    public VideoBufferType Format { get; }
    public VideoStream(Track track, VideoBufferType format, int capacity = 0) { Track = track; Format = format; }
    public async IAsyncEnumerator<VideoFrameEvent> GetAsyncEnumerator(CancellationToken ct = default)
    {
        await Task.Delay(Timeout.Infinite, ct).ConfigureAwait(false);
        yield break;
    }
    public void Dispose() { }
}

/// <summary>PCM of a remote audio track; none arrive here (see <see cref="VideoStream"/>).</summary>
public sealed class AudioStream : IAsyncEnumerable<AudioFrameEvent>, IDisposable
{
    public Track Track { get; }
    public int SampleRate { get; }
    public int NumChannels { get; }
    public AudioStream(Track track, int sampleRate, int numChannels) { Track = track; SampleRate = sampleRate; NumChannels = numChannels; }
    public async IAsyncEnumerator<AudioFrameEvent> GetAsyncEnumerator(CancellationToken ct = default)
    {
        await Task.Delay(Timeout.Infinite, ct).ConfigureAwait(false);
        yield break;
    }
    public void Dispose() { }
}
