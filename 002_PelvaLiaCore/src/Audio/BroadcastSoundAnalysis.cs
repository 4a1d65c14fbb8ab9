namespace PelvaLia.Core.Audio;

/// <summary>
/// Level, loudness, dynamics and spectral analysis of an audio example.
/// </summary>
public static class BroadcastSoundAnalysis
{
    public const double MinimumSeconds = 5.0;
    public const double RecommendedSeconds = 25.0;

    /// <summary>
    /// Returns an empty analysis for a non-positive rate or half a second or less of audio. Level,
    /// peak, clipping, frames and spectrum use only the left channel. Loudness and correlation use
    /// right only when it matches left in length.
    /// </summary>
    public static AudioAnalysis Analyse(float[] left, float[] right, double sampleRate)
    {
        // Passing this guard leaves more than 400 ms of samples, so loudness always has at least
        // one block.
        if (sampleRate <= 0 || left.Length <= (int)(sampleRate * 0.5))
            return new AudioAnalysis();

        var duration = left.Length / sampleRate;
        var rms = Decibels(Math.Sqrt(MeanSquare(left)));
        var peak = Decibels(LevelMath.SamplePeak(left));
        var interPeak = IntersamplePeak(left);
        var clipped = 0;
        // Any sample within 0.001 of full scale counts as clipped, not only exact ±1.0.
        foreach (var sample in left) if (Math.Abs(sample) >= 0.999f) clipped++;

        var integrated = IntegratedLoudness(left, right, sampleRate);

        // Frame statistics for dynamics. 50 ms frames are short enough to see
        // transients and long enough that a sustained note is one frame.
        var frameDb = FrameRmsDb(left, sampleRate, 0.05);
        var noiseFloor = -80.0;
        var dynamicRange = 0.0;
        var transientDensity = 0.0;
        if (frameDb.Count > 0)
        {
            var ordered = frameDb.OrderBy(x => x).ToList();
            // Nearest-rank percentiles. With 100 frames the floor is index round(9.9) = 10 and the
            // ceiling index round(94.05) = 94, so a few outliers at either end are ignored.
            noiseFloor = Percentile(ordered, 0.10);
            var frameCeiling = Percentile(ordered, 0.95);
            dynamicRange = Math.Max(0, frameCeiling - noiseFloor);
            // Needs the frames in time order, so this takes frameDb, not the sorted copy.
            transientDensity = TransientShare(frameDb);
        }

        // Amounts: how far each region sits above the whole-signal level.
        var rumble = 0.0;
        var lowMid = 0.0;
        var harsh = 0.0;
        var sib = 0.0;
        double? resonantFrequency = null;
        var resonanceExcess = 0.0;
        var spectrum = AverageSpectrum(left, sampleRate);
        if (spectrum.Magnitudes.Length > 0)
        {
            rumble = BandExcess(spectrum, 20, 80);
            lowMid = BandExcess(spectrum, 250, 500);
            harsh = BandExcess(spectrum, 2000, 5000);
            sib = BandExcess(spectrum, 5000, 9000);
            var resonance = StrongestResonance(spectrum);
            resonantFrequency = resonance.Frequency;
            resonanceExcess = resonance.Excess;
        }

        // Stereo correlation; mono (no right) is treated as correlated.
        var correlation = right is not null && right.Length == left.Length
                        ? Correlation(left, right) : 1.0;

        return new AudioAnalysis
        {
            Duration = duration,
            IsUsable = duration >= MinimumSeconds,
            RmsDB = rms,
            PeakDB = peak,
            IntersamplePeakDB = Decibels(interPeak),
            CrestFactorDB = peak - rms,
            ClippedSamples = clipped,
            LoudnessLUFS = integrated,
            NoiseFloorDB = noiseFloor,
            DynamicRangeDB = dynamicRange,
            TransientDensity = transientDensity,
            RumbleDB = rumble,
            LowMidExcessDB = lowMid,
            HarshnessExcessDB = harsh,
            SibilanceExcessDB = sib,
            ResonantFrequency = resonantFrequency,
            ResonanceExcessDB = resonanceExcess,
            StereoCorrelation = correlation,
        };
    }

    /// <summary>
    /// Silence and near-silence floor at -120 dB instead of taking the log of zero. 0.5 gives about
    /// -6.02 dB.
    /// </summary>
    public static double Decibels(double amplitude)
        => amplitude <= 1e-9 ? -120.0 : 20.0 * Math.Log10(amplitude);

    private static double MeanSquare(ReadOnlySpan<float> x)
    {
        double sum = 0;
        foreach (var v in x) sum += (double)v * v;
        return x.Length > 0 ? sum / x.Length : 0;
    }

    /// <summary>
    /// Peak including inter-sample overshoot, by 4x cubic (Catmull-Rom)
    /// interpolation between neighbours. ITU-R BS.1770-4 specifies oversampled
    /// true peak; cubic interpolation is a deliberate simplification that is
    /// stable and dependency-free.
    /// </summary>
    public static double IntersamplePeak(float[] samples)
    {
        double peak = 0;
        foreach (var v in samples) peak = Math.Max(peak, Math.Abs(v));
        // Fewer than four samples leave no interval with two neighbours either side, so only the
        // sample peak is returned.
        if (samples.Length < 4) return peak;

        // Runs from 1 to Length-3 so p0..p3 stay in range. The first and last intervals are not
        // interpolated.
        for (var i = 1; i < samples.Length - 2; i++)
        {
            double p0 = samples[i - 1]; double p1 = samples[i];
            double p2 = samples[i + 1]; double p3 = samples[i + 2];
            // Catmull-Rom between p1 and p2, evaluated off the grid.
            for (var j = 1; j < 4; j++)
            {
                // t = 0.25, 0.5 and 0.75. The grid points themselves are already in the sample
                // peak.
                var t = j / 4.0;
                var t2 = t * t; var t3 = t2 * t;
                double v = 0.5 * (2 * p1 + (-p0 + p2) * t
                    + (2 * p0 - 5 * p1 + 4 * p2 - p3) * t2
                    + (-p0 + 3 * p1 - 3 * p2 + p3) * t3);
                peak = Math.Max(peak, Math.Abs(v));
            }
        }
        return peak;
    }

    public static List<double> FrameRmsDb(float[] samples, double sampleRate, double windowSeconds)
    {
        // At 48 kHz and 0.05 s a frame is 2400 samples. The frame never drops below 64.
        var frameSize = Math.Max(64, (int)(sampleRate * windowSeconds));
        var levels = new List<double>();
        if (samples.Length < frameSize) return levels;
        // A trailing partial frame is dropped.
        for (var start = 0; start + frameSize <= samples.Length; start += frameSize)
            levels.Add(Decibels(Math.Sqrt(MeanSquare(samples.AsSpan(start, frameSize)))));
        return levels;
    }

    public static double Percentile(List<double> sorted, double fraction)
    {
        if (sorted.Count == 0) return -120;
        // Clamping keeps fractions outside 0..1 in range.
        var index = (int)Math.Round((sorted.Count - 1) * fraction, MidpointRounding.AwayFromZero);
        return sorted[Math.Clamp(index, 0, sorted.Count - 1)];
    }

    public static double TransientShare(List<double> frameLevels)
    {
        if (frameLevels.Count <= 1) return 0;
        var transient = 0;
        for (var i = 1; i < frameLevels.Count; i++)
            if (frameLevels[i] - frameLevels[i - 1] > 6.0) transient++;
        return transient / (double)(frameLevels.Count - 1);
    }

    public static double Correlation(float[] left, float[] right)
    {
        var n = Math.Min(left.Length, right.Length);
        double sumLR = 0, sumLL = 0, sumRR = 0;
        for (var i = 0; i < n; i++)
        {
            sumLR += (double)left[i] * right[i];
            sumLL += (double)left[i] * left[i];
            sumRR += (double)right[i] * right[i];
        }
        var den = Math.Sqrt(sumLL * sumRR);
        // If either channel is silent the result is 1.0. Otherwise it lies in -1..1.
        return den > 1e-9 ? sumLR / den : 1.0;
    }

    // ------------------------------------------------------------------
    // BS.1770-4 integrated loudness.
    //
    // This is the normative algorithm: K-weighting (shelf + high-pass),
    // 400 ms blocks at 75 % overlap, absolute gate at -70 LUFS, then a
    // relative gate 10 LU below the first-pass loudness.
    // ------------------------------------------------------------------

    public static double IntegratedLoudness(float[] left, float[] right, double sampleRate)
    {
        // Channel energies are summed; BS.1770 channel weighting for L/R is 1.0.
        var channels = new List<float[]> { left };
        if (right is not null && right.Length == left.Length) channels.Add(right);

        if (sampleRate <= 0) return -120;
        var shelf = BiquadCoefficients.KWeightingShelf(sampleRate);
        var hp = BiquadCoefficients.KWeightingHighPass(sampleRate);

        var weighted = new List<double[]>();
        foreach (var channel in channels)
        {
            // Fresh filters per channel so filter state does not carry from left into right.
            var s1 = new Biquad(shelf);
            var s2 = new Biquad(hp);
            var output = new double[channel.Length];
            for (var i = 0; i < channel.Length; i++)
                output[i] = s2.Process(s1.Process(channel[i]));
            weighted.Add(output);
        }

        // At 48 kHz a block is 19200 samples and the step 4800.
        var blockLength = (int)(sampleRate * 0.4);     // 400 ms
        var step = Math.Max(1, blockLength / 4);       // 75 % overlap
        // Every weighted channel has left's length, so channel 0 sets the block range.
        var length = weighted[0].Length;
        if (length < blockLength) return -120;

        var blockLoudness = new List<double>();
        for (var start = 0; start + blockLength <= length; start += step)
        {
            double sum = 0;
            foreach (var ch in weighted)
            {
                double energy = 0;
                for (var i = start; i < start + blockLength; i++) energy += ch[i] * ch[i];
                sum += energy / blockLength;
            }
            // The 1e-12 floor makes a silent block about -120.7, below the absolute gate.
            blockLoudness.Add(-0.691 + 10.0 * Math.Log10(Math.Max(sum, 1e-12)));
        }

        // Absolute gate.
        var aboveAbsolute = blockLoudness.Where(b => b > -70.0).ToList();
        // -120 is the sentinel when every block is gated out.
        if (aboveAbsolute.Count == 0) return -120;

        // Relative gate: mean loudness of the survivors, minus 10 LU.
        var first = MeanLoudness(aboveAbsolute);
        var gated = aboveAbsolute.Where(b => b > first - 10.0).ToList();
        return gated.Count > 0 ? MeanLoudness(gated) : first;
    }

    private static double MeanLoudness(List<double> blocks)
    {
        // Averages energies, not LUFS values. Blocks at -20 and -30 give about -22.6, not -25.
        var mean = blocks.Sum(b => Math.Pow(10.0, (b + 0.691) / 10.0)) / blocks.Count;
        return -0.691 + 10.0 * Math.Log10(Math.Max(mean, 1e-12));
    }

    // ------------------------------------------------------------------
    // Spectrum: averaged magnitude spectrum by Hann-windowed FFT.
    //
    // Magnitudes are kept linear and only converted to dB when a difference
    // is taken, which is the numerically safer order of operations.
    // ------------------------------------------------------------------

    public readonly record struct Spectrum(double[] Magnitudes, double BinWidth)
    {
        /// <summary>
        /// Nearest bin. At 48 kHz with 4096 points a bin is about 11.72 Hz, so 1000 Hz is bin 85.
        /// </summary>
        public int Bin(double frequency) => (int)Math.Round(frequency / BinWidth, MidpointRounding.AwayFromZero);
        public double Frequency(int bin) => bin * BinWidth;
    }

    public static Spectrum AverageSpectrum(float[] samples, double sampleRate, int fftSize = 4096)
    {
        // Input shorter than one FFT frame yields an empty spectrum, which leaves every spectral
        // result at 0 or null.
        if (samples.Length < fftSize || sampleRate <= 0)
            return new Spectrum(Array.Empty<double>(), 0);

        // Half-frame hop, 50 % overlap. The window divides by fftSize, not fftSize-1.
        var hop = fftSize / 2;
        var window = new double[fftSize];
        for (var i = 0; i < fftSize; i++)
            window[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / fftSize);

        // Only bins below Nyquist are kept.
        var bins = fftSize / 2;
        var sum = new double[bins];
        var buffer = new System.Numerics.Complex[fftSize];
        var frames = 0;

        for (var start = 0; start + fftSize <= samples.Length; start += hop)
        {
            for (var i = 0; i < fftSize; i++)
                buffer[i] = new System.Numerics.Complex(samples[start + i] * window[i], 0);
            Fft(buffer);
            for (var k = 0; k < bins; k++) sum[k] += buffer[k].Magnitude;
            frames++;
        }

        if (frames == 0) return new Spectrum(Array.Empty<double>(), 0);
        var magnitudes = new double[bins];
        // Normalised by frame count and FFT length so levels do not grow with input length.
        for (var k = 0; k < bins; k++) magnitudes[k] = sum[k] / frames / fftSize;
        return new Spectrum(magnitudes, sampleRate / fftSize);
    }

    /// <summary>In-place radix-2 FFT. Length must be a power of two.</summary>
    public static void Fft(System.Numerics.Complex[] a)
    {
        var n = a.Length;
        // Bit-reversal reordering before the butterflies.
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j) (a[i], a[j]) = (a[j], a[i]);
        }
        for (var len = 2; len <= n; len <<= 1)
        {
            // Negative angle gives the forward transform. No scaling is applied.
            var angle = -2 * Math.PI / len;
            var wlen = new System.Numerics.Complex(Math.Cos(angle), Math.Sin(angle));
            for (var start = 0; start < n; start += len)
            {
                var w = System.Numerics.Complex.One;
                for (var k = 0; k < len / 2; k++)
                {
                    var u = a[start + k];
                    var v = a[start + k + len / 2] * w;
                    a[start + k] = u + v;
                    a[start + k + len / 2] = u - v;
                    w *= wlen;
                }
            }
        }
    }

    private static double MeanPower(double[] m, int from, int to)
    {
        // Bounds are inclusive. An empty range gives 0.
        if (to < from) return 0;
        double sum = 0;
        for (var i = from; i <= to; i++) sum += m[i] * m[i];
        return sum / (to - from + 1);
    }

    /// <summary>
    /// How many dB a frequency region sits above the whole-spectrum average,
    /// i.e. a band relative level. Both regions are energies over a band, not
    /// per-bin peaks, because a region definition is not a narrow filter.
    /// </summary>
    public static double BandExcess(Spectrum s, double low, double high)
    {
        if (s.Magnitudes.Length == 0 || s.BinWidth <= 0) return 0;
        // Bin 0, DC, is always skipped.
        var a = Math.Max(1, s.Bin(low));
        var b = Math.Min(s.Magnitudes.Length - 1, s.Bin(high));
        // A band that collapses to one bin or less after clamping reports 0.
        if (a >= b) return 0;

        var band = MeanPower(s.Magnitudes, a, b);
        // Reference: the 60 Hz to 12 kHz span, which excludes the DC/very-low
        // bins and the top of the spectrum.
        var lo = Math.Max(1, s.Bin(60));
        var hi = Math.Min(s.Magnitudes.Length - 1, s.Bin(12000));
        if (lo >= hi) return 0;
        var reference = MeanPower(s.Magnitudes, lo, hi);
        // A silent reference reports 0 rather than dividing by zero.
        if (reference <= 1e-20) return 0;
        return 10.0 * Math.Log10(band / reference);
    }

    /// <summary>
    /// Strongest narrow resonance relative to its own local surroundings, and
    /// its frequency. A single spectral line above its neighbourhood rather
    /// than a broad region above the average.
    /// </summary>
    public static (double? Frequency, double Excess) StrongestResonance(Spectrum s)
    {
        if (s.Magnitudes.Length <= 16 || s.BinWidth <= 0) return (null, 0);
        // Bin range clamps to 2 and Length-2.
        var lo = Math.Max(2, s.Bin(80));
        var hi = Math.Min(s.Magnitudes.Length - 2, s.Bin(9000));
        if (lo >= hi) return (null, 0);

        var bestBin = -1;
        var bestExcess = 0.0;
        for (var k = lo; k <= hi; k++)
        {
            var hz = s.Frequency(k);
            if (hz <= 0) continue;

            // Neighbourhood = mean power in a window of +/-26 % of the
            // candidate frequency.
            var halfSpanHz = Math.Max(1, (int)(hz * 0.26 / s.BinWidth));
            var from = Math.Max(0, k - halfSpanHz);
            var to = Math.Min(s.Magnitudes.Length - 1, k + halfSpanHz);
            if (to <= from) continue;

            // The window includes the candidate bin, so a lone peak partly raises its own
            // reference.
            var neighbourhood = MeanPower(s.Magnitudes, from, to);
            if (neighbourhood <= 1e-20) continue;

            var here = s.Magnitudes[k] * s.Magnitudes[k];
            var excessDb = 10.0 * Math.Log10(here / neighbourhood);
            // Only positive excess can win, since the best starts at 0.
            if (excessDb > bestExcess) { bestExcess = excessDb; bestBin = k; }
        }

        // Below 3 dB the frequency is null, but the measured excess is still returned.
        if (bestBin < 0 || bestExcess < 3.0) return (null, bestExcess);
        return (s.Frequency(bestBin), bestExcess);
    }
}
