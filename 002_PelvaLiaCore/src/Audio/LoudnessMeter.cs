namespace PelvaLia.Core.Audio;

/// <summary>
/// One broadcast-loudness analysis result, in the same three figures every EBU
/// R128 meter reports: momentary (the default 400&#160;ms display), short-term
/// (3&#160;s), and integrated (the whole run, gated) – plus true peak.
/// </summary>
public readonly record struct LoudnessReading(
    double Momentary,
    double ShortTerm,
    double Integrated,
    double TruePeakDb,
    bool HasSignal)
{
    /// <summary>The reading before any block has been produced, or after a reset.</summary>
    public static readonly LoudnessReading Silent =
        new(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity, false);

    /// <summary>Whether the integrated figure is inside <c>LUFS ± tolerance</c>.</summary>
    public bool IsOnTarget(double target, double tolerance)
        => double.IsFinite(Integrated) && Math.Abs(Integrated - target) <= tolerance;
}

/// <summary>
/// EBU R128 loudness analysis of a stream: K-weighting (ITU-R BS.1770-4 §2),
/// 400&#160;ms / 75% overlapping blocks (§3), absolute and relative gating for
/// the integrated figure, and 4×-oversampled true peak.
///
/// <para>
/// Allocation-free on the audio thread: a device-rate change just re-arms the
/// filters and clears the running totals.
/// </para>
/// </summary>
public sealed class LoudnessMeter
{
    // 751 bins × 0.1 LU from the −70 LUFS floor; block loudness outside that
    // range is clamped into the first or last bin.
    private const double HistFloor = -70.0;
    /// <summary>
    /// HistStep is 0.1 LU per histogram bin, and Arm also uses it as the 100 ms step length in
    /// seconds.
    /// </summary>
    private const double HistStep = 0.1;

    private readonly Biquad[] _shelf = [new Biquad(), new Biquad()];
    private readonly Biquad[] _highPass = [new Biquad(), new Biquad()];
    /// <summary>
    /// Ring of the last 30 step powers: 30 × 100 ms covers the 3 s short-term window, the longest
    /// one read.
    /// </summary>
    private readonly double[] _stepSums = new double[30];
    /// <summary>
    /// 751 bins of 0.1 LU span −70 to +5 LUFS inclusive (−70 + 750 × 0.1 = 5).
    /// </summary>
    private readonly long[] _histCount = new long[751];
    private readonly double[] _histPower = new double[751];

    private long _blockCount;
    private double _blockPower;                       // Σ mean-square power of gated blocks

    private volatile bool _resetRequested;
    // NaN until a rate is staged; written by the control thread, read here.
    private double _pendingRate = double.NaN;

    private double _sampleRate;
    private int _stepFrames;

    private int _stepIndex, _stepCounter, _accFrames;
    private double _accL, _accR;

    private double _truePeak;
    private float _prevL, _prevR, _prev2L, _prev2R, _prev3L, _prev3R;
    private bool _hasPrev;

    public LoudnessReading Reading { get; private set; } = LoudnessReading.Silent;

    public LoudnessMeter(double sampleRate = 48000.0)
    {
        _sampleRate = sampleRate;
        Arm(sampleRate);
    }

    private void Arm(double sampleRate)
    {
        for (var ch = 0; ch < 2; ch++)
        {
            _shelf[ch].Coefficients = BiquadCoefficients.KWeightingShelf(sampleRate);
            _highPass[ch].Coefficients = BiquadCoefficients.KWeightingHighPass(sampleRate);
        }
        // At 48000 Hz a step is 4800 frames; Max(1) keeps a step from being zero frames long.
        _stepFrames = Math.Max(1, (int)(sampleRate * HistStep));
    }

    /// <summary>
    /// Stages a new device rate for the next <see cref="Process"/> call; the swap
    /// happens on the audio thread.
    /// </summary>
    public void Prepare(double sampleRate)
    {
        // Rates within 1 Hz count as unchanged, so repeating the same rate does not clear the
        // meter.
        if (Math.Abs(sampleRate - _sampleRate) <= 1.0) return;
        // The rate is written before the flag is raised, so the audio thread that sees the flag
        // also finds the rate.
        Volatile.Write(ref _pendingRate, sampleRate);
        _resetRequested = true;
        Reading = LoudnessReading.Silent;
    }

    /// <summary>Clears the meter at the next <see cref="Process"/> call.</summary>
    public void Reset()
    {
        _resetRequested = true;
        Reading = LoudnessReading.Silent;
    }

    private void ApplyPending()
    {
        // The flag is cleared first, so a Reset that arrives during this clear is handled on the
        // next call instead of being lost.
        _resetRequested = false;
        var pending = Volatile.Read(ref _pendingRate);
        if (!double.IsNaN(pending))
        {
            // NaN means nothing is staged, so a plain Reset keeps the current rate.
            Volatile.Write(ref _pendingRate, double.NaN);
            _sampleRate = pending;
            Arm(pending);
        }
        foreach (var f in _shelf) f.Reset();
        foreach (var f in _highPass) f.Reset();
        Array.Clear(_stepSums);
        _stepIndex = _stepCounter = _accFrames = 0;
        _accL = _accR = 0;
        Array.Clear(_histCount);
        Array.Clear(_histPower);
        _blockCount = 0;
        _blockPower = 0;
        _truePeak = 0;
        // Otherwise the first interpolation would start from the last sample of the previous
        // stream.
        _hasPrev = false;
        Reading = LoudnessReading.Silent;
    }

    /// <summary>
    /// Analyses one block of audio. <paramref name="left"/> / <paramref name="right"/>
    /// are equal-length; pass an empty <paramref name="right"/> for a mono source.
    /// </summary>
    public void Process(ReadOnlySpan<float> left, ReadOnlySpan<float> right)
    {
        if (_resetRequested) ApplyPending();

        for (var i = 0; i < left.Length; i++)
        {
            var l = left[i];
            // A mono sample is fed to both channel filters, so it counts as two equal channels in
            // the summed power.
            var r = right.IsEmpty ? l : right[i];

            // ── K-weighting (§2.1/§2.2) then the mean-square accumulators ──
            var kl = _highPass[0].Process(_shelf[0].Process(l));
            var kr = _highPass[1].Process(_shelf[1].Process(r));
            _accL += kl * kl;
            _accR += kr * kr;
            _accFrames++;

            // ── True peak: sample peak + cubic-interpolated points in between ──
            var al = Math.Abs(l);
            var ar = Math.Abs(r);
            if (al > _truePeak) _truePeak = al;
            if (ar > _truePeak) _truePeak = ar;
            if (!_hasPrev)
            {
                _prevL = _prev2L = _prev3L = l;
                _prevR = _prev2R = _prev3R = r;
            }
            // k = 1..3 adds points at a quarter, half and three quarters of the way between the
            // two previous samples, giving four points per sample interval.
            for (var k = 1; k < 4; k++)
            {
                var f = k / 4.0;
                var vl = Math.Abs(CatmullRom(_prev3L, _prev2L, _prevL, l, f));
                var vr = Math.Abs(CatmullRom(_prev3R, _prev2R, _prevR, r, f));
                if (vl > _truePeak) _truePeak = vl;
                if (vr > _truePeak) _truePeak = vr;
            }
            _prev3L = _prev2L;
            _prev3R = _prev2R;
            _prev2L = _prevL;
            _prev2R = _prevR;
            _prevL = l;
            _prevR = r;
            _hasPrev = true;

            // A step can close in the middle of a buffer, so buffer length need not line up with
            // the step length.
            if (_accFrames >= _stepFrames) PushStep();
        }
    }

    private static double CatmullRom(double p0, double p1, double p2, double p3, double t)
        => 0.5 * (2 * p1 + (p2 - p0) * t + (2 * p0 - 5 * p1 + 4 * p2 - p3) * t * t
                  + (3 * (p1 - p2) + p3 - p0) * t * t * t);

    private void PushStep()
    {
        // Per-step weighted power: z_i = Σ_ch G_ch · mean_i(L_ki²) (§2.1), then
        // blocks are formed per §3.1 as those 100 ms steps at 75 % overlap.
        var stepPower = (_accL + _accR) / _accFrames;
        // Both channels are summed with a gain of 1.0.
        _stepSums[_stepIndex] = stepPower;
        _stepIndex = (_stepIndex + 1) % _stepSums.Length;
        _accL = _accR = 0;
        _accFrames = 0;
        _stepCounter++;

        // With 75% overlap, a new 400 ms block ends at every 100 ms step.
        var momentary = Window(4);         // 400 ms
        var shortTerm = Window(30);        // 3 s (§3.5)

        // §3.2: absolute gate, then histogram residents for the integrated figure.
        if (momentary > HistFloor && double.IsFinite(momentary)) AddBlock(momentary);

        Reading = new LoudnessReading(momentary,
                                      shortTerm,
                                      Integrated(),
                                      _truePeak > 0 ? 20.0 * Math.Log10(_truePeak) : double.NegativeInfinity,
                                      momentary > HistFloor);
    }

    /// <summary>Loudness of the most recent <paramref name="steps"/> 100 ms steps.</summary>
    private double Window(int steps)
    {
        var n = Math.Min(steps, _stepSums.Length);
        // Early windows average only the steps measured so far. After 2 steps the short-term
        // figure is the mean of 2, not of 30 with zeros.
        n = Math.Min(n, Math.Max(1, _stepCounter));      // only what has been measured
        var total = 0.0;
        for (var i = 0; i < n; i++)
            total += _stepSums[(_stepIndex - 1 - i + _stepSums.Length * 2) % _stepSums.Length];
        var power = total / n;
        // Zero power from digital silence is reported as negative infinity.
        return power > 0 ? -0.691 + 10.0 * Math.Log10(power) : double.NegativeInfinity;
    }

    private void AddBlock(double loudness)
    {
        // This inverts the loudness formula back to mean-square power, e.g. −23 LUFS gives
        // 10^(−2.2309) ≈ 0.00588.
        var power = Math.Pow(10.0, (loudness + 0.691) / 10.0);
        // −23 LUFS falls in bin (−23 + 70) / 0.1 = 470. The exact power is still summed, so
        // binning only decides which blocks pass the gate.
        var bin = Math.Clamp((int)((loudness - HistFloor) / HistStep), 0, _histCount.Length - 1);
        _histCount[bin]++;
        _histPower[bin] += power;
        _blockCount++;
        _blockPower += power;
    }

    private double Integrated()
    {
        // No block has passed the −70 LUFS absolute gate yet.
        if (_blockCount == 0) return double.NegativeInfinity;

        // §3.2: the ungated loudness fixes the relative threshold; the mean is
        // taken over the bins above it.
        var absolute = -0.691 + 10.0 * Math.Log10(_blockPower / _blockCount);
        var gate = absolute - 10.0;

        var power = 0.0;
        long count = 0;
        for (var i = 0; i < _histCount.Length; i++)
        {
            if (_histCount[i] == 0) continue;
            // Each bin is tested by its lower edge, so the gate resolves to 0.1 LU.
            if (HistFloor + i * HistStep <= gate) continue;        // below the relative gate
            power += _histPower[i];
            count += _histCount[i];
        }
        // If no bin clears the relative gate, the figure from the absolute gate alone is returned.
        return count > 0 ? -0.691 + 10.0 * Math.Log10(power / count) : absolute;
    }
}
