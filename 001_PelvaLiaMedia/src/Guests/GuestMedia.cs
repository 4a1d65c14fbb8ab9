using PelvaLia.Core.Audio;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Guests;
using PelvaLia.Core.Sports;
using PelvaLia.Core.State;
using PelvaLia.Media.Ndi;
using PelvaLia.Media.Platform;

namespace PelvaLia.Media.Guests;

/// <summary>
/// The Remote Guests media side: wires the <see cref="IGuestNdiFeeds"/> seam to the NDI
/// SDK sender, guest voices to the audio mixer and the guest room factory.
/// </summary>
public static class GuestMedia
{
    public static void Bind(Studio studio, MediaServices media)
    {
        // NDI feeds are always bound. Guest voices are bound only when an audio mixer exists.
        studio.GuestNdiFeeds = new GuestNdiFeeds();
        var mixer = media.Audio?.Mixer;
        if (mixer != null)
        {
            // Guest playback feeds the shared audio mixer.
            studio.GuestVoices = new GuestVoices(mixer);
        }

        // SportsReturnFeed is read each time a room is created, not once at bind time. The mixer
        // may be null.
        studio.GuestRoomFactory = () =>
            new LiveKitGuestRoom { ReturnFeedMixer = mixer, ReturnFeedIfb = studio.SportsReturnFeed };
    }
}

/// <summary>
/// The NDI feed seam implementation — one <see cref="NdiSender"/> per remote guest.
/// <see cref="IGuestNdiFeed.MinimumSize"/> is the 16:9 size at the requested height.
/// </summary>
public sealed class GuestNdiFeeds : IGuestNdiFeeds
{
    public IGuestNdiFeed? Create(string name, int fps, int height)
    {
        var sender = new NdiSender();
        // Returns null when the NDI runtime or sender cannot start. Start has already undone its
        // own allocations.
        if (!sender.Start(name)) return null;
        return new Feed(sender, name, fps, height);
    }

    private sealed class Feed(NdiSender sender, string name, int fps, int height) : IGuestNdiFeed
    {
        private readonly object _gate = new();
        private bool _disposed;

        public string Name => name;
        public string? FullSourceName => sender.FullSourceName ?? name;
        /// <summary>
        /// The width uses integer division. For example, 720 gives 1280x720 and 480 gives 853x480.
        /// </summary>
        public (int Width, int Height) MinimumSize => (height * 16 / 9, height);

        public void Send(IVideoFrame frame)
        {
            lock (_gate)
            {
                // _disposed shares the gate with Dispose, so no frame is sent during or after
                // Stop.
                if (_disposed) return;
                // The rate is sent as fps/1, so only whole rates are possible. fps of 0 or less
                // falls back to 29.97 through NormalizeRate.
                sender.SendFrame(frame, fps, 1);
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed) return;
                _disposed = true;
                sender.Stop();
                // Dispose calls Stop again, which returns early because the sender is already
                // cleared.
                sender.Dispose();
            }
        }
    }
}

/// <summary>
/// A decoded guest picture in a CPU-side BGRA buffer; it has no native texture, so
/// consumers read it through <c>ReadCpuCopy()</c>.
/// </summary>
public sealed class GuestVideoFrame(byte[] bgra, int width, int height, double captureTime, long sequence)
    : IVideoFrame
{
    public int Width { get; } = width;
    public int Height { get; } = height;
    public double CaptureTimeSeconds { get; } = captureTime;
    public long Sequence { get; } = sequence;
    public object? NativeTexture => null;

    /// <summary>
    /// The stride assumes rows are tightly packed at 4 bytes per pixel.
    /// </summary>
    public BgraFrame? ReadCpuCopy() =>
        new(bgra, Width, Height, Width * 4, PixelOrder.Bgra);

    public void Dispose() { }
}

/// <summary>
/// Guest audio routing: playback → one <see cref="SourceIngest"/> per voice inside the
/// <see cref="AudioMixer"/>, registered as <see cref="PelvaLia.Core.Audio.SourceKind.GuestVoice"/> on the guest bus.
/// The dictionary below is guarded by _gate; <see cref="Write"/> is called from the
/// playback threads.
/// </summary>
public sealed class GuestVoices : IGuestVoices
{
    private readonly AudioMixer _mixer;
    private readonly object _gate = new();
    private readonly Dictionary<Guid, SourceIngest> _voices = new();

    public GuestVoices(AudioMixer mixer) => _mixer = mixer;

    /// <summary>Voice key: the uppercase, hyphenated participant GUID.</summary>
    public static string Key(Guid sourceId) => sourceId.ToString("D").ToUpperInvariant();

    public void Write(Guid sourceId, float[][] planar, int frames, int sampleRate)
    {
        SourceIngest ingest;
        lock (_gate)
        {
            // A mixer source is created lazily on a participant's first audio, on the Guest bus with
            // a 0.25 s ring. It is removed only through Release.
            if (!_voices.TryGetValue(sourceId, out var found))
            {
                _voices[sourceId] = found = new SourceIngest(
                    _mixer.AddSource(Key(sourceId), PelvaLia.Core.Audio.SourceKind.GuestVoice, MixerBus.Guest, 0.25),
                    _mixer.SampleRate);
            }

            ingest = found;
        }

        // Writing happens outside the gate so one voice's write does not block other voices'
        // lookups.
        ingest.Write(planar, frames, sampleRate);
    }

    public void Release(Guid sourceId)
    {
        lock (_gate)
        {
            // RemoveSource is called only for a source this class added, using the same key.
            if (_voices.Remove(sourceId)) _mixer.RemoveSource(Key(sourceId));
        }
    }
}

/// <summary>
/// Program tap that produces the guests' return feed: the program is summed to mono,
/// optionally run through the return-feed mix, converted to 16-bit PCM and written to
/// the <see cref="LiveKitGuestRoom"/>.
/// </summary>
public sealed class GuestReturnFeedTap : IProgramTap
{
    private readonly LiveKitGuestRoom _room;
    private readonly ReturnFeedMix? _ifb;

    private short[] _buffer;
    private float[] _mono;
    private float[] _mixed;

    public GuestReturnFeedTap(LiveKitGuestRoom room, ReturnFeedMix? ifb = null)
    {
        _room = room;
        _ifb = ifb;
        _buffer = Array.Empty<short>();
        _mono = Array.Empty<float>();
        _mixed = Array.Empty<float>();
    }

    /// <summary>
    /// Sum-to-mono, optional return-feed mix, then clamp + quantize to int16 PCM.
    /// </summary>
    public void OnProgram(ReadOnlySpan<float> left, ReadOnlySpan<float> right, in ProgramBlockInfo info)
    {
        int frames = left.Length;
        // All three buffers grow together to the largest block seen, are reused across calls, and
        // never shrink.
        if (_buffer.Length < frames)
        {
            _buffer = new short[frames];
            _mono = new float[frames];
            _mixed = new float[frames];
        }

        for (int i = 0; i < frames; i++)
        {
            // Averaging keeps identical full-scale channels at full scale. For example, L=1,R=1
            // gives 1 and L=1,R=-1 gives 0.
            _mono[i] = (left[i] + right[i]) * 0.5f;
        }

        ReadOnlySpan<float> mono = _mono.AsSpan(0, frames);
        if (_ifb != null)
        {
            // The rate is updated every block, before Mix runs.
            _ifb.SampleRate = info.SampleRate;
            _ifb.Mix(mono, _mixed.AsSpan(0, frames));
            mono = _mixed.AsSpan(0, frames);
        }

        for (int i = 0; i < frames; i++)
        {
            // The cast truncates toward zero. For example, 0.5 gives 16383, -1 gives -32767, and
            // anything beyond ±1 is clamped.
            _buffer[i] = (short)Math.Clamp(mono[i] * 32767f, -32768f, 32767f);
        }

        // _buffer may be longer than the block; frames says how many samples are valid.
        _room.WriteReturnFeed(_buffer, frames);
    }

    void IProgramTap.OnProgram(ReadOnlySpan<float> left, ReadOnlySpan<float> right, in ProgramBlockInfo info) =>
        OnProgram(left, right, in info);
}
