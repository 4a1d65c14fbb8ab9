/*
 * Plays file-backed video overlays for a scene. Each overlay id gets a Player running its own
 * background thread, which decodes the file through a Media Foundation source reader, paces frames
 * against a Stopwatch clock, and feeds audio into the optional shared audio output. The host keeps
 * players in a dictionary under a lock, and its control methods forward to a player, which then
 * wakes its thread. The render side finds a player by its "vid:" texture key and copies the latest
 * BGRA frame into a per-key texture only when the frame's sequence number has changed. Loop passes
 * are counted by a playback plan; an optional crossfade opens a second decoder near the end of a
 * pass and dissolves its frames into the outgoing ones.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

using SharpGen.Runtime;

using PelvaLia.Core.Cameras;
using PelvaLia.Core.Overlays;

using PelvaLia.Media.Capture;
using PelvaLia.Media.Compositor;

using Vortice.Direct3D11;
using Vortice.MediaFoundation;

namespace PelvaLia.Media.Graphics;

/// <summary>Manages file-backed scene video overlays. The shared <see cref="IOverlayAudioOutput"/>
/// keeps video audio compatible with the scene's stable audio graph and record bus.</summary>
public sealed class MfVideoOverlayHost : IVideoOverlayHost, ILiveTextureSource, IDisposable
{
    /// <summary>
    /// Supplies MaxIdleSeconds, the cap on every wait in the player loop, and AudioLeadSeconds, how
    /// far ahead audio is decoded.
    /// </summary>
    private readonly VideoOverlayHostOptions _options;
    /// <summary>
    /// When null, players never feed, clear or close audio, so video plays silently.
    /// </summary>
    private readonly IOverlayAudioOutput? _audio;
    /// <summary>
    /// Players by overlay id, guarded by _gate; players are disposed outside the lock because
    /// Player.Dispose joins its thread.
    /// </summary>
    private readonly Dictionary<Guid, Player> _players = new();
    /// <summary>
    /// Textures and the last uploaded frame sequence, both by texture key; these two maps are not
    /// guarded by _gate.
    /// </summary>
    private readonly Dictionary<string, BgraTexture> _textures = new();
    private readonly Dictionary<string, long> _uploaded = new();
    private readonly object _gate = new();
    /// <summary>
    /// Read by FeedAudio on each call, so a new master volume applies to the next audio chunk;
    /// unity until set.
    /// </summary>
    private Func<double> _volume = () => 1.0;

    public Func<double> MasterVolume { set => _volume = value; }

    public MfVideoOverlayHost(IOverlayAudioOutput? audio = null, VideoOverlayHostOptions? options = null)
    {
        _audio = audio;
        _options = options ?? new VideoOverlayHostOptions();
    }

    /// <summary>
    /// Raised on the player's own thread when the final loop pass ends.
    /// </summary>
    public event Action<Guid>? VideoFinished;

    /// <summary>
    /// Creates a paused player; if one already exists for the id it is left unchanged, even when
    /// the path differs.
    /// </summary>
    public void Preload(VideoPlayerSpec spec)
    {
        lock (_gate) if (!_players.ContainsKey(spec.Id)) _players[spec.Id] = new Player(this, spec, false);
    }

    public void EnsurePlaying(VideoPlayerSpec spec)
    {
        Player? existing;
        lock (_gate) _players.TryGetValue(spec.Id, out existing);
        if (existing is null)
        {
            lock (_gate) _players[spec.Id] = new Player(this, spec, true);
            return;
        }

        // A different path replaces the player: Stop removes it, and the recursive call finds no
        // entry and creates a new autoplaying one.
        if (existing.Spec.Path != spec.Path)
        {
            Stop(spec.Id);
            EnsurePlaying(spec);
            return;
        }

        // Same path only resumes; this does nothing for a player that has finished or failed.
        existing.Play();
    }

    /// <summary>
    /// Always discards the old player, so playback starts at zero with a fresh loop count.
    /// </summary>
    public void Restart(VideoPlayerSpec spec)
    {
        Stop(spec.Id);
        lock (_gate) _players[spec.Id] = new Player(this, spec, true);
    }

    public void Stop(Guid id)
    {
        // Removed under the lock but disposed outside it, since Dispose blocks until the player
        // thread exits; the audio channel for the id is then closed.
        Player? old; lock (_gate) _players.Remove(id, out old);
        old?.Dispose(); _audio?.Close(id);
    }

    public void Update(VideoPlayerSpec spec)
    {
        Player? player; lock (_gate) _players.TryGetValue(spec.Id, out player);
        player?.Apply(spec);
    }
    /// <summary>
    /// These calls run under _gate; an unknown id is ignored, and State returns null for it.
    /// </summary>
    public void TogglePause(Guid id) { lock (_gate) _players.GetValueOrDefault(id)?.TogglePause(); }
    public void SetRate(Guid id, double rate) { lock (_gate) _players.GetValueOrDefault(id)?.SetRate(rate); }
    public void Seek(Guid id, double deltaSeconds) { lock (_gate) _players.GetValueOrDefault(id)?.Seek(deltaSeconds); }
    public VideoPlayerState? State(Guid id) { lock (_gate) return _players.GetValueOrDefault(id)?.Snapshot(); }

    public bool Handles(string key) => key.StartsWith("vid:", StringComparison.Ordinal);
    public bool TryResolve(ID3D11Device device, string key, out SourceTexture texture)
    {
        texture = default;
        Player? player = null;
        // Linear scan that maps each player id to its key and compares it with the requested key.
        lock (_gate) foreach (var pair in _players) if (IVideoOverlayHost.Key(pair.Key) == key) { player = pair.Value; break; }
        if (player is null) return false;
        // One locked snapshot, so pixels, size and sequence all belong to the same frame.
        var latest = player.LatestPixels();
        var pixels = latest.pixels;
        if (pixels is null) return false;
        // A texture is created on first resolve, using the caller's device.
        if (!_textures.TryGetValue(key, out var tex)) _textures[key] = tex = new BgraTexture(device);
        // Uploads only when the sequence has moved. The row pitch is width*4 because published
        // frames are tightly packed (ReadVideo allocates Width*Height*4).
        if (!_uploaded.TryGetValue(key, out var uploaded) || uploaded != latest.seq)
        {
            tex.Update(pixels, latest.width, latest.height, latest.width * 4);
            _uploaded[key] = latest.seq;
        }
        if (tex.Current is null) return false;
        texture = tex.Current.Value;
        return true;
    }

    public void Retain(IReadOnlySet<string> activeKeys)
    {
        // Keys are copied with ToList first, because removing from a dictionary while enumerating
        // it throws.
        foreach (var key in _textures.Keys.Where(k => !activeKeys.Contains(k)).ToList()) { _textures[key].Dispose(); _textures.Remove(key); _uploaded.Remove(key); }
    }

    public void Dispose()
    {
        List<Player> players;
        // Players are copied and cleared under the lock, then disposed outside it, because each
        // Dispose joins a thread.
        lock (_gate) { players = _players.Values.ToList(); _players.Clear(); }
        foreach (var player in players) player.Dispose();
        foreach (var texture in _textures.Values) texture.Dispose();
        _textures.Clear();
    }

    /// <summary>One synchronous video+audio reader. Video RGB32 and audio float32 requests remove
    /// COM format conversion work from the render/audio paths.</summary>
    private sealed class Decoder : IDisposable
    {
        public readonly IMFSourceReader Reader;
        /// <summary>
        /// Channels and SampleRate are set only when audio negotiation succeeds; AbsStride is the
        /// row pitch in bytes.
        /// </summary>
        public readonly int Width, Height, AbsStride, Channels, SampleRate;
        /// <summary>
        /// BottomUp is true when the negotiated default stride is negative, meaning rows are stored
        /// bottom to top.
        /// </summary>
        public readonly bool BottomUp, HasAudio;
        /// <summary>
        /// Duration is in seconds, and 0 when the source reports none.
        /// </summary>
        public readonly double Duration;
        /// <summary>
        /// Set by ReadVideo on end of stream or error, and cleared by Seek so reading can resume.
        /// </summary>
        public bool Ended;

        public Decoder(string path, int audioRate)
        {
            using var attributes = MediaFactory.MFCreateAttributes(2);
            // Video processing lets the reader convert decoded frames to RGB32; hardware (DXVA)
            // decoding is disabled.
            attributes.Set(SourceReaderAttributeKeys.EnableVideoProcessing, 1u);
            attributes.Set(SourceReaderAttributeKeys.DisableDxva, 1u);
            Reader = MediaFactory.MFCreateSourceReaderFromURL(path, attributes);
            using (var current = Reader.GetCurrentMediaType((int)SourceReaderIndex.FirstVideoStream))
                using (var request = MediaFactory.MFCreateMediaType())
            {
                request.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
                request.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32);
                Reader.SetCurrentMediaType((int)SourceReaderIndex.FirstVideoStream, request);
                using var negotiated = Reader.GetCurrentMediaType((int)SourceReaderIndex.FirstVideoStream);
                var size = negotiated.GetUInt64(MediaTypeAttributeKeys.FrameSize);
                // FrameSize packs the width in the high 32 bits and the height in the low 32 bits;
                // for example (1920 << 32) | 1080 gives 1920x1080.
                Width = (int)(size >> 32); Height = (int)(size & 0xffffffffUL);
                int stride = Width * 4;
                // Falls back to Width*4 when the stride attribute is absent and the getter throws.
                try { stride = (int)negotiated.GetUInt32(MediaTypeAttributeKeys.DefaultStride); } catch (SharpGenException) { }
                BottomUp = stride < 0;
                AbsStride = Math.Abs(stride);
                try
                {
                    var duration = Reader.GetPresentationAttribute(SourceReaderIndex.MediaSource, PresentationDescriptionAttributeKeys.Duration);
                    // Duration arrives in 100-ns units, so 600_000_000 gives 60.0 seconds.
                    Duration = Convert.ToInt64(duration.Value) / 10_000_000.0;
                }
                catch (Exception ex) when (ex is SharpGenException or InvalidCastException or NullReferenceException) { Duration = 0; }
            }
            // Requests interleaved stereo float32 at the output rate: block alignment 8 = 2
            // channels × 4 bytes, so 48000 Hz gives 384000 bytes per second. A file without a
            // usable audio stream throws here and leaves HasAudio false.
            try
            {
                using var request = MediaFactory.MFCreateMediaType();
                request.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
                request.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Float);
                request.Set(MediaTypeAttributeKeys.AudioNumChannels, 2u);
                request.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, (uint)audioRate);
                request.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 32u);
                request.Set(MediaTypeAttributeKeys.AudioBlockAlignment, 8u);
                request.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, (uint)(audioRate * 8));
                Reader.SetCurrentMediaType((int)SourceReaderIndex.FirstAudioStream, request);
                Reader.SetStreamSelection((int)SourceReaderIndex.FirstAudioStream, true);
                HasAudio = true; Channels = 2; SampleRate = audioRate;
            }
            catch (SharpGenException) { HasAudio = false; }
        }

        /// <summary>
        /// Positions are in 100-ns units, so 2.5 s becomes 25_000_000.
        /// </summary>
        public void Seek(double seconds) { Reader.SetCurrentPosition((long)(seconds * 10_000_000)); Ended = false; }
        public void Dispose() => Reader.Dispose();
    }

    /// <summary>Dedicated thread with an independent playback timestamp and immediate seek/pause wakeup.</summary>
    private sealed class Player : IDisposable
    {
        private readonly MfVideoOverlayHost _host;
        private readonly Thread _thread;
        private readonly object _lock = new();
        /// <summary>
        /// Lets control calls cut any wait in the playback loop short.
        /// </summary>
        private readonly ManualResetEventSlim _wake = new(false);
        /// <summary>
        /// Monotonic clock; content position = (elapsed − playbackStart) × playRate.
        /// </summary>
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private VideoPlaybackPlan _plan;
        /// <summary>
        /// Built lazily by FeedAudio; Apply resets it to null so the next audio chunk rebuilds it
        /// from the new spec.
        /// </summary>
        private VideoAudioFilters? _filters;
        private byte[]? _pixels;
        private int _w, _h;
        /// <summary>
        /// Incremented on each publish so TryResolve can skip re-uploading an unchanged frame.
        /// </summary>
        private long _seq;
        /// <summary>
        /// These flags are read and written across threads without _lock.
        /// </summary>
        private volatile bool _stop, _playing, _failed, _finished;
        /// <summary>
        /// NaN means no seek is pending.
        /// </summary>
        private double _seekRequest = double.NaN;
        private double _position, _duration;
        private VideoPlayerSpec _spec;
        private volatile float _rateBits = 1f;
        /// <summary>
        /// Tells the loop to re-anchor its clock at the new rate.
        /// </summary>
        private volatile bool _rateChanged;
        private double Rate => Math.Clamp(_rateBits, 0.05, 4.0);
        public void SetRate(double rate) { _rateBits = (float)Math.Clamp(rate, 0.05, 4.0); _rateChanged = true; _wake.Set(); }

        public Player(MfVideoOverlayHost host, VideoPlayerSpec spec, bool autoPlay)
        {
            _host = host; _spec = spec; _plan = new(spec.Loop); _playing = autoPlay;
            // The thread name uses the first six hex digits of the id.
            _thread = new Thread(Run) { IsBackground = true, Name = $"Video overlay {spec.Id.ToString("N")[..6]}" };
            _thread.Start();
        }
        public VideoPlayerSpec Spec { get { lock (_lock) return _spec; } }
        /// <summary>
        /// Ignored once finished or failed; only a new player (for example via Restart) plays
        /// again.
        /// </summary>
        public void Play() { if (!_playing && !_finished && !_failed) { _playing = true; _wake.Set(); } }
        /// <summary>
        /// Discards audio already queued for this id, so stale samples are not heard after the
        /// toggle.
        /// </summary>
        public void TogglePause() { if (_finished) return; _playing = !_playing; _host._audio?.Clear(_spec.Id); _wake.Set(); }
        public void Seek(double delta)
        {
            // Seeks accumulate on any pending target, so +5 twice from 10 s gives 20 s, clamped to
            // the duration; an unknown duration leaves no upper bound.
            lock (_lock) _seekRequest = Math.Clamp((double.IsNaN(_seekRequest) ? _position : _seekRequest) + delta, 0, _duration > 0 ? _duration : double.MaxValue);
            _wake.Set();
        }
        public void Apply(VideoPlayerSpec spec)
        {
            // Loop mode moves to the plan, and filters are dropped so they are rebuilt with the
            // new parameters; a path change is handled by EnsurePlaying, not here.
            lock (_lock) { _spec = spec; _plan.ApplyLoopMode(spec.Loop); _filters = null; }
        }
        public VideoPlayerState Snapshot() { lock (_lock) return new VideoPlayerState(_playing, _failed, _finished, _position, _duration); }
        public (byte[]? pixels, int width, int height, long seq) LatestPixels() { lock (_lock) return (_pixels, _w, _h, _seq); }

        private AudioFilterParameters Filters(VideoPlayerSpec s) => new()
        {
            LowCut = s.LowCut, LowCutHz = s.LowCutHz, HighCut = s.HighCut, HighCutHz = s.HighCutHz,
            Compressor = s.Compressor, DeEsser = s.DeEsser, NoiseGate = s.NoiseGate,
            NoiseGateThresholdDb = s.NoiseGateDb,
        };

        private void Run()
        {
            // Brackets this thread's Media Foundation use. Open and read failures mark the player
            // failed and stopped; other exceptions are not caught here.
            MfRuntime.Acquire();
            try { PlaybackLoop(); }
            catch (Exception ex) when (ex is SharpGenException or COMException or IOException or UnauthorizedAccessException)
            { _failed = true; _playing = false; }
            finally { MfRuntime.Release(); }
        }

        private void PlaybackLoop()
        {
            // Audio is decoded at the output's rate, or at 48 kHz when there is no output.
            int rate = _host._audio?.SampleRate ?? 48_000;
            var current = new Decoder(_spec.Path, rate);
            Decoder? next = null;
            lock (_lock) _duration = current.Duration;
            double playbackStart = _clock.Elapsed.TotalSeconds;
            // pausedAt holds the frozen content time while paused, and -1 while playing.
            double pausedAt = -1;
            double playRate = Rate;
            // heldVideo is a decoded frame waiting for its timestamp; fedAudioTime is the content
            // time up to which audio has been decoded.
            byte[]? heldVideo = null;
            double heldVideoTime = -1;
            byte[]? nextPassVideo = null;
            double fedAudioTime = 0;

            while (!_stop)
            {
                double seek;
                // The pending seek is taken and cleared atomically, so a later Seek starts from
                // the current position.
                lock (_lock) { seek = _seekRequest; _seekRequest = double.NaN; }
                if (!double.IsNaN(seek))
                {
                    current.Seek(seek);
                    heldVideo = null; heldVideoTime = -1; fedAudioTime = seek; _host._audio?.Clear(_spec.Id);
                    // Re-anchors the clock: a seek to 30 s at rate 2 sets playbackStart = now −
                    // 15, so (now − start) × 2 = 30.
                    playbackStart = _clock.Elapsed.TotalSeconds - (seek / playRate);
                    // While paused, the seek target becomes the frozen position, so playback
                    // resumes there.
                    pausedAt = _playing ? -1 : seek;
                    lock (_lock) _position = seek;
                    // The crossfade decoder is dropped; it is reopened if the new position is
                    // still near the end.
                    next?.Dispose(); next = null; nextPassVideo = null;
                }

                if (_rateChanged)
                {
                    _rateChanged = false;
                    // Keeps content time continuous: 10 s into playback at rate 1, a switch to
                    // rate 2 sets playbackStart = now − 5, and (now − start) × 2 still gives 10.
                    double positionBeforeRateChange = pausedAt >= 0 ? pausedAt : (_clock.Elapsed.TotalSeconds - playbackStart) * playRate;
                    bool wasNormalRate = playRate == 1.0;
                    playRate = Rate;
                    playbackStart = _clock.Elapsed.TotalSeconds - positionBeforeRateChange / playRate;
                    _host._audio?.Clear(_spec.Id);
                    // Preserve content time. A speed change never skips source frames or replays
                    // old audio samples at the new pitch.
                    fedAudioTime = positionBeforeRateChange;
                    // Audio was not read at the other rate, so the reader is repositioned to drop
                    // the samples left behind.
                    if (playRate == 1.0 && !wasNormalRate) { current.Seek(positionBeforeRateChange); heldVideo = null; heldVideoTime = -1; }
                }

                if (!_playing)
                {
                    // Freezes the position on the first paused iteration only.
                    if (pausedAt < 0) pausedAt = (_clock.Elapsed.TotalSeconds - playbackStart) * playRate;
                    // Decodes and shows one frame if none is held, so a preloaded paused overlay
                    // shows its first frame.
                    if (heldVideo is null)
                    {
                        heldVideo = ReadVideo(current, out heldVideoTime);
                        Publish(heldVideo, current);
                    }
                    _wake.Wait(TimeSpan.FromSeconds(_host._options.MaxIdleSeconds));
                    _wake.Reset();
                    continue;
                }

                // Resuming re-anchors the clock from the frozen position.
                if (pausedAt >= 0) { playbackStart = _clock.Elapsed.TotalSeconds - pausedAt / playRate; pausedAt = -1; }
                double position = (_clock.Elapsed.TotalSeconds - playbackStart) * playRate;
                lock (_lock) _position = position;
                VideoPlayerSpec spec;
                lock (_lock) spec = _spec;
                if (playRate == 1.0) FeedAudio(current, spec, ref fedAudioTime, position, rate);
                else
                {
                    // Pitch-shifting a deep audio buffer would either speed it up or mute it, so
                    // at other speeds video/audio playback stays aligned and no stale buffer is published.
                    fedAudioTime = position;
                }

                // Crossfade: a second decoder for the same file opens once the position is within
                // fade seconds of the end and another pass will follow; with a 20 s file and a 1 s
                // fade, that is at 19 s.
                double fade = VideoPlaybackPlan.EffectiveFade(spec.LoopCrossfade, current.Duration);
                // A null Target means endless looping; otherwise a pass follows only while
                // Completed + 1 < Target.
                bool willPass = _plan.Target is null || _plan.Completed + 1 < _plan.Target;
                if (fade > 0 && willPass && current.Duration > 0 && position >= current.Duration - fade && next is null)
                {
                    next = new Decoder(spec.Path, rate);
                    nextPassVideo = null;
                }

                if (heldVideo is null && !current.Ended) heldVideo = ReadVideo(current, out heldVideoTime);
                if (heldVideo is null && current.Ended)
                {
                    // When another pass follows, the crossfade decoder becomes current, or the
                    // current one rewinds; the clock anchor moves by the plan's pass offset,
                    // converted to clock seconds by dividing by the rate.
                    if (_plan.EndOfPass())
                    {
                        if (next is not null) { current.Dispose(); current = next; next = null; }
                        else current.Seek(0);
                        playbackStart += VideoPlaybackPlan.PassOffset(1, current.Duration, fade) / playRate;
                        fedAudioTime = 0; nextPassVideo = null; heldVideo = null;
                    }
                    else
                    {
                        // Final pass reached: keep the last frame but stop requesting new data.
                        _finished = true; _playing = false;
                        lock (_lock) _position = current.Duration;
                        // The position is pinned to the duration before the event fires on this
                        // thread.
                        _host.VideoFinished?.Invoke(_spec.Id);
                    }
                    continue;
                }
                // No frame yet but not ended: waits 1 ms (or until woken) and retries.
                if (heldVideo is null) { _wake.Wait(TimeSpan.FromMilliseconds(1)); _wake.Reset(); continue; }
                if (heldVideoTime <= position)
                {
                    var frame = heldVideo;
                    // Blends with the next pass's frame only while the plan gives a positive
                    // weight and both decoders have the same size; that frame is consumed, so the
                    // second decoder advances one frame per published frame.
                    if (next is not null && fade > 0)
                    {
                        double weight = VideoPlaybackPlan.NextPassWeight(heldVideoTime, current.Duration, fade, true);
                        if (weight > 0 && next.Width == current.Width && next.Height == current.Height)
                        {
                            nextPassVideo ??= ReadVideo(next, out _);
                            if (nextPassVideo is not null)
                            {
                                var mixed = new byte[frame.Length];
                                VideoPlaybackPlan.Dissolve(frame, nextPassVideo, mixed, weight);
                                frame = mixed; nextPassVideo = null;
                            }
                        }
                    }
                    Publish(frame, current);
                    heldVideo = null;
                    continue;
                }
                // Sleeps until the frame is due, converted to clock time and capped: a frame at
                // 5.04 s with the position at 5.00 s and rate 2 waits 0.02 s.
                double wait = Math.Min((heldVideoTime - position) / playRate, _host._options.MaxIdleSeconds);
                if (wait > 0) { _wake.Wait(TimeSpan.FromSeconds(wait)); _wake.Reset(); }
            }
            // Decoders are disposed on the thread that read from them.
            next?.Dispose();
            current.Dispose();
        }

        private void Publish(byte[]? bgra, Decoder d)
        {
            if (bgra is null) return;
            // Each published array is freshly allocated and not written afterwards, so TryResolve
            // can read it after releasing the lock.
            lock (_lock) { _pixels = bgra; _w = d.Width; _h = d.Height; _seq++; }
        }

        private unsafe byte[]? ReadVideo(Decoder d, out double time)
        {
            time = 0;
            while (!_stop)
            {
                using var sample = d.Reader.ReadSample((int)SourceReaderIndex.FirstVideoStream, 0, out _, out var flags, out long ts);
                // End of stream or an error flag marks the decoder ended; a null sample without
                // them is skipped.
                if (flags.HasFlag(SourceReaderFlag.EndOfStream) || flags.HasFlag(SourceReaderFlag.Error)) { d.Ended = true; return null; }
                if (sample is null) continue;
                using var buffer = sample.ConvertToContiguousBuffer();
                buffer.Lock(out nint source, out _, out int bytes);
                try
                {
                    // Buffers shorter than a full frame are skipped.
                    if (bytes < d.AbsStride * d.Height) continue;
                    var bgra = new byte[d.Width * d.Height * 4];
                    // Converts to tightly packed BGRA, flipping rows when the source is bottom-up.
                    PixelConvert.BgraFromBgrx(new ReadOnlySpan<byte>((void*)source, d.AbsStride * d.Height), d.AbsStride, d.Width, d.Height, bgra, true, d.BottomUp);
                    time = ts / 10_000_000.0;
                    return bgra;
                }
                finally { buffer.Unlock(); }
            }
            return null;
        }

        /// <summary>
        /// Decodes audio until it runs AudioLeadSeconds ahead of the position, or until the output
        /// already buffers that many seconds; a 0.2 s lead at 48000 Hz stops at 9600 buffered
        /// frames.
        /// </summary>
        private unsafe void FeedAudio(Decoder d, VideoPlayerSpec spec, ref double fed, double passTime, int rate)
        {
            var output = _host._audio;
            if (output is null || !d.HasAudio) return;
            double volume = VideoAudioFilters.Volume(spec.PlayAudio, 1, _host._volume(), spec.Volume);
            double target = _host._options.AudioLeadSeconds;
            while (!_stop && fed < passTime + target && output.BufferedFrames(spec.Id) < target * rate)
            {
                using var sample = d.Reader.ReadSample((int)SourceReaderIndex.FirstAudioStream, 0, out _, out var flags, out _);
                if (flags.HasFlag(SourceReaderFlag.EndOfStream) || flags.HasFlag(SourceReaderFlag.Error) || sample is null) break;
                using var buffer = sample.ConvertToContiguousBuffer();
                buffer.Lock(out nint source, out _, out int bytes);
                try
                {
                    // Eight bytes per stereo float32 frame.
                    int frames = bytes / 8;
                    var r = new float[frames * 2];
                    new ReadOnlySpan<float>((void*)source, frames * 2).CopyTo(r);
                    VideoAudioFilters filters;
                    // Filters are built from the current spec under the lock, but run only when
                    // the spec enables one.
                    lock (_lock) filters = _filters ??= new(Filters(_spec), rate, 2);
                    if (Filters(spec).Any) filters.Process(r);
                    var left = new float[frames]; var right = new float[frames];
                    // Splits the interleaved samples into separate channels and applies the
                    // combined volume.
                    for (int i = 0; i < frames; i++) { left[i] = (float)(r[2 * i] * volume); right[i] = (float)(r[2 * i + 1] * volume); }
                    output.Write(spec.Id, left, right);
                    // Advances content time: 1024 frames at 48000 Hz add about 0.0213 s.
                    fed += (double)frames / rate;
                }
                finally { buffer.Unlock(); }
            }
        }

        public void Dispose()
        {
            // Wakes any wait and joins, so both decoders are released before Dispose returns.
            _stop = true; _wake.Set(); _thread.Join();
        }
    }
}
