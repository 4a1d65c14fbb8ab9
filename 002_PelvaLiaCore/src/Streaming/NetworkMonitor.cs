/*
 * Turns periodic samples of total bytes sent and queued bytes into events. Each Tick derives a
 * send rate from the change in total since the previous tick. It returns InsufficientBandwidth
 * when the last sampleCount+1 queue sizes each grew over the one before, and Status otherwise.
 */
namespace PelvaLia.Core.Streaming;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Runtime.CompilerServices;
public readonly record struct NetworkReport(int CurrentBytesOutPerSecond, long QueueBytes, long TotalBytesOut);
public abstract record NetworkEvent
{
    public sealed record Status(NetworkReport Report) : NetworkEvent
    {
    }
    public sealed record InsufficientBandwidth(NetworkReport Report) : NetworkEvent
    {
    }
    public sealed record Reset : NetworkEvent
    {
    }
}
public sealed class NetworkMonitor
{
    private readonly int _sampleCount;
    private readonly Queue<long> _queues = new();
    /// <summary>
    /// A value of -1 means no earlier sample, so the first Tick reports a rate of 0.
    /// </summary>
    private long _lastTotal = -1;
    public NetworkMonitor(int sampleCount = 2)
    {
        // The count is raised to at least 1, so at least two queue sizes are always compared.
        _sampleCount = Math.Max(1, sampleCount);
    }
    public NetworkEvent Tick(long totalBytesOut, long queueBytes, double intervalSeconds = 1.0)
    {
        var delta = _lastTotal < 0 ? 0 : totalBytesOut - _lastTotal;
        _lastTotal = totalBytesOut;
        // For example, totals of 1000 then 6000 bytes over 2.0 seconds give 2500. A non-positive
        // interval gives 0.
        var bps = intervalSeconds <= 0 ? 0 : (int)Math.Min(int.MaxValue, delta / intervalSeconds);
        var report = new NetworkReport(bps, queueBytes, totalBytesOut);
        _queues.Enqueue(queueBytes);
        while (_queues.Count > _sampleCount + 1)
        {
            _queues.Dequeue();
        }
        // With the default of 2, queue sizes 10, 20, 30 trigger the event, but 10, 20, 20 does
        // not.
        if (_queues.Count == _sampleCount + 1 && IsStrictlyIncreasing(_queues.ToArray()))
        {
            // Clearing the history means a further warning needs a completely new rising run of
            // samples.
            _queues.Clear();
            return new NetworkEvent.InsufficientBandwidth(report);
        }
        return new NetworkEvent.Status(report);
    }
    public void Reset()
    {
        _queues.Clear();
        _lastTotal = -1;
    }
    private static bool IsStrictlyIncreasing(long[] v)
    {
        for (var i = 1; i < v.Length; i++)
        {
            if (v[i] <= v[i - 1]) return false;
        }
        return true;
    }
}
