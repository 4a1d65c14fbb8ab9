namespace PelvaLia.Core.Audio;

/// <summary>A per-channel delay used to keep every camera in sync.</summary>
/// <remarks>
/// A power-of-two ring; delay changes ease over a short crossfade rather than stepping, because a step in the delay
/// is a click.
/// </remarks>
public sealed class DelayLine
{
    private readonly float[] _l, _r;
    private readonly int _mask;
    private readonly int _fadeSamples;
    private int _write;
    private int _delay;
    private int _oldDelay;
    private int _fadeLeft;

    /// <param name="maxDelaySeconds">Longest delay the line must be able to hold.</param>
    /// <param name="crossfadeSeconds">How long a delay change takes to land.</param>
    public DelayLine(double sampleRate, double maxDelaySeconds, double crossfadeSeconds = 0.005)
    {
        int size = 1;
        // Example: 1 s at 48 kHz needs 48002 slots, so the ring becomes 65536 and MaxDelaySamples
        // is 65534.
        int want = (int)Math.Ceiling(maxDelaySeconds * sampleRate) + 2;
        while (size < want) size <<= 1;
        _l = new float[size];
        _r = new float[size];
        _mask = size - 1;
        // At least one sample, so the fade step never divides by zero. 5 ms at 48 kHz gives 240
        // samples.
        _fadeSamples = Math.Max(1, (int)Math.Round(crossfadeSeconds * sampleRate));
        SampleRate = sampleRate;
    }

    public double SampleRate { get; }
    public int MaxDelaySamples => _mask - 1;
    public int DelaySamples => _delay;
    public double DelaySeconds => _delay / SampleRate;

    /// <summary>
    /// Negative times count as zero and are rounded to the nearest sample.
    /// </summary>
    public void SetDelaySeconds(double seconds) => SetDelaySamples((int)Math.Round(Math.Max(0, seconds) * SampleRate));

    public void SetDelaySamples(int samples)
    {
        samples = Math.Clamp(samples, 0, MaxDelaySamples);
        // An unchanged delay returns early, so a fade already running is not restarted.
        if (samples == _delay) return;
        _oldDelay = _delay;
        _delay = samples;
        _fadeLeft = _fadeSamples;
    }

    /// <summary>Delays both channels, in place, in step with each other.</summary>
    public void Process(Span<float> left, Span<float> right)
    {
        // Even with no delay, the input is still written into the ring, so a later delay change
        // has history to read.
        if (_delay == 0 && _fadeLeft == 0 && _oldDelay == 0)
        {
            for (int i = 0; i < left.Length; i++)
            {
                _l[_write] = left[i];
                // An empty right span means mono: the right ring mirrors the left.
                _r[_write] = right.IsEmpty ? left[i] : right[i];
                _write = (_write + 1) & _mask;
            }
            return;
        }
        for (int i = 0; i < left.Length; i++)
        {
            float l = left[i], rr = right.IsEmpty ? l : right[i];
            _l[_write] = l;
            _r[_write] = rr;
            // Masking wraps a negative difference because the size is a power of two. With a ring
            // of 16, write 3 and delay 10 read slot 9.
            int src = (_write - _delay) & _mask;
            float ol = _l[src], or = _r[src];
            if (_fadeLeft > 0)
            {
                int oldSrc = (_write - _oldDelay) & _mask;
                // t runs from 0, all old delay, up to (n-1)/n. The new delay takes over fully once
                // _fadeLeft reaches 0.
                float t = 1 - (float)_fadeLeft / _fadeSamples;
                ol = _l[oldSrc] * (1 - t) + ol * t;
                or = _r[oldSrc] * (1 - t) + or * t;
                _fadeLeft--;
            }
            // The write position advances after the reads, so a delay of 0 returns the sample just
            // written.
            _write = (_write + 1) & _mask;
            left[i] = ol;
            if (!right.IsEmpty) right[i] = or;
        }
    }

    /// <summary>Clears the history and ends any running fade.</summary>
    public void Reset()
    {
        // The delay settings and write position are kept; only the history and any running fade
        // are cleared.
        Array.Clear(_l); Array.Clear(_r); _fadeLeft = 0;
    }
}
