namespace PelvaLia.Core.Vision;

/// <summary>Decides when a frame-publishing feed has stopped delivering and must be restarted.
///
/// Liveness is judged by <b>frame sequence</b>: the watchdog records when the published
/// sequence last changed and learns the typical frame interval from those changes.
///
/// It is pure and clock-injected so it can be driven in tests.</summary>
public sealed class FeedWatchdog
{
    private double _nominal;
    private readonly double _smoothing;
    private long _sequence = -1;
    private double _lastChange = double.NaN;
    private double _interval;

    /// <param name="nominalPeriodSeconds">Expected time between frames — the floor under the
    /// adaptive interval.</param>
    /// <param name="staleIntervals">Missed periods before a feed counts as stalled.</param>
    /// <param name="smoothing">Exponential-moving-average weight on the measured interval.</param>
    public FeedWatchdog(double nominalPeriodSeconds = 1.0 / 30, double staleIntervals = 10, double smoothing = 0.2)
    {
        _nominal = nominalPeriodSeconds;
        _smoothing = smoothing;
        _interval = _nominal;
        StaleIntervals = staleIntervals;
    }

    public double StaleIntervals { get; set; }

    /// <summary>Record the latest sequence observed at <paramref name="nowSeconds"/>.</summary>
    public void Observe(long sequence, double nowSeconds)
    {
        // Repeated polls of one frame leave _lastChange at its first sighting, which is what
        // staleness is measured from.
        if (sequence == _sequence) return; // same frame as last poll — no new information
        // The first observation after construction or Reset only records a baseline.
        if (!double.IsNaN(_lastChange) && _sequence >= 0)
        {
            // Spreads the gap over the frames advanced, e.g. 10 → 13 in 0.1 s is 0.033 s each; a
            // sequence that went backwards counts as one frame.
            var frames = Math.Max(1, sequence - _sequence);
            var dt = (nowSeconds - _lastChange) / frames;
            // Example: interval 0.0333, dt 0.0833, smoothing 0.2 gives 0.0433; a non-advancing
            // clock is ignored.
            if (dt > 0) _interval += (dt - _interval) * _smoothing;
        }
        _sequence = sequence;
        _lastChange = nowSeconds;
    }

    /// <summary>How long may pass without a new frame before the feed is declared stalled.</summary>
    public double StaleAfterSeconds => StaleIntervals * Math.Max(_interval, _nominal);

    /// <summary>True once a frame counts as recent enough, i.e. <paramref name="nowSeconds"/> is
    /// within <see cref="StaleAfterSeconds"/> of the last sequence change. Before any frame has
    /// been observed this is false — a feed that never produced one has not been "fed".</summary>
    public bool IsFed(double nowSeconds)
        => !double.IsNaN(_lastChange) && _sequence > 0 && nowSeconds - _lastChange <= StaleAfterSeconds;

    /// <summary>Forget all history, e.g. after a restart so the next frame does not compare against
    /// the previous run.</summary>
    public void Reset()
    {
        _sequence = -1;
        _lastChange = double.NaN;
        // StaleIntervals is kept across Reset.
        _interval = _nominal;
    }
}
