/*
 * Connects to a LiveKit room and turns its events into this class's events. ConnectAsync wires the
 * handlers, connects, optionally publishes a mono return-feed track, then surfaces participants
 * already present. Each subscribed track gets a background reader keyed "identity/kind", with a
 * cancellation source linked to the room lifetime. Video readers copy BGRA frames into
 * GuestVideoFrame objects stamped with a shared sequence number, and audio readers convert 16-bit
 * mono samples to floats. The return feed is filled by WriteReturnFeed through a tap registered on
 * ReturnFeedMixer. DisconnectAsync and Dispose cancel the lifetime token, which stops every
 * reader, and remove the tap.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using LiveKit.Proto;
using LiveKit.Rtc;
using PelvaLia.Core.Audio;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Guests;
using static PelvaLia.Media.Capture.HostClock;

namespace PelvaLia.Media.Guests;

public sealed class LiveKitGuestRoom : IGuestRoom
{
    // The rendered program goes OUT to guests without the guests
    // themselves — a guest listening back shouldn't hear itself twice.
    // The rate is the mixer's, so the source matches what actually arrives.
    public int ReturnFeedSampleRate { get; set; } = 48_000;

    private readonly Room _room = new();
    /// <summary>
    /// Keys are "identity/kind", for example "alice/KindVideo". Each source is linked to _lifetime.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _readers = new();
    private readonly CancellationTokenSource _lifetime = new();
    private AudioSource? _returnSource;
    /// <summary>
    /// Shared by every video reader and incremented with Interlocked because the readers run on
    /// separate tasks.
    /// </summary>
    private long _sequence;

    public event Action<GuestParticipantInfo>? ParticipantJoined;
    public event Action<string>? ParticipantLeft;
    public event Action<GuestParticipantInfo>? TracksChanged;
    public event Action<string, string>? MetadataChanged;
    public event Action<string, string>? NameChanged;
    public event Action<IReadOnlyList<string>>? Speaking;
    // What crosses the seam is only plain per-participant frames and
    // per-channel float PCM.
    public event Action<string, IVideoFrame>? FrameArrived;
    public event Action<string, float[][], int, int>? AudioArrived;
    public event Action<string>? Disconnected;

    /// <summary>The shared program mixer — null until the caller wires
    /// its own. When set, the guest return feed is tapped from it.</summary>
    public AudioMixer? ReturnFeedMixer { get; set; }
    /// <summary>Handed to the return feed tap (null until the host
    /// wires it).</summary>
    public PelvaLia.Core.Sports.ReturnFeedMix? ReturnFeedIfb { get; set; }

    public async Task ConnectAsync(string url, string token, bool publishReturnFeed, CancellationToken ct)
    {
        // Handlers are attached before connecting so events raised during and after the connection
        // are seen.
        _room.ParticipantConnected += (_, p) =>
            { if (p is RemoteParticipant rp) ParticipantJoined?.Invoke(Info(rp)); };
        _room.ParticipantDisconnected += (_, p) =>
        {
            // Stop with a bare identity cancels every reader whose key starts with that identity
            // plus "/".
            Stop(p.Identity);
            ParticipantLeft?.Invoke(p.Identity);
        };
        _room.TrackSubscribed += (_, e) =>
            { if (e.Participant is RemoteParticipant rp) OnSubscribed(rp, e.Track); };
        _room.TrackUnsubscribed += (_, e) =>
        {
            // Builds the same key as OnSubscribed, so only the reader for that track kind is
            // stopped.
            Stop(e.Participant.Identity + "/" + e.Track.Kind);
            if (e.Participant is RemoteParticipant rp) TracksChanged?.Invoke(Info(rp));
        };
        _room.ActiveSpeakersChanged += (_, e) =>
            Speaking?.Invoke(new System.Collections.ObjectModel.ReadOnlyCollection<string>(
                [.. e.Speakers.Select(s => s.Identity)]));
        _room.ParticipantMetadataChanged += (_, e) => MetadataChanged?.Invoke(e.Identity, e.Metadata);
        _room.ParticipantNameChanged += (_, e) => NameChanged?.Invoke(e.Identity, e.Name ?? "");
        _room.Disconnected += (_, _) => Disconnected?.Invoke(null!);

        await _room.ConnectAsync(url, token,
            new RoomOptions { AutoSubscribe = true, AdaptiveStream = true }, ct).ConfigureAwait(false);

        if (publishReturnFeed) await StartReturnFeedAsync().ConfigureAwait(false);

        // Participants already in the room when we join (AutoSubscribe
        // handles their publications) get surfaced too.
        foreach (var p in _room.RemoteParticipants.Values)
        {
            ParticipantJoined?.Invoke(Info(p));
            foreach (var pub in p.TrackPublications.Values)
                if (pub.Track is { } tr) OnSubscribed(p, tr);
        }
    }

    private static GuestParticipantInfo Info(RemoteParticipant p)
    {
        // Only publications with a subscribed track count toward the has-video and has-audio
        // flags.
        var tracks = p.TrackPublications.Values.Where(t => t.Track != null).ToList();
        return new GuestParticipantInfo(p.Identity, p.Name, p.Metadata,
            tracks.Any(t => t.Kind == TrackKind.KindVideo), tracks.Any(t => t.Kind == TrackKind.KindAudio));
    }

    private void OnSubscribed(RemoteParticipant participant, Track track)
    {
        var identity = participant.Identity;
        var key = identity + "/" + track.Kind;
        // Resubscribing the same kind cancels the previous reader first, so each key has at most
        // one reader.
        Stop(key);
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _readers[key] = cts;

        // Other track types get a key and a token but no reader.
        if (track is RemoteVideoTrack video)
            Task.Run(() => ReadVideoAsync(identity, video, cts.Token));
        else if (track is RemoteAudioTrack audio)
            Task.Run(() => ReadAudioAsync(identity, audio, cts.Token));

        TracksChanged?.Invoke(Info(participant));
    }

    private void Stop(string keyOrIdentity)
    {
        // Works on a snapshot of the keys, matching ordinally with a "/" separator, so identity
        // "ab" does not match "abc/KindAudio".
        foreach (var key in _readers.Keys
            .Where(k => k == keyOrIdentity || k.StartsWith(keyOrIdentity + "/", StringComparison.Ordinal))
            .ToList())
            if (_readers.TryRemove(key, out var cts)) { cts.Cancel(); cts.Dispose(); }
    }

    private async Task ReadVideoAsync(string identity, RemoteVideoTrack track, CancellationToken ct)
    {
        try
        {
            using var stream = new VideoStream(track, VideoBufferType.Bgra);
            await foreach (var ev in stream.WithCancellation(ct).ConfigureAwait(false))
            {
                var frame = ev.Frame;
                if (frame.Width <= 0 || frame.Height <= 0) continue;
                // A fresh array per frame at 4 bytes per pixel, for example 1280×720 gives
                // 3,686,400 bytes. If the source data is shorter, the tail stays zero; extra bytes
                // are dropped.
                var copy = new byte[frame.Width * frame.Height * 4];
                frame.Data.Slice(0, Math.Min(copy.Length, frame.Data.Length)).CopyTo(copy);
                FrameArrived?.Invoke(identity, new GuestVideoFrame(
                    copy, frame.Width, frame.Height, Now, Interlocked.Increment(ref _sequence)));
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task ReadAudioAsync(string identity, RemoteAudioTrack track, CancellationToken ct)
    {
        try
        {
            // Requests 48 kHz mono, so each frame's data holds one sample per tick.
            using var stream = new AudioStream(track, 48000, 1);
            await foreach (var ev in stream.WithCancellation(ct).ConfigureAwait(false))
            {
                var frame = ev.Frame;
                var spc = frame.SamplesPerChannel;
                var data = frame.Data; // interleaved Int16, 1 channel
                var mono = new float[spc];
                // Dividing by 32768 maps -32768..32767 to -1.0..about 0.99997. The loop is bounded
                // by both counts in case the data is shorter.
                for (var i = 0; i < spc && i < data.Length; i++) mono[i] = data[i] / 32768f;
                // One channel in → one channel out.
                AudioArrived?.Invoke(identity, [mono], spc, frame.SampleRate);
            }
        }
        catch (OperationCanceledException) { }
    }

    public async Task SendTallyAsync(string identity, bool onAir)
    {
        // Produces {"type":"tally","onAir":true} or false, delivered only to that identity.
        var payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(
            new Dictionary<string, object> { ["type"] = "tally", ["onAir"] = onAir }));
        await _room.LocalParticipant.PublishDataAsync(payload,
            new DataPublishOptions { DestinationIdentities = [identity] })
            .ConfigureAwait(false);
    }

    private async Task StartReturnFeedAsync()
    {
        // The mixer's rate wins; without a mixer, the current property value is kept.
        ReturnFeedSampleRate = ReturnFeedMixer?.SampleRate ?? ReturnFeedSampleRate;
        _returnSource = new AudioSource(ReturnFeedSampleRate, 1, 1000);
        var track = LocalAudioTrack.Create("program-without-guests", _returnSource);
        await _room.LocalParticipant.PublishTrackAsync(track,
            new TrackPublishOptions { Source = TrackSource.SourceMicrophone },
            _lifetime.Token).ConfigureAwait(false);
        // The tap is registered only after the track is published, and only when a mixer is set.
        ReturnFeedMixer?.AddReturnFeedTap(_tap = new GuestReturnFeedTap(this, ReturnFeedIfb));
    }

    public void WriteReturnFeed(short[] mono, int frames)
    {
        // Read once into a local; samples written before the feed starts are dropped.
        var source = _returnSource;
        if (source == null) return;
        source.CaptureFrameAsync(new AudioFrame(
            mono, ReturnFeedSampleRate, 1, frames));
    }

    private GuestReturnFeedTap? _tap;

    public async Task DisconnectAsync()
    {
        // Cancelling first stops every linked reader before the room disconnects.
        _lifetime.Cancel();
        if (_tap != null) ReturnFeedMixer?.RemoveReturnFeedTap(_tap);
        _tap = null;
        await _room.DisconnectAsync().ConfigureAwait(false);
    }

    public void Dispose()
    {
        _lifetime.Cancel();
        if (_tap != null) ReturnFeedMixer?.RemoveReturnFeedTap(_tap);
        // Stop removes and disposes each reader's linked source before _lifetime itself is
        // disposed below.
        foreach (var key in _readers.Keys.ToList()) Stop(key);
        _room.Dispose();
        _lifetime.Dispose();
    }
}
