using PelvaLia.Core.Audio;
using PelvaLia.Core.Creators;
using PelvaLia.Core.Models;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.Suite;

/// <summary>The studio as the cue executor sees it: cameras, switching, PTZ, movements, the main
/// mix and the lyrics overlay, plus a clock and a one-shot timer.</summary>
public interface ICueStudio
{
    AppSettings Settings { get; }
    bool IsReady { get; }
    IReadOnlyList<CueCamera> Cameras();
    IReadOnlyList<CueCameraFacts> CameraFacts();
    string Label(Guid id);

    Guid? CommandOverride { get; set; }
    bool EngineCutTo(Guid id);
    void SetProgramCamera(Guid id);
    void PauseAutoSwitching();
    void ResumeAutoSwitching();
    ISet<Guid> CueHeld { get; }
    ISet<Guid> CueGroupHeld { get; }
    bool IsHeldOut(Guid id);
    Guid? CuePreview { get; set; }
    CueTargetTracker Targets { get; }

    IReadOnlyList<(Guid Id, string Name)> Scenes();
    bool ActivateScene(Guid id);

    bool HasPtzControls(Guid id);
    IReadOnlyList<PtzPresetInfo> Presets(Guid id);
    IReadOnlyList<CueZone> PositionedZones(Guid id);
    void RecallZone(Guid camera, Guid zoneId);
    void RecallPreset(Guid camera, int presetIndex, float speed);
    void PanTiltSpeed(Guid camera, float pan, float tilt);
    void ZoomSpeed(Guid camera, float speed);
    void StopPtz(Guid camera);
    void AutoFocus(Guid camera);

    ObsbotModel? Obsbot(Guid camera);
    bool SetAiTracking(Guid camera, bool on);
    bool SetAiTrackingMode(Guid camera, ObsbotTrackMode mode);
    bool SetAiTrackingSpeed(Guid camera, ObsbotTrackSpeed speed);

    bool IsMoving(Guid camera);
    double MovementTimeRemaining(Guid camera);
    IReadOnlyList<CameraMovement> Movements();
    bool IsRunningMovement(Guid camera);
    (MovementAvailability Availability, string? Reason) Availability(CameraMovement movement, Guid camera);
    double MovementSeconds(CameraMovement movement, Guid camera);
    bool IsOnAir(Guid camera);
    void RunMovement(CameraMovement movement, Guid camera);
    void ArmMovement(CameraMovement movement, Guid camera, MovementTiming timing);

    DeviceAudioProfile MainMix { get; }
    void ApplyMainMix(DeviceAudioProfile profile);
    string MainInputVoice { get; set; }

    Overlay? LyricsOverlay { get; }
    void SetOverlayVisible(Overlay overlay, bool visible);
    void SaveSettings();

    /// <summary>Runs <paramref name="action"/> once after <paramref name="delay"/>; disposing cancels it.</summary>
    IDisposable After(TimeSpan delay, Action action);
    /// <summary>A monotonic clock reading.</summary>
    TimeSpan Now { get; }
}

/// <summary>What performs cue commands for the <see cref="CueDispatcher"/>.</summary>
public interface ICueRunner
{
    bool IsReady { get; }
    /// <summary>A lyric block is going on screen with this formatting.</summary>
    void BeginBlock(CueFormattedText? formatting);
    CueOutcome Perform(CueCommand command);
    /// <summary>Every command of the message has been performed.</summary>
    void EndMessage();
}
