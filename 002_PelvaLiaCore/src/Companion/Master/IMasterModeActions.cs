/*
 * Declares what Master Mode can drive: recording and broadcast state, pausing, resuming and
 * skipping the auto-switchers, scenes, overlays, scripture, zone recall, awareness, group mix and
 * pack actions. The start calls are async and return a string. StopRecording is synchronous, while
 * StopBroadcastWithFadeAsync returns a Task.
 */
namespace PelvaLia.Core.Companion.Master;

/// <summary>
/// The live-control surface Master Mode actuates.
/// </summary>
public interface IMasterModeActions
{
    bool IsRecording { get; }
    bool IsBroadcasting { get; }

    void ToggleCameraOverride(Guid sourceId);
    void PauseAutoSwitchers();
    void ResumeAutoSwitchers();
    void SkipToNext();
    Task<string> StartRecordingAsync();
    void StopRecording();
    Task<string> StartBroadcastAsync();
    Task StopBroadcastWithFadeAsync();
    void ActivateScene(Guid sceneId);
    void ToggleOverlayInActiveScene(Guid overlayId);
    void ShowScripture(string reference, string verseText, string version, string displaySceneId);
    void ScriptureNext();
    void ScripturePrevious();
    void ScriptureToggle();
    void RecallZone(Guid sourceId, Guid zoneId);
    /// <summary>
    /// enabled is a nullable bool here, unlike ICommandDeckStudio.SetAwareness, which takes a plain
    /// bool.
    /// </summary>
    void SetAwareness(string kind, bool? enabled);
    void NudgeGroupMix(string group, int delta);
    /// <summary>
    /// Failure is reported through the fail callback with a string, since the method returns
    /// nothing.
    /// </summary>
    void RunPackAction(string actionId, Guid fromDeviceId, Action<string> fail);
}
