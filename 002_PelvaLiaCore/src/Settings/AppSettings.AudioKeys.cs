/*
 * Builds the audio part of the settings key table. RegisterAudio appends one entry for each
 * persisted audio, cue and voice-processing setting to the list it is given, and each entry pairs
 * a stored key name with a getter and setter on an AppSettings instance. The method only appends
 * and keeps no state of its own, so the caller owns the list and decides when to call it. Nothing
 * here checks whether a key string is already in the list, so repeating one adds a second entry
 * for it. Some entries also pass Key.Of a write mode or a normaliser along with the accessors.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace PelvaLia.Core.Settings;

public sealed partial class AppSettings
{
#pragma warning disable CA1502
    #region Audio keys
    // Audio settings are grouped here so new ones land in one obvious place.
    // Every key binds to an AppSettings property.
    private static void RegisterAudio(List<SettingKey> k)
    {
        // Each entry ties a stored key name to a getter and a setter on one AppSettings property.
        // The key string is what gets stored, so renaming it means values already saved under the
        // old name no longer match this entry. The getter and setter must name the same property,
        // or a value saved from one property is loaded into another.
        k.Add(Key.Of("appThemeId",
            s => s.AppThemeId,
            (s, v) => s.AppThemeId = v));
        k.Add(Key.Of("appAudioCaptureBundleId",
            s => s.AppAudioCaptureBundleId,
            (s, v) => s.AppAudioCaptureBundleId = v));
        // These three seconds values are separate entries, each read and written through its own
        // property, so any one of them can be added, renamed or removed without touching the
        // others.
        k.Add(Key.Of("noAudioWarningSeconds",
            s => s.NoAudioWarningSeconds,
            (s, v) => s.NoAudioWarningSeconds = v));
        k.Add(Key.Of("setupChecklistBannerSeconds",
            s => s.SetupChecklistBannerSeconds,
            (s, v) => s.SetupChecklistBannerSeconds = v));
        k.Add(Key.Of("confirmationSeconds",
            s => s.ConfirmationSeconds,
            (s, v) => s.ConfirmationSeconds = v));
        // The device id uses the default write mode, while the selected device name registered
        // further down is saved only when set, so the two can differ in whether a key is written.
        k.Add(Key.Of("selectedAudioDeviceId",
            s => s.SelectedAudioDeviceId,
            (s, v) => s.SelectedAudioDeviceId = v));
        // MasterVolume and InputGain pass no normaliser, unlike SoundCharacter and
        // DeEsserReduction further down, whose values are adjusted before storing.
        k.Add(Key.Of("masterVolume",
            s => s.MasterVolume,
            (s, v) => s.MasterVolume = v));
        k.Add(Key.Of("inputGain",
            s => s.InputGain,
            (s, v) => s.InputGain = v));
        // Per-device gains, profiles and named inputs each live in a single setting rather than
        // one key per device, so adding a device needs no new key here.
        k.Add(Key.Of("inputGainsByDevice",
            s => s.InputGainsByDevice,
            (s, v) => s.InputGainsByDevice = v));
        k.Add(Key.Of("audioProfilesByDevice",
            s => s.AudioProfilesByDevice,
            (s, v) => s.AudioProfilesByDevice = v));
        // Profiles keyed by camera sit beside the profiles keyed by device here and by name
        // further down. Each of the three is its own entry, so each is read and written
        // separately.
        k.Add(Key.Of("audioProfilesByCamera",
            s => s.AudioProfilesByCamera,
            (s, v) => s.AudioProfilesByCamera = v));
        k.Add(Key.Of("sourceVolumes",
            s => s.SourceVolumes,
            (s, v) => s.SourceVolumes = v));
        k.Add(Key.Of("cameraFiltersEnabled",
            s => s.CameraFiltersEnabled,
            (s, v) => s.CameraFiltersEnabled = v));
        k.Add(Key.Of("inputChannelPairs",
            s => s.InputChannelPairs,
            (s, v) => s.InputChannelPairs = v));
        k.Add(Key.Of("inputChannelRoutings",
            s => s.InputChannelRoutings,
            (s, v) => s.InputChannelRoutings = v));
        k.Add(Key.Of("namedInputsByDevice",
            s => s.NamedInputsByDevice,
            (s, v) => s.NamedInputsByDevice = v));
        // The loudness target and its tolerance are two entries with no normaliser argument, so,
        // unlike SoundCharacter, nothing in this table limits their range.
        k.Add(Key.Of("loudnessTargetLUFS",
            s => s.LoudnessTargetLUFS,
            (s, v) => s.LoudnessTargetLUFS = v));
        k.Add(Key.Of("loudnessToleranceLU",
            s => s.LoudnessToleranceLU,
            (s, v) => s.LoudnessToleranceLU = v));
        k.Add(Key.Of("lowOutputWarningDB",
            s => s.LowOutputWarningDB,
            (s, v) => s.LowOutputWarningDB = v));
        k.Add(Key.Of("lowLoudnessWarningLU",
            s => s.LowLoudnessWarningLU,
            (s, v) => s.LowLoudnessWarningLU = v));
        // The meter peak hold time and the peak fall rate are separate entries, so either can
        // change in the table without affecting the other.
        k.Add(Key.Of("meterPeakHoldSeconds",
            s => s.MeterPeakHoldSeconds,
            (s, v) => s.MeterPeakHoldSeconds = v));
        k.Add(Key.Of("meterPeakFallDBPerSecond",
            s => s.MeterPeakFallDBPerSecond,
            (s, v) => s.MeterPeakFallDBPerSecond = v));
        // MutedAudioSources and PreMuteSourceVolumes are separate keys, so after a load each
        // property holds its own saved value. Nothing in this table keeps the two consistent with
        // each other.
        k.Add(Key.Of("mutedAudioSources",
            s => s.MutedAudioSources,
            (s, v) => s.MutedAudioSources = v));
        k.Add(Key.Of("preMuteSourceVolumes",
            s => s.PreMuteSourceVolumes,
            (s, v) => s.PreMuteSourceVolumes = v));
        // The main input follows the same split: the muted flag and PreMuteInputGain are stored
        // and loaded independently of InputGain above.
        k.Add(Key.Of("mainInputMuted",
            s => s.MainInputMuted,
            (s, v) => s.MainInputMuted = v));
        k.Add(Key.Of("preMuteInputGain",
            s => s.PreMuteInputGain,
            (s, v) => s.PreMuteInputGain = v));
        k.Add(Key.Of("voiceBySource",
            s => s.VoiceBySource,
            (s, v) => s.VoiceBySource = v));
        // WriteMode.IfPresent marks this key as saved only when set. Keys registered without a
        // write mode argument use the default that Key.Of applies.
        k.Add(Key.Of("audioRoutingPaletteOverride",
            s => s.AudioRoutingPaletteOverride,
            (s, v) => s.AudioRoutingPaletteOverride = v, WriteMode.IfPresent));
        // Registered with the same only-when-set mode as the palette override just above it.
        k.Add(Key.Of("audioRoutingTextureOverride",
            s => s.AudioRoutingTextureOverride,
            (s, v) => s.AudioRoutingTextureOverride = v, WriteMode.IfPresent));
        // RoutingQuietAfterSeconds uses the default write mode, unlike the override entries before
        // it and the fallback entries after it.
        k.Add(Key.Of("routingQuietAfterSeconds",
            s => s.RoutingQuietAfterSeconds,
            (s, v) => s.RoutingQuietAfterSeconds = v));
        // Both fallback entries are saved only when set, so an unset fallback device name or
        // camera id adds no key to the stored settings.
        k.Add(Key.Of("audioFallbackDeviceName",
            s => s.AudioFallbackDeviceName,
            (s, v) => s.AudioFallbackDeviceName = v, WriteMode.IfPresent));
        k.Add(Key.Of("audioFallbackCameraId",
            s => s.AudioFallbackCameraId,
            (s, v) => s.AudioFallbackCameraId = v, WriteMode.IfPresent));
        // Back to the default write mode after the two only-when-set fallback entries.
        k.Add(Key.Of("audioBackupStandbyLevel",
            s => s.AudioBackupStandbyLevel,
            (s, v) => s.AudioBackupStandbyLevel = v));
        k.Add(Key.Of("companionAudioRoles",
            s => s.CompanionAudioRoles,
            (s, v) => s.CompanionAudioRoles = v));
        k.Add(Key.Of("companionAudioAutoSync",
            s => s.CompanionAudioAutoSync,
            (s, v) => s.CompanionAudioAutoSync = v));
        k.Add(Key.Of("audioSourceFallbackAfterSeconds",
            s => s.AudioSourceFallbackAfterSeconds,
            (s, v) => s.AudioSourceFallbackAfterSeconds = v));
        k.Add(Key.Of("audioSourceCrossfadeSeconds",
            s => s.AudioSourceCrossfadeSeconds,
            (s, v) => s.AudioSourceCrossfadeSeconds = v));
        k.Add(Key.Of("audioSourceFallbackSilenceDb",
            s => s.AudioSourceFallbackSilenceDb,
            (s, v) => s.AudioSourceFallbackSilenceDb = v));
        k.Add(Key.Of("audioSourceResyncToleranceMs",
            s => s.AudioSourceResyncToleranceMs,
            (s, v) => s.AudioSourceResyncToleranceMs = v));
        k.Add(Key.Of("audioSourceResyncHoldSeconds",
            s => s.AudioSourceResyncHoldSeconds,
            (s, v) => s.AudioSourceResyncHoldSeconds = v));
        // Remembered by name rather than id, like the fallback device.
        k.Add(Key.Of("selectedAudioDeviceName",
            s => s.SelectedAudioDeviceName,
            (s, v) => s.SelectedAudioDeviceName = v, WriteMode.IfPresent));
        // The key keeps the property's spelling, with a lower-case 'p' in 'period'. Changing it
        // falls under the renaming rule at the top of the method.
        k.Add(Key.Of("audioGraceperiodSeconds",
            s => s.AudioGraceperiodSeconds,
            (s, v) => s.AudioGraceperiodSeconds = v));
        // The output device name follows the same saved-only-when-set rule as the selected input
        // device name above it.
        k.Add(Key.Of("selectedOutputDeviceName",
            s => s.SelectedOutputDeviceName,
            (s, v) => s.SelectedOutputDeviceName = v, WriteMode.IfPresent));
        k.Add(Key.Of("spatialAudioRecordingEnabled",
            s => s.SpatialAudioRecordingEnabled,
            (s, v) => s.SpatialAudioRecordingEnabled = v));
        k.Add(Key.Of("mainInputProcessingEnabled",
            s => s.MainInputProcessingEnabled,
            (s, v) => s.MainInputProcessingEnabled = v));
        // MainMixProfile is saved only when set, unlike the neighbouring processing flag, which
        // uses the default write mode.
        k.Add(Key.Of("mainMixProfile",
            s => s.MainMixProfile,
            (s, v) => s.MainMixProfile = v, WriteMode.IfPresent));
        k.Add(Key.Of("mainMixProcessingEnabled",
            s => s.MainMixProcessingEnabled,
            (s, v) => s.MainMixProcessingEnabled = v));
        // AudioProfilesByName completes the three profile entries, keyed by device, by camera and
        // here by name, each held under its own key.
        k.Add(Key.Of("audioProfilesByName",
            s => s.AudioProfilesByName,
            (s, v) => s.AudioProfilesByName = v));
        k.Add(Key.Of("voiceAdjustments",
            s => s.VoiceAdjustments,
            (s, v) => s.VoiceAdjustments = v));
        // Each CuesAccept entry is its own key, so each permission is saved and loaded on its own.
        // LyricTemplates is registered among them, but it is a separate setting and not one of
        // these flags.
        k.Add(Key.Of("cuesAcceptCameraCommands",
            s => s.CuesAcceptCameraCommands,
            (s, v) => s.CuesAcceptCameraCommands = v));
        k.Add(Key.Of("cuesAcceptLyricCommands",
            s => s.CuesAcceptLyricCommands,
            (s, v) => s.CuesAcceptLyricCommands = v));
        k.Add(Key.Of("cuesAcceptSceneCommands",
            s => s.CuesAcceptSceneCommands,
            (s, v) => s.CuesAcceptSceneCommands = v));
        k.Add(Key.Of("lyricTemplates",
            s => s.LyricTemplates,
            (s, v) => s.LyricTemplates = v));
        k.Add(Key.Of("cuesAcceptPTZCommands",
            s => s.CuesAcceptPTZCommands,
            (s, v) => s.CuesAcceptPTZCommands = v));
        k.Add(Key.Of("cuesAcceptAudioProfiles",
            s => s.CuesAcceptAudioProfiles,
            (s, v) => s.CuesAcceptAudioProfiles = v));
        k.Add(Key.Of("cuesAcceptAudioProcessors",
            s => s.CuesAcceptAudioProcessors,
            (s, v) => s.CuesAcceptAudioProcessors = v));
        k.Add(Key.Of("cuesPersonTargetsAdjustAudio",
            s => s.CuesPersonTargetsAdjustAudio,
            (s, v) => s.CuesPersonTargetsAdjustAudio = v));
        k.Add(Key.Of("autoBroadcastSoundEnabled",
            s => s.AutoBroadcastSoundEnabled,
            (s, v) => s.AutoBroadcastSoundEnabled = v));
        k.Add(Key.Of("broadcastContentType",
            s => s.BroadcastContentType,
            (s, v) => s.BroadcastContentType = v));
        // The normaliser limits SoundCharacter to the range 0 to 1 before storing. For example, 3
        // becomes 1 and -2 becomes 0, while values inside the range pass through unchanged.
        k.Add(Key.Of("soundCharacter",
            s => s.SoundCharacter,
            (s, v) => s.SoundCharacter = v,
            normalize: v => Math.Clamp(v, 0, 1)));
        k.Add(Key.Of("followSnapPresenterAudio",
            s => s.FollowSnapPresenterAudio,
            (s, v) => s.FollowSnapPresenterAudio = v));
        // The cue target timings here and the cue timing entries after CameraShotTypes take no
        // normaliser argument, so, unlike SoundCharacter and DeEsserReduction, this table adjusts
        // none of their values.
        k.Add(Key.Of("cueTargetEvaluationSeconds",
            s => s.CueTargetEvaluationSeconds,
            (s, v) => s.CueTargetEvaluationSeconds = v));
        k.Add(Key.Of("cueTargetLossGraceSeconds",
            s => s.CueTargetLossGraceSeconds,
            (s, v) => s.CueTargetLossGraceSeconds = v));
        k.Add(Key.Of("cueTargetMinimumShotSeconds",
            s => s.CueTargetMinimumShotSeconds,
            (s, v) => s.CueTargetMinimumShotSeconds = v));
        k.Add(Key.Of("cameraShotTypes",
            s => s.CameraShotTypes,
            (s, v) => s.CameraShotTypes = v));
        k.Add(Key.Of("cueAudioCompareSeconds",
            s => s.CueAudioCompareSeconds,
            (s, v) => s.CueAudioCompareSeconds = v));
        k.Add(Key.Of("broadcastAnalysisSeconds",
            s => s.BroadcastAnalysisSeconds,
            (s, v) => s.BroadcastAnalysisSeconds = v));
        k.Add(Key.Of("cuePTZNudgeSeconds",
            s => s.CuePTZNudgeSeconds,
            (s, v) => s.CuePTZNudgeSeconds = v));
        k.Add(Key.Of("cuePTZSettleSeconds",
            s => s.CuePTZSettleSeconds,
            (s, v) => s.CuePTZSettleSeconds = v));
        k.Add(Key.Of("cueTakeSettleWaitSeconds",
            s => s.CueTakeSettleWaitSeconds,
            (s, v) => s.CueTakeSettleWaitSeconds = v));
        // AdaptiveAudioMode and its interval are two separate keys, registered one after the other
        // with the default write mode.
        k.Add(Key.Of("adaptiveAudioMode",
            s => s.AdaptiveAudioMode,
            (s, v) => s.AdaptiveAudioMode = v));
        k.Add(Key.Of("adaptiveAudioIntervalSeconds",
            s => s.AdaptiveAudioIntervalSeconds,
            (s, v) => s.AdaptiveAudioIntervalSeconds = v));
        // From here on, each processing stage is registered as an enabled flag followed by its own
        // parameters, such as frequency, threshold, ratio or gain, with one key per property. A
        // stage's flag and its values are therefore saved and loaded independently.
        k.Add(Key.Of("lowCutEnabled",
            s => s.LowCutEnabled,
            (s, v) => s.LowCutEnabled = v));
        k.Add(Key.Of("lowCutFrequency",
            s => s.LowCutFrequency,
            (s, v) => s.LowCutFrequency = v));
        k.Add(Key.Of("noiseGateEnabled",
            s => s.NoiseGateEnabled,
            (s, v) => s.NoiseGateEnabled = v));
        k.Add(Key.Of("noiseGateThreshold",
            s => s.NoiseGateThreshold,
            (s, v) => s.NoiseGateThreshold = v));
        k.Add(Key.Of("compressorEnabled",
            s => s.CompressorEnabled,
            (s, v) => s.CompressorEnabled = v));
        k.Add(Key.Of("compressorThreshold",
            s => s.CompressorThreshold,
            (s, v) => s.CompressorThreshold = v));
        // CompressorRatio has no normaliser, so, unlike DeEsserReduction below, this table does
        // not adjust its sign or range.
        k.Add(Key.Of("compressorRatio",
            s => s.CompressorRatio,
            (s, v) => s.CompressorRatio = v));
        k.Add(Key.Of("deEsserEnabled",
            s => s.DeEsserEnabled,
            (s, v) => s.DeEsserEnabled = v));
        k.Add(Key.Of("deEsserFrequency",
            s => s.DeEsserFrequency,
            (s, v) => s.DeEsserFrequency = v));
        // The normaliser keeps DeEsserReduction at zero or below before storing. A positive 6 is
        // flipped to -6, while -6 and 0 stay as they are, so a reduction given as a positive
        // amount or as a negative level is stored in the same form.
        k.Add(Key.Of("deEsserReduction",
            s => s.DeEsserReduction,
            (s, v) => s.DeEsserReduction = v,
            normalize: v => v > 0 ? -v : v));
        k.Add(Key.Of("echoCancellationEnabled",
            s => s.EchoCancellationEnabled,
            (s, v) => s.EchoCancellationEnabled = v));
        // EchoCancellationByDevice is held in one key beside the global EchoCancellationEnabled
        // flag above it, following the same one-key-per-setting pattern as the per-device gains.
        k.Add(Key.Of("echoCancellationByDevice",
            s => s.EchoCancellationByDevice,
            (s, v) => s.EchoCancellationByDevice = v));
        k.Add(Key.Of("echoCancellationStrength",
            s => s.EchoCancellationStrength,
            (s, v) => s.EchoCancellationStrength = v));
        k.Add(Key.Of("echoCancellationAuto",
            s => s.EchoCancellationAuto,
            (s, v) => s.EchoCancellationAuto = v));
        k.Add(Key.Of("presenceEnabled",
            s => s.PresenceEnabled,
            (s, v) => s.PresenceEnabled = v));
        k.Add(Key.Of("presenceFrequency",
            s => s.PresenceFrequency,
            (s, v) => s.PresenceFrequency = v));
        k.Add(Key.Of("presenceGain",
            s => s.PresenceGain,
            (s, v) => s.PresenceGain = v));
        k.Add(Key.Of("limiterEnabled",
            s => s.LimiterEnabled,
            (s, v) => s.LimiterEnabled = v));
        k.Add(Key.Of("limiterPreGain",
            s => s.LimiterPreGain,
            (s, v) => s.LimiterPreGain = v));
        k.Add(Key.Of("reverbEnabled",
            s => s.ReverbEnabled,
            (s, v) => s.ReverbEnabled = v));
        k.Add(Key.Of("reverbWetDryMix",
            s => s.ReverbWetDryMix,
            (s, v) => s.ReverbWetDryMix = v));
        k.Add(Key.Of("reverbPreset",
            s => s.ReverbPreset,
            (s, v) => s.ReverbPreset = v));
    }
    #endregion
#pragma warning restore CA1502
}
