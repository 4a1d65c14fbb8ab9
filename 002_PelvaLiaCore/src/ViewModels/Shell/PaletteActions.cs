/*
 * Gives each palette action the title and subtitle the command palette shows for it, in one fixed
 * list. Each entry is a positional record that pairs an enum value with its two strings. The
 * static list holds those records in the order they are written: it starts at opening settings and
 * ends at the PelvaLia lessons. Any code that reads it gets the actions in that order. Because
 * records compare by value, two entries are equal only when the action, title and subtitle all
 * match.
 */
using System;

namespace PelvaLia.Core.ViewModels.Shell;

/// <summary>
/// A <see cref="PaletteAction"/>, paired with the title and subtitle the command
/// palette shows for it.
/// </summary>
public sealed record PaletteActionInfo(PaletteAction Action, string Title, string Subtitle);

/// <summary>
/// The set of actions the command palette offers, each with its wording.
/// </summary>
public static class PaletteActions
{
    /// <summary>
    /// The readonly field is set once, when the class is first used, and can't be pointed at
    /// another list afterwards. The collection expression is typed as IReadOnlyList, so callers can
    /// read and index entries but can't add, remove or replace them through this interface.
    /// Changing an action's wording or its place means editing its line here. Four titles, such as
    /// "Open Settings…", end in the single ellipsis character rather than three dots. Any code that
    /// matches titles by text must use that same character.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<PaletteActionInfo> All =
    [
        new(PaletteAction.OpenSettings, "Open Settings…", "App-wide preferences"),
        new(PaletteAction.ToggleRecording, "Start / Stop Recording", "Toggle recording state"),
        new(PaletteAction.OpenProfiles, "Manage Profiles…", "Switch between saved profiles"),
        new(PaletteAction.RefreshNDISources, "Refresh NDI Sources", "Re-scan for NDI cameras on the network"),
        new(PaletteAction.CaptureStill, "Capture Program Still", "Save a still of the current program output"),
        new(PaletteAction.SkipToNextCamera, "Skip to Next Camera", "Trigger the AutoSwitcher's next-camera move"),
        new(PaletteAction.AnotherOnDeck, "Reconsider On-Deck Camera", "Ask the AutoSwitcher to reconsider on-deck, without cutting"),
        new(PaletteAction.ClearCameraOverride, "Clear Camera Override", "Hand the program back to the AutoSwitcher"),
        new(PaletteAction.ClearStillOverride, "Clear Still Override", "Remove a still held over the program output"),
        new(PaletteAction.PauseAutoSwitcher, "Pause AutoSwitcher", "Stop automatic switching; the current camera stays on air"),
        new(PaletteAction.ResumeAutoSwitcher, "Resume AutoSwitcher", "Restart automatic switching"),
        new(PaletteAction.CameraDiscovery, "Scan for NDI Cameras", "Start automatic camera discovery on the network"),
        new(PaletteAction.CancelReachScan, "Stop Reach Scan", "Cancel a camera reach scan in progress"),
        new(PaletteAction.CancelPTZCapabilityTest, "Stop Capability Test", "Cancel a PTZ capability test in progress"),
        new(PaletteAction.HideAllOverlays, "Hide All Overlays", "Clear the program of every visible overlay"),
        new(PaletteAction.ScriptureNext, "Next Scripture", "Advance the visible scripture overlay"),
        new(PaletteAction.ScripturePrevious, "Previous Scripture", "Step the visible scripture overlay back"),
        new(PaletteAction.ToggleScriptureAutoDetect, "Toggle Scripture Auto-Detect", "Turn automatic scripture detection on or off"),
        new(PaletteAction.ToggleBibleLayer, "Toggle Bible Layer", "Show or hide the Bible layer"),
        new(PaletteAction.ToggleBroadcastMute, "Mute / Unmute Broadcast Audio", "Mute or unmute everything going to air"),
        new(PaletteAction.VolumeUp, "Volume Up", "Nudge the master output level up"),
        new(PaletteAction.VolumeDown, "Volume Down", "Nudge the master output level down"),
        new(PaletteAction.ToggleLowCut, "Toggle Low Cut Filter", "Turn the low-cut audio filter on or off"),
        new(PaletteAction.ToggleEchoCancellation, "Toggle Echo Cancellation", "Turn echo cancellation on or off"),
        new(PaletteAction.PauseRecording, "Pause Recording", "Pause the recording without finalizing it"),
        new(PaletteAction.ResumeRecording, "Resume Recording", "Resume a paused recording"),
        new(PaletteAction.ToggleRecordIndividualFeeds, "Toggle Individual Feed Recording", "Record every camera's own feed (ISO) or not"),
        new(PaletteAction.ToggleBroadcast, "Start / Stop Broadcast", "Go live, or stop the live stream"),
        new(PaletteAction.PauseBroadcast, "Pause Broadcast", "Pause the live stream without tearing it down"),
        new(PaletteAction.ResumeBroadcast, "Resume Broadcast", "Resume a paused live stream"),
        new(PaletteAction.StopBroadcastWithFade, "Stop Broadcast (Fade to Black)", "Fade to black, then stop the stream"),
        new(PaletteAction.PunchIn, "Punch In on Live Camera", "Snap in on the live camera's face, then ease back"),
        new(PaletteAction.ImpactFlash, "Flash", "A white flash on the program"),
        new(PaletteAction.ImpactShake, "Camera Hit", "Shake the program once, like a camera hit"),
        new(PaletteAction.ImpactFreeze, "Freeze Frame", "Hold the program on one frame"),
        new(PaletteAction.CrashZoom, "Crash Zoom on Live Camera", "A fast push-in on the live camera, then back out"),
        new(PaletteAction.HeroShot, "Product Hero Shot on Live Camera", "A slow push-in with vignette and glow, then release"),
        new(PaletteAction.LightLeak, "Light Leak Burst on Live Camera", "One burst of light over the live camera"),
        new(PaletteAction.SpeedRamp, "Speed Ramp on Live Camera", "Replay the live camera's last seconds with a slow-motion ramp"),
        new(PaletteAction.CinematicFreeze, "Freeze Frame with Name Card", "Freeze the program with the name card from the Cinematic pane"),
        new(PaletteAction.DollyZoomCard, "Dolly Zoom on Live Camera", "The Vertigo effect on the live camera, from the Dolly Zoom card"),
        new(PaletteAction.ReplayEnd, "Replay End", "Around Mark End, or the last few seconds; again restarts it"),
        new(PaletteAction.ReplayStart, "Replay Start", "Around Mark Start; again restarts it"),
        new(PaletteAction.ToggleReplaySlow, "Replay Pill: Slow On / Off", "Replays play in slow motion"),
        new(PaletteAction.ToggleReplayAngles, "Replay Pill: Angles On / Off", "Replays play from several cameras"),
        new(PaletteAction.StopReplay, "Stop Replay", "Take the replay off and return to live"),
        new(PaletteAction.MarkStart, "Mark Start", "The play starts now, and cut to the start shot"),
        new(PaletteAction.MarkStartWithoutCut, "Mark Start Without Cutting", "The play starts now; program stays where it is"),
        new(PaletteAction.MarkEnd, "Mark End", "The play ends now, or this is the moment to see"),
        new(PaletteAction.PhotoFinish, "Photo Finish", "Hold the frame at the last Mark End; again to release"),
        new(PaletteAction.FreezeSpotlight, "Freeze Spotlight", "Hold this frame with one player lit; again to release"),
        new(PaletteAction.ToggleScorebug, "Show / Hide Scorebug", "The Sports Pack scorebug on program"),
        new(PaletteAction.ReplayScoringPlay, "Replay the Score", "From Mark Start to the end of the score"),
        new(PaletteAction.ToggleCommercialBreak, "Commercial Break / Back to Live", "The break screen with sponsors and the live picture in a corner"),
        new(PaletteAction.PlayHighlightReel, "Play Highlight Reel", "Every saved replay from this event, back to back"),
        new(PaletteAction.ToggleNDIOutput, "Toggle NDI Output", "Start or stop the NDI output to local receivers"),
        new(PaletteAction.ToggleVirtualCamera, "Toggle Virtual Camera", "Start or stop the virtual camera"),
        new(PaletteAction.ToggleCompanionServer, "Toggle Companion Server", "Start or stop accepting companion camera connections"),
        new(PaletteAction.StopWalkieTalkie, "Stop Walkie-Talkie", "Close the walkie-talkie channel"),
        new(PaletteAction.ClearWalkieMessages, "Clear Walkie Messages", "Clear the walkie-talkie message history"),
        new(PaletteAction.SaveCurrentProfile, "Save Current Profile", "Write the loaded profile"),
        new(PaletteAction.TogglePerformanceMode, "Toggle Performance Mode", "Trade preview fidelity for headroom"),
        new(PaletteAction.OpenGetReadyChecklist, "Open Get-Ready Checklist", "Bring up the pre-service readiness checklist"),
        new(PaletteAction.PurgeDisposableCaches, "Purge Disposable Caches", "Drop cached frames and thumbnails to reclaim memory"),
        new(PaletteAction.SuiteMeshPairing, "Suite Mesh Pairing…", "Pair with SnapSermons, or ask it a question"),
        new(PaletteAction.LearnPelvaLia, "Learn PelvaLia…", "Short lessons from the PelvaLia Coach"),
    ];
}
