namespace PelvaLia.Core.Audio;

/// <summary>
/// Noise gate: downward expansion below threshold (ratio 20 = effectively a hard gate),
/// attack-and-release gain smoothing, and a floor that limits the attenuation.
/// </summary>
public sealed class NoiseGate
{
    private readonly double _sampleRate;
    private double _thresholdDb = -50.0;
    private double _ratio = 20.0;

    // Maximum attenuation the gate applies.
    private double _floorDb = -100.0;

    private double _openCoef;           // per-sample one-pole coefficients:
    private double _closeCoef;          // y' = a*y + (1-a)*target, higher a = longer.
    /// <summary>
    /// This starts at 0 dB, fully open, and Reset returns it there.
    /// </summary>
    private double _gainDb;             // current smoothed gate gain
    private double _envDb = -180.0;     // peak-detector envelope (instant attack, exp release)

    public NoiseGate(double sampleRate, double attackSeconds = 0.001, double releaseSeconds = 0.050)
    {
        _sampleRate = sampleRate;
        SetTimes(attackSeconds, releaseSeconds);
    }

    /// <summary>Master bypass; when false, Process leaves the audio untouched.</summary>
    public bool Enabled { get; set; }

    public void SetTimes(double attackSeconds, double releaseSeconds)
    {
        _openCoef = Math.Exp(-1.0 / (Math.Max(0.00001, attackSeconds) * _sampleRate));
        _closeCoef = Math.Exp(-1.0 / (Math.Max(0.00001, releaseSeconds) * _sampleRate));
    }

    public void Configure(double thresholdDb, double ratio = 20.0)
    {
        _thresholdDb = Math.Clamp(thresholdDb, -80.0, 0.0);
        // The ratio is only floored at 1, and a ratio of 1 makes GainDb always 0, so the gate
        // never attenuates.
        _ratio = Math.Max(1.0, ratio);
    }

    /// <summary>0 above threshold, (inDb - threshold) * (ratio - 1)
    /// below it (negative = attenuation, no lower than the floor); kept as a pure function so the on-screen graph point
    /// can call it without touching audio state.</summary>
    public double GainDb(double inDb)
    {
        if (inDb >= _thresholdDb) return 0.0;
        // For example, with threshold -50 and ratio 20, an input of -55 gives -95 dB, and -60
        // gives -190, which is held at the -100 floor.
        double g = (inDb - _thresholdDb) * (_ratio - 1.0);
        return Math.Max(_floorDb, g);
    }

    /// <summary>Last-computed gate gain, dB.</summary>
    public double CurrentGainDb => _gainDb;

    public void Process(Span<float> left, Span<float> right)
    {
        if (!Enabled) return;

        for (int i = 0; i < left.Length; i++)
        {
            float l = left[i];
            float r = right.IsEmpty ? l : right[i];
            float absMax = Math.Max(Math.Abs(l), Math.Abs(r));
            double inDb = absMax > 1e-9 ? 20.0 * Math.Log10(absMax) : -180.0;

            // Peak detector: instant attack, release at the close time constant.
            _envDb = inDb > _envDb ? inDb : _closeCoef * _envDb + (1.0 - _closeCoef) * inDb;

            // The target comes from the envelope rather than the current sample, so short dips
            // between peaks don't close the gate.
            double targetDb = GainDb(_envDb);
            // Rising gain opens at the attack rate. Falling gain closes at the release rate, after
            // the envelope has already decayed at that same rate.
            double a = targetDb > _gainDb ? _openCoef : _closeCoef;
            _gainDb = a * _gainDb + (1.0 - a) * targetDb;

            float g = (float)Math.Pow(10.0, _gainDb / 20.0);
            left[i] = l * g;
            if (!right.IsEmpty)
                right[i] = r * g;
        }
    }

    public void Reset()
    {
        _envDb = -180.0;
        _gainDb = 0.0;
    }
}
