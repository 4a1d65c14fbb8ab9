using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using PelvaLia.Core.Audio;

namespace PelvaLia.Core.AutoSwitcher;

/// <summary>
/// Finds the beat of whatever is playing, and keeps phase with the song through whatever
/// it does to it.
/// </summary>
/// <remarks>
/// Unless the user has tapped a tempo, the tempo and the phase are taken from the music:
/// first the tempo, then the phase of that tempo. Beats then go out on that grid.
///
/// The tempo comes from the autocorrelation of an onset-strength curve, weighted toward a
/// preferred tempo and checked against what was already agreed. The onset curve is a
/// log-magnitude spectral flux with its own recent average taken away.
/// </remarks>
public sealed class BeatTracker
{
    /// <summary>
    /// The values the tracker works with.
    /// </summary>
    public sealed record Tuning
    {
        // ----- Tempo --------------------------------------------------------------------

        /// <summary>The slowest tempo recognised.</summary>
        public double MinBpm { get; init; } = 40.0;
        /// <summary>The fastest tempo recognised.</summary>
        public double MaxBpm { get; init; } = 200.0;
        /// <summary>The centre of the tempo preference.</summary>
        public double PreferredBpm { get; init; } = 110.0;
        /// <summary>The width of the tempo preference, in octaves.</summary>
        public double PreferenceOctaves { get; init; } = 0.7;
        /// <summary>Beats at the slowest tempo that the onset curve covers: the evidence per reading.</summary>
        public double AnalysisBeats { get; init; } = 5.5;
        /// <summary>The follower's peak gate: normalised correlation must reach this for the reading to count.</summary>
        public double SteadyCorrelation { get; init; } = 0.2;
        /// <summary>With a reading agreeing with the grid in hand, the share of <see cref="SteadyCorrelation"/> its peak must reach to keep the grid.</summary>
        public double HoldCorrelationShare { get; init; } = 0.5;
        /// <summary>Relative tolerance for two periods to count as the same.</summary>
        public double TempoTolerance { get; init; } = 0.04;
        /// <summary>Consecutive agreeing readings needed before a grid is taken.</summary>
        public int AgreeingReadings { get; init; } = 6;

        // ----- Phase --------------------------------------------------------------------

        /// <summary>How much of each reading's phase error is corrected.</summary>
        public double PhaseGain { get; init; } = 0.4;
        /// <summary>Beats back that the phase comb sums over; each weighs less than the one after it.</summary>
        public int PhaseBeats { get; init; } = 6;

        // ----- Onsets -------------------------------------------------------------------

        /// <summary>The noise floor, in dB below the loudest partial recently heard.</summary>
        public float FloorDb { get; init; } = 60f;
        /// <summary>Per-frame decay of the reference level.</summary>
        public float PeakDecay { get; init; } = 0.9985f;
        /// <summary>Frames in the slow average subtracted from the onset curve.</summary>
        public int TrendFrames { get; init; } = 12;

        // ----- Cadence ------------------------------------------------------------------

        /// <summary>Frames between readings: how often the tempo and phase are taken.</summary>
        public int FramesPerReading { get; init; } = 8;
        /// <summary>Beats of sustained conflict with the music after which a tap is handed back.</summary>
        public double TapReleaseBeats { get; init; } = 8.0;
        /// <summary>How much the comb response at the best phase must stand out from its lag's mean before a tap's grid is re-timed.</summary>
        public double TapPhaseContrast { get; init; } = 2.0;

        /// <summary>
        /// The correlation gate for a sensitivity between 0 and 1: stricter at low sensitivity,
        /// looser at high.
        /// </summary>
        public static double SteadyCorrelationFor(float sensitivity) => 0.28 - 0.16 * Math.Clamp(sensitivity, 0f, 1f);
    }

    /// <summary>A beat, on the same clock as the samples Process was given.</summary>
    public readonly record struct Beat(double Time, double Period);

    private readonly int _window;
    private readonly float[] _hann, _frame, _prevLog, _mags;
    private readonly Complex[] _fft;
    private readonly int _odfCapacity;

    private double _period;         // seconds per beat, 0 while no periodicity has held on
    private bool _isSteady;         // the steady follower's current grasp on the pulse
    private double _songPeriod;     // the last period the music supported: the fold reference
    private double _gridPhase;      // time of the nearest beat at or before the latest reading
    private BeatGrid? _tap;
    private double _tapAnchor;       // the tapped period, at the reading the tap was given
    private double? _tapConflictSince;
    private bool _havePrev;
    private float _peakMag = 1e-6f;
    private double _nextBeat = double.PositiveInfinity;     // the beat after the one last returned

    // All samples not yet turned into frames, oldest first. Samples arrive in whatever
    // chunks the caller reads, and a frame is taken whenever a full hop has accumulated,
    // so the analysis does not depend on the chunk size.
    private readonly List<float> _pending = new();
    private readonly List<float> _trend = new();
    private readonly List<float> _odf = new();
    private readonly List<double> _tempoReadings = new();
    private readonly float[] _centered;          // the onset curve with its mean taken away, in place
    private readonly double[] _autocorrelation;  // and its normalised autocorrelation
    private int _framesSinceReading;

    public double SampleRate { get; }
    /// <summary>The nominal hop, in samples, between successive analysis windows.</summary>
    public int Hop { get; }
    /// <summary>Seconds between successive analysis windows.</summary>
    public double FrameDuration { get; }

    public Tuning Settings { get; set; }

    public BeatTracker(double sampleRate, Tuning? tuning = null)
    {
        SampleRate = sampleRate;
        Settings = tuning ?? new Tuning();
        // 2^round(log2(sr * 0.0107)): a hop of 256 samples at 24 kHz, 128 at 12 kHz,
        // never below 64.
        Hop = 1 << Math.Max(6, (int)Math.Round(Math.Log2(sampleRate * 0.0107), MidpointRounding.AwayFromZero));
        _window = Hop * 2;
        FrameDuration = Hop / sampleRate;
        _hann = new float[_window];
        for (int i = 0; i < _window; i++)
            _hann[i] = (float)(0.5 * (1.0 - Math.Cos(2.0 * Math.PI * i / _window)));
        _frame = new float[_window];
        _fft = new Complex[_window];
        _mags = new float[Hop];
        _prevLog = new float[Hop];
        // The onset window holds AnalysisBeats beats of the slowest tempo. At 24 kHz,
        // FrameDuration is 256 / 24000 ≈ 10.67 ms, and one beat at 40 BPM is 1.5 s ≈ 140.6 frames,
        // so 140.6 × 5.5 rounds up to 774 frames. The buffers are sized once here, so later
        // changes to MinBpm or AnalysisBeats in Settings do not resize them.
        _odfCapacity = (int)Math.Ceiling(60.0 / Settings.MinBpm / FrameDuration * Settings.AnalysisBeats);
        _centered = new float[_odfCapacity];
        _autocorrelation = new double[_odfCapacity + 1];
    }

    /// <summary>True while beats come from the user's taps rather than the music. The grid still yields, on a music period that conflicts over TapReleaseBeats.</summary>
    public bool IsFollowingTap => _tap != null;

    /// <summary>The playing grid: the tapped grid while following a tap, otherwise the music's while it is kept. Null while the tracker has no grasp at all.</summary>
    public BeatGrid? Grid => _tap ?? (_isSteady && _period > 0
        ? new BeatGrid(_period, _gridPhase, 1.0) : null);

    /// <summary>
    /// Follows the user's taps instead of the music: the grid is taken with Lock = 1 and
    /// yields only to a music period that sustains a conflict with it.
    /// </summary>
    public void FollowTap(BeatGrid grid)
    {
        // Written as !(> 0) so a NaN period is rejected as well.
        if (!(grid.Period > 0)) return;
        _tap = grid with { Lock = 1 };
        _tapAnchor = grid.Period;
        _tapConflictSince = null;
        // The tapped phase itself is not returned; the first beat is one period later.
        _nextBeat = grid.Phase + grid.Period;
    }

    public void ReleaseTap()
    {
        if (_tap == null) return;
        _tap = null;
        _tapConflictSince = null;
        // The next beat is cleared so the music's grid, if any, finds its own.
        _nextBeat = double.PositiveInfinity;
    }

    /// <summary>Gives up all grasp on the pulse, as at a cut, so the next reading starts the gate fresh.</summary>
    public void Reset()
    {
        _period = 0; _isSteady = false; _songPeriod = 0; _gridPhase = 0;
        _tap = null; _tapAnchor = 0; _tapConflictSince = null;
        // The frame is cleared so audio from before the cut never enters the first window after
        // it.
        Array.Clear(_frame); Array.Clear(_prevLog);
        _havePrev = false;
        _peakMag = 1e-6f;
        _pending.Clear(); _trend.Clear(); _odf.Clear(); _framesSinceReading = 0;
        _tempoReadings.Clear();
        _nextBeat = double.PositiveInfinity;
    }

    /// <summary>The beats falling in the newly arrived samples, read against one clock: the last sample is at endTime.</summary>
    public List<Beat> Process(ReadOnlySpan<float> samples, double endTime)
    {
        var beats = new List<Beat>();
        foreach (float v in samples) _pending.Add(v);
        double start = endTime - _pending.Count / SampleRate;
        int consumed = 0;
        while (_pending.Count - consumed >= Hop)
        {
            // The window keeps its newer half and takes the next hop behind it, so successive
            // windows overlap by half.
            Array.Copy(_frame, Hop, _frame, 0, Hop);
            _pending.CopyTo(consumed, _frame, Hop, Hop);
            consumed += Hop;
            // t is the centre of the two-hop window just filled: start plus the consumed samples
            // reaches the end of the window, and half the window is taken back.
            double t = start + consumed / SampleRate - _window / 2.0 / SampleRate;
            AnalyzeFrame(t);
            if (AdvanceGrid(t) is { } beat) beats.Add(beat);
        }
        // Fewer than Hop samples stay pending for the next call.
        _pending.RemoveRange(0, consumed);
        return beats;
    }

    // -- One frame: onset contribution, reading ----------------------------------------

    private void AnalyzeFrame(double t)
    {
        for (int i = 0; i < _window; i++)
            _fft[i] = new Complex(_frame[i] * _hann[i], 0);
        BroadcastSoundAnalysis.Fft(_fft);

        // Magnitudes of the positive frequencies, bin 1 through Hop-1; the DC bin is
        // left at zero.
        float peak = 0;
        // Bins run below Hop, half the window length; the Nyquist bin is not used.
        for (int k = 1; k < Hop; k++)
        {
            _mags[k] = (float)_fft[k].Magnitude;
            if (_mags[k] > peak) peak = _mags[k];
        }
        _mags[0] = 0;

        // The reference level follows the loudest partial, decaying slowly when the
        // frame is quieter.
        _peakMag = Math.Max(peak, _peakMag * Settings.PeakDecay);
        // A FloorDb of 60 puts the floor at a thousandth of the reference. float.Epsilon keeps it
        // positive, so the division below never divides by zero.
        float floor = Math.Max(_peakMag * MathF.Pow(10f, -Settings.FloorDb / 20f), float.Epsilon);

        // Positive spectral flux of the log magnitudes above the floor.
        float spectralFlux = 0;
        for (int k = 1; k < Hop; k++)
        {
            // Every bin at or under the floor logs to 0, so noise below it adds no flux.
            float lm = MathF.Log(Math.Max(_mags[k], floor) / floor);
            // The first frame after a reset only seeds _prevLog; comparing it with the zeroed
            // array would count the whole spectrum as an onset.
            if (_havePrev) spectralFlux += Math.Max(0, lm - _prevLog[k]);
            _prevLog[k] = lm;
        }
        _havePrev = true;

        // The onset strength is the flux less the average of its last TrendFrames values.
        _trend.Add(spectralFlux);
        if (_trend.Count > Settings.TrendFrames) _trend.RemoveRange(0, _trend.Count - Settings.TrendFrames);
        float average = 0;
        foreach (float f in _trend) average += f;
        average /= _trend.Count;

        // Only rises above the recent average count; falls are clipped at zero.
        _odf.Add(Math.Max(0, spectralFlux - average));
        if (_odf.Count > _odfCapacity) _odf.RemoveRange(0, _odf.Count - _odfCapacity);

        // Readings start once the curve is half full, then come every FramesPerReading frames.
        if (++_framesSinceReading >= Settings.FramesPerReading && _odf.Count >= _odfCapacity / 2)
        {
            _framesSinceReading = 0;
            TakeReading(t);
        }
    }

    private void TakeReading(double t)
    {
        int n = _odf.Count;
        float mean = 0;
        for (int i = 0; i < n; i++) mean += _odf[i];
        mean /= n;

        // The curve with its mean taken away, which is both what the autocorrelation is
        // taken of and what it is normalised by: a curve that is all one value has no
        // autocorrelation.
        float variance = 0;
        for (int i = 0; i < n; i++)
        {
            _centered[i] = _odf[i] - mean;
            variance += _centered[i] * _centered[i];
        }
        // Written as !(> 0) so a NaN variance also loses the beat.
        if (!(variance > 0)) { LoseBeat(); return; }

        // At 24 kHz the candidates run from lag 28 (200 BPM) to lag 141 (40 BPM), and once the
        // curve is long enough harmonics may reach lag 564.
        int minLag = Math.Max(2, (int)(60.0 / Settings.MaxBpm / FrameDuration));
        int topLag = (int)Math.Ceiling(60.0 / Settings.MinBpm / FrameDuration);
        // Lags up to four times the slowest beat, so its harmonics can be counted, as far
        // as the curve allows.
        int maxLag = Math.Min(n - 2, topLag * 4);
        if (maxLag <= minLag) { LoseBeat(); return; }

        // Lags run one past maxLag so the parabolic fits here and in FollowTapReading can read
        // r[lag + 1]. Because maxLag is at most n - 2, n - lag never reaches zero. Index 0 is
        // never written, and no lag below 1 is ever read.
        for (int lag = 1; lag <= maxLag + 1; lag++)
        {
            float acc = 0;
            for (int i = 0; i < n - lag; i++) acc += _centered[i] * _centered[i + lag];
            // Scaled by n / (n - lag) so a long lag, with fewer overlapping pairs, is
            // compared with a short one on the strength of the peak itself.
            _autocorrelation[lag] = (double)acc / variance * n / (n - lag);
        }
        var r = _autocorrelation;
        // The tap is re-timed before the gates below, so a tapped grid still follows the music on
        // readings that are then rejected for the music's own grid. maxLag is passed as the tap
        // search's upper bound, which keeps its r[peak + 1] inside the lags computed above.
        FollowTapReading(r, n, maxLag, t);   // a tap's grid also re-times against this same sample

        // Each candidate lag collects its harmonics, then is weighted by a log-normal
        // preference around PreferredBpm.
        int bestLag = 0;
        double best = double.NegativeInfinity;
        // Only lags up to the slowest tempo are candidates; longer lags count only as harmonics.
        for (int lag = minLag; lag <= Math.Min(topLag, maxLag); lag++)
        {
            double ac = r[lag];
            // Harmonic h adds r at h times the lag, weighted 1/h, only while that lag was
            // computed. The long cast keeps lag × h from overflowing.
            for (int h = 2; h <= 4 && (long)lag * h <= maxLag; h++)
                ac += r[lag * h] / h;
            // The weight is 1 at PreferredBpm and falls with octave distance. One octave away, x =
            // 1 / 0.7 ≈ 1.43 and the weight is exp(-0.5 × 2.04) ≈ 0.36.
            double x = Math.Log2(60.0 / (lag * FrameDuration) / Settings.PreferredBpm)
                       / Settings.PreferenceOctaves;
            ac *= Math.Exp(-0.5 * x * x);
            if (ac > best) { best = ac; bestLag = lag; }
        }
        // bestLag stays 0 only when no candidate scored.
        if (bestLag <= 1) { LoseBeat(); return; }
        double peakR = r[bestLag];

        // Parabolic interpolation of the peak for a sub-frame lag.
        double ym = r[bestLag - 1], y0 = r[bestLag], yp = r[bestLag + 1];
        double dBound = ym - 2 * y0 + yp;
        // The vertex offset is clamped to half a frame, so a flat or lopsided neighbourhood cannot
        // carry the peak past a neighbouring lag.
        double refined = bestLag + (dBound != 0 ? Math.Clamp(0.5 * (ym - yp) / dBound, -0.5, 0.5) : 0);
        double reading = refined * FrameDuration;

        // A reading at double or half the song's period is folded onto it when it agrees
        // within tolerance and lies nearer the preferred tempo.
        if (_songPeriod > 0)
        {
            // Folding scales refined as well, so the phase comb below runs at the folded lag.
            foreach (double factor in new[] { 2.0, 0.5 })
                if (Math.Abs(reading * factor / _songPeriod - 1) <= Settings.TempoTolerance
                    && OctavesFromPreferred(reading * factor) < OctavesFromPreferred(reading))
                { reading *= factor; refined *= factor; break; }
        }
        _tempoReadings.Add(reading);
        if (_tempoReadings.Count > Settings.AgreeingReadings)
            _tempoReadings.RemoveRange(0, _tempoReadings.Count - Settings.AgreeingReadings);
        double median = Median(_tempoReadings);
        bool readingsAgreed = _tempoReadings.Count == Settings.AgreeingReadings
            && _tempoReadings.All(x => Math.Abs(x - median) / median <= Settings.TempoTolerance);
        // LoseBeat sets _period to 0 but leaves _songPeriod, so music returning at the last period
        // it held needs only the reduced gate. Only Reset clears it.
        double agreedPeriod = _isSteady ? _period : _songPeriod;
        bool steady = agreedPeriod > 0
            && Math.Abs(median - agreedPeriod) / agreedPeriod <= Settings.TempoTolerance;
        // A reading that agrees with the period already in hand only needs a share of the
        // full gate; any other reading must clear the full gate.
        double gate = Settings.SteadyCorrelation * (steady ? Settings.HoldCorrelationShare : 1);
        // With the default tuning the gate is 0.2, or 0.1 for a median within 4% of the period in
        // hand. The beat is also lost until AgreeingReadings readings are in and all lie within
        // tolerance of their median.
        if (!readingsAgreed || peakR < gate) { LoseBeat(); return; }

        // The phase comb at this reading's own lag.
        var (follow, onGrid) = CombPhase(refined, n);
        double position = t - follow * FrameDuration;
        if (!_isSteady)
        {
            _period = median;
            _gridPhase = position;
            // Without a tap, the next beat is found afresh on the new grid.
            if (_tap == null) _nextBeat = double.PositiveInfinity;
        }
        else
        {
            // Tempo eases toward the median so a single stray reading cannot snatch the
            // whole grid; the phase is corrected by the wrapped error.
            _period += 0.5 * (median - _period);
            // The phase moves by PhaseGain of the wrapped error: with 0.4, an error of 0.05 s
            // moves the grid 0.02 s.
            _gridPhase += Settings.PhaseGain * WrappedError(position - _gridPhase, _period);
        }
        _isSteady = true;
        _songPeriod = _period;
        CheckTapAgainstMusic(t);
    }

    /// <summary>How many octaves a period's tempo lies from the preferred tempo.</summary>
    private double OctavesFromPreferred(double period) =>
        Math.Abs(Math.Log2(60.0 / period / Settings.PreferredBpm));

    private static double Median(List<double> values)
    {
        var s = values.OrderBy(x => x).ToList();
        int m = s.Count / 2;
        return s.Count % 2 == 1 ? s[m] : (s[m - 1] + s[m]) / 2;
    }

    /// <summary>
    /// The best-scoring phase at this lag, counted back from the newest frame, and how far
    /// its comb sum stands above the mean over all phases.
    /// </summary>
    private (double Phase, double Contrast) CombPhase(double lagF, int n)
    {
        double bestFollow = 0, best = double.NegativeInfinity, sum = 0;
        int count = 0;
        // Phases are tried in whole frames from 0 up to the fractional lag. The comb reads _odf,
        // which is never negative, so the mean over phases is never negative either.
        for (double p = 0; p < lagF; p++)
        {
            double s = 0, k = 1;
            for (int j = 0; j < Settings.PhaseBeats; j++)
            {
                // Each term lies a whole number of lags before the newest frame, less p, and is
                // read between frames by linear interpolation. The sum stops at the start of the
                // curve, so large phases at long lags may sum fewer beats.
                double pos = (n - 1) - p - j * lagF;
                if (pos < 0) break;
                int i0 = (int)pos;
                float frac = (float)(pos - i0);
                s += k * (_odf[i0] * (1 - frac) + _odf[Math.Min(i0 + 1, n - 1)] * frac);
                // The weights run 1, 0.85, 0.72 and so on.
                k *= 0.85;
            }
            if (s > best) { best = s; bestFollow = p; }
            sum += s; count++;
        }
        double mean = count > 0 ? sum / count : 0;
        // A curve with no onsets gives a mean of 0 and a contrast of 0, which fails any positive
        // TapPhaseContrast.
        return (bestFollow, mean > 0 ? best / mean : 0);
    }

    /// <summary>d mod period, wrapped into [-period/2, period/2].</summary>
    private static double WrappedError(double d, double period)
    {
        // The C# remainder keeps the sign of d, so rem lies within (-period, period) before
        // wrapping. For d = 0.4 and period 0.5, rem is 0.4 and wraps to -0.1.
        double rem = d % period;
        if (rem > period / 2) rem -= period;
        else if (rem < -period / 2) rem += period;
        return rem;
    }

    /// <summary>
    /// Re-times a followed tap's grid against the music's own evidence near the tapped
    /// period, when the music clearly supports it.
    /// </summary>
    private void FollowTapReading(double[] r, int n, int topLag, double t)
    {
        if (_tap is not { } grid) return;
        double tapLag = grid.Period / FrameDuration;
        // The search spans the tapped lag ± TempoTolerance. A minLag of at least 2 keeps r[peak -
        // 1] at index 1 or above.
        int minLag = Math.Max(2, (int)Math.Floor(tapLag * (1 - Settings.TempoTolerance)));
        int maxLag = Math.Min(topLag, (int)Math.Ceiling(tapLag * (1 + Settings.TempoTolerance)));
        if (maxLag < minLag) return;

        int peak = minLag;
        for (int lag = minLag; lag <= maxLag; lag++) if (r[lag] > r[peak]) peak = lag;
        // The tap search uses the full gate, never the held share.
        if (r[peak] < Settings.SteadyCorrelation) return;

        double ym = r[peak - 1], y0 = r[peak], yp = r[peak + 1];
        double d = ym - 2 * y0 + yp;
        double refined = peak + (d != 0 ? Math.Clamp(0.5 * (ym - yp) / d, -0.5, 0.5) : 0);

        // The beat's phase response for that lag, measured against its own window's
        // mean: a phase that does not stand out is not used.
        var (beat, contrast) = CombPhase(refined, n);
        if (contrast < Settings.TapPhaseContrast) return;

        double observed = t - beat * FrameDuration;
        double fixErr = WrappedError(observed - grid.Phase, grid.Period);
        // A phase more than a quarter period off is left alone rather than pulled toward.
        if (Math.Abs(fixErr) > grid.Period / 4) return;

        double re = refined * FrameDuration;
        // Kept within the tolerance of the tapped period itself, so the grid cannot
        // drift without bound over a long set.
        re = Math.Clamp(re, _tapAnchor * (1 - Settings.TempoTolerance), _tapAnchor * (1 + Settings.TempoTolerance));
        _tap = grid with
        {
            Period = grid.Period + 0.5 * (re - grid.Period),
            Phase = grid.Phase + Settings.PhaseGain * fixErr,
        };
    }

    /// <summary>
    /// A tap ends only when the music's own period has conflicted with it for
    /// TapReleaseBeats of the tapped period.
    /// </summary>
    private void CheckTapAgainstMusic(double t)
    {
        if (_tap is not { } grid) return;
        double ratio = _period / grid.Period;
        // Music at a third, half, double or triple the tapped tempo is no conflict, so a tap on
        // every other beat holds.
        bool agrees = new[] { 1.0 / 3, 0.5, 1.0, 2.0, 3.0 }
            .Any(x => Math.Abs(ratio / x - 1) <= Settings.TempoTolerance);
        if (agrees) { _tapConflictSince = null; return; }
        // The first conflicting reading only starts the timer.
        if (_tapConflictSince is null) { _tapConflictSince = t; return; }
        // The timer runs in time, not readings: a tapped period of 0.5 s with TapReleaseBeats 8 is
        // released after 4 s of unbroken conflict.
        if (t - _tapConflictSince.Value >= Settings.TapReleaseBeats * grid.Period) ReleaseTap();
    }

    // -- Losing the beat and stepping along the grid -----------------------------------

    /// <summary>The steady cadence is gone: the grid stops, and the next reading is a fresh first reading.</summary>
    private void LoseBeat()
    {
        _isSteady = false; _period = 0;
        // A conflict timer built from music the tracker no longer believes is worth
        // nothing at the next reading.
        _tapConflictSince = null;
        if (_tap == null) _nextBeat = double.PositiveInfinity;
    }

    private double BeatOnGrid(double after, BeatGrid g) =>
        MusicCutPlanner.NextBeat(after, g) ?? double.PositiveInfinity;

    private Beat? AdvanceGrid(double t)
    {
        if (Grid is not { } g) return null;
        // The next beat is looked up afresh when none is pending, or when it lags more than a
        // period behind t. The search starts one frame back so a beat inside this frame is not
        // skipped.
        if (double.IsPositiveInfinity(_nextBeat) || _nextBeat < t - g.Period)
            _nextBeat = BeatOnGrid(t - FrameDuration, g);
        // At most one beat is returned per frame.
        if (_nextBeat > t) return null;
        var beat = new Beat(_nextBeat, g.Period);
        _nextBeat = BeatOnGrid(_nextBeat + g.Period / 2, g);  // known beat plus half a period
        return beat;
    }
}
