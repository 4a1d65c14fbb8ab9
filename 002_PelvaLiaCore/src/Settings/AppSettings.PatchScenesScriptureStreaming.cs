/*
 * Holds part of the settings object: adoption of remote patches, plus the RTSP output, scene,
 * scripture and streaming properties and the keys that expose them. Each Register method appends
 * SettingKey entries to a list it is given. Each entry binds a camelCase JSON name to a getter and
 * a setter, and some also carry a write mode or a normalizer. AdoptPatch looks each incoming name
 * up in KeyByName and runs that spec's Read against this instance. A property can therefore be
 * patched only when a spec for its name exists there and is not marked WriteMode.Never.
 */
namespace PelvaLia.Core.Settings;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Json;

public sealed partial class AppSettings
{
    /// <summary>
    /// Applies a remote patch. Every key named in <paramref name="patch"/> is
    /// re-read through its own codec, but only keys the caller has flagged as
    /// synced via <paramref name="isShared"/> are adopted; null values and keys
    /// that are never written are skipped.
    ///
    /// Returns the subset of <paramref name="patch"/>'s keys that were
    /// actually applied.
    /// </summary>
    public IReadOnlyList<string> AdoptPatch(JsonObject patch, Func<string, bool> isShared, Action<string>? warn = null)
    {
        // Collects names in the order they are applied, so the caller learns exactly which patched
        // keys changed state.
        var adopted = new List<string>();
        // Sorting by ordinal key makes the order of application independent of the patch's
        // insertion order. For example, keys "b" and "A" are applied as "A" then "b", because
        // uppercase letters have lower code points.
        foreach (var (name, node) in patch.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            // The checks short-circuit left to right, so isShared is called for every key,
            // including names with no registered spec. Unknown names and Never-mode specs are
            // dropped without warning and are not returned.
            if (!isShared(name) || !KeyByName.TryGetValue(name, out var spec) || spec.Mode == WriteMode.Never)
            {
                continue;
            }

            // spec.Read takes a JsonElement, so the node is written back to text and reparsed. A
            // C# null node, which is how a JsonObject stores a JSON null, becomes the literal
            // "null" here. The document is disposed at the end of each iteration, so the element
            // stays readable only for the duration of the Read call.
            using var document = JsonDocument.Parse(node?.ToJsonString() ?? "null");
            // An explicit null never clears a property. The key is skipped and left out of the
            // returned list, so {"activeSceneId": null} changes nothing.
            if (document.RootElement.ValueKind == JsonValueKind.Null)
            {
                continue;
            }

            // A no-op callback stands in when warn is omitted, so Read always receives a non-null
            // delegate. If Read throws, the exception leaves this method, and keys already read
            // earlier in the same call stay applied to this instance.
            spec.Read(this, document.RootElement, SwiftJson.SettingsOptions, warn ?? (_ => { }));
            // A name is recorded only after its Read has returned.
            adopted.Add(name);
        }

        // The list is in ascending ordinal order, because it is filled while walking the sorted
        // patch.
        return adopted;
    }

    public bool RtspOutputEnabled { get; set; }
    public bool RtspOutputRequireAuth { get; set; }

    /// <summary>
    /// Registers the eight RTSP output keys. Each key reads and writes its property directly, with
    /// no write mode or normalizer given.
    /// </summary>
    private static void RegisterRtspOutput(List<SettingKey> k)
    {
        k.Add(Key.Of("rtspOutputEnabled", s => s.RtspOutputEnabled, (s, v) => s.RtspOutputEnabled = v));
        k.Add(Key.Of("rtspOutputPort", s => s.RtspOutputPort, (s, v) => s.RtspOutputPort = v));
        k.Add(Key.Of("rtspOutputPath", s => s.RtspOutputPath, (s, v) => s.RtspOutputPath = v));
        k.Add(Key.Of("rtspOutputRequireAuth", s => s.RtspOutputRequireAuth, (s, v) => s.RtspOutputRequireAuth = v));
        k.Add(Key.Of("rtspOutputUsername", s => s.RtspOutputUsername, (s, v) => s.RtspOutputUsername = v));
        k.Add(Key.Of("rtspOutputResolution", s => s.RtspOutputResolution, (s, v) => s.RtspOutputResolution = v));
        k.Add(Key.Of("rtspOutputBitrateKbps", s => s.RtspOutputBitrateKbps, (s, v) => s.RtspOutputBitrateKbps = v));
        k.Add(Key.Of("rtspOutputMaxClients", s => s.RtspOutputMaxClients, (s, v) => s.RtspOutputMaxClients = v));
    }

    /// <summary>
    /// ActiveSceneId and DefaultSceneId are nullable, and their keys use WriteMode.IfPresent in
    /// RegisterScenes.
    /// </summary>
    public Guid? ActiveSceneId { get; set; }
    public Guid? DefaultSceneId { get; set; }
    public string? DefaultScreenMediaPath { get; set; }
    public DefaultScreenMediaType DefaultScreenMediaType { get; set; }
    public byte[]? DefaultScreenMediaBookmark { get; set; }
    public string DefaultTransitionColor { get; set; }

    /// <summary>
    /// Registers the scene and default-screen keys. The four nullable properties (the two scene
    /// ids, the media path and the bookmark) use WriteMode.IfPresent. So does the non-nullable
    /// DefaultTransitionColor. The remaining keys use the default mode of Key.Of.
    /// </summary>
    private static void RegisterScenes(List<SettingKey> k)
    {
        k.Add(Key.Of("activeSceneId", s => s.ActiveSceneId, (s, v) => s.ActiveSceneId = v, WriteMode.IfPresent));
        k.Add(Key.Of("defaultSceneId", s => s.DefaultSceneId, (s, v) => s.DefaultSceneId = v, WriteMode.IfPresent));
        k.Add(Key.Of("defaultScreenMediaPath", s => s.DefaultScreenMediaPath, (s, v) => s.DefaultScreenMediaPath = v, WriteMode.IfPresent));
        // The media type enum has no write mode given, unlike the media path and the bookmark
        // registered around it.
        k.Add(Key.Of("defaultScreenMediaType", s => s.DefaultScreenMediaType, (s, v) => s.DefaultScreenMediaType = v));
        k.Add(Key.Of("defaultScreenMediaBookmark", s => s.DefaultScreenMediaBookmark, (s, v) => s.DefaultScreenMediaBookmark = v, WriteMode.IfPresent));
        k.Add(Key.Of("defaultScreenVideoMuted", s => s.DefaultScreenVideoMuted, (s, v) => s.DefaultScreenVideoMuted = v));
        k.Add(Key.Of("defaultScreenVideoLoop", s => s.DefaultScreenVideoLoop, (s, v) => s.DefaultScreenVideoLoop = v));
        k.Add(Key.Of("crossfadeDuration", s => s.CrossfadeDuration, (s, v) => s.CrossfadeDuration = v));
        k.Add(Key.Of("defaultTransitionType", s => s.DefaultTransitionType, (s, v) => s.DefaultTransitionType = v));
        // This key uses IfPresent even though its property is a non-nullable string.
        k.Add(Key.Of("defaultTransitionColor", s => s.DefaultTransitionColor, (s, v) => s.DefaultTransitionColor = v, WriteMode.IfPresent));
        k.Add(Key.Of("mediaOverrideFadeDuration", s => s.MediaOverrideFadeDuration, (s, v) => s.MediaOverrideFadeDuration = v));
    }

    public bool ScriptureAutoDetectEnabled { get; set; }
    public bool ScriptureListenForAnyVerse { get; set; }
    /// <summary>
    /// Holds raw JSON, not a typed value, so whatever structure the stored style has is passed
    /// through unparsed.
    /// </summary>
    public JsonElement? AutoScriptureStyle { get; set; }
    public bool ScriptureDebugOverlayEnabled { get; set; }
    public bool MinistryScriptureDefaultsApplied { get; set; }
    public bool ScriptureSendHeardToPeers { get; set; }
    public bool ScriptureCalloutDisplayOnReceive { get; set; }
    public bool ScriptureStripCollapsed { get; set; }
    public bool ScriptureCalloutAutoRemoveEnabled { get; set; }
    public bool ScriptureAutoRemoveClearsPresenter { get; set; }

    /// <summary>
    /// Registers the scripture detection, callout and display keys. The group also includes
    /// liveCaptionsGlobalVocabulary, the only key here without a scripture prefix. Only
    /// autoScriptureStyle has a write mode given.
    /// </summary>
    private static void RegisterScripture(List<SettingKey> k)
    {
        k.Add(Key.Of("liveCaptionsGlobalVocabulary", s => s.LiveCaptionsGlobalVocabulary, (s, v) => s.LiveCaptionsGlobalVocabulary = v));
        k.Add(Key.Of("scriptureSendHeardToPeers", s => s.ScriptureSendHeardToPeers, (s, v) => s.ScriptureSendHeardToPeers = v));
        k.Add(Key.Of("scriptureAutoDetectEnabled", s => s.ScriptureAutoDetectEnabled, (s, v) => s.ScriptureAutoDetectEnabled = v));
        k.Add(Key.Of("scriptureAutoDwellSeconds", s => s.ScriptureAutoDwellSeconds, (s, v) => s.ScriptureAutoDwellSeconds = v));
        k.Add(Key.Of("scriptureAutoMinWords", s => s.ScriptureAutoMinWords, (s, v) => s.ScriptureAutoMinWords = v));
        k.Add(Key.Of("scriptureAutoRequireDistinctive", s => s.ScriptureAutoRequireDistinctive, (s, v) => s.ScriptureAutoRequireDistinctive = v));
        k.Add(Key.Of("scriptureListenForAnyVerse", s => s.ScriptureListenForAnyVerse, (s, v) => s.ScriptureListenForAnyVerse = v));
        k.Add(Key.Of("scriptureListenForCallouts", s => s.ScriptureListenForCallouts, (s, v) => s.ScriptureListenForCallouts = v));
        k.Add(Key.Of("scriptureAutoFastReferenceDisplay", s => s.ScriptureAutoFastReferenceDisplay, (s, v) => s.ScriptureAutoFastReferenceDisplay = v));
        k.Add(Key.Of("scriptureAutoArmedMinWords", s => s.ScriptureAutoArmedMinWords, (s, v) => s.ScriptureAutoArmedMinWords = v));
        k.Add(Key.Of("scriptureAutoDisplayEnabled", s => s.ScriptureAutoDisplayEnabled, (s, v) => s.ScriptureAutoDisplayEnabled = v));
        // IfPresent matches the nullable JsonElement property.
        k.Add(Key.Of("autoScriptureStyle", s => s.AutoScriptureStyle, (s, v) => s.AutoScriptureStyle = v, WriteMode.IfPresent));
        k.Add(Key.Of("scriptureDebugOverlayEnabled", s => s.ScriptureDebugOverlayEnabled, (s, v) => s.ScriptureDebugOverlayEnabled = v));
        k.Add(Key.Of("scriptureStickyCallOuts", s => s.ScriptureStickyCallOuts, (s, v) => s.ScriptureStickyCallOuts = v));
        k.Add(Key.Of("scriptureStickyCallOutMinutes", s => s.ScriptureStickyCallOutMinutes, (s, v) => s.ScriptureStickyCallOutMinutes = v));
        k.Add(Key.Of("ministryScriptureDefaultsApplied", s => s.MinistryScriptureDefaultsApplied, (s, v) => s.MinistryScriptureDefaultsApplied = v));
        k.Add(Key.Of("scriptureCalloutIntegrationEnabled", s => s.ScriptureCalloutIntegrationEnabled, (s, v) => s.ScriptureCalloutIntegrationEnabled = v));
        k.Add(Key.Of("scriptureCalloutDisplayOnReceive", s => s.ScriptureCalloutDisplayOnReceive, (s, v) => s.ScriptureCalloutDisplayOnReceive = v));
        k.Add(Key.Of("scriptureStripCollapsed", s => s.ScriptureStripCollapsed, (s, v) => s.ScriptureStripCollapsed = v));
        k.Add(Key.Of("scriptureCalloutAutoRemoveEnabled", s => s.ScriptureCalloutAutoRemoveEnabled, (s, v) => s.ScriptureCalloutAutoRemoveEnabled = v));
        k.Add(Key.Of("scriptureCalloutFadeSeconds", s => s.ScriptureCalloutFadeSeconds, (s, v) => s.ScriptureCalloutFadeSeconds = v));
        k.Add(Key.Of("scriptureRecentCalloutsMinutes", s => s.ScriptureRecentCalloutsMinutes, (s, v) => s.ScriptureRecentCalloutsMinutes = v));
        k.Add(Key.Of("scriptureAutoRemoveClearsPresenter", s => s.ScriptureAutoRemoveClearsPresenter, (s, v) => s.ScriptureAutoRemoveClearsPresenter = v));
    }

    public PreviewPowerMode PreviewPowerMode { get; set; }
    /// <summary>
    /// The camera power setting reuses the PreviewPowerMode enum, so both keys accept the same set
    /// of values.
    /// </summary>
    public PreviewPowerMode CameraPowerMode { get; set; }
    public StreamAudioQuality StreamAudioQuality { get; set; }
    public bool StreamChatSummaryEnabled { get; set; }
    public bool MetalFXUpscaleEnabled { get; set; }
    public bool RecordHDRProgram { get; set; }
    public double StreamSyncSoundOffsetMs { get; set; }
    public NDIOutputResolution NdiOutputResolution { get; set; }
    public ProgramRecordingResolution ProgramRecordingResolution { get; set; }
    public RecordingContainer RecordingContainer { get; set; }

    /// <summary>
    /// Registers the streaming, recording and output keys. Only broadcastFrameBacklogLimit supplies
    /// a normalizer; every other value goes through unchanged.
    /// </summary>
    private static void RegisterStreaming(List<SettingKey> k)
    {
        k.Add(Key.Of("previewPowerMode", s => s.PreviewPowerMode, (s, v) => s.PreviewPowerMode = v));
        k.Add(Key.Of("cameraPowerMode", s => s.CameraPowerMode, (s, v) => s.CameraPowerMode = v));
        k.Add(Key.Of("streamSize", s => s.StreamSize, (s, v) => s.StreamSize = v));
        k.Add(Key.Of("streamFrameRate", s => s.StreamFrameRate, (s, v) => s.StreamFrameRate = v));
        k.Add(Key.Of("streamAudioQuality", s => s.StreamAudioQuality, (s, v) => s.StreamAudioQuality = v));
        k.Add(Key.Of("venueBitrateSamples", s => s.VenueBitrateSamples, (s, v) => s.VenueBitrateSamples = v));
        k.Add(Key.Of("streamAdaptiveBitrateEnabled", s => s.StreamAdaptiveBitrateEnabled, (s, v) => s.StreamAdaptiveBitrateEnabled = v));
        k.Add(Key.Of("streamBitrateFloorFraction", s => s.StreamBitrateFloorFraction, (s, v) => s.StreamBitrateFloorFraction = v));
        k.Add(Key.Of("streamBitrateClimbFraction", s => s.StreamBitrateClimbFraction, (s, v) => s.StreamBitrateClimbFraction = v));
        k.Add(Key.Of("broadcastStopFadeSeconds", s => s.BroadcastStopFadeSeconds, (s, v) => s.BroadcastStopFadeSeconds = v));
        k.Add(Key.Of("ingestVerifySeconds", s => s.IngestVerifySeconds, (s, v) => s.IngestVerifySeconds = v));
        k.Add(Key.Of("streamReconnectWindowSeconds", s => s.StreamReconnectWindowSeconds, (s, v) => s.StreamReconnectWindowSeconds = v));
        k.Add(Key.Of("streamChatSummaryEnabled", s => s.StreamChatSummaryEnabled, (s, v) => s.StreamChatSummaryEnabled = v));
        k.Add(Key.Of("streamChatCheckSeconds", s => s.StreamChatCheckSeconds, (s, v) => s.StreamChatCheckSeconds = v));
        k.Add(Key.Of("metalFXUpscaleEnabled", s => s.MetalFXUpscaleEnabled, (s, v) => s.MetalFXUpscaleEnabled = v));
        k.Add(Key.Of("recordHDRProgram", s => s.RecordHDRProgram, (s, v) => s.RecordHDRProgram = v));
        k.Add(Key.Of("streamBitrateRecoveryReports", s => s.StreamBitrateRecoveryReports, (s, v) => s.StreamBitrateRecoveryReports = v));
        // The normalizer bounds the limit to 5 through 120 inclusive. For example, 3 becomes 5,
        // 200 becomes 120, and 60 stays 60.
        k.Add(Key.Of("broadcastFrameBacklogLimit", s => s.BroadcastFrameBacklogLimit, (s, v) => s.BroadcastFrameBacklogLimit = v, normalize: static v => Math.Clamp(v, 5, 120)));
        k.Add(Key.Of("streamSyncEnabled", s => s.StreamSyncEnabled, (s, v) => s.StreamSyncEnabled = v));
        k.Add(Key.Of("streamSyncMaxHoldSeconds", s => s.StreamSyncMaxHoldSeconds, (s, v) => s.StreamSyncMaxHoldSeconds = v));
        k.Add(Key.Of("streamSyncSoundOffsetMs", s => s.StreamSyncSoundOffsetMs, (s, v) => s.StreamSyncSoundOffsetMs = v));
        k.Add(Key.Of("ndiOutputResolution", s => s.NdiOutputResolution, (s, v) => s.NdiOutputResolution = v));
        k.Add(Key.Of("programRecordingResolution", s => s.ProgramRecordingResolution, (s, v) => s.ProgramRecordingResolution = v));
        k.Add(Key.Of("recordingContainer", s => s.RecordingContainer, (s, v) => s.RecordingContainer = v));
        k.Add(Key.Of("recordVerticalProgramme", s => s.RecordVerticalProgramme, (s, v) => s.RecordVerticalProgramme = v));
    }

    public bool AudioGraceExpires { get; set; }
}
