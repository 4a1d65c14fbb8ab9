/*
 * Turns a saved RTSP camera into a video source. An RtspCameraSession owns the connection and its
 * reconnects, and creates decoders through the factory passed to it. Decoded frames come back
 * through OnFrame into a LatestFrameSlot and FrameArrived. Each session status change is forwarded
 * twice: as the detailed NetworkStatusChanged, and as a two-state SourceStatus.
 */
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Cameras.Network;
using PelvaLia.Core.Platform;
using PelvaLia.Core.State;
using PelvaLia.Media.Decode;

namespace PelvaLia.Media.Capture;

/// <summary>
/// A saved RTSP camera as a video source: the Core's <see cref="RtspCameraSession"/> keeps the
/// connection (with its reconnect policy), and a Media Foundation decoder turns its access units
/// into BGRA frames.
/// </summary>
public sealed class NetworkCameraCapture : IVideoSource
{
    private readonly NetworkCameraEntry _entry;
    private readonly RtspCameraSession _session;
    private readonly object _gate = new();
    private readonly LatestFrameSlot _frames = new();
    private SourceStatus _status = SourceStatus.Disconnected;

    public NetworkCameraCapture(NetworkCameraEntry entry, Func<double> reconnectSeconds, Func<double> timeoutSeconds, ILog? log = null)
    {
        _entry = entry;
        _session = new RtspCameraSession(entry.Camera, entry.Password, reconnectSeconds, timeoutSeconds,
            fatal => new MfNetworkVideoDecoder(OnFrame, fatal, log));
        _session.StatusChanged += status =>
        {
            NetworkStatusChanged?.Invoke(Id, status);
            // Only Live counts as Active; every other network status maps to Disconnected.
            // NetworkStatusChanged still fires for every change, even when the SourceStatus stays
            // the same.
            SetStatus(status is NetworkCameraStatus.Live ? SourceStatus.Active : SourceStatus.Disconnected);
        };
    }

    public Guid Id => _entry.Camera.SourceId;
    public string Name => _entry.Camera.Name;
    public SourceKind Kind => SourceKind.Local;
    public SourceStatus Status { get { lock (_gate) return _status; } }
    public bool IsRunning => _session.IsRunning;
    public bool HasEverReceivedFrame { get; private set; }
    public double CurrentFps => _frames.CurrentFps;
    public IVideoFrame? LatestFrame => _frames.Latest;
    public NetworkCameraStatus NetworkStatus => _session.Status;

    public event Action<IVideoFrame>? FrameArrived;
    public event Action<SourceAudioBuffer>? AudioArrived { add { } remove { } }
    public event Action<SourceStatus>? StatusChanged;
    /// <summary>The connection state of this camera (source id, status).</summary>
    public event Action<Guid, NetworkCameraStatus>? NetworkStatusChanged;

    public void Start() => _session.Start();

    public void Stop()
    {
        _session.Stop();
        _frames.Clear();
    }

    /// <summary>A decoded picture: pooled BGRA, tightly packed.</summary>
    private void OnFrame(byte[] bgra, int width, int height)
    {
        var frame = _frames.Publish(bgra, width, height);
        HasEverReceivedFrame = true;
        // The session is told each delivered frame's size before subscribers see the frame.
        _session.FrameDelivered(width, height);
        FrameArrived?.Invoke(frame);
    }

    private void SetStatus(SourceStatus status)
    {
        lock (_gate) { if (_status == status) return; _status = status; }
        StatusChanged?.Invoke(status);
    }

    public void Dispose()
    {
        // Stop runs first, clearing the latest-frame slot, before the session itself is disposed.
        Stop();
        _session.Dispose();
    }
}
