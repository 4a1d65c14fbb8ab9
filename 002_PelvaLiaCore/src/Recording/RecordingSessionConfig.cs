using PelvaLia.Core.Settings;

namespace PelvaLia.Core.Recording;

/// <summary>
/// A point-in-time snapshot of every recording setting that's frozen once a multicam recording
/// session starts. Mid-recording changes to app settings (bitrate, codec, paths, feed names, etc.)
/// must NOT affect an in-flight recording - the session captures this once, at start, and every
/// per-run pipeline reads from the snapshot instead of re-reading LIVE settings.
///
/// Carries OutputDirectory (the single source of truth for where files land) rather than a separate
/// fixed-vs-user-input enum: the resolved directory is stamped here at snapshot time, and the
/// recording session just uses whatever directory is on the config.
/// </summary>
public sealed record RecordingSessionConfig
{
	/// <summary>
	/// Marked required, so every snapshot must be built with its own directory; there is no default
	/// path to fall back on.
	/// </summary>
	public required string OutputDirectory { get; init; }
	public int FrameRate { get; init; } = 30;
	public ProgramRecordingResolution Resolution { get; init; }
	public int MaxDiskUsagePercent { get; init; } = 98;
	public bool RecordIndividualFeeds { get; init; }
	/// <summary>
	/// These collections are held by reference, and a with-expression copy shares them. The
	/// snapshot stays frozen only if callers pass in copies that nothing else still changes. Each
	/// collection defaults to a fresh empty instance rather than null.
	/// </summary>
	public IReadOnlyList<string> FeedsToRecord { get; init; } = Array.Empty<string>();
	public int MaxIsoFeeds { get; init; } = 3;
	public RecordingCodec Codec { get; init; }
	public bool Hdr { get; init; }
	public RecordingContainer Container { get; init; }
	public RecordingRateControl RateControl { get; init; }
	public double QualityLevel { get; init; } = 0.75;
	public bool RecordVertical { get; init; }
	public bool RecordClean { get; init; }
	public TimecodeRate TimecodeRate { get; init; } = TimecodeRate.Fps30;
	/// <summary>
	/// The timecode start hour defaults to 1, not 0.
	/// </summary>
	public int StartTimecodeHour { get; init; } = 1;

	/// <summary>
	/// Frozen snapshot of the feed display names at record-start, keyed by lens connection key.
	/// A missing or null entry lets the per-run pipeline fall back to the camera's own name.
	/// </summary>
	public IReadOnlyDictionary<string, string?> FeedNames { get; init; } = new Dictionary<string, string?>();

	/// <summary>
	/// Feeds to exclude from the Combiner's stitched output but still record their own ISO
	/// files independently. Frozen at session start.
	/// </summary>
	public IReadOnlySet<string> DownloadLaterFeeds { get; init; } = new HashSet<string>();

	/// <summary>
	/// Frozen at session start. When enabled, audio is written as separate files next to the video.
	/// </summary>
	public bool SeparateAudio { get; init; }
	/// <summary>
	/// Format and effects choice are frozen alongside SeparateAudio; unless set, they default to
	/// AAC with effects included.
	/// </summary>
	public SeparateAudioFormat SeparateAudioFormat { get; init; } = SeparateAudioFormat.Aac;
	public bool SeparateAudioWithEffects { get; init; } = true;

	/// <summary>
	/// Separate-audio sources to record, keyed by source id. Frozen at session start.
	/// </summary>
	public IReadOnlyDictionary<string, string> SeparateAudioSources { get; init; } = new Dictionary<string, string>();

	/// <summary>
	/// Offset in milliseconds, held as a double so fractional values survive; zero unless set.
	/// </summary>
	public double AudioSyncOffsetMs { get; init; }

	/// <summary>
	/// Frozen at session start: the audio track's AAC bitrate, carried here so the pipeline
	/// doesn't re-read settings mid-recording.
	/// </summary>
	public int StreamAudioBitrate { get; init; } = 192_000;

	/// <summary>
	/// Machine logical processor count, carried into the frozen session snapshot rather than captured
	/// per-run. Defaults to the live Environment.ProcessorCount; a smaller value can be passed
	/// explicitly.
	/// </summary>
	public int LogicalProcessors { get; init; } = Environment.ProcessorCount;

	/// <summary>
	/// Frozen at session start: whether to write sync timestamps into the recording files plus one
	/// extra session-level sync-manifest file. Off by default.
	/// </summary>
	public bool SyncManifest { get; init; }

	/// <summary>
	/// Frozen at session start: each camera tile's grid placement at the time the session began,
	/// keyed by lens connection key. Deliberately NOT live: if tiles get rearranged mid-recording,
	/// this snapshot is what gets reported.
	/// </summary>
	public IReadOnlyDictionary<string, SyncPosition> CameraPlacements { get; init; } = new Dictionary<string, SyncPosition>();
}
