/*
 * Adapts the Studio and the host-supplied SportsMediaHooks into three host interfaces: one for
 * replay, one for game flow and one for Play Review. Each adapter holds the studio and hooks given
 * to its constructor. It forwards reads to the studio's settings, clock, archive and unlock gates,
 * and forwards media work to the hooks. The replay and review hosts both set the studio's command
 * override and then call Changed. The review host keeps the last mirror it created.
 * StartReviewImageOverride and SaveFinalFrame act only after CreateMirrorAsync has supplied that
 * mirror.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PelvaLia.Core.Models;
using PelvaLia.Core.Recording;
using PelvaLia.Core.Sports;

namespace PelvaLia.Core.State
{
    /// <summary>
    /// The studio state the replay controller reads. Going LIVE clears the command
    /// override; start-shot cutting sets the command override directly.
    /// </summary>
    public sealed class StudioReplayHost : IReplayHost
    {
        private readonly Studio _studio;
        private readonly SportsMediaHooks _media;

        public StudioReplayHost(Studio studio, SportsMediaHooks media)
        {
            _studio = studio;
            _media = media;
        }

        /// <summary>
        /// The value is in seconds, taken from the studio clock's Monotonic span. The review host
        /// reads the same source, so times from the two hosts can be compared.
        /// </summary>
        public double Now => _studio.Clock.Monotonic.TotalSeconds;   // appUptime
        /// <summary>
        /// Negative waits are clamped to zero. Without the clamp, -0.001 s would become TimeSpan -1
        /// ms, which Task.Delay treats as an infinite wait, and other negative values would throw.
        /// </summary>
        public Task DelayAsync(double seconds, CancellationToken ct = default)
            => Task.Delay(TimeSpan.FromSeconds(Math.Max(0, seconds)), ct);

        public IReplayBuffer Buffer => _media.Buffer;
        public IReplayPlayer Player => _media.Player;
        public SportsReplaySettings? ReplaySettings => _studio.SportsReplaySettings;
        public void SettingsChanged() => _studio.SportsSettingsChanged();

        public SportKind Sport => _studio.SportsScoreboardSettings.Sport;
        public bool ReplayUnlocked => _studio.ModuleUnlocked("sportsReplay");

        public bool SpeedRampWanted => _studio.SpeedRampWanted;
        // The clip menu's camera list matches the buffered assigned non-graphic cameras,
        // in the operator's cameras order.
        public IReadOnlyList<ReplayCamera> BufferedCameras() => StudioReplayCameras.Buffered(_studio, _media.Buffer);
        /// <summary>
        /// This counts every usable camera, including unassigned and graphic ones, so it can be
        /// larger than the BufferedCameras list.
        /// </summary>
        public int ConnectedCameraCount => _studio.Cameras.Count(c => _studio.IsSourceUsable(c.Id));

        /// <summary>
        /// The buffer's program feed id has no settings entry, so it gets the fixed name "Program".
        /// </summary>
        public string CameraName(Guid id) => id == IReplayBuffer.ProgramFeedId
            ? "Program" : _studio.Settings.CameraDisplayName(id);

        /// <summary>LIVE = the source that would be ON PROGRAM without a clip.</summary>
        public Guid? LiveCameraId => _studio.ProgramSourceId;
        public Guid? CommandOverrideSourceId => _studio.CommandOverrideSourceId;
        public void ToggleCameraOverride(Guid id)
        {
            // Pressing the camera that is already the override clears it; any other id replaces
            // the override. Changed then tells the studio that its state moved.
            _studio.CommandOverrideSourceId =
                _studio.CommandOverrideSourceId == id ? null : id;
            _studio.Changed();
        }

        public string ReplaysFolder()
        {
            // When no recording directory resolves, the path falls back to the user's Videos
            // folder. CreateDirectory does nothing if the folder already exists, so callers always
            // get a folder that exists.
            var root = RecordingConfigFactory.ResolveDirectory(_studio.Settings)
                ?? Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            var folder = Path.Combine(root, "Replays");
            Directory.CreateDirectory(folder);
            return folder;
        }

        public bool CutToStartShot()
        {
            var startShot = _studio.SportsCameraSettings.StartShot(Sport);
            // Only assigned non-graphic cameras, in the operator's order, are candidates for a
            // group's best camera.
            var cameras = _studio.Cameras
                .Where(c => c.Group.IsAssigned() && !c.IsGraphicContent).ToList();
            // The group lookup takes the first usable camera in that group. If no group camera is
            // usable, bestAny falls back to the auto switcher's current source, or null when there
            // is no switcher.
            var plan = StartShotResolver.Resolve(
                startShot,
                ready: _studio.IsSourceUsable,
                bestInGroup: letter => cameras
                    .FirstOrDefault(c => c.Group.Letter() == letter && _studio.IsSourceUsable(c.Id))?.Id,
                bestAny: () => _studio.ProgramAutoSwitcher?.CurrentSourceId);
            // When the plan has no target, the method returns false and leaves the override
            // unchanged.
            if (plan.Target is not { } target) return false;

            _studio.CommandOverrideSourceId = target;
            _studio.Changed();
            return true;
        }

        public void NoteMarker(SportsMarker marker) => _studio.SportsArchive.NoteMarker(marker);
        public void NoteClip(SavedReplay clip) => _studio.SportsArchive.NoteClip(clip);

        public Task<double?> WriteClipAsync(Guid cameraId, ReplaySpan span, string path,
            CancellationToken ct) => _media.WriteClip(cameraId, span, path, ct);

        /// <summary>The studio's recycle hook when present; otherwise a direct delete.</summary>
        public string? RemoveFile(string path)
        {
            // The result is null on success or an error message on failure; a recycle hook's own
            // result is passed through as it is.
            var recycle = _studio.RecycleFile;
            if (recycle is not null) return recycle(path);
            // Only IO and access errors become a message; any other exception reaches the caller.
            try { File.Delete(path); return null; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ex.Message; }
        }

        public bool FileExists(string path) => File.Exists(path);
        public DateTime LocalNow => DateTime.Now;

        /// <summary>The host's held still, or none when the hook is absent.</summary>
        public Task<HeldStill?> BuildHeldStillAsync(HeldFrameKind kind, Guid cameraId, double time)
            => _media.BuildHeldStill?.Invoke(kind, cameraId, time)
               ?? Task.FromResult<HeldStill?>(null);

        /// <summary>The held still goes on as a PROGRAM IMAGE OVERRIDE until released.</summary>
        public void StartHeldImage(Guid id, object image)
        {
            // Images that are not BgraImage, or a missing layer, are ignored without error.
            if (image is BgraImage still)
                _media.ProgramImage?.Show(id, still);
        }

        public void UpdateHeldImage(Guid id, object image)
        {
            // The still is redrawn only while the layer still shows this id, so an update that
            // arrives after ClearHeld cannot bring it back.
            if (image is BgraImage still && _media.ProgramImage?.IsShowing(id) == true)
                _media.ProgramImage.Show(id, still);
        }

        public void ClearHeld(Guid id) => _media.ProgramImage?.Clear(id);

        /// <summary>
        /// The notice lasts for the "sports.noticeSeconds" preference, or 3 seconds when that
        /// preference is unset.
        /// </summary>
        public void ShowMessage(string text)
            => _studio.ShowTransientMessage(text, _studio.Preferences.GetDouble("sports.noticeSeconds", 3));
    }

    /// <summary>
    /// The studio state the game flow reads — the commercial player, the scoreboard,
    /// the unlock gates.
    /// </summary>
    public sealed class StudioGameFlowHost : IGameFlowHost
    {
        private readonly Studio _studio;
        private readonly SportsMediaHooks _media;

        public StudioGameFlowHost(Studio studio, SportsMediaHooks media)
        { _studio = studio; _media = media; }

        public double Now => _studio.Clock.Monotonic.TotalSeconds;
        public DateTime UtcNow => _studio.Clock.UtcNow;

        public bool CommercialBreakUnlocked => _studio.ModuleUnlocked("commercialBreak");
        public bool SponsorManagerUnlocked => _studio.ModuleUnlocked("sponsorManager");
        public bool SportsScoreboardUnlocked => _studio.ModuleUnlocked("sportsScoreboard");
        public SportsGameFlowSettings Flow => _studio.SportsGameFlowSettings;
        public SportsScoreboardSettings Scoreboard => _studio.SportsScoreboardSettings;
        public Scoreboard? Board => _studio.SportsScoreboard.Board;
        /// <summary>
        /// This is false when no SportsReplay exists.
        /// </summary>
        public bool ReplayPlayingOrPreparing =>
            _studio.SportsReplay is { IsPlaying: true } or { IsPreparing: true };

        /// <summary>
        /// Commercials play through the replay player from time 0, unpaused. EndCommercial calls
        /// the player's End with no id.
        /// </summary>
        public void StartCommercial(Guid id, string name, string path, double volume, double rate)
            => _media.Player.Start(id, name, path, volume, rate, startAt: 0, paused: false);
        public void EndCommercial() => _media.Player.End();
        public void SetCommercialVolume(Guid id, double volume)
            => _media.Player.SetVolume(id, volume);

        public void NoteCard(string name, bool final) => _studio.SportsArchive.NoteCard(name, final);
        public bool FileExists(string path) => File.Exists(path);

        /// <summary>The platform's main-thread hop.</summary>
        public void Post(Action action) => _studio.Dispatcher.Post(action);
    }

    /// <summary>
    /// The studio state Play Review reads — buffered cameras, review clips and proxies,
    /// the review mirror, the review stations and the program image override.
    /// </summary>
    public sealed class StudioPlayReviewHost : IPlayReviewHost
    {
        /// <summary>
        /// Thrown when the host supplies no proxy or mirror hook.
        /// </summary>
        private const string NotPorted = "Review Stations are not available yet in PelvaLia for Windows.";

        private readonly Studio _studio;
        private readonly SportsMediaHooks _media;
        /// <summary>
        /// The bridge is fetched on each use, so a bridge created later is picked up. A null bridge
        /// grants no review roles.
        /// </summary>
        private readonly Func<SportsCompanionBridge?> _bridge;
        /// <summary>
        /// This holds the last mirror from CreateMirrorAsync; each call replaces it.
        /// </summary>
        private IPlayReviewMirror? _mirror;
        private ReviewImagePump? _pump;
        /// <summary>
        /// This records the command override at the moment the review image override starts;
        /// IsStillOverride compares against it.
        /// </summary>
        private Guid? _overrideCommandSource;

        public StudioPlayReviewHost(Studio studio, SportsMediaHooks media, Func<SportsCompanionBridge?> bridge)
        {
            _studio = studio;
            _media = media;
            _bridge = bridge;
        }

        public double Now => _studio.Clock.Monotonic.TotalSeconds;
        public DateTime UtcNow => _studio.Clock.UtcNow;
        public Task DelayAsync(double seconds, CancellationToken ct = default)
            => Task.Delay(TimeSpan.FromSeconds(Math.Max(0, seconds)), ct);

        public bool PlayReviewUnlocked => _studio.ModuleUnlocked("sportsReplay");
        public PlayReviewSettings Settings => _studio.SportsReviewSettings;
        public SportsScoreboardSettings Scoreboard => _studio.SportsScoreboardSettings;
        public SportKind Sport => _studio.SportsScoreboardSettings.Sport;
        public Scoreboard? Board => _studio.SportsScoreboard.Board;

        public void SetTimeoutsLeft(ScoreSide side, int value)
            => _studio.SportsScoreboard.Apply(new ScoreValue.Int(value), ScoreField.TimeoutsLeft(side),
                GameEventSource.OperatorDesk, false);

        public bool ReplayRunning => _studio.SportsReplay?.IsRunning ?? false;
        /// <summary>
        /// The memory budget is recomputed from the GC's available-memory figure on every sync.
        /// </summary>
        public void SyncReplay() => _studio.SportsReplay?.Sync(null, SportsMemory.Budget());

        public IReplayBuffer Buffer => _media.Buffer;

        /// <summary>The live camera first, then the other buffered cameras; the Program feed
        /// when no camera is buffered.</summary>
        public IReadOnlyList<ReplayCamera> ReplayCameras(int count)
        {
            var live = _studio.ProgramSourceId;
            var buffered = StudioReplayCameras.Buffered(_studio, _media.Buffer);
            // The live camera comes first, then the rest in operator order. For example, with A, B
            // and C buffered, B live and count 2, the result is B, A. Max(1, count) makes a count
            // of zero or less still return one camera.
            var cameras = buffered.Where(c => c.SourceId == live)
                .Concat(buffered.Where(c => c.SourceId != live))
                .Take(Math.Max(1, count))
                .ToList();
            // The Program feed is used only when no camera is buffered and the feed has frames.
            // The list can still come back empty.
            if (cameras.Count == 0 && _media.Buffer.NewestTime(IReplayBuffer.ProgramFeedId) is not null)
                cameras.Add(new ReplayCamera(IReplayBuffer.ProgramFeedId, "Program", 0));
            return cameras;
        }

        public double? LatestActionStart => _studio.SportsReplay?.LatestStart?.Time;

        public string ReviewFolder()
        {
            var root = RecordingConfigFactory.ResolveDirectory(_studio.Settings)
                ?? Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            var folder = Path.Combine(root, "Replays", "Reviews");
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Writes the span; returns the time the written clip starts at (the span
        /// start, or the buffer's oldest frame when that is later).</summary>
        public async Task<double?> WriteFullQualityAsync(Guid cameraId, ReplaySpan span, string path,
            CancellationToken ct)
        {
            // A null from the writer means no clip was written.
            var written = await _media.WriteClip(cameraId, span, path, ct);
            if (written is null) return null;
            // Frames older than the buffer's oldest are gone. With span 10–20 and the oldest frame
            // at 12, the clip starts at 12.
            return _media.Buffer.OldestTime(cameraId) is { } oldest
                ? Math.Max(span.Start, oldest)
                : span.Start;
        }

        /// <summary>
        /// With no hook, the throw happens in the call itself, not as a faulted task.
        /// </summary>
        public Task<ProxySource?> DescribeProxySourceAsync(string path)
            => _media.DescribeProxy?.Invoke(path) ?? throw new NotSupportedException(NotPorted);

        public Task WriteProxyAsync(string source, string target, PlayReviewProxyPlan plan,
            double keyframeSeconds, CancellationToken ct)
            => _media.WriteProxy?.Invoke(source, target, plan, keyframeSeconds, ct)
               ?? throw new NotSupportedException(NotPorted);

        public Task<IPlayReviewMirror> CreateMirrorAsync(IReadOnlyDictionary<int, (string path, double start)> clips,
            double reviewDuration, double reportInterval)
        {
            var create = _media.CreateMirror ?? throw new NotSupportedException(NotPorted);
            // The new mirror is stored before it is returned, so later override and final-frame
            // calls use it.
            return Task.FromResult<IPlayReviewMirror>(_mirror = create(clips, reviewDuration, reportInterval));
        }

        /// <summary>
        /// Only connected devices that have a connection id and were granted the "review" role are
        /// listed. The list is empty when there is no companion.
        /// </summary>
        public IReadOnlyList<ReviewDevice> ReviewDevices()
            => _studio.Companion?.Manager.RegisteredCameras
                   .Where(c => c.IsConnected && c.ConnectionId is not null
                       && (_bridge()?.IsRoleGranted("review", c.DeviceId) ?? false))
                   .Select(c => new ReviewDevice(c.DeviceId, c.AssignedName, c.ConnectionId!.Value))
                   .ToList()
               ?? new List<ReviewDevice>();

        public Task<bool> SendAsync(string type, IReadOnlyDictionary<string, string> payload, Guid connectionId)
        {
            // Delivery is not reported, so this always returns true; an unknown connection id is
            // dropped.
            SendToConnection(type, payload, connectionId);
            return Task.FromResult(true);
        }

        public byte[] ReadFile(string path) => File.ReadAllBytes(path);

        public void SendToConnection(string type, IReadOnlyDictionary<string, string> payload, Guid connectionId)
        {
            var manager = _studio.Companion?.Manager;
            if (manager is null) return;
            var camera = manager.RegisteredCameras.FirstOrDefault(c => c.ConnectionId == connectionId);
            if (camera is not null)
                manager.SendMessageToDevice(camera.DeviceId, type, payload);
        }

        public void KeepReplay(SavedReplay replay) => _studio.SportsArchive.NoteClip(replay);
        public void BroadcastSportsState() => _bridge()?.BroadcastIfChanged(false);

        public Guid? CommandOverrideSourceId => _studio.CommandOverrideSourceId;
        public void ToggleCameraOverride(Guid id)
        {
            _studio.CommandOverrideSourceId =
                _studio.CommandOverrideSourceId == id ? null : id;
            _studio.Changed();
        }

        /// <summary>Pumps the review mirror's frames onto the program image layer.</summary>
        public void StartReviewImageOverride(Guid id)
        {
            // Any running pump is stopped first, so two pumps never write to the layer. If the
            // layer or the mirror is missing, no new pump starts.
            _pump?.Stop();
            _pump = null;
            if (_media.ProgramImage is not { } layer || _mirror is not { } mirror) return;

            // The override recorded here lets IsStillOverride notice when the operator changes it
            // later.
            _overrideCommandSource = _studio.CommandOverrideSourceId;
            _pump = new ReviewImagePump(layer, mirror,
                (seconds, ct) => Task.Delay(TimeSpan.FromSeconds(seconds), ct));
            _pump.Start(id);
        }

        public void ClearReviewImageOverride(Guid id)
        {
            // The layer is cleared for this id even when no pump was running.
            _pump?.Stop();
            _pump = null;
            _media.ProgramImage?.Clear(id);
        }

        /// <summary>
        /// The method is true only while the layer shows this id, the command override is unchanged
        /// since the override started, and no replay is playing. Before any start, the recorded
        /// value is null, so it matches only a null override.
        /// </summary>
        public bool IsStillOverride(Guid id)
            => _media.ProgramImage?.IsShowing(id) == true
               && _studio.CommandOverrideSourceId == _overrideCommandSource
               && _studio.SportsReplay is not { IsPlaying: true };

        public void StopReplayAndHeldFrame()
        {
            // The player is ended before the held frame is released.
            _media.Player.End();
            _studio.SportsReplay?.ReleaseHeldFrame();
        }

        public string? SaveFinalFrame(string folder, string stamp)
        {
            // The method returns null when there is no mirror, no PNG hook, a failed render, a
            // false save or an IO or access error.
            if (_mirror is not { } mirror || _media.SavePng is not { } save) return null;

            var (width, height) = mirror.NaturalSize;
            var pixels = mirror.Render(width, height);
            if (pixels is null) return null;

            // For example, the stamp "14-05-09" gives "Review 14-05-09 final frame.png".
            var path = Path.Combine(folder, "Review " + stamp + " final frame.png");
            try { return save(path, pixels, width, height) ? path : null; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        }

        /// <summary>
        /// The local 24-hour time uses hyphens instead of colons, so the stamp is valid inside
        /// Windows file names.
        /// </summary>
        public string LocalStamp => DateTime.Now.ToString("HH-mm-ss");
    }
}
