/*
 * Wires PTZ backends and companion surfaces onto the Studio. PtzPlatform is an init-only set of
 * optional backend factories supplied by the platform host. StudioPtzModuleGate and
 * StudioPtzStatus answer PTZ engine questions about unlocked modules, recording, broadcast and
 * program output by reading the Studio on every call. CompanionBridge answers master-mode, Command
 * Deck, pack-action catalog and module-gate calls by forwarding them to studio methods and
 * settings.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Companion.Master;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.Sports;
using PelvaLia.Core.ViewModels.AutoSwitcher;
using System.Text.Json;

namespace PelvaLia.Core.State;

/// <summary>Main Studio State, shared and platform-independent.</summary>
public partial class Studio : ObservableObject, IDisposable
{
    /// <summary>Holds the PTZ backend factories the platform host wires (HTTP/serial/NDI/frames).</summary>
    public sealed class PtzPlatform
    {
        /// <summary>
        /// Every backend is nullable and init-only, so a host may leave any of them unset, and they
        /// cannot change after construction.
        /// </summary>
        public IViscaTransportFactory? Visca { get; init; }
        public Func<string, int, Ptz.Brands.ICameraHttpClient>? Http { get; init; }
        public ISerialLinkFactory? Serial { get; init; }
        public INdiPtzChannelProvider? Ndi { get; init; }
        public IPtzFrameProvider? Frames { get; init; }
        public IFrameRegistration? Registration { get; init; }
        public IVirtualPtz? VirtualPtz { get; init; }
        public Func<Guid, IUvcControl?>? Uvc { get; init; }
    }

    /// <summary>Wires the PTZ engine's host-facing gates onto the live <see cref="Studio"/>.</summary>
    private sealed class StudioPtzModuleGate : IPtzModuleGate
    {
        private Studio s;
        public StudioPtzModuleGate(Studio s) { this.s = s; }
        /// <summary>
        /// Any module other than CinematicMotion and Ministry falls back to the "creatorEffects"
        /// unlock.
        /// </summary>
        public bool IsUnlocked(PtzFeatureModule module) => module switch
        {
            PtzFeatureModule.CinematicMotion => s.ModuleUnlocked("cinematicMotion"),
            PtzFeatureModule.Ministry => s.ModuleUnlocked("ministry"),
            _ => s.ModuleUnlocked("creatorEffects"),
        };
    }

    /// <summary>Live program/recording/broadcast status of the PTZ Limits page.</summary>
    private sealed class StudioPtzStatus : IPtzStudioStatus
    {
        private Studio s;
        public StudioPtzStatus(Studio s) { this.s = s; }
        /// <summary>
        /// Recording or Broadcast may be null; comparing with == true turns that null into false.
        /// </summary>
        public bool IsRecording => s.Recording?.IsRecording == true;
        public bool IsBroadcasting => s.Broadcast?.IsBroadcasting == true;
        public bool IsNdiOutputEnabled => s.IsNdiOutputEnabled;
        public bool IsVirtualCameraEnabled => s.IsVirtualCameraEnabled;
        /// <summary>
        /// True only when the active scene is an auto scene and its auto-scene source equals the
        /// given id.
        /// </summary>
        public bool IsAutoSceneActive(Guid sourceId)
            => s.ActiveScene is { IsAutoScene: true } && s.AutoSceneSourceId() == sourceId;
        public bool IsInProgramOutput(Guid sourceId) => s.OnAirSourceIds().Contains(sourceId);
        public float? SourceAudioLevel(Guid sourceId)
        {
            // Finds the mixer source whose key equals ContentKey(sourceId), ignoring case. With no
            // audio engine or no match the level is null.
            var source = s.AudioEngine?.Mixer.Sources.FirstOrDefault(m =>
                m.Key.Equals(Studio.ContentKey(sourceId), StringComparison.OrdinalIgnoreCase));
            return source?.Level;
        }
    }

    /// <summary>Bridges the companion master-mode, Command Deck, pack-action catalog and
    /// module-gate surfaces onto the live <see cref="Studio"/>.</summary>
    private sealed partial class CompanionBridge : IMasterModeStudio, IMasterModeActions, ICommandDeckStudio, IPackActionCatalog, ICompanionModuleGate
    {
        public void SetAwareness(string kind, bool? enabled)
        {
            // "zone" maps to Zone, "gap" to Gap, and any other string, including unknown ones, to
            // Music.
            var a = kind switch { "zone" => AwarenessKind.Zone, "gap" => AwarenessKind.Gap, _ => AwarenessKind.Music };
            var cur = studio.ProgramAutoSwitcherOverlay()?.AutoSwitcherSettings is { } s
                ? a switch { AwarenessKind.Zone => s.FaceAwareSwitchingEnabled, AwarenessKind.Gap => s.SpeechPauseEnabled, _ => s.ConcertModeEnabled }
                : false;
            // A null enabled toggles the current value. Without program auto-switcher settings the
            // current value reads false, so a toggle turns it on. For example, kind "gap" with
            // SpeechPauseEnabled true and enabled null sets it to false.
            studio.SetAwareness(a, enabled ?? !cur);
        }

        public void NudgeGroupMix(string group, int delta)
            => studio.NudgeGroupMix(CameraGroupExtensions.FromLetter(group), delta);

        public void RunPackAction(string actionId, Guid fromDeviceId, Action<string> fail)
        {
            // fail receives the message both when no runner is set and when the runner returns
            // false.
            if (studio.PackActionRunner?.Invoke(actionId, fromDeviceId) != true) fail("That action is not available yet.");
        }

        public IReadOnlyList<(Guid Id, string Name)> Cameras() => CameraList();

        /// <summary>
        /// Scenes and overlays are copied into new lists, so callers get a snapshot of id and name
        /// pairs.
        /// </summary>
        public IReadOnlyList<(Guid Id, string Name)> Scenes()
            => studio.Scenes.Select(sc => (sc.Id, sc.Name)).ToList();

        public IReadOnlyList<(Guid Id, string Name)> Overlays()
            => studio.Overlays.Select(o => (o.Id, o.Name)).ToList();

        public bool IsModuleUnlocked(string moduleId) => studio.ModuleUnlocked(moduleId);
        public Guid? LiveSourceId => studio.ProgramSourceId;
        /// <summary>
        /// Returns null when no StageZoneLabel delegate is set.
        /// </summary>
        public string ZoneLabel(Guid sourceId, Guid zoneId) => studio.StageZoneLabel?.Invoke(sourceId, zoneId);
        /// <summary>The current state of a toggle awareness setting, read off the live
        /// auto-switcher (<see cref="IMasterModeStudio.Awareness"/>).</summary>
        public bool? Awareness(string kind) => studio.ProgramAutoSwitcherOverlay()?.AutoSwitcherSettings is { } s
            ? kind switch { "zone" => s.FaceAwareSwitchingEnabled, "gap" => s.SpeechPauseEnabled, _ => s.ConcertModeEnabled }
            : null;

        /// <summary>The current four-camera group mix A/B/C/D, read off the live
        /// auto-switcher; null before one is programmed.</summary>
        public IReadOnlyList<int>? GroupMix()
        {
            // Returns null unless a program auto-switcher overlay with settings exists. The
            // percentages are then read through the editor for the active scene, in A, B, C, D
            // order.
            if (studio.ProgramAutoSwitcherOverlay() is not { AutoSwitcherSettings: not null } overlay) return null;
            var s = AutoSwitcherSettingsEditor.ForActiveScene(studio, overlay).Settings;
            IReadOnlyList<int> mix = new[] { s.GroupAPercentage, s.GroupBPercentage, s.GroupCPercentage, s.GroupDPercentage };
            return mix;
        }
        /// <summary>
        /// The Command Deck always passes a definite flag, so this route always sets the value and
        /// never toggles.
        /// </summary>
        void ICommandDeckStudio.SetAwareness(string kind, bool enabled) => SetAwareness(kind, enabled);
        public void SetGroupMix(string group, int percentage)
            => studio.SetGroupMix(CameraGroupExtensions.FromLetter(group), percentage);

        // IPackActionCatalog (MCP) — the Creator Pack Actions catalog/state, forwarded.
        public PackActionInfo? Definition(string id) => studio.PackActions?.Definition(id);
        /// <summary>
        /// Without a pack-action catalog, IsAvailable reports false, while Definition, Label and
        /// State return null.
        /// </summary>
        public bool IsAvailable(string id) => studio.PackActions?.IsAvailable(id) ?? false;
        public string? Label(string id) => studio.PackActions?.Label(id);
        public bool? State(string id) => studio.PackActions?.State(id);

        /// <summary>
        /// Uses the same module check as IsModuleUnlocked.
        /// </summary>
        bool ICompanionModuleGate.IsUnlocked(string moduleId) => studio.ModuleUnlocked(moduleId);
    }
}
