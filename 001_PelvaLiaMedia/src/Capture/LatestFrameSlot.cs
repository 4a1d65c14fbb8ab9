using PelvaLia.Core.Cameras;

namespace PelvaLia.Media.Capture;

/// <summary>
/// The newest frame of a capture source with its sequence and measured rate; a replaced frame
/// waits in a <see cref="FrameGraveyard"/>, since readers may still hold it from LatestFrame.
/// </summary>
internal sealed class LatestFrameSlot
{
    private readonly object _gate = new();
    private readonly FrameGraveyard _graveyard = new();
    private readonly FpsTracker _fps = new(HostClock.Now);
    private CpuVideoFrame? _latest;
    private long _sequence;

    public CpuVideoFrame? Latest { get { lock (_gate) return _latest; } }
    public double CurrentFps => _fps.CurrentFps;

    /// <summary>Makes pooled, tightly packed BGRA the newest frame and returns it.</summary>
    public CpuVideoFrame Publish(byte[] bgra, int width, int height)
    {
        double now = HostClock.Now;
        var frame = new CpuVideoFrame(bgra, width, height, now, Interlocked.Increment(ref _sequence));
        CpuVideoFrame? previous;
        lock (_gate) { previous = _latest; _latest = frame; }
        _fps.RecordFrame();
        _fps.Tick(now, 1);
        _graveyard.Bury(previous);
        return frame;
    }

    public void Clear()
    {
        lock (_gate) _latest = null;
        _graveyard.Flush();
    }
}
