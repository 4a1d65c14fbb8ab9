namespace PelvaLia.Core.ViewModels.GetReady;

/// <summary>The Get Ready checklist's steps, in display order.</summary>
public enum GetReadyStepId
{
    AudioSource,
    Cameras,
    DefaultScreen,
    OverlayMedia,
    RecordingLocation,
    StreamingSetup,
    AutoSwitcher,
    ScriptureAutoDisplay,
    LaunchControls,
}

/// <summary>Where one checklist step stands.</summary>
public enum GetReadyStepStatus
{
    Incomplete,
    Warning,
    Complete,
    ManuallySkipped,
}
