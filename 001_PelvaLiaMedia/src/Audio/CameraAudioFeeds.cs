using PelvaLia.Core.Audio;
using PelvaLia.Core.Cameras;
using PelvaLia.Media.Capture;
using AudioSourceKind = PelvaLia.Core.Audio.SourceKind;
using CameraSourceKind = PelvaLia.Core.Cameras.SourceKind;

namespace PelvaLia.Media.Audio;

/// <summary>
/// Camera-embedded audio (NDI, companion and local cameras) into the <see cref="AudioMixer"/>:
/// one <see cref="SourceIngest"/> per camera, keyed like the mixer's camera rows (the uppercase,
/// hyphenated source id), created on the camera's first audio and removed by
/// <see cref="Release"/>. Every buffer is also handed to <see cref="RecordTap"/>.
/// </summary>
public sealed class CameraAudioFeeds : ICameraAudioSink, IDisposable
{
    private readonly AudioMixer _mixer;
    private readonly Func<bool> _isRunning;
    private readonly Action<Action> _dispatch;
    private readonly Action<Guid, MixerSource> _applyLevel;
    private readonly object _gate = new();
    private readonly Dictionary<Guid, SourceIngest> _feeds = new();
    private readonly Dictionary<Guid, Action<SourceAudioBuffer>> _watched = new();
    private WindowsVideoSourceProvider? _provider;

    /// <summary>The recorder's copy of each camera buffer: id, planar samples, frames, rate.</summary>
    public Action<Guid, float[][], int, int>? RecordTap { get; set; }

    /// <param name="isRunning">Whether the audio engine runs; buffers are dropped while it does not.</param>
    /// <param name="dispatch">Posts work to the studio's thread, where saved levels are applied.</param>
    /// <param name="applyLevel">Applies the saved volume and mute of a camera to its new mixer source.</param>
    public CameraAudioFeeds(AudioMixer mixer, Func<bool> isRunning, Action<Action> dispatch,
        Action<Guid, MixerSource> applyLevel)
    {
        _mixer = mixer;
        _isRunning = isRunning;
        _dispatch = dispatch;
        _applyLevel = applyLevel;
    }

    public static string Key(Guid sourceId) => sourceId.ToString("D").ToUpperInvariant();

    /// <summary>Follows the provider's sources: each started source's audio is fed in, and a stopped
    /// source's feed is released.</summary>
    public void Watch(WindowsVideoSourceProvider provider)
    {
        _provider = provider;
        provider.SourceStarted += Attach;
        provider.SourceStopped += Detach;
        foreach (var source in provider.ActiveSources) Attach(source);
    }

    private void Attach(IVideoSource source)
    {
        var id = source.Id;
        var kind = KindOf(source.Kind);
        Action<SourceAudioBuffer> handler = b => Write(id, kind, b.Channels,
            b.Channels.Length > 0 ? b.Channels[0].Length : 0, b.SampleRate);
        lock (_gate)
        {
            if (_watched.ContainsKey(id)) return;
            _watched[id] = handler;
        }
        source.AudioArrived += handler;
    }

    private void Detach(IVideoSource source)
    {
        Action<SourceAudioBuffer>? handler;
        lock (_gate) _watched.Remove(source.Id, out handler);
        if (handler is not null) source.AudioArrived -= handler;
        Release(source.Id);
    }

    private static AudioSourceKind KindOf(CameraSourceKind kind) => kind switch
    {
        CameraSourceKind.Ndi => AudioSourceKind.NdiCamera,
        CameraSourceKind.Companion => AudioSourceKind.CompanionCamera,
        _ => AudioSourceKind.LocalCamera,
    };

    public void Write(Guid sourceId, AudioSourceKind kind, float[][] planar, int frames, int sampleRate)
    {
        if (frames <= 0 || planar.Length == 0) return;
        RecordTap?.Invoke(sourceId, planar, frames, sampleRate);
        if (!_isRunning()) return;
        SourceIngest ingest;
        bool created = false;
        MixerSource? added = null;
        lock (_gate)
        {
            if (!_feeds.TryGetValue(sourceId, out var found))
            {
                added = _mixer.AddSource(Key(sourceId), kind);
                _feeds[sourceId] = found = new SourceIngest(added, _mixer.SampleRate, _isRunning);
                created = true;
            }
            ingest = found;
        }
        // A new source gets the camera's saved level on the studio's thread.
        if (created) _dispatch(() => _applyLevel(sourceId, added!));
        ingest.Write(planar, frames, sampleRate);
    }

    public void Release(Guid sourceId)
    {
        lock (_gate)
        {
            if (_feeds.Remove(sourceId)) _mixer.RemoveSource(Key(sourceId));
        }
    }

    public void Dispose()
    {
        if (_provider is { } provider)
        {
            provider.SourceStarted -= Attach;
            provider.SourceStopped -= Detach;
            foreach (var source in provider.ActiveSources) Detach(source);
        }
        lock (_gate)
        {
            foreach (var id in _feeds.Keys) _mixer.RemoveSource(Key(id));
            _feeds.Clear();
        }
    }
}
