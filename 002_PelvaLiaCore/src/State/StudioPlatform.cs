using System.Text.Json;
using PelvaLia.Core.Audio;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Models;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.Scripture;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.State;

/// <summary>The Studio's court-tracking host: it samples the engine's own source
/// frames and drives the PTZ controller for a tracked camera.</summary>
public sealed class StudioCourtHost : Ptz.CourtTracking.ICourtTrackingHost
{
    readonly Studio studio;

    public StudioCourtHost(Studio studio) => this.studio = studio;

    /// <summary>
    /// This throws when the PTZ engine is not running, so Actuator and ZoomInfo fail at creation.
    /// HasPtzControls and Obsbot check for null instead.
    /// </summary>
    PtzController Ptz =>
        studio.Ptz ?? throw new InvalidOperationException("The PTZ engine is not running.");

    public bool HasPtzControls(Guid id) => studio.Ptz?.HasPtzControls(id) ?? false;

    /// <summary>Drive the target's PTZ motor with manual-sourced commands.</summary>
    public Ptz.CourtTracking.ICourtPtzActuator Actuator(Guid id) =>
        new PtzActuator(Ptz, id);

    sealed class PtzActuator : Ptz.CourtTracking.ICourtPtzActuator
    {
        readonly PtzController ptz;
        readonly Guid id;

        /// <summary>
        /// Each actuator holds the controller obtained when it was created, not a fresh studio.Ptz
        /// lookup per command.
        /// </summary>
        public PtzActuator(PtzController ptz, Guid id)
        {
            this.ptz = ptz;
            this.id = id;
        }

        /// <summary>
        /// Tracking moves are tagged as Manual-sourced commands, the same source the cue host's own
        /// pan, tilt and zoom use.
        /// </summary>
        public void SetPanTilt(float pan, float tilt) =>
            ptz.PanTiltSpeed(id, pan, tilt, PtzCommandSource.Manual);

        public void SetZoom(float speed) =>
            ptz.ZoomSpeed(id, speed, PtzCommandSource.Manual);

        public void Stop() => ptz.Stop(id);
    }

    /// <summary>The camera's zoom readback; the field of view is not known here.</summary>
    public Ptz.CourtTracking.IPtzZoomInfo ZoomInfo(Guid id) =>
        new ZoomReadback(Ptz, id);

    sealed class ZoomReadback : Ptz.CourtTracking.IPtzZoomInfo
    {
        readonly PtzController ptz;
        readonly Guid id;

        public ZoomReadback(PtzController ptz, Guid id)
        {
            this.ptz = ptz;
            this.id = id;
        }

        public double? ZoomRatio => ptz.ZoomRatio(id);

        /// <summary>
        /// The field of view is always null here; only the zoom ratio is read back.
        /// </summary>
        public double? FieldOfViewDegrees => null;
    }

    public Ptz.CourtTracking.IObsbotTrackingControl? Obsbot(Guid id)
    {
        var ptz = studio.Ptz;
        // This yields a control only when PTZ is running and the controller reports an Obsbot
        // model for the camera; otherwise it returns null.
        return ptz is not null && ptz.ObsbotModelFor(id) is not null
            ? new ObsbotControl(ptz, id)
            : null;
    }

    sealed class ObsbotControl : Ptz.CourtTracking.IObsbotTrackingControl
    {
        readonly PtzController ptz;
        readonly Guid id;

        public ObsbotControl(PtzController ptz, Guid id)
        {
            this.ptz = ptz;
            this.id = id;
        }

        public bool SetAiTracking(bool on) => ptz.SetAiTracking(id, on);
    }

    /// <summary>The source's latest frame as a BGRA CPU copy. Null while no
    /// frame is available.</summary>
    public Ptz.CourtTracking.CourtFrame? Frame(Guid id)
    {
        var latest = studio.Source(id)?.LatestFrame;
        var image = latest?.ReadCpuCopy();
        // The image and its Sequence both come from the same latest reference, so the pair stays
        // matched. A non-null image implies latest was non-null, which makes the null-forgiving
        // operator hold.
        return image is null ? null : new Ptz.CourtTracking.CourtFrame(image.Value, latest!.Sequence);
    }

    /// <summary>
    /// A preview rate of 30 gives 1/30 ≈ 0.033 s. A rate of zero or below gives null.
    /// </summary>
    public double? FallbackFrameInterval() =>
        studio.Settings.PtzPreviewFrameRate > 0
            ? 1.0 / studio.Settings.PtzPreviewFrameRate
            : null;
}

/// <summary>
/// The Studio's port of the Suite cue host: the app's <see cref="Studio"/>
/// behind the cueing seam. Cueing's data lives in the shared settings;
/// the PTZ motor is <see cref="Studio.Ptz"/>; the engine's own verbs are here.
/// </summary>
public sealed class StudioCueHost : PelvaLia.Core.Suite.ICueStudio
{
    readonly Studio studio;
    public StudioCueHost(Studio s) => studio = s;

    public AppSettings Settings => studio.Settings;
    /// <summary>
    /// The host is ready once there is an active profile or at least one scene.
    /// </summary>
    public bool IsReady => studio.ActiveProfile is not null || studio.Scenes.Count > 0;

    public IReadOnlyList<PelvaLia.Core.Suite.CueCamera> Cameras()
    {
        // Assigned, non-graphic cameras with a live source; companion-owned
        // sources are offered alongside.
        var companions = studio.CompanionSourceIds?.Invoke() ?? Array.Empty<Guid>();
        // Without a companion delegate, only cameras with a live engine source qualify.
        return studio.Cameras
            .Where(c => c.Group.IsAssigned() && !c.IsGraphicContent
                        && (studio.Source(c.Id) is not null || companions.Contains(c.Id)))
            .Select(c => new PelvaLia.Core.Suite.CueCamera(
                c.Id, c.Name ?? Label(c.Id), Label(c.Id)))
            .ToList();
    }

    /// <summary>
    /// A source's positioned stage zones, decoded from their JSON; entries that
    /// do not decode are skipped.
    /// </summary>
    internal static IEnumerable<PelvaLia.Core.AutoSwitcher.PtzPositionedStageZone> Decode(SceneSource source)
    {
        foreach (var raw in source.StageZones)
        {
            PelvaLia.Core.AutoSwitcher.PtzPositionedStageZone? zone = null;
            // Only JsonException is swallowed, so other exceptions still propagate. A stored JSON
            // null also deserializes to null and is skipped below.
            try { zone = JsonSerializer.Deserialize<PelvaLia.Core.AutoSwitcher.PtzPositionedStageZone>(raw.GetRawText()); }
            catch (JsonException) { }
            if (zone is not null) yield return zone;
        }
    }
    /// <summary>
    /// With no active scene this is empty. If the camera backs several sources in the scene, their
    /// zones are concatenated in source order.
    /// </summary>
    List<PelvaLia.Core.AutoSwitcher.PtzPositionedStageZone> ZonesOf(Guid camera) =>
        studio.ActiveScene?.Sources
            .Where(x => x.SourceId == camera)
            .SelectMany(Decode).ToList()
        ?? new();

    public IReadOnlyList<PelvaLia.Core.Creators.CueCameraFacts> CameraFacts()
    {
        var program = studio.ProgramSourceId;
        var facts = new List<PelvaLia.Core.Creators.CueCameraFacts>();
        foreach (var cam in Cameras())
        {
            string? zoneName = null;
            // A zone name appears only when the stored active id matches a zone decoded from the
            // active scene. Otherwise zoneName stays null and occupied below is false.
            if (studio.Settings.ActiveStageZoneIdsBySource.TryGetValue(cam.Id, out var active))
                zoneName = ZonesOf(cam.Id).FirstOrDefault(z => z.Id == active)?.Name;
            // Occupancy is the host's live reading; without one, an active zone
            // counts as occupied.
            bool occupied = zoneName is not null
                            && (studio.CueZoneOccupied?.Invoke(cam.Id) ?? true);
            // FaceFrontal is a fixed value here, whatever the camera's real state.
            facts.Add(new PelvaLia.Core.Creators.CueCameraFacts(
                SourceId: cam.Id,
                ActiveZoneName: zoneName ?? "",
                Occupied: occupied,
                FaceFrontal: false,
                OnProgram: program == cam.Id,
                Moving: IsMoving(cam.Id),
                Muted: studio.IsSourceMuted(cam.Id),
                // A camera held out of cues is not a usable target.
                Healthy: !IsHeldOut(cam.Id)));
        }
        return facts;
    }

    public string Label(Guid id) => studio.Settings.CameraDisplayName(id);

    public Guid? CommandOverride
    {
        get => studio.CommandOverrideSourceId;
        set => studio.CommandOverrideSourceId = value;
    }
    /// <summary>The engine's own program cut.</summary>
    public bool EngineCutTo(Guid id) => studio.AutoSwitcherCutTo(id);

    /// <summary>Make the auto scene about <paramref name="id"/> — the canvas
    /// content follows that source.</summary>
    public void SetProgramCamera(Guid id) => studio.ManualAutoSceneSourceId = id;

    public void PauseAutoSwitching() => studio.AutoSwitcher.PauseAll();
    public void ResumeAutoSwitching() => studio.AutoSwitcher.ResumeAll();

    // The cue-held camera sets live on the studio itself.
    public ISet<Guid> CueHeld => studio.CueHeldCameraIds;
    public ISet<Guid> CueGroupHeld => studio.CueGroupHeldCameraIds;
    /// <summary>
    /// A camera counts as held out when its source is muted or it is cue-held.
    /// </summary>
    public bool IsHeldOut(Guid id) => studio.IsSourceMuted(id) || studio.IsCueHeld(id);

    /// <summary>The source shown in the cue preview; null when none is set.</summary>
    public Guid? CuePreview
    {
        get => studio.CuePreviewSourceId;
        set => studio.CuePreviewSourceId = value;
    }

    public PelvaLia.Core.Creators.CueTargetTracker Targets => studio.CueTargets;

    // ── Switching ──────────────────────────────────────────────────────────
    public IReadOnlyList<(Guid Id, string Name)> Scenes() =>
        studio.Scenes.Select(x => (x.Id, x.Name)).ToList();
    public bool ActivateScene(Guid id) => studio.ActivateScene(id);

    // ── PTZ (the physical camera, driven through the engine) ───────────────
    public bool HasPtzControls(Guid id) => studio.Ptz?.HasPtzControls(id) ?? false;

    /// <summary>
    /// The list is empty when PTZ is not running or the camera has no state.
    /// </summary>
    public IReadOnlyList<PtzPresetInfo> Presets(Guid id) =>
        studio.Ptz?.State(id)?.Presets.ToList() ?? new List<PtzPresetInfo>();

    public IReadOnlyList<PelvaLia.Core.Suite.CueZone> PositionedZones(Guid id) =>
        ZonesOf(id).Select(z => new PelvaLia.Core.Suite.CueZone(z.Id, z.Name)).ToList();

    public void RecallZone(Guid camera, Guid zoneId)
    {
        // A host-injected recall takes precedence over the engine's own.
        if (studio.RecallStageZone is { } host) { host(camera, zoneId); return; }
        var zone = ZonesOf(camera).FirstOrDefault(z => z.Id == zoneId);
        // An unknown zone id leaves the camera's active zone unchanged.
        if (zone is null) return;
        // A zone without a preset slot, or with the PTZ engine not running, still becomes the
        // active zone below without any motor move.
        if (zone.PresetSlot is { } home) studio.Ptz?.RecallZone(camera, home, zone.RecallSpeed);
        // This changes the shared settings in memory only; nothing here calls SettingsChanged, so
        // persisting is left to SaveSettings.
        studio.Settings.ActiveStageZoneIdsBySource[camera] = zone.Id;
    }
    public void RecallPreset(Guid camera, int presetIndex, float speed) =>
        studio.Ptz?.RecallPreset(camera, presetIndex, speed);
    public void PanTiltSpeed(Guid camera, float pan, float tilt) =>
        studio.Ptz?.PanTiltSpeed(camera, pan, tilt, PtzCommandSource.Manual);
    public void ZoomSpeed(Guid camera, float speed) =>
        studio.Ptz?.ZoomSpeed(camera, speed, PtzCommandSource.Manual);
    public void StopPtz(Guid camera) => studio.Ptz?.Stop(camera);
    public void AutoFocus(Guid camera) => studio.Ptz?.AutoFocus(camera);

    // ── Obsbot AI tracking ─────────────────────────────────────────────────
    public ObsbotModel? Obsbot(Guid camera) => studio.Ptz?.ObsbotModelFor(camera);
    /// <summary>
    /// This returns false when the PTZ engine is not running, the same as a rejected request.
    /// </summary>
    public bool SetAiTracking(Guid camera, bool on) => studio.Ptz?.SetAiTracking(camera, on) ?? false;
    public bool SetAiTrackingMode(Guid camera, ObsbotTrackMode mode) =>
        studio.Ptz?.SetAiTrackingMode(camera, mode) ?? false;
    public bool SetAiTrackingSpeed(Guid camera, ObsbotTrackSpeed speed) =>
        studio.Ptz?.SetAiTrackingSpeed(camera, speed) ?? false;

    // ── Movements ──────────────────────────────────────────────────────────
    public bool IsMoving(Guid camera) => studio.Ptz is { } p && (p.IsMotionActive(camera) || p.IsRunningMovement(camera));
    /// <summary>
    /// This reports 0 seconds remaining when PTZ is not running.
    /// </summary>
    public double MovementTimeRemaining(Guid camera) => studio.Ptz?.MovementTimeRemaining(camera) ?? 0;
    public IReadOnlyList<CameraMovement> Movements() =>
        studio.Movements.Resolved().ToList();
    public bool IsRunningMovement(Guid camera) => studio.Ptz?.IsRunningMovement(camera) ?? false;
    /// <summary>
    /// Without a PTZ engine every movement is reported Unavailable, with a reason.
    /// </summary>
    public (MovementAvailability Availability, string? Reason) Availability(CameraMovement movement, Guid camera) =>
        studio.Ptz?.Availability(movement.Requirements, camera)
        ?? (MovementAvailability.Unavailable, "PTZ control is not running.");
    /// <summary>
    /// When the PTZ engine is not running, the configured MovementPresetSettleSeconds is used for
    /// the settle time.
    /// </summary>
    public double MovementSeconds(CameraMovement movement, Guid camera) =>
        CameraMovement.Duration(movement, studio.Ptz?.PresetSettleSeconds(camera)
                                          ?? studio.Settings.MovementPresetSettleSeconds);
    public bool IsOnAir(Guid camera) => studio.OnAirSourceIds().Contains(camera);

    /// <summary>Run the movement as resolved for this camera.</summary>
    public void RunMovement(CameraMovement movement, Guid camera) =>
        _ = studio.Ptz?.RunMovementAsync(studio.Movements.On(movement, camera), camera);

    /// <summary>Arm the movement for this camera with the given timing.</summary>
    public void ArmMovement(CameraMovement movement, Guid camera, MovementTiming timing) =>
        _ = studio.Ptz?.ArmMovementAsync(
            studio.Movements.On(movement, camera),
            camera, timing);

    /// <summary>The main-mix profile, read and applied through the engine.</summary>
    public DeviceAudioProfile MainMix => studio.MainMixProfile;
    public void ApplyMainMix(DeviceAudioProfile profile) => studio.ApplyMainMixProfile(profile);

    public string MainInputVoice
    {
        // GetValueOrDefault returns null when there is no "main" entry, despite the non-nullable
        // string type.
        get => studio.Settings.VoiceBySource.GetValueOrDefault("main");
        set => studio.SetVoiceForSource("main", value);
    }

    /// <summary>
    /// The overlay is matched by type and exact name; the first match wins, and the result is null
    /// when none matches.
    /// </summary>
    public Overlay? LyricsOverlay =>
        studio.Overlays.FirstOrDefault(o => o.Type == OverlayType.LowerThird && o.Name == "SnapPresenter");
    public void SetOverlayVisible(Overlay overlay, bool visible) =>
        studio.SetOverlayVisible(overlay, visible);

    public void SaveSettings() => studio.SettingsChanged();

    /// <summary>Runs <paramref name="action"/> on the dispatcher after the delay,
    /// using the engine's timers. Disposing the result cancels it.</summary>
    public IDisposable After(TimeSpan delay, Action action)
    {
        // The action is posted to the dispatcher rather than run on the timer's callback.
        var timer = studio.Timers.Create(() => studio.Dispatcher.Post(action));
        // A negative delay is clamped to zero, so the action runs as soon as the timer fires.
        timer.Start(delay < TimeSpan.Zero ? TimeSpan.Zero : delay);
        // The timer itself is the disposable; disposing it cancels a pending run.
        return timer;
    }

    /// <summary>The engine's monotonic clock.</summary>
    public TimeSpan Now => studio.Clock.Monotonic;
}

/// <summary>Everything a <see cref="Studio"/> needs that is platform code the
/// engine does NOT reference. A host passes the one it owns; any member left
/// null means the engine's working default stands.</summary>
public sealed class StudioPlatform
{
    /// <summary>The source boundary — camera discovery, NDI, capture, on the
    /// host side. Null means the engine's own null provider.</summary>
    public IVideoSourceProvider? Sources { get; init; }

    /// <summary>The PTZ host. Null when the host drives no PTZ at all.</summary>
    public Studio.PtzPlatform? Ptz { get; init; }

    public CompanionPlatform? Companion { get; init; }

    /// <summary>The audio boundary. Null — the headless default — means no OS
    /// audio is opened.</summary>
    public IAudioEngineControl? Audio { get; init; }

    /// <summary>The scripture transcript source. Null means the engine's own
    /// null source: nothing flows.</summary>
    public IScriptureTranscriptSource? Transcript { get; init; }

    /// <summary>Start the Companion HTTP listener. Default TRUE.</summary>
    public bool StartCompanion { get; init; } = true;
    /// <summary>The remote-control listener gate. Default TRUE; false keeps
    /// the listener down.</summary>
    public bool StartControlServer { get; init; } = true;

    /// <summary>The remote-control UI seam. Null means the headless
    /// <see cref="NullControlHost"/>: state still flows, no UI.</summary>
    public PelvaLia.Core.Control.IControlHost? ControlHost { get; init; }

    /// <summary>The remote-control secret store.</summary>
    public PelvaLia.Core.Control.IControlKeyStore? ControlKeys { get; init; }

    /// <summary>The host's control-audit sink. Null = no on-disk control audit.</summary>
    public Action<string>? AuditSink { get; init; }

    /// <summary>Where a host's native diagnostics log lives.</summary>
    public string? DiagnosticsLogPath { get; init; }

    /// <summary>The Anthropic reasoning-pass client (null = deterministic-only analysis).</summary>
    public PelvaLia.Core.AutoSwitcher.IAnthropicClient? Anthropic { get; init; }

}

/// <summary>The engine's <see cref="PelvaLia.Core.Control.IControlKeyStore"/> port,
/// its names addressed as <c>service/account</c> over the host's secret store.</summary>
public sealed class SecretStoreControlKeys : PelvaLia.Core.Control.IControlKeyStore
{
    readonly ISecretStore store;
    public SecretStoreControlKeys(ISecretStore store) => this.store = store;
    /// <summary>
    /// For example, service "remote" and account "token" map to the key "remote/token".
    /// </summary>
    static string Key(string service, string account) => service + "/" + account;
    public string? Get(string service, string account) => store.Get(Key(service, account));
    /// <summary>
    /// The value comes first here, unlike the key-first call into the store.
    /// </summary>
    public void Set(string value, string service, string account) => store.Set(Key(service, account), value);
    public void Delete(string service, string account) => store.Remove(Key(service, account));
}

/// <summary>Headless control-host default: every surface notification is a no-op.</summary>
internal sealed class NullControlHost : PelvaLia.Core.Control.IControlHost
{
    /// <summary>
    /// Every notification is dropped, so control state changes reach no surface.
    /// </summary>
    public void ControlRequestArrived(PelvaLia.Core.Control.PendingControlRequest request) { }
    public void ControlRequestResolved() { }
    public void SessionChanged(PelvaLia.Core.Control.ControlGrant? grant) { }
    public void ArmedChanged(bool armed, bool allowsOnAir) { }
    public void AuditAppended(PelvaLia.Core.Control.ControlAuditEntry entry) { }
    public void ListeningChanged(bool listening, string boundHost, int port, string error) { }
}
