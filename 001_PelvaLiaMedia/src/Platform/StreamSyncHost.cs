using PelvaLia.Media.Capture;
using PelvaLia.Core.Audio;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Recording;
using PelvaLia.Core.Streaming;

namespace PelvaLia.Media.Platform;

/// <summary>
/// Holds the program frame and the program audio back together while one camera catches
/// up, for every destination of the program rather than the recording alone.
/// </summary>
public sealed class StreamSyncHost
{
    private readonly Func<bool> _enabled;
    private readonly Func<bool> _sending; 
    private readonly Func<double> _ceiling;
    private readonly Func<double> _soundOffsetMs;
    private readonly Func<double> _framePeriod;
    private readonly Func<bool> _recordingActive;
    private readonly Action<TimeSpan> _setRecordingSoundHold;
    private readonly Action<AudioBuffer> _sendStreamAudio;

    /// <summary>
    /// The cast selects the constructor for a null callback. Frames are pulled through Frame rather
    /// than pushed.
    /// </summary>
    private readonly ProgramFrameSync<IVideoFrame> _frames = new(null);
    private readonly StreamAudioDelayLine _delay = new();
    private bool _session;

    /// <param name="sending">True while the program goes to a destination.</param>
    public StreamSyncHost(Func<bool> enabled, Func<bool> sending, Func<bool> recordingActive, Func<double> ceiling,
        Func<double> soundOffsetMs, Func<double> framePeriod, Action<TimeSpan> setRecordingSoundHold, Action<AudioBuffer> sendStreamAudio)
    {
        _enabled = enabled;
        _sending = sending;
        _recordingActive = recordingActive;
        _ceiling = ceiling;
        _soundOffsetMs = soundOffsetMs;
        _framePeriod = framePeriod;
        _setRecordingSoundHold = setRecordingSoundHold;
        _sendStreamAudio = sendStreamAudio;
    }

    /// <summary>How long the output is held and which camera is the reason.</summary>
    public (double Seconds, string? Camera)? Hold
    {
        get
        {
            if (_frames.Hold is not { } hold) return null;
            return (hold, _frames.SlowestCamera?.Item1);
        }
    }

    /// <summary>Starts a new pass and re-evaluates the hold.</summary>
    public void BeginTick()
    {
        // Closing the previous pass before opening the next keeps passes from overlapping.
        _frames.EndPass();
        _frames.BeginPass();
        Evaluate();
    }

    /// <summary>The frame the hold calls for from this camera now.</summary>
    public IVideoFrame? Held(Guid id, string name, IVideoFrame live)
    {
        double now = HostClock.Now;
        // The copy delegate lets a held frame outlive the camera's own one. A frame with no CPU
        // copy yields null from the copy.
        _frames.Observe(id, name, live, live.CaptureTimeSeconds, now, _framePeriod(), CopyFrame, false);
        return _frames.Frame(id, now);
    }

    /// <summary>
    /// A private copy of a CPU frame, kept once the camera moves on. A frame without a
    /// CPU copy gives null.
    /// </summary>
    private static IVideoFrame? CopyFrame(IVideoFrame f) =>
        f.ReadCpuCopy() is not { } copy
            ? null
            : new CopiedFrame(new BgraFrame(copy.Data.ToArray(), copy.Width, copy.Height, copy.Stride, copy.Order),
                              f.CaptureTimeSeconds, f.Sequence);

    private void Evaluate()
    {
        // Recording alone never starts a session, but it keeps an existing one alive after sending
        // stops.
        bool wanted = _enabled() && (_sending() || (_session && _recordingActive()));
        if (!wanted)
        {
            // Leaving the session releases every hold once.
            if (_session)
            {
                _session = false;
                _frames.SetHold(null);
                _delay.SetHold(0);
                _setRecordingSoundHold(TimeSpan.Zero);
            }
            return;
        }

        _session = true;
        double target = StreamSyncPlan.Target(_frames.Latencies, _ceiling());
        double? hold = StreamSyncPlan.Next(_frames.Hold, target, _framePeriod(), _sending() || _recordingActive());
        // A null plan leaves every hold as it is. Picture, stream sound and recording sound are
        // only ever changed together here.
        if (hold is not { } seconds) return;

        _frames.SetHold(seconds);
        // The sound hold is derived from the picture hold and the configured offset in
        // milliseconds.
        double sound = StreamSyncPlan.SoundHold(seconds, _soundOffsetMs());
        _delay.SetHold(sound);
        _setRecordingSoundHold(TimeSpan.FromSeconds(sound));
    }

    /// <summary>Feeds the program audio through the same hold as its picture.</summary>
    public void Audio(AudioBuffer buffer)
    {
        // Untouched when nothing is held, so a single-camera recording pays nothing.
        if (!_session && _delay.CurrentHold <= 0)
        {
            _sendStreamAudio(buffer);
            return;
        }

        // One host time for the whole buffer, so the hold clock and the chunks agree.
        int frames = buffer.FrameCount;
        // The buffer is read as interleaved stereo, with left at even indices and right at odd
        // ones. For example, 480 frames take 960 samples.
        var left = new float[frames];
        var right = new float[frames];
        ReadOnlySpan<float> samples = buffer.Samples.Span;
        for (int i = 0; i < frames; i++)
        {
            left[i] = samples[i * 2];
            right[i] = samples[i * 2 + 1];
        }
        double now = HostClock.Now;
        foreach (var released in _delay.Push(new AudioChunk(left, right, frames, buffer.SampleRate), now, now))
        {
            AudioChunk chunk = released.Chunk;
            var interleaved = new float[chunk.Frames * 2];
            for (int i = 0; i < chunk.Frames; i++)
            {
                interleaved[i * 2] = chunk.Left[i];
                interleaved[i * 2 + 1] = chunk.Right[i];
            }
            // Every chunk released by this push carries the host time of the buffer that pushed it
            // out.
            _sendStreamAudio(new AudioBuffer(interleaved, chunk.SampleRate, 2, buffer.HostTime));
        }
    }

    /// <summary>
    /// Only the audio delay is cleared; the frame hold and the session flag are untouched.
    /// </summary>
    public void Reset() => _delay.Reset();

    /// <summary>A frame the hold has taken, kept while the source's own one moves on.</summary>
    private sealed class CopiedFrame : IVideoFrame
    {
        private readonly BgraFrame _copy;
        private readonly double _captured;
        private readonly long _sequence;

        public CopiedFrame(BgraFrame copy, double captured, long sequence)
        {
            _copy = copy;
            _captured = captured;
            _sequence = sequence;
        }

        public int Width => _copy.Width;
        public int Height => _copy.Height;
        public double CaptureTimeSeconds => _captured;
        public long Sequence => _sequence;
        /// <summary>
        /// There is no GPU texture, so consumers must read the CPU copy.
        /// </summary>
        public object? NativeTexture => null;
        public BgraFrame? ReadCpuCopy() => _copy;
        /// <summary>
        /// The copy is a managed array, so there is nothing to release.
        /// </summary>
        public void Dispose() { }
    }
}
