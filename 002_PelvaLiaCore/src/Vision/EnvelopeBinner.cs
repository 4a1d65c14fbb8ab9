namespace PelvaLia.Core.Vision;

/// <summary>Folds a float audio stream into a fixed-rate envelope: mix to mono, decimate to the
/// analysis rate, and average the absolute value over each bin. Fed incrementally, so the
/// stream is reduced without materialising its PCM. Constant memory, streaming.
/// </summary>
public sealed class EnvelopeBinner
{
    readonly MonoDownsampler _resampler;
    readonly int _samplesPerBin;
    readonly List<float> _bins = new();
    readonly List<float> _scratch = new();
    float[] _mono = Array.Empty<float>();
    double _sum;
    int _count;

    public EnvelopeBinner(int inputRate, int channels, int decodeRate = 8000, double binRate = 100)
    {
        _resampler = new MonoDownsampler(inputRate, decodeRate);
        Channels = Math.Max(1, channels);
        // Samples per bin at the decimated rate, e.g. 8000 / 100 = 80, never below 1.
        _samplesPerBin = Math.Max(1, (int)Math.Round(decodeRate / binRate));
    }

    public int Channels { get; }
    public int BinCount => _bins.Count;

    /// <summary>Feed interleaved float frames of the source rate.</summary>
    public void Add(ReadOnlySpan<float> interleaved)
    {
        // A trailing incomplete interleaved frame is ignored by the integer division.
        int frames = interleaved.Length / Channels;
        // Grow-only buffer reused across calls; only the first frames entries are valid.
        if (_mono.Length < frames) _mono = new float[frames];
        for (int f = 0; f < frames; f++)
        {
            float sum = 0f;
            for (int c = 0; c < Channels; c++) sum += interleaved[f * Channels + c];
            _mono[f] = sum / Channels;
        }
        // The resampler's output for this call is read from _scratch, so the previous call's
        // samples must go first.
        _scratch.Clear();
        _resampler.Process(_mono.AsSpan(0, frames), default, _scratch);
        foreach (float s in _scratch)
        {
            _sum += Math.Abs(s);
            // Sum and count carry over between Add calls, so bin edges do not depend on how the
            // stream is chunked.
            if (++_count == _samplesPerBin)
            {
                _bins.Add((float)(_sum / _samplesPerBin));
                _sum = 0;
                _count = 0;
            }
        }
    }

    /// <summary>Returns the bins, with the trailing partial bin averaged over its actual
    /// sample count.</summary>
    public float[] Finish()
    {
        // Copies rather than drains, so Add may continue afterwards; an empty stream returns an
        // empty array.
        var bins = new List<float>(_bins);
        if (_count > 0) bins.Add((float)(_sum / _count));
        return bins.ToArray();
    }
}
