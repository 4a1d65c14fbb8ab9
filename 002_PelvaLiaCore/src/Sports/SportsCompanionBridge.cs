// The phone-control wire for the games: roles, scorekeeping, marked moments, fired and stopped
// replays, freeze frames, telestration, slow-motion clips and headshots. The app's own state reaches
// the bridge through SportsCompanionHost, a set of closures wired once at launch.

using PelvaLia.Core.Companion;
using PelvaLia.Core.Companion.Link;
using PelvaLia.Core.Companion.Modes;
using PelvaLia.Core.Companion.Wire;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Sports;


/// <summary>
/// The app-shaped closures the bridge reads — live app state, wired once at launch, so the bridge
/// is kept apart from the app's field names and controllers. Any of them can be left unset in a test.
/// </summary>
public sealed class SportsCompanionHost
{
    /// <summary>
    /// The default throws InvalidOperationException, so BroadcastIfChanged (once any device is
    /// connected), score updates and scoring-play replays fail until the host wires a real
    /// scoreboard.
    /// </summary>
    public Func<ScoreboardController> Scoreboard { get; set; } = () => throw new InvalidOperationException("Scoreboard not attached");
    /// <summary>
    /// A null deck is allowed: handlers that need a replay deck return early, and the broadcast
    /// reports it as idle.
    /// </summary>
    public Func<ReplayController?> Replay { get; set; } = () => null;
    public Func<SportsScoreboardSettings> ScoreboardSettings { get; set; } = () => new SportsScoreboardSettings();
    public Func<SportsReplaySettings> ReplaySettings { get; set; } = () => new SportsReplaySettings();
    public Func<PlayReviewSettings> ReviewSettings { get; set; } = () => new PlayReviewSettings();
    /// <summary>
    /// Both unlock checks default to true, so an unwired host has both modules on.
    /// </summary>
    public Func<bool> ReplayUnlocked { get; set; } = () => true;
    public Func<bool> ScoreboardUnlocked { get; set; } = () => true;
    /// <summary>The host's stopwatch, on the clock the controller stamps its events with.</summary>
    public Func<double> Now { get; set; } = () => 0;
    public Func<IReadOnlyList<Guid>> ConnectedDeviceIds { get; set; } = () => Array.Empty<Guid>();
    public Func<IReadOnlyList<Guid>> NextDeviceIds { get; set; } = () => Array.Empty<Guid>();
    /// <summary>
    /// The fallback name is the device GUID in hyphenated "D" form. It appears in toasts and in
    /// slow-motion clip file names.
    /// </summary>
    public Func<Guid, string> DeviceName { get; set; } = id => id.ToString("D");
    public Action<Guid, string, IReadOnlyDictionary<string, string>> Send { get; set; } = (_, _, _) => { };
    /// <summary>The phone's moment on the host's clock, so a mark names the moment, not its arrival.</summary>
    public Func<Guid, double, double?> HostTimeOf { get; set; } = (_, _) => null;
    public Action<string> Transient { get; set; } = _ => { };
    /// <summary>
    /// Called with the request id and 1920. A null result means the phone gets no freeze-frame
    /// reply.
    /// </summary>
    public Func<string, int, (byte[] Png, int Width, int Height)?> FreezeFrame { get; set; } = (_, _) => null;
    /// <summary>Paints phone telestration strokes over an image object.</summary>
    public Func<object, IReadOnlyList<PlayReviewStroke>, object?> InkOver { get; set; } = (_, _) => null;
    /// <summary>PNG bytes → a native image object for a held telestration freeze frame, or null.</summary>
    public Func<byte[], object?> DecodeImage { get; set; } = _ => null;
    /// <summary>Where headshots are saved.</summary>
    public Func<string> HeadshotsFolder { get; set; } = () => "";
    /// <summary>The replays folder, for slow-motion clips from phones.</summary>
    public Func<string> ReplaysFolder { get; set; } = () => "";
    /// <summary>
    /// Used only to stamp slow-motion clip file names. A host can fix it to get repeatable names.
    /// </summary>
    public Func<DateTime> LocalNow { get; set; } = () => DateTime.Now;
    public Action<string> LogError { get; set; } = _ => { };
}

/// <summary>The phone-control wire for the games — one <see cref="NetworkMessage"/> per handler.</summary>
public sealed class SportsCompanionBridge
{
    private readonly SportsCompanionHost _h;
    private readonly CompanionModesManager _modes;
    private readonly SportsStateBroadcaster _broadcaster = new();
    /// <summary>
    /// Keyed by device, so each phone has at most one outstanding slow-motion request; a second
    /// request replaces the first entry. Only the key's presence decides whether the expiry message
    /// shows.
    /// </summary>
    private readonly Dictionary<Guid, Guid> _pendingSlowMotion = new();

    public SportsCompanionBridge(SportsCompanionHost host, CompanionModesManager modes)
    {
        _h = host;
        _modes = modes;
    }

    /// <summary>
    /// Read fresh from the scoreboard settings on every access, so a settings change takes effect
    /// on the next read.
    /// </summary>
    public double IntervalSeconds => SportsStateBroadcaster.IntervalSeconds(_h.ScoreboardSettings());

    // MARK: Message handlers

    public void Handle(NetworkMessage message, CompanionCameraState camera)
    {
        var payload = message.Payload;
        // Message types not listed here are ignored without a reply.
        switch (message.Type)
        {
            case "companionSportsRole": HandleRole(payload, camera); break;
            case "companionScoreUpdate": HandleScoreUpdate(payload, camera.DeviceId); break;
            case "companionMarkMoment": HandleMarkMoment(payload, camera.DeviceId); break;
            // The task is discarded, so Handle returns before the replay finishes, and any
            // exception stays inside the unobserved task.
            case "companionFireReplay": _ = HandleFireReplayAsync(payload, camera.DeviceId); break;
            case "companionStopReplay": HandleStopReplay(camera.DeviceId); break;
            case "companionRequestFreezeFrame": HandleRequestFreezeFrame(payload, camera.DeviceId); break;
            case "companionTelestrationLive": HandleTelestrationLive(payload, camera.DeviceId); break;
            case "companionTelestration": HandleTelestration(payload, camera.DeviceId); break;
        }
    }

    /// <summary>
    /// Order is replay then scoreboard, and the list goes into every state snapshot.
    /// </summary>
    public IReadOnlyList<string> Modules()
    {
        var modules = new List<string>();
        if (_h.ReplayUnlocked()) modules.Add("replay");
        if (_h.ScoreboardUnlocked()) modules.Add("scoreboard");
        return modules;
    }

    public void BroadcastIfChanged(bool force = false)
    {
        var connected = _h.ConnectedDeviceIds();
        // Returning before Scoreboard() runs means nothing is built or sent while no phone is
        // connected.
        if (connected.Count == 0) return;
        var sb = _h.Scoreboard();
        var rp = _h.Replay();
        // One Now reading drives the clock text and both lit checks, so they describe the same
        // instant.
        var now = _h.Now();
        var flashes = new List<string>();
        // Each lit marker adds two flash names to the snapshot.
        if (rp?.IsStartLit(now) == true) flashes.AddRange(new[] { "start", "actionStart" });
        if (rp?.IsEndLit(now) == true) flashes.AddRange(new[] { "end", "moment" });
        // A missing deck reads as not playing, not holding, not preparing, with default
        // ReplayOptions and no problem.
        var snapshot = SportsCompanionWire.StatePayload(Modules(), _h.ScoreboardSettings(), sb.Board,
            ScoreboardController.ClockText(sb.ClockSeconds(now)), _h.NextDeviceIds(),
            sb.PendingReplay != null, rp?.IsPlaying ?? false, rp?.IsHoldingFrame ?? false,
            flashes, rp?.Settings().PillOptions ?? new ReplayOptions(), rp?.IsPreparing ?? false,
            rp?.LastProblem);
        // The broadcaster receives the snapshot, the connected list and per-device lookups for
        // granted and pending roles, and yields the device and payload pairs to send. force is
        // passed straight through.
        foreach (var (deviceId, payload) in _broadcaster.Next(snapshot, connected, GrantedRoles, PendingRole, force))
            _h.Send(deviceId, "companionSportsState", payload);
    }

    private string? PendingRole(Guid deviceId) => _modes.SportsRoleRequests.GetValueOrDefault(deviceId);

    /// <summary>
    /// Follows CompanionModes.Ordered. Modes with no sports role map to null and
    /// OfType&lt;string&gt; drops them.
    /// </summary>
    public IReadOnlyList<string> GrantedRoles(Guid deviceId) =>
        CompanionModes.Ordered(_modes.GrantedModes(deviceId)).Select(CompanionModes.SportsRole).OfType<string>().ToList();

    public bool IsRoleGranted(string role, Guid deviceId) => GrantedRoles(deviceId).Contains(role);

    public void SetRole(string role, bool granted, Guid deviceId)
    {
        // An unrecognised role changes nothing and skips the broadcast.
        if (CompanionModes.FromSportsRole(role) is not { } mode) return;
        // A pending request is cleared only when it names this same role. A request for a
        // different role survives a grant or a revoke.
        if (_modes.SportsRoleRequests.GetValueOrDefault(deviceId) == role) _modes.SportsRoleRequests.Remove(deviceId);
        if (granted)
        {
            _modes.SportsRoles[deviceId] = role;
            _modes.ClearPendingModes(new[] { mode }, deviceId);
            _modes.GrantModes(new[] { mode }, deviceId);
        }
        else
        {
            // Revoking the role the device is using drops it back to camera. If it was acting in
            // another role, that role is kept.
            if (_modes.SportsRoles.GetValueOrDefault(deviceId) == role) _modes.SportsRoles[deviceId] = "camera";
            _modes.RevokeModes(new[] { mode }, deviceId);
        }
        BroadcastIfChanged(force: true);
    }

    public void DenyRoleRequest(Guid deviceId)
    {
        // The request entry is removed even when its role maps to no mode. In that case only the
        // DenyPendingModes call is skipped.
        if (_modes.SportsRoleRequests.GetValueOrDefault(deviceId) is { } role
            && CompanionModes.FromSportsRole(role) is { } mode)
            _modes.DenyPendingModes(new[] { mode }, deviceId);
        _modes.SportsRoleRequests.Remove(deviceId);
        BroadcastIfChanged(force: true);
    }

    private void HandleRole(IReadOnlyDictionary<string, string> payload, CompanionCameraState camera)
    {
        // A missing role is treated as a switch back to camera.
        var role = payload.GetValueOrDefault("role") ?? "camera";
        var deviceId = camera.DeviceId;
        if (role == "camera")
        {
            _modes.SportsRoles[deviceId] = "camera";
            _modes.SportsRoleRequests.Remove(deviceId);
        }
        else if (IsRoleGranted(role, deviceId))
        {
            _modes.SportsRoles[deviceId] = role;
            _modes.SportsRoleRequests.Remove(deviceId);
        }
        else if (CompanionModes.FromSportsRole(role) is { } mode)
        {
            _modes.SportsRoles[deviceId] = "camera";
            _modes.RequestModes(new[] { mode }, deviceId);
            // The %@ placeholders take the phone's assigned name and the role's display name.
            _h.Transient(L10n.Get("%@ asks to be the %@", camera.AssignedName, RoleName(role)));
        }
        // Broadcasts even for an unknown role that changed nothing, so the phone is told its
        // current role.
        BroadcastIfChanged(force: true);
    }

    /// <summary>
    /// Anything unrecognised, including "camera", shows as Camera.
    /// </summary>
    public static string RoleName(string role) => role switch
    {
        "scorekeeper" => L10n.Get("Scorekeeper"),
        "replay" => L10n.Get("Replay Station"),
        "review" => L10n.Get("Review Station"),
        _ => L10n.Get("Camera"),
    };

    private void HandleScoreUpdate(IReadOnlyDictionary<string, string> payload, Guid deviceId)
    {
        // Needs the scoreboard module unlocked and the scorekeeper role granted on this device.
        if (!_h.ScoreboardUnlocked() || !IsRoleGranted("scorekeeper", deviceId)) return;
        var sb = _h.Scoreboard();
        // ScoreChange reads the payload against the current board. A null result means nothing
        // applies.
        if (SportsCompanionWire.ScoreChange(payload, sb.Board) is not var (field, value)) return;
        // Period edits are dropped for sports whose definition has no periods.
        if (field == ScoreField.Period && !SportKindInfo.Definition(_h.ScoreboardSettings().Sport).HasPeriods) return;
        sb.Apply(value, field, GameEventSource.Scorekeeper);
        BroadcastIfChanged(force: true);
    }

    private void HandleMarkMoment(IReadOnlyDictionary<string, string> payload, Guid deviceId)
    {
        if (!_h.ReplayUnlocked() || _h.Replay() is not { } rp) return;
        var now = _h.Now();
        // Starts at the arrival time. It moves to the tap time only if deviceTime parses as an
        // invariant-culture number and HostTimeOf maps it. For example, a tap that HostTimeOf
        // places at 341.2 is marked there even if handled at 341.6.
        var tappedAt = now;
        if (payload.TryGetValue("deviceTime", out var deviceTime)
            && double.TryParse(deviceTime, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var sent)
            && _h.HostTimeOf(deviceId, sent) is { } hostTime)
            tappedAt = hostTime;
        var player = payload.GetValueOrDefault("player");
        // Whether the start marker is lit is checked at arrival time (now), not at tappedAt.
        var mark = SportsCompanionWire.ParseMark(payload, rp.IsStartLit(now));
        if (mark.IsStart) rp.MarkStart(GameEventSource.Scorekeeper, cutToStartShot: mark.Cut, at: tappedAt, player: player);
        else rp.MarkEnd(GameEventSource.Scorekeeper, at: tappedAt, player: player);
        BroadcastIfChanged(force: true);
    }

    // A phone-fired replay plays as its tap asked; scoringPlay replays the scoreboard's pending
    // play from its start to its end.
    private async Task HandleFireReplayAsync(IReadOnlyDictionary<string, string> payload, Guid deviceId)
    {
        // Needs the replay module unlocked, the replay role granted and a deck present.
        if (!_h.ReplayUnlocked() || !IsRoleGranted("replay", deviceId) || _h.Replay() is not { } rp) return;
        // Only the exact string "true" selects a scoring-play replay.
        if (payload.GetValueOrDefault("scoringPlay") == "true")
        {
            // TakePendingReplay hands over the pending play. If there is none, nothing plays and
            // no other replay is tried.
            if (_h.Scoreboard().TakePendingReplay() is { } pending)
                await rp.ReplayScoreAsync(pending.Start, pending.End).ConfigureAwait(false);
            return;
        }
        // ParseReplay falls back to the deck's pill options for anything the tap did not specify.
        var (which, options) = SportsCompanionWire.ParseReplay(payload, rp.Settings().PillOptions);
        await rp.ReplayAsync(which, options).ConfigureAwait(false);
    }

    private void HandleStopReplay(Guid deviceId)
    {
        if (!IsRoleGranted("replay", deviceId)) return;
        if (_h.Replay() is not { } rp) return;
        // Stop runs before the held frame is released.
        rp.Stop();
        rp.ReleaseHeldFrame(); // let go of a held telestration pause
    }

    /// <summary>
    /// A phone asks for a frame to draw a telestration on. The reply carries the frame as PNG with
    /// its size and how often the phone should report its state. Refused without the replay role.
    /// </summary>
    private void HandleRequestFreezeFrame(IReadOnlyDictionary<string, string> payload, Guid deviceId)
    {
        if (!_h.ReplayUnlocked()) return;
        if (!IsRoleGranted("replay", deviceId)) return;
        var requestId = payload.GetValueOrDefault("requestId") ?? "";
        // No reply is sent when the host has no frame for the request.
        if (_h.FreezeFrame(requestId, 1920) is not var (png, w, h)) return;
        // Numbers are written in invariant culture, so the phone does not depend on the host's
        // locale. liveSeconds comes from the clamped review settings.
        _h.Send(deviceId, "companionFreezeFrame", new Dictionary<string, string>
        {
            ["requestId"] = requestId,
            ["frameData"] = Convert.ToBase64String(png),
            ["width"] = w.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["height"] = h.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["liveSeconds"] = PlayReviewWire.Number(_h.ReviewSettings().Clamped().StateReportSeconds)});
    }

    /// <summary>
    /// A phone's telestration strokes while it is still drawing, shown live for the request they
    /// belong to.
    /// </summary>
    private void HandleTelestrationLive(IReadOnlyDictionary<string, string> payload, Guid deviceId)
    {
        if (!_h.ReplayUnlocked()) return;
        if (!IsRoleGranted("replay", deviceId)) return;
        if (_h.Replay() is not { } rp) return;
        if (payload.GetValueOrDefault("requestId") is not { } requestId) return;
        // The deck gets the InkOver closure so it can paint the strokes itself.
        rp.ShowLiveTelestration(requestId, PlayReviewViewState.DecodeStrokes(payload.GetValueOrDefault("strokes") ?? ""), _h.InkOver);
    }

    /// <summary>
    /// A phone's finished telestration, sent as an image and held by the replay deck.
    /// </summary>
    private void HandleTelestration(IReadOnlyDictionary<string, string> payload, Guid deviceId)
    {
        if (!_h.ReplayUnlocked()) return;
        if (!IsRoleGranted("replay", deviceId)) return;
        if (_h.Replay() is not { } rp) return;
        if (payload.GetValueOrDefault("frameData") is not { } base64) return;
        byte[] png;
        // Malformed base64 is dropped silently. A DecodeImage result of null also leaves nothing
        // held.
        try { png = Convert.FromBase64String(base64); } catch (FormatException) { return; }
        if (_h.DecodeImage(png) is { } image) rp.HoldImage(image);
    }

    /// <summary>
    /// Returns the saved path, or null after logging an IO or permission failure. Other exceptions
    /// propagate. A file with the same name is overwritten.
    /// </summary>
    public string? HandleHeadshot(byte[] data, IReadOnlyDictionary<string, string> payload)
    {
        try
        {
            var folder = _h.HeadshotsFolder();
            Directory.CreateDirectory(folder);
            var destination = Path.Combine(folder, SportsCompanionWire.HeadshotFileName(payload));
            File.WriteAllBytes(destination, data);
            return destination;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _h.LogError("Headshot could not be saved: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Ask a phone to record a slow-motion clip on its own camera. Returns how long to wait for the
    /// clip, or null when the phone could not be asked.
    /// </summary>
    public double? RequestSlowMotionClip(Guid deviceId)
    {
        // Checks run in this order: module unlocked, then phone connected. Only after both is the
        // request recorded and sent.
        if (!_h.ReplayUnlocked())
        {
            _h.Transient(L10n.Get("Slow-motion clips from phones are part of Sports Replay."));
            return null;
        }
        if (!_h.ConnectedDeviceIds().Contains(deviceId))
        {
            _h.Transient(L10n.Get("That phone is not connected, so it cannot record a slow-motion clip."));
            return null;
        }
        var settings = _h.ReplaySettings();
        var id = Guid.NewGuid();
        _pendingSlowMotion[deviceId] = id;
        _h.Send(deviceId, "companionRecordSlowMotion", SportsCompanionWire.SlowMotionRequest(id, settings));
        // The seconds are cast to int for the message, so a setting of 4.9 is announced as 4.
        _h.Transient(L10n.Get("Asked %@ for a %lld-second slow-motion clip…", _h.DeviceName(deviceId), (int)settings.PhoneSlowMotionSeconds));
        return SportsCompanionWire.SlowMotionWaitSeconds(settings);
    }

    /// <summary>The phone never delivered the clip the deck asked for.</summary>
    public void SlowMotionWaitExpired(Guid deviceId)
    {
        // Silent when no request is pending, as after a clip has already arrived or after an
        // earlier expiry.
        if (!_pendingSlowMotion.Remove(deviceId)) return;
        _h.Transient(L10n.Get("%@ did not send a slow-motion clip. Check the phone's screen, and that its PelvaLia Companion App is up to date.", _h.DeviceName(deviceId)));
    }

    /// <summary>
    /// A slow-motion clip arrived as a file on disk: it is moved into the replays folder and played.
    /// </summary>
    public bool HandleSlowMotionClipFile(string source, Guid deviceId, double fps = 120, double duration = 0)
    {
        // Clearing the pending entry first keeps a later SlowMotionWaitExpired silent.
        _pendingSlowMotion.Remove(deviceId);
        if (!_h.ReplayUnlocked())
        {
            // With the module locked, the incoming file is discarded and the call still counts as
            // handled. A failed delete is ignored.
            try { File.Delete(source); } catch (IOException) { }
            return true;
        }
        var cameraName = _h.DeviceName(deviceId);
        var path = ClipPath(cameraName);
        try
        {
            // overwrite replaces an existing clip of the same name, as two clips from one camera
            // within the same second would have.
            File.Move(source, path, overwrite: true);
            // Without a deck, the clip is kept in the replays folder but not played. False comes
            // only from a failed move.
            _h.Replay()?.PlayPhoneSlowMotion(path, cameraName, fps, duration);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _h.LogError("Slow-motion clip could not be saved: " + ex.Message);
            _h.Transient(L10n.Get("The slow-motion clip from %@ could not be saved: %@", cameraName, ex.Message));
            return false;
        }
    }

    public bool HandleSlowMotionClip(byte[] data, Guid deviceId, double fps = 120, double duration = 0)
    {
        _pendingSlowMotion.Remove(deviceId);
        // With the module locked, the bytes are dropped and the call still returns true.
        if (!_h.ReplayUnlocked()) return true;
        var cameraName = _h.DeviceName(deviceId);
        // Zero bytes is reported to the operator as a damaged clip and returns false without
        // writing.
        if (data.Length == 0)
        {
            _h.Transient(L10n.Get("The slow-motion clip from %@ arrived damaged and could not be read.", cameraName));
            return false;
        }
        var path = ClipPath(cameraName);
        try
        {
            File.WriteAllBytes(path, data);
            _h.Replay()?.PlayPhoneSlowMotion(path, cameraName, fps, duration);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _h.LogError("Slow-motion clip could not be saved: " + ex.Message);
            _h.Transient(L10n.Get("The slow-motion clip from %@ could not be saved: %@", cameraName, ex.Message));
            return false;
        }
    }

    /// <summary>
    /// The name is built from local time to the second, with a literal T and no colons, plus the
    /// camera name. Each '/' becomes '-', so the name cannot reach into a subfolder.
    /// </summary>
    private string ClipPath(string cameraName) => Path.Combine(_h.ReplaysFolder(),
        $"Slow Motion {_h.LocalNow():yyyy-MM-dd'T'HHmmss} {cameraName.Replace('/', '-')}.mov");
}

/// <summary>A phone's mark: a start (optionally a cut) or an end.</summary>
public readonly record struct MarkCommand(bool IsStart, bool Cut = false)
{
    /// <summary>
    /// An end never carries a cut. Only Start sets Cut.
    /// </summary>
    public static readonly MarkCommand End = new(false);
    public static MarkCommand Start(bool cut) => new(true, cut);
}
