/*
 * Holds camera-side enums and contracts: source types, capture presets, connection grading and
 * fixes, fallback phases, FPS verdicts, and thermal levels. The interfaces cover NDI program
 * sending, NDI PTZ control, video frames, video sources and a provider. The provider discovers NDI
 * sources, local cameras and displays, starts them and returns IVideoSource objects. Those sources
 * deliver frames, audio and status through events, and their frames expose a native texture and an
 * optional CPU copy.
 */
namespace PelvaLia.Core.Cameras;

public enum CameraSourceType
{
    Ndi,
    Companion,
    Local,
    ScreenCapture,
    GuestSlot,
}

public enum CapturePreset
{
    Uhd4K,
    Hd1080,
    Hd720,
    High,
}

public enum ChipColor
{
    Green,
    Yellow,
    Red,
}

public enum ConnectionFix
{
    None,
    LostFloor,
    ProgramPreview,
    Heartbeat,
    CameraQuality,
    CompanionBattery,
}

/// <summary>
/// Grades run from Good (0) to Critical (3), so a larger value is a worse grade.
/// </summary>
public enum ConnectionGrade
{
    Good,
    Fair,
    Poor,
    Critical,
}

public enum ConnectionMetric
{
    Drops,
    Stalls,
    RoundTrip,
    Router,
    Wifi,
    Heartbeat,
}

public enum ConnectionSuggestionKind
{
    WifiCongested,
    WeakSignal,
    RaiseLostFloor,
    LowerReturnFeed,
    LowerCaptureQuality,
    HeartbeatJitter,
}

public enum FallbackPhaseKind
{
    Live,
    Freezing,
    Crossfading,
    DefaultScreen,
}

public enum FpsMonitorVerdict
{
    Hold,
    CutNow,
    Cut,
    Fallback,
}

public interface INdiProgramSender : IDisposable
{
    bool IsInitialized { get; }
    int ConnectionCount { get; }
    string FullSourceName { get; }
    bool Start(string name, bool sendAudio = false);
    /// <summary>
    /// The frame rate is a numerator over a denominator, so 30000 over 1001 gives about 29.97 fps.
    /// </summary>
    void SendFrame(IVideoFrame frame, int frameRateN, int frameRateD);
    /// <summary>
    /// Audio is sent as planar float arrays with a sample rate, the same layout
    /// ICameraAudioSink.Write takes.
    /// </summary>
    void SendAudio(float[][] planar, int sampleRate);
    void Stop();
}

public interface INdiPtzChannel
{
    bool IsSupported { get; }
    void PanTiltSpeed(float pan, float tilt);
    void ZoomSpeed(float zoom);
    void FocusSpeed(float focus);
    void AutoFocus();
    void StorePreset(int index);
    void RecallPreset(int index, float speed);
    void ExposureAuto();
    void WhiteBalanceAuto();
    void WhiteBalanceOneShot();
}

/// <summary>
/// Frames are disposable, and ReadCpuCopy returns a nullable BgraFrame, so callers check for null.
/// </summary>
public interface IVideoFrame : IDisposable
{
    int Width { get; }
    int Height { get; }
    double CaptureTimeSeconds { get; }
    long Sequence { get; }
    object NativeTexture { get; }
    BgraFrame? ReadCpuCopy();
}

public interface IVideoSource : IDisposable
{
    Guid Id { get; }
    string Name { get; }
    SourceKind Kind { get; }
    SourceStatus Status { get; }
    bool IsRunning { get; }
    bool HasEverReceivedFrame { get; }
    double CurrentFps { get; }
    /// <summary>
    /// LatestFrame is nullable, while HasEverReceivedFrame is a separate flag for whether any frame
    /// has arrived.
    /// </summary>
    IVideoFrame? LatestFrame { get; }
    event Action<IVideoFrame>? FrameArrived;
    event Action<SourceAudioBuffer>? AudioArrived;
    event Action<SourceStatus>? StatusChanged;
    void Start();
    void Stop();
}

public interface IVideoSourceProvider : IDisposable
{
    IReadOnlyList<DiscoveredNdiSource> NdiSources { get; }
    IReadOnlyList<DiscoveredLocalCamera> LocalCameras { get; }
    IReadOnlyList<DiscoveredDisplay> Displays { get; }
    event Action<VideoSourceChange>? SourcesChanged;
    event Action<string>? DeviceDisconnected;
    event Action<string>? DeviceReconnected;
    void StartNdiDiscovery();
    void StopNdiDiscovery();
    /// <summary>
    /// NDI receivers are started with a name, an address and a bandwidth flag, but restarted and
    /// stopped by name alone. Local cameras and displays are started and stopped by Guid.
    /// </summary>
    IVideoSource StartNdiReceiver(string ndiName, string urlAddress, bool lowBandwidth);
    void RestartNdiReceiver(string ndiName, bool lowBandwidth);
    void StopNdiReceiver(string ndiName);
    IVideoSource? GetSource(Guid id);
    IVideoSource StartLocalCamera(Guid id);
    IVideoSource StartDisplay(Guid id);
    void Stop(Guid id);
}

public enum LocalCameraType
{
    Webcam,
    VirtualCamera,
    CaptureCard,
    Unknown,
    NetworkCamera,
}

public enum PixelOrder
{
    Bgra,
    Argb,
    Rgba,
}

public enum PreviewPowerMode
{
    High,
    Med,
    Low,
    Off,
}

public enum QualityChipMetric
{
    FpsStability,
    FrameQuality,
    ConnectionSignal,
    OpticalQuality,
}

public enum ShortcutTargetType
{
    Camera,
    StageZone,
    GuestSlot,
}

/// <summary>
/// This SourceKind is separate from PelvaLia.Core.Audio.SourceKind; inside the Cameras namespace,
/// as in IVideoSource.Kind, the bare name resolves to this one.
/// </summary>
public enum SourceKind
{
    Ndi,
    Companion,
    Local,
    Screen,
    Unknown,
}

/// <summary>
/// Active is the zero default, so an unset SourceStatus reads as Active.
/// </summary>
public enum SourceStatus
{
    Active,
    Frozen,
    Black,
    Disconnected,
}

public enum StaleSourceKind
{
    Ndi,
    Phone,
    Local,
    Screen,
    Pool,
}

/// <summary>
/// Levels run from Nominal (0) to Critical (3), so level &gt;= ThermalLevel.Serious picks out the
/// upper two.
/// </summary>
public enum ThermalLevel
{
    Nominal,
    Fair,
    Serious,
    Critical,
}

public enum ThermalMitigation
{
    FrameIntelligence,
    CameraPreviews,
    ProgramPreview,
    AutoSwitcherAnalysis,
}

public enum VideoSourceChange
{
    NdiSources,
    LocalCameras,
    Displays,
}
