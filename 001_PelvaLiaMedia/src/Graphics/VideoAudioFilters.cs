using PelvaLia.Core.Audio;

namespace PelvaLia.Media.Graphics;

/// <summary>The audio clean-up an overlay video asks for (its VideoPlayerSpec switches).</summary>
public sealed record AudioFilterParameters
{
    public bool LowCut { get; init; }
    public float LowCutHz { get; init; } = 80;
    public bool HighCut { get; init; }
    public float HighCutHz { get; init; } = 12000;
    public bool Compressor { get; init; }
    public bool DeEsser { get; init; }
    public bool NoiseGate { get; init; }
    public float NoiseGateThresholdDb { get; init; } = -50;

    /// <summary>Whether any filter is on; with none, the samples pass untouched.</summary>
    public bool Any => LowCut || HighCut || Compressor || DeEsser || NoiseGate;
}

/// <summary>
/// Runs an overlay video's audio through the Core's effect chain (low cut, de-esser, gate,
/// compressor at their default settings) and a high-cut filter, on interleaved blocks.
/// </summary>
public sealed class VideoAudioFilters
{
    private readonly EffectChain _chain;
    private readonly Biquad[] _highCut;
    private readonly bool _useHighCut;
    private readonly int _channels;
    private float[] _left = [], _right = [];

    public VideoAudioFilters(AudioFilterParameters p, int sampleRate, int channels)
    {
        _channels = Math.Max(1, channels);
        _chain = new EffectChain(sampleRate);
        _chain.Apply(ChainParams.Off with
        {
            LowCut = p.LowCut, LowCutHz = Math.Clamp(p.LowCutHz, 20, 300),
            DeEsser = p.DeEsser,
            Gate = p.NoiseGate, GateThresholdDb = Math.Clamp(p.NoiseGateThresholdDb, -80, 0),
            Compressor = p.Compressor,
        });
        _useHighCut = p.HighCut;
        _highCut = new Biquad[_channels];
        for (int c = 0; c < _channels; c++)
            _highCut[c] = new Biquad(BiquadCoefficients.LowPass(p.HighCutHz, 0.707, sampleRate));
    }

    /// <summary>The gain an overlay video's audio plays at: nothing when its audio is off, else the
    /// fade gain times the master and the overlay's own volume.</summary>
    public static double Volume(bool playAudio, double fade, double master, double volume) =>
        playAudio ? Math.Max(0, fade) * Math.Max(0, master) * Math.Max(0, volume) : 0;

    /// <summary>Filters interleaved samples in place.</summary>
    public void Process(float[] interleaved)
    {
        int frames = interleaved.Length / _channels;
        if (_left.Length < frames) { _left = new float[frames]; _right = new float[frames]; }
        var left = _left.AsSpan(0, frames);
        var right = _right.AsSpan(0, frames);
        for (int i = 0; i < frames; i++)
        {
            left[i] = interleaved[i * _channels];
            right[i] = _channels > 1 ? interleaved[i * _channels + 1] : left[i];
        }
        _chain.Process(left, right);
        for (int i = 0; i < frames; i++)
        {
            float l = left[i], r = right[i];
            if (_useHighCut)
            {
                l = (float)_highCut[0].Process(l);
                if (_channels > 1) r = (float)_highCut[1].Process(r);
            }
            interleaved[i * _channels] = l;
            if (_channels > 1) interleaved[i * _channels + 1] = r;
        }
    }
}
