namespace PelvaLia.Core.ViewModels.Shell;

/// <summary>Which popover surface the tray shell should render for the next open.</summary>
public enum TraySurfaceKind
{
    /// <summary>
    /// Panel is value 0, so an unset kind opens the panel. If kinds are stored as numbers, add new
    /// members only at the end.
    /// </summary>
    Panel,
    NewCameraDetected,
    Settings,
    SceneEditor,
    OverlayEditor,
    CameraSettings,
    CameraActions,
    Cinematic,
    Sports,
    Ministry,
    Creators,
    PtzController,
    CompanionCameraSettings,
    Help,
    About,
    WelcomeWhatsNewV3,
    LearnHub,
    CoachVideo,
    AudioMixer,
    CreateOverlay,
    Profiles,
    RecordingArchive,
    TakeComparison,
    MetricsCharts,
    QuickScripture,
    QuickLowerThird,
    WalkieMessages,
    StalePoolReview,
    CompanionRegistration,
    MasterModeRequest,

    /// <summary>The pre-service readiness checklist popover.</summary>
    GetReadyChecklist,

    /// <summary>SuiteMesh pairing link panel.</summary>
    SuiteMeshPairing,

    /// <summary>The guests' stage and invites.</summary>
    Guests,

    /// <summary>A companion page registered by its own id (a device's Master Mode commands).</summary>
    CompanionPane,
}
