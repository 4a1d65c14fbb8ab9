using PelvaLia.Core.Audio;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Recording;
using PelvaLia.Core.Sports;
using PelvaLia.Media.Capture;
using PelvaLia.Media.Compositor;
using PelvaLia.Media.Encode;
using FFmpeg.AutoGen;

namespace PelvaLia.Media.Sports;

// Keeps the last N seconds of the composited program output and of each camera for instant
// replay. Frames are encoded on a background thread. Nothing here touches the composite path
// beyond one reference-counted frame and a wake of the worker, so the show never stalls to
// produce a replay.
/// <summary>
/// Keeps program and per-camera replay packets in memory and writes instant clips on demand.
/// </summary>
public sealed partial class ProgramReplayBuffer : IReplayBuffer, IProgramFrameSink, IIsoAudioSink, IDisposable {
    private readonly ProgramCompositor _compositor;
    private readonly Func<double> _fps;
    /// <summary>
    /// Every audio-inclusion set starts empty; Update replaces this configuration before any
    /// capture begins.
    /// </summary>
    private readonly ReplayBufferCore<Packet> _core = new(new ReplayBufferConfig(0, 1, 0, new HashSet<string>()));
    private readonly object _gate = new();
    /// <summary>
    /// Held for a whole Arm or Disarm, so they run one at a time. The worker never takes it, so
    /// Disarm may join the worker while holding it.
    /// </summary>
    private readonly object _armGate = new();
    private readonly AutoResetEvent _wake = new(false);
    private readonly Dictionary<Guid, Feed> _feeds = [];
    /// <summary>
    /// Holds at most one program frame, with a reference this class must release.
    /// </summary>
    private ProgramFrame? _pending;
    private Thread? _worker;
    private volatile bool _stop;
    private bool _armed;

    /// <summary>
    /// Creates a program replay buffer.
    /// </summary>
    /// <param name="compositor">Program output producing finished frames.</param>
    /// <param name="fps">Supplies the replay frame rate.</param>
    public ProgramReplayBuffer(ProgramCompositor compositor, Func<double> fps) {
        _compositor = compositor;
        _fps = fps;
    }

    /// <summary>
    /// Whether the program is actively capturing into the replay buffer.
    /// </summary>
    public bool IsArmed => _armed;
    /// <summary>
    /// Fires when replay capture is armed or disarmed.
    /// </summary>
    public event Action<bool>? ArmedChanged;

    /// <summary>
    /// Reports each source's current replay contents and duration.
    /// </summary>
    /// <returns>Current replay status indexed by source.</returns>
    public IReadOnlyDictionary<Guid, ReplayCameraStatus> Status() => _core.Status();

    /// <summary>
    /// Returns the oldest buffered media time for one source.
    /// </summary>
    /// <param name="cameraId">Source whose buffer is inspected.</param>
    /// <returns>The oldest frame time, or null when the source was not captured.</returns>
    public double? OldestTime(Guid cameraId) => _core.OldestTime(cameraId);

    /// <summary>
    /// Returns the newest time already captured from one source.
    /// </summary>
    /// <param name="cameraId">Source whose buffer is inspected.</param>
    /// <returns>The newest frame time, or null when the source was not captured.</returns>
    public double? NewestTime(Guid cameraId) => _core.NewestTime(cameraId);

    /// <summary>
    /// Reports whether video exists for a requested interval.
    /// </summary>
    /// <param name="cameraId">Source whose video buffer is inspected.</param>
    /// <param name="start">Interval start.</param>
    /// <param name="end">Interval end.</param>
    /// <returns>True when video covers the interval.</returns>
    public bool HasVideo(Guid cameraId, double start, double end) => _core.HasVideo(cameraId, start, end);

    /// <summary>
    /// Reports how many bytes a requested video interval has buffered.
    /// </summary>
    /// <param name="cameraId">Source whose video buffer is inspected.</param>
    /// <param name="start">Interval start.</param>
    /// <param name="end">Interval end.</param>
    /// <returns>Buffered bytes for the interval.</returns>
    public long VideoBytes(Guid cameraId, double start, double end) => _core.VideoBytes(cameraId, start, end);

    /// <summary>
    /// Applies keep-time, memory, and audio-inclusion limits, and starts capturing when a keep
    /// time is set.
    /// </summary>
    /// <param name="config">New replay-buffer limits.</param>
    public void Update(ReplayBufferConfig config)
    {
        _core.Update(config);
        if (config.KeepSeconds > 0)
            Arm();
    }

    /// <summary>
    /// Drops every buffered replay packet and stops capturing.
    /// </summary>
    public void RemoveAll()
    {
        _core.RemoveAll();
        Disarm();
    }

    private void Arm()
    {
        // Arm and Disarm run one at a time, so a re-arm waits until a Disarm under way has
        // joined the old worker and cleared its feeds before it clears the stop flag.
        lock (_armGate) {
            lock (_gate) {
                // Arming twice is a no-op, so only one encoder thread ever runs.
                if (_armed) return;
                _armed = true;
                // Cleared before the new worker starts, or it would see the previous Disarm's stop
                // flag and exit on its first wake.
                _stop = false;
                _worker = new Thread(Run) { IsBackground = true, Name = "Replay buffer encoder" };
                _worker.Start();
            }
            // Registered outside _gate, since the compositor thread calls OnProgramFrame, which takes
            // _gate.
            _compositor.AddSink(this, ProgramTarget.Landscape, SinkRole.Monitor);
            ArmedChanged?.Invoke(true);
        }
    }

    private void Disarm()
    {
        lock (_armGate) {
            Thread? worker;
            lock (_gate) {
                if (!_armed) return;
                _armed = false;
                // Set before the wake, so the worker leaves its loop instead of encoding one more
                // frame.
                _stop = true;
                worker = _worker;
                _worker = null;
            }
            ArmedChanged?.Invoke(false);
            _compositor.RemoveSink(this);
            _wake.Set();
            // The worker closes every feed's encoder on its way out, so _feeds may only be cleared
            // after it has finished.
            worker?.Join();
            lock (_gate) {
                // OnProgramFrame reads _armed without the lock, so a frame can still land here during
                // Disarm; the worker exits without taking it, and this releases it.
                _pending?.Release();
                _pending = null;
                // Dropping the feeds also resets their admitted size and rate limit for the next arm.
                _feeds.Clear();
            }
        }
    }

    /// <summary>
    /// Admits one finished program frame, reference-counted so it survives past the call. The
    /// encode happens on the worker thread: keeping this method non-blocking is what stops a
    /// stalled encoder from ever back-pressuring the compositor.
    /// </summary>
    /// <param name="frame">Finished program frame admitted to the replay buffer.</param>
    public void OnProgramFrame(ProgramFrame frame)
    {
        if (!_armed) return;
        // The reference is added before the frame is published; the worker's finally, or a newer
        // frame, gives it back.
        frame.AddRef();
        ProgramFrame? dropped;
        lock (_gate) {
            dropped = _pending;
            _pending = frame;
        }
        // Only the newest program frame is kept; an older one the worker never reached is released
        // here.
        dropped?.Release(); // superseded before the worker got to it
        _wake.Set();
    }

    /// <summary>
    /// Admits one camera frame, copied and limited to the replay frame rate.
    /// </summary>
    public void SubmitCameraFrame(Guid cameraId, BgraFrame frame, double hostTime)
    {
        // Only BGRA frames with a positive size are buffered; anything else is ignored.
        if (!_armed || frame.Order != PixelOrder.Bgra || frame.Width <= 0 || frame.Height <= 0) return;
        Feed feed;
        lock (_gate) {
            if (!_feeds.TryGetValue(cameraId, out Feed? existing)) _feeds[cameraId] = existing = new Feed(cameraId);
            feed = existing;
            // At 30 fps the interval is 0.0333 s, and frames less than 0.030 s after the last
            // accepted one are dropped; the 0.9 allows for timing jitter. A rate below 1 is
            // treated as 1, giving 1 s.
            double interval = 1.0 / Math.Max(1.0, _fps());
            if (hostTime - feed.LastAccepted < interval * 0.9) return;
            // LastAccepted starts at negative infinity, so a camera's first frame always passes.
            feed.LastAccepted = hostTime;
        }
        // Copied outside _gate, so a large copy never holds up the compositor thread. Rows are
        // packed tight: 1920 pixels wide gives 7680 bytes per row.
        int stride = frame.Width * 4;
        byte[] copy = new byte[stride * frame.Height];
        ReadOnlySpan<byte> data = frame.Data.Span;
        if (frame.Stride == stride) data[..copy.Length].CopyTo(copy);
        else for (int y = 0; y < frame.Height; y++) data.Slice(y * frame.Stride, stride).CopyTo(copy.AsSpan(y * stride, stride));
        lock (_gate) {
            // Replaces any frame the worker has not yet taken, so each camera keeps only its
            // newest frame.
            feed.Pending = copy;
            feed.PendingWidth = frame.Width;
            feed.PendingHeight = frame.Height;
            feed.PendingTime = hostTime;
        }
        _wake.Set();
    }

    private void Run()
    {
        byte[]? bgra = null;
        while (true) {
            // An AutoResetEvent folds several Set calls into one wake, so each pass drains
            // everything pending.
            _wake.WaitOne();
            if (_stop) break;
            ProgramFrame? frame;
            List<Feed> work;
            lock (_gate) {
                frame = _pending;
                _pending = null;
                // Only the feeds are listed here; each Pending is taken under the lock again
                // below, so a newer frame that arrives meanwhile is the one encoded.
                work = _feeds.Values.Where(f => f.Pending != null).ToList();
            }
            if (frame != null) {
                try {
                    // The read-back buffer is reused from frame to frame.
                    bgra = _compositor.ReadBack(frame, bgra);
                    Encode(FeedFor(IReplayBuffer.ProgramFeedId), bgra, frame.Width, frame.Height, frame.Timestamp);
                } catch (Exception) { // a sink must never fault the frame source
                } finally { frame.Release(); }
            }
            foreach (Feed feed in work) {
                byte[]? camera;
                int width, height;
                double timestamp;
                lock (_gate) {
                    camera = feed.Pending;
                    feed.Pending = null;
                    width = feed.PendingWidth;
                    height = feed.PendingHeight;
                    timestamp = feed.PendingTime;
                }
                if (camera == null) continue;
                try { Encode(feed, camera, width, height, timestamp); } catch (Exception) { }
            }
        }
        List<Feed> closing;
        // Copied under _gate, then each encoder is closed under its feed's Gate, the same lock
        // Encode holds.
        lock (_gate) closing = [.._feeds.Values];
        foreach (Feed feed in closing) {
            lock (feed.Gate) CloseEncoder(feed);
        }
    }

    private Feed FeedFor(Guid id)
    {
        lock (_gate) {
            if (!_feeds.TryGetValue(id, out Feed? feed)) _feeds[id] = feed = new Feed(id);
            return feed;
        }
    }

    private unsafe void Encode(Feed feed, byte[] bgra, int width, int height, double timestamp)
    {
        ReplayBufferConfig config = _core.Config;
        if (!_core.Admit(feed.Id, width, height)) return;
        // The replay encoder is sized by its first frame; a camera whose signal changes mid-pass
        // is simply left out from then on, rather than feeding the encoder a wrong-sized frame.
        if (feed.AdmittedWidth == 0) {
            feed.AdmittedWidth = width;
            feed.AdmittedHeight = height;
        }
        if (width != feed.AdmittedWidth || height != feed.AdmittedHeight) return;
        (int encodeW, int encodeH) = feed.Id == IReplayBuffer.ProgramFeedId ? (width, height) : ReplayBufferMath.OutputSize(width, height);
        if (encodeW != width || encodeH != height) {
            // The scratch buffer is reused while the output size stays the same.
            feed.Scratch = feed.Scratch is { Length: var n } && n == encodeW * encodeH * 4 ? feed.Scratch : new byte[encodeW * encodeH * 4];
            ReviewMirrorFrame.Scale(bgra, width, height, feed.Scratch, encodeW, encodeH);
            bgra = feed.Scratch;
        }
        lock (feed.Gate) {
            // A change in keyframe seconds from Update reopens the encoder on the next frame.
            if (feed.Encoder != null && (feed.Width != encodeW || feed.Height != encodeH || feed.KeyframeSeconds != config.KeyframeSeconds))
                CloseEncoder(feed);
            if (feed.Encoder == null) OpenEncoder(feed, encodeW, encodeH, config.KeyframeSeconds);
            Guid id = feed.Id;
            // Timestamps are in 90 kHz ticks, the time base given to the encoder: 2.5 s becomes
            // 225000. Only the id is captured by the callback.
            feed.Encoder!.Encode(bgra.AsSpan(0, encodeW * encodeH * 4), (long)(timestamp * 90000.0), p => OnPacket(id, p));
        }
    }

    private unsafe void OpenEncoder(Feed feed, int width, int height, double keyframeSeconds)
    {
        // Rounded with a floor of 1: 29.97 fps opens at 30.
        feed.FrameRate = Math.Max(1, (int)Math.Round(_fps()));
        // A keyframe every 2 s at 30 fps gives a GOP of 60; the smallest GOP is 1.
        int gop = Math.Max(1, (int)Math.Round(keyframeSeconds * feed.FrameRate));
        var plan = new RateControlPlan.AverageBitrate((int)ReplayBufferMath.BitRate(width, height));
        var parameters = new VideoEncoderParams(VideoCodec.H264, width, height, feed.FrameRate, plan, gop,
            false, true, true, true, 3, 90000, false);
        feed.Encoder = FfmpegVideoEncoder.Open(parameters);
        feed.Params = ffmpeg.avcodec_parameters_alloc();
        FfmpegRuntime.Check(ffmpeg.avcodec_parameters_from_context(feed.Params, feed.Encoder.Context), "replay parameters");
        feed.Width = width;
        feed.Height = height;
        feed.KeyframeSeconds = keyframeSeconds;
    }

    private static unsafe void CloseEncoder(Feed feed)
    {
        feed.Encoder?.Dispose();
        feed.Encoder = null;
        if (feed.Params != null) {
            AVCodecParameters* parameters = feed.Params;
            // The free call needs the address of a pointer and nulls it, so it works on a local
            // copy of the field.
            ffmpeg.avcodec_parameters_free(&parameters);
            feed.Params = null;
        }
    }

    private unsafe void OnPacket(Guid id, AVPacket* packet)
    {
        // The packet data pointer is only valid inside this callback, so it is copied here.
        byte[] data = new ReadOnlySpan<byte>(packet->data, packet->size).ToArray();
        bool keyframe = (packet->flags & ffmpeg.AV_PKT_FLAG_KEY) != 0;
        // Converts ticks back to seconds: a pts of 225000 is stored at 2.5 s.
        _core.Store(id, new ReplayRingEntry<Packet>(packet->pts / 90000.0, keyframe, data.Length, new Packet(data, packet->pts)));
    }

    /// <summary>
    /// Admits interleaved audio into the replay mix under its mixer `key`; an `input:` prefix is
    /// dropped. Mono-mixed and stamped against HostClock so it shares a clock with the video.
    /// </summary>
    public void Submit(string key, ReadOnlySpan<float> left, ReadOnlySpan<float> right, int sampleRate)
    {
        if (!_armed || left.IsEmpty) return;
        // "input:cam1" is stored as "cam1".
        string keyToPersist = key.StartsWith("input:", StringComparison.Ordinal) ? key[6..] : key;
        var mono = CrowdAudioChannel.ToMono48k(left, right, sampleRate);
        _core.IngestAudio(keyToPersist, mono, HostClock.Now);
    }

    /// <summary>
    /// Admits a camera's planar audio under the camera's id, mono-mixed from its first two
    /// channels and stamped against HostClock.
    /// </summary>
    public void SubmitCamera(Guid camera, float[][] planar, int frames, int sampleRate)
    {
        if (!_armed || frames <= 0 || planar.Length == 0) return;
        // A single-channel camera passes an empty right channel.
        ReadOnlySpan<float> right = planar.Length > 1 ? planar[1].AsSpan(0, frames) : ReadOnlySpan<float>.Empty;
        var mono = CrowdAudioChannel.ToMono48k(planar[0].AsSpan(0, frames), right, sampleRate);
        // The audio key is the camera id in upper-case "D" form.
        _core.IngestAudio(camera.ToString("D").ToUpperInvariant(), mono, HostClock.Now);
    }

    /// <summary>
    /// Writes the requested span of one source to a clip file on a background thread.
    /// </summary>
    public Task<double?> WriteClipAsync(Guid cameraId, ReplaySpan span, string path, CancellationToken ct) =>
        Task.Run(() => {
            lock (_gate) {
                ReplayClipMux? mux;
                try {
                    // Stored packets are muxed directly; when that yields no clip, it falls back
                    // to a snapshot and transcode outside _gate.
                    mux = MuxSingle(cameraId, _core.Frames(cameraId, double.NegativeInfinity, double.PositiveInfinity),
                        p => p.Data, p => p.Pts / 90000.0, span, path, ct);
                } catch (OperationCanceledException) {
                    throw;
                }
                if (mux != null) return mux.VideoStart;
            }
            Snapshot? snapshot = Snapshot(span);
            if (snapshot == null) return null;
            SnapshotStream? video = snapshot.Streams.FirstOrDefault(s => s.Id == cameraId);
            return video == null ? null : Transcode(video, snapshot.AudioMono, snapshot.AudioSampleRate, path, ct);
        }, ct);

    /// <summary>
    /// One encoded replay packet and its presentation time in 90 kHz ticks.
    /// </summary>
    public sealed record Packet(byte[] Data, long Pts);

    /// <summary>
    /// One replay feed: a camera or the composited program. Each owns its own encoder, its own
    /// keyframe cadence, and one frame of pending input so the compositor thread never waits on
    /// the encoder.
    /// </summary>
    private sealed class Feed(Guid id)
    {
        public readonly Guid Id = id;
        public readonly object Gate = new();
        public FfmpegVideoEncoder? Encoder;
        public unsafe AVCodecParameters* Params;
        public int Width, Height;
        public int FrameRate;
        public double KeyframeSeconds;
        public byte[]? Pending;
        public int PendingWidth, PendingHeight;
        public double PendingTime;
        public double LastAccepted = double.NegativeInfinity;
        public byte[]? Scratch;
        public int AdmittedWidth, AdmittedHeight;
    }

    /// <summary>
    /// Retires the buffer and inactivates this instance.
    /// </summary>
    public void Dispose()
    {
        Disarm();
        _wake.Dispose();
    }
}
