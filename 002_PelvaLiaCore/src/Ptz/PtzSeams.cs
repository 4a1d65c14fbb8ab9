using PelvaLia.Core.Cameras;
using PelvaLia.Core.Ptz.Brands;

namespace PelvaLia.Core.Ptz;

/// <summary>The PTZ engine's time: a monotonic now and waits against it.</summary>
public interface IPtzClock
{
    TimeSpan Now { get; }
    Task DelayAsync(TimeSpan delay, CancellationToken ct = default);
}

/// <summary>The PTZ tunables, read afresh on every access.</summary>
public interface IPtzSettings
{
    PtzTimingSettings Timing { get; }
}

/// <summary>What the PTZ engine may know of the studio around it: outward pictures and program output.</summary>
public interface IPtzStudioStatus
{
    bool IsRecording { get; }
    bool IsBroadcasting { get; }
    bool IsNdiOutputEnabled { get; }
    bool IsVirtualCameraEnabled { get; }
    bool IsAutoSceneActive(Guid sourceId);
    bool IsInProgramOutput(Guid sourceId);
    float? SourceAudioLevel(Guid sourceId);
}

/// <summary>The optional PTZ modules a licence may unlock.</summary>
public enum PtzFeatureModule { CinematicMotion, Ministry, CreatorEffects }

/// <summary>Answers whether an optional PTZ module is unlocked.</summary>
public interface IPtzModuleGate
{
    bool IsUnlocked(PtzFeatureModule module);
}

/// <summary>A camera's latest raw frame, for settle and motion measurement.</summary>
public interface IPtzFrameProvider
{
    BgraFrame? RawFrame(Guid sourceId);
}

/// <summary>Virtual PTZ: a moving window cut from a fixed picture, steered like a head.</summary>
public interface IVirtualPtz
{
    /// <summary>The camera is a fixed one whose PTZ is wholly virtual.</summary>
    bool IsFixedActive(Guid sourceId);
    bool IsActive(Guid sourceId);
    bool HasActionWindow(Guid sourceId);
    bool IsGliding(Guid sourceId);
    bool IsReleasingActionWindow(Guid sourceId);
    /// <summary>Whether the picture is large enough to crop a head's move from it.</summary>
    bool CanCropHead(Guid sourceId);
    void Handle(PtzCommand command, Guid sourceId);
    void BeginActionWindow(Guid sourceId);
    void ReleaseActionWindow(Guid sourceId);
    /// <summary>How long a glide at this speed takes.</summary>
    double GlideSeconds(double speed);
    /// <summary>Starts a crawl and returns how long it will run.</summary>
    double Crawl(Guid sourceId, double pan, double tilt, double zoom, double seconds);
    /// <summary>Punches in by a factor and returns how long it takes.</summary>
    double ZoomIn(Guid sourceId, double factor, double speed);
    void ReleaseDolly(Guid sourceId, double overSeconds);
}

/// <summary>Where a camera's commands go once they leave its lane.</summary>
public interface IPtzCommandSink
{
    Task SendAsync(PtzCommand command, CancellationToken ct = default);
}

/// <summary>The NDI PTZ channel of a camera, when its receiver has one.</summary>
public interface INdiPtzChannelProvider
{
    INdiPtzChannel? ChannelFor(Guid sourceId);
}

/// <summary>A byte transport to a VISCA (or Pelco-D) camera.</summary>
public interface IViscaTransport : IDisposable
{
    /// <summary>Raised with each datagram the camera answers with, on transports that listen.</summary>
    event Action<byte[]>? Reply;

    Task SendAsync(byte[] data, CancellationToken ct = default);
}

/// <summary>Makes the transport for a VISCA endpoint.</summary>
public interface IViscaTransportFactory
{
    IViscaTransport Create(ViscaEndpoint endpoint, bool listenForReplies);
}

/// <summary>An open serial port that command bytes are written to.</summary>
public interface ISerialLink : IDisposable
{
    void Write(byte[] data);
}

/// <summary>Opens serial ports; null when the device cannot be opened.</summary>
public interface ISerialLinkFactory
{
    ISerialLink? Open(string devicePath, int baudRate);
}

/// <summary>A USB camera's own pan, tilt, zoom and image controls.</summary>
public interface IUvcControl
{
    void PanTilt(float pan, float tilt);
    void Zoom(float speed);
    void Focus(float speed);
    void Stop();
    void AutoFocus(bool on);
    void AutoExposure();
    void AutoWhiteBalance(bool on);
    /// <summary>Where the head is now, when the camera reports it.</summary>
    UvcPosition? CurrentPosition();
    void MoveTo(UvcPosition position);
}

/// <summary>How a VISCA-over-IP command is framed on the wire.</summary>
public enum ViscaControlFraming
{
    /// <summary>The bare VISCA payload.</summary>
    Bare,
    /// <summary>Wrapped in the 8-byte header with a sequence number.</summary>
    Sony,
}

/// <summary>How a <see cref="PtzDispatcher"/> talks to its camera.</summary>
public sealed record PtzDispatcherOptions
{
    public ViscaControlFraming ControlFraming { get; init; } = ViscaControlFraming.Bare;
}

/// <summary>Who sent a PTZ command; the live lock treats each differently.</summary>
public enum PtzCommandSource
{
    /// <summary>A hand on the pad, a pendant, the remote or the API.</summary>
    Manual,
    /// <summary>A Camera Action the operator built.</summary>
    CameraAction,
}

/// <summary>
/// The PTZ restriction: while it is on, a camera live on Program Output is not moved by hand.
/// Camera Actions are not affected, and the detail window may still move it.
/// </summary>
public sealed class PtzLiveLock
{
    private readonly object _gate = new();
    private HashSet<Guid> _restricted = [];

    /// <summary>Sets the cameras the restriction holds now; the host calls this as Program Output changes.</summary>
    public void Restrict(IEnumerable<Guid> sourceIds)
    {
        var next = new HashSet<Guid>(sourceIds);
        lock (_gate) _restricted = next;
    }

    public bool IsRestricted(Guid sourceId)
    {
        lock (_gate) return _restricted.Contains(sourceId);
    }

    public bool CanMove(Guid sourceId, bool fromDetailWindow, PtzCommandSource source)
        => source == PtzCommandSource.CameraAction || fromDetailWindow || !IsRestricted(sourceId);
}

/// <summary>Everything the PTZ controller is built with; the studio fills it in, tests take the defaults.</summary>
public sealed class PtzControllerOptions
{
    public IPtzSettings Settings { get; set; } = new StaticPtzSettings();
    public IPtzClock Clock { get; set; } = new SystemPtzClock();
    public IPtzFrameProvider Frames { get; set; } = new NullFrames();
    public IFrameRegistration Registration { get; set; } = new NullFrames();
    public IVirtualPtz VirtualPtz { get; set; } = new NoVirtualPtz();
    public MovementStore Movements { get; set; } = new();
    /// <summary>Which optional modules may run; with no gate given, none are.</summary>
    public IPtzModuleGate Modules { get; set; } = new NoModules();

    /// <summary>A camera's NDI source name, when known.</summary>
    public Func<Guid, string?> SourceName { get; set; } = _ => null;
    /// <summary>The pad's crawl speed.</summary>
    public Func<float> CrawlSpeed { get; set; } = () => 0.25f;
    /// <summary>Seconds between zoom readback polls; 0 or less polls at the readback's own pace.</summary>
    public Func<double> ZoomPollIntervalSeconds { get; set; } = () => 0;
    /// <summary>Shows a transient message for the given seconds.</summary>
    public Action<string, double> Announce { get; set; } = (_, _) => { };
    /// <summary>The name the operator knows a camera by.</summary>
    public Func<Guid, string> CameraLabel { get; set; } = _ => "Camera";
    /// <summary>Whether the camera is on air now.</summary>
    public Func<Guid, bool> IsCameraVisible { get; set; } = _ => false;
    public Func<Guid, DigitalActionMode> DigitalActionModeFor { get; set; } = _ => DigitalActionMode.Auto;
    public Func<Guid, bool> IsDigitalPadSource { get; set; } = _ => false;
    public Func<Guid, IUvcControl?> Uvc { get; set; } = _ => null;
    public Func<CameraMovement, Guid, CancellationToken, Task<MovementResult>> RunDollyZoom { get; set; } =
        (m, _, _) => Task.FromResult(MovementResult.Refused($"{m.Name} needs the studio's effects engine."));
    /// <summary>Fires a crash zoom on the camera; false when it has no picture.</summary>
    public Func<Guid, bool> TriggerCrashZoom { get; set; } = _ => false;

    public IViscaTransportFactory? ViscaFactory { get; set; }
    public Func<string, int, ICameraHttpClient>? HttpFactory { get; set; }
    public ISerialLinkFactory? Serial { get; set; }
    public INdiPtzChannelProvider? Ndi { get; set; }
    public PtzDispatcherOptions? Dispatcher { get; set; }
    /// <summary>Replaces each camera's transport dispatcher with another sink.</summary>
    public Func<Guid, IPtzCommandSink>? SinkFactory { get; set; }
    public Action<string>? Log { get; set; }
    public Func<Guid, CameraCredentials?>? Credentials { get; set; }
    /// <summary>Raised when a camera's connection config changed and should be saved.</summary>
    public Action<Guid>? ConfigChanged { get; set; }
    public Action<Guid>? OnManualMove { get; set; }

    private sealed class NoModules : IPtzModuleGate
    {
        public bool IsUnlocked(PtzFeatureModule module) => false;
    }
}
