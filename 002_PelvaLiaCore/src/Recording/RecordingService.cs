/*
 * RecordingService runs one recording session at a time through a small state machine. Prepare
 * opens every writer and leaves the state in Preparing, Commit fixes the timeline epoch and starts
 * the timers, Pause and Resume adjust the accumulated pause, and Stop finishes every file. The
 * frame and audio ingress methods take _gate only to check state and compute timestamps, then
 * write outside the lock. Video is stamped by NextPts on a 90 kHz clock, and audio is stamped by
 * running sample counts, with silence inserted over gaps. Timers poll writer health and disk
 * usage: a faulty program writer stops the session, while a failed optional writer is only
 * detached.
 */
using PelvaLia.Core.Platform;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.Recording;

/// <summary>
/// Orchestrates a recording session: a session folder, a program file, configurable
/// extra renditions (vertical 9:16, clean UI-free), optional separate audio, optional
/// per-feed isolated video and per-source audio files.
/// </summary>
public sealed partial class RecordingService
{
    /// <summary>
    /// Ticks per second for video timestamps. A frame 1.5 s after the epoch gets 135,000.
    /// </summary>
    public const int Timescale = 90_000;
    private const int AacBitrate = 192_000;
    private const int SeparateAacBitrate = 256_000;

    private readonly IRecordingWriterFactory _factory;
    private readonly IDiskInfo _disk;
    private readonly IClock _clock;
    private readonly ITimerFactory _timers;
    private readonly ILog _log;
    private readonly RecordingMarkerService _markers;
    private readonly RecordingRecovery? _recovery;
    private readonly RecordingTimings _timings;

    /// <summary>
    /// Guards the state, the writer handles and the timing fields. StateChanged and Alert are
    /// raised after the lock is released.
    /// </summary>
    private readonly object _gate = new();
    private RecordingSessionConfig? _config;
    private ProgrammeClock? _programme;
    /// <summary>
    /// Monotonic seconds at Commit. Every timeline is measured from this point.
    /// </summary>
    private double _epoch;
    private DateTime _local;
    /// <summary>
    /// _pausedAccum is the total of completed pauses. _pausedAt is non-null only while paused.
    /// </summary>
    private double _pausedAccum;
    private double? _pausedAt;
    /// <summary>
    /// These are the last timestamps issued per rendition, so that each one stays strictly
    /// increasing on its own. Commit resets them to -1.
    /// </summary>
    private long _lastPts, _lastVerticalPts, _lastCleanPts;
    /// <summary>
    /// The number of sample frames already sent to the program audio. The next buffer is stamped
    /// from this count, not from the clock.
    /// </summary>
    private long _programSamples;
    private long _separateSamples;
    private readonly Dictionary<string, IsoFeed> _iso = [];           // key: source id
    private readonly Dictionary<string, SourceAudioFile> _sourceAudio = [];
    private readonly RecordingAudioGap.Tracker _programGap = new();
    private readonly RecordingAudioGap.Tracker _separateGap = new();
    private IsoAudioSession? _isoSession;
    private long _droppedVideo;
    private long _soundHoldSamplesApplied;
    private TimeSpan _soundHold;
    private PreparedSession? _prepared;
    private IRecordingFileWriter? _program, _vertical, _clean, _separate;
    private IAppTimer? _healthTimer, _diskTimer, _readoutTimer;

    /// <summary>
    /// Missing collaborators fall back to the system clock, the system timers and a null log.
    /// Recovery stays null when it is not supplied, and CreateWriter then arms nothing.
    /// </summary>
    public RecordingService(IRecordingWriterFactory factory, IDiskInfo disk,
        IClock? clock = null, ITimerFactory? timers = null, ILog? log = null,
        RecordingMarkerService? markers = null, RecordingRecovery? recovery = null,
        RecordingTimings? timings = null)
    {
        _factory = factory;
        _disk = disk;
        _clock = clock ?? SystemClock.Instance;
        _timers = timers ?? SystemTimerFactory.Instance;
        _log = log ?? NullLog.Instance;
        _markers = markers ?? new RecordingMarkerService(_clock, _log);
        _recovery = recovery;
        _timings = timings ?? new RecordingTimings();
    }

    public RecordingState State { get; private set; } = RecordingState.Idle;
    public string? ErrorMessage { get; private set; }
    public string? ProgramPath { get; private set; }
    public string? SessionFolder { get; private set; }
    public RecordingMarkerService Markers => _markers;
    public DateTime StartTime { get; private set; }

    /// <summary>
    /// Counts program frames that the encoder refused. Commit resets it.
    /// </summary>
    public long DroppedVideoFrames => Interlocked.Read(ref _droppedVideo);
    /// <summary>
    /// Explains a refused <c>RecordIndividualFeeds</c> request, or null if ISO feeds were
    /// started or not requested. Exposed so the caller can surface the reason.
    /// </summary>
    public string? IsoRefusalReason { get; private set; }
    /// <summary>
    /// Non-null when the requested codec was downgraded because it is not available on
    /// this machine. The caller should surface this to the user so the file type they
    /// get is never a surprise.
    /// </summary>
    public string? CodecFallbackMessage { get; private set; }
    public bool IsRecording => State is RecordingState.Recording or RecordingState.Paused;
    public bool NeedsFinalizeOnQuit => IsRecording;

    public event Action<RecordingState>? StateChanged;
    public event Action<RecordingAlert>? Alert;
    public event Action? ReadoutTick;

    /// <summary>
    /// Extra delay applied to the program audio timeline of the video files.
    /// </summary>
    public TimeSpan SoundHold
    {
        get => _soundHold;
        set
        {
            lock (_gate)
            {
                // Never shrink it mid-recording: a shorter window moves the boundary
                // behind audio already on the file, and the rejoin would hold it back.
                if (IsRecording && value < _soundHold) return;
                // Negative values clamp to zero. While recording, a hold of 200 ms can grow to 300
                // ms, but a request for 100 ms is ignored.
                _soundHold = value < TimeSpan.Zero ? TimeSpan.Zero : value;
            }
        }
    }

    /// <summary>Per-feed standalone-file state, keyed by source id.</summary>
    public IReadOnlyDictionary<string, IsoFeedState> IsoStates
    {
        // Returns a copy, so the caller can enumerate it without holding the lock.
        get { lock (_gate) return _iso.ToDictionary(kv => kv.Key, kv => kv.Value.State); }
    }

    public TimeSpan Duration
    {
        get
        {
            lock (_gate)
            {
                if (!IsRecording) return TimeSpan.Zero;
                // While paused, the reading freezes at the moment of the pause. For example, with
                // epoch 100, now 160 and 10 s of past pauses, the result is 50 s.
                var at = _pausedAt ?? _clock.Monotonic.TotalSeconds;
                return TimeSpan.FromSeconds(Math.Max(0, at - _epoch - _pausedAccum));
            }
        }
    }

    public void StartRecording(RecordingSessionConfig config, bool skipDiskCheck = false)
    {
        // Commits immediately, with no delay between building the writers and starting.
        Prepare(config, skipDiskCheck);
        Commit();
    }

    /// <summary>
    /// Builds every writer and leaves them asleep. The caller decides whether the
    /// advertised delay elapsed before calling <see cref="Commit"/>.
    /// </summary>
    public void Prepare(RecordingSessionConfig config, bool skipDiskCheck = false)
    {
        lock (_gate)
        {
            // These states mean an earlier run faulted: stuck in Preparing, in Error, or Recording
            // without a program writer. Any leftover writers are finished with no wait before the
            // reset.
            if (State is RecordingState.Preparing or RecordingState.Error
                || (State == RecordingState.Recording && _program == null))
            {
                foreach (var w in new[] { _program, _vertical, _clean, _separate })
                    FinishOne(w, TimeSpan.Zero, required: false);
                ResetToIdle();                            // previous run ended on a fault
            }
            // Recording and Paused both refuse a second session here.
            if (State != RecordingState.Idle) throw new RecordingException("Recording is already in progress");
            State = RecordingState.Preparing;
            _prepared = null;
        }
        // Raised outside the lock so that handlers can call back into the service.
        StateChanged?.Invoke(RecordingState.Preparing);
        try
        {
        // Runs outside the lock. A disk failure throws RecordingException, which the catch below
        // turns into Error.
        if (!skipDiskCheck) CheckDiskForStart(config);
        _recovery?.Sweep(config.OutputDirectory);      // leftovers from an earlier crash
        var local = _clock.UtcNow.ToLocalTime();
        var folder = Path.Combine(config.OutputDirectory, RecordingNaming.SessionFolder(local));
        try { Directory.CreateDirectory(folder); }
        catch (Exception e) { throw new RecordingException($"Failed to create recording folder: {e.Message}"); }

        var (w, h) = EncodeQualityPolicy.Dimensions(config.Resolution);
        // What the codec setting asks for, and the best this machine can actually do.
        var (codec, fallback) = EncodeQualityPolicy.ResolveAvailability(
            EncodeQualityPolicy.EffectiveCodec(config.Codec, config.Hdr, w),
            c => _factory.IsCodecAvailable(c, w, h));
        // The container follows the resolved codec rather than the requested one, so a fallback
        // also changes the file extension.
        var container = EncodeQualityPolicy.ResolveContainer(config.Container, codec);
        var ext = EncodeQualityPolicy.FileExtension(container);
        var programPath = Path.Combine(folder, RecordingNaming.Program(local, ext));

        // Per-feed files.
        var iso = new Dictionary<string, IsoFeed>();
        string? isoRefusal = null;
        if (config.RecordIndividualFeeds && config.FeedsToRecord.Count > 0)
        {
            // A non-null reason means no feed gets a file, but the session still starts. The
            // reason is published through IsoRefusalReason.
            isoRefusal = IsoFeedCapacity.RefusalReason(
                config.FeedsToRecord.Count, config.MaxIsoFeeds, config.LogicalProcessors, codec);
            if (isoRefusal == null)
                foreach (var feedId in config.FeedsToRecord)
                {
                    // A feed without a configured name uses its id as the display name and in its
                    // file name.
                    var name = config.FeedNames.TryGetValue(feedId, out var n) ? n : feedId;
                    iso[feedId] = new IsoFeed(feedId, name, Path.Combine(folder, RecordingNaming.IsoFile(name, ext)))
                    {
                        // A feed recorded on the phone is marked up front and gets no file here.
                        State = config.DownloadLaterFeeds.Contains(feedId) ? IsoFeedState.OnPhone : IsoFeedState.Idle
                    };
                }
        }

        // The only required writer. If it cannot be created, a RecordingException is thrown here,
        // and the outer catch moves the session to Error.
        var program = CreateWriter(new WriterSpec(
            WriterRole.Program, programPath, codec, container, w, h, config.FrameRate,
            PlanFor(config, codec, w, h, config.Hdr), config.Hdr,
            new AudioFileSpec(SeparateAudioFormat.Aac, AacBitrate, 48_000, 2),
            _timings.FragmentSeconds), required: true);

        // Renditions and the clean file are independent — one dying, or being refused by
        // the hardware, must not silently discard the others. Only the program is required.
        IRecordingFileWriter? vertical = null, clean = null;
        if (config.RecordVertical)
            vertical = CreateWriter(new WriterSpec(
                WriterRole.Vertical, Path.Combine(folder, RecordingNaming.Vertical(local, ext)),
                codec, container, 1080, 1920, config.FrameRate,
                PlanFor(config, codec, 1080, 1920, false), false,
                new AudioFileSpec(SeparateAudioFormat.Aac, AacBitrate, 48_000, 2),
                _timings.FragmentSeconds), required: false);
        if (config.RecordClean)
            clean = CreateWriter(new WriterSpec(
                WriterRole.Clean, Path.Combine(folder, RecordingNaming.Clean(local, ext)),
                codec, container, 1920, 1080, config.FrameRate,
                PlanFor(config, codec, 1920, 1080, false), false,
                new AudioFileSpec(SeparateAudioFormat.Aac, AacBitrate, 48_000, 2),
                _timings.FragmentSeconds), required: false);

        IRecordingFileWriter? separate = null;
        if (config.SeparateAudio)
            separate = CreateWriter(new WriterSpec(
                WriterRole.SeparateAudio, Path.Combine(folder,
                    RecordingNaming.SeparateAudio(local, config.SeparateAudioFormat,
                        config.SeparateAudioWithEffects)),
                codec, container, 0, 0, config.FrameRate, null, false,
                new AudioFileSpec(config.SeparateAudioFormat,
                    config.SeparateAudioFormat == SeparateAudioFormat.Aac ? SeparateAacBitrate : 0,
                    48_000, 2),
                _timings.FragmentSeconds), required: false);

        lock (_gate)
        {
            // Stores the config with the codec that was actually resolved, so later readers see
            // what is being written.
            _config = config with { Codec = codec };
            _program = program; _vertical = vertical; _clean = clean; _separate = separate;
            // The new feeds and sources replace any left from the last session in one step under
            // the lock.
            _iso.Clear();
            foreach (var kv in iso) _iso[kv.Key] = kv.Value;
            _sourceAudio.Clear();
            foreach (var src in config.SeparateAudioSources)
                _sourceAudio[src.Key] = new SourceAudioFile(src.Key, src.Value);
            IsoRefusalReason = isoRefusal;
            CodecFallbackMessage = fallback;
            // Commit refuses to run until this is set, so a Prepare that failed partway cannot be
            // committed.
            _prepared = new PreparedSession(folder, programPath, local);
            SessionFolder = folder;
            ProgramPath = programPath;
        }
        }
        catch (Exception e)
        {
            // Close whatever was opened and leave the session in Error, which the next
            // Prepare resets.
            Fail(e.Message);
            // RecordingExceptions keep their own message and disk flag. Anything else is wrapped.
            if (e is RecordingException) throw;
            throw new RecordingException(e.Message);
        }
    }

    /// <summary>
    /// The default bitrate is derived from the rendition's own size, so the vertical and clean
    /// files are sized independently of the program.
    /// </summary>
    private EncodePlan PlanFor(RecordingSessionConfig c, RecordingCodec codec, int w, int h, bool hdr)
        => EncodeQualityPolicy.Plan(
            c.RateControl, c.QualityLevel,
            EncodeQualityPolicy.DefaultAverageBitrate(w, h), c.FrameRate,
            codec, w, h, hdr, cap: null);

    /// <summary>
    /// Optional failures are logged and return null, which the rest of the service treats as that
    /// file not being recorded.
    /// </summary>
    private IRecordingFileWriter? CreateWriter(WriterSpec spec, bool required)
    {
        try
        {
            var writer = _factory.Create(spec);
            // Arms crash recovery for this path. FinishOne disarms it after a clean finish.
            if (_recovery != null) RecordingRecovery.Arm(spec.Path);
            return writer;
        }
        catch (Exception e)
        {
            if (required) throw new RecordingException("Could not start recording: " + e.Message);
            _log.Error("Recording", $"{spec.Role} writer could not start: {e.Message}");
            return null;
        }
    }

    private void CheckDiskForStart(RecordingSessionConfig config)
    {
        // External destinations skip the usage check entirely.
        if (_disk.IsExternal(config.OutputDirectory)) return;
        // This is the same check that PollDisk repeats while recording.
        var di = _disk.Query(config.OutputDirectory);
        var pct = DiskSpacePolicy.UsagePercent(di);
        if (pct >= config.MaxDiskUsagePercent)
        {
            // A second number next to the percentage: how much has to be freed.
            throw new RecordingException(
                DiskSpacePolicy.StartFailureMessage(pct, config.MaxDiskUsagePercent,
                    DiskSpacePolicy.BytesToFree(di, config.MaxDiskUsagePercent)),
                isDiskSpace: true);
        }
    }

    /// <summary>
    /// Undoes a <see cref="Prepare"/> whose delayed start was cancelled. Finishes what
    /// Prepare opened.
    /// </summary>
    public void CancelPrepared()
    {
        lock (_gate)
        {
            // Does nothing unless Prepare has finished and Commit has not run yet.
            if (State != RecordingState.Preparing) return;
            foreach (var w in new[] { _program, _vertical, _clean, _separate })
                w?.Finish(TimeSpan.Zero);
            ResetToIdle();
        }
        StateChanged?.Invoke(RecordingState.Idle);
    }

    public void Commit()
    {
        lock (_gate)
        {
            // Commit requires a successful Prepare. Calling it twice, or after CancelPrepared,
            // throws.
            if (State != RecordingState.Preparing || _prepared == null || _config == null)
                throw new RecordingException("Recording was not prepared");
            _local = _prepared.Local;
            StartTime = _clock.UtcNow;
            // Every PTS, duration and audio gap check is measured from this monotonic reading.
            _epoch = _clock.Monotonic.TotalSeconds;
            _programme = new ProgrammeClock(_epoch, _config.TimecodeRate,
                ProgrammeClock.StartForHour(_config.StartTimecodeHour, _config.TimecodeRate));
            _pausedAccum = 0; _pausedAt = null;
            // Set to -1 so the first frame of each rendition can get PTS 0.
            _lastPts = _lastVerticalPts = _lastCleanPts = -1;
            _programSamples = _separateSamples = 0;
            _droppedVideo = 0;
            _programGap.Reset();
            _separateGap.Reset();
            _isoSession = new IsoAudioSession(_epoch, _local, _programme.Value.StartTimecode,
                Path.GetFileNameWithoutExtension(_prepared.ProgramPath));
            _diskWarned = false;
            // Feeds recorded on the phone are still listed for the marker service, flagged as
            // such.
            var sidecars = _iso.Values.Select(f => new SidecarSource(
                f.Id, f.Name, Path.GetFileName(f.Path), f.State == IsoFeedState.OnPhone)).ToList();
            State = RecordingState.Recording;
            _markers.Begin(_prepared.ProgramPath, _programme.Value, sidecars.Count > 0 ? sidecars : null);
            _healthTimer = _timers.Create(PollHealth);
            // The health timer repeats. The disk timer is given only a due time, and PollDisk
            // restarts it through RescheduleDisk.
            _healthTimer.Start(_timings.WriterHealth, _timings.WriterHealth);
            _diskTimer = _timers.Create(PollDisk);
            _diskTimer.Start(_timings.WriterHealth);
            _readoutTimer = _timers.Create(() => ReadoutTick?.Invoke());
            _readoutTimer.Start(_timings.ReadoutInterval, _timings.ReadoutInterval);
            // A negative byte count tells PollDisk that no previous sample exists, so its first
            // rate is 0.
            _lastDiskCheck = _epoch;
            _lastDiskBytes = -1;
        }
        StateChanged?.Invoke(RecordingState.Recording);
    }

    public void Pause()
    {
        lock (_gate)
        {
            // Only Recording can be paused. A repeated call does nothing.
            if (State != RecordingState.Recording) return;
            _pausedAt = _clock.Monotonic.TotalSeconds;
            State = RecordingState.Paused;
        }
        StateChanged?.Invoke(RecordingState.Paused);
    }

    public void Resume()
    {
        lock (_gate)
        {
            if (State != RecordingState.Paused) return;
            // Adds the time spent paused. Paused at 200 s and resumed at 212 s adds 12 s, which
            // later timestamps subtract.
            _pausedAccum += Math.Max(0, _clock.Monotonic.TotalSeconds - (_pausedAt ?? _clock.Monotonic.TotalSeconds));
            _pausedAt = null;
            State = RecordingState.Recording;
        }
        StateChanged?.Invoke(RecordingState.Recording);
    }

    // ----- PTS (all timelines) -----------------------------------------------------

    public static long NextPts(double hostTime, double epoch, double pausedSeconds, ref long last)
    {
        // Time before the epoch clamps to 0. For example, hostTime 105.5, epoch 100 and 2 s paused
        // gives 3.5 s, or 315,000. A second frame at the same instant gets 315,001.
        long pts = (long)(Math.Max(0, hostTime - epoch - pausedSeconds) * Timescale);
        if (pts <= last) pts = last + 1;                // strictly increasing
        last = pts;
        return pts;
    }

    // ----- frame ingress -----------------------------------------------------------

    /// <summary>
    /// Returns false when the program encoder could not take the frame (a dropped frame
    /// the UI should surface as a health warning).
    /// </summary>
    public bool SubmitProgramFrame(IVideoFrameHandle frame, double hostTime)
    {
        IRecordingFileWriter? w;
        long pts;
        lock (_gate)
        {
            // Frames are taken only while Recording, so frames that arrive while paused are
            // dropped and no timestamp is used up.
            if (State != RecordingState.Recording || (w = _program) == null) return false;
            pts = NextPts(hostTime, _epoch, _pausedAccum, ref _lastPts);
        }
        // The append runs outside the lock so that a slow encoder cannot block other callers.
        if (!w.AppendVideo(frame, pts))
        {
            var dropped = Interlocked.Increment(ref _droppedVideo);
            // Logs on the first drop and then on every 100th, to limit log volume.
            if (dropped == 1 || dropped % 100 == 0)
                _log.Warn("Recording", $"Dropped {dropped} video frame(s): encoder not ready");
            return false;
        }
        return true;
    }

    public void SubmitVerticalFrame(IVideoFrameHandle frame, double hostTime)
    {
        IRecordingFileWriter? w;
        long pts;
        lock (_gate)
        {
            if (State != RecordingState.Recording || (w = _vertical) == null) return;
            pts = NextPts(hostTime, _epoch, _pausedAccum, ref _lastVerticalPts);
        }
        w.AppendVideo(frame, pts);
    }

    public void SubmitCleanFrame(IVideoFrameHandle frame, double hostTime)
    {
        IRecordingFileWriter? w;
        long pts;
        lock (_gate)
        {
            if (State != RecordingState.Recording || (w = _clean) == null) return;
            pts = NextPts(hostTime, _epoch, _pausedAccum, ref _lastCleanPts);
        }
        w.AppendVideo(frame, pts);
    }

    public void SubmitIsoFrame(string sourceId, IVideoFrameHandle frame, double hostTime)
    {
        IsoFeed? f;
        RecordingSessionConfig cfg;
        lock (_gate)
        {
            // Frames for unknown feeds, feeds on the phone and failed feeds are ignored.
            if (State != RecordingState.Recording || !_iso.TryGetValue(sourceId, out f)
                || f.State == IsoFeedState.OnPhone || f.Failed) return;
            cfg = _config!;
        }
        f.Submit(this, frame, hostTime, cfg);
    }

    // ----- audio ingress -----------------------------------------------------------

    public void SubmitProgramAudio(AudioBuffer buffer)
    {
        IRecordingFileWriter[] video;
        List<IsoFeed> iso;
        // Each write is stamped at the samples it actually carries, so the silence can be
        // interleaved first and the audio strictly after it. The detector receives the
        // timeline without the pause.
        List<(AudioBuffer buffer, long sampleTime, long sourceTime)> tracks;
        bool effects;
        lock (_gate)
        {
            if (State != RecordingState.Recording || _config == null) return;
            effects = _separate != null && _config.SeparateAudioWithEffects;
            // Applied per buffer, so a changed offset takes effect on the next buffer.
            var trim = (long)(_config.AudioSyncOffsetMs / 1000.0 * buffer.SampleRate);
            var hold = (long)(_soundHold.TotalSeconds * buffer.SampleRate);
            // Returns silence buffers covering any stretch with no audio, measured on the
            // pause-free timeline.
            var silence = _programGap.SilenceBefore(buffer, TimelineNow());
            if (silence.Count > 0) LogGap(silence, "program");
            tracks = new List<(AudioBuffer, long, long)>(silence.Count + 1);
            foreach (var part in silence.Append(buffer))
            {
                // Video files are stamped with trim and hold added, while ISO feeds get trim only.
                // For example, with 48,000 samples done, trim 1,920 and hold 9,600, the result is
                // 59,520 versus 49,920. Negative values clamp to 0.
                tracks.Add((part, Math.Max(0, _programSamples + trim + hold),
                    Math.Max(0, _programSamples + trim)));
                // The count advances by every part, silence included, so the next buffer continues
                // right after it.
                _programSamples += part.FrameCount;
            }
            // Null renditions stay in the array and are skipped by the null-conditional call
            // below.
            video = new[] { _program, _vertical, _clean };
            iso = _iso.Values.Where(f => f.Writer != null && !f.Failed).ToList();
        }
        foreach (var (part, time, sourceTime) in tracks)
        {
            foreach (var w in video) w?.AppendAudio(part, time);
            foreach (var f in iso) f.Writer!.AppendAudio(part, sourceTime);
        }
        // With effects on, the separate file receives this program mix as well.
        if (effects) SubmitSeparateAudio(buffer);
    }

    /// <summary>
    /// Monotonic time with pauses removed, so a pause is not mistaken for an audio gap.
    /// </summary>
    private double TimelineNow() => _clock.Monotonic.TotalSeconds - _pausedAccum;

    private void LogGap(IReadOnlyList<AudioBuffer> silence, string track)
    {
        // The missed time is the total silent frames over the sample rate. For example, 24,000
        // frames at 48,000 Hz is 0.50 s.
        var missed = silence.Sum(b => b.FrameCount) / (double)silence[0].SampleRate;
        _log.Error("Recording",
            $"Recording: audio stopped for {missed:0.00} s; wrote silence on the {track} track so the sound stays in sync with the picture");
    }

    public void SubmitSeparateAudio(AudioBuffer buffer)
    {
        IRecordingFileWriter? w;
        List<(AudioBuffer buffer, long sampleTime)> tracks;
        lock (_gate)
        {
            if (State != RecordingState.Recording || (w = _separate) == null) return;
            var silence = _separateGap.SilenceBefore(buffer, TimelineNow());
            if (silence.Count > 0) LogGap(silence, "separate audio");
            tracks = new List<(AudioBuffer, long)>(silence.Count + 1);
            foreach (var part in silence.Append(buffer))
            {
                // Stamped by the separate file's own sample count, which is independent of the
                // program count and has no trim or hold.
                tracks.Add((part, _separateSamples));
                _separateSamples += part.FrameCount;
            }
        }
        foreach (var (part, time) in tracks) w.AppendAudio(part, time);
    }

    /// <summary>
    /// Feeds one source's own audio to its sidecar. "main" is the program feed itself:
    /// when separate audio is wanted without effects, the same buffers go both to that
    /// file and to the source's own file.
    /// </summary>
    public void SubmitSourceAudio(string sourceKey, AudioBuffer buffer)
    {
        // Runs before the sidecar checks, so main audio reaches the separate file even when no
        // sidecar exists for main.
        if (sourceKey == "main" && WantsRawSeparate())
            SubmitSeparateAudio(buffer);
        SourceAudioFile? src;
        IsoAudioSession? iso;
        string? folder;
        DateTime local;
        double time;
        lock (_gate)
        {
            if (State != RecordingState.Recording || !_sourceAudio.TryGetValue(sourceKey, out src)
                || src.Closed || _isoSession == null) return;
            iso = _isoSession;
            folder = SessionFolder;
            local = _local;
            time = TimelineNow();
            // Opened lazily with the first buffer's channel count. If opening fails, the source is
            // closed for the rest of the session.
            if (src.Recorder == null)
            {
                src.Recorder = IsoAudioRecorder.Open(
                    Path.Combine(folder, RecordingNaming.SourceAudio(local, src.Name)),
                    buffer.Channels, iso, src.Name, log: _log);
                if (src.Recorder == null) { src.Closed = true; return; }
            }
        }
        // The write happens outside the lock, stamped with the pause-free time read under it.
        src.Recorder.Write(buffer, time);
    }

    /// <summary>
    /// Whether audio from this source would be used — lets the caller skip mixing channels
    /// for sources nobody asked for.
    /// </summary>
    public bool WantsSourceAudio(string sourceKey)
    {
        lock (_gate)
            return State == RecordingState.Recording
                && (_sourceAudio.ContainsKey(sourceKey)
                    || (sourceKey == "main" && RawSeparateLocked()));
    }

    /// <summary>
    /// Whether the main feed's audio goes straight to the separate audio file with no
    /// effects. Locks.
    /// </summary>
    private bool WantsRawSeparate()
    {
        lock (_gate) return RawSeparateLocked();
    }

    /// <summary>
    /// Callers must hold _gate or accept a racy answer. WantsRawSeparate takes the lock itself.
    /// </summary>
    private bool RawSeparateLocked() =>
        _separate != null && _config is { SeparateAudioWithEffects: false };

    // ----- health -------------------------------------------------------------------

    public void PollHealth()
    {
        string? failure = null;
        lock (_gate)
        {
            if (!IsRecording) return;
            var p = _program;
            // Any status other than Healthy counts as a failure and leads to a Stop, not only a
            // Failed status.
            if (p is { Status: not WriterStatus.Healthy }) failure = p.Error ?? "the writer stopped";
            if (_separate is { Status: WriterStatus.Failed })
            {
                // Failed optional writers are detached, so ingress methods skip them from then on.
                _separate = null;
                _log.Warn("Recording", "Separate audio writer dropped");
            }
            if (_vertical is { Status: WriterStatus.Failed }) _vertical = null;
            if (_clean is { Status: WriterStatus.Failed }) _clean = null;
            foreach (var f in _iso.Values) f.Refresh();
        }
        if (failure != null)
        {
            Alert?.Invoke(new RecordingAlert("Recording interrupted: " + failure +
                ". Stopping to save what's recorded so far.", isDiskSpace: false, isWarning: false));
            // Stop takes the lock itself, so it is called after this lock is released.
            Stop();
        }
    }

    /// <summary>
    /// Ensures only one warning is given until usage falls back below the margin.
    /// </summary>
    private bool _diskWarned;
    private double _lastDiskBytes, _lastDiskCheck;

    /// <summary>
    /// The disk never fills silently: the next check is scheduled from the fill rate, a
    /// warning comes inside the margin, and an automatic stop — with the file finished
    /// properly — at the user's configured limit.
    /// </summary>
    public void PollDisk()
    {
        RecordingSessionConfig cfg;
        string? folder;
        lock (_gate)
        {
            if (!IsRecording) return;
            cfg = _config!;
            folder = SessionFolder;
        }
        // Leaves without rescheduling when the session has no folder.
        if (cfg == null || folder == null) return;
        if (_disk.IsExternal(folder))
        {
            // External destinations are excluded from full-drive protection.
            RescheduleDisk(0, 0);
            return;
        }
        var di = _disk.Query(folder);
        var pct = DiskSpacePolicy.UsagePercent(di);
        var now = _clock.Monotonic.TotalSeconds;
        double rate;
        lock (_gate)
        {
            var used = di.TotalBytes - di.AvailableBytes;
            // The first sample, or time that did not move forward, gives 0. For example, 60 MB
            // more used over 10 s gives 6 MB/s, and shrinking usage gives 0.
            rate = _lastDiskBytes < 0 || now <= _lastDiskCheck
                ? 0 : Math.Max(0, (used - _lastDiskBytes) / (now - _lastDiskCheck));
            _lastDiskBytes = used;
            _lastDiskCheck = now;
        }
        if (pct >= cfg.MaxDiskUsagePercent)
        {
            Alert?.Invoke(new RecordingAlert(
                DiskSpacePolicy.StoppedMessage(pct, cfg.MaxDiskUsagePercent,
                    DiskSpacePolicy.BytesToFree(di, cfg.MaxDiskUsagePercent)),
                isDiskSpace: true, isWarning: false));
            Stop();
            return;
        }
        // With a 90% limit and a margin of 5, warnings start at 85%.
        if (pct >= cfg.MaxDiskUsagePercent - _timings.DiskWarningMarginPoints)
        {
            if (!_diskWarned)
            {
                _diskWarned = true;
                Alert?.Invoke(new RecordingAlert(
                    $"Disk usage is at {pct}% (limit {cfg.MaxDiskUsagePercent}%).",
                    isDiskSpace: true, isWarning: true));
            }
        }
        else _diskWarned = false;

        // Bytes left before the limit. For example, a 1,000 GB disk at a 90% limit with 850 GB
        // used leaves 50 GB.
        var bytesUntilLimit = (long)(di.TotalBytes * (cfg.MaxDiskUsagePercent / 100.0))
            - (di.TotalBytes - di.AvailableBytes);
        RescheduleDisk(bytesUntilLimit, rate);
    }

    private void RescheduleDisk(long bytesUntilLimit, double rate)
    {
        lock (_gate)
        {
            // Stop sets the timer to null, so a poll that is still running cannot start it again.
            if (_diskTimer == null) return;
            _diskTimer.Start(DiskSpacePolicy.NextCheck(bytesUntilLimit, rate, _timings.WriterHealth));
        }
    }

    // ----- stop ---------------------------------------------------------------------

    public void Stop()
    {
        IRecordingFileWriter?[] files;
        List<IsoFeed> iso;
        List<SourceAudioFile> sources;
        RecordingSessionConfig? cfgAtStop;
        string? folder;
        Timecode startTc;

        lock (_gate)
        {
            var wasRecording = IsRecording;
            _markers.End();
            // Stopping when not recording only ends the markers and sweeps recovery. _config may
            // be null here, so an empty path is passed.
            if (!wasRecording)
            {
                _recovery?.Sweep(_config?.OutputDirectory ?? "");
                return;
            }
            // State and handles change under the lock, so concurrent submits see Idle and stop at
            // once.
            State = RecordingState.Idle;
            _healthTimer?.Dispose(); _diskTimer?.Dispose(); _readoutTimer?.Dispose();
            _healthTimer = _diskTimer = _readoutTimer = null;
            files = new[] { _program, _vertical, _clean, _separate };
            iso = _iso.Values.ToList();
            sources = _sourceAudio.Values.ToList();
            cfgAtStop = _config; folder = cfgAtStop?.OutputDirectory;
            startTc = _programme!.Value.StartTimecode;
            _program = _vertical = _clean = _separate = null;
            _iso.Clear(); _sourceAudio.Clear();
        }

        string? failure = null;
        var p = files[0];
        // The program writer's status is read before it is finished, so the failure reflects its
        // state during recording.
        if (p is { Status: not WriterStatus.Healthy })
            failure = "Recording may be incomplete: " + (p.Error ?? "the writer was not writing");

        var timeout = _timings.FinishTimeout;
        // Optional files finish first and the program file last among these. Only a program that
        // does not finish in time is reported, and only if no earlier failure was recorded.
        foreach (var w in files.Skip(1)) FinishOne(w, timeout, required: false);
        if (!FinishOne(files[0], timeout, required: true) && failure == null)
            failure = "Recording may be incomplete: the file did not finish writing in time";
        foreach (var feed in iso) FinishOne(feed.Writer, timeout, required: false);
        foreach (var src in sources) src.Recorder?.Finish(timeout);

        // Everything is closed now, so the placement sees only files that exist.
        if (cfgAtStop is { SyncManifest: true } && files[0] is { } program)
            RecordingSyncManifest.Build(program.Path, StartTime, startTc,
                files[1]?.Path, files[2]?.Path, files[3]?.Path,
                iso.Select(f => (f.Id, f.Name, f.Path)),
                sources.Where(s => s.Recorder != null)
                    .Select(s => (s.Key, s.Name, s.Recorder!.Path, (string?)null)),
                cfgAtStop.CameraPlacements, File.Exists).Write(program.Path, _log);
        if (folder != null) _recovery?.Sweep(folder);

        StateChanged?.Invoke(RecordingState.Idle);
        if (failure != null)
        {
            lock (_gate) { ErrorMessage = failure; }
            Alert?.Invoke(new RecordingAlert(
                failure.Contains("disk", StringComparison.OrdinalIgnoreCase)
                    ? failure
                    : "The recording could not be saved. The file may be unreadable.\n\nError: " + failure,
                isDiskSpace: failure.Contains("disk", StringComparison.OrdinalIgnoreCase),
                isWarning: false));
        }
    }

    /// <summary>
    /// Finishes one writer and makes it safe to open. Returns true only if it finished
    /// cleanly; the caller decides whether a failure is the session's problem.
    /// </summary>
    private bool FinishOne(IRecordingFileWriter? w, TimeSpan timeout, bool required)
    {
        // A null writer counts as finished.
        if (w == null) return true;
        bool ok;
        try { ok = w.Finish(timeout); }
        catch (Exception e)
        {
            // Finish should not throw, but a throw here would skip every later writer.
            _log.Error("Recording", $"finish failed for {Path.GetFileName(w.Path)}: {e.Message}");
            ok = false;
        }
        // A clean finish disarms recovery for the path. Otherwise recovery tries to salvage the
        // file.
        if (ok) RecordingRecovery.Disarm(w.Path);
        else _recovery?.RecoverOne(w.Path);
        return ok;
    }

    private void Fail(string message)
    {
        lock (_gate)
        {
            ErrorMessage = message;
            State = RecordingState.Error;
            // Finishes with no wait and swallows every exception, so one bad writer cannot stop
            // the others from closing.
            foreach (var w in new[] { _program, _vertical, _clean, _separate })
                try { w?.Finish(TimeSpan.Zero); } catch { }
            // Detach the handles too: the object is meant to be reusable, and one still
            // referenced here would make every later PollHealth chase a dead writer.
            _program = _vertical = _clean = _separate = null;
            foreach (var s in _sourceAudio.Values)
            {
                // Source recorders get one second each to finish, and are marked closed so later
                // buffers are ignored.
                s.Recorder?.Finish(TimeSpan.FromSeconds(1));
                s.Closed = true;
            }
        }
        StateChanged?.Invoke(RecordingState.Error);
    }

    private void ResetToIdle()
    {
        // Both callers hold _gate. The writers are not finished here, so callers finish them
        // first.
        State = RecordingState.Idle;
        ErrorMessage = null;
        _program = _vertical = _clean = _separate = null;
        _prepared = null;
    }
}
