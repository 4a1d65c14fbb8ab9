namespace PelvaLia.Core.Audio;

/// <summary>
/// Feed-forward downward compressor with a soft knee:
/// dB in/out so the curve can be inspected/plotted,
/// one envelope follower shared across both channels, and a fixed
/// make-up gain of min(12, -threshold*(1-1/ratio)/2) so heavy settings don't drop the output.
/// </summary>
public sealed class Compressor
{
    private readonly double _sampleRate;
    private double _thresholdDb = -24.0;
    private double _ratio = 4.0;
    private double _kneeDb = 10.0;   // 40/ratio for the default 4:1 ratio
    private double _makeupDb;        // Configure() derives this from threshold+ratio
    private double _attackCoef;      // per-sample smoothing multipliers:
    private double _releaseCoef;     // 0..1, closer to 1 = slower. Defaults = 5 ms / 50 ms.
    private double _grDb;            // smoothed gain reduction state (<= 0)

    public Compressor(double sampleRate, double attackSeconds = 0.005, double releaseSeconds = 0.050)
    {
        _sampleRate = sampleRate;
        // _sampleRate must be assigned first because SetTimes divides by it. With 0, both
        // coefficients would come out 0, meaning no smoothing at all.
        SetTimes(attackSeconds, releaseSeconds);
    }

    /// <summary>Master bypass; when false, Process leaves the audio untouched.</summary>
    public bool Enabled { get; set; }

    public void SetTimes(double attackSeconds, double releaseSeconds)
    {
        // The coefficient is exp(-1/(t*fs)), so 5 ms at 48 kHz gives exp(-1/240) ≈ 0.9958. The 10
        // µs floor keeps zero or negative times finite.
        _attackCoef = Math.Exp(-1.0 / (Math.Max(0.00001, attackSeconds) * _sampleRate));
        _releaseCoef = Math.Exp(-1.0 / (Math.Max(0.00001, releaseSeconds) * _sampleRate));
    }

    public void Configure(double thresholdDb, double ratio)
    {
        _thresholdDb = Math.Clamp(thresholdDb, -60.0, 0.0);
        _ratio = Math.Clamp(ratio, 1.0, 20.0);
        _kneeDb = Math.Min(40.0, Math.Max(0.1, 40.0 / _ratio));
        // For example, -24 dB at 4:1 gives 24*0.75/2 = 9 dB, while -60 dB at 20:1 would give 28.5
        // and is capped to 12. A ratio of 1 gives 0.
        _makeupDb = Math.Min(12.0, -_thresholdDb * (1.0 - 1.0 / _ratio) / 2.0);
    }

    /// <summary>Fixed make-up gain derived from threshold/ratio; 0 until Configure() runs.</summary>
    public double MakeupDb => _makeupDb;

    /// <summary>Knee width in dB: 40 / ratio, kept between 0.1 and 40, recomputed by Configure() from the
    /// ratio; 10 until Configure() runs.</summary>
    public double KneeDb => _kneeDb;

    /// <summary>Output level in dB for a given input level — pure curve preview for the graph
    /// point, no state or side effects: the compressor math below,
    /// not its application to audio.</summary>
    public double OutputDb(double inDb)
    {
        double d = inDb - _thresholdDb;
        if (2.0 * d < -_kneeDb) return inDb;                                   // below knee
        // The quadratic knee meets the straight above-knee line at its top edge, d = knee/2. With
        // the defaults, -24 dB in gives about -24.94 dB out.
        if (2.0 * Math.Abs(d) <= _kneeDb)                                      // in knee (soft transition)
            return inDb + (1.0 / _ratio - 1.0) * (d + _kneeDb / 2.0) * (d + _kneeDb / 2.0) / (2.0 * _kneeDb);
        return _thresholdDb + d / _ratio;                                      // above knee
    }

    /// <summary>
    /// right is either empty for mono or at least as long as left, since left's length sets the
    /// loop.
    /// </summary>
    public void Process(Span<float> left, Span<float> right)
    {
        if (!Enabled) return;

        // Make-up multiplies every sample, including those below threshold; 9 dB is about ×2.82.
        double makeup = Math.Pow(10.0, _makeupDb / 20.0);
        for (int i = 0; i < left.Length; i++)
        {
            float l = left[i];
            float r = right.IsEmpty ? l : right[i];
            float absMax = Math.Max(Math.Abs(l), Math.Abs(r));
            double inDb = absMax > 1e-9 ? 20.0 * Math.Log10(absMax) : -180.0;

            double gr = OutputDb(inDb) - inDb;                                 // <= 0

            // One-pole smoother on the gain-reduction value: the attack time constant applies
            // while reduction deepens (gr falling), the release time constant while it recovers.
            double coef = gr < _grDb ? _attackCoef : _releaseCoef;
            _grDb = coef * _grDb + (1.0 - coef) * gr;

            float g = (float)(Math.Pow(10.0, _grDb / 20.0) * makeup);
            left[i] = l * g;
            if (!right.IsEmpty)
                right[i] = r * g;
        }
    }

    public void Reset()
    {
        _grDb = 0.0;
    }
}
