using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.ActionSchedule;
using PelvaLia.Core.Captions;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Overlays;
using PelvaLia.Core.Sports;
using PelvaLia.Core.ViewModels.Scripture;

namespace PelvaLia.Core.State;

/// <summary>The studio's small shared pieces: log category and preference keys, module gates,
/// the overlay slots it owns, scripture stepping, the action schedule and the caption translator.</summary>
public partial class Studio
{
    /// <summary>The log category for the studio's own lines.</summary>
    private const string Category = "Studio";

    // ---- preference keys ----
    private const string CueAudioProfileKey = "cueAudioProfile";
    private const string CueAudioDetailKey = "cueAudioDetail";
    private const string PrefQuickVersion = ScriptureStore.VersionKey;
    private const string PrefDisplaySceneId = ScriptureStore.SceneKey;
    private const string PrefRecentReferences = ScriptureStore.RecentKey;
    private const string PrefPreparedScriptures = ScriptureStore.PreparedKey;

    /// <summary>The content-key prefix of every sports graphics overlay slot.</summary>
    public const string SportsSlotPrefix = "sports:";

    private ActionScheduleController? _schedule;
    private CaptionTranslator? _captionTranslator;

    /// <summary>Whether the Movie Pack's cinematic effects are unlocked.</summary>
    public bool CinematicUnlocked => ModuleUnlocked("cinematic");

    /// <summary>Whether an image the graphics name (a logo, a headshot) is on disk.</summary>
    private static bool AssetExists(string path) => !string.IsNullOrEmpty(path) && File.Exists(path);

    /// <summary>Runs one sports snapshot builder; a malformed payload yields no layer instead of
    /// failing the whole frame.</summary>
    private static T? SafeSnapshot<T>(Func<T?> take)
    {
        try
        {
            return take();
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException
            or NullReferenceException or IndexOutOfRangeException)
        {
            return default;
        }
    }

    /// <summary>The frame with this call's Multi Strip tiles and their scorebugs laid on.</summary>
    private Sports.Graphics.SportsGraphicsFrame WithSportsStrips(
        Sports.Graphics.SportsGraphicsFrame frame, IReadOnlyList<MultiStripTile> tiles, double t) =>
        frame with
        {
            TileScorebugs = SafeSnapshot(() => SportsStrips.TileScorebugs(
                SportsScoreboardSettings, SportsMultiStripSettings, tiles, t)) ?? [],
        };

    /// <summary>Where the program shrinks to during a commercial, or null when it fills.</summary>
    private RectD? SportsCommercialCorner(GameFlowController flow, SportsGameFlowSettings settings) =>
        flow.CommercialCornerRect(SportsNow, settings);

    /// <summary>Prepares a full-canvas overlay slot the studio draws itself (the guest stage),
    /// redrawn only when its signature changes, and keeps it alive.</summary>
    private string StageSlot(string key, string signature, double canvasW, double canvasH, Func<DrawList> draw)
    {
        lock (_stageSlots) _stageSlots.Add(key);
        OverlayRasterizer.Prepare(new OverlayContent(
            key, $"{signature}|{canvasW:0}x{canvasH:0}", OverlayTimings.TextureDensity, draw));
        return key;
    }

    /// <summary>The overlay slots drawn outside the overlay engine, retained with its own.</summary>
    private IEnumerable<string> ExtraActiveSlots()
    {
        List<string> owned;
        lock (_stageSlots) owned = [.. _stageSlots];
        return owned.Concat(SportsActiveSlots());
    }

    // ---- scripture ----

    /// <summary>Whether the displayed verse is held on screen; the detector's host reports it.</summary>
    [ObservableProperty] private bool _scriptureHeld;

    /// <summary>Steps the visible scripture overlay one verse forward or back; false when none
    /// is visible or it is at the chapter's edge.</summary>
    public bool ScriptureNavigate(bool next)
    {
        var moved = new ScriptureService(this, Bibles, _scriptureDetector).Navigate(next ? 1 : -1);
        if (moved) Changed();
        return moved;
    }

    // ---- the action schedule ----

    /// <summary>Camera actions scheduled to run at a set time, run through <see cref="ScheduleHost"/>.</summary>
    public ActionScheduleController Schedule => _schedule ??= CreateSchedule();

    private ActionScheduleController CreateSchedule()
    {
        var h = ScheduleHost;
        h.Movement = id => Movements.Get(id);
        h.RunMovement = (movement, camera) => Ptz is { } ptz
            ? ptz.RunMovementAsync(Movements.On(movement, camera), camera)
            : Task.FromResult(MovementResult.Refused("No PTZ controller is running."));
        h.ResumeAutoSwitcher = () => AutoSwitcherResume();
        h.TakeCamera = (camera, wait, pause, note) =>
        {
            void Take() { AutoSwitcherCutTo(camera); if (pause) AutoSwitcherPause(); if (note is not null) ShowTransientMessage(note, 3); }
            if (wait is not { } limit || Ptz is not { } ptz) { Take(); return; }
            // A zone cut waits for the camera's move to settle, at most the given seconds.
            _ = Task.Run(async () =>
            {
                var end = Clock.Monotonic.TotalSeconds + limit;
                while (Clock.Monotonic.TotalSeconds < end && (ptz.IsMotionActive(camera) || ptz.IsRunningMovement(camera)))
                    await Task.Delay(100);
                Dispatcher.Post(Take);
            });
        };
        h.CameraReference = id => Settings.CameraDisplayName(id);
        h.CameraDisplayName = id => Settings.CameraDisplayName(id);
        h.ZoneName = (camera, zone) => StageZoneLabel?.Invoke(camera, zone);
        h.TransientMessage = (text, seconds) => ShowTransientMessage(text, seconds);
        h.MarkChapter = (title, detail) => Movie.Mark(PelvaLia.Core.Recording.MarkerKind.Chapter, title, detail);
        var schedule = new ActionScheduleController(Clock, Timers, h);
        // The schedule is kept in the current profile as it changes; a fired item changes it on a timer thread.
        schedule.Changed += () => Dispatcher.Post(() =>
        {
            ActionSchedule = ScheduleCodec.Encode(schedule.Items);
            Profiles.StoreActionSchedule(ActionSchedule);
        });
        // Each profile loaded later brings its own schedule; the host's start restores the first.
        ProfileLoaded += loaded => schedule.Restore(ScheduleCodec.Decode(loaded.ActionSchedule));
        return schedule;
    }

    /// <summary>Translates live captions; the engine is handed in by the platform.</summary>
    public CaptionTranslator CaptionTranslator => _captionTranslator ??= new CaptionTranslator(CaptionTranslationEngine);

    /// <summary>The translation engine the platform provides; null leaves translation off.</summary>
    public ICaptionTranslationEngine? CaptionTranslationEngine { get; set; }

    /// <summary>The companion cameras a pack action can name, by source id and display name.</summary>
    private IReadOnlyList<(Guid Id, string Name)> PackCompanions() =>
        Companion?.Manager.RegisteredCameras
            .Select(c => (c.StableSourceId, Settings.CameraDisplayName(c.StableSourceId)))
            .Distinct()
            .ToList()
        ?? [];
}
