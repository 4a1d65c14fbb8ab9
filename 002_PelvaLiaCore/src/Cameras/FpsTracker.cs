/*
 * Measures a source's frame rate. RecordFrame counts frames between Tick calls, and each Tick
 * turns that count into frames per second, averaged with up to two earlier readings. One lock
 * guards all state, so frames can be recorded on a different thread from the one that ticks.
 */
using System.Collections.Generic;

namespace PelvaLia.Core.Cameras;

/// Counts frames arriving from a source and folds the count into a rolling per-second
/// window, giving the FPS the source is actually running at right now.
public sealed class FpsTracker
{
    public const int RollingWindowSize = 3;

    private readonly object _lock = new();
    private readonly List<double> _history = new();
    private int _frameCount;
    private double _windowStart;
    private double _currentFps;

    public FpsTracker(double now = 0)
    {
        _windowStart = now;
    }

    public double CurrentFps
    {
        get { lock (_lock) return _currentFps; }
    }

    public void BeginWindow(double now)
    {
        lock (_lock)
        {
            _windowStart = now;
            _frameCount = 0;
            _history.Clear();
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            _currentFps = 0;
            _frameCount = 0;
            _history.Clear();
        }
    }

    public void RecordFrame()
    {
        lock (_lock) _frameCount++;
    }

    public void Tick(double now, double interval)
    {
        lock (_lock)
        {
            double elapsed = now - _windowStart;
            // A window under half an interval would give a noisy rate, so the frames carry over
            // into the next Tick.
            if (elapsed < interval * 0.5) return;

            double raw = elapsed > 0 ? _frameCount / elapsed : 0;
            _frameCount = 0;
            _windowStart = now;

            // A rate of one per second or less is reported as it is and clears the history. A
            // stalled source therefore shows at once rather than being averaged up by older
            // readings.
            if (raw <= 1.0)
            {
                _currentFps = raw;
                _history.Clear();
                return;
            }

            _history.Add(raw);
            if (_history.Count > RollingWindowSize) _history.RemoveAt(0);
            _currentFps = Average(_history);
        }
    }

    private static double Average(List<double> values)
    {
        double sum = 0;
        foreach (double v in values) sum += v;
        return sum / values.Count;
    }
}
