using System.Collections.Generic;

namespace PelvaLia.Core.Vision;

// Mono mix plus an integer-ratio box filter: the classic 48 kHz stream
// down to 16 kHz is a 3:1 ratio, so every output sample is the mean of
// three input samples.  Non-integer ratios keep their fractional remainder
// across calls, so the weighting stays exact on a streaming input.
public sealed class MonoDownsampler
{
    private readonly int _inputRate;
    private readonly int _outputRate;
    /// <summary>
    /// Input samples per output sample. For example, 48000 / 16000 = 3.0 and 44100 / 16000 =
    /// 2.75625.
    /// </summary>
    private readonly double _step;
    /// <summary>
    /// Input samples already poured into the current output bin. It is always below _step, and
    /// right after an emit it is below 1.
    /// </summary>
    private double _phase;
    private double _sum;
    private double _weight;

    public MonoDownsampler(int inputRate, int outputRate)
    {
        _inputRate = inputRate;
        _outputRate = outputRate;
        _step = (double)inputRate / outputRate;
    }

    public int InputRate => _inputRate;
    public int OutputRate => _outputRate;

    // left/right are the two channels of one capture packet (equal lengths).
    // Appends the produced samples, in [-1, 1], to output.
    public void Process(ReadOnlySpan<float> left, ReadOnlySpan<float> right,
        List<float> output)
    {
        for (var i = 0; i < left.Length; i++)
        {
            // When right's length differs, for example an empty span for a mono capture, only left
            // is used.
            var mono = right.Length == left.Length
                ? (left[i] + right[i]) * 0.5f
                : left[i];

            // This input sample covers input interval [phase, phase + 1].
            // Accumulate its fraction that falls inside the current output
            // bin; each time a bin completes, emit the true weighted average
            // and carry the remainder into the next bin.
            var remaining = _step - _phase;
            // Strictly greater, so a sample with exactly 1.0 left closes the bin with nothing
            // carried. At 3:1 every third sample emits.
            if (remaining > 1.0)
            {
                _sum += mono;
                _weight += 1.0;
                _phase += 1.0;
            }
            else
            {
                // At 2.75625 the third sample adds 0.75625 of itself and emits, and its other
                // 0.24375 seeds the next bin.
                _sum += mono * remaining;
                _weight += remaining;
                output.Add((float)(_sum / _weight));
                var carried = 1.0 - remaining;
                _sum = mono * carried;
                _weight = carried;
                _phase = carried;
            }
        }
    }

    /// <summary>
    /// Call this between streams, or a partial bin would blend old audio into the first new sample.
    /// </summary>
    public void Reset()
    {
        _phase = 0;
        _sum = 0;
        _weight = 0;
    }
}
