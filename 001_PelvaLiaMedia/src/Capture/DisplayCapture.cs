/*
 * Presents a whole monitor as a screen video source by wrapping a WindowGraphicsCapture built for
 * that monitor. Identity, status, frame and lifecycle members are forwarded to it unchanged. It
 * produces no audio: AudioArrived accepts subscriptions and discards them.
 */
using PelvaLia.Core.Cameras;
using PelvaLia.Media.Graphics;

namespace PelvaLia.Media.Capture;

/// <summary>A whole display as a video source: Windows Graphics Capture of the monitor, through
/// the window capture's frame path.</summary>
public sealed class DisplayCapture : IVideoSource
{
    private readonly WindowGraphicsCapture _capture;

    /// <summary>
    /// The minimum frame interval is handed to the wrapped capture unchanged.
    /// </summary>
    public DisplayCapture(DisplayMonitor monitor, double minIntervalSeconds) =>
        _capture = new WindowGraphicsCapture(monitor, minIntervalSeconds);

    public Guid Id => _capture.Id;
    public string Name => _capture.Name;
    public SourceKind Kind => SourceKind.Screen;
    public SourceStatus Status => _capture.Status;
    public bool IsRunning => _capture.IsRunning;
    public bool HasEverReceivedFrame => _capture.HasEverReceivedFrame;
    public double CurrentFps => _capture.CurrentFps;
    public IVideoFrame? LatestFrame => _capture.LatestFrame;

    public event Action<IVideoFrame>? FrameArrived
    {
        // Handlers are attached to the wrapped capture itself, so they run on whatever thread that
        // capture raises frames on.
        add => _capture.FrameArrived += value;
        remove => _capture.FrameArrived -= value;
    }
    public event Action<SourceAudioBuffer>? AudioArrived { add { } remove { } }
    public event Action<SourceStatus>? StatusChanged
    {
        add => _capture.StatusChanged += value;
        remove => _capture.StatusChanged -= value;
    }

    public void Start() => _capture.Start();
    public void Stop() => _capture.Stop();
    public void Dispose() => _capture.Dispose();
}
