/*
 * Keeps a smoothed health score and a quality breakdown for each source Guid, and raises
 * SourceBecameUnhealthy when health falls below the threshold. AddFrame creates a source's state
 * on first use and runs that source's VideoQualityAnalyzer on the new frame and the previous one.
 * It updates every value under one lock, which the readers also take. Remove or Clear discards a
 * source's state, so its next frame starts again at full health.
 */
using System.Collections.Generic;

namespace PelvaLia.Core.Cameras;

/// <summary>Caller owns subscribing on main. Dedup: only signals on healthy→unhealthy transition.</summary>
public sealed class FrameQualityTracker
{
    /// <summary>
    /// Not read here; QualitySampler uses it so that only every 90th call to ShouldAnalyze returns
    /// true.
    /// </summary>
    public const int AnalysisInterval = 90;
    public const double HealthThreshold = 0.6;

    readonly object _lock = new();
    readonly Dictionary<System.Guid, State> _states = new();

    public event System.Action<System.Guid>? SourceBecameUnhealthy;

    public void AddFrame(System.Guid sourceId, BgraFrame frame)
    {
        bool unhealthyEvent;
        lock (_lock)
        {
            if (!_states.TryGetValue(sourceId, out var state))
            {
                _states[sourceId] = state = new State();
            }

            var raw = state.Analyzer.Analyze(frame, state.Previous);
            // The raw score is the weakest of brightness, motion and sharpness; FrameDifference
            // does not count toward health.
            var rawScore = System.Math.Min(raw.Brightness, System.Math.Min(raw.Motion, raw.Sharpness));
            var prevScore = state.Health;
            // Drops are followed faster (alpha 0.4) than recoveries (0.15). From health 1.0, two
            // raw scores of 0.2 give 0.68, then 0.488.
            var alpha = rawScore < prevScore ? 0.4 : 0.15;
            state.Health = alpha * rawScore + (1 - alpha) * prevScore;

            // True only on the frame that crosses from 0.6 or above to below it, so in the example
            // above it fires at 0.488. It can fire again only after health climbs back to 0.6.
            unhealthyEvent = state.Health < HealthThreshold && prevScore >= HealthThreshold;

            var b = state.Breakdown;
            b.Brightness = Ema(b.Brightness, raw.Brightness);
            b.Motion = Ema(b.Motion, raw.Motion);
            b.Sharpness = Ema(b.Sharpness, raw.Sharpness);
            b.FrameDifference = Ema(b.FrameDifference, raw.FrameDifference);
            // Hysteresis: six consecutive differences under 0.012 mark the scene static, and three
            // over 0.03 clear it. Values in between leave both counts unchanged.
            if (raw.FrameDifference < 0.012)
            {
                state.StaticEvidence++;
                state.MovingEvidence = 0;
                if (state.StaticEvidence >= 6)
                {
                    b.StaticScene = true;
                }
            }
            else if (raw.FrameDifference > 0.03)
            {
                state.MovingEvidence++;
                state.StaticEvidence = 0;
                if (state.MovingEvidence >= 3)
                {
                    b.StaticScene = false;
                }
            }

            state.Breakdown = b;
            state.Previous = frame;
        }

        // Raised after the lock is released, so handlers never run while holding it.
        if (unhealthyEvent)
        {
            SourceBecameUnhealthy?.Invoke(sourceId);
        }
    }

    static double Ema(double prev, double next)
    {
        var alpha = next < prev ? 0.4 : 0.15;
        return alpha * next + (1 - alpha) * prev;
    }

    public double HealthScore(System.Guid id)
    {
        lock (_lock)
        {
            // Unknown ids score 0.0, so IsHealthy is false for them.
            return _states.TryGetValue(id, out var s) ? s.Health : 0.0;
        }
    }

    public bool IsHealthy(System.Guid id) => HealthScore(id) >= HealthThreshold;

    public QualityBreakdown? Breakdown(System.Guid id)
    {
        lock (_lock)
        {
            return _states.TryGetValue(id, out var s) ? s.Breakdown : null;
        }
    }

    public void Remove(System.Guid id)
    {
        lock (_lock)
        {
            _states.Remove(id);
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _states.Clear();
        }
    }

    sealed class State
    {
        public VideoQualityAnalyzer Analyzer = new();
        public BgraFrame? Previous;
        /// <summary>
        /// New sources start fully healthy, so a first event needs the score to fall from 1.0.
        /// </summary>
        public double Health = 1.0;
        public int StaticEvidence;
        public int MovingEvidence;
        public QualityBreakdown Breakdown = QualityBreakdown.Initial;
    }
}
