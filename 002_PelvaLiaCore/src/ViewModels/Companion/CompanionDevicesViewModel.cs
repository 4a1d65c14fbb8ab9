using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Companion;
using PelvaLia.Core.Companion.Link;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.ViewModels.Companion;

/// <summary>The pair shown by Companion Devices: who is connected and who
/// is asking to be. The app runs standalone, so these logic classes
/// carry the behaviour and the tests.</summary>
public sealed class CompanionDevicesViewModel : ObservableObject
{
    /// <summary>Span of the motion threshold below its maximum, so the
    /// threshold runs from 0.01 to 0.5 and full sensitivity never
    /// becomes a threshold of zero.</summary>
    public const double SensitivityRange = 0.49;
    /// <summary>
    /// Threshold at zero sensitivity. MotionThreshold and MotionSensitivity both depend on this
    /// value and SensitivityRange, so change them together or the slider will no longer round-trip.
    /// </summary>
    public const double MaxThreshold = 0.5;

    /// <summary>What a person on the phone sees when this list is empty.
    /// People ask why nothing moves, so a few points on how scanning
    /// works rather than a bare label.</summary>
    public IReadOnlyList<string> Instructions { get; } = new[]
    {
        L10n.Get("Install PelvaLia Companion App on iOS device"),
        L10n.Get("Open the app and tap 'Scan for Studios'"),
        L10n.Get("Accept the connection request here"),
        L10n.Get("Camera will be assigned to Group C"),
    };

    private readonly CompanionCameraManager _manager;
    private readonly CompanionControlServer? _server;
    private readonly Func<AppSettings> _settings;
    private readonly Action _save;
    private readonly Func<ControlLevel, bool> _isVisible;
    private readonly Action<Guid, string> _assignGroup;
    private readonly TimeProvider _time;
    private readonly string _studioName;
    private readonly Func<int> _videoPort;

    /// <summary>
    /// Time and video port are injectable. Ago reads the clock on every call, so a fake
    /// TimeProvider makes request ages predictable in tests.
    /// </summary>
    public CompanionDevicesViewModel(
        CompanionCameraManager manager,
        CompanionControlServer? server,
        Func<AppSettings> settings,
        Action save,
        Func<ControlLevel, bool> isVisible,
        Action<Guid, string> assignGroup,
        string studioName,
        TimeProvider? time = null,
        Func<int>? videoPort = null)
    {
        _manager = manager;
        _server = server;
        _settings = settings;
        _save = save;
        _isVisible = isVisible;
        _assignGroup = assignGroup;
        _studioName = studioName;
        _time = time ?? TimeProvider.System;
        _videoPort = videoPort ?? (() => 8766);
    }

    /// <summary>
    /// The delegate is called on every read rather than cached, so a replaced settings object is
    /// picked up at once.
    /// </summary>
    private AppSettings S => _settings();
    private bool Level(ControlLevel l) => _isVisible(l);

    // MARK: - Server

    /// <summary>Right now — the toggle that starts or stops it lives in
    /// Advanced, so this page has to be able to say whether there is
    /// something to trust.</summary>
    public bool IsRunning => _server?.IsRunning ?? false;

    /// <summary>
    /// A stopped server is always shown, whatever the level, so the one fault this page exists to
    /// fix is never hidden.
    /// </summary>
    public bool ServerSectionVisible => Level(ControlLevel.More) || !IsRunning;

    public string ServerTitle =>
        IsRunning ? L10n.Get("Server Running") : L10n.Get("Server Stopped");

    public string ServerSubtitle => IsRunning
        ? L10n.Get("Discoverable as '%@'", _studioName) : L10n.Get("Companion cameras cannot connect");

    /// <summary>An error tone when nothing is listening — the thing the
    /// person came here to fix. Green when it is.</summary>
    public bool ServerSubtitleIsError => !IsRunning;

    public string ServerButtonText =>
        IsRunning ? L10n.Get("Stop Server") : L10n.Get("Start Server");

    /// <summary>Starting is unrestricted — a repair reaches the page with
    /// the visibility level still lower, and needing Full to press the
    /// one button that fixes things strands people. Stopping still waits
    /// for Full, because that is what actually breaks a session.</summary>
    public bool ServerButtonVisible => !IsRunning || Level(ControlLevel.Full);
    public bool PortsVisible => IsRunning && Level(ControlLevel.Full);

    /// <summary>
    /// With no server the default control port is shown, so this text never reads empty.
    /// </summary>
    public string ControlPortText =>
        L10n.Get("Control Port:") + " " + (_server?.PlainPort ?? 8765).ToString(CultureInfo.InvariantCulture);

    public string VideoPortText =>
        L10n.Get("Video Port:") + " " + _videoPort().ToString(CultureInfo.InvariantCulture);

    /// <summary>The encrypted-link switch. Compatibility, not setup —
    /// most people must never see it, which is why it is shown at Full
    /// and nowhere else.</summary>
    public bool UnencryptedToggleVisible => Level(ControlLevel.Full);

    public static string UnencryptedTitle =>
        L10n.Get("Allow unencrypted companions (older app versions)");

    public static string UnencryptedCaption => L10n.Get(
        "Encrypted links use TLS on ports 8767 and 8768. When this is off, companions that cannot encrypt are refused. Tally stays unencrypted.");

    public bool AllowUnencrypted
    {
        get => S.AllowUnencryptedCompanions;
        set { S.AllowUnencryptedCompanions = value; _save(); OnPropertyChanged(nameof(AllowUnencrypted)); }
    }

    /// <summary>Start or stop the listener, then refresh everything the
    /// page shows about it.</summary>
    public async Task ToggleServerAsync()
    {
        // With no server there is nothing to toggle, so no change notice is raised either.
        if (_server == null) return;
        if (_server.IsRunning) await _server.StopAsync();
        else await _server.StartAsync();
        // An empty property name tells bindings that every property changed. That is needed here
        // because title, subtitle, button text and several visibilities all follow IsRunning.
        OnPropertyChanged(string.Empty);
    }

    // MARK: - Sections

    private static string Seconds(double v) => v == Math.Floor(v) ? $"{v:0}s" : $"{v:0.0}s";

    /// <summary>
    /// Every number row clamps to its own min and max before the setter runs, then saves. A "Silent
    /// before rebuilding" value of 40 is stored as 30, so the setters passed in never see an
    /// out-of-range value.
    /// </summary>
    private CompanionSettingRow Num(string id, string title,
        double min, double max, double step,
        Func<double> get, Action<double> set,
        Func<double, string> format, string? caption = null,
        Func<bool>? enabled = null) => new(
            id, L10n.Get(title), CompanionSettingKind.Number,
            min, max, step,
            get,
            v => { set(Math.Min(max, Math.Max(min, v))); _save(); },
            format,
            // Captions are English in Models; the row is where they are
            // put in front of people, so the translation belongs here.
            caption == null ? null : L10n.Get(caption),
            enabled);

    /// <summary>
    /// Toggles share the numeric row type by encoding the bool as 0 or 1. Any nonzero value written
    /// back counts as on.
    /// </summary>
    private CompanionSettingRow Toggle(string id, string title,
        Func<bool> get, Action<bool> set, string? caption = null) => new(
            id, L10n.Get(title), CompanionSettingKind.Toggle,
            0, 1, 1,
            () => get() ? 1 : 0,
            v => { set(v != 0); _save(); },
            v => v == 0 ? "Off" : "On",
            caption == null ? null : L10n.Get(caption),
            null);

    /// <summary>Sensitivity (0..1) read from the one number the device
    /// compares against. Inverted so raising the slider catches more;
    /// clamped because "sensitive" must not become a threshold of zero,
    /// which trips on the sensor doing exactly what it does at rest.</summary>
    public static double MotionSensitivity(double threshold) =>
        (MaxThreshold - threshold) / SensitivityRange;

    /// <summary>
    /// The input sensitivity is clamped to 0..1 before it is inverted, so the stored threshold
    /// always stays between 0.01 and 0.5. For example, a sensitivity of 0.5 gives 0.5 - 0.5 * 0.49
    /// = 0.255, and a sensitivity of 1.2 is treated as 1, giving 0.01.
    /// </summary>
    public static double MotionThreshold(double sensitivity) =>
        MaxThreshold - Math.Min(1, Math.Max(0, sensitivity)) * SensitivityRange;

    public IReadOnlyList<CompanionSettingsSection> Sections
    {
        get
        {
            // Settings are read once per access of Sections. The row lambdas close over this
            // instance, so if the settings object is replaced, rows built earlier keep writing to
            // the old one until Sections is read again.
            var s = S;
            var list = new List<CompanionSettingsSection>();
            // Sections above the current level are dropped whole, so their rows are built and then
            // discarded.
            void Add(CompanionSettingsSection section)
            { if (Level(section.MinLevel)) list.Add(section); }

            // This row stores a threshold but shows a sensitivity. A stored 0.255 reads back as
            // 0.5 and is formatted as "50%".
            Add(new("mountedMovement", L10n.Get("Mounted Camera Movement"), ControlLevel.Full, null, new[]
            {
                Toggle("mountedMotionCutawayEnabled", "Cut away instantly when a mounted camera moves",
                    () => s.MountedMotionCutawayEnabled, v => s.MountedMotionCutawayEnabled = v,
                    "A camera marked Always Available is on a stand — nobody hand-holds a camera declared permanently usable. So any movement is a fault, not a shot. When this is on, such a camera leaves the pool the instant it moves and the operator sees “Camera is moving” as the reason."),
                Num("mountedMotionThreshold", "Sensitivity", 0, 1, 0.01,
                    () => MotionSensitivity(s.MountedMotionThreshold),
                    v => s.MountedMotionThreshold = MotionThreshold(v),
                    v => $"{Math.Round(v * 100):0}%",
                    "Higher catches more — up to a speaker cabinet vibrating the tripod. Lower it for a stage that genuinely shakes.",
                    enabled: () => s.MountedMotionCutawayEnabled),
                Num("mountedMotionSettleSeconds", "Settle before returning", 0.5, 15, 0.5,
                    () => s.MountedMotionSettleSeconds, v => s.MountedMotionSettleSeconds = v,
                    v => $"{v:0.0}s",
                    "Leaving the pool is instant; coming back waits. Without the wait a camera on a vibrating floor flaps in and out on every sample.",
                    enabled: () => s.MountedMotionCutawayEnabled),
            }));

            Add(new("videoLinkRecovery", L10n.Get("Video Link Recovery"), ControlLevel.Full,
                L10n.Get("A companion opens two connections: control, and video. When only the video one dies the phone still reports connected while every frame goes nowhere. PelvaLia watches for that and asks the camera to rebuild."), new[]
            {
                Num("companionStallThresholdSeconds", "Silent before rebuilding", 2, 30, 1,
                    () => s.CompanionStallThresholdSeconds, v => s.CompanionStallThresholdSeconds = v, Seconds),
                Num("companionStallGraceSeconds", "Grace after connecting", 3, 60, 1,
                    () => s.CompanionStallGraceSeconds, v => s.CompanionStallGraceSeconds = v, Seconds),
                Num("companionStallRetrySeconds", "Between rebuild requests", 5, 60, 1,
                    () => s.CompanionStallRetrySeconds, v => s.CompanionStallRetrySeconds = v, Seconds),
                Num("companionVideoListenerRetryMaxSeconds", "Longest video listener retry", 5, 120, 1,
                    () => s.CompanionVideoListenerRetryMaxSeconds, v => s.CompanionVideoListenerRetryMaxSeconds = v, Seconds),
                Num("companionLostFloorSeconds", "Silent before marking lost", 1.5, 30, 0.5,
                    () => s.CompanionLostFloorSeconds, v => s.CompanionLostFloorSeconds = v, Seconds),
                Num("companionLostMinSeconds", "Fastest marking lost", 0.5, 5, 0.5,
                    () => s.CompanionLostMinSeconds, v => s.CompanionLostMinSeconds = v, Seconds),
                Toggle("companionFrameSilenceEnabled", "Stopped picture goes off air",
                    () => s.CompanionFrameSilenceEnabled, v => s.CompanionFrameSilenceEnabled = v,
                    "A camera whose frames stop and whose heartbeat is also late is taken off air within a fraction of a second and returns when its frames do. It stays connected; only \"Silent before marking lost\" disconnects it. Paused, monitor and rebuilding cameras are exempt."),
                Num("companionFrameSilenceGaps", "Frame gaps of silence", 3, 30, 1,
                    () => s.CompanionFrameSilenceGaps,
                    v => s.CompanionFrameSilenceGaps = Math.Round(v),
                    v => $"{Math.Round(v):0} x", enabled: () => s.CompanionFrameSilenceEnabled),
                Num("companionHeartbeatSeconds", "Heartbeat every", 0.5, 5, 0.5,
                    () => s.CompanionHeartbeatSeconds, v => s.CompanionHeartbeatSeconds = v, Seconds),
                Num("companionKeyChallengeSeconds", "Key proof within", 1, 30, 1,
                    () => s.CompanionKeyChallengeSeconds, v => s.CompanionKeyChallengeSeconds = v, Seconds),
                Num("companionAudioReceiptSeconds", "Audio level every", 0.05, 2, 0.05,
                    () => s.CompanionAudioReceiptSeconds, v => s.CompanionAudioReceiptSeconds = v,
                    v => $"{v:0.00}s"),
            }));

            // This toggle writes to the manager, not to AppSettings, yet the shared Toggle helper
            // still calls save afterwards.
            var preview = new List<CompanionSettingRow>
            {
                Toggle("isProgramPreviewEnabled", "Stream Preview to Companion Devices",
                    () => _manager.IsProgramPreviewEnabled, v => _manager.IsProgramPreviewEnabled = v,
                    "Each device gets the rate and size it asks for, up to the limits below"),
            };
            Add(new("programPreview", L10n.Get("Program Preview Streaming"), ControlLevel.More, null, preview));

            // Measurement only. Streamed frames are still stamped on
            // arrival, so these numbers are shown beside a camera rather
            // than trusted with its take.
            Add(new("companionClockSync", L10n.Get("Companion Clock Sync"), ControlLevel.Full, null, new[]
            {
                Toggle("companionClockSyncEnabled", "Measure Each Camera's Clock",
                    () => s.CompanionClockSyncEnabled, v => s.CompanionClockSyncEnabled = v,
                    "Companion frames used to be timed by when they arrived, which counted the Wi-Fi delay as part of the picture. This measures the delay instead, so a phone's own capture time can be lined up with the Studio's recording."),
                Num("companionClockPingInterval", "Measure Every", 0.5, 30, 0.5,
                    () => s.CompanionClockPingInterval, v => s.CompanionClockPingInterval = v,
                    v => $"{v:0.0}s", "How often each camera is asked for a timing sample. Faster converges sooner and costs a little traffic.",
                    enabled: () => s.CompanionClockSyncEnabled),
                Num("companionClockPingTimeout", "Give Up On a Sample After", 1, 60, 1,
                    () => s.CompanionClockPingTimeout, v => s.CompanionClockPingTimeout = v,
                    v => $"{v:0}s", "A timing sample older than this is discarded rather than trusted.",
                    enabled: () => s.CompanionClockSyncEnabled),
                Num("companionClockSampleWindow", "Samples Kept", 2, 120, 1,
                    () => s.CompanionClockSampleWindow, v => s.CompanionClockSampleWindow = (int)Math.Round(v),
                    v => $"{Math.Round(v):0}", "A busier network needs a longer memory before the fastest round trips show up.",
                    enabled: () => s.CompanionClockSyncEnabled),
                Num("companionClockBestSampleCount", "Fastest Samples Averaged", 1, 32, 1,
                    () => s.CompanionClockBestSampleCount, v => s.CompanionClockBestSampleCount = (int)Math.Round(v),
                    v => $"{Math.Round(v):0}", "Only the quickest round trips are believed — a slow one spent its time queueing, not traveling.",
                    enabled: () => s.CompanionClockSyncEnabled),
            }));

            // The studio has to send these anyway — the phones show them as
            // full-size images — so this trades thumbnail freshness against
            // Wi-Fi traffic and Mac encoding work.
            Add(new("masterModePreviews", L10n.Get("Master Mode Previews"), ControlLevel.Full, null, new[]
            {
                Num("masterModePreviewRefreshSeconds", "Refresh Previews Every", 1, 60, 1,
                    () => s.MasterModePreviewRefreshSeconds,
                    v => s.MasterModePreviewRefreshSeconds = Math.Max(1, (int)Math.Round(v)),
                    v => $"{Math.Round(v):0}s", "How often the camera and scene thumbnails on Master Mode phones update. Faster looks livelier and costs more Wi-Fi traffic and Mac work."),
            }));

            // The interval the Mac waits before pushing a new position while
            // a script moves. A still script sends nothing.
            Add(new("teleprompterOnCompanions", L10n.Get("Teleprompter on Companions"), ControlLevel.Full, null, new[]
            {
                Num("companionPrompterUpdateSeconds", "Update Rate", 0.05, 2, 0.05,
                    () => s.CompanionPrompterUpdateSeconds, v => s.CompanionPrompterUpdateSeconds = v,
                    v => $"{v:0.00} s", "How often a moving prompter is pushed to the phones. Faster feels tighter to whoever is reading; slower is kinder to a busy network. Nothing is sent while the script is still."),
            }));

            return list;
        }
    }

    /// <summary>
    /// Width is derived as 16:9 with integer division, so 720 gives 1280×720 and 180 gives 320×180.
    /// A height that is not a multiple of 9 is truncated.
    /// </summary>
    public static string ResolutionLabel(int height) => $"{height * 16 / 9}×{height}";
    public static string FpsLabel(int fps) => $"{fps} fps";

    /// <summary>The cap on what the phones are asked for — not a stream
    /// everyone gets, and not available at all until preview is on.</summary>
    public bool PreviewLimitsVisible =>
        Level(ControlLevel.Full) && _manager.IsProgramPreviewEnabled;

    public int PreviewMaxFps
    {
        // The stored rate is truncated to an int for display and choice matching.
        get => (int)S.CompanionProgramPreviewMaxFPS;
        set { S.CompanionProgramPreviewMaxFPS = value; _save(); OnPropertyChanged(nameof(PreviewMaxFps)); }
    }

    public int PreviewMaxHeight
    {
        get => S.CompanionProgramPreviewMaxHeight;
        set { S.CompanionProgramPreviewMaxHeight = value; _save(); OnPropertyChanged(nameof(PreviewMaxHeight)); }
    }

    public string NoDevicesText => L10n.Get("No devices connected");

    /// <summary>What each connected phone currently has in the Preview,
    /// sorted by name.</summary>
    public IReadOnlyList<PreviewDeviceRow> PreviewDevices(
        Func<Guid, string>? detail = null) => _manager.RegisteredCameras
            .Where(c => c.IsConnected)
            .OrderBy(c => c.AssignedName, StringComparer.CurrentCultureIgnoreCase)
            .Select(c => new PreviewDeviceRow(c.AssignedName, detail?.Invoke(c.DeviceId) ?? ""))
            .ToList();

    /// <summary>
    /// Readouts need both Full and measurement enabled, because without sampling every row would
    /// read "Measuring…" forever.
    /// </summary>
    public bool ClockReadoutsVisible => Level(ControlLevel.Full) && S.CompanionClockSyncEnabled;

    public IReadOnlyList<ClockReadout> ClockReadouts => _manager.RegisteredCameras
        .Where(c => c.IsConnected)
        .OrderBy(c => c.AssignedName, StringComparer.CurrentCultureIgnoreCase)
        .Select(c =>
        {
            var e = _manager.ClockEstimate(c.DeviceId);
            // The pattern rejects both a missing estimate and one with no samples, and those cases
            // show "Measuring…". Offset is in seconds and is shown in milliseconds with the sign
            // always written: 0.0123 reads "+12.3 ms", -0.0123 reads "-12.3 ms", and zero reads
            // "+0.0 ms".
            return e is { SampleCount: > 0 }
                ? new ClockReadout(c.AssignedName,
                    string.Format(CultureInfo.InvariantCulture,
                        "{0:+0.0;-0.0;+0.0} ms ±{1:0.0} · {2:0} ppm · {3} samples",
                        e.Offset * 1000, e.Uncertainty * 1000, e.SkewPpm, e.SampleCount), true)
                : new ClockReadout(c.AssignedName, L10n.Get("Measuring…"), false);
        })
        .ToList();

    /// <summary>
    /// Below More the section is hidden only while the queue is empty, so a waiting request is
    /// never out of sight.
    /// </summary>
    public bool PendingSectionVisible =>
        Level(ControlLevel.More) || _manager.PendingRegistrations.Count > 0;

    public string NoPendingText => L10n.Get("No pending camera requests");

    // MARK: - Device rows

    /// <summary>The camera's name qualified with its device model, so
    /// multiple iPhones of the same nominal camera are distinguishable
    /// rather than all reading "iPhone Camera". <paramref name="model"/>
    /// is the raw identifier (<c>iPhone15,2</c>) from the handshake.
    /// Falls back to the bare name when the model is unknown — an older
    /// app sends no model, and "iPhone — iPhone" would be worse.</summary>
    public static string NameWithModel(string name, string model)
    {
        // An unknown model returns the name exactly as given, untrimmed. A blank name, or one that
        // already equals the marketing name in any case, collapses to the marketing name alone so
        // it is never printed twice.
        var marketing = DeviceModelNames.DisplayName(model);
        if (marketing == null) return name;
        var trimmed = name.Trim();
        if (trimmed.Length == 0 || string.Equals(trimmed, marketing, StringComparison.OrdinalIgnoreCase))
            return marketing;
        return $"{trimmed} — {marketing}";
    }

    private string Ago(DateTimeOffset at)
    {
        // Clamped at zero, so a request time ahead of this clock reads "0 sec" instead of a
        // negative age. Units truncate: 59.9 s reads "59 sec", 90 s reads "1 min", 7200 s reads "2
        // hr", and hours have no upper unit.
        var secs = Math.Max(0, (_time.GetUtcNow() - at).TotalSeconds);
        string ago =
            secs < 60 ? $"{(int)secs} sec"
            : secs < 3600 ? $"{(int)(secs / 60)} min"
            : $"{(int)(secs / 3600)} hr";
        return L10n.Get("Requested: %@ ago", ago);
    }

    public IReadOnlyList<PendingRow> Pending => _manager.PendingRegistrations
        .Select(p => new PendingRow(
            p.Id, p.DeviceId, NameWithModel(p.DeviceName, p.DeviceModel),
            Ago(p.RequestTime), Level(ControlLevel.More)))
        .ToList();

    /// <summary>Accept turns the connection into a camera on screen. The
    /// requested modes are honoured; the camera goes to Group C.</summary>
    public void Accept(Guid registrationId)
    {
        // The pending entry is looked up first to pass on its requested modes. An unknown id does
        // nothing and raises no notice. Group "C" matches the last line of Instructions.
        var p = _manager.PendingRegistrations.FirstOrDefault(x => x.Id == registrationId);
        if (p == null) return;
        _manager.AcceptRegistration(registrationId, p.RequestedModes.ToHashSet(), "C");
        OnPropertyChanged(string.Empty);
    }

    public void Reject(Guid registrationId)
    {
        _manager.RejectRegistration(registrationId, "Registration rejected");
        OnPropertyChanged(string.Empty);
    }

    public void Ignore(Guid registrationId)
    {
        _manager.IgnoreRegistration(registrationId);
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Only Rejected is labelled as such; any other block reason is shown as Ignored.
    /// </summary>
    public IReadOnlyList<BlockedRow> Blocked => _manager.BlockedRequests
        .Select(b => new BlockedRow(
            b.DeviceId, b.DeviceName,
            b.Reason == BlockReason.Rejected ? L10n.Get("Rejected") : L10n.Get("Ignored"),
            b.Reason == BlockReason.Rejected))
        .ToList();

    /// <summary>
    /// Exactly 300 seconds uses the fixed sentence. Any other value is shown in rounded minutes,
    /// with a floor of 1, so 600 reads "10 min" and a very short span still reads "1 min" rather
    /// than "0 min".
    /// </summary>
    public string BlockedFooter =>
        S.CompanionBlockSeconds == 300
        ? L10n.Get("Blocked devices will be automatically unblocked after 5 minutes")
        : $"{L10n.Get("Blocked devices will be automatically unblocked after")} {Math.Max(1, (int)Math.Round(S.CompanionBlockSeconds / 60))} min";

    public void Unblock(Guid deviceId)
    {
        _manager.UnblockDevice(deviceId);
        OnPropertyChanged(string.Empty);
    }

    public bool ConnectedSectionVisible => Level(ControlLevel.More);

    public string NoConnectedText => L10n.Get("No companion cameras connected");

    /// <summary>
    /// These are English keys; the caller passes them through L10n. Any status not listed falls to
    /// the last label.
    /// </summary>
    public static string StatusLabel(CompanionCameraStatus status) => status switch
    {
        CompanionCameraStatus.Active => "Active",
        CompanionCameraStatus.Frozen => "Frozen",
        CompanionCameraStatus.Black => "Black",
        CompanionCameraStatus.Disconnected => "Disconnected",
        _ => "Videodisconnected",
    };

    /// <summary>
    /// Unlike PreviewDevices and ClockReadouts, this lists every registered camera, including ones
    /// that are not connected, so disconnected cameras keep a row here.
    /// </summary>
    public IReadOnlyList<ConnectedRow> Connected => _manager.RegisteredCameras
        .OrderBy(c => c.AssignedName, StringComparer.CurrentCultureIgnoreCase)
        .Select(c =>
        {
            var est = _manager.ClockEstimate(c.DeviceId);
            var synced = est is { SampleCount: > 0 };
            return new ConnectedRow(
                c.DeviceId,
                c.AssignedName,
                S.SourceCustomNames.GetValueOrDefault(c.StableSourceId) ?? "",
                NameWithModel(c.DeviceName, c.DeviceModel),
                c.IsLandscapeBroadcast ? "L" : "P",
                c.IsReady,
                c.IsReady ? L10n.Get("Click to set Red (not ready)") : L10n.Get("Click to set Green (ready)"),
                c.IsShooting,
                c.GroupLetter,
                L10n.Get("Group %@", c.GroupLetter),
                L10n.Get(StatusLabel(c.Status)),
                c.IsEncrypted,
                c.IsEncrypted ? L10n.Get("Encrypted") : L10n.Get("Not encrypted"),
                synced ? est!.Summary : null,
                // One line, structured like the rest of the page:
                // heading · value · caption.
                synced ? L10n.Get(
                    "%@ · %lld samples. Streamed frames are still stamped on arrival; this is measurement only for now.",
                    est!.Confidence.ToString(), est.SampleCount) : null,
                synced ? est!.Confidence : ClockConfidence.Unknown,
                Level(ControlLevel.Full));
        })
        .ToList();

    /// <summary>Red and green has two sides, so this toggles rather than
    /// forcing one colour.</summary>
    public void ToggleReady(Guid deviceId)
    {
        // An unknown device toggles nothing, but the page is still told to refresh.
        var camera = _manager.Camera(deviceId);
        if (camera != null)
            _manager.SetReadyStatus(deviceId, !camera.IsReady);
        OnPropertyChanged(string.Empty);
    }

    /// <summary>Empty clears the override and the original name comes
    /// back. Stored by stable source ID, which outlives the connection and
    /// so survives a relaunch.</summary>
    public void Rename(Guid deviceId, string name)
    {
        var camera = _manager.Camera(deviceId);
        if (camera == null) return;
        // The name is trimmed, so a whitespace-only name clears the override instead of storing
        // blanks. The save happens before the manager is notified, so the recomputed name reads
        // the stored override.
        name = name.Trim();
        if (name.Length == 0) S.SourceCustomNames.Remove(camera.StableSourceId);
        else S.SourceCustomNames[camera.StableSourceId] = name;
        _save();
        _manager.NotifyAssignedNameChanged(camera);
        OnPropertyChanged(string.Empty);
    }

    public void SetGroup(Guid deviceId, string letter)
    {
        var camera = _manager.Camera(deviceId);
        if (camera == null) return;
        // A group change raises the same assigned-name notice as a rename, so views that show the
        // assigned name refresh after a group change too.
        _assignGroup(camera.StableSourceId, letter);
        _manager.NotifyAssignedNameChanged(camera);
        OnPropertyChanged(string.Empty);
    }

    /// <summary>Tooltips that say what each disconnect mode does rather
    /// than relying on the icon.</summary>
    public static string DisconnectTooltip => L10n.Get("Disconnect camera");
    public static string DisconnectBlockTooltip => L10n.Get("Disconnect and block camera");

    /// <summary>End a connection, optionally blocking the device as well.
    /// Only available at Full.</summary>
    public void Disconnect(Guid deviceId, bool block)
    {
        // The Full check is made here as well, so a caller that ignores row visibility still
        // cannot disconnect at a lower level.
        if (!Level(ControlLevel.Full)) return;
        if (block) _manager.DisconnectAndBlockCamera(deviceId);
        else _manager.DisconnectCamera(deviceId);
        OnPropertyChanged(string.Empty);
    }

    /// <summary>Offered choices, smallest first.</summary>
    public static IReadOnlyList<int> PreviewFpsChoices { get; } = new[] { 1, 5, 10, 15, 30 };
    public static IReadOnlyList<int> PreviewHeightChoices { get; } = new[] { 180, 360, 720, 1080 };
    public static IReadOnlyList<string> GroupLetters { get; } = new[] { "A", "B", "C", "D" };
}
