/*
 * Declares part of the AppSettings properties, plus three static methods that each append
 * SettingKey entries to a list the caller supplies. Each entry maps a camelCase string name to a
 * getter and a setter lambda on AppSettings. RegisterNetworkCameras, RegisterPtz and
 * RegisterRecording only add to that list; they do not read or write settings themselves, so the
 * keys take effect only when the code holding the list invokes their getters and setters. Some
 * keys also pass a WriteMode and a mapping lambda that rewrites a value, such as clamping a range
 * or replacing a retired number; the rest pass only a name, getter and setter.
 */
namespace PelvaLia.Core.Settings;

public sealed partial class AppSettings
{
    /// <summary>
    /// Screen guard and the two click-to-override flags are declared here and registered by
    /// RegisterPtz under the keys screenGuardEnabled, clickToOverrideEnabled and
    /// hasShownClickToOverridePrompt.
    /// </summary>
    public bool ScreenGuardEnabled { get; set; }
    public bool ClickToOverrideEnabled { get; set; }
    public bool HasShownClickToOverridePrompt { get; set; }

    public bool OpenCameraEnrollment { get; set; }

    public bool CompanionModesMigrated { get; set; }

    /// <summary>
    /// RegisterRecording binds each recording property declared in this part to a key. The two
    /// byte-array bookmarks are nullable and registered with WriteMode.IfPresent, unlike their
    /// directory strings.
    /// </summary>
    public RecordingCodec ProgrammeCodec { get; set; }
    public RecordingRateControl RecordingRateControl { get; set; }
    public byte[]? RecordingDirectoryBookmark { get; set; }
    public bool RecordIndividualFeeds { get; set; }
    public bool SeparateAudioEnabled { get; set; }
    /// <summary>
    /// A single offset in milliseconds, kept beside the AudioSyncOffsetsMs dictionary, which is
    /// keyed by string; both are registered as separate keys, and nothing here links one to the
    /// other.
    /// </summary>
    public double AudioSyncOffsetMs { get; set; }
    public byte[]? StillsDirectoryBookmark { get; set; }

    public bool PortraitBroadcastMode { get; set; }
    public bool StreamAudioMuted { get; set; }
    /// <summary>
    /// Sports sections are held as untyped nullable JsonElement values, so this class stores them
    /// without parsing their contents; RegisterRecording registers each of them with
    /// WriteMode.IfPresent.
    /// </summary>
    public System.Text.Json.JsonElement? SportsReplay { get; set; }
    public System.Text.Json.JsonElement? SportsReview { get; set; }
    public System.Text.Json.JsonElement? SportsScoreboard { get; set; }
    public System.Text.Json.JsonElement? SportsBoardReader { get; set; }
    public System.Text.Json.JsonElement? SportsGameFlow { get; set; }
    public System.Text.Json.JsonElement? SportsCameras { get; set; }
    public System.Text.Json.JsonElement? SportsAudio { get; set; }
    public System.Text.Json.JsonElement? SportsCleanFeed { get; set; }
    public System.Text.Json.JsonElement? SportsMultiStrip { get; set; }
    public System.Text.Json.JsonElement? SportsCommentary { get; set; }
    public System.Text.Json.JsonElement? SportsEvent { get; set; }

    /// <summary>
    /// Adds four keys: the saved camera list and three timing values in seconds. The doubles carry
    /// no mapping lambda, so zero or negative values pass through these keys as given.
    /// </summary>
    private static void RegisterNetworkCameras(List<SettingKey> k)
    {
        // The setter builds a new list with null entries dropped, so an incoming list of three
        // cameras with one null is stored on NetworkCameras as a two-camera list.
        k.Add(Key.Of<List<Cameras.Network.SavedNetworkCamera>>("networkCameras", s => s.NetworkCameras,
            (s, v) => s.NetworkCameras = v.Where(c => c is not null).ToList()));
        k.Add(Key.Of<double>("networkCameraReconnectSeconds", s => s.NetworkCameraReconnectSeconds,
            (s, v) => s.NetworkCameraReconnectSeconds = v));
        k.Add(Key.Of<double>("networkCameraRequestTimeoutSeconds", s => s.NetworkCameraRequestTimeoutSeconds,
            (s, v) => s.NetworkCameraRequestTimeoutSeconds = v));
        k.Add(Key.Of<double>("onvifDiscoverySeconds", s => s.OnvifDiscoverySeconds,
            (s, v) => s.OnvifDiscoverySeconds = v));
    }

    /// <summary>
    /// Despite the name, this group also registers battery, screen guard, checklist skip and
    /// companion settings; all but masterModePreviewRefreshSeconds pass only a name, getter and
    /// setter.
    /// </summary>
    private static void RegisterPtz(List<SettingKey> k)
    {
        k.Add(Key.Of<int>("lowBatteryPercent", s => s.LowBatteryPercent, (s, v) => s.LowBatteryPercent = v));
        k.Add(Key.Of<double>("ptzPadSpeed", s => s.PtzPadSpeed, (s, v) => s.PtzPadSpeed = v));
        k.Add(Key.Of<double>("ptzCommandGapSeconds", s => s.PtzCommandGapSeconds, (s, v) => s.PtzCommandGapSeconds = v));
        k.Add(Key.Of<double>("ptzSafetyStopSeconds", s => s.PtzSafetyStopSeconds, (s, v) => s.PtzSafetyStopSeconds = v));
        k.Add(Key.Of<double>("ptzArrowNudgeSeconds", s => s.PtzArrowNudgeSeconds, (s, v) => s.PtzArrowNudgeSeconds = v));
        k.Add(Key.Of<double>("ptzUnmeasuredCommandRate", s => s.PtzUnmeasuredCommandRate, (s, v) => s.PtzUnmeasuredCommandRate = v));
        k.Add(Key.Of<double>("ptzMotionCheckSeconds", s => s.PtzMotionCheckSeconds, (s, v) => s.PtzMotionCheckSeconds = v));
        k.Add(Key.Of<double>("ptzCalibrationSlowTestSeconds", s => s.PtzCalibrationSlowTestSeconds, (s, v) => s.PtzCalibrationSlowTestSeconds = v));
        k.Add(Key.Of<double>("ptzInquiryReplySeconds", s => s.PtzInquiryReplySeconds, (s, v) => s.PtzInquiryReplySeconds = v));
        k.Add(Key.Of<double>("cameraRequestTimeoutSeconds", s => s.CameraRequestTimeoutSeconds, (s, v) => s.CameraRequestTimeoutSeconds = v));
        k.Add(Key.Of<double>("cameraStatusRefreshSeconds", s => s.CameraStatusRefreshSeconds, (s, v) => s.CameraStatusRefreshSeconds = v));
        k.Add(Key.Of<bool>("anticipatoryAutoFocusEnabled", s => s.AnticipatoryAutoFocusEnabled, (s, v) => s.AnticipatoryAutoFocusEnabled = v));
        k.Add(Key.Of<bool>("screenGuardEnabled", s => s.ScreenGuardEnabled, (s, v) => s.ScreenGuardEnabled = v));
        k.Add(Key.Of<int>("cameraRegionStabilitySamples", s => s.CameraRegionStabilitySamples, (s, v) => s.CameraRegionStabilitySamples = v));
        k.Add(Key.Of<bool>("clickToOverrideEnabled", s => s.ClickToOverrideEnabled, (s, v) => s.ClickToOverrideEnabled = v));
        k.Add(Key.Of<bool>("hasShownClickToOverridePrompt", s => s.HasShownClickToOverridePrompt, (s, v) => s.HasShownClickToOverridePrompt = v));
        k.Add(Key.Of<List<string>>("getReadyChecklistManualSkips", s => s.GetReadyChecklistManualSkips, (s, v) => s.GetReadyChecklistManualSkips = v));
        k.Add(Key.Of<bool>("openCameraEnrollment", s => s.OpenCameraEnrollment, (s, v) => s.OpenCameraEnrollment = v));
        k.Add(Key.Of<bool>("companionDownloadsWaitForIdle", s => s.CompanionDownloadsWaitForIdle, (s, v) => s.CompanionDownloadsWaitForIdle = v));
        // The mapping lambda keeps the refresh interval at one second or more: 0 or -5 becomes 1,
        // while 30 stays 30.
        k.Add(Key.Of<int>("masterModePreviewRefreshSeconds", s => s.MasterModePreviewRefreshSeconds,
            (s, v) => s.MasterModePreviewRefreshSeconds = v, WriteMode.Always, v => Math.Max(1, v)));
        // Companion grants, command decks and preset ids are string-keyed dictionaries; deck
        // contents stay as raw JsonElement values, and preset ids sit as Guids in a separate
        // dictionary.
        k.Add(Key.Of<Dictionary<string, List<string>>>("companionModeGrants", s => s.CompanionModeGrants, (s, v) => s.CompanionModeGrants = v));
        k.Add(Key.Of<bool>("companionModesMigrated", s => s.CompanionModesMigrated, (s, v) => s.CompanionModesMigrated = v));
        k.Add(Key.Of<Dictionary<string, System.Text.Json.JsonElement>>("companionCommandDecks", s => s.CompanionCommandDecks, (s, v) => s.CompanionCommandDecks = v));
        k.Add(Key.Of<List<System.Text.Json.JsonElement>>("commandDeckPresets", s => s.CommandDeckPresets, (s, v) => s.CommandDeckPresets = v));
        k.Add(Key.Of<Dictionary<string, Guid>>("companionCommandDeckPresetIds", s => s.CompanionCommandDeckPresetIds, (s, v) => s.CompanionCommandDeckPresetIds = v));
    }

    /// <summary>
    /// Registers recording, audio, display and sports keys. Four keys carry mapping lambdas, and
    /// the nullable bookmark and JsonElement keys use WriteMode.IfPresent.
    /// </summary>
    private static void RegisterRecording(List<SettingKey> k)
    {
        k.Add(Key.Of<RecordingCodec>("programmeCodec", s => s.ProgrammeCodec, (s, v) => s.ProgrammeCodec = v));
        k.Add(Key.Of<TimecodeRate>("timecodeRate", s => s.TimecodeRate, (s, v) => s.TimecodeRate = v));
        // Neither the start hour nor maxISOFeeds has a mapping lambda, so any int, such as 25 or
        // -1, passes through these keys unchanged.
        k.Add(Key.Of<int>("startTimecodeHour", s => s.StartTimecodeHour, (s, v) => s.StartTimecodeHour = v));
        k.Add(Key.Of<int>("maxISOFeeds", s => s.MaxISOFeeds, (s, v) => s.MaxISOFeeds = v));
        k.Add(Key.Of<RecordingRateControl>("recordingRateControl", s => s.RecordingRateControl, (s, v) => s.RecordingRateControl = v));
        // The clamp keeps quality within 0.35 to 1.0: 1.2 becomes 1.0, 0.1 becomes 0.35, and 0.7
        // stays 0.7.
        k.Add(Key.Of<double>("recordingQualityLevel", s => s.RecordingQualityLevel, (s, v) => s.RecordingQualityLevel = v, WriteMode.Always, v => Math.Clamp(v, 0.35, 1.0)));
        // Drop sandbox container paths that can persist from sandboxed builds.
        k.Add(Key.Of<string>("recordingDirectory", s => s.RecordingDirectory, (s, v) => s.RecordingDirectory = v, WriteMode.Always, v => v.Contains("/Library/Containers/") ? "" : v));
        // The bookmark bytes are nullable and use WriteMode.IfPresent, unlike the directory string
        // above, which uses WriteMode.Always.
        k.Add(Key.Of<byte[]?>("recordingDirectoryBookmark", s => s.RecordingDirectoryBookmark, (s, v) => s.RecordingDirectoryBookmark = v, WriteMode.IfPresent));
        // Only the exact value 90 is rewritten, so 95 stays 95 and any 90, whatever its source,
        // becomes 98.
        k.Add(Key.Of<int>("maxDiskUsagePercent", s => s.MaxDiskUsagePercent, (s, v) => s.MaxDiskUsagePercent = v, WriteMode.Always, v => v == 90 ? 98 : v)); // migrate the old 90 to 98
        k.Add(Key.Of<bool>("recordIndividualFeeds", s => s.RecordIndividualFeeds, (s, v) => s.RecordIndividualFeeds = v));
        k.Add(Key.Of<List<Guid>>("feedsToRecord", s => s.FeedsToRecord, (s, v) => s.FeedsToRecord = v));
        k.Add(Key.Of<List<Guid>>("feedsDownloadLater", s => s.FeedsDownloadLater, (s, v) => s.FeedsDownloadLater = v));
        k.Add(Key.Of<bool>("separateAudioEnabled", s => s.SeparateAudioEnabled, (s, v) => s.SeparateAudioEnabled = v));
        // A value equal to the enum's default, its zero member, is replaced with Aac; any other
        // member passes through unchanged.
        k.Add(Key.Of<SeparateAudioFormat>("separateAudioFormat", s => s.SeparateAudioFormat, (s, v) => s.SeparateAudioFormat = v, WriteMode.Always, v => v == default ? SeparateAudioFormat.Aac : v));
        k.Add(Key.Of<bool>("separateAudioIncludeEffects", s => s.SeparateAudioIncludeEffects, (s, v) => s.SeparateAudioIncludeEffects = v));
        k.Add(Key.Of<double>("audioSyncOffsetMs", s => s.AudioSyncOffsetMs, (s, v) => s.AudioSyncOffsetMs = v));
        k.Add(Key.Of<Dictionary<string, double>>("audioSyncOffsetsMs", s => s.AudioSyncOffsetsMs, (s, v) => s.AudioSyncOffsetsMs = v));
        k.Add(Key.Of<string?>("stillsDirectory", s => s.StillsDirectory, (s, v) => s.StillsDirectory = v));
        k.Add(Key.Of<byte[]?>("stillsDirectoryBookmark", s => s.StillsDirectoryBookmark, (s, v) => s.StillsDirectoryBookmark = v, WriteMode.IfPresent));
        k.Add(Key.Of<bool>("portraitBroadcastMode", s => s.PortraitBroadcastMode, (s, v) => s.PortraitBroadcastMode = v));
        k.Add(Key.Of<Compositing.LetterboxStyle>("letterboxStyle", s => s.LetterboxStyle, (s, v) => s.LetterboxStyle = v));
        // Volumes are floats with no mapping lambda, so out-of-range levels reach MonitorVolume
        // and AppAudioVolume as given.
        k.Add(Key.Of<float>("monitorVolume", s => s.MonitorVolume, (s, v) => s.MonitorVolume = v));
        k.Add(Key.Of<float>("appAudioVolume", s => s.AppAudioVolume, (s, v) => s.AppAudioVolume = v));
        k.Add(Key.Of<bool>("streamAudioMuted", s => s.StreamAudioMuted, (s, v) => s.StreamAudioMuted = v));
        // Separate audio sources are held in a HashSet, so duplicate names collapse to a single
        // entry when the set is filled.
        k.Add(Key.Of<HashSet<string>>("separateAudioSources", s => s.SeparateAudioSources, (s, v) => s.SeparateAudioSources = v));
        k.Add(Key.Of<System.Text.Json.JsonElement?>("sportsReplay", s => s.SportsReplay, (s, v) => s.SportsReplay = v, WriteMode.IfPresent));
        k.Add(Key.Of<System.Text.Json.JsonElement?>("sportsReview", s => s.SportsReview, (s, v) => s.SportsReview = v, WriteMode.IfPresent));
        k.Add(Key.Of<System.Text.Json.JsonElement?>("sportsScoreboard", s => s.SportsScoreboard, (s, v) => s.SportsScoreboard = v, WriteMode.IfPresent));
        k.Add(Key.Of<System.Text.Json.JsonElement?>("sportsBoardReader", s => s.SportsBoardReader, (s, v) => s.SportsBoardReader = v, WriteMode.IfPresent));
        k.Add(Key.Of<System.Text.Json.JsonElement?>("sportsGameFlow", s => s.SportsGameFlow, (s, v) => s.SportsGameFlow = v, WriteMode.IfPresent));
        k.Add(Key.Of<System.Text.Json.JsonElement?>("sportsCameras", s => s.SportsCameras, (s, v) => s.SportsCameras = v, WriteMode.IfPresent));
        k.Add(Key.Of<System.Text.Json.JsonElement?>("sportsAudio", s => s.SportsAudio, (s, v) => s.SportsAudio = v, WriteMode.IfPresent));
        k.Add(Key.Of<System.Text.Json.JsonElement?>("sportsCleanFeed", s => s.SportsCleanFeed, (s, v) => s.SportsCleanFeed = v, WriteMode.IfPresent));
        k.Add(Key.Of<System.Text.Json.JsonElement?>("sportsMultiStrip", s => s.SportsMultiStrip, (s, v) => s.SportsMultiStrip = v, WriteMode.IfPresent));
        k.Add(Key.Of<System.Text.Json.JsonElement?>("sportsCommentary", s => s.SportsCommentary, (s, v) => s.SportsCommentary = v, WriteMode.IfPresent));
        k.Add(Key.Of<System.Text.Json.JsonElement?>("sportsEvent", s => s.SportsEvent, (s, v) => s.SportsEvent = v, WriteMode.IfPresent));
    }
}
