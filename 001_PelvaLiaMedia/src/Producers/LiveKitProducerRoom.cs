/*
 * Connects to a LiveKit room with shared-key GCM end-to-end encryption and passes room events and
 * data messages on through its own events. It also moves video both ways. Video published by the
 * "pelvalia-host" participant is read on a background task, copied into tight BGRA buffers and
 * raised through ProgramFrameArrived. When the options ask for publishing, frames given to
 * OfferProgramFrame wait in a single pending slot until a dedicated thread rate-limits them,
 * downscales them and captures them into a published track. ConnectAsync has to run first, because
 * it stores the options the publisher thread reads and creates the source that OfferProgramFrame
 * checks.
 */
using System.Collections.Concurrent;
using System.Text;
using LiveKit.Proto;
using LiveKit.Rtc;
using PelvaLia.Core.Producers;
using PelvaLia.Media.Ndi;

namespace PelvaLia.Media.Producers;

/// <summary>The real <c>IProducerRoom</c> — LiveKit. This is what turns the remote
/// rig from a protocol sketch into a working path: host video down, program up,
/// E2EE throughout.</summary>
public sealed class LiveKitProducerRoom : IProducerRoom
{
    private readonly Room _room = new();
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Reader cancellation sources keyed by name. StartReading only ever uses the key "program" and
    /// stops every existing reader first, so at most one host video reader runs at a time.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _readers = new();
    /// <summary>
    /// Guards _pending and its two dimensions so that the publisher thread reads a matching frame,
    /// width and height together.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// An auto-reset event, so several offers made before the publisher waits again collapse into a
    /// single wake.
    /// </summary>
    private readonly AutoResetEvent _wake = new(false);

    private VideoSource? _source;
    private ProducerRoomOptions? _options;
    /// <summary>
    /// Single slot holding the latest offered frame. A newer offer replaces a frame the publisher
    /// has not taken yet, so the newest frame wins.
    /// </summary>
    private byte[]? _pending;
    private int _pendingWidth, _pendingHeight;
    private Thread? _publisher;
    /// <summary>
    /// The published source is created at 1280 by this height. Publish downscales taller frames
    /// before capture.
    /// </summary>
    private const int MaxHeight = 720;

    public event Action<string, string, byte[]>? DataReceived;
    public event Action<string>? ParticipantConnected;
    public event Action<string>? ParticipantDisconnected;
    public event Action<byte[], int, int>? ProgramFrameArrived;
    public event Action<string?>? Disconnected;

    public async Task ConnectAsync(string url, string token, ProducerRoomOptions options, CancellationToken ct)
    {
        _options = options;
        _room.DataReceived += (_, e) =>
        {
            var identity = e.Participant?.Identity;
            // Messages without a participant identity are dropped, and a missing topic is passed
            // on as an empty string.
            if (identity is not null) DataReceived?.Invoke(identity, e.Topic ?? "", e.Data.ToArray());
        };
        _room.ParticipantConnected += (_, p) => ParticipantConnected?.Invoke(p.Identity);
        _room.ParticipantDisconnected += (_, p) => ParticipantDisconnected?.Invoke(p.Identity);
        _room.TrackSubscribed += (_, e) =>
        {
            // Only video from the "pelvalia-host" identity is read. Other participants' tracks
            // are ignored.
            if (e.Participant.Identity != "pelvalia-host") return;
            if (e.Track is RemoteVideoTrack video) StartReading(video);
        };
        // Only an unsubscribed host video track stops the current reader.
        _room.TrackUnsubscribed += (_, e) =>
        {
            if (e.Participant.Identity == "pelvalia-host" && e.Track is RemoteVideoTrack) StopReading();
        };
        _room.Disconnected += (_, _) => Disconnected?.Invoke(null);

        // E2EE from the same media key the transport uses. Key exchange stays
        // with the studio; the server relays ciphertext and never sees it.
        var keyProvider = new KeyProviderOptions { SharedKey = Encoding.UTF8.GetBytes(options.MediaKey ?? "") };
        // AutoSubscribe lets TrackSubscribed fire for host tracks without an explicit subscribe
        // call. GCM uses the shared key built above, which SetMediaKey later replaces at index 0.
        var roomOptions = new RoomOptions
        {
            AutoSubscribe = true,
            AdaptiveStream = true,  // remote decodes only what the UI asks for
            E2EE = new E2EEOptions { KeyProviderOptions = keyProvider, EncryptionType = EncryptionType.Gcm },
        };

        await _room.ConnectAsync(url, token, roomOptions, ct).ConfigureAwait(false);

        // Publishing goes through LocalParticipant, so it can only start after the connect has
        // completed.
        if (options.PublishProgram)
            await StartPublishingAsync(options).ConfigureAwait(false);

        // Anyone already here.
        foreach (var remote in _room.RemoteParticipants.Values)
            foreach (var pub in remote.TrackPublications.Values)
                if (remote.Identity == "pelvalia-host" && pub.Track is RemoteVideoTrack video)
                    StartReading(video);
    }

    public Task DisconnectAsync()
    {
        // Cancelling _lifetime ends the publisher loop and, through the linked tokens, any running
        // reader.
        _lifetime.Cancel();
        return _room.DisconnectAsync();
    }

    public async Task SendAsync(byte[] data, string destinationIdentity)
    {
        var local = _room.LocalParticipant ?? throw new InvalidOperationException("Not connected.");
        // Each message goes reliably, on the topic "pelvalia.producer", to the one given identity
        // only.
        await local.PublishDataAsync(data, new DataPublishOptions
        {
            DestinationIdentities = [destinationIdentity],
            Topic = "pelvalia.producer",
            Reliable = true,
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// The null-conditional calls make this do nothing when the room has no E2EE manager or key
    /// provider.
    /// </summary>
    public void SetMediaKey(string key)
        => _room.E2EEManager?.KeyProvider?.SetSharedKey(Encoding.UTF8.GetBytes(key), 0);

    /// <summary>
    /// Returns a copied list, so callers are not affected by later joins or leaves.
    /// </summary>
    public IReadOnlyCollection<string> RemoteIdentities
        => _room.RemoteParticipants.Values.Select(p => p.Identity).ToList();

    // ---- Program out --------------------------------------------------

    private async Task StartPublishingAsync(ProducerRoomOptions options)
    {
        // _source is assigned before the thread starts. OfferProgramFrame ignores frames until it
        // is set.
        _source = new VideoSource(1280, MaxHeight);
        var track = LocalVideoTrack.Create("program", _source);
        _publisher = new Thread(Publish) { IsBackground = true, Name = "Remote Producer program" };
        _publisher.Start();

        // The bitrate option is in kbps, so for example 2500 becomes a 2,500,000 bps cap.
        await _room.LocalParticipant!.PublishTrackAsync(track, new TrackPublishOptions
        {
            Source = TrackSource.Camera,
            Simulcast = false,  // production, not preview — one good layer
            VideoEncoding = new VideoEncodingOptions { MaxBitrate = (uint)(options.BitrateKbps * 1000), MaxFramerate = (uint)options.Fps },
        }, _lifetime.Token).ConfigureAwait(false);
    }

    /// <summary>Called by the compositor sink with the program. Handed off; the
    /// publisher thread downscales and owns the actual capture cadence.</summary>
    public void OfferProgramFrame(byte[] bgra, int width, int height)
    {
        // Frames are dropped before publishing starts, or when PublishProgram was false.
        if (_source is null) return;
        lock (_gate) { _pending = bgra; _pendingWidth = width; _pendingHeight = height; }
        _wake.Set();
    }

    private void Publish()
    {
        // Frames per second becomes a minimum gap between captures. For example, Fps 30 gives
        // about 33.3 ms, a value of 0 or below clamps to 1 second, and missing options give 15
        // fps.
        var minInterval = TimeSpan.FromSeconds(1.0 / Math.Max(1, _options?.Fps ?? 15));
        var last = DateTime.MinValue;

        while (!_lifetime.IsCancellationRequested)
        {
            // The 500 ms timeout makes the loop recheck cancellation even when no frames arrive.
            _wake.WaitOne(500);
            byte[]? frame; int w, h;
            // The slot is cleared under the lock, so each offered frame is taken at most once.
            lock (_gate) { frame = _pending; w = _pendingWidth; h = _pendingHeight; _pending = null; }
            var source = _source;
            if (frame is null || source is null) continue;

            var now = DateTime.UtcNow;
            // A frame that arrives too soon is dropped rather than delayed, because the slot is
            // already empty.
            if (now - last < minInterval) continue;
            last = now;

            try
            {
                // Frames taller than 720 are resized to the dimensions NdiProgramSink.Scaled
                // derives for that limit, and w and h are updated to match.
                if (h > MaxHeight)
                {
                    var (dw, dh) = NdiProgramSink.Scaled(w, h, MaxHeight);
                    frame = NdiProgramSink.Downscale(frame, w, h, dw, dh);
                    (w, h) = (dw, dh);
                }
                // Captured with a zero timestamp and no rotation.
                source.CaptureFrame(new VideoFrame(w, h, VideoBufferType.Bgra, frame, null),
                    0L, LiveKit.Proto.VideoRotation._0);
            }
            catch { }
        }
    }

    // ---- Host feeds in ------------------------------------------------

    private void StartReading(RemoteVideoTrack track)
    {
        // A newly subscribed host track replaces whatever reader was running before.
        StopReading();
        // Linked to _lifetime, so Dispose and DisconnectAsync also end this reader.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _readers["program"] = cts;

        _ = Task.Run(async () =>
        {
            try
            {
                // The `using` disposes the stream when the loop ends or is cancelled.
                using var stream = new VideoStream(track, VideoBufferType.Bgra, 0);
                await foreach (var frameEvent in stream.WithCancellation(cts.Token).ConfigureAwait(false))
                {
                    var f = frameEvent.Frame;
                    // Frames with no area are skipped before any buffer is allocated.
                    if (f.Width <= 0 || f.Height <= 0) continue;

                    // The stream is asked for BGRA; copy at most one tight frame.
                    var bytes = new byte[f.Width * f.Height * 4];
                    ReadOnlySpan<byte> data = f.Data;
                    // Copies min(tight size, data length). For example, 1280x720 needs 3,686,400
                    // bytes. If the frame data is shorter, the rest of the array stays zero. Bytes
                    // beyond the tight size are not copied.
                    data[..Math.Min(bytes.Length, data.Length)].CopyTo(bytes);
                    // Each frame gets a new array, so handlers may keep the buffer.
                    ProgramFrameArrived?.Invoke(bytes, f.Width, f.Height);
                }
            }
            catch (OperationCanceledException) { }
        });
    }

    private void StopReading()
    {
        // Keys are snapshotted first so entries can be removed while iterating. Each source is
        // cancelled and then disposed.
        foreach (var key in _readers.Keys.ToList())
            if (_readers.TryRemove(key, out var cts)) { cts.Cancel(); cts.Dispose(); }
    }

    /// <summary>
    /// Order: cancel the lifetime, wake the publisher so it leaves its wait at once, stop readers,
    /// then dispose the source and the room.
    /// </summary>
    public void Dispose()
    {
        _lifetime.Cancel();
        _wake.Set();
        StopReading();
        _source?.Dispose();
        _room.Dispose();
    }
}
