using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Recording;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Recording;

/// <summary>
/// Programme recording settings. Individual-ISO recording is a Movie Pack
/// feature — the UI's toggles and controls use `movieUnlocked` to disable
/// individual-ISO controls when the pack isn't owned.
/// </summary>
public sealed class RecordingSettingsViewModel
{
    public const double QualityMin = 0.35;
    public const double QualityMax = 1d;
    public const double QualityStep = 0.05;
    public const int DiskMin = 50;
    public const int DiskMax = 99;

    private readonly Studio _studio;
    private readonly System.Func<ControlLevel> _level;
    private readonly System.Func<bool> _movieUnlocked;
    private readonly System.Func<IReadOnlyList<RecordingFeedOption>> _feeds;

    public RecordingSettingsViewModel(Studio studio, System.Func<ControlLevel>? level = null, System.Func<bool>? movieUnlocked = null, System.Func<IReadOnlyList<RecordingFeedOption>>? feeds = null)
    {
        _studio = studio;
        // With no providers, the screen behaves as Full level with the Movie Pack owned, so every
        // control shows and is usable.
        _level = level ?? (() => ControlLevel.Full);
        _movieUnlocked = movieUnlocked ?? (() => true);
        _feeds = feeds ?? (() => studio.Cameras.Select(c => new RecordingFeedOption(c.Id, c.DisplayName, false)).ToList());
        // Must run after _feeds is assigned, because the pruning reads Feeds.
        PruneDownloadLater();
    }

    public event System.Action? Changed;

    /// <summary>Fired by <see cref="SetDownloadLater"/> after the setting
    /// has been saved.</summary>
    public System.Action<System.Guid, bool>? DownloadLaterChanged { get; set; }

    private AppSettings S => _studio.Settings;
    /// <summary>
    /// Persist first, then notify the view, so handlers of Changed read the saved state.
    /// </summary>
    private void Save() { _studio.SettingsChanged(); Changed?.Invoke(); }

    /// <summary>
    /// Levels compare by order, so Full also counts as More.
    /// </summary>
    public bool IsMore => _level() >= ControlLevel.More;
    public bool IsFull => _level() >= ControlLevel.Full;
    public bool MovieUnlocked => _movieUnlocked();
    /// <summary>Small inline "Movie Pack" indicator, matching the macOS UI;
    /// shown on Record Individual NDI Feeds and on each ProRes codec.</summary>
    public string MoviePackBadge => L10n.Get("Movie Pack");

    // ---- Recording Files ------------------------------------------------

    public string Directory
    {
        get => S.RecordingDirectory;
        // The stored bookmark belongs to the old path, so it is cleared whenever the path changes.
        set { S.RecordingDirectory = value; S.RecordingDirectoryBookmark = null; Save(); }
    }

    /// <summary>
    /// Whitespace-only counts as no directory.
    /// </summary>
    public bool HasDirectory => !string.IsNullOrWhiteSpace(Directory);

    /// <summary>UI-EXP-AUDIT row 36: the folder picker makes a
    /// "Snap Recordings" subfolder inside whatever folder is chosen,
    /// rather than using the chosen folder directly.</summary>
    public void ChooseDirectory(string picked)
    {
        var withSubfolder = System.IO.Path.Combine(picked, "Snap Recordings");
        // Only IOException is swallowed, so Directory is still set if creation fails that way.
        // Other exceptions, such as UnauthorizedAccessException or an invalid path, propagate and
        // leave Directory unchanged.
        try { System.IO.Directory.CreateDirectory(withSubfolder); }
        catch (System.IO.IOException) { }
        Directory = withSubfolder;
    }

    public string NewFolderCaption => L10n.Get("Each recording creates a new folder: \"PelvaLia - [Date Time] = Recording\"");
    /// <summary>
    /// Uses the resolved extension, so a ProRes codec with MP4 selected reads ".mov".
    /// </summary>
    public string FormatLine => L10n.Get("Files saved as .%@ format", EffectiveContainerExtension);

    /// <summary>What extension will actually be written, accounting for
    /// ProRes-forces-MOV; see <see cref="EncodeQualityPolicy.ResolveContainer"/>.</summary>
    public string EffectiveContainerExtension =>
        EncodeQualityPolicy.FileExtension(EncodeQualityPolicy.ResolveContainer(Container, Codec));

    // ---- Resolution -----------------------------------------------------

    public static string ResolutionName(ProgramRecordingResolution r) =>
        L10n.Get(r == ProgramRecordingResolution.Uhd2160 ? "4K (Ultra HD)" : "1080p (Full HD)");

    public ProgramRecordingResolution Resolution
    {
        get => S.ProgramRecordingResolution;
        set { S.ProgramRecordingResolution = value; Save(); }
    }

    public bool Is4K => Resolution == ProgramRecordingResolution.Uhd2160;
    public string PerHour => L10n.Get(Is4K ? "about 16 GB per hour" : "about 3.5 GB per hour");
    public string ResolutionCaption => L10n.Get("Applies to the saved program file only — %@. What goes on air is never affected: preview, NDI and the stream stay 1080p, and 4K is composited in a second pass that can only ever cost the recording a frame, never the program.", PerHour);
    public string FourKCaption => L10n.Get("4K records as HEVC. YouTube accepts it directly; some older editors and Windows machines need a codec. Takes effect on the next recording.");
    public string IndividualCaption => L10n.Get("Individual camera recordings are unaffected by this setting — each one is already saved at whatever resolution that camera sends, including 4K.");

    // ---- Rate control (Full) ---------------------------------------------

    public static string RateControlName(RecordingRateControl r) =>
        L10n.Get(r == RecordingRateControl.ConsistentQuality ? "Consistent Quality" : "Fixed Bitrate");

    public RecordingRateControl RateControl
    {
        get => S.RecordingRateControl;
        set { S.RecordingRateControl = value; Save(); }
    }

    public bool IsConsistentQuality => RateControl == RecordingRateControl.ConsistentQuality;

    public double Quality
    {
        // Reads go through RecordingQualityRange.Clamp too, so a stored value written elsewhere is
        // shown through the same range the setter applies.
        get => RecordingQualityRange.Clamp(S.RecordingQualityLevel);
        // Snaps to the nearest QualityStep before clamping, e.g. 0.62 / 0.05 = 12.4, rounds to 12,
        // stored as about 0.6. Math.Round defaults to round-half-to-even, so an exact midpoint
        // such as 12.5 steps goes to 12, not 13.
        set { S.RecordingQualityLevel = RecordingQualityRange.Clamp(System.Math.Round(value / QualityStep) * QualityStep); Save(); }
    }

    public string QualityWord => L10n.Get(RecordingQualityRange.Label(Quality));

    public string QualityCaption => L10n.Get(IsConsistentQuality
        ? "The recording holds this quality however hard the picture gets, so the file size varies with the picture. Keep an eye on Disk Usage below for a long service at Archive."
        : "Every second of the recording gets the same number of bits whatever is happening in front of the camera, so the file size is predictable and the hardest moments are the ones that suffer. Choose this when the drive is tight.");

    public string RateControlFallbackNote => L10n.Get("PelvaLia asks this PC's own encoder whether it can hold a quality rather than a bitrate. If it says no — or the codec is ProRes, which has no rate control to speak of — the recording falls back to a fixed bitrate on its own.");

    // ---- Codec (codecs only — bitrate is a separate Rate Control
    //      concept now, see the section above) ---------------------------

    public RecordingCodec Codec
    {
        get => S.ProgrammeCodec;
        // A locked ProRes choice is ignored without saving or raising Changed, so the view keeps
        // showing the previous codec.
        set { if (CanChoose(value)) { S.ProgrammeCodec = value; Save(); } }
    }

    public static string CodecName(RecordingCodec c) => c switch
    {
        RecordingCodec.H264 => "H.264",
        RecordingCodec.Hevc => "HEVC",
        RecordingCodec.ProRes422 => "ProRes 422",
        RecordingCodec.ProRes422HQ => "ProRes 422 HQ",
        _ => "ProRes 4444",
    };

    /// <summary>Codec menu row label — locked ProRes codecs carry the
    /// small inline "Movie Pack" indicator like every other feature.</summary>
    public string CodecLabel(RecordingCodec c) =>
        EncodeQualityPolicy.IsProRes(c) && !MovieUnlocked ? CodecName(c) + " (" + MoviePackBadge + ")" : CodecName(c);
    /// <summary>ProRes is Movie Pack paywalled; H.264/HEVC are always free.</summary>
    public bool CanChoose(RecordingCodec c) => !EncodeQualityPolicy.IsProRes(c) || MovieUnlocked;
    public string CodecCaption => L10n.Get("The program recording's codec. ProRes is larger and edits faster; it is part of the Movie Pack. Takes effect on the next recording.");

    // ---- HDR programme (Movie Pack, Full) --------------------------------

    /// <summary>Can only be switched on with the Movie Pack; switching
    /// it off is always allowed.</summary>
    public bool Hdr
    {
        get => S.RecordHDRProgram;
        // Turning HDR on needs the Movie Pack; turning it off always goes through, so a lapsed
        // pack can still disable it.
        set { if (MovieUnlocked || !value) { S.RecordHDRProgram = value; Save(); } }
    }

    public string HdrLabel => L10n.Get("HDR program recording (HLG)");
    public string HdrCaption => L10n.Get("Writes the program file as 10-bit HEVC in HLG, for an HDR edit or HDR delivery; the codec above is ignored while this is on. Cameras are mapped up from SDR. The stream, vertical file and individual camera files stay SDR. Movie Pack. Takes effect on the next recording.");

    public static string ContainerName(RecordingContainer c) => L10n.Get(c == RecordingContainer.Mov ? "MOV (QuickTime)" : "MP4");
    public RecordingContainer Container
    {
        get => S.RecordingContainer;
        set { S.RecordingContainer = value; Save(); }
    }
    public string ContainerCaption => L10n.Get(Container == RecordingContainer.Mov
            ? "Best for Final Cut and QuickTime."
            : "Opens anywhere — web, Windows, Android — with no conversion.")
        + " " + L10n.Get("Same video and audio either way — this changes the wrapper, not the encode, so nothing is re-compressed. Applies to the program file and every individual camera recording. Takes effect on the next recording.");

    // ---- Vertical (9:16) companion file ---------------------------------

    public bool VerticalFile
    {
        get => S.RecordVerticalProgramme;
        set { S.RecordVerticalProgramme = value; Save(); }
    }
    public string VerticalCaption => L10n.Get("When a scene has a vertical (9:16) counterpart, the service is written twice — once landscape, once vertical. Scenes with no vertical counterpart are unaffected.");

    /// <summary>ProRes can only ever be a MOV (see EncodeQualityPolicy.
    /// ResolveContainer) — tell the user explicitly when their MP4
    /// choice is being overridden, rather than silently producing a
    /// file that isn't what they selected. Full only.</summary>
    public bool ShowProResMp4Note => IsFull && Container == RecordingContainer.Mp4 && EncodeQualityPolicy.IsProRes(Codec);
    /// <summary>
    /// Shown only while ShowProResMp4Note is true, i.e. at Full level with MP4 selected and a
    /// ProRes codec.
    /// </summary>
    public string ProResMp4Note => L10n.Get("ProRes can only be written to MOV, so this recording will be saved as .mov despite the setting above. Choose a non-ProRes codec to record MP4.");
    /// Timecode block (UI-EXP-AUDIT rows 39-48), Full.
    public static string TimecodeName(TimecodeRate r) => r switch
    {
        TimecodeRate.Fps23_976 => "23.976 fps",
        TimecodeRate.Fps24 => "24 fps",
        TimecodeRate.Fps25 => "25 fps",
        TimecodeRate.Fps29_97 => "29.97 fps",
        TimecodeRate.Fps30 => "30 fps",
        TimecodeRate.Fps50 => "50 fps",
        TimecodeRate.Fps59_94 => "59.94 fps",
        _ => "60 fps",
    };

    public TimecodeRate TimecodeRate
    {
        get => S.TimecodeRate;
        set { S.TimecodeRate = value; Save(); }
    }

    public int StartHour
    {
        get => S.StartTimecodeHour;
        // Out-of-range hours are clamped rather than rejected, e.g. 25 is stored as 23 and -1 as
        // 0. The getter returns the stored value unclamped.
        set { S.StartTimecodeHour = System.Math.Clamp(value, 0, 23); Save(); }
    }

    public string StartHourLabel => L10n.Get("Start Hour %lld", StartHour);
    public string TimecodeCaption => L10n.Get("Stamped on every take, cue and sync point in the recording's sidecar. Match your camera's rate so an editor's timeline lines up without conforming.");

    // ---- Recording feeds ------------------------------------------------

    /// <summary>Individual-ISO recording is a Movie Pack feature — locked
    /// without it.</summary>
    public bool RecordIndividual
    {
        get => S.RecordIndividualFeeds;
        // Same rule as Hdr: on needs the Movie Pack, off is always accepted.
        set { if (MovieUnlocked || !value) { S.RecordIndividualFeeds = value; Save(); } }
    }

    public string IndividualLabel => MovieUnlocked
        ? L10n.Get("Record Individual NDI Feeds")
        : L10n.Get("Record Individual NDI Feeds (%@)", MoviePackBadge);
    /// <summary>Shown as help when the toggle is locked.</summary>
    public string IndividualLockedHelp => L10n.Get("Requires the %@. Open Settings > Feature Packs.", MoviePackBadge);

    /// <summary>Max Feeds Recorded; the floor is 1.</summary>
    public int MaxFeeds
    {
        // Stored values of 0 or below read as 1, so the cap can never be zero and block every
        // selection.
        get => System.Math.Max(1, S.MaxISOFeeds);
        set { S.MaxISOFeeds = System.Math.Max(1, value); Save(); }
    }

    public IReadOnlyList<RecordingFeedOption> Feeds => _feeds();
    /// <summary>
    /// This counts every stored id, including ones no longer in Feeds, so it can be higher than the
    /// count CanToggle uses.
    /// </summary>
    public int SelectedCount => S.FeedsToRecord.Count;
    public bool OverCap => SelectedCount > MaxFeeds;
    public string SelectionLabel => L10n.Get("Select up to %lld feeds to record separately (%lld/%lld selected):", MaxFeeds, SelectedCount, MaxFeeds);

    public bool IsSelected(System.Guid id) => S.FeedsToRecord.Contains(id);
    /// <summary>
    /// Only ids that are still in the current Feeds list count towards the cap. For example, with
    /// MaxFeeds 2 and FeedsToRecord holding one listed camera plus one that is no longer listed,
    /// the count is 1, so another feed can still be ticked.
    /// </summary>
    public bool CanToggle(System.Guid id) => IsSelected(id)
        || S.FeedsToRecord.Count(new System.Collections.Generic.HashSet<System.Guid>(Feeds.Select(f => f.Id)).Contains) < MaxFeeds;
    public void SetSelected(System.Guid id, bool on)
    {
        // Deselecting a feed also clears its download-later mark, so a feed is never left marked
        // for download without being recorded.
        if (!on) { S.FeedsToRecord.Remove(id); S.FeedsDownloadLater.Remove(id); Save(); return; }
        // FeedsToRecord is a list, so without this guard a second Add would store the id twice.
        if (IsSelected(id)) return;
        // At the cap, stale ids for feeds that are no longer listed are dropped to make room. The
        // new id is added afterwards whether or not that freed a slot, and OverCap reports when
        // the selection ends up above MaxFeeds.
        if (S.FeedsToRecord.Count >= MaxFeeds)
        {
            var listed = new System.Collections.Generic.HashSet<System.Guid>(Feeds.Select(f => f.Id));
            S.FeedsToRecord.RemoveAll(x => !listed.Contains(x));
        }
        S.FeedsToRecord.Add(id);
        Save();
    }

    public bool IsDownloadLater(System.Guid id) => S.FeedsDownloadLater.Contains(id);

    /// <summary>Marks a feed as "Download later until recording
    /// finishes". Besides persisting, it applies the policy right away
    /// rather than waiting for the next recording-state change.</summary>
    public void SetDownloadLater(System.Guid id, bool on)
    {
        // Removing first, then adding only when on, keeps at most one entry per id however often
        // this is called.
        S.FeedsDownloadLater.Remove(id);
        if (on) S.FeedsDownloadLater.Add(id);
        // The policy is applied and the callback raised only after the settings are saved, as the
        // DownloadLaterChanged summary promises.
        Save();
        DownloadLaterPolicy.Apply(_studio, id, on);
        DownloadLaterChanged?.Invoke(id, on);
    }

    public bool AnyDownloadLater => S.FeedsDownloadLater.Count > 0;
    public string DownloadLaterNote => L10n.Get("\"Download later\" feeds will be retrieved from remote cameras after broadcast (requires PelvaLia Companion App)");

    /// <summary>Kept in the preferences store rather than the recording
    /// settings.</summary>
    public bool HoldDownloads
    {
        get => _studio.Preferences.GetBool(HoldDownloadsKey, false);
        // This lives in the preferences store, so only Changed is raised. SettingsChanged is not
        // called for it.
        set { _studio.Preferences.SetBool(HoldDownloadsKey, value); Changed?.Invoke(); }
    }
    public string HoldDownloadsLabel => L10n.Get("Wait to receive companion camera downloads until not recording");
    public string HoldDownloadsCaption => L10n.Get("On: phones keep their Download later recordings until PelvaLia stops recording, then upload them. Off: each recording uploads as soon as the phone finishes it.");

    /// <summary>
    /// This key is the persisted preference name; changing it orphans values already saved under
    /// the old key.
    /// </summary>
    public const string HoldDownloadsKey = "waitForCompanionDownloadsUntilNotRecording";

    /// <summary>Runs once, when the screen is created: drops any
    /// "download later" entry that is not a companion camera.</summary>
    private void PruneDownloadLater()
    {
        // Any stored id that is not a listed companion feed is dropped, including ids of cameras
        // that are no longer listed at all.
        var companion = new HashSet<System.Guid>(Feeds.Where(f => f.IsCompanion).Select(f => f.Id));
        // Calls SettingsChanged directly instead of Save, so Changed is not raised from the
        // constructor. Settings are marked changed only when something was actually removed.
        if (S.FeedsDownloadLater.RemoveAll(x => !companion.Contains(x)) > 0) _studio.SettingsChanged();
    }

    // ---- Audio Output: Separate Audio -----------------------------------

    public bool SeparateAudio
    {
        get => S.SeparateAudioEnabled;
        set { S.SeparateAudioEnabled = value; Save(); }
    }

    public static string AudioFormatName(SeparateAudioFormat f) => f switch
    {
        SeparateAudioFormat.AppleLossless => "ALAC",
        SeparateAudioFormat.Wav => "WAV",
        _ => "AAC",
    };

    /// <summary>UI-EXP-AUDIT row 26: each option carries its own
    /// subtitle (ALAC — Lossless, smaller than WAV;
    /// WAV — Uncompressed, largest files; AAC — Compressed, smallest
    /// files (default)).</summary>
    public static string AudioFormatSubtitle(SeparateAudioFormat f) => L10n.Get(f switch
    {
        SeparateAudioFormat.AppleLossless => "Lossless, smaller than WAV",
        SeparateAudioFormat.Wav => "Uncompressed, largest files",
        _ => "Compressed, smallest files (default)",
    });

    public SeparateAudioFormat AudioFormat
    {
        // A stored Mp3 reads as Aac, but the stored value stays Mp3 until the setter is used.
        get => S.SeparateAudioFormat == SeparateAudioFormat.Mp3 ? SeparateAudioFormat.Aac : S.SeparateAudioFormat;
        set { S.SeparateAudioFormat = value; Save(); }
    }

    // ---- MP3 note (SC-8.4) ------------------------------------------------
    /// <summary>SC-8.4: a static note under the MP3 row —
    /// always shown, regardless of the currently-selected format.</summary>
    public string Mp3Note => L10n.Get("MP3 is not offered. AAC provides a similarly small, widely compatible audio file.");
    public bool AudioWithEffects
    {
        get => S.SeparateAudioIncludeEffects;
        set { S.SeparateAudioIncludeEffects = value; Save(); }
    }

    public string AudioSourceName(bool withEffects) => L10n.Get(withEffects ? "With effects (processed)" : "Without effects (raw input)");
    public string AudioSourceCaption => L10n.Get(AudioWithEffects
        ? "Includes low cut, noise gate, compressor, and de-esser"
        : "Clean capture from the microphone, no processing applied");

    // ---- Services: Max Disk Usage ---------------------------------------

    /// <summary>Clamped to <see cref="DiskMin"/>..<see cref="DiskMax"/>
    /// both when read and when written.</summary>
    public int MaxDisk
    {
        // Clamped on read as well as on write, so an out-of-range stored value such as 30 reads as
        // 50.
        get => System.Math.Clamp(S.MaxDiskUsagePercent, DiskMin, DiskMax);
        set { S.MaxDiskUsagePercent = System.Math.Clamp(value, DiskMin, DiskMax); Save(); }
    }

    public string MaxDiskReadout => L10n.Get("%lld%", MaxDisk);
    public string DiskCaption => L10n.Get("Recording will stop when disk usage exceeds this threshold");

    /// <summary>Early-warning threshold for disk usage (SC-8.2): the
    /// percentage point at which the existing disk-usage readout turns
    /// amber, this many points below the hard "recording will stop" limit.</summary>
    public int WarnAtPercent => System.Math.Max(0, MaxDisk - S.RecordingDiskWarningMarginPoints);

    /// <summary>True from the warning threshold up to, but not including,
    /// the hard limit.</summary>
    public bool ShouldWarnDisk(int usagePercent) => usagePercent >= WarnAtPercent && usagePercent < MaxDisk;

    // ---- Streaming: Camera Stills --------------------------------------

    public string StillsDirectory => S.StillsDirectory;
    /// <summary>
    /// A null, empty or whitespace path means the default location, the same test HasStills uses.
    /// </summary>
    public string StillsPathText => string.IsNullOrWhiteSpace(StillsDirectory) ? L10n.Get("Using default location (Application Support)") : StillsDirectory;
    public bool HasStills => !string.IsNullOrWhiteSpace(StillsDirectory);
    public string StillsCaption => L10n.Get("Stills captured from companion cameras are saved here");

    /// <summary>Reset writes an empty path — "use the default location".</summary>
    public void SetStills(string path) { S.StillsDirectory = path ?? ""; S.StillsDirectoryBookmark = null; Save(); }

    // ---- options ---------------------------------------------------------

    public static readonly System.Collections.Generic.IReadOnlyList<ProgramRecordingResolution> Resolutions =
        [ProgramRecordingResolution.Hd1080, ProgramRecordingResolution.Uhd2160];
    public static readonly System.Collections.Generic.IReadOnlyList<RecordingRateControl> RateControls =
        [RecordingRateControl.ConsistentQuality, RecordingRateControl.FixedBitrate];
    /// <summary>Codecs only — H.264, HEVC, then ProRes
    /// (no bitrate/pixel-format/HDR rows).</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<RecordingCodec> Codecs =
        [RecordingCodec.H264, RecordingCodec.Hevc, RecordingCodec.ProRes422,
         RecordingCodec.ProRes422HQ, RecordingCodec.ProRes4444];
    public static readonly System.Collections.Generic.IReadOnlyList<RecordingContainer> Containers =
        [RecordingContainer.Mov, RecordingContainer.Mp4];
    /// <summary>
    /// Order follows the enum declaration, and new enum members appear here automatically.
    /// TimecodeName shows "60 fps" for any member it does not list.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<TimecodeRate> TimecodeRates = System.Enum.GetValues<TimecodeRate>();
    /// <summary>
    /// Mp3 is left out on purpose; Mp3Note explains it in the UI, and AudioFormat reads a stored
    /// Mp3 as Aac.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<SeparateAudioFormat> AudioFormats =
        [SeparateAudioFormat.Aac, SeparateAudioFormat.AppleLossless, SeparateAudioFormat.Wav];
}
