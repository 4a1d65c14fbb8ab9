using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Sports
{
    /// <summary>Sequential replay playback, reached through <see cref="Host"/> instead of
    /// by direct calls. Nothing here holds a reference back to the channel.</summary>
    public sealed class ReplayController
    {
        private readonly List<SportsMarker> _markers = new();
        private readonly List<SavedReplay> _saved = new();

        // Playback queue and the outro that ends it.
        private List<PlaybackItem> _queue = new();
        private PlaybackItem? _current;

        /// <summary>Everything the current playback started with, so it can be restarted
        /// from the top.</summary>
        private List<PlaybackItem> _currentSequence = [];

        /// <summary>The program camera a replay put on, to be restored when it ends.</summary>
        private Guid? _restoreOverride;

        /// <summary>A replay buffers the program feed so it reaches back before the press.</summary>
        private bool _buffersProgram;
        private Guid? _writingAngleFor;

        private ReplayRequest? _failedRequest;
        private Guid? _preferredCameraId;
        private Guid? _heldFrameId;
        private ReplayRequest? _queuedRequest;
        private bool _preparationCancelled;
        private ReplayWhich _playingWhich;
        private double _playingFromEnd;
        private HashSet<int> _playedAngles = new();
        private PlaybackItem? _playingOutro;

        /// <summary>The highest remaining time seen during the current playback.</summary>
        private double _remainingPeak;

        private bool _askedForFolder;

        public ReplayController(IReplayHost host)
        {
            Host = host;
            LastWritten = Array.Empty<SavedReplay>();
            ArchivesMarks = true;
            CaptureTask = Task.CompletedTask;
        }

        public IReplayHost Host { get; }
        public IReadOnlyList<SportsMarker> Markers => _markers;
        public IReadOnlyList<SavedReplay> SavedReplays => _saved;

        public bool IsRunning { get; private set; }
        public bool IsPreparing { get; private set; }
        public bool IsPlaying { get; private set; }

        /// <summary>Why a replay request was refused, as a value rather than a string.</summary>
        public ReplayProblem? Problem { get; private set; }

        /// <summary>The plain sentence for the current problem, or null when there is nothing to say.</summary>
        public string? LastProblem => Problem?.Message;

        public bool IsHoldingFrame { get; private set; }

        /// <summary>What the last held still grabbed. Null until one happens.</summary>
        public HeldStill? LastHeldFrame { get; private set; }

        /// <summary>What has been pressed and is still being prepared or playing.</summary>
        public ReplayRequest? CurrentRequest { get; private set; }

        /// <summary>The time a preparation is waiting for the buffer to reach; null when it
        /// is not waiting.</summary>
        public double? WaitingUntil { get; private set; }

        /// <summary>Span written for the latest replay.</summary>
        public ReplaySpan? LastSpan { get; private set; }

        /// <summary>Clips written for the latest replay, one per camera.</summary>
        public IReadOnlyList<SavedReplay> LastWritten { get; private set; }

        /// <summary>The most recent take — what a replay press starts from.</summary>
        public ReplayTake? LatestTake { get; private set; }

        /// <summary>The take currently on program, cleared when playback ends.</summary>
        public ReplayTake? PlayingTake { get; private set; }

        /// <summary>Whether the playing clips run in slow motion.</summary>
        public bool LiveSlow { get; private set; }

        public bool LiveAngles { get; private set; }

        /// <summary>The end mark whose clips are still being written. Set back to null on
        /// every path that ends the wait.</summary>
        public Guid? CapturingEndId { get; private set; }

        // ---- Outputs swapped per call -------------------------------------------

        /// <summary>Replaces the settings bundle, or null to use the host's live settings.</summary>
        public SportsReplaySettings? SettingsOverride { get; set; }

        /// <summary>The folder clips go into, or null to let <see cref="Host"/> pick it.</summary>
        public string? ReplaysFolderOverride { get; set; }

        /// <summary>The cameras to replay from, or null to use the buffered cameras.</summary>
        public IReadOnlyList<ReplayCamera>? CamerasOverride { get; set; }

        /// <summary>The cut made when a start mark asks for one, or null to use the host's.</summary>
        public Func<bool>? StartShotCut { get; set; }

        /// <summary>Whether marks and clips are recorded with the host.</summary>
        public bool ArchivesMarks { get; set; }

        /// <summary>The capture started by the latest end mark, kept so it can be awaited.</summary>
        public Task CaptureTask { get; private set; }

        /// <summary>
        /// Clamped on every call, so settings edited elsewhere take effect on the next read.
        /// </summary>
        public SportsReplaySettings Settings() => (SettingsOverride ?? Host.ReplaySettings).Clamped();

        public ReplayMarkWindow MarkWindow() => Settings().MarkWindow(Host.Sport);

        /// <summary>Audio whose loop duration is already known, keyed by path.</summary>
        public Func<IReadOnlySet<string>>? CrowdAudioKeys { get; set; }

        /// <summary>Brings the buffer in line with current settings.</summary>
        public void Sync(IReadOnlySet<string>? crowdAudioKeys = null, long memoryBudgetBytes = 0)
        {
            crowdAudioKeys ??= CrowdAudioKeys?.Invoke();
            var s = Settings();
            // The buffer also runs for speed ramps with replay off, but the program feed is only
            // buffered when replay is on and unlocked.
            var wanted = (s.IsEnabled && Host.ReplayUnlocked) || Host.SpeedRampWanted;

            // A replay records the program feed, so it has to be on while one buffers.
            _buffersProgram = s.IsEnabled && Host.ReplayUnlocked;

            if (!wanted)
            {
                // With nothing wanting the buffer, everything buffered is dropped.
                Host.Buffer.RemoveAll();
                IsRunning = false;
                return;
            }

            // A missing set of crowd audio keys is passed as an empty set.
            Host.Buffer.Update(new ReplayBufferConfig(s.BufferSeconds, s.KeyframeSeconds, memoryBudgetBytes, crowdAudioKeys ?? new HashSet<string>()));
            IsRunning = true;
        }

        /// <summary>True when the buffer is recording the program feed.</summary>
        public bool BuffersProgram => _buffersProgram;

        /// <summary>The program feed as a camera, when it is in the buffer and no camera
        /// override is set.</summary>
        private ReplayCamera? ProgramSource()
        {
            if (CamerasOverride is not null) return null;
            return Host.Buffer.NewestTime(IReplayBuffer.ProgramFeedId) is null
                ? null
                : new ReplayCamera(IReplayBuffer.ProgramFeedId, Host.CameraName(IReplayBuffer.ProgramFeedId), 0);
        }

        // ---- Markers -------------------------------------------------------------

        public SportsMarker? LatestStart => _markers.LastOrDefault(m => m.Kind == SportsMarkerKind.ActionStart);
        public SportsMarker? LatestEnd => _markers.LastOrDefault(m => m.Kind == SportsMarkerKind.End);

        /// <summary>The mark currently lighting the recording cue, and how many seconds have
        /// gone by since it. Null when no mark is lit.</summary>
        public (SportsMarker Mark, double Elapsed)? RecordingMark(double now, double bufferSeconds)
        {
            var start = LatestStart;
            // A zero or negative buffer length lights nothing.
            if (start is null || bufferSeconds <= 0 || !ReplayMarkLights.IsStartLit(start.Time, LatestEnd?.Time, now, bufferSeconds))
                return null;
            return (start, now - start.Time);
        }

        public SportsMarker Mark(SportsMarkerKind kind, GameEventSource source,
            double? time = null, string? playerNumber = null)
        {
            var moment = Host.Now;
            // A mark's time is never later than now; a future time is pulled back to the moment of
            // the press.
            var marker = new SportsMarker(Guid.NewGuid(), kind, Math.Min(time ?? moment, moment), moment, source, playerNumber, "");
            _markers.Add(marker);
            if (ArchivesMarks) Host.NoteMarker(marker);
            return marker;
        }

        public SportsMarker MarkStart(GameEventSource source, bool cutToStartShot = true, double? at = null, string? player = null)
        {
            var marker = Mark(SportsMarkerKind.ActionStart, source, at, player);
            if (cutToStartShot) (StartShotCut ?? Host.CutToStartShot)();
            return marker;
        }

        public SportsMarker MarkEnd(GameEventSource source, double? at = null, string? player = null)
        {
            // The latest start and end are read before the new end mark is added, since afterwards
            // LatestEnd would be the mark being made and the span would reach back to itself.
            var since = LatestStart?.Time;
            var lastEnd = LatestEnd?.Time;
            var marker = Mark(SportsMarkerKind.End, source, at, player);

            var span = ReplayMarkRange.TakeSpan(since, lastEnd, marker.Time, Settings().BufferSeconds, MarkWindow());
            // CapturingEndId is set before the capture starts because the capture may finish
            // without ever yielding, and its finally block clears the id; set afterwards, it would
            // stay set and every later replay press would wait for it forever.
            CapturingEndId = marker.Id;
            CaptureTask = CaptureEndAsync(marker, span);
            return marker;
        }

        /// <summary>Desk start button: while a take is playing it trims the take's start,
        /// otherwise it marks a start.</summary>
        public void MarkStartFromDesk(bool cut)
        {
            // While a take clip plays, the desk buttons trim instead of marking, and nothing is
            // marked.
            if (TrimPlayingTake(TrimEdge.Start)) return;
            MarkStart(GameEventSource.OperatorDesk, cut);
            AskForReplaysFolderIfUnset();
        }

        /// <summary>Desk end button: while a take is playing it trims the take's end,
        /// otherwise it marks an end.</summary>
        public void MarkEndFromDesk()
        {
            if (TrimPlayingTake(TrimEdge.End)) return;
            MarkEnd(GameEventSource.OperatorDesk);
            AskForReplaysFolderIfUnset();
        }

        /// <summary>Raised once, the first time a desk mark is made with no replays folder set.</summary>
        public event Action? ReplaysFolderWanted;

        private void AskForReplaysFolderIfUnset()
        {
            // Asked at most once for the life of the controller, even when the folder is still
            // unset.
            if (_askedForFolder || Settings().ReplaysFolderPath != null) return;
            _askedForFolder = true;
            ReplaysFolderWanted?.Invoke();
        }

        // ---- Operator trims ------------------------------------------------------

        /// <summary>Sets the in or out point of the playing take at the current playback
        /// position. False when no clip is playing, in which case nothing is altered.</summary>
        private bool TrimPlayingTake(TrimEdge edge)
        {
            if (!IsPlaying || PlayingTake is not { } take || _current is not { Kind: ItemKind.Clip } current
                || PlaybackPosition() is not (var position, _))
                return false;

            if (edge == TrimEdge.Start)
            {
                // A new in point at or past the out point drops the out point. The clip on air is
                // not changed; later items start from the new in point.
                take = take with { InPoint = position };
                if (take.OutPoint is { } end && end <= position) take = take with { OutPoint = null };
            }
            else
            {
                take = take with { OutPoint = position };
                // A new out point at or before the in point drops the in point.
                if (take.InPoint is { } start && start >= position) take = take with { InPoint = null };

                // The player has to hear of the new end, or the picture runs past it.
                Host.Player.SetPlaybackEnd(take.OutPoint, current.Id);
            }
            ReplaceTake(take);
            // Queued angles are rebuilt so they start from the take's new points.
            RebuildTakeQueue();
            return true;
        }

        /// <summary>Puts a changed take in wherever the latest and the playing take keep theirs.</summary>
        private void ReplaceTake(ReplayTake take)
        {
            if (LatestTake?.Id == take.Id) LatestTake = take;
            if (PlayingTake?.Id == take.Id) PlayingTake = take;
        }

        /// <summary>True while the playing take, or else the latest one, is trimmed.</summary>
        public bool CanResetTrim =>
            (PlayingTake ?? LatestTake) is { } take && take.IsTrimmed;

        /// <summary>Clears the in and out points of both takes and lifts the playback end
        /// of the clip on air.</summary>
        public void ResetTrim()
        {
            // The playing and latest take can be the same take; ReplaceTake updates both through
            // one id.
            foreach (var take in new[] { PlayingTake, LatestTake }.Where(t => t is { IsTrimmed: true }))
                ReplaceTake(take! with { InPoint = null, OutPoint = null });

            if (_current != null) Host.Player.SetPlaybackEnd(null, _current.Id);
        }

        /// <summary>Captures the take for an end mark and adopts it.</summary>
        private async Task CaptureEndAsync(SportsMarker marker, ReplaySpan asked)
        {
            try {
                var (take, failure) = await CaptureTakeAsync(asked, marker.Time, cancellable: false);
                if (take is not null) Adopt(take);
                if (failure is not null) Problem = failure;
            } finally {
                // Only the capture that set the id may clear it. A later end mark replaces the id,
                // so an earlier capture that finishes late leaves the newer wait in place.
                if (CapturingEndId == marker.Id) CapturingEndId = null;
            }
        }

        /// <summary>Waits for the asked stretch to be in the buffer, then writes a clip per
        /// camera and returns the take they make, with any notice about it.</summary>
        private async Task<(ReplayTake? Take, ReplayProblem? Failure)> CaptureTakeAsync(ReplaySpan asked, double endMark, bool cancellable)
        {
            if (!IsRunning) Sync();
            // Sync is tried once. If the buffer is still off, the notice depends on whether the
            // replay pack is unlocked.
            if (!IsRunning) return (null, Host.ReplayUnlocked ? ReplayProblem.ReplayOff : ReplayProblem.PackLocked);

            var s = Settings();
            var cameras = ReplayCameras(s.AngleCount);
            if (cameras.Count == 0) return (null, EmptyBufferProblem());
            var primary = cameras[0];
            // The program-camera notice is worked out up front and only shown when no buffer cut
            // outranks it.
            var programNotice = ProgramCameraNotice(primary);

            var wait = ReplayMarkRange.Wait(asked, Host.Now);
            if (wait > 0)
            {
                // Only a press shows the waiting time. The capture behind an end mark is not
                // cancellable, so Stop never abandons the take for that mark.
                if (cancellable) WaitingUntil = asked.End;
                // The first delay is not cut short by Stop; the cancel flag is only looked at once
                // it has run out.
                await Host.DelayAsync(wait, CancellationToken.None);
            }
            var settleBy = Host.Now + s.KeyframeSeconds;
            // Polls until the primary camera's newest frame reaches the asked end, one keyframe
            // interval has passed, or, for a press, Stop has set the flag. A camera with nothing
            // buffered counts as time 0, so it waits out the whole interval.
            while ((Host.Buffer.NewestTime(primary.SourceId) ?? 0) < asked.End && Host.Now < settleBy
                   && (!cancellable || !_preparationCancelled))
                await Host.DelayAsync(Math.Max(0.01, s.PaneRefreshSeconds), CancellationToken.None);

            // A cancelled press returns no take and no problem, so nothing is shown to the
            // operator.
            if (cancellable && _preparationCancelled) return (null, null);

            var span = ReplayMarkRange.Fitted(asked, Host.Buffer.OldestTime(primary.SourceId));
            if (span is null) return (null, ReplayProblem.StretchGone(s.BufferSeconds));

            var toWrite = new List<ReplayCamera>();
            // The program feed, when buffered, is written ahead of the cameras, so it becomes clip
            // 0 of the take.
            if (ProgramSource() is { } program) toWrite.Add(program);
            toWrite.AddRange(cameras);

            var (written, failure) = await WriteClipsAsync(toWrite, span);
            if (written.Count == 0)
                return (null, failure ?? ReplayProblem.NoVideoInStretch(primary.Name, CameraWithVideo(span, cameras.Select(c => c.SourceId).ToHashSet())));

            // _saved is newest first. Inserting at the front in reverse keeps the written order at
            // the top; written [A, B] gives [A, B, older…].
            for (var i = written.Count - 1; i >= 0; i--) _saved.Insert(0, written[i]);
            if (ArchivesMarks) foreach (var saved in written) Host.NoteClip(saved);

            // How many seconds of the asked start the buffer had already dropped. A loss up to one
            // keyframe interval is not reported. With the asked start at 100, the span starting at
            // 103 and 2-second keyframes, a cut of 3 is reported.
            var cut = span.Start - asked.Start;
            var notice = cut > s.KeyframeSeconds ? ReplayProblem.StretchCut(cut, s.BufferSeconds) : programNotice;
            return (new ReplayTake(Guid.NewGuid(), span, endMark, written, null, null), notice);
        }

        /// <summary>Makes a take the latest one, unless a take with a later end mark is
        /// already in hand.</summary>
        private void Adopt(ReplayTake take)
        {
            // Captures can finish out of order when end marks come close together, so a slower
            // capture for an earlier end mark never displaces a take already adopted for a later
            // one.
            if (LatestTake is { } latest && latest.EndMark > take.EndMark) return;
            LatestTake = take;
            LastSpan = take.Span;
            LastWritten = take.Clips;
        }

        /// <summary>Writes one clip per camera that has video in the span. Returns what was
        /// written and the last failure, if any.</summary>
        private async Task<(List<SavedReplay> Written, ReplayProblem? Failure)> WriteClipsAsync(IReadOnlyList<ReplayCamera> cameras, ReplaySpan span)
        {
            var folder = ReplaysFolder();

            // The folder is only checked when there is something to write into it.
            var withVideo = cameras
                .Where(c => Host.Buffer.HasVideo(c.SourceId, span.Start, span.End))
                .ToList();
            if (withVideo.Count > 0)
            {
                // The folder check is given the total bytes of every camera to be written, and one
                // failure refuses all of them.
                var unwritable = ReplayFolderCheck.Problem(folder, withVideo.Sum(c => Host.Buffer.VideoBytes(c.SourceId, span.Start, span.End)));
                if (unwritable is not null) return (new List<SavedReplay>(), unwritable);
            }

            // The stamp has one-second resolution and uses the invariant culture, so names do not
            // depend on the machine's locale.
            var stamp = Host.LocalNow.ToString("HH-mm-ss", CultureInfo.InvariantCulture);
            var written = new List<SavedReplay>();
            ReplayProblem? failure = null;
            foreach (var camera in cameras)
            {
                if (!Host.Buffer.HasVideo(camera.SourceId, span.Start, span.End)) continue;
                // A '/' in a camera name would otherwise become a subfolder in the path.
                var path = Path.Combine(folder, $"Replay {stamp} {camera.Name.Replace('/', '-')}.mov");
                try
                {
                    // The clip is recorded with the duration actually written when the host reports one.
                    var exportedDuration = await Host.WriteClipAsync(camera.SourceId, span, path, CancellationToken.None);
                    written.Add(new SavedReplay(Guid.NewGuid(), path, camera.Name, Host.LocalNow,
                        exportedDuration is > 0 ? exportedDuration.Value : span.Duration, camera.SourceId));
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    failure = ReplayProblem.Export(ex, camera.Name, folder);
                }
            }
            return (written, failure);
        }

        // ---- Desk states ---------------------------------------------------------

        /// <summary>Whether the start mark is currently lighting the recording cue.</summary>
        public bool IsStartLit(double now) => ReplayMarkLights.IsStartLit(LatestStart?.Time, LatestEnd?.Time, now, Settings().BufferSeconds);

        /// <summary>Whether the end button would mean something right now.</summary>
        public bool IsEndLit(double now) => ReplayMarkLights.IsEndLit(LatestStart?.Time, LatestEnd?.Time, now, Settings().BufferSeconds);

        /// <summary>Toggles one pill and records it in the settings.
        /// <para/>
        /// Mid-playback it also changes what is on air: slow motion applies to the running
        /// item, angles rebuild the queue around the clip being watched.</summary>
        public void TogglePill(ReplayPill pill)
        {
            // The unclamped bundle is changed so the toggle is kept; Settings() returns a clamped
            // copy.
            var s = SettingsOverride ?? Host.ReplaySettings;
            if (pill == ReplayPill.Slow) s.ReplaySlow = !s.ReplaySlow;
            else s.ReplayAngles = !s.ReplayAngles;
            // An override bundle is changed in place without telling the host.
            if (SettingsOverride is null) Host.SettingsChanged();

            if (!IsPlaying) return;
            if (pill == ReplayPill.Slow)
            {
                LiveSlow = Settings().ReplaySlow;
                ApplyLiveRate();
            }
            else
            {
                LiveAngles = Settings().ReplayAngles;
                RebuildTakeQueue();
            }
        }

        public Task ReplayAsync(ReplayWhich which, ReplayOptions? options = null)
            => PressAsync(ReplayRequest.ForMark(which, options ?? Settings().PillOptions));

        /// <summary>Replays a stretch given as plain start and end times.</summary>
        public Task ReplayScoreAsync(double? start, double end)
            => PressAsync(ReplayRequest.ForScore(start, end, Settings().PillOptions));

        /// <summary>Cues the latest take paused on its first frame, ready for Play.</summary>
        public async Task LoadLatestPausedAsync()
        {
            if (IsPreparing) return;
            var request = ReplayRequest.ForMark(ReplayWhich.Start, Settings().PillOptions);
            var pending = await PrepareMarkAsync(ReplayWhich.Start, request, paused: true);
            while (pending is not null) pending = await PrepareAsync(pending);
        }

        /// <summary>Decides what the request is worth right now, prepares it, and honours one
        /// the request was asked to queue instead of lose.</summary>
        public async Task PressAsync(ReplayRequest request)
        {
            // Queue only stores the request; the preparation already running picks it up through
            // AfterPreparing. A later queued press overwrites an earlier one.
            switch (ReplayPressRules.Decide(IsPreparing, IsPlaying, CurrentRequest, request))
            {
                case ReplayPress.Queue:
                    _queuedRequest = request;
                    return; // what is being prepared notices after.
                // Restart only applies to a score request. A mark request under RestartPlaying
                // goes on to be prepared anew.
                case ReplayPress.RestartPlaying when request.IsScore:
                    RestartPlayback();
                    return;
                case ReplayPress.ReplacePlaying:
                    // A mark press does not stop the running replay here. Play replaces its queue
                    // and keeps the override saved by the first playback.
                    if (request.IsScore) Stop();
                    break;
            }

            var pending = request;
            while (pending is not null) pending = await PrepareAsync(pending);
        }

        /// <summary>One pass at a request: prepares it, and answers with
        /// whatever waited behind it for another pass.</summary>
        private Task<ReplayRequest?> PrepareAsync(ReplayRequest request)
            => request.IsScore
                ? PrepareScoreAsync(request, ReplayMarkRange.ScoreSpan(request.ScoreStart, request.ScoreEnd, MarkWindow()))
                : PrepareMarkAsync(request.Mark!.Value, request, paused: false);

        /// <summary>Plays the latest take from the pressed mark, waiting first for a take
        /// that is still being written, or capturing one when an end press finds none.</summary>
        private async Task<ReplayRequest?> PrepareMarkAsync(ReplayWhich which, ReplayRequest request, bool paused)
        {
            // The request is kept until it succeeds so a UseCamera fix can retry it. A successful
            // start clears it.
            _failedRequest = request;
            if (_heldFrameId != null) { Refuse(ReplayProblem.HeldFrameOnProgram); return null; }
            var s = Settings();
            Problem = null;

            // The last take is still being written: wait for it rather than play what it
            // already has.
            if (CapturingEndId != null)
            {
                IsPreparing = true;
                CurrentRequest = request;
                // Presses from before this wait are dropped, so only one made during the wait can
                // take over afterwards.
                _queuedRequest = null;
                _preparationCancelled = false;
                // Polling is the only way out: the capture clears the id, and Stop sets the cancel
                // flag.
                while (CapturingEndId != null && !_preparationCancelled)
                    await Host.DelayAsync(Math.Max(0.01, s.PaneRefreshSeconds), CancellationToken.None);

                IsPreparing = false;
                if (_preparationCancelled)
                {
                    CurrentRequest = null;
                    return null;
                }
                if (ReplayPressRules.AfterPreparing(request, _queuedRequest) is { } replay)
                {
                    _queuedRequest = null;
                    CurrentRequest = null;
                    return replay;
                }
                _queuedRequest = null;
            }

            if (LatestTake is not { } take)
            {
                // No take yet: only an end press captures the stretch ending now.
                if (which != ReplayWhich.End) { Refuse(ReplayProblem.NoReplaySaved); return null; }

                IsPreparing = true;
                CurrentRequest = request;
                _queuedRequest = null;
                _preparationCancelled = false;
                try
                {
                    var cap = Host.Now;
                    var (captured, shortfall) = await CaptureTakeAsync(ReplayMarkRange.FallbackSpan(cap, MarkWindow()), cap, cancellable: true);
                    if (_preparationCancelled) { CurrentRequest = null; return null; }
                    if (ReplayPressRules.AfterPreparing(request, _queuedRequest) is { } replay)
                    {
                        _queuedRequest = null;
                        CurrentRequest = null;
                        // The capture is adopted even when a queued press takes over, so that
                        // press finds the take on its pass.
                        if (captured is not null) Adopt(captured);
                        return replay;
                    }
                    _queuedRequest = null;
                    if (captured is null) { CurrentRequest = null; if (shortfall is not null) Refuse(shortfall); return null; }
                    Adopt(captured);
                    Problem = shortfall;
                    take = captured;
                }
                finally { IsPreparing = false; WaitingUntil = null; }
            }

            StartTake(take, which, request.Options, paused);
            // CurrentRequest stays set only when playback really started; Play leaves everything
            // as it was when no file exists.
            if (IsPlaying) CurrentRequest = request;
            _failedRequest = null;
            return null;
        }

        /// <summary>A plain stretch: writes the buffered seconds in between from the first
        /// camera and plays every written clip straight through.</summary>
        private async Task<ReplayRequest?> PrepareScoreAsync(ReplayRequest request, ReplaySpan asked)
        {
            _failedRequest = request;
            if (_heldFrameId != null) { Refuse(ReplayProblem.HeldFrameOnProgram); return null; }
            if (!IsRunning) Sync();
            if (!IsRunning) { Refuse(Host.ReplayUnlocked ? ReplayProblem.ReplayOff : ReplayProblem.PackLocked); return null; }

            var s = Settings();
            // A score replay writes only the first camera.
            var cameras = ReplayCameras(1);
            if (cameras.Count == 0) { Refuse(EmptyBufferProblem()); return null; }
            var primary = cameras[0];
            var programNotice = ProgramCameraNotice(primary);

            // The stretch has to be in the buffer before the span is read off it.
            var now = Host.Now;
            IsPreparing = true;
            CurrentRequest = request;
            _queuedRequest = null;
            _preparationCancelled = false;
            Problem = null;
            try
            {
            var wait = ReplayMarkRange.Wait(asked, now);
            if (wait > 0)
            {
                WaitingUntil = asked.End;
                await Host.DelayAsync(wait, CancellationToken.None);
            }
            var settleBy = Host.Now + s.KeyframeSeconds;
            while (Host.Buffer.NewestTime(primary.SourceId) is var newest
                   && (newest ?? 0) < asked.End && Host.Now < settleBy && !_preparationCancelled)
                await Host.DelayAsync(Math.Max(0.01, s.PaneRefreshSeconds), CancellationToken.None);

            if (_preparationCancelled) { CurrentRequest = null; return null; }
            if (ReplayPressRules.AfterPreparing(request, _queuedRequest) is { } replay)
            {
                _queuedRequest = null;
                CurrentRequest = null;
                return replay;
            }

            var span = ReplayMarkRange.Fitted(asked, Host.Buffer.OldestTime(primary.SourceId));
            if (span is null) { CurrentRequest = null; Refuse(ReplayProblem.StretchGone(s.BufferSeconds)); return null; }

            // A stretch that reaches further back than the buffer starts at the oldest
            // keyframe still there, and says so.
            var cut = span.Start - asked.Start;
            var bufferNotice = cut > s.KeyframeSeconds
                ? ReplayProblem.StretchCut(cut, s.BufferSeconds) : null;

            var (written, writeFailure) = await WriteClipsAsync(cameras, span);
            if (written.Count == 0) { CurrentRequest = null; Refuse(writeFailure ?? ReplayProblem.NoVideoInStretch(primary.Name, CameraWithVideo(span, cameras.Select(c => c.SourceId).ToHashSet()))); return null; }

            LastSpan = span;
            LastWritten = written;
            for (var i = written.Count - 1; i >= 0; i--) _saved.Insert(0, written[i]);
            if (ArchivesMarks) foreach (var saved in written) Host.NoteClip(saved);
            // A buffer cut is reported in place of the program-camera notice.
            Problem = bufferNotice ?? programNotice;
            _failedRequest = null;

            // Writing awaited, so Stop or another press may have come in meanwhile and is checked
            // again.
            if (_preparationCancelled) { CurrentRequest = null; return null; }
            if (ReplayPressRules.AfterPreparing(request, _queuedRequest) is { } then)
            {
                _queuedRequest = null;
                CurrentRequest = null;
                return then;
            }
            _queuedRequest = null;

            // Straight through, in order, without cuts between angles.
            LiveSlow = request.Options.Slow;
            LiveAngles = false;
            Play([.. written.Select(w => new PlaybackItem(w.Path, w.CameraName, s.CrowdVolume) { KnownDuration = w.DurationSeconds })], s);

            if (IsPlaying) CurrentRequest = request;
            return null;
            }
            finally
            {
                IsPreparing = false;
                WaitingUntil = null;
            }
        }

        /// <summary>Plays a take beginning at <see cref="ReplayWhich"/>'s mark, then the rest
        /// of the angles, then the outro. <paramref name="paused"/> cues the take instead,
        /// frozen on the clip's first frame.</summary>
        private void StartTake(ReplayTake take, ReplayWhich which, ReplayOptions options, bool paused)
        {
            var s = Settings();
            LiveSlow = options.Slow;
            LiveAngles = options.Angles;
            // A cued take that gets played starts from the start mark.
            _playingWhich = paused ? ReplayWhich.Start : which;
            // Seconds between the end mark and the span's end, used to line each angle up with the
            // mark.
            _playingFromEnd = ReplayPlayback.SecondsFromEnd(take.EndMark, take.Span.End, MarkWindow().BeforeEnd);
            _playedAngles = new();
            LastSpan = take.Span;
            LastWritten = take.Clips;

            var order = ReplayPlayback.UpcomingAngles(null, new HashSet<int>(), take.Clips.Count, LiveAngles);
            Play([.. order.Select(a => AngleItem(a, take, s))], s, take, paused);
        }

        private PlaybackItem AngleItem(int index, ReplayTake take, SportsReplaySettings s, double? startAt = null)
        {
            var w = take.Clips[index];
            // An explicit start, used when cutting between angles, replaces the mark-based offset.
            var start = startAt ?? ReplayPlayback.StartOffset(_playingWhich, w.DurationSeconds, _playingFromEnd);
            // A trimmed take starts no earlier than its in point, and never at or past its out point.
            if (take.InPoint is { } tStart) start = Math.Max(start, tStart);
            // A start at or past the out point falls back to the in point, or to 0 for a take with
            // none.
            if (take.OutPoint is { } tEnd && start >= tEnd) start = take.InPoint ?? 0;
            return new PlaybackItem(w.Path, w.CameraName, s.CrowdVolume) { StartAt = start, Angle = index, KnownDuration = w.DurationSeconds };
        }

        private double RateFor(PlaybackItem item, SportsReplaySettings s) =>
            item.FixedRate ?? (item.Kind == ItemKind.Clip && LiveSlow ? s.SlowMotionRate : 1);

        private double VolumeFor(PlaybackItem item) =>
            item is { Kind: ItemKind.Clip, FixedRate: null } && LiveSlow ? 0 : item.Volume;

        private void ApplyLiveRate()
        {
            if (_current is null) return;
            var s = Settings();
            Host.Player.SetRate(_current.Id, RateFor(_current, s));
            Host.Player.SetVolume(_current.Id, VolumeFor(_current));
        }

        private void RebuildTakeQueue()
        {
            // Nothing is rebuilt while the outro plays, since the angles are over.
            if (!IsPlaying || PlayingTake is not { } take || _current is not { Kind: not ItemKind.Outro }) return;
            var s = Settings();
            int? current = _current.Kind == ItemKind.Clip ? _current.Angle : null;
            var order = ReplayPlayback.UpcomingAngles(current, _playedAngles, take.Clips.Count, LiveAngles);
            _queue = [.. order.Select(a => AngleItem(a, take, s))];
            // The outro goes back in under a fresh id, for the same reason the items of a
            // restarted playback do: finish events are matched by id.
            if (_playingOutro is not null) _queue.Add(_playingOutro.Again());
        }

        /// <summary>Cuts to the next angle of the take on air by hand.</summary>
        public void NextAngle()
        {
            if (!IsPlaying || PlayingTake is not { } take || _current is null) return;
            // On the outro there is no angle, so the next one follows the highest angle already
            // played.
            var watched = _current.Angle ?? (_current.Kind == ItemKind.Outro && _playedAngles.Count > 0
                ? _playedAngles.Max() : null);
            if (ReplayPlayback.NextAngle(watched, take.Clips.Count) is not { } index) return;
            CutToAngle(index, take);
        }

        private void CutToAngle(int index, ReplayTake take)
        {
            if (_current is null) return;
            var s = Settings();

            // The incoming clip starts at the moment being watched, and keeps the
            // outgoing clip's paused or running state.
            double? aligned = null;
            var running = true;
            // Timing is only carried over from a clip with a known position. From the intro, the
            // outro, or a clip still starting, the new angle begins at its usual offset and runs.
            if (_current.Angle is not null && PlaybackPosition() is (var at, var total))
            {
                aligned = ReplayPlayback.AlignedTime(at, total, take.Clips[index].DurationSeconds);
                running = Host.Player.IsPlaying(_current.Id);
            }
            // The new angle is paused when the outgoing clip was paused.
            StartItem(AngleItem(index, take, s, aligned), paused: !running);
            // What is queued depends on which angle is on air.
            RebuildTakeQueue();
        }

        /// <summary>Cuts the take on air to the camera with <paramref name="sourceId"/>. A
        /// second press on the camera already on air cuts back to the program feed's angle;
        /// a camera the take has no clip for gets one written.</summary>
        public bool ShowCameraAngle(Guid sourceId)
        {
            if (!IsPlaying || PlayingTake is not { } take || _current is null) return false;
            // The program feed's clip is the one to cut back to. When the take has none, FindIndex
            // gives -1 and angle 0 is used instead.
            var programAngle = Math.Max(0, take.Clips.ToList().FindIndex(c => c.SourceId == IReplayBuffer.ProgramFeedId));

            // A second press on the camera already on air cuts back to the program angle rather
            // than doing nothing.
            if (_current.Angle is { } onAir && onAir >= 0 && onAir < take.Clips.Count
                && take.Clips[onAir].SourceId == sourceId)
            {
                CutToAngle(programAngle, take);
                return true;
            }
            var angle = take.Clips.ToList().FindIndex(c => c.SourceId == sourceId);
            if (angle >= 0)
            {
                CutToAngle(angle, take);
                return true;
            }
            // A clip for this camera is already being written. The press counts as handled, and no
            // second write starts.
            if (_writingAngleFor == sourceId) return true;
            _writingAngleFor = sourceId;
            // The write runs unawaited. When it ends, it cuts to the new clip only if the same
            // take is still on air.
            _ = WriteAngleOnDemandAsync(sourceId, take);
            return true;
        }

        private async Task WriteAngleOnDemandAsync(Guid sourceId, ReplayTake take)
        {
            try
            {
                var camera = new ReplayCamera(sourceId, Host.CameraName(sourceId), int.MaxValue);
                var (clips, failure) = await WriteClipsAsync([camera], take.Span);
                if (clips.Count == 0) { Problem = failure ?? ReplayProblem.NoVideoInStretch(camera.Name, null); return; }
                var clip = clips[0];

                _saved.Insert(0, clip);
                if (ArchivesMarks) Host.NoteClip(clip);

                // The new clip is appended, so its angle index is the last one and existing
                // indices keep their meaning.
                var grown = take with { Clips = [.. take.Clips, clip] };
                if (LatestTake?.Id == take.Id) LatestTake = grown;
                if (IsPlaying && PlayingTake?.Id == take.Id)
                {
                    PlayingTake = grown;
                    CutToAngle(grown.Clips.Count - 1, grown);
                }
            }
            finally
            {
                // Only the mark this write set is cleared. A press on another camera in the
                // meantime has replaced it.
                if (_writingAngleFor == sourceId) _writingAngleFor = null;
            }
        }

        /// <summary>Whether the take on air has more than one angle to cut between.</summary>
        public bool CanCutToNextAngle => IsPlaying && (PlayingTake?.Clips.Count ?? 0) > 1;

        /// <summary>The take's own name for the camera on air, or null.</summary>
        public string? CurrentAngleName => _current?.Angle is { } index
            && PlayingTake is { Clips: var clips } && index >= 0 && index < clips.Count
            ? clips[index].CameraName : null;

        /// <summary>The angles still queued, in queue order.</summary>
        public IReadOnlyList<int> QueuedAngles => _queue.Where(i => i.Angle is not null).Select(i => i.Angle!.Value).ToList();

        /// <summary>Where the clip on air has got to, and how long it runs. Null while
        /// nothing is on air, while the clip is starting, or while its duration is unknown.</summary>
        public (double Seconds, double Total)? PlaybackPosition()
        {
            if (_current is null) return null;
            var player = Host.Player;
            return player.IsStarting(_current.Id) || player.Duration(_current.Id) is not { } duration
                ? null : (player.CurrentTime(_current.Id), duration);
        }

        /// <summary>The rate of the clip on air, or null when nothing is on air.</summary>
        public double? CurrentRate() => _current is null ? null : Host.Player.Rate(_current.Id);

        /// <summary>Whether the clip on air is running.</summary>
        public bool IsClipRunning => _current is not null && Host.Player.IsPlaying(_current.Id);

        /// <summary>Pauses the clip on air if it runs, then steps it by <paramref name="seconds"/>.</summary>
        public void Scrub(double seconds)
        {
            if (_current is null) return;
            if (Host.Player.IsPlaying(_current.Id))
                Host.Player.TogglePlayback(_current.Id);
            Host.Player.SeekBy(_current.Id, seconds);
        }

        /// <summary>The dial's travel from one angle to the next, taken the short way round,
        /// as seconds. Clockwise is forward.</summary>
        public static double DialSeconds(double previousDegrees, double degrees, double secondsPerTurn)
        {
            // The difference is wrapped into -180..180 so that crossing zero counts as a short
            // turn. From 350 to 10 degrees, -340 becomes +20, which is 1/3 s at 6 seconds per
            // turn.
            var d = degrees - previousDegrees;
            if (d > 180) d -= 360;
            if (d < -180) d += 360;
            return d / 360 * secondsPerTurn;
        }

        /// <summary>Pauses the clip on air and moves it to <paramref name="fraction"/> of its
        /// length.</summary>
        public void Seek(double fraction)
        {
            if (_current is not { } current || Host.Player.Duration(current.Id) is not { } total || total <= 0) return;
            if (Host.Player.IsPlaying(current.Id))
                Host.Player.TogglePlayback(current.Id);
            // The fraction is clamped to 0..1 before use.
            var position = Math.Min(1, Math.Max(0, fraction)) * total;
            // The player only seeks relative to now, so the target is reached by the difference.
            // At half of an 8 s clip with the position at 1 s, it seeks by +3.
            Host.Player.SeekBy(current.Id, position - Host.Player.CurrentTime(current.Id));
        }

        /// <summary>Records when live play stopped by adding an end marker.</summary>
        public void StopRecording(GameEventSource source) => Mark(SportsMarkerKind.End, source);

        // ---- Playback ------------------------------------------------------------

        public void TogglePause()
        {
            if (_current is not null) Host.Player.TogglePlayback(_current.Id);
        }

        /// <summary>How far through the clip on air playback has got. Zero while nothing is on air.</summary>
        public double PlaybackFraction()
        {
            if (_current is null || Host.Player.Duration(_current.Id) is not { } total || total <= 0) return 0;
            return Math.Min(1, Math.Max(0, Host.Player.CurrentTime(_current.Id) / total));
        }

        /// <summary>Seconds still to play: the unplayed part of the clip on air and of every
        /// queued item, each at its own rate.</summary>
        public double? RemainingSeconds()
        {
            if (!IsPlaying || _current is not { } current) return null;
            var s = Settings();
            double Rest(PlaybackItem item, double from, double? duration)
                => Math.Max(0, (duration ?? 0) - from) / Math.Max(0.05, RateFor(item, s));

            // While the clip is starting, or the player has no duration yet, its part is estimated
            // from its start offset and known duration.
            var remaining = Host.Player.IsStarting(current.Id) || Host.Player.Duration(current.Id) is not { } heldDuration
                ? Rest(current, current.StartAt, current.KnownDuration)
                : Rest(current, Host.Player.CurrentTime(current.Id), heldDuration);
            return _queue.Aggregate(remaining, (acc, i) => acc + Rest(i, i.StartAt, i.KnownDuration));
        }

        /// <summary>Remaining time against the highest remaining time seen in this playback.</summary>
        public double RemainingFraction()
        {
            if (RemainingSeconds() is not { } remaining) return 0;
            // The peak only grows during a playback and is reset when one starts or restarts, so
            // the fraction falls steadily toward 0.
            _remainingPeak = Math.Max(_remainingPeak, remaining);
            return ReplayPlayback.RemainingFraction(remaining, _remainingPeak);
        }

        public void Stop()
        {
            // A preparation in flight notices the flag on its next tick.
            if (IsPreparing) _preparationCancelled = true;
            // The queue is emptied before finishing so nothing queued can start afterwards.
            _queuedRequest = null;
            _queue.Clear();
            FinishPlayback();
        }

        /// <summary>Moves on to the next item when the clip on air finishes. False when the
        /// finished video is not the one on air.</summary>
        public bool HandleVideoFinished(Guid overlayId)
        {
            // Finish events for anything but the item on air are ignored and return false.
            if (_current is null || _current.Id != overlayId) return false;
            _current = null;
            PlayNext();
            return true;
        }

        /// <summary>Puts another take in as the latest and returns the one it replaced.</summary>
        public ReplayTake? SwapLatestTake(ReplayTake? replacement)
        {
            var previous = LatestTake;
            LatestTake = replacement;
            return previous;
        }

        /// <summary>Replaces every marker and returns the ones that were there.</summary>
        public List<SportsMarker> SwapMarkers(IEnumerable<SportsMarker> replacement)
        {
            var previous = _markers.ToList();
            _markers.Clear();
            _markers.AddRange(replacement);
            return previous;
        }

        /// <summary>Drops every saved replay that lives under <paramref name="folder"/>.</summary>
        public void ForgetReplays(string folder)
        {
            var prefix = Path.GetFullPath(folder);
            // Paths are compared in full form and ordinally, as a prefix.
            _saved.RemoveAll(r => Path.GetFullPath(r.Path).StartsWith(prefix, StringComparison.Ordinal));
            LastWritten = LastWritten.Where(r => !Path.GetFullPath(r.Path).StartsWith(prefix, StringComparison.Ordinal)).ToList();
            Problem = null;
        }

        /// <summary>Drops saved replays whose file no longer exists.</summary>
        public void PruneMissingReplays() => _saved.RemoveAll(r => !Host.FileExists(r.Path));

        /// <summary>Adds replay files found in today's folder that are not listed yet,
        /// newest first.</summary>
        public void LoadTodaysReplays(IEnumerable<(string Path, DateTime CreatedAt, double DurationSeconds)> filesInFolder)
        {
            var known = _saved.Select(r => Path.GetFullPath(r.Path)).ToHashSet();
            var found = new List<SavedReplay>();
            foreach (var (path, createdAt, durationSeconds) in filesInFolder)
            {
                var name = Path.GetFileName(path);
                if (!name.EndsWith(".mov", StringComparison.OrdinalIgnoreCase)
                    || !name.StartsWith("Replay ", StringComparison.Ordinal)
                    || known.Contains(Path.GetFullPath(path)))
                    continue;
                var stem = Path.GetFileNameWithoutExtension(path);
                // Clip files are named "Replay <time> <camera>". Splitting into at most three
                // parts keeps spaces inside the camera name, so "Replay 14-05-09 Cam 2" gives "Cam
                // 2". A name without three parts keeps the whole stem.
                var parts = stem.Split(' ', 3);
                found.Add(new SavedReplay(Guid.NewGuid(), path, parts.Length == 3 ? parts[2] : stem, createdAt, durationSeconds, null));
            }
            if (found.Count == 0) return;
            _saved.AddRange(found);
            _saved.Sort((a, b) => b.CreatedAt.CompareTo(a.CreatedAt));
        }

        // ---- Playback coordination ------------------------------------------------

        /// <summary>Starts the current playback again from its first item.</summary>
        private void RestartPlayback()
        {
            if (!IsPlaying || _currentSequence.Count == 0) return;
            // Every item gets a fresh id, so a finish the player reports for the previous run of
            // an item no longer matches _current and cannot skip ahead.
            _currentSequence = [.. _currentSequence.Select(i => i.Again())];
            _queue = [.. _currentSequence];
            _playedAngles = new();
            _remainingPeak = 0;
            Problem = null;
            PlayNext();
        }

        private void Refuse(ReplayProblem reason)
            => Problem = reason;

        /// <summary>The notice for an empty buffer: no cameras, nothing buffered yet, or every
        /// camera refusing to record.</summary>
        private ReplayProblem EmptyBufferProblem()
        {
            var statuses = Host.Buffer.Status();
            var connected = Host.ConnectedCameraCount;
            // With no buffer statuses, the notice depends on whether any camera is connected at
            // all.
            if (statuses.Count == 0)
                return connected != 0 ? ReplayProblem.NothingBufferedYet(connected) : ReplayProblem.NoCameras;

            var refused = statuses.Where(p => p.Value.Refusal is not null).ToList();
            // Cameras refused are only reported when every camera refused. Names are sorted
            // ordinally so the notice reads the same each time.
            return refused.Count == statuses.Count
                ? ReplayProblem.CamerasRefused(
                    refused.Select(p => Host.CameraName(p.Key)).OrderBy(n => n, StringComparer.Ordinal).ToList(),
                    refused.Any(p => p.Value.Refusal == ReplayRefusal.Memory))
                : ReplayProblem.NothingBufferedYet(Math.Max(connected, statuses.Count));
        }

        /// <summary>A notice when the replay does not start on the live camera. Null when it
        /// does, or when cameras were chosen explicitly.</summary>
        private ReplayProblem? ProgramCameraNotice(ReplayCamera primary)
        {
            // The live camera is placed first whenever it is buffered, so a different primary
            // means the live camera had nothing buffered.
            if (CamerasOverride is null && _preferredCameraId is null && Host.LiveCameraId is { } live
                && primary.SourceId != live)
                return ReplayProblem.ProgramCameraNotBuffered(Host.CameraName(live), primary.Name);
            return null;
        }

        /// <summary>A camera other than the excluded ones that has video in the span. Null
        /// when none has.</summary>
        private ReplayCameraChoice? CameraWithVideo(ReplaySpan span, ISet<Guid> excluded)
        {
            var camera = (CamerasOverride ?? Host.BufferedCameras())
                .FirstOrDefault(c => !excluded.Contains(c.SourceId)
                    && Host.Buffer.HasVideo(c.SourceId, span.Start, span.End));
            return camera is null ? null : new ReplayCameraChoice(camera.SourceId, camera.Name);
        }

        /// <summary>Carries out a fix offered with a problem; fixes handled elsewhere are
        /// passed on through <see cref="FixRequested"/>.</summary>
        public async Task PerformAsync(ReplayFix fix)
        {
            switch (fix.Kind)
            {
                case ReplayFixKind.TurnReplayOn:
                    (SettingsOverride ?? Host.ReplaySettings).IsEnabled = true;
                    Host.SettingsChanged();
                    Sync();
                    // Replay being still off after Sync means the pack is locked.
                    Problem = IsRunning ? null : ReplayProblem.PackLocked;
                    break;
                case ReplayFixKind.ReleaseHeldFrame:
                    ReleaseHeldFrame();
                    Problem = null;
                    break;
                case ReplayFixKind.UseCamera:
                    // Retries the failed request with the chosen camera first, for this replay alone.
                    if (_failedRequest is { } pending)
                    {
                        // The preferred camera lasts only for this retry and is cleared even when
                        // the retry throws.
                        _preferredCameraId = fix.Camera.Id;
                        try { await PressAsync(pending); }
                        finally { _preferredCameraId = null; }
                    }
                    break;
                case ReplayFixKind.ReplayEndInstead:
                    await ReplayAsync(ReplayWhich.End);
                    break;
                default:
                    FixRequested?.Invoke(fix);
                    break;
            }
        }

        public event Action<ReplayFix>? FixRequested;

        /// <summary>Puts a held still on air, or takes it off if one is already held.</summary>
        public async Task ToggleHeldFrameAsync(HeldFrameKind kind)
        {
            if (_heldFrameId != null) { ReleaseHeldFrame(); return; }
            if (IsPlaying || IsPreparing) return;
            if (!IsRunning) Sync();

            if (ReplayCameras(1).FirstOrDefault() is not { } camera)
            {
                Refuse(EmptyBufferProblem());
                return;
            }

            var now = Host.Now;
            // A telestration freezes the latest end mark's moment, or now when there is none.
            // Other stills freeze now.
            var at = kind == HeldFrameKind.Telestration ? LatestEnd?.Time ?? now : now;
            // IsPreparing blocks replays and playback from saved replays while the still is being
            // built.
            IsPreparing = true;
            try
            {
                if (await Host.BuildHeldStillAsync(kind, camera.SourceId, at) is { } still)
                {
                    if (still.Message is { } said) Problem = ReplayProblem.Other(said);
                    LastHeldFrame = still;
                    var id = Guid.NewGuid();
                    // The override is saved before the still goes up, for release to restore.
                    _restoreOverride = Host.CommandOverrideSourceId;
                    Host.StartHeldImage(id, still.Image);
                    _heldFrameId = id;
                    IsHoldingFrame = true;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { Problem = ReplayProblem.Other(ex.Message); }
            finally { IsPreparing = false; }
        }

        /// <summary>Puts a still on air, stopping any playback and replacing a still already
        /// held. The camera override in use before the first still is kept for when it ends.</summary>
        public void HoldImage(object image)
        {
            if (_heldFrameId is { } existing) Host.ClearHeld(existing);
            // Stop runs before the override is read because ending playback puts back the camera
            // the replay replaced. The still then returns to what was on before the replay, not to
            // the replay's own camera.
            if (IsPlaying) Stop();
            var id = Guid.NewGuid();
            // Replacing one still with another keeps the override saved for the first, so
            // releasing the last still restores what was on before any still went up.
            if (_heldFrameId is null) _restoreOverride = Host.CommandOverrideSourceId;
            Host.StartHeldImage(id, image);
            _heldFrameId = id;
            IsHoldingFrame = true;
        }

        // The frame a telestration is burned into, and the still currently showing it.
        private (string RequestId, object Image)? _telestrationBase;
        private Guid? _liveTelestrationId;

        /// <summary>Remembers the frame a telestration will be burned into.</summary>
        public void RememberTelestrationFrame(string requestId, object image) => _telestrationBase = (requestId, image);

        /// <summary>Puts what a telestration has drawn so far on air, burned over its frame.
        /// Updates the still already showing it, or holds a new one.</summary>
        public void ShowLiveTelestration(string requestId, IReadOnlyList<PlayReviewStroke> strokes,
            Func<object, IReadOnlyList<PlayReviewStroke>, object?> inkOver)
        {
            // Strokes for any request other than the remembered frame's are ignored.
            if (_telestrationBase is not (var baseId, var baseImage) || baseId != requestId) return;
            if (inkOver(baseImage, strokes) is not { } inked) return;

            // The still on air is updated in place only when it is the one this telestration put
            // up; otherwise a new still is held and remembered.
            if (_heldFrameId is { } live && live == _liveTelestrationId) Host.UpdateHeldImage(live, inked);
            else
            {
                HoldImage(inked);
                _liveTelestrationId = _heldFrameId;
            }
        }

        /// <summary>Takes the still off air and puts back whatever was on before it went up.</summary>
        public void ReleaseHeldFrame()
        {
            if (_heldFrameId is not { } id) return;
            Host.ClearHeld(id);
            _heldFrameId = null;
            IsHoldingFrame = false;
            RestoreCameraOverride();
        }

        // ---- Slow-mo from the shooting phone -------------------------------------

        /// <summary>Saves a slow-motion clip sent by a phone and plays it, unless something
        /// is already on program. Clips over 30 fps are played at 30 fps.</summary>
        public void PlayPhoneSlowMotion(string path, string cameraName, double fps, double duration)
        {
            var s = Settings();
            // Phone clips over 30 fps play at 30 over their frame rate, which shows every recorded
            // frame at 30 fps: 120 fps gives 0.25, 60 fps gives 0.5. Slower clips use the
            // slow-motion setting.
            var rate = fps > 30 ? 30 / fps : s.SlowMotionRate;
            var clip = new SavedReplay(Guid.NewGuid(), path,
                L10n.Get("%@ (slow motion)", cameraName), Host.LocalNow, duration);
            _saved.Insert(0, clip);
            Host.NoteClip(clip);

            if (IsPlaying || IsPreparing || _heldFrameId != null)
            {
                Host.ShowMessage(L10n.Get("Slow-motion clip from %@ saved in Saved Replays; a replay is already on program.", cameraName));
                return;
            }
            Host.ShowMessage(L10n.Get("Playing the slow-motion clip from %@.", cameraName));
            // The fixed rate bypasses the live slow-motion pill, and the item plays silent. The
            // rate never drops below 0.05.
            Play([new PlaybackItem(path, cameraName, 0) { FixedRate = Math.Max(0.05, rate), KnownDuration = duration }], s);
        }

        // ---- Keeping and replaying -----------------------------------------------

        public void Keep(SavedReplay replay) { _saved.Insert(0, replay); Host.NoteClip(replay); }

        /// <summary>Plays one saved replay at normal speed, refusing while anything is
        /// already on program.</summary>
        public void PlayAgain(SavedReplay replay)
        {
            if (IsPlaying || IsPreparing || _heldFrameId != null) return;
            var s = Settings();
            Play([new PlaybackItem(replay.Path, replay.CameraName, s.CrowdVolume) { FixedRate = 1, KnownDuration = replay.DurationSeconds }], s);
        }

        /// <summary>Plays saved replays back to back at normal speed, in
        /// <see cref="HighlightOrder"/>. Refuses while anything is on program.</summary>
        public void PlayHighlightReel(IReadOnlySet<Guid>? only = null)
        {
            var reel = HighlightOrder(_saved, only);
            if (IsPlaying || IsPreparing || _heldFrameId != null || reel.Count == 0) return;
            var s = Settings();
            Play([.. reel.Select(r => new PlaybackItem(r.Path, r.CameraName, s.CrowdVolume) { FixedRate = 1, KnownDuration = r.DurationSeconds })], s);
        }

        /// <summary>The reel's order — oldest first — limited to <paramref name="only"/>
        /// when it is given. Null is the whole list.</summary>
        public static IReadOnlyList<SavedReplay> HighlightOrder(IReadOnlyList<SavedReplay> replays, IReadOnlySet<Guid>? only)
            => (only is not null ? replays.Where(r => only.Contains(r.Id)) : replays).Reverse().ToList();

        /// <summary>Removes a saved replay and its file. Returns the reason when it cannot.</summary>
        public string? DeleteSaved(Guid id)
        {
            if (_saved.FirstOrDefault(r => r.Id == id) is not { } replay)
                return L10n.Get("No saved replay matches that.");
            if (IsPlaying || IsPreparing || _heldFrameId != null)
                return L10n.Get("A replay is on program. Stop it first.");

            // The file goes first. When its removal fails, the entry stays listed. An entry whose
            // file is already gone is just dropped from the lists.
            if (Host.FileExists(replay.Path) && Host.RemoveFile(replay.Path) is { } failed)
                return L10n.Get("The replay file could not be moved to the Recycle Bin: %@", failed);

            _saved.RemoveAll(r => r.Id == id);
            LastWritten = LastWritten.Where(r => r.Id != id).ToList();
            if (LatestTake is { } take && take.Clips.Any(c => c.Id == id))
            {
                var clips = take.Clips.Where(c => c.Id != id).ToList();
                // A take left with no clips is dropped.
                LatestTake = clips.Count == 0 ? null : take with { Clips = clips };
            }
            return null;
        }

        // ---- Indicator state -----------------------------------------------------

        /// <summary>What the replay indicator shows while a replay plays. Null when nothing
        /// plays, the indicator is off, or an image or animation mode has no file set.</summary>
        public ReplayIndicatorSnapshot? IndicatorSnapshot()
        {
            var s = Settings();
            if (!IsPlaying || s.IndicatorMode == ReplayIndicatorMode.None) return null;
            var path = s.IndicatorMode switch
            {
                ReplayIndicatorMode.Image => s.IndicatorImagePath,
                ReplayIndicatorMode.Animation => s.IndicatorAnimationPath,
                _ => null
            };
            // Text mode needs no file; image and animation modes show nothing without one.
            if (s.IndicatorMode != ReplayIndicatorMode.Text && string.IsNullOrEmpty(path)) return null;
            return new ReplayIndicatorSnapshot(s.IndicatorMode, s.IndicatorText, path,
                s.IndicatorCorner, TolerantJson.Clamp(s.IndicatorWidthFraction, 0.05, 0.5), s.IndicatorColorHex);
        }

        public Guid? CurrentClipId => _current?.Id;
        /// <summary>The file of the clip on air.</summary>
        public string? CurrentClipPath => _current?.Path;
        public int? CurrentAngle => _current?.Angle;

        // ---- Playback ------------------------------------------------------------

        private void Play(List<PlaybackItem> items, SportsReplaySettings s, ReplayTake? take = null, bool paused = false)
        {
            // Missing files are skipped. The saved list is pruned, and the first missing path is
            // reported.
            var ready = items.Where(i => Host.FileExists(i.Path)).ToList();
            if (ready.Count < items.Count)
            {
                PruneMissingReplays();
                if (items.FirstOrDefault(i => !Host.FileExists(i.Path)) is { } first)
                    Problem = ReplayProblem.FileMissing(first.Path);
            }
            // With no file left, nothing changes and any playback already running carries on.
            if (ready.Count == 0) return;

            // The intro plays first, unless the take is only cued, and the outro last.
            var programme = new List<PlaybackItem>();
            // A cued take skips the intro so that it stops on the take's first frame.
            if (!paused && ExistingClip(s.IntroClipPath) is { } intro)
                programme.Add(new PlaybackItem(intro, L10n.Get("Replay intro"), 1) { Kind = ItemKind.Intro });
            programme.AddRange(ready);
            // The outro is kept so the queue can be rebuilt around it after an angle change.
            _playingOutro = ExistingClip(s.OutroClipPath) is { } outro
                ? new PlaybackItem(outro, L10n.Get("Replay outro"), 1) { Kind = ItemKind.Outro }
                : null;
            if (_playingOutro is not null) programme.Add(_playingOutro);

            // A new playback that replaces one already running keeps the override saved by the
            // first. Reading it again would save the replay's own camera as the one to return to.
            if (!IsPlaying) _restoreOverride = Host.CommandOverrideSourceId;
            PlayingTake = take;
            if (take is null) _playedAngles = new();
            _queue = [.. programme];
            _currentSequence = [.. programme];
            CurrentRequest = null;
            _remainingPeak = 0;
            IsPlaying = true;
            // Only the first item starts paused.
            PlayNext(paused);
        }

        private string? ExistingClip(string? path) => !string.IsNullOrEmpty(path) && Host.FileExists(path) ? path : null;

        private void PlayNext(bool paused = false)
        {
            if (_queue.Count == 0) { FinishPlayback(); return; }
            var item = _queue[0];
            _queue.RemoveAt(0);
            StartItem(item, paused);
        }

        private void StartItem(PlaybackItem item, bool paused)
        {
            var s = Settings();
            _current = item;
            if (item.Angle is { } angle) _playedAngles.Add(angle);

            // Only take clips stop at the take's out point; the intro and outro run out.
            Host.Player.SetPlaybackEnd(item.Kind == ItemKind.Clip ? PlayingTake?.OutPoint : null, item.Id);
            Host.Player.Start(item.Id, item.Name, item.Path, VolumeFor(item), RateFor(item, s), item.StartAt, paused);
        }

        private void FinishPlayback()
        {
            Host.Player.End();
            _current = null;
            _currentSequence = [];
            CurrentRequest = null;
            PlayingTake = null;
            _playingOutro = null;
            _playedAngles = new();
            IsPlaying = false;
            RestoreCameraOverride();
        }

        private void RestoreCameraOverride()
        {
            // An override already in place is left as it is; the saved one is only put back when
            // none is.
            if (_restoreOverride is { } earlier && Host.CommandOverrideSourceId is null)
                Host.ToggleCameraOverride(earlier);
            _restoreOverride = null;
        }

        // ---- Helpers -------------------------------------------------------------

        /// <summary>Up to <paramref name="count"/> cameras, the preferred or live camera first
        /// and the other buffered cameras in order behind it.</summary>
        public IReadOnlyList<ReplayCamera> ReplayCameras(int count)
        {
            var available = CamerasOverride ?? Host.BufferedCameras();
            // A preferred camera, set only while a fix retries a press, comes before the live
            // camera. The live camera is only put first when cameras are not overridden.
            var first = _preferredCameraId ?? (CamerasOverride is null ? Host.LiveCameraId : null);
            return available
                .Where(c => c.SourceId == first)
                .Concat(available.Where(c => first is null || c.SourceId != first))
                .Take(count)
                .ToList();
        }

        /// <summary>The folder for a day's replays — under the chosen root when there is one,
        /// else under the recordings folder — with the date in its name.</summary>
        public static string FolderFor(string? chosen, string recordingsFolder, DateTime day)
        {
            var date = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // With no chosen root, the date becomes a subfolder. With one, the date is appended to
            // the folder name; both dates use the yyyy-MM-dd form.
            return string.IsNullOrEmpty(chosen)
                ? Path.Combine(recordingsFolder, "PelvaLia Replays", date)
                : Path.Combine(chosen, "PelvaLia Replays " + date);
        }

        private string ReplaysFolder()
        {
            // The override folder is created here; otherwise the host picks the folder.
            if (ReplaysFolderOverride is { } chosen)
            {
                // Only an override folder is created here.
                Directory.CreateDirectory(chosen);
                return chosen;
            }
            return Host.ReplaysFolder();
        }

        private sealed record PlaybackItem(string Path, string Name, double Volume)
        {
            public Guid Id { get; init; } = Guid.NewGuid();
            public double? FixedRate { get; init; }
            public ItemKind Kind { get; init; } = ItemKind.Clip;
            public double StartAt { get; init; }
            public int? Angle { get; init; }
            public double? KnownDuration { get; init; }

            /// <summary>The same item under a fresh id, to be played again.</summary>
            public PlaybackItem Again() => this with { Id = Guid.NewGuid() };
        }

        private enum ItemKind
        {
            Intro = 0,
            Clip = 1,
            Outro = 2,
        }

        private enum TrimEdge
        {
            Start = 0,
            End = 1,
        }
    }
}
