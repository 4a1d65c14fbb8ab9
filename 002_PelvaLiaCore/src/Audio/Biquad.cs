/*
 * Provides second-order IIR filtering: BiquadCoefficients builds coefficient sets (cookbook high
 * pass, low pass, peaking and high shelf, plus the two K-weighting stages), and Biquad runs
 * samples through one set while keeping its own two-sample history. Coefficients are stored
 * already divided by a0, so Process never divides. Setting Coefficients keeps the history, so
 * Reset is needed to start an unrelated signal from silence.
 */
namespace PelvaLia.Core.Audio;

public readonly record struct BiquadCoefficients(double B0, double B1, double B2, double A1, double A2)
{
    /// <summary>
    /// With b0 = 1 and every other term zero, Process returns each input unchanged.
    /// </summary>
    public static BiquadCoefficients Identity => new(1, 0, 0, 0, 0);

    /// <summary>
    /// Dividing every term by a0 makes the stored set assume a0 = 1, which is the form Process's
    /// equation uses.
    /// </summary>
    private static BiquadCoefficients Norm(double b0, double b1, double b2, double a0, double a1, double a2)
        => new(b0 / a0, b1 / a0, b2 / a0, a1 / a0, a2 / a0);

    // RBJ Audio EQ Cookbook.
    public static BiquadCoefficients HighPass(double f, double q, double sampleRate)
    {
        // The clamped frequency keeps w between 0 and π: at 48 kHz a request for 30000 Hz becomes
        // 23520 Hz.
        double w = 2 * Math.PI * Clamp(f, sampleRate) / sampleRate;
        double cos = Math.Cos(w);
        double alpha = Math.Sin(w) / (2 * q);
        return Norm((1 + cos) / 2, -(1 + cos), (1 + cos) / 2, 1 + alpha, -2 * cos, 1 - alpha);
    }

    public static BiquadCoefficients LowPass(double f, double q, double sampleRate)
    {
        double w = 2 * Math.PI * Clamp(f, sampleRate) / sampleRate;
        double cos = Math.Cos(w);
        double alpha = Math.Sin(w) / (2 * q);
        return Norm((1 - cos) / 2, 1 - cos, (1 - cos) / 2, 1 + alpha, -2 * cos, 1 - alpha);
    }

    public static BiquadCoefficients Peaking(double f, double gainDb, double bandwidthOctaves, double sampleRate)
    {
        double a = Math.Pow(10, gainDb / 40.0);
        double w = 2 * Math.PI * Clamp(f, sampleRate) / sampleRate;
        double sin = Math.Sin(w), cos = Math.Cos(w);
        // The division by sin relies on the clamp keeping w away from 0 and π, where sin would be
        // zero.
        double alpha = sin * Math.Sinh(Math.Log(2) / 2 * bandwidthOctaves * w / sin);
        return Norm(1 + alpha * a, -2 * cos, 1 - alpha * a, 1 + alpha / a, -2 * cos, 1 - alpha / a);
    }

    public static BiquadCoefficients HighShelf(double f, double gainDb, double slope, double sampleRate)
    {
        // a is the square root of the linear gain, so +6 dB gives 10^(6/40), about 1.41.
        double a = Math.Pow(10, gainDb / 40.0);
        double w = 2 * Math.PI * Clamp(f, sampleRate) / sampleRate;
        double cos = Math.Cos(w);
        // With slope 1 the bracket is (a + 1/a)·0 + 2, so alpha becomes sin(w)/2 · √2 whatever the
        // gain.
        double alpha = Math.Sin(w) / 2 * Math.Sqrt((a + 1 / a) * (1 / slope - 1) + 2);
        double twoSqrtAAlpha = 2 * Math.Sqrt(a) * alpha;
        return Norm(
            a * ((a + 1) + (a - 1) * cos + twoSqrtAAlpha),
            -2 * a * ((a - 1) + (a + 1) * cos),
            a * ((a + 1) + (a - 1) * cos - twoSqrtAAlpha),
            (a + 1) - (a - 1) * cos + twoSqrtAAlpha,
            2 * ((a - 1) - (a + 1) * cos),
            (a + 1) - (a - 1) * cos - twoSqrtAAlpha);
    }

    /// <summary>
    /// The first stage of ITU-R BS.1770's K-weighting: a high shelf modelling the
    /// acoustic effect of the head. About +4 dB in the upper frequencies.
    /// </summary>
    public static BiquadCoefficients KWeightingShelf(double sampleRate)
    {
        // The coefficients are derived for any sample rate from the analogue prototype
        // by the bilinear transform with prewarping:
        //   f0  = 1681.97 Hz
        //   G   = +3.99984 dB
        //   Q   = 1/sqrt(2)      (S = 1)
        double k = Math.Tan(5284.078578647628 / sampleRate);
        double v0 = Math.Pow(10, 0.19999219269866736);
        double vh = Math.Pow(v0, 0.4996667741545416);
        double a0 = 1 + k / 0.7071752369554196 + k * k;

        return new BiquadCoefficients(
            (v0 + vh * k / 0.7071752369554196 + k * k) / a0,
            2 * (k * k - v0) / a0,
            (v0 - vh * k / 0.7071752369554196 + k * k) / a0,
            2 * (k * k - 1) / a0,
            (1 - k / 0.7071752369554196 + k * k) / a0);
    }

    /// <summary>
    /// The second stage: a second-order high pass rolling off the lows.
    /// </summary>
    public static BiquadCoefficients KWeightingHighPass(double sampleRate)
    {
        double k = Math.Tan(119.8061151453059 / sampleRate);
        double a0 = 1 + k / 0.5003270373238773 + k * k;
        return new BiquadCoefficients(
            1,
            -2,
            1,
            2 * (k * k - 1) / a0,
            (1 - k / 0.5003270373238773 + k * k) / a0);
    }

    /// <summary>
    /// The upper bound sits just under Nyquist (half the sample rate); the lower bound keeps w from
    /// reaching zero.
    /// </summary>
    private static double Clamp(double f, double sr) => Math.Clamp(f, 1, sr * 0.49);
}

/// <summary>Direct-form I, double precision state.</summary>
public sealed class Biquad
{
    /// <summary>
    /// The last two inputs and outputs; Reset zeros them, and changing Coefficients leaves them as
    /// they are.
    /// </summary>
    private double _x1, _x2, _y1, _y2;
    private BiquadCoefficients _c = BiquadCoefficients.Identity;

    public Biquad() { }

    public Biquad(BiquadCoefficients c) => _c = c;

    public BiquadCoefficients Coefficients { get => _c; set => _c = value; }

    public void Reset()
    {
        _x1 = _x2 = _y1 = _y2 = 0;
    }

    public double Process(double x)
    {
        // The feedback terms are subtracted because A1 and A2 are stored with the signs they have
        // in the transfer function's denominator.
        double y = _c.B0 * x + _c.B1 * _x1 + _c.B2 * _x2 - _c.A1 * _y1 - _c.A2 * _y2;
        _x2 = _x1;
        _x1 = x;
        _y2 = _y1;
        _y1 = y;
        return y;
    }

    public void ProcessBlock(Span<float> x)
    {
        // Filters in place, widening each sample to double and narrowing back; the history carries
        // across calls, so consecutive blocks behave as one continuous stream.
        for (int i = 0; i < x.Length; i++)
        {
            x[i] = (float)Process(x[i]);
        }
    }
}
