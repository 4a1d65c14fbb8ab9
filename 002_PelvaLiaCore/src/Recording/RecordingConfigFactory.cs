using System.Text.Json;
using PelvaLia.Core.Scenes;
using PelvaLia.Core.Settings;
using PelvaLia.Core.Streaming;

namespace PelvaLia.Core.Recording;

/// <summary>
/// Maps the persisted <see cref="AppSettings"/> control set onto the runtime
/// <see cref="RecordingSessionConfig"/>. Degraded-capability fallbacks are applied
/// centrally here so callers never carry their own copy of the policy.
/// </summary>
public static class RecordingConfigFactory
{
    /// <summary>
    /// The directory takes are written into, or null to defer to the engine when the
    /// setting is blank.
    /// </summary>
    public static string? ResolveDirectory(AppSettings s)
        => string.IsNullOrWhiteSpace(s.RecordingDirectory) ? null : s.RecordingDirectory;

    /// <param name="sourceNames">
    /// The in-use picks that are actual audio sources, keyed by stable id with their
    /// display names. Keys not found here are dropped from
    /// <see cref="AppSettings.SeparateAudioSources"/> before the config is built, so the
    /// recorder counts one source per track it is going to fill.
    /// </param>
    public static RecordingSessionConfig From(
        AppSettings s,
        string? directory,
        bool proResUnlocked,
        bool dualProgramActive,
        bool cleanFeedEnabled,
        IReadOnlyDictionary<string, string> feedNames,
        IReadOnlyCollection<string> registeredCompanionIds,
        IReadOnlyDictionary<string, string> sourceNames,
        int? logicalProcessors = null)
    {
        // A channel with no offset of its own falls back to the shared one, so a
        // settings file written before channels existed keeps behaving exactly as it did.
        var offset = s.AudioSyncOffsetsMs.TryGetValue("main", out var own)
            ? own
            : s.AudioSyncOffsetMs;
        // Companion ids match regardless of case, so feed ids still match after Id has uppercased
        // them.
        var registered = new HashSet<string>(registeredCompanionIds, StringComparer.OrdinalIgnoreCase);
        // Codec, HDR and the sync manifest are gated on the ProRes unlock. The vertical programme
        // needs a dual programme to be active. Download-later feeds keep only registered
        // companions, and an unset separate-audio format becomes AAC.
        var c = new RecordingSessionConfig
        {
            OutputDirectory = directory,
            FrameRate = s.StreamFrameRate.Fps(),
            Resolution = s.ProgramRecordingResolution,
            MaxDiskUsagePercent = s.MaxDiskUsagePercent,
            RecordIndividualFeeds = s.RecordIndividualFeeds,
            FeedsToRecord = [.. s.FeedsToRecord.Select(Id)],
            MaxIsoFeeds = s.MaxISOFeeds,
            Codec = EncodeQualityPolicy.Effective(s.ProgrammeCodec, proResUnlocked),
            Hdr = s.RecordHDRProgram && proResUnlocked,
            Container = s.RecordingContainer,
            RateControl = s.RecordingRateControl,
            QualityLevel = s.RecordingQualityLevel,
            RecordVertical = s.RecordVerticalProgramme && dualProgramActive,
            RecordClean = cleanFeedEnabled,
            TimecodeRate = s.TimecodeRate,
            StartTimecodeHour = s.StartTimecodeHour,
            FeedNames = feedNames,
            DownloadLaterFeeds = new HashSet<string>(s.FeedsDownloadLater.Select(Id).Where(registered.Contains)),
            SeparateAudio = s.SeparateAudioEnabled,
            SeparateAudioFormat = s.SeparateAudioFormat == default ? SeparateAudioFormat.Aac : s.SeparateAudioFormat,
            SeparateAudioWithEffects = s.SeparateAudioIncludeEffects,
            SeparateAudioSources = s.SeparateAudioSources
                .Where(sourceNames.ContainsKey)
                .ToDictionary(k => k, k => sourceNames[k]),
            AudioSyncOffsetMs = offset,
            StreamAudioBitrate = 192_000,
            // Falls back to the OS count when the caller has none to give.
            LogicalProcessors = logicalProcessors ?? Environment.ProcessorCount,
            SyncManifest = proResUnlocked,
            CameraPlacements = Placements(s),
        };
        return c;
    }

    /// <summary>
    /// Produces uppercase hyphenated ids, and every feed list is keyed in this same form.
    /// </summary>
    private static string Id(Guid g) => g.ToString("D").ToUpperInvariant();

    /// <summary>
    /// The camera placements the settings carry, keyed by id; a later duplicate of an
    /// id is ignored.
    /// </summary>
    private static Dictionary<string, SyncPosition> Placements(AppSettings s)
    {
        // Placement keys are compared exactly, unlike companion ids.
        var result = new Dictionary<string, SyncPosition>(StringComparer.Ordinal);
        foreach (var element in s.CameraPlacements)
        {
            var placement = SyncPosition.FromPlacement(element);
            // Entries FromPlacement cannot read are skipped. TryAdd keeps the first placement for
            // an id.
            if (placement is { } found) result.TryAdd(found.Item1, found.Item2);
        }
        return result;
    }
}
