using PelvaLia.Core.Compositing;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Sports;

/// <summary>
/// The controller for live multi-strip composition (all tiles on at once): each
/// strip's own scoreboard, its tile on program, the show/hide and time tiling of
/// those tiles while on program, and a tile enlarging by clicking it when we step
/// in from there. Pure logic — given a time (now elapsed) it yields ready-to-composite
/// tiles; the platform pipeline and the UI show the points and draw them.
/// </summary>
public sealed class MultiStripController
{
    /// <summary>Each strip's scoreboard. Consumers read it; points arrive per piste, never crossing.</summary>
    public IReadOnlyDictionary<string, Scoreboard> Boards => _boards;

    private readonly Func<double> _now;
    private readonly Dictionary<string, Scoreboard> _boards = new();
    private readonly Dictionary<string, (string Left, string Right)> _fencerNames = new();
    private RectD? _zoomFrom, _zoomTo;
    private double _zoomStartedAt;
    private double? _averageRenderMs;
    private Dictionary<Guid, RectD> _lastFrames = new();
    private double _shownAt;
    private bool _isSettled;

    /// <param name="now">The clock, in elapsed seconds.</param>
    public MultiStripController(Func<double> now)
    {
        _now = now;
    }

    /// <summary>Whether a camera is on air with a real picture, so a tile can show it.</summary>
    public Func<Guid, bool> CameraIsReady { get; set; } = _ => true;
    /// <summary>Receives the cameras whose audio is muted so the selected tile's strip is heard; empty when none are.</summary>
    public Action<IReadOnlySet<Guid>>? ApplyStripAudioFollow { get; set; }
    /// <summary>The composition area's pixel size, so a selection can fill it.</summary>
    public Func<(double Width, double Height)> CanvasSize { get; set; } = () => (1920, 1080);

    public bool IsOnAir { get; private set; }
    public Guid? SelectedStripID { get; private set; }
    /// <summary>How many views the measured render time allows, or null before anything was measured.</summary>
    public int? MeasuredCeiling { get; private set; }
    /// <summary>Why the grid cannot go on air, or null.</summary>
    public string? Problem { get; private set; }

    /// <summary>The shown strips that can actually be composited right now (camera has a picture, up to the ceiling).</summary>
    public List<SportsStrip> LiveStrips(SportsMultiStripSettings settings)
    {
        var ready = settings.Strips.Where(s => s.CameraID is Guid c && CameraIsReady(c)).ToList();
        // The ceiling never hides every view: a measured ceiling of 0 still leaves one tile.
        return MeasuredCeiling is int max ? ready.Take(Math.Max(max, 1)).ToList() : ready;
    }

    /// <summary>How many views the ceiling refuses to show (wired, but the machine cannot hold them all).</summary>
    public int RefusedCount(SportsMultiStripSettings settings) =>
        settings.Strips.Count(s => s.CameraID is Guid c && CameraIsReady(c)) - LiveStrips(settings).Count;

    /// <summary>Strips whose camera has no picture right now, so a tile could not show it.</summary>
    public List<SportsStrip> StripsWithoutPicture(SportsMultiStripSettings settings) =>
        settings.Strips.Where(s => s.CameraID is not Guid c || !CameraIsReady(c)).ToList();

    /// <summary>Put the grid on air (with a reason it could not, when no strip is ready).</summary>
    public void Show(SportsMultiStripSettings settings)
    {
        // When nothing is live, IsOnAir and the zoom state are left as they were and only Problem
        // is set.
        if (LiveStrips(settings).Count == 0)
        {
            Problem = settings.Strips.Any(s => s.CameraID != null)
                ? L10n.Get("No view's camera has a picture right now, so the grid stays off program.")
                : L10n.Get("No view has a camera yet. Pick one for each view in Edit Views.");
            return;
        }
        Problem = null;
        IsOnAir = true;
        _shownAt = _now();
        _isSettled = false;
        SelectedStripID = null;
        _zoomFrom = _zoomTo = null;
        // The render average restarts on each Show, so a measurement from an earlier air time does
        // not seed the new one.
        _averageRenderMs = null;
        ApplyAudio(settings);
    }

    /// <summary>Clear the grid from air.</summary>
    public void Hide()
    {
        IsOnAir = false;
        SelectedStripID = null;
        // An empty set unmutes every camera.
        ApplyStripAudioFollow?.Invoke(new HashSet<Guid>());
    }

    /// <summary>Enlarge a tile, or null to step out and let the grid keep going.</summary>
    public void Select(Guid? id, SportsMultiStripSettings settings)
    {
        if (!IsOnAir) return;
        var size = CanvasSize();
        var whole = new RectD(0, 0, size.Width, size.Height);
        var t = _now();
        // Starting from the current, possibly mid-transition, focus means re-selecting during a
        // zoom continues from where the picture is instead of jumping.
        _zoomFrom = CurrentFocus(t, settings) ?? whole;
        // An unknown id, or a strip not yet laid out, zooms back to the whole canvas.
        _zoomTo = id is Guid g && _lastFrames.TryGetValue(g, out var r) ? r : whole;
        _zoomStartedAt = t;
        SelectedStripID = id;
        ApplyAudio(settings);
    }

    private RectD? CurrentFocus(double t, SportsMultiStripSettings settings)
    {
        if (_zoomFrom is not RectD from || _zoomTo is not RectD to) return null;
        // A ZoomSeconds of zero or less gives a progress of 1, so the focus jumps straight to the
        // target.
        var p = settings.ZoomSeconds > 0 ? (t - _zoomStartedAt) / settings.ZoomSeconds : 1.0;
        return MultiStripLayout.Blend(from, to, p);
    }

    private void ApplyAudio(SportsMultiStripSettings settings)
    {
        // An empty set is sent when off air, when audio-follow is off, or when nothing is
        // selected.
        if (!IsOnAir || !settings.AudioFollowsTile || SelectedStripID is not Guid selected)
        {
            ApplyStripAudioFollow?.Invoke(new HashSet<Guid>());
            return;
        }
        // The enlarged strip keeps its own live mix; the rest of the grid is muted,
        // so the fencing never disappears into the noise.
        var others = LiveStrips(settings).Where(s => s.Id != selected)
            .Select(s => s.CameraID).OfType<Guid>().ToHashSet();
        ApplyStripAudioFollow?.Invoke(others);
    }

    /// <summary>
    /// Take a message and update that strip's scoreboard, stamped with the clock's
    /// current time. True means it was a point we track.
    /// </summary>
    public bool Receive(CyranoMessage message, SportsMultiStripSettings settings)
    {
        // Points from a piste nobody composes are still Cyrano's to send and still
        // don't concern us, so they are not kept: there is nowhere they could show.
        if (message.Command != CyranoCommand.Info || message.Piste.Length == 0
            || !settings.Strips.Any(s => s.Piste == message.Piste)) return false;

        // A board is created by the first point message for its piste.
        if (!_boards.TryGetValue(message.Piste, out var board)) _boards[message.Piste] = board = new Scoreboard();
        board.Apply(message, _now());
        // The names are replaced on every message, so the latest message wins.
        _fencerNames[message.Piste] = (SurnameOf(message.Left.Name), SurnameOf(message.Right.Name));
        return true;
    }

    /// <summary>The surname of a Cyrano name: its last space- or dot-separated part.</summary>
    public static string SurnameOf(string name)
    {
        // For example, "A. B. Smith" gives "Smith". An empty or blank name gives "".
        var parts = name.Trim(' ', '\t').Split([' ', '.'], StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 0 ? "" : parts[^1];
    }

    /// <summary>
    /// The tiles to composite right now on a canvas of
    /// <paramref name="canvasWidth"/> × <paramref name="canvasHeight"/>, moved toward
    /// an enlarged tile or back to the grid. Null while off program, while still waiting
    /// for cameras (up to <paramref name="settings"/>.<see cref="SportsMultiStripSettings.ReadyWaitSeconds"/>),
    /// or when no strip is live.
    /// </summary>
    public List<MultiStripTile>? Tiles(
        double canvasWidth, double canvasHeight, SportsMultiStripSettings settings, double t)
    {
        if (!IsOnAir) return null;

        // The wait only applies to the first frames after Show. Once settled, later camera
        // dropouts just shrink the live list.
        if (!_isSettled)
        {
            // Once every tile could be shown it is settled for good; until then a
            // camera that is still on its way is worth the wait.
            var cameras = settings.Strips.Select(s => s.CameraID).OfType<Guid>();
            // Strips with no camera are not waited for, because they never become ready.
            if (cameras.Any(c => !CameraIsReady(c)) && t - _shownAt < settings.ReadyWaitSeconds) return null;
            _isSettled = true;
        }

        var live = LiveStrips(settings);
        if (live.Count == 0) return null;
        var frames = MultiStripLayout.TileFrames(live.Count, canvasWidth, canvasHeight);
        // These are the unzoomed grid frames keyed by strip, which Select uses as zoom targets.
        // Zip stops at the shorter list.
        _lastFrames = live.Zip(frames).ToDictionary(p => p.First.Id, p => p.Second);

        var placed = PlacedFrames(frames, canvasWidth, canvasHeight, settings, t);
        var tiles = new List<MultiStripTile>();
        for (var i = 0; i < live.Count; i++)
            if (live[i].CameraID is Guid camera)       // only strips with a camera have a picture to give a tile
                tiles.Add(new MultiStripTile(live[i].Id, camera, placed[i], ZIndex: i));
        return tiles;
    }

    private List<RectD> PlacedFrames(List<RectD> tiles, double canvasWidth, double canvasHeight, SportsMultiStripSettings settings, double t)
    {
        // A zero or negative focus size would divide by zero below, so the plain grid is used
        // instead.
        if (CurrentFocus(t, settings) is not RectD focus || focus.Width <= 0 || focus.Height <= 0) return tiles;
        // The focus is the region that will fill the canvas: stretching each tile from
        // it back to a full canvas is what makes a picked tile grow to fill it, or the
        // grid come back from one.
        var sx = canvasWidth / focus.Width;
        var sy = canvasHeight / focus.Height;
        return tiles.Select(r => new RectD((r.MinX - focus.MinX) * sx, (r.MinY - focus.MinY) * sy,
                                           r.Width * sx, r.Height * sy)).ToList();
    }

    /// <summary>Each shown strip's tile, with that strip's scoreboard, for the caller to build the bugs from.</summary>
    public List<TileScorebug> TileScorebugs(
        SportsScoreboardSettings scoreboard, SportsMultiStripSettings settings,
        IReadOnlyList<MultiStripTile> tiles, double t)
    {
        var list = new List<TileScorebug>();
        if (!IsOnAir || !settings.ShowTileScorebugs) return list;
        var live = LiveStrips(settings);
        // The live strips and the tiles are paired by index. Min keeps a shorter tile list from
        // going out of range.
        for (var i = 0; i < Math.Min(live.Count, tiles.Count); i++)
        {
            var strip = live[i];
            // A strip without a piste can never receive points, so it gets no bug.
            if (strip.Piste.Length == 0) continue;
            // A piste with no messages yet still gets a bug, built from an empty board.
            var board = _boards.GetValueOrDefault(strip.Piste) ?? new Scoreboard();
            _fencerNames.TryGetValue(strip.Piste, out var names);
            var snap = ScoreboardController.BuildSnapshot(
                board, t, scoreboard, new Dictionary<ScoreSide, double>(), board.ClockSeconds, null,
                !string.IsNullOrEmpty(names.Left) ? names.Left : strip.Name,
                !string.IsNullOrEmpty(names.Right) ? names.Right : scoreboard.SecondShortName);
            list.Add(new TileScorebug(tiles[i].Frame, snap));
        }
        return list;
    }

    /// <summary>Note one tile composite's time, so the next second is not promised more than it can have.</summary>
    public void NoteRender(double milliseconds, double budgetMs, SportsMultiStripSettings settings)
    {
        if (!IsOnAir) return;
        var views = LiveStrips(settings).Count;
        // Samples taken with no live views are not recorded, since no ceiling could come from
        // them.
        if (views == 0) return;
        // Exponential moving average that weights each new sample at a tenth, seeded by the first
        // sample. For example, an average of 10 ms and a 20 ms render give 11 ms.
        _averageRenderMs = _averageRenderMs is double average ? average * 0.9 + milliseconds * 0.1 : milliseconds;
        MeasuredCeiling = MultiStripCapacity.Ceiling(_averageRenderMs, views, budgetMs, settings.FrameBudgetShare);
    }
}
