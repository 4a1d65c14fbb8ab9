/*
 * Lists the commands a master-mode controller can issue: switching, autoswitch, recording,
 * broadcast, scenes, overlays, previews, scripture, zones, awareness toggles, group mix and pack
 * actions.
 */
namespace PelvaLia.Core.Companion.Master;

public enum MasterModeCommand
{
    SwitchToSelf,
    AutoswitchNext,
    AutoswitchPause,
    AutoswitchResume,
    StartRecording,
    StopRecording,
    StartBroadcast,
    StopBroadcast,
    SwitchCamera,
    SwitchScene,
    ToggleOverlay,
    RequestPreviews,
    ShowScripture,
    ScriptureNext,
    ScripturePrevious,
    ScriptureToggle,
    RecallZone,
    ToggleZoneAwareness,
    ToggleGapAwareness,
    ToggleMusicAwareness,
    NudgeGroupMix,
    RunPackAction,
}
