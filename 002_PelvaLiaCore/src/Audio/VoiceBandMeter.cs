namespace PelvaLia.Core.Audio;

/// <summary>
/// How much of a microphone's energy falls in the speech band, 300 Hz–3.4 kHz: the band's RMS level and its share
/// of all recorded energy, updated with every buffer passed to <see cref="Process"/>.
/// </summary>
public sealed class VoiceBandMeter
{
    /// <summary>What counts as the band: the ordinary speech range, lower edge to upper edge.</summary>
    public const double LowEdgeHz = 300, HighEdgeHz = 3400;

    double _rate;
    Bq _hp, _lp;
    /// <summary>
    /// Volatile so a reader on another thread sees the latest values. The two fields are written
    /// one after the other, so a reader may pair a new BandRms with an older Ratio.
    /// </summary>
    volatile float _bandRms, _ratio;

    public float BandRms => _bandRms;
    /// <summary>Share of recorded energy inside the band.</summary>
    public float Ratio => _ratio;

    public void Process(ReadOnlySpan<float> samples, double sampleRate)
    {
        // An empty buffer would divide by zero below. A rate of zero or less would give filters
        // with no meaning.
        if (samples.Length == 0 || sampleRate <= 0) return;
        // Filters are rebuilt, and their state cleared, only when the rate changes. The first call
        // always builds them, because _rate starts at 0.
        if (sampleRate != _rate)
        {
            _rate = sampleRate;
            _hp = Bq.Make(LowEdgeHz, sampleRate, high: true);
            _lp = Bq.Make(HighEdgeHz, sampleRate, high: false);
        }
        float full = 0, band = 0;
        foreach (var x in samples)
        {
            // A high-pass followed by a low-pass in series passes only the band between the two
            // edges.
            var b = _lp.Process(_hp.Process(x));
            full += x * x;
            band += b * b;
        }
        _bandRms = MathF.Sqrt(band / samples.Length);
        // Near-silence gives a ratio of 0 rather than dividing by almost nothing. Filter ringing
        // can briefly push band energy above the full energy, so the ratio is capped at 1.
        _ratio = full > 1e-12f ? Math.Min(1f, band / full) : 0f;
    }

    /// <summary>A second-order section marking one edge of the band.</summary>
    struct Bq
    {
        public float B0, B1, B2, A1, A2, X1, X2, Y1, Y2;

        public static Bq Make(double f, double fs, bool high)
        {
            // The corner is held below 0.45 of the rate so w stays under Nyquist. At 6 kHz the
            // 3400 Hz edge becomes 2700 Hz.
            var w = 2 * Math.PI * Math.Min(f, fs * 0.45) / fs;
            var c = Math.Cos(w);
            var alpha = Math.Sin(w) / 1.4142;   // Q ≈ 1/√2
            var a0 = 1 + alpha;
            var b = new Bq
            {
                B0 = (float)((high ? (1 + c) : (1 - c)) / 2 / a0),
                B1 = (float)((high ? -(1 + c) : (1 - c)) / a0),
                B2 = (float)(((high ? (1 + c) : (1 - c)) / 2) / a0),
                A1 = (float)(-2 * c / a0),
                A2 = (float)((1 - alpha) / a0),
            };
            return b;
        }

        public float Process(float x)
        {
            // Direct form I: the last two inputs and outputs are kept separately.
            var y = B0 * x + B1 * X1 + B2 * X2 - A1 * Y1 - A2 * Y2;
            X2 = X1; X1 = x; Y2 = Y1; Y1 = y;
            return y;
        }
    }
}
