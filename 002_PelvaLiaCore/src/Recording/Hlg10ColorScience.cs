using System;

namespace PelvaLia.Core.Recording;

/// <summary>SMPTE ST 2084 (PQ) and ARIB STD-B67 (HLG) transfer functions, normalised to a signal in [0, 1].</summary>
public static class HdrTransferFunctions
{
    // HLG — ARIB STD-B67 / ITU-R BT.2100
    private const double HlgA = 0.17883277;
    private const double HlgB = 0.28466892;
    /// <summary>
    /// The two OETF branches meet at e = 1/12, because 4*HlgA equals 1 - HlgB. The square-root
    /// branch gives sqrt(3/12) = 0.5 there, and the log branch gives HlgA*ln(1 - HlgB) + HlgC =
    /// 0.5.
    /// </summary>
    private static readonly double HlgC = 0.5 - HlgA * Math.Log(4.0 * HlgA); // 0.55991073

    /// <summary>HLG OETF: scene-linear light in [0, 1] to a non-linear signal in [0, 1].</summary>
    public static double HlgOetf(double sceneLinear)
    {
        // Negative input is floored at 0, because the square root of a negative number is NaN.
        // Input above 1 is not capped, so it yields a signal above 1.
        double e = Math.Max(0.0, sceneLinear);
        return e <= 1.0 / 12.0 ? Math.Sqrt(3.0 * e) : HlgA * Math.Log(12.0 * e - HlgB) + HlgC;
    }

    /// <summary>HLG inverse OETF: signal in [0, 1] to scene-linear light in [0, 1].</summary>
    public static double HlgInverseOetf(double signal)
    {
        double ep = Math.Clamp(signal, 0.0, 1.0);
        // The 0.5 signal breakpoint is the image of the 1/12 linear breakpoint, so this function
        // mirrors HlgOetf.
        return ep <= 0.5 ? (ep * ep) / 3.0 : (Math.Exp((ep - HlgC) / HlgA) + HlgB) / 12.0;
    }

    // PQ — SMPTE ST 2084
    private const double PqM1 = 2610.0 / 16384.0;      // 0.1593017578125
    private const double PqM2 = 2523.0 / 4096.0 * 128.0; // 78.84375
    private const double PqC1 = 3424.0 / 4096.0;       // 0.8359375
    private const double PqC2 = 2413.0 / 4096.0 * 32.0; // 18.8515625
    private const double PqC3 = 2392.0 / 4096.0 * 32.0; // 18.6875

    /// <summary>PQ OETF: linear light normalised so 1.0 = 10,000 cd/m², to a signal in [0, 1].</summary>
    public static double PqOetf(double linearNormalizedTo10000Nits)
    {
        // Negative light is floored first, because Math.Pow of a negative base with a fractional
        // exponent returns NaN.
        double yp = Math.Pow(Math.Max(0.0, linearNormalizedTo10000Nits), PqM1);
        return Math.Pow((PqC1 + PqC2 * yp) / (1.0 + PqC3 * yp), PqM2);
    }

    /// <summary>PQ EOTF: signal in [0, 1] to linear light normalised so 1.0 = 10,000 cd/m².</summary>
    public static double PqInverseOetf(double signal)
    {
        double e = Math.Pow(Math.Clamp(signal, 0.0, 1.0), 1.0 / PqM2);
        double v = PqC2 - PqC3 * e;
        // Signals below the PQ zero point make e - PqC1 negative, which is floored so the result
        // is 0 rather than NaN.
        return v <= 0.0 ? 1.0 : Math.Pow(Math.Max(0.0, e - PqC1) / v, 1.0 / PqM1);
    }
}

/// <summary>The range rules for the SDR reference-white control.</summary>
public static class SdrReferenceWhiteInHlg
{
    /// <summary>The reference-white HLG signal is kept between 0.4 and 0.9.</summary>
    public const double Minimum = 0.4;
    public const double Maximum = 0.9;
    public const double DefaultValue = 0.75;

    public static double Clamp(double value) => Math.Clamp(value, Minimum, Maximum);
}

/// <summary>
/// Maps 8-bit BGRA pixels to HLG-encoded 10-bit ITU-R BT.2020 limited-range YCbCr.
/// </summary>
public sealed class HlgFrameConverter
{
    // BT.2100 luma coefficients for 2020.
    private const double Kr = 0.2627, Kb = 0.0593, Kg = 0.678;
    /// <summary>
    /// These are 2(1 - Kb) and 2(1 - Kr), the divisors that scale B - Y and R - Y into the range
    /// -0.5 to 0.5.
    /// </summary>
    private const double Cb = 1.8814;
    private const double Cr = 1.4746000000000001;

    /// <summary>
    /// This table has one HLG signal per 8-bit value and is built once per converter, so conversion
    /// needs no per-pixel math on the transfer function.
    /// </summary>
    private readonly double[] _signal = new double[256];

    public HlgFrameConverter(double referenceWhiteSignal = SdrReferenceWhiteInHlg.DefaultValue)
    {
        double white = SdrReferenceWhiteInHlg.Clamp(referenceWhiteSignal);
        for (int v = 0; v < 256; v++)
        {
            // Each byte is taken as linear light v/255 and scaled after the OETF. With the default
            // white, 255 maps to 0.75 and 0 maps to 0.
            double linear = v / 255.0;
            double lin = HdrTransferFunctions.HlgOetf(linear) * white;
            _signal[v] = lin;
        }
    }

    /// <summary>HLG signal in [0, 1] for an 8-bit SDR component. Exposed for tests.</summary>
    public double Signal(byte sdr) => _signal[sdr];

    /// <summary>10-bit limited-range Y, Cb and Cr codes for an HLG-encoded RGB signal.</summary>
    public static (int, int, int) Encode(double r, double g, double b)
    {
        double y = Kr * r + Kg * g + Kb * b;
        // This is limited range: Y runs from 64 to 940 and chroma from 64 to 960, centred on 512.
        // For example, r = g = b = 1 gives (940, 512, 512).
        return (Code(64 + 876 * y), Code(512 + 896 * (b - y) / Cb), Code(512 + 896 * (r - y) / Cr));
    }

    /// <summary>
    /// The value is rounded, then clamped to the 10-bit range 0 to 1023.
    /// </summary>
    private static int Code(double code) => Math.Clamp((int)Math.Round(code), 0, 1023);

    /// <summary>
    /// Converts a BGRA pixel pair from a two-row window into HLG 10-bit YCbCr, left-aligned in 16 bits, with the chroma
    /// computed from the 2x2 average and stored at the even column.
    /// </summary>
    public void ConvertRowPair(ReadOnlySpan<byte> row0, ReadOnlySpan<byte> row1, Span<ushort> y0, Span<ushort> y1, Span<ushort> uv, int width)
    {
        // Width must be even, because each pass writes columns x and x+1 of y0, y1 and uv. Each
        // row span must hold 4*width bytes in B, G, R, A order.
        for (int x = 0; x < width; x += 2)
        {
            double sum0 = 0, sum1 = 0, sumY = 0;
            for (int dy = 0; dy < 2; dy++)
            {
                var row = dy == 0 ? row0 : row1;
                var ySpan = dy == 0 ? y0 : y1;
                for (int dx = 0; dx < 2; dx++)
                {
                    int i = (x + dx) * 4;
                    double b = _signal[row[i]], g = _signal[row[i + 1]], r = _signal[row[i + 2]];
                    double yv = Kr * r + Kg * g + Kb * b;
                    // Shifting left by 6 puts the 10-bit code in the top bits of 16. For example,
                    // 940 becomes 60160.
                    ySpan[x + dx] = (ushort)(Code(64 + 876 * yv) << 6);
                    sum0 += b; sum1 += r; sumY += yv;
                }
            }
            // Averaging four B - Y and R - Y values gives one chroma pair per 2x2 block. Cb is
            // stored at even index x and Cr at x+1, so uv holds width entries.
            double u = sum0 / 4 - sumY / 4;
            double v = sum1 / 4 - sumY / 4;
            uv[x] = (ushort)(Code(512 + 896 * u / Cb) << 6);
            uv[x + 1] = (ushort)(Code(512 + 896 * v / Cr) << 6);
        }
    }
}
