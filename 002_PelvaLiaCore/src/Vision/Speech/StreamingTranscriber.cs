using System.Runtime.InteropServices;
using PelvaLia.Core.Scripture;

namespace PelvaLia.Core.Vision.Speech;

/// <summary>
/// Silence-gated streaming recognition over continuous audio (ADR-010): EnergyVad segmentation,
/// interim decodes of the open segment, settled text on pause. Source-agnostic — feed it any
/// PCM via <see cref="Feed"/> and drive <see cref="Step"/> once per process interval.
/// </summary>
public sealed class StreamingTranscriber : IScriptureTranscriptSource
{
    private readonly ISpeechRecognizerBackend _backend;
    private readonly SpeechWindowSettings _s;
    private readonly object _gate = new();
    private readonly List<float> _buffer = new();
    private EnergyVad _vad = null!;

    private long _bufferStart;            // absolute sample index of _buffer[0]
    private long _total;                  // absolute samples fed so far
    private long _vadPos;                 // next absolute sample to classify
    private bool _active;                 // a voiced segment is open
    private long _segmentStart;           // absolute start of the pre-rolled segment audio
    private long _lastSpeechEnd;          // absolute end (exclusive) of the most recent voiced frame
    private long _voicedSamples;          // voiced audio accumulated in this segment
    private long _lastDecodeTotal;        // _total at the last interim-or-final decode
    private string _lastText = "";        // last interim text emitted

    public event Action<string>? Progress;
    public event Action<string>? Final;

    public StreamingTranscriber(ISpeechRecognizerBackend backend, SpeechWindowSettings? settings = null)
    {
        _backend = backend;
        _s = settings ?? new SpeechWindowSettings();
    }

    private EnergyVad Vad => _vad ??= new EnergyVad(_s);

    /// <summary>True while a voiced segment is open — callers may layer their own gating on this.</summary>
    public bool IsSegmentOpen { get { lock (_gate) return _active; } }

    /// <summary>Append audio. Thread-safe; call continuously from a capture callback.</summary>
    public void Feed(ReadOnlySpan<float> pcm)
    {
        lock (_gate)
        {
            _buffer.AddRange(pcm.ToArray());
            _total += pcm.Length;
            int frame = Vad.FrameSamples;
            // Only whole frames are classified; a shorter remainder waits for the next Feed.
            while (_vadPos + frame <= _total)
            {
                int localStart = (int)(_vadPos - _bufferStart);
                bool voiced = Vad.IsSpeech(CollectionsMarshal.AsSpan(_buffer).Slice(localStart, frame));
                if (voiced)
                {
                    if (!_active)
                    {
                        _active = true;
                        // Pre-roll reaches *behind* the speech onset, so it must be clamped to
                        // buffered audio.
                        _segmentStart = Math.Max(_bufferStart, _vadPos - (long)(_s.PreRollSeconds * _s.SampleRate));
                        _voicedSamples = 0;
                        // Starting from the current total means the first interim needs further
                        // speech and a full process interval after the onset.
                        _lastDecodeTotal = _total;
                        _lastText = "";
                    }
                    _voicedSamples += frame;
                    _lastSpeechEnd = _vadPos + frame;
                }
                _vadPos += frame;
            }
        }
    }

    /// <summary>
    /// One processing tick: evaluates segmentation, closes finished segments, re-decodes the open
    /// one. Returns true when a decode happened.
    /// </summary>
    public bool Step()
    {
        string? interim = null;
        string? finalText = null;
        bool decoded = false;
        lock (_gate)
        {
            // Idle ticks still trim, which keeps the buffer to about pre-roll plus one frame
            // during silence.
            if (!_active) { TrimIdle(); return false; }

            double sr = _s.SampleRate;
            // Silence includes the unclassified tail; at 16000 Hz the 0.7 s pause is 11200 samples
            // past the last voiced frame.
            double silence = (_total - _lastSpeechEnd) / sr;
            double span = (_total - _segmentStart) / sr;

            // Span includes the pre-roll, so the 20 s watchdog (320000 samples) fires slightly
            // before 20 s of actual speech.
            if (silence >= _s.PauseSeconds || span >= _s.MaxSegmentSeconds)
            {
                (finalText, decoded) = Close();
            }
            else if (_lastDecodeTotal < _lastSpeechEnd && (_total - _lastDecodeTotal) / sr >= _s.ProcessIntervalSeconds)
            {
                // New voiced audio since the last decode and enough of it to be worth a pass:
                // refresh the interim. (No fresh voiced audio ⇒ nothing changed ⇒ skip, e.g.
                // during the pause window before the segment closes.)
                if (_voicedSamples / sr >= _s.MinSpeechSeconds)
                {
                    // Under MinSpeechSeconds of voiced audio (0.3 s by default) there is no
                    // interim decode.
                    var r = Decode();
                    decoded = true;
                    _lastDecodeTotal = _total;
                    // A rejected decode becomes empty and, when it differs, is still emitted so an
                    // earlier interim is cleared.
                    string t = SpeechTextFilter.Accept(r.Text, r.NoSpeechProbability, _s) ?? "";
                    if (t != _lastText) { _lastText = t; interim = t; }
                }
            }
        }
        // Fire events outside _gate so consumers never run while the lock is held.
        if (interim != null) Progress?.Invoke(interim);
        if (finalText != null) Final?.Invoke(finalText);
        return decoded;
    }

    /// <summary>Stop recording: close any open segment and flush it as a final.</summary>
    public void Flush()
    {
        string? final = null;
        lock (_gate) { if (_active) final = Close().Item1; }
        if (final != null) Final?.Invoke(final);
    }

    /// <summary>Closes the open segment; the final is the last interim, re-decoded if it
    /// missed the tail of the speech.</summary>
    private (string? text, bool decoded) Close()
    {
        string? final = null;
        bool decoded = false;
        // A segment with under MinSpeechSeconds of voiced audio closes with no decode and no
        // final.
        if ((double)_voicedSamples / _s.SampleRate >= _s.MinSpeechSeconds)
        {
            string text = _lastText;
            // The last interim is reused unless voiced audio arrived after it was decoded.
            if (_lastDecodeTotal < _lastSpeechEnd)
            {
                var r = Decode();
                decoded = true;
                text = SpeechTextFilter.Accept(r.Text, r.NoSpeechProbability, _s) ?? "";
            }
            if (text.Length > 0) final = text;
        }
        _active = false;
        _lastText = "";
        _voicedSamples = 0;
        // Trimming is allowed here because the segment is already closed; the kept tail lets the
        // next pre-roll reach back.
        TrimIdle();
        return (final, decoded);
    }

    /// <summary>Decode the open segment with the recognizer backend.</summary>
    private Recognition Decode()
    {
        // This is non-negative because trimming happens only while no segment is open and the
        // start was clamped to the buffer.
        int localStart = (int)(_segmentStart - _bufferStart);
        var span = CollectionsMarshal.AsSpan(_buffer);
        // The span points into the list and is valid only for this call, while _gate stops Feed
        // from growing it; it runs to all fed audio, including the unclassified tail.
        return _backend.Recognize(span.Slice(localStart));
    }

    private void TrimIdle()
    {
        // The extra frame keeps _vadPos, which lags _total by less than a frame, inside the
        // buffer; at defaults that is 6400 samples plus one frame.
        long keepFrom = (long)(_s.PreRollSeconds * _s.SampleRate) + Vad.FrameSamples;
        long cutTo = _total - keepFrom;        // _vadPos can lag `total` by a sub-frame remainder; that tail is still unclassified
        int drop = (int)Math.Min(_buffer.Count, Math.Max(0, cutTo - _bufferStart));
        if (drop <= 0) return;
        _buffer.RemoveRange(0, drop);
        _bufferStart += drop;
    }
}
