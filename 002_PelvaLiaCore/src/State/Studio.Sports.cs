using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Settings;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PelvaLia.Core.State;

/// <summary>Shared application state bag.</summary>
public partial class Studio : ObservableObject, IDisposable
{
    #region ── Composer Sports modules ───────────────────────────────────

    /// <summary>The saved player/game-graphics library — composer actions
    /// reference names.</summary>
    public Sports.PlayerGraphicsController SportsTeams
        => _sportsTeams ??= new Sports.PlayerGraphicsController(
            new Sports.TeamLibraryStore(
                Sports.TeamLibraryStore.DefaultPath(Paths.AppDataDirectory)),
            // The clock the presets' schedule/expiry windows measure
            // against — the same sports timebase the bugs animate on.
            () => SportsNow,
            () => SportsScoreboardSettings,
            // The game card's score line reads the live board.
            () => SportsScoreboard.Board,
            // A helper roll applies through the scoreboard's own scorer.
            (side, points) => SportsScoreboard.AdjustScore(side, points),
            // A saved helper line becomes a scorer entry in the archive.
            (side, number) => SportsArchive.NoteScorer(side, number));

    /// <summary>The board text recognizer the simple machines read
    /// through; null when none is wired.</summary>
    public Sports.IBoardTextRecognizer? SportsBoardOcr { get; set; }

    /// <summary>The simple-machine controls. The host wires the live-buffer
    /// snapshot and the message hook.</summary>
    public Sports.SportsMachines SportsMachines
        => _sportsMachines ??= new Sports.SportsMachines(
            () => SportsScoreboardSettings,
            () => SportsMultiStripSettings,
            () => SportsBoardReaderSettings,
            () => SportsScoreboardSettings.Sport,
            SportsScoreboard,
            SportsStrips,
            // The newest CPU frame of a camera source.
            id => Source(id)?.LatestFrame?.ReadCpuCopy(),
            () => SportsBoardOcr,
            m => SportsMessage?.Invoke(m),
            () => Clock.UtcNow,
            () => SportsReplay?.Host.ReplaysFolder()
                  ?? System.IO.Path.Combine(Paths.AppDataDirectory, "Replays"),
            Timers, () => SportsNow);

    /// <summary>The vertical clip recorder — wired by the host; null
    /// means unavailable.</summary>
    public Sports.IVerticalClipWriter? VerticalClips { get; set; }

    /// <summary>The sponsor-media decoder seam — wired by the host; null
    /// means sponsor media cannot be shown.</summary>
    public Sports.ISponsorMedia? SponsorMedia { get; set; }

    /// <summary>The sponsor workflow shared by the file management panel
    /// and the live sponsor surface. Null until the game flow attaches
    /// and a sponsor-media decoder is wired.</summary>
    public Sports.SponsorAssets? SponsorAssets
    {
        get
        {
            var flow = SportsFlow;
            if (flow is null || SponsorMedia is null) return null;
            // A null result is never cached, so wiring SponsorMedia later still yields an instance
            // on the next read.
            return _sponsorAssets ??= new Sports.SponsorAssets(flow, SponsorMedia);
        }
    }

    /// <summary>The shared multi-strip controller — ordered tiles
    /// looping under the Multi-Strip layers, on the same sports timebase
    /// every bug animates on.</summary>
    public Sports.MultiStripController SportsStrips
        => _sportsStrips ??= new Sports.MultiStripController(() => SportsNow);

    /// <summary>The composer's event runtime.</summary>
    public Sports.EventController SportsEvents
        => _sportsEvents ??= new Sports.EventController(new EventHost(this));

    /// <summary>The sponsor store under the app-data folder.</summary>
    public Sports.SponsorStore SportsSponsorStore
        => new(Sports.SponsorStore.DefaultFolder(Paths.AppDataDirectory));

    /// <summary>Attaches the sports replay controller over the given host.
    /// Replaces any previous controller.</summary>
    public Sports.ReplayController AttachSportsReplay(Sports.IReplayHost host)
    {
        // CrowdAudioKeys takes the method rather than its result, so role changes in settings are
        // seen without reattaching.
        SportsReplay = new Sports.ReplayController(host)
        {
            ArchivesMarks = true,
            CrowdAudioKeys = SportsCrowdAudioKeys,
        };
        // Sync runs only after the property is set, so anything it triggers sees the new
        // controller.
        SportsReplay.Sync(null);  // pick up the saved camera roster
        return SportsReplay;
    }

    /// <summary>The audio source keys tagged as crowd in the persisted
    /// audio source roles.</summary>
    public IReadOnlySet<string> SportsCrowdAudioKeys() =>
        Settings.AudioSourceRoles
            .Where(r => r.Value == AudioSourceRole.Crowd)
            .Select(r => r.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>Reveals a recorded file in the OS file manager. Null
    /// headless.</summary>
    public Func<string, string>? RecycleFile { get; set; }

    /// <summary>Attaches the game flow — replaces any previous flow.</summary>
    public Sports.GameFlowController AttachSportsFlow(Sports.IGameFlowHost host)
    {
        // This drops the cached sponsor workflow. Without it, SponsorAssets would keep serving one
        // bound to the replaced flow.
        _sponsorAssets = null;  // next read binds to the fresh flow
        return SportsFlow = new Sports.GameFlowController(host, SportsSponsorStore);
    }

    /// <summary>Attaches the play review — replaces any previous
    /// review.</summary>
    public Sports.PlayReviewController AttachSportsReview(Sports.IPlayReviewHost host)
        => SportsReview = new Sports.PlayReviewController(host);

    /// <summary>Attaches the commentary controller and wires its talk
    /// state into the return mix.</summary>
    public Sports.CommentaryController AttachSportsBooth(Sports.IBoothAudio booth)
    {
        SportsCommentary = new Sports.CommentaryController(
            booth, () => SportsCommentarySettings);
        // The handler is attached to the new controller only. A replaced controller keeps its own
        // subscription.
        SportsCommentary.TalkingChanged += on => SportsReturnFeed.IsTalking = on;
        return SportsCommentary;
    }

    /// <summary>Starts the replay self-test over the cameras the running
    /// replay buffer holds (none when no replay is running) — returns
    /// whether it started. The summary is shown as a transient message
    /// and the full report is logged when the test finishes.</summary>
    public bool StartSportsReplaySelfTest()
    {
        // The self-test shares the replay output surface, so it refuses to start while a replay is
        // playing, preparing or holding a frame, or while a previous test is still running.
        if (SportsReplaySelfTest.IsRunning || SportsReplay?.IsPlaying == true
            || SportsReplay?.IsPreparing == true || SportsReplay?.IsHoldingFrame == true)
            return false;   // never fight a real replay for the shared surface
        var replay = SportsReplay;
        // Without a running replay, the cameras, buffer and clock are all passed as null together.
        var cameras = replay is { IsRunning: true } ? replay.Host.BufferedCameras() : null;
        // The continuation ignores the task's outcome, so the summary and report appear even when
        // the test faults. It runs on the thread pool and posts to the dispatcher to reach the UI.
        SportsReplaySelfTest.RunAsync(
            cameras is null ? null : replay!.Host.Buffer,
            cameras,
            cameras is null ? null : () => replay!.Host.Now)
            .ContinueWith(_ => Dispatcher.Post(() =>
            {
                ShowTransientMessage(SportsReplaySelfTest.Summary(),
                    Preferences.GetDouble("sports.noticeSeconds", 3.0));
                Log.Info("Sports", "Replay self-test finished:\n" + SportsReplaySelfTest.TextReport());
            }), TaskScheduler.Default);
        return true;
    }

    /// <summary>The sports return feed mix, built lazily; talkback to the
    /// remote return follows the commentary settings.</summary>
    public Sports.ReturnFeedMix SportsReturnFeed
        => _sportsReturnFeed ??= new Sports.ReturnFeedMix
        {
            TalkbackToRemote = () => SportsCommentarySettings.TalkbackToRemote,
        };

    /// <summary>Whether the sports return feed should run — the send
    /// setting while the scoreboard module is unlocked.</summary>
    public bool SportsWantsReturnFeed =>
        SportsCommentarySettings.SendReturnFeed
        && ModuleUnlocked("sportsScoreboard");

    /// <summary>Wires the sports module to the companion camera link:
    /// messages, headshots and slow-motion clips from companion devices
    /// are handled by a <see cref="Sports.SportsCompanionBridge"/>.</summary>
    public Sports.SportsCompanionBridge AttachSportsCompanion(
        Companion.Link.CompanionCameraManager manager,
        Action<Guid, string, IReadOnlyDictionary<string, string>> send,
        Func<IReadOnlyList<Guid>> nextDevices,
        Sports.SportsCompanionHost? media = null)
    {
        // A supplied host has all of these members overwritten. Only the ones not set here keep
        // the caller's values.
        var resolvedMedia = media ?? new Sports.SportsCompanionHost();
        resolvedMedia.Scoreboard = () => SportsScoreboard;
        resolvedMedia.Replay = () => SportsReplay;
        resolvedMedia.ScoreboardSettings = () => SportsScoreboardSettings;
        resolvedMedia.ReplaySettings = () => SportsReplaySettings;
        resolvedMedia.ReviewSettings = () => SportsReviewSettings;
        resolvedMedia.ReplayUnlocked = () => ModuleUnlocked("sportsReplay");
        resolvedMedia.ScoreboardUnlocked = () => ModuleUnlocked("sportsScoreboard");
        resolvedMedia.Now = () => SportsNow;
        // A camera counts as connected only when it also holds a connection id.
        resolvedMedia.ConnectedDeviceIds = () => manager.RegisteredCameras
            .Where(c => c.IsConnected && c.ConnectionId.HasValue)
            .Select(c => c.DeviceId).ToList();
        resolvedMedia.NextDeviceIds = nextDevices;
        // Unnamed devices fall back to their id in hyphenated "D" form.
        resolvedMedia.DeviceName = id => manager.Camera(id)?.AssignedName ?? id.ToString("D");
        resolvedMedia.Send = send;
        // The device time projected onto the host clock; unknown until a
        // usable projection exists.
        resolvedMedia.HostTimeOf = (device, deviceTime) =>
        {
            // NaN is the fallback for no projection, so NaN maps to null and never reaches callers
            // as a time.
            double host = manager.ClockSync.HostTime(deviceTime, device, Double.NaN);
            return Double.IsNaN(host) ? null : host;
        };
        resolvedMedia.Transient = m => SportsMessage?.Invoke(m);
        resolvedMedia.HeadshotsFolder = () => SportsTeams.HeadshotsFolder;
        // With no replay attached, this yields an empty string instead of a folder.
        resolvedMedia.ReplaysFolder = () => SportsReplay?.Host.ReplaysFolder() ?? "";
        // This is local wall time, unlike the UTC clock the machines use.
        resolvedMedia.LocalNow = () => DateTime.Now;
        resolvedMedia.LogError = m => Log.Error("Sports", m);
        _sportsCompanion = new Sports.SportsCompanionBridge(resolvedMedia, manager.Modes);
        // These handlers read _sportsCompanion at call time, so they reach whichever bridge was
        // attached last.
        manager.SportsMessage += (message, camera) => _sportsCompanion.Handle(message, camera);
        manager.HeadshotReceived += (data, payload, _) =>
            _sportsCompanion.HandleHeadshot(data, payload);
        // A slow-motion clip resolves onto its carrying device. True = accepted.
        manager.SlowMotionClipReceived = (data, link) =>
        {
            // A clip whose connection maps to no registered camera is rejected (false) without
            // reaching the bridge.
            var cam = manager.CameraForConnection(link);
            return cam != null &&
                _sportsCompanion.HandleSlowMotionClip(data, cam.DeviceId);
        };
        manager.SlowMotionClipFileReceived = (path, link) =>
        {
            var cam = manager.CameraForConnection(link);
            return cam != null &&
                _sportsCompanion.HandleSlowMotionClipFile(path, cam.DeviceId);
        };
        return _sportsCompanion;
    }

    /// <summary>The scoreboard fields overlay templates read. Only
    /// <c>scoreAvailable = false</c> until the scoreboard module
    /// unlocks.</summary>
    public IReadOnlyDictionary<string, string> SportsScoreFields()
    {
        // While the scoreboard module is locked, templates get this single field and none of the
        // score keys.
        if (!ModuleUnlocked("sportsScoreboard"))
            return new Dictionary<string, string> { ["scoreAvailable"] = "false" };
        var s = SportsScoreboardSettings;
        var card = SportsScoreboard;
        var def = Sports.SportKindInfo.Definition(s.Sport);
        // The clock counts as running if either the manual clock or the board clock runs.
        // Left/right sports name the sides "left"/"right" instead of "home"/"away".
        return new Dictionary<string, string>
        {
            ["scoreAvailable"] = "true",
            ["scoreHomeName"] = s.FirstShortName,
            ["scoreAwayName"] = s.SecondShortName,
            ["scoreHomeScore"] = card.Board.First.Score.ToString(),
            ["scoreAwayScore"] = card.Board.Second.Score.ToString(),
            ["scoreClock"] = Sports.ScoreboardController.ClockText(card.ClockSeconds(SportsNow)) ?? "",
            ["scoreClockRunning"] = card.IsManualClockRunning || card.Board.ClockRunning ? "true" : "false",
            // Scorebug visibility plus the sport's side naming and
            // whether a shot clock exists.
            ["scorebugVisible"] = card.IsScorebugVisible ? "true" : "false",
            ["scoreHomeSide"] = def.Sides == Sports.SportSides.LeftRight ? "left" : "home",
            ["scoreAwaySide"] = def.Sides == Sports.SportSides.LeftRight ? "right" : "away",
            ["scoreHasShotClock"] = def.HasShotClock ? "true" : "false",
        };
    }

    /// <summary>Clears the live game across the scoreboard, flow, review,
    /// team library and archive.</summary>
    public void SportsNewGame()
    {
        // The scoreboard and team library always reset. Flow and review reset only when attached,
        // and the flow restarts for the sport currently set in the scoreboard settings.
        SportsScoreboard.NewGame();
        SportsFlow?.NewGame(SportsScoreboardSettings.Sport);
        SportsReview?.NewGame();
        SportsTeams.NewGame();
        SportsArchive.NewGame();
    }

    /// <summary>The composer's pack-action registry, built lazily over the
    /// Studio's own live resources.</summary>
    public Creators.PackActionRegistry PackActionKeys
        => _packRegistry ??= BuildPackActionRegistry();

    /// <summary>Surfaces a pack action's failure reason for a
    /// device.</summary>
    public Action<Guid, string>? PackActionFailed { get; set; }

    /// <summary>Puts full pack-action support on this app's composer and
    /// exposes the live score fields to script conditions.</summary>
    public void EnablePackActions()
    {
        PackActions = PackActionKeys;
        // The device is captured per run so a failure reason is reported against the device that
        // asked.
        PackActionRunner = (id, device) => PackActionKeys.Run(
            id, reason => PackActionFailed?.Invoke(device, reason));
        // This assigns the method, not a snapshot, so each read recomputes the fields from live
        // state.
        ScoreStateFields = SportsScoreFields;
    }

    private void RegisterSportsPackActions(Creators.PackActionRegistry r)
    {
        r.Register("sports.replay", ReplayAction, null);
        r.Register("sports.slowReplay", SlowReplayAction, null);
        r.Register("sports.stopReplay", StopReplayAction, null);
        r.Register("sports.markMoment", MarkMomentAction, null);
        r.Register("sports.highlightReel", HighlightReelAction, null);
        r.Register("sports.homePlus1", HomePlusOneAction, null);
        r.Register("sports.awayPlus1", AwayPlusOneAction, null);
        r.Register("sports.homeMinus1", HomeMinusOneAction, null);
        r.Register("sports.awayMinus1", AwayMinusOneAction, null);
        r.Register("sports.scorebug", ScorebugAction, ScorebugActionAccepts);
        r.Register("sports.clock", ClockAction, ClockActionAccepts);
        r.Register("sports.shotClockReset", ShotClockResetAction, null);
        r.Register("sports.scoringPlay", ScoringPlayAction, null);
        r.Register("sports.halftime", HalftimeAction, HalftimeActionAccepts);
        r.Register("sports.commercialBreak", CommercialBreakAction, CommercialBreakActionAccepts);
        r.Register("sports.timeout", TimeoutAction, TimeoutActionAccepts);
        r.Register("sports.playerGraphic", PlayerGraphicAction, PlayerGraphicActionAccepts);
        r.Register("sports.gameCard", GameCardAction, null);
        r.Register("sports.gamePreview", GamePreviewAction, null);
        r.Register("sports.holdFrame", HoldFrameAction, HoldFrameActionAccepts);
        r.Register("sports.multiStrip", MultiStripAction, MultiStripActionAccepts);
        r.Register("sports.officialReview", OfficialReviewAction, OfficialReviewActionAccepts);
        r.Register("sports.talkback", TalkbackAction, TalkbackActionAccepts);
        r.Register("sports.ticker", TickerAction, TickerActionAccepts);
        // The pad card names its pad by key; the player reports why it could not start.
        r.Register("sports.soundPad", (key, done) =>
        {
            if (SportsAudio.Pads.FirstOrDefault(p => p.Key == key) is not { } pad || SoundPads is not { } player)
                done(Localization.L10n.Get("That sound pad is not available."));
            else if (player.Toggle(pad) is { } problem) done(problem);
        }, key => SoundPads?.IsPlaying(key) == true);
    }

    private Creators.PackActionRegistry BuildPackActionRegistry()
    {
        // The lookups are delegates, so overlays, pads and companions are read when an action
        // asks, not when the registry is built.
        var registry = new Creators.PackActionRegistry(new Creators.PackActionLookups
        {
            ModuleUnlocked = id => ModuleUnlocked(id),
            Overlays = () => Overlays.Select(o => (o.Id, o.Name, o.Type)).ToList(),
            Movements = () => PackMovements(),
            SoundPads = () => SportsAudio.Pads.Select(p => (p.Key, p.Name, p.IsHidden)).ToList(),
            Companions = PackCompanions,
        });
        // Sports actions are registered before the creator actions.
        RegisterSportsPackActions(registry);
        RegisterCreatorPackActions(registry);
        return registry;
    }

    /// <summary>Measures an image file's size; null when unknown.</summary>
    public Func<string, (double, double)?>? SportsImageSize { get; set; }

    /// <summary>Whether a render layer is one of the sports graphics
    /// overlay slots.</summary>
    public static bool IsSportsGraphicLayer(RenderLayer layer)
        => layer.Kind == LayerKind.Overlay
           && layer.ContentKey.StartsWith(SportsSlotPrefix, StringComparison.Ordinal);

    private IEnumerable<string> SportsActiveSlots()
    {
        // The slot list is copied inside the lock, so callers enumerate a copy rather than the
        // live dictionary after the lock is released.
        lock (_sportsSlots)
            return _sportsSlots.Values.SelectMany(s => s).ToList();
    }

    /// <summary>Builds the sports graphics frame for a render instant,
    /// reusing the frame already built for the same instant.</summary>
    private Sports.Graphics.SportsGraphicsFrame SportsFrame(double now,
        IReadOnlyList<Sports.MultiStripTile> tiles)
    {
        // Only these four exception kinds are swallowed, turning a failed corner lookup into null
        // so the rest of the frame still builds. Any other exception propagates to the caller.
        RectD? SafeRect(Func<RectD?> take)
        {
            try
            {
                return take();
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException
                or NullReferenceException or IndexOutOfRangeException)
            {
                return null;
            }
        }

        double t = SportsNow;
        // The cache is keyed on the render instant `now`, but every graphic below is built on the
        // sports clock `t`. A repeat call for the same instant reuses the frame and only reapplies
        // the strip tiles, which the caller may pass differently each time.
        if (_sportsFrame is { } cached && cached.Item1 == now)
            return WithSportsStrips(cached.Item2, tiles, t);
        var scoreboardSettings = SportsScoreboardSettings;
        bool unlocked = ModuleUnlocked("sportsScoreboard");
        var theme = new Sports.SportsGraphicTheme(scoreboardSettings.ActiveDesign);
        // The player graphic and its opacity come from one snapshot, so the two stay consistent.
        // With no snapshot the opacity is 0.
        var player = SafeSnapshot(() => SportsPlayerGraphic(t));
        var flowSettings = SportsGameFlowSettings;
        var flow = SportsFlow;
        var frame = new Sports.Graphics.SportsGraphicsFrame
        {
            Scorebug = SafeSnapshot(() => SportsScorebug(scoreboardSettings, unlocked, theme, t)),
        };
        frame = frame with { Player = player?.Item1 };
        frame = frame with { PlayerOpacity = player?.Item2 ?? 0 };
        frame = frame with { Theme = theme };
        frame = frame with { Events = SafeSnapshot(() => SportsEventGraphics(t)) };
        // The flow is read once into a local, so the null check and the lambdas all see the same
        // controller even if a new flow is attached meanwhile.
        frame = frame with { Flow = flow is null ? null : SafeSnapshot(() => SportsFlowGraphics(flow, flowSettings, t)) };
        frame = frame with { Replay = SafeSnapshot(() => SportsReplayIndicator(t)) };
        frame = frame with { CommercialPlaying = flow?.IsPlayingCommercial ?? false };
        frame = frame with
        {
            CommercialCorner = flow is not null
                ? SafeRect(() => SportsCommercialCorner(flow, flowSettings))
                : null,
        };
        frame = frame with { ScorebugOverCommercials = flowSettings.ShowScorebugDuringCommercials };
        // The cached frame holds no strips. They are layered on per call, so the cache must never
        // hold the result of WithSportsStrips.
        _sportsFrame = (now, frame);
        return WithSportsStrips(frame, tiles, t);
    }

    #endregion
}
