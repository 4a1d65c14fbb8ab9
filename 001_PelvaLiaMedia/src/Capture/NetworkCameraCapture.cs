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
    private readonly FrameGraveyard _graveyard = new();
    private CpuVideoFrame? _latest;
    private long _sequence;
    private SourceStatus _status = SourceStatus.Disconnected;
    private double _fpsWindowStart;
    private int _fpsFrames;

    public NetworkCameraCapture(NetworkCameraEntry entry, Func<double> reconnectSeconds, Func<double> timeoutSeconds, ILog? log = null)
    {
        _entry = entry;
        _session = new RtspCameraSession(entry.Camera, entry.Password, reconnectSeconds, timeoutSeconds,
            fatal => new MfNetworkVideoDecoder(OnFrame, fatal, log));
        _session.StatusChanged += status =>
        {
            NetworkStatusChanged?.Invoke(Id, status);
            SetStatus(status is NetworkCameraStatus.Live ? SourceStatus.Active : SourceStatus.Disconnected);
        };
    }

    public Guid Id => _entry.Camera.SourceId;
    public string Name => _entry.Camera.Name;
    public SourceKind Kind => SourceKind.Local;
    public SourceStatus Status { get { lock (_gate) return _status; } }
    public bool IsRunning => _session.IsRunning;
    public bool HasEverReceivedFrame { get; private set; }
    public double CurrentFps { get; private set; }
    public IVideoFrame? LatestFrame { get { lock (_gate) return _latest; } }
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
        lock (_gate) _latest = null;
        _graveyard.Flush();
    }

    /// <summary>A decoded picture: pooled BGRA, tightly packed.</summary>
    private void OnFrame(byte[] bgra, int width, int height)
    {
        double now = HostClock.Now;
        var frame = new CpuVideoFrame(bgra, width, height, now, Interlocked.Increment(ref _sequence));
        CpuVideoFrame? previous;
        lock (_gate)
        {
            previous = _latest;
            _latest = frame;
            // Frames per second over one-second windows.
            _fpsFrames++;
            if (now - _fpsWindowStart >= 1)
            {
                CurrentFps = _fpsFrames / (now - _fpsWindowStart);
                _fpsWindowStart = now;
                _fpsFrames = 0;
            }
        }
        HasEverReceivedFrame = true;
        _session.FrameDelivered(width, height);
        // Readers may still hold the replaced frame from LatestFrame.
        _graveyard.Bury(previous);
        FrameArrived?.Invoke(frame);
    }

    private void SetStatus(SourceStatus status)
    {
        lock (_gate) { if (_status == status) return; _status = status; }
        StatusChanged?.Invoke(status);
    }

    public void Dispose()
    {
        Stop();
        _session.Dispose();
    }
}
