namespace PelvaLia.Core.Audio;

/// <summary>
/// Streaming windowed-sinc resampler for feeding a program mix into a speech
/// recognizer at a different rate.
///
/// History carry: trailing input frames are prepended to every block as left
/// context, and an output sample whose window is not yet complete is held to the
/// next call. Hann-windowed sinc, ±16 taps, anti-aliased when downsampling
/// (cutoff = min(1, outRate/inRate)).
///
/// Allocation-free after construction. Same-rate configs pass through untouched.
/// </summary>
public sealed class StreamResampler
{
    private const int Taps = 16;

    public double InputRate { get; }
    public double OutputRate { get; }

    /// <summary>True when no conversion is needed — Process just copies.</summary>
    public bool IsPassThrough => Math.Abs(InputRate - OutputRate) < 0.5;

    private readonly double _ratio;          // input frames advanced per output frame
    private readonly float[] _history;       // trailing input frames carried to the next block
    private readonly float[] _scratch;       // history + current block
    private double _pos;                      // next output position, relative to current block start
    private int _histCount;                  // valid frames in history

    /// <summary>Capacity for the conversion path. maxInputFrames is the largest
    /// block Process will be handed.</summary>
    public StreamResampler(double inputRate, double outputRate, int maxInputFrames = 8192)
    {
        _ratio = inputRate / outputRate;
        InputRate = inputRate;
        OutputRate = outputRate;
        // History holds 2 * Taps + 2 = 34 frames, enough left context for one full 32-frame
        // window.
        _history = new float[(Taps * 2) + 2];
        // A block larger than maxInputFrames does not fit here, so Process throws for it.
        _scratch = new float[maxInputFrames + _history.Length];
        _pos = 0;
    }

    /// <summary>Upper bound on output frames Process may emit for a block of
    /// inputFrames — size the output buffer with this.</summary>
    public static int OutputCapacity(int inputFrames, double inputRate, double outputRate)
        => (int)Math.Ceiling(inputFrames * outputRate / inputRate) + 1;

    /// <summary>
    /// Resample one mono block. Output frames are emitted until the next sinc window
    /// would need input beyond this block (held to the next call). Returns the number
    /// of frames written to <paramref name="output"/>.
    /// </summary>
    public int Process(ReadOnlySpan<float> input, Span<float> output)
    {
        // Rates within 0.5 Hz are copied straight through. Input beyond the output length is
        // dropped, and history is left untouched.
        if (IsPassThrough)
        {
            var n = Math.Min(input.Length, output.Length);
            input[..n].CopyTo(output);
            return n;
        }

        var hist = _histCount;
        var total = hist + input.Length;                 // frames in _scratch
        if (total > _scratch.Length)
            throw new ArgumentException("input block too large");

        // scratch = history + block
        _history.AsSpan(_history.Length - hist, hist).CopyTo(_scratch);
        input.CopyTo(_scratch.AsSpan(hist));

        var written = 0;
        while (written < output.Length)
        {
            // center of output sample in scratch coordinates
            var center = _pos + hist;
            // Each window spans 32 frames. For center 20.3, first is 5 and last is 36.
            var first = (int)Math.Floor(center) - Taps + 1;
            var last = first + (2 * Taps) - 1;
            // This output position is kept in _pos and retried on the next call, once more input
            // has arrived.
            if (last >= total) break; // window not complete — carry to next block

            double acc = 0;
            // Downsampling lowers the cutoff to suppress aliasing. Going from 48000 to 16000 gives
            // ratio 3 and cutoff 1/3.
            var cutoff = Math.Min(1.0, 1.0 / _ratio);
            for (var std = first; std <= last; std++)
            {
                var x = std - center;                    // frames relative to center
                var hann = 0.5 * (1.0 + Math.Cos(Math.PI * x / Taps));
                // As x approaches 0 the sinc term tends to cutoff, and this branch also avoids
                // dividing by zero.
                var sinc = Math.Abs(x) < 1e-9 ? cutoff : Math.Sin(Math.PI * x * cutoff) / (Math.PI * x);
                // Negative indices fall before the first block and read as silence.
                float sample = std >= 0 ? _scratch[std] : 0; // pre-stream zeros
                acc += sample * sinc * hann;
            }
            output[written++] = (float)acc;
            _pos += _ratio;
        }

        // retain the trailing frames of the combined stream as history
        var keep = Math.Min(total, _history.Length);
        _scratch.AsSpan(total - keep, keep).CopyTo(_history.AsSpan(_history.Length - keep));
        // re-home _pos onto the next block
        _pos -= input.Length;
        // don't let buffered-but-uncommitted windows drift the base forever
        if (_pos < -hist) _pos = -hist;
        _histCount = keep;

        return written;
    }

    public void Reset()
    {
        // After a reset, the next block is again filtered against silent pre-stream context.
        _pos = 0;
        _histCount = 0;
        Array.Clear(_history);
    }
}
