namespace PelvaLia.Core.Audio;

/// <summary>
/// Lookahead ceiling limiter: per-sample target gain = <c>ceiling / max(|L|, |R|)</c> (1.0 whenever
/// the pair already sits at or under the ceiling), the audio written back out
/// delayed by <see cref="LatencySamples"/> so that gain can be computed before the
/// hit it protects actually arrives, and the applied gain taken from a sliding-window
/// minimum of the targets, averaged over the window and limited by a one-pole release.
/// </summary>
public sealed class Limiter
{
    private readonly double _sampleRate;
    private readonly int _look;         // lookahead delay, in samples
    private readonly int _window;       // = _look + 1, gain-target window length
    private readonly float[] _dl;       // lookahead audio delay line, L
    private readonly float[] _dr;       // lookahead audio delay line, R
    private readonly float[] _boxRing;  // gain-target window ring (keeps the running sum exact)
    private readonly long[] _dqIdx;     // monotonic-deque ring: sample index of a gain-target minimum
    private readonly float[] _dqVal;    // monotonic-deque ring: that minimum's gain target, nondecreasing front→back
    private int _dqHead, _dqCount;
    private int _delayPos;
    private int _boxPos;
    private long _n;
    private double _boxSum;             // = _window once primed with unity gain: no startup artifact
    private double _releaseCoef;        // one-pole recovery back toward 1.0 between spikes
    private double _gain = 1.0;         // currently applied gain
    private float _preGain = 1.0f;      // linear, from PreGainDb
    private float _ceiling = 1.0f;      // linear, from CeilingDb (defaults to unity)

    public Limiter(double sampleRate, double lookaheadSeconds = 0.012, double decaySeconds = 0.024)
    {
        _sampleRate = sampleRate;
        // This is at least 1 so the delay line is never empty and the modulo by _look stays
        // defined; 12 ms at 48 kHz is 576 samples.
        _look = Math.Max(1, (int)Math.Round(lookaheadSeconds * sampleRate));
        _window = _look + 1;
        _dl = new float[_look];
        _dr = new float[_look];
        _boxRing = new float[_window];
        // The deque gets one slot more than the window because a new target is pushed before stale
        // ones are evicted, so it briefly holds window+1 entries.
        _dqIdx = new long[_window + 1];
        _dqVal = new float[_window + 1];
        Array.Fill(_boxRing, 1f);
        // Priming with unity makes the first average 1.0 instead of ramping up from 0.
        _boxSum = _window;
        SetDecay(decaySeconds);
    }

    public bool Enabled { get; set; }

    /// <summary>How many samples the audio itself is delayed by — callers that run other audio alongside this limiter
    /// must delay their own playback by the same amount to keep it aligned with the processed mix.</summary>
    public int LatencySamples => _look;

    /// <summary>Gain recovery time constant, in seconds. Smaller = faster recovery back toward unity between spikes.</summary>
    public void SetDecay(double seconds) =>
        _releaseCoef = Math.Exp(-1.0 / (Math.Max(0.0001, seconds) * _sampleRate));

    /// <summary>Linear-gain input scalar applied before everything else, from dB (clamped to −40–40).</summary>
    public void SetPreGainDb(double db) => _preGain = (float)Math.Pow(10, Math.Clamp(db, -40, 40) / 20.0);

    /// <summary>Limiting ceiling, in dB. Clamped to ≤0 dB: a positive ceiling above unity would defeat the limiting guarantee.</summary>
    public void SetCeilingDb(double db) => _ceiling = (float)Math.Pow(10, Math.Min(0, db) / 20.0);

    public void Process(Span<float> left, Span<float> right)
    {
        if (!Enabled) return;

        int winN = _window + 1;
        for (int i = 0; i < left.Length; i++)
        {
            // Gain computation works on pregained amplitudes.
            float l = left[i] * _preGain;
            float r = (right.IsEmpty ? left[i] : right[i]) * _preGain;
            float maxAbs = Math.Max(Math.Abs(l), Math.Abs(r));
            float target = maxAbs > _ceiling ? _ceiling / maxAbs : 1f;

            // Sliding-window minimum over the gain targets (monotonic deque): evict out-dominated
            // entries from the back so the deque stays nondecreasing, out-of-window history from the front.
            while (_dqCount > 0 && _dqVal[(_dqHead + _dqCount - 1) % winN] >= target) _dqCount--;
            int tail = (_dqHead + _dqCount) % winN;
            _dqIdx[tail] = _n;
            _dqVal[tail] = target;
            _dqCount++;
            // This keeps the last _window indices. The entry just pushed (index _n) always stays,
            // so the loop ends with the deque non-empty.
            while (_dqIdx[_dqHead] <= _n - _window)
            {
                _dqHead = (_dqHead + 1) % winN;
                _dqCount--;
            }
            float minTarget = _dqVal[_dqHead];

            _boxSum += minTarget - _boxRing[_boxPos];
            _boxRing[_boxPos] = minTarget;
            _boxPos = (_boxPos + 1) % _window;

            // Every box entry is a minimum over a window that contains the sample now leaving the
            // delay line. The average is therefore at most that sample's target, which keeps the
            // output at or under the ceiling.
            double want = _boxSum / _window;
            double recovered = 1.0 - (1.0 - _gain) * _releaseCoef;  // release toward 1.0
            // Gain can drop straight to want but rises only at the release rate; from 0.5 with 24
            // ms at 48 kHz, the next value is about 0.5004.
            _gain = Math.Min(want, recovered);
            _n++;

            // Read the oldest sample before overwriting its slot. If the order were reversed, the
            // current sample would come straight out undelayed.
            float leftOut = _dl[_delayPos];
            float rightOut = _dr[_delayPos];
            _dl[_delayPos] = l;
            _dr[_delayPos] = r;
            _delayPos = (_delayPos + 1) % _look;

            left[i] = (float)(leftOut * _gain);
            if (!right.IsEmpty)
                right[i] = (float)(rightOut * _gain);
        }
    }

    public void Reset()
    {
        Array.Clear(_dl);
        Array.Clear(_dr);
        Array.Fill(_boxRing, 1f);
        _boxSum = _window;
        _dqCount = 0;
        _dqHead = 0;
        _gain = 1.0;
        _delayPos = _boxPos = 0;
        _n = 0;
    }
}
