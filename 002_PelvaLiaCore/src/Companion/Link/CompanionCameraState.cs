/*
 * Holds the state the host keeps for one attached companion camera: connection and readiness
 * flags, requested and reported capture policy, battery, motion, system pressure and frame timing.
 * Most members are plain settable properties. Derived ones recompute labels, health and battery
 * warnings on every read. Frame arrival times sit in a queue behind a lock, which lets
 * RecordFrameReceived and CurrentFps run on different threads.
 */
using PelvaLia.Core.Companion.Policy;

namespace PelvaLia.Core.Companion.Link;

/// <summary>State of one attached companion camera.</summary>
public sealed class CompanionCameraState
{
    public const string DefaultGroupLetter = "C";

    /// <summary>
    /// May be null. It is called once for GroupLetter and again for CameraNumber, so AssignedName
    /// makes two lookups.
    /// </summary>
    Func<Guid, string, (string Letter, int Number)> identity;

    public FrameDelayGate FrameDelay;

    public CompanionCameraState(Guid deviceId, string deviceName, Func<Guid, string, (string Letter, int Number)> identity)
    {
        this.identity = identity;
        // Id is new for each instance. DeviceId comes from the caller and also serves as
        // StableSourceId for the identity lookup.
        Id = Guid.NewGuid();
        DeviceId = deviceId;
        DeviceName = deviceName;
        DeviceModel = "";
        IsLandscapeBroadcast = true;
        CapturePolicy = CompanionCapturePolicy.Default;
        CapturePolicyState = new CompanionCapturePolicyState.Pending();
        Status = CompanionCameraStatus.Disconnected;
        frameTimes = new Queue<double>();
        PressureFactors = Array.Empty<string>();
        fpsGate = new object();
    }

    public Guid Id { get; }
    public Guid DeviceId { get; }
    public string DeviceName { get; set; }
    public string DeviceModel { get; set; }
    public Guid StableSourceId => DeviceId;
    /// <summary>
    /// The letter and number come from the identity lookup. The returned names are labels,
    /// not uniqueness keys, so multiple phones may both be "C1".
    /// </summary>
    public string GroupLetter => identity?.Invoke(StableSourceId, DeviceName).Letter ?? DefaultGroupLetter;
    /// <summary>
    /// The fallback of 1 applies only when no identity delegate was given. A delegate's own result
    /// is used as returned.
    /// </summary>
    public int CameraNumber => identity?.Invoke(StableSourceId, DeviceName).Number ?? 1;
    /// <summary>
    /// A lookup giving ("C", 2) yields "C2".
    /// </summary>
    public string AssignedName => $"{GroupLetter}{CameraNumber}";

    public bool IsConnected { get; set; }
    public Guid? ConnectionId { get; set; }
    public bool IsReady { get; set; }
    public Guid? PendingReadyAck { get; set; }
    public DateTimeOffset? LastReadyStatusSent { get; set; }
    public bool IsShooting { get; set; }
    public DateTimeOffset? LastShootingChange { get; set; }
    public bool IsOnAir { get; set; }
    public bool IsLandscapeBroadcast { get; set; }
    public bool IsMonitorOnly { get; set; }
    public bool IsControlEncrypted { get; set; }
    public bool? IsVideoEncrypted { get; set; }
    public bool IsEncrypted => CompanionTransportPolicy.DeviceIsEncrypted(IsControlEncrypted, IsVideoEncrypted);
    public bool SendAudioToStudio { get; set; }
    /// <summary>
    /// The requested policy and the device's last reported policy are kept separate.
    /// </summary>
    public CompanionCapturePolicy CapturePolicy { get; set; }
    public CompanionCapturePolicyState CapturePolicyState { get; set; }
    public CompanionCapturePolicy? ReportedCapturePolicy { get; set; }
    public DateTimeOffset? CapturePolicyReportedAt { get; set; }
    public CompanionZoomState ZoomState { get; set; }
    public CompanionRemoteSettings RemoteSettings { get; set; }
    public int ControlReconnectCount { get; set; }
    public int VideoReconnectCount { get; set; }
    /// <summary>Opaque latest frame.</summary>
    public object LatestFrame { get; set; }
    public double? LatestFrameCaptureTime { get; set; }
    public double? LastFrameTime { get; set; }
    public CompanionCameraStatus Status { get; set; }

    public void RecordFrameReceived(double now)
    {
        lock (fpsGate)
        {
            // Keeps a sliding window of about one second. Timestamps more than 1 second older than
            // now are dropped, and one exactly 1 second old stays. With now = 10.5 and entries
            // 9.4, 9.6 and 10.0, only 9.4 is removed.
            frameTimes.Enqueue(now);
            while (frameTimes.Count > 0 && now - frameTimes.Peek() > 1) frameTimes.Dequeue();
        }
    }

    public double CurrentFps(double now)
    {
        lock (fpsGate)
        {
            while (frameTimes.Count > 0 && now - frameTimes.Peek() > 1) frameTimes.Dequeue();
            // The window is pruned here as well, so the rate falls to 0 once frames stop arriving.
            // The fps is the count of timestamps left in the window.
            return frameTimes.Count;
        }
    }

    public (int width, int height)? LastVideoDimensions { get; set; }
    public double MotionSeverity { get; set; }
    public double? LastMountedMotionAt { get; set; }
    public double LastMountedMotionSeverity { get; set; }
    public string CaptureInterruptionReason { get; set; }
    public bool SignalStalled { get; set; }
    public string PressureState { get; set; }
    public IReadOnlyList<string> PressureFactors { get; set; }
    public string PressureNote => PressureNoteFor(PressureState, PressureFactors);
    public bool IsRunningLate { get; set; }
    public double? BatteryLevel { get; set; }
    public bool IsCharging { get; set; }
    public bool IsPluggedIn { get; set; }
    public DateTimeOffset? LastBatteryUpdate { get; set; }
    /// <summary>
    /// Treats BatteryLevel as a 0–1 fraction and truncates toward zero, so 0.876 gives 87.
    /// </summary>
    public int? BatteryPercentage => BatteryLevel is { } level ? (int)(level * 100) : default(int?);
    /// <summary>
    /// Only the plugged-in flag suppresses the warning. IsCharging is not consulted.
    /// </summary>
    public bool IsLowBattery => BatteryLevel is { } level && level < 0.2 && !IsPluggedIn;
    public bool IsCriticalBattery => BatteryLevel is { } level && level < 0.1 && !IsPluggedIn;
    public LensLabel LensLabel { get; set; }

    /// <summary>
    /// Healthy needs an active connection, Active status and a motion severity below 0.7. At
    /// exactly 0.7 the camera is not healthy.
    /// </summary>
    public bool IsHealthy => IsConnected && Status is CompanionCameraStatus.Active && MotionSeverity < 0.7;
    public bool ShouldPrioritize => IsShooting && IsHealthy;

    readonly Queue<double> frameTimes;
    readonly object fpsGate;

    /// <summary>
    /// A short note on why the phone is throttling its camera, naming heat and lack of power
    /// as causes; null when the camera is neither throttled nor paused.
    /// </summary>
    public static string PressureNoteFor(string state, IReadOnlyList<string> factors)
    {
        string level = state switch
        {
            "throttled" => "lens at half rate",
            "paused" => "lens paused",
            _ => null,
        };
        if (level is null) return null;
        // Any factor ending in "Temperature" counts as heat. The comparison is ordinal and
        // case-sensitive, and factors must not be null.
        bool hot = factors.Any(f => f.EndsWith("Temperature", StringComparison.Ordinal));
        bool power = factors.Contains("peakPower");
        string cause =
            hot && power ? "Phone warm and short of power"
            : hot ? "Phone warm"
            : power ? "Phone short of power"
            : "Phone under strain";
        // For example, "throttled" with the factor "peakPower" gives "Phone short of power — lens
        // at half rate".
        return $"{cause} — {level}";
    }

    /// <summary>
    /// Any unrecognised non-null reason falls through to the generic system message.
    /// </summary>
    public string CaptureInterruptionMessage => CaptureInterruptionReason switch
    {
        null => null,
        "multipleForegroundApps" => "Another app is on screen beside PelvaLia Companion App",
        "background" => "PelvaLia Companion App is in the background",
        "inUseByAnotherClient" => "Another app is using the camera",
        "systemPressure" => "The device is too hot or short of power",
        _ => "Paused by the phone's system",
    };

    public bool IsMovingWhileMounted(double now, double settleSeconds)
    {
        if (LastMountedMotionAt is not { } moved) return false;
        // The check is strict. With motion at 100, a settle time of 2 and now = 101.5, it returns
        // true. At now = 102 it returns false.
        return now - moved < settleSeconds;
    }
}
