using System.Collections.Generic;

namespace PelvaLia.Core.Cameras;

/// A bounded sliding window of received-frame arrival times, so "is this source actually
/// sending frames right now?" is always answered against the same numbers.
public sealed class FrameTimestampRing
{
    public const int Capacity = 60;

    private readonly object _lock = new();
    private readonly Queue<double> _stamps = new();

    public void Record(double now)
    {
        lock (_lock)
        {
            // The oldest stamps are dropped past 60, so Fps never returns more than 60.
            _stamps.Enqueue(now);
            while (_stamps.Count > Capacity) _stamps.Dequeue();
        }
    }

    public double Fps(double now, double windowSeconds = 1.0)
    {
        lock (_lock)
        {
            int count = 0;
            foreach (double t in _stamps)
                if (now - t < windowSeconds) count++;
            return count;
        }
    }

    public void Clear()
    {
        lock (_lock) _stamps.Clear();
    }
}
