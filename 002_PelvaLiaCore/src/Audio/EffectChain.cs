using System;

namespace PelvaLia.Core.Audio;

/// <summary>
/// Ordered chain low-cut → de-esser → presence → gate → compressor
/// → reverb → soft limiter.
///
/// Pending parameters are applied on the process thread at block start only, so
/// a New/Reset cannot race a running block. The head gain is applied at the
/// start of each block, before every stage.
/// </summary>
public sealed class EffectChain
{
    /// <summary>
    /// Two sections per stage so left and right keep separate filter history; a shared section
    /// would mix the channels.
    /// </summary>
    private readonly Biquad[] _lowCut = [new Biquad(), new Biquad()];
    private readonly Biquad[] _deEss = [new Biquad(), new Biquad()];
    private readonly Biquad[] _presence = [new Biquad(), new Biquad()];
    private readonly NoiseGate _gate;
    private readonly Compressor _comp;
    private readonly Reverb _reverb;
    private readonly Limiter _limiter;
    private readonly double _sr;
    /// <summary>
    /// Commit compares against this, so the first Apply recomputes coefficients only for fields
    /// that differ from Off.
    /// </summary>
    private ChainParams _active = ChainParams.Off;
    private readonly object _pendingLock = new();
    private ChainParams _pendingParams;
    /// <summary>
    /// Volatile so Process can check cheaply for a queued set without taking the lock.
    /// </summary>
    private volatile bool _hasPending;
    // Head gain.
    private float _headGain = 1f;

    /// <summary>
    /// A null timings argument means the Default record.
    /// </summary>
    public EffectChain(double sampleRate, DspTimings? timings = null)
    {
        DspTimings t = timings ?? DspTimings.Default;
        _sr = sampleRate;
        _gate = new NoiseGate(sampleRate, t.GateAttackSeconds, t.GateReleaseSeconds);
        _comp = new Compressor(sampleRate, t.CompressorAttackSeconds, t.CompressorReleaseSeconds);
        _reverb = new Reverb(sampleRate);
        _limiter = new Limiter(sampleRate, t.LimiterLookaheadSeconds, t.LimiterDecaySeconds);
    }

    /// <summary>Added delay when the limiter is in the chain.</summary>
    public int LatencySamples => _active.Limiter ? _limiter.LatencySamples : 0;

    /// <summary>
    /// The committed set: a set queued by Apply shows here, and in LatencySamples, only after the
    /// next Process block.
    /// </summary>
    public ChainParams Active => _active;

    /// <summary>Queue a parameter set for the process thread to commit at the next block.</summary>
    public void Apply(ChainParams p)
    {
        lock (_pendingLock)
        {
            // Set together under the lock so Process never commits a flag without its set, or a
            // half-written set.
            _pendingParams = p;
            _hasPending = true;
        }
    }

    /// <summary>
    /// Runs only on the process thread, from inside the pending lock.
    /// </summary>
    private void Commit(ChainParams p)
    {
        // Coefficients are recomputed only when a field changes, so an unchanged filter keeps its
        // history and does not click.
        if (p.LowCut != _active.LowCut || p.LowCutHz != _active.LowCutHz)
        {
            // One section per channel: index 0 is left, index 1 is right.
            foreach (var b in _lowCut) b.Coefficients = BiquadCoefficients.HighPass(p.LowCutHz, 0.70710678, _sr);
        }
        if (p.DeEsser != _active.DeEsser || p.DeEsserHz != _active.DeEsserHz ||
            p.DeEsserDb != _active.DeEsserDb || p.DeEsserBandwidthOctaves != _active.DeEsserBandwidthOctaves)
        {
            foreach (var b in _deEss) b.Coefficients = BiquadCoefficients.Peaking(p.DeEsserHz, p.DeEsserDb, p.DeEsserBandwidthOctaves, _sr);
        }
        if (p.Presence != _active.Presence || p.PresenceHz != _active.PresenceHz || p.PresenceDb != _active.PresenceDb)
        {
            foreach (var b in _presence) b.Coefficients = BiquadCoefficients.HighShelf(p.PresenceHz, p.PresenceDb, 1.0, _sr);
        }

        // Dynamics, reverb and limiter are reconfigured on every commit, changed or not.
        _gate.Configure(p.GateThresholdDb, 20.0);
        _gate.Enabled = p.Gate;

        _comp.Configure(p.CompThresholdDb, p.CompRatio);
        _comp.Enabled = p.Compressor;

        _reverb.SetPreset(p.ReverbPreset);
        _reverb.WetDryPercent = (float)p.ReverbMixPercent;
        _reverb.Enabled = p.Reverb;

        _limiter.SetPreGainDb(p.LimiterPreGainDb);
        _limiter.Enabled = p.Limiter;

        // 0 dB gives exactly 1, which lets Process skip the multiply; +6 dB gives about 1.995.
        _headGain = (float)System.Math.Pow(10.0, p.InputBoostDb / 20.0);

        // Clear state of any stage that just switched off so a re-enable starts clean.
        if (!p.LowCut) foreach (var b in _lowCut) b.Reset();
        if (!p.DeEsser) foreach (var b in _deEss) b.Reset();
        if (!p.Presence) foreach (var b in _presence) b.Reset();

        _active = p;
    }

    /// <summary>
    /// Process one block in place. Must run on the capture thread that owns the
    /// engine; the one cross-thread hazard (taking a fresh set) is deferred to
    /// here via the pending/active split.
    /// </summary>
    public void Process(Span<float> left, Span<float> right)
    {
        // TryEnter keeps the process thread from blocking on Apply. If the lock is busy, the flag
        // stays set and the commit is retried next block.
        if (_hasPending && System.Threading.Monitor.TryEnter(_pendingLock))
        {
            try
            {
                // Cleared before Commit while the lock is held, so an Apply cannot slip in between
                // and be lost.
                _hasPending = false;
                Commit(_pendingParams);
            }
            finally { System.Threading.Monitor.Exit(_pendingLock); }
        }

        ChainParams p = _active; // snapshot; no allocation

        // Head gain comes before every stage, so the boost also drives the gate and compressor
        // thresholds.
        if (_headGain != 1f)
        {
            for (int i = 0; i < left.Length; i++) left[i] *= _headGain;
            for (int i = 0; i < right.Length; i++) right[i] *= _headGain;
        }
        if (p.LowCut) RunBiquad(_lowCut, left, right);
        if (p.DeEsser) RunBiquad(_deEss, left, right);
        if (p.Presence) RunBiquad(_presence, left, right);
        _gate.Process(left, right);
        _comp.Process(left, right);
        _reverb.Process(left, right);
        _limiter.Process(left, right);
    }

    /// <summary>
    /// An empty right span is mono: only section 0 runs.
    /// </summary>
    private static void RunBiquad(Biquad[] b, Span<float> left, Span<float> right)
    {
        b[0].ProcessBlock(left);
        if (!right.IsEmpty) b[1].ProcessBlock(right);
    }

    /// <summary>
    /// Clears stage history only; the active set, the queued set and the head gain stay.
    /// </summary>
    public void Reset()
    {
        foreach (var b in _lowCut) b.Reset();
        foreach (var b in _deEss) b.Reset();
        foreach (var b in _presence) b.Reset();
        _gate.Reset();
        _comp.Reset();
        _reverb.Reset();
        _limiter.Reset();
    }
}
