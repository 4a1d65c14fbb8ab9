using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Companion.Link;
using PelvaLia.Core.Companion.Master;
using PelvaLia.Core.Companion.Modes;
using PelvaLia.Core.Companion.Policy;
using PelvaLia.Core.Control;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.ViewModels.Companion;

/// <summary>
/// One companion phone's settings — everything in Companion → Phone.
/// </summary>
/// <remarks>
/// <para>
/// The ready indicator and the connection status are separate on purpose: a
/// connected phone can be Red (not ready) and still settable, and a Green
/// phone that is disconnected is not ready right now. One marker cannot say
/// both.
/// </para>
/// <para>
/// Nothing here is persisted by this type. The ready state lives on the
/// manager, the policy in <see cref="ICompanionPolicyStore"/>, and mode
/// consent with the manager's modes; each is committed the moment the
/// operator's choice is made.
/// </para>
/// </remarks>
public sealed partial class CompanionPhoneViewModel : ObservableObject
{
    /// <summary>
    /// The key the settings report uses for the front-camera toggle. It never
    /// gets a row on a page.
    /// </summary>
    public const string HiddenKey = "frontCamera";

    /// <summary>
    /// The key for the live zoom factor.
    /// </summary>
    public const string ZoomKey = "zoom";

    private readonly CompanionCameraManager _manager;
    private readonly ICompanionPolicyStore _policies;
    private readonly Func<Guid, bool> _alwaysAvailable;
    private readonly ICompanionModuleGate _gate;
    private readonly Func<ControlLevel, bool> _isVisible;
    private readonly CompanionChangeFeed? _feed;

    [ObservableProperty]
    private string _selectedPage = "";

    public CompanionPhoneViewModel(
        CompanionCameraManager manager,
        ICompanionPolicyStore policies,
        Func<Guid, bool> alwaysAvailable,
        ICompanionModuleGate gate,
        Func<ControlLevel, bool> isVisible,
        Guid cameraId,
        // Optional: without a feed, changes are simply not announced.
        CompanionChangeFeed? feed = null)
    {
        _manager = manager;
        _policies = policies;
        _alwaysAvailable = alwaysAvailable;
        _gate = gate;
        _isVisible = isVisible;
        _feed = feed;
        CameraId = cameraId;
    }

    /// <summary>Raises every bound property: this view model reads the
    /// manager's mutable state rather than holding its own.</summary>
    private void Poke()
    {
        // An empty property name tells binding clients that every property may have changed, so
        // one call refreshes the whole page. The feed is raised after that refresh.
        OnPropertyChanged(string.Empty);
        _feed?.Raise();
    }

    public Guid CameraId { get; }

    /// <summary>
    /// The camera is looked up on every access and may be null. Every getter here therefore reads
    /// through it and falls back on null.
    /// </summary>
    public CompanionCameraState? Camera => _manager.Camera(CameraId);

    public bool IsCompanion => Camera is not null;

    public bool IsConnected => Camera?.IsConnected ?? false;

    public bool IsReady => Camera?.IsReady ?? false;

    public string ReadyTooltip => L10n.Get(IsReady ? "Click to set Red (not ready)" : "Click to set Green (ready)");

    /// <summary>
    /// The header is a toggle, so it flips the verdict. Goes through the
    /// manager.
    /// </summary>
    public void ToggleReady()
    {
        // For an unknown camera this does nothing, and no change is announced.
        if (Camera is null) return;
        // The current state is read before it is set, so each call flips it.
        _manager.SetReadyStatus(CameraId, !IsReady);
        Poke();
    }

    public string ConnectionText => L10n.Get(IsConnected ? "Connected" : "Disconnected");

    /// <summary>
    /// A missing percentage shows the unavailable text rather than a number.
    /// </summary>
    public string BatteryText => Camera?.BatteryPercentage is int percent
        ? $"{percent}%"
        : L10n.Get("Battery status unavailable");

    /// <summary>
    /// Charging takes precedence over plugged in. The text is empty when neither applies or there
    /// is no camera.
    /// </summary>
    public string ChargeText => Camera is { IsCharging: true } ? L10n.Get("Charging")
        : Camera is { IsPluggedIn: true } ? L10n.Get("Plugged In") : "";

    public string AudioTitle => L10n.Get("Companion Audio");

    public string AudioNote => L10n.Get(
        "Companion cameras send their device microphone audio along with video. " +
        "Per-companion volume lives in the Audio Mixer.");

    public string? PressureNote => Camera?.PressureNote;

    /// <summary>
    /// Whether this camera is in the Always Available session.
    /// </summary>
    public bool IsAlwaysAvailable => _alwaysAvailable(CameraId);

    /// <summary>
    /// Effective capture policy as the page offers it.
    ///
    /// While the camera is Always Available, stabilization is shown as
    /// tripod-locked. The underlying saved policy is left alone, so the choice
    /// comes back the moment the camera leaves that session.
    /// </summary>
    public CompanionCapturePolicy Policy
    {
        get
        {
            var stored = _policies.Get(CameraId);
            // Outside Always Available, the saved policy is shown exactly as it was stored.
            if (!IsAlwaysAvailable) return stored;
            // The override is applied to a copy made with "with", so the stored policy is never
            // altered by reading this property.
            return stored with { Stabilization = CompanionStabilizationPolicy.TripodLocked };
        }
    }

    /// <summary>
    /// Explains the control that is out instead of silently offering a choice
    /// that little resembles what the camera then does. Empty when every
    /// setting applies. Derived, like the rest, so leaving the session brings
    /// it back on its own.
    /// </summary>
    public string StabilizationNote => IsAlwaysAvailable
        ? L10n.Get("Stabilization is off while this camera is Always Available.")
        : "";

    /// <summary>
    /// Whether the operator can pick a Stabilization value on this camera. The
    /// control is disabled — not hidden — while Always Available holds it at
    /// Locked, so the page keeps its shape.
    /// </summary>
    public bool StabilizationEditable => !IsAlwaysAvailable;

    public string StorageTitle => L10n.Get("Capture");

    public string AudioPolicyTitle => L10n.Get("Audio");

    public string StabilizationTitle => L10n.Get("Stabilization");

    public string QualityTitle => L10n.Get("Quality");

    /// <summary>
    /// One option for each enum value, in declaration order. Exactly the option equal to current is
    /// marked as selected.
    /// </summary>
    private static IReadOnlyList<PolicyOption<T>> Options<T>(
        T current,
        Func<T, string> name,
        Func<T, string> explanation) where T : struct, Enum =>
        Enum.GetValues<T>().Select(v => new PolicyOption<T>(
                v,
                L10n.Get(name(v)),
                L10n.Get(explanation(v)),
                EqualityComparer<T>.Default.Equals(v, current)))
            .ToList();

    public IReadOnlyList<PolicyOption<CompanionCaptureStoragePolicy>> StorageOptions =>
        Options(Policy.Storage, CompanionPolicyNames.DisplayName, CompanionPolicyNames.Explanation);

    public IReadOnlyList<PolicyOption<CompanionAudioPolicy>> AudioOptions =>
        Options(Policy.Audio, CompanionPolicyNames.DisplayName, CompanionPolicyNames.Explanation);

    public IReadOnlyList<PolicyOption<CompanionStabilizationPolicy>> StabilizationOptions =>
        Options(Policy.Stabilization, CompanionPolicyNames.DisplayName, CompanionPolicyNames.Explanation);

    public IReadOnlyList<PolicyOption<CompanionQualityPolicy>> QualityOptions =>
        Options(Policy.Quality, CompanionPolicyNames.DisplayName, CompanionPolicyNames.Explanation);

    /// <summary>
    /// Saves a changed policy. The setters read-modify-write through the saved
    /// policy rather than the effective one, so Always Available's override is
    /// never written back as though the operator had chosen it.
    /// </summary>
    private void Commit(CompanionCapturePolicy policy)
    {
        // The policy is saved before the manager is told, so the choice is kept while the camera
        // is away. PolicyStatus then reports it as waiting to reach the camera.
        _policies.Set(CameraId, policy);
        _manager.UpdateCapturePolicy(CameraId, policy);
        Poke();
    }

    public void SetStorage(CompanionCaptureStoragePolicy value)
    {
        var policy = _policies.Get(CameraId);
        policy = policy with { Storage = value };
        Commit(policy);
    }

    public void SetAudio(CompanionAudioPolicy value)
    {
        var policy = _policies.Get(CameraId);
        policy = policy with { Audio = value };
        Commit(policy);
    }

    public void SetQuality(CompanionQualityPolicy value)
    {
        var policy = _policies.Get(CameraId);
        policy = policy with { Quality = value };
        Commit(policy);
    }

    public void SetStabilization(CompanionStabilizationPolicy value)
    {
        // Ignored rather than honored: the saved value has to survive an Always
        // Available pass intact, which means it never reaches the model here.
        if (IsAlwaysAvailable) return;

        var policy = _policies.Get(CameraId);
        policy = policy with { Stabilization = value };
        Commit(policy);
    }

    /// <summary>
    /// What the camera has reported back, in words. Saving a policy is not the
    /// same as the camera having it.
    /// </summary>
    public string PolicyStatus
    {
        get
        {
            var camera = Camera;
            // While the phone is disconnected, any reported apply state is ignored and the
            // saved-only message is shown.
            if (camera is null || !camera.IsConnected)
            {
                return L10n.Get("Saved. It reaches the camera the moment it connects.");
            }
            return camera.CapturePolicyState switch
            {
                CompanionCapturePolicyState.Applied => L10n.Get("Camera confirmed this policy."),
                CompanionCapturePolicyState.PartiallyApplied partial => partial.Note,
                _ => L10n.Get("Sent to the camera — waiting for it to confirm."),
            };
        }
    }

    /// <summary>
    /// This follows PolicyStatus: a partial apply counts only while the phone is connected.
    /// </summary>
    public bool PolicyIsPartial => Camera is { IsConnected: true } c
        && c.CapturePolicyState is CompanionCapturePolicyState.PartiallyApplied;

    /// <summary>
    /// The live zoom control. Null when the connected camera does not report
    /// it; the page does not draw the card in that case.
    /// </summary>
    public CompanionZoomState? Zoom
    {
        get
        {
            var zoom = Camera?.ZoomState;
            // A zoom state that reports it is unsupported is treated the same as no zoom state at
            // all.
            return zoom is { IsSupported: true } ? zoom : null;
        }
    }

    public bool ZoomSupported => Zoom is not null;

    /// <summary>
    /// A supported zoom stays visible while the phone is disconnected, but cannot be changed.
    /// </summary>
    public bool ZoomEditable => ZoomSupported && IsConnected;

    /// <summary>
    /// Sends a live zoom factor. Returns what the manager reports back.
    /// </summary>
    public double? SetZoom(double factor, double seconds = 0) =>
        _manager.SetZoom(CameraId, factor, seconds);

    /// <summary>
    /// "0.7×", "2.0×" — the readout for a zoom factor.
    /// </summary>
    public static string ZoomText(double factor) =>
        factor.ToString("0.0", CultureInfo.InvariantCulture) + "×";

    /// <summary>
    /// Every mode the gate offers, with whether it is granted to this phone
    /// and whether the phone has reported it without holding the grant. A mode
    /// the gate has removed is not listed at all.
    /// </summary>
    public IReadOnlyList<ModeRow> Modes
    {
        get
        {
            var granted = _manager.Modes.GrantedModes(CameraId);
            var pending = _manager.Modes.PendingModes(CameraId);
            // Only modes the gate offers are listed. A mode that is granted but no longer offered
            // gets no row.
            return CompanionModes.Offered(_gate).Select(m => new ModeRow(
                    m,
                    L10n.Get(CompanionModes.DisplayName(m)),
                    L10n.Get(CompanionModes.Detail(m)),
                    IsOn: granted.Contains(m),
                    // Pending and not granted: the phone needs something. A
                    // granted mode's pending copy (if any) is not worth
                    // showing on top of the Granted badge.
                    IsWaiting: pending.Contains(m) && !granted.Contains(m)))
                .ToList();
        }
    }

    /// <summary>
    /// Flips one mode. Goes through the manager.
    /// </summary>
    public void SetMode(CompanionMode mode, bool allowed)
    {
        _manager.Modes.SetMode(mode, allowed, CameraId);
        Poke();
    }

    /// <summary>
    /// Whether the operator has full control and the phone has stored or
    /// pending modes to forget.
    /// </summary>
    public bool CanForget => _isVisible(ControlLevel.Full)
        && (_manager.Modes.StoredModes(CameraId).Count > 0
            || _manager.Modes.PendingModes(CameraId).Count > 0);

    /// <summary>
    /// Says what Forget does.
    /// </summary>
    public static string ForgetTooltip => L10n.Get(
        "Clear every mode this phone is allowed. It asks again the next time " +
        "it connects.");

    public static string ForgetTitle => L10n.Get("Forget this device?");

    public static string ForgetMessage => L10n.Get(
        "Every mode this phone is allowed is cleared. The next time it " +
        "connects, it asks again.");

    public void Forget()
    {
        _manager.Modes.ForgetDevice(CameraId);
        Poke();
    }

    /// <summary>
    /// Only a phone holding Master Mode has buttons to define, so the page
    /// shows the commands row only then.
    /// </summary>
    public bool ShowsCommandsRow => _manager.Modes.IsModeGranted(CompanionMode.MasterMode, CameraId);

    public static string CommandsRowTitle => L10n.Get("Master Mode Commands…");

    public static string CommandsRowTooltip => L10n.Get(
        "Design the buttons this phone shows while it holds Master Mode");

    /// <summary>The last report, or <c>null</c> when there is none.</summary>
    public CompanionRemoteSettings? Report => Camera?.RemoteSettings;

    /// <summary>
    /// The message the page shows about the settings report. Empty when a
    /// connected phone has reported.
    ///
    /// A phone that last reported and has since disconnected still has
    /// <see cref="Report"/>, so the panel is full and the message says the
    /// values are the last reported ones; one that never reported gets told
    /// to connect, or to update its app.
    /// </summary>
    public string StatusMessage
    {
        get
        {
            if (Report is not null)
            {
                // A connected phone with a report needs no message, so the text is empty.
                return IsConnected ? ""
                    : L10n.Get("Showing the settings the phone last reported. Connect it to change them.");
            }
            // With no report, a connected phone is told to update its app, and a disconnected one
            // to connect.
            return IsConnected ? L10n.Get(
                "This phone's camera app doesn't share its settings yet. Update PelvaLia Companion App on the phone.")
                : L10n.Get("Connect the phone to see and change its settings.");
        }
    }

    /// <summary>
    /// Why the phone declined its last command, as it reported it. Empty when
    /// nothing was refused.
    /// </summary>
    public string RejectedReason => Report?.RejectedReason ?? "";

    /// <summary>
    /// The footnote shown under one setting: the capture policy's note, the
    /// phone's own note, or when the change takes effect.
    /// </summary>
    public static string Footnote(CompanionRemoteSetting s)
    {
        // A policy-managed setting always gets the policy footnote, even when the phone sends a
        // note of its own.
        if (s.ManagedBy == "capturePolicy")
        {
            return L10n.Get("Set by the Capture policy above.");
        }
        if (!string.IsNullOrEmpty(s.Note))
        {
            return s.Note!;
        }
        // An unrecognized or missing Applies value gets no footnote.
        return s.Applies switch
        {
            "nextStream" => L10n.Get("Takes effect the next time the phone starts streaming."),
            "restart" => L10n.Get("Changing this restarts the phone's camera."),
            "nextRecording" => L10n.Get("Takes effect on the next recording."),
            "nextConnection" => L10n.Get("Takes effect on the phone's next connection attempt."),
            _ => ""
        };
    }

    /// <summary>
    /// A row is editable only while the phone is connected, so last-reported values stay visible
    /// but read-only. MultiOptions holds the current selections parsed from Value, and is empty for
    /// other kinds.
    /// </summary>
    private RemoteSettingRow Row(CompanionRemoteSetting s) => new(
        s,
        Footnote(s),
        // A setting the camera cannot take is shown, not hidden — greying it
        // out is how the list explains per-camera support.
        IsEditable: s.IsEditable && IsConnected,
        SelectedValues: s.Kind == CompanionRemoteSettingKind.MultiChoice
            ? s.Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : []);

    /// <summary>
    /// Flipping one value of a multi-choice the way a checkbox is flipped:
    /// off removes it, on adds it. Returns the value string to send, or null
    /// when the click would change nothing, exceed the maximum, or leave it
    /// empty.
    /// </summary>
    public static string? ToggleMulti(CompanionRemoteSetting s, string value, bool on)
    {
        // This split matches the one in Row: entries are trimmed and blanks dropped. For example,
        // with Value "a, b" and MaxSelected 2, turning "c" on gives null, turning "a" off gives
        // "b", and turning "b" off from "b" alone gives null.
        var selected = s.Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        if (on)
        {
            if (selected.Contains(value)) return null;
            // A null MaxSelected means there is no cap.
            if (s.MaxSelected is { } max && selected.Count >= max) return null;
            selected.Add(value);
        }
        else
        {
            // The last remaining value is never removed, so the setting is never sent empty.
            if (!selected.Contains(value) || selected.Count <= 1) return null;
            selected.Remove(value);
        }

        // The string is rejoined without spaces, so the value sent can differ in spacing from the
        // reported one.
        return string.Join(",", selected);
    }

    /// <summary>
    /// The settings shown above the page selector rather than among the
    /// pages, in this order.
    /// </summary>
    public static readonly string[] QuickKeys =
        ["darkScreen", "darkScreenAfter", "name"];

    /// <summary>
    /// The three key pages, fixed and in this order. Each entry is
    /// (page id, title, the keys it shows in row order).
    /// </summary>
    private static readonly (string Id, string Title, string[] Keys)[] KeyPages =
    [
        ("lensFormat", "Lens & Format",
            ["zoom", "lenses", "landscape", "resolution", "frameRate", "stabilization", "torch"]),
        ("exposureFocus", "Exposure & Focus",
            ["exposureMode", "iso", "shutter", "exposureBias", "exposureLocked", "focusMode", "focusPosition"]),
        ("whiteBalance", "White Balance",
            ["whiteBalanceLocked", "whiteBalanceManual", "whiteBalanceTemperature", "whiteBalanceTint"]),
    ];

    /// <summary>
    /// The order of the section pages that follow the key pages; reported
    /// sections not listed here come after them, alphabetically.
    /// </summary>
    private static readonly string[] SectionPageOrder =
        ["Capture & Audio", "Teleprompter", "SnapPresenter", "Phone Screen", "Connection", "Diagnostics"];

    /// <summary>Pages shown only with full control.</summary>
    private static readonly string[] FullOnlyPages =
        ["White Balance", "Connection", "Diagnostics"];

    /// <summary>
    /// The quick settings from the report, in <see cref="QuickKeys"/> order.
    /// </summary>
    public IReadOnlyList<RemoteSettingRow> QuickSettings
    {
        get
        {
            var report = Report;
            if (report is null) return [];

            // Rows follow the QuickKeys order, not report order. A quick key the report lacks adds
            // nothing.
            return QuickKeys
                .SelectMany(k => report.Settings.Where(s => s.Key == k))
                .Select(Row)
                .ToList();
        }
    }

    /// <summary>
    /// The report regrouped into the page deck: the three key pages (keys in
    /// the order listed there), then one page per remaining reported section
    /// other than General and Camera — the known ones in
    /// <see cref="SectionPageOrder"/>, the rest alphabetically. Read against
    /// the current report, like every other getter here.
    /// </summary>
    public IReadOnlyList<RemotePage> Pages
    {
        get
        {
            var report = Report;
            if (report is null) return [];

            // The hidden key and the quick keys are seeded as used, so no section page repeats
            // them.
            var used = new HashSet<string>(QuickKeys) { HiddenKey };

            var pages = new List<RemotePage>();

            // The key pages, each a fixed list of keys. A key the report does
            // not carry simply sits out. Lens & Format also takes the Camera
            // section's rows that no key page claims.
            foreach (var (id, title, keys) in KeyPages)
            {
                // Rows come in the page's key order, not report order. A key the report carries
                // twice yields two rows.
                var rows = keys.SelectMany(k => report.Settings.Where(s => s.Key == k)).ToList();

                if (id == "lensFormat")
                {
                    // Camera rows that no quick key or key page claims go after the keyed rows, in
                    // report order. This filler does not exclude the hidden key, so the filter
                    // when the page is built still has to remove it.
                    rows.AddRange(report.Settings.Where(s =>
                        s.Section == "Camera" && !keys.Contains(s.Key)
                        && !QuickKeys.Contains(s.Key)
                        && !KeyPages.Any(p => p.Keys.Contains(s.Key))));
                }

                // Every key a key page took is marked, whatever section it reports under, so the
                // section pages below never show it a second time.
                foreach (var s in rows) used.Add(s.Key);

                pages.Add(new RemotePage(id, title,
                    [.. rows.Where(s => s.Key != HiddenKey).Select(Row)]));
            }

            // General and Camera never get a page of their own. Camera rows already sit on Lens &
            // Format, and a General row appears only if a quick or key page claims it.
            var arrival = report.Sections().Select(s => s.Item1)
                .Where(n => n is not ("General" or "Camera"))
                .ToList();

            // One page per reported section, with the rows no page above
            // already took.
            foreach (var name in SectionPageOrder.Where(arrival.Contains)
                .Concat(arrival.Where(n => !SectionPageOrder.Contains(n)).Order(StringComparer.CurrentCultureIgnoreCase))
                .ToList())
            {
                // For a section page, the page id and its title are the same section name.
                var rows = report.Settings.Where(s => s.Section == name && !used.Contains(s.Key)).Select(Row).ToList();
                pages.Add(new RemotePage(name, name, rows));
            }

            // Pages are dropped by title, and only after used has been filled. The keys of a
            // hidden page are therefore not moved onto another page; they drop out of view with
            // it.
            if (!_isVisible(ControlLevel.Full))
            {
                pages.RemoveAll(p => FullOnlyPages.Contains(p.Title));
            }

            // A page with no rows is dropped, except Lens & Format while zoom is supported, so the
            // zoom card still has a page when the report carries none of that page's keys.
            return [.. pages.Where(p => p.Rows.Count > 0
                || (ZoomSupported && p.Id == "lensFormat"))];
        }
    }

    /// <summary>
    /// Sends one setting change. Returns false, sending nothing, when the
    /// phone is not connected.
    /// </summary>
    public bool SetRemote(string key, string value)
    {
        // When the phone is disconnected, nothing is sent and no change is announced.
        if (!IsConnected) return false;
        _manager.SetRemoteSetting(CameraId, key, value);
        Poke();
        return true;
    }

    /// <summary>Sends a numeric setting change.</summary>
    public bool SetRemoteNumber(string key, double value) => SetRemote(key, CompanionRemoteSettings.NumberString(value));

    /// <summary>
    /// Runs a one-shot command on the phone.
    /// </summary>
    public bool RunRemoteAction(string key) => SetRemote(key, "run");
}
