/*
 * Builds the overlay layers for one program frame and keeps the per-overlay runtime state that has
 * to last between frames. Build takes Gate for the whole frame. It walks the scene's placements in
 * Z order and fires OnEntered or OnLeft on each visibility change. It then runs RunPerFrame upkeep
 * and turns each overlay into layers through BuildPlaced and its per-type helpers, which prepare
 * draw lists in the raster cache. The ticker and scene-wide network logos are stacked above the
 * scene. A FrameContext collects every slot key and host id touched during the frame.
 * ReconcileHosts stops the video, NDI and window sources that the previous frame wanted and this
 * one did not, and the rasterizer is told which slots to retain.
 */
using System.Globalization;
using System.Text.Json;
using PelvaLia.Core.Captions;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using Math = System.Math;

namespace PelvaLia.Core.Overlays;

/// <summary>
/// Builds the overlay layers for each program frame. It reads the overlays' in-memory runtime state,
/// prepares <see cref="DrawList"/>s through the raster cache, and emits <see cref="RenderLayer"/>s.
///
/// Semantics:
/// - per-placement visibility keyed by placement Id (a library overlay placed twice is visible twice);
/// - the ticker is drawn ONCE per frame, from the visible ticker or else the last visible one;
/// - scene-wide overlays (ticker, network logo) bypass scene placement entirely;
/// - the program-black fade sits below the ticker and the scene-wide overlays;
/// - hidden dynamic content is skipped; other hidden content still registers its raster slots.
///
/// Look-and-feel parameters come from <see cref="OverlayTimings"/>.
/// </summary>
public sealed class OverlayEngine
{
    private readonly OverlayEnvironment _env;
    private readonly IOverlayRasterizer _raster;
    private readonly IVideoOverlayHost _video;
    private readonly IOverlaySourceHost _sources;
    private readonly ICreditsMusicHost _music;
    /// <summary>
    /// Called once at the start of each Build, so a timing change takes effect on the next frame.
    /// </summary>
    private readonly Func<OverlayTimings> _timings;

    public OverlayEngine(OverlayEnvironment env, IOverlayRasterizer rasterizer, IVideoOverlayHost video,
        IOverlaySourceHost sources, ICreditsMusicHost music, Func<OverlayTimings> timings)
    {
        _env = env;
        _raster = rasterizer;
        _video = video;
        _sources = sources;
        _music = music;
        _timings = timings;
    }

    /// <summary>
    /// Evaluated per placement Id in Build; its opacity decides whether a hidden placement still
    /// needs drawing during its exit transition.
    /// </summary>
    public OverlayTransitions Transitions { get; } = new();
    /// <summary>
    /// Its alpha becomes a full-canvas black layer under the ticker and scene-wide overlays;
    /// RunPerFrame starts it when credits end with a fade to black.
    /// </summary>
    public ProgramBlackFade Fade { get; } = new();
    /// <summary>
    /// Effective returns an overlay with the placement's overrides applied, plus its JSON; Prune at
    /// the end of Build drops entries for placements no longer in the scene.
    /// </summary>
    private readonly OverlayOverrides _overrides = new();

    /// <summary>
    /// The lock Build holds for a whole frame, also taken by ClockFor, CreditsFor and TickerFor. C#
    /// locks are re-entrant on one thread, so those accessors can be called from inside Build.
    /// </summary>
    public object Gate { get; } = new();

    /// <summary>The shell's hook for actions the engine raises (scene switches, placement visibility, fade to black).</summary>
    public Action<OverlayAction>? Raise { get; set; }

    // ---- per-placement state (keyed by placement Id, created on demand) ----
    private readonly Dictionary<Guid, ClockTimerRuntime> _clocks = new();
    /// <summary>
    /// Clocks, credits, auto-display and ticker state are looked up with the overlay's library Id
    /// (o.Id), so two placements of one library overlay share one runtime object.
    /// </summary>
    private readonly Dictionary<Guid, CreditsRuntime> _credits = new();
    private readonly Dictionary<Guid, LowerThirdAutoDisplay> _autoDisplay = new();
    /// <summary>
    /// The last player spec sent to the video host per player Id; VideoLayers compares against it
    /// to decide whether to call Update, and ReconcileHosts clears it when the player stops.
    /// </summary>
    private readonly Dictionary<Guid, VideoPlayerSpec> _lastSpecs = new();
    private readonly Dictionary<Guid, TickerVisibilityState> _tickers = new();
    /// <summary>
    /// Measured ticker band per ticker, keyed by the "N" string of its Id; _tickerKeys holds the
    /// settings key each measurement was made with.
    /// </summary>
    private readonly Dictionary<string, TickerMetrics> _tickerMetrics = new();
    /// <summary>Effective visibility per placement, used to detect a false→true transition.</summary>
    private readonly HashSet<Guid> _visiblePlacements = new();
    /// <summary>
    /// Library Ids of scene-wide logos currently visible, used for their own entered and left
    /// transitions.
    /// </summary>
    private readonly HashSet<Guid> _visibleSceneWide = new();
    /// <summary>The effective overlay last shown by each visible placement, so it can be told it left.</summary>
    private readonly Dictionary<Guid, Overlay> _placedOverlays = new();
    /// <summary>
    /// Keyed by placement Id for placed overlays and by library Id for scene-wide logos; the
    /// lower-third builder reads it to drive the glyph reveal.
    /// </summary>
    private readonly Dictionary<Guid, double> _revealStart = new();     // key → program time it became visible
    /// <summary>
    /// Cached credits layout per overlay, paired with the fingerprint it was built from;
    /// CreditsColumnFor recomputes it when the fingerprint changes.
    /// </summary>
    private readonly Dictionary<Guid, (string Key, CreditsColumn Column)> _creditColumns = new();
    private readonly Dictionary<Guid, string> _tickerKeys = new();
    /// <summary>
    /// The host sets from the previous frame. ReconcileHosts replaces them with this frame's sets,
    /// and the builders start a source only when its id is missing from them.
    /// </summary>
    private HashSet<Guid> _wantedPlayers = new();
    private HashSet<Guid> _wantedNdi = new();
    private HashSet<Guid> _wantedWindows = new();
    /// <summary>
    /// A null-to-null change does not count as a scene switch, but the first frame with a scene
    /// does.
    /// </summary>
    private Guid? _lastSceneId;

    /// <summary>
    /// Creates the runtime on first request; the assignment expression stores the new instance and
    /// returns it in one step.
    /// </summary>
    public ClockTimerRuntime ClockFor(Guid overlayId)
    {
        lock (Gate) return _clocks.TryGetValue(overlayId, out var c) ? c : (_clocks[overlayId] = new ClockTimerRuntime());
    }

    public CreditsRuntime CreditsFor(Guid overlayId)
    {
        lock (Gate) return _credits.TryGetValue(overlayId, out var c) ? c : (_credits[overlayId] = new CreditsRuntime());
    }

    public TickerVisibilityState TickerFor(Guid overlayId)
    {
        // Same lazy creation as ClockFor; Build reaches this while already holding Gate.
        lock (Gate) return _tickers.TryGetValue(overlayId, out var c) ? c : (_tickers[overlayId] = new TickerVisibilityState());
    }

    /// <summary>Drop runtime state for overlays that left the library.</summary>
    public void Forget(IReadOnlySet<Guid> liveOverlays)
    {
        // Each key list is copied with ToList before removal because removing from a dictionary
        // while enumerating its Keys throws. Credits removal also stops the overlay's music. The
        // visibility sets and host sets are not touched here.
        lock (Gate)
        {
            foreach (var k in _clocks.Keys.Where(k => !liveOverlays.Contains(k)).ToList()) _clocks.Remove(k);
            foreach (var k in _credits.Keys.Where(k => !liveOverlays.Contains(k)).ToList()) { _credits.Remove(k); _music.Stop(k); }
            foreach (var k in _tickers.Keys.Where(k => !liveOverlays.Contains(k)).ToList()) _tickers.Remove(k);
            foreach (var k in _autoDisplay.Keys.Where(k => !liveOverlays.Contains(k)).ToList()) _autoDisplay.Remove(k);
            foreach (var k in _revealStart.Keys.Where(k => !liveOverlays.Contains(k)).ToList()) _revealStart.Remove(k);
            foreach (var k in _creditColumns.Keys.Where(k => !liveOverlays.Contains(k)).ToList()) _creditColumns.Remove(k);
        }
    }

    private static RectD? EffectiveCrop(Overlay o, SceneOverlay? p)
    {
        // The placement's crop wins over the overlay's own crop.
        var c = p?.CropRect ?? o.CropRect;
        // A crop within 1e-6 of the full unit rect (0,0,1,1) counts as no crop and returns null;
        // for example (0.1, 0, 0.9, 1) is kept.
        return c is { } r && Math.Abs(r.X) < 1e-6 && Math.Abs(r.Y) < 1e-6 && Math.Abs(r.Width - 1) < 1e-6
            && Math.Abs(r.Height - 1) < 1e-6 ? null : c;
    }

    /// <summary>
    /// Tickers are always scene-wide; a network logo is scene-wide when EveryScene is true or its
    /// settings are missing.
    /// </summary>
    private static bool IsSceneWide(Overlay o) => o.Type switch
    {
        OverlayType.Ticker => true,
        OverlayType.NetworkLogo => o.NetworkLogoSettings?.EveryScene ?? true,
        _ => false
    };

    /// <summary>The single driving ticker: the visible one, else the last visible one.</summary>
    public Overlay? DrivingTicker(IReadOnlyList<Overlay> library)
    {
        // Library order decides among several tickers. Build calls this inside Gate; the fallback
        // reads _tickers directly and does not create state.
        var tickers = library.Where(o => o.Type == OverlayType.Ticker).ToList();
        // A hidden ticker whose state fraction is still above zero is one that is still animating
        // out, so it keeps driving until the fraction reaches zero.
        return tickers.FirstOrDefault(t => t.IsVisible)
            ?? tickers.FirstOrDefault(t => _tickers.TryGetValue(t.Id, out var s) && s.Fraction > 0);
    }

    /// <summary>Builds this frame's render plan. Canvas pixels in; layers out.</summary>
    public OverlayLayerSet Build(IReadOnlyList<Overlay> library, StudioScene? scene, double canvasW, double canvasH,
        double now)
    {
        lock (Gate)
        {
            // One timing snapshot for the whole frame, so every builder sees the same values.
            var timings = _timings();
            // Library Ids must be unique; ToDictionary throws on a duplicate key.
            var byId = library.ToDictionary(o => o.Id, o => o);
            // Fresh sets every frame: active slot keys, then the video player, NDI and window ids
            // the frame wants.
            var ctx = new FrameContext(canvasW, canvasH, now, timings, new HashSet<string>(), new HashSet<Guid>(),
                new HashSet<Guid>(), new HashSet<Guid>());

            // Passed to OnEntered so a video can restart on a scene switch.
            var sceneChanged = scene?.Id != _lastSceneId;
            _lastSceneId = scene?.Id;

            var sceneLayers = new List<ZLayers>();
            var top = new List<RenderLayer>();
            // Each group of scene-wide layers carries its library index so the top stack can order
            // groups by library position, not by the order they were built.
            var sceneWide = new List<(int LibraryIndex, IReadOnlyList<RenderLayer> Layers)>();
            // Placement Ids visible this frame, used afterwards to find placements that vanished
            // from the scene.
            var visibleNow = new HashSet<Guid>();

            if (scene != null)
            {
                // OrderBy is stable, so placements with equal ZIndex keep their order in the
                // scene.
                foreach (var p in scene.Overlays.OrderBy(p => p.ZIndex))
                {
                    // A placement whose overlay is no longer in the library is skipped without any
                    // state change.
                    if (!byId.TryGetValue(p.OverlayId, out var lib)) continue;
                    if (lib.Type == OverlayType.Ticker) continue;
                    if (IsSceneWide(lib)) continue; // scene-wide overlays never place

                    // The JSON from Effective becomes the draw seed, so a change to any override
                    // changes the raster variant.
                    var o = _overrides.Effective(lib, p, out var json);
                    var visible = p.IsVisible;

                    // HashSet.Add returns true only when the Id was absent, so entered is true
                    // only on a hidden-to-visible change; Remove likewise fires OnLeft once, on
                    // the visible-to-hidden change.
                    var entered = visible && _visiblePlacements.Add(p.Id);
                    if (!visible && _visiblePlacements.Remove(p.Id)) OnLeft(o, p.Id, now);
                    if (entered) OnEntered(o, p.Id, now, sceneChanged);
                    // The effective overlay is remembered so OnLeft can still be called with it if
                    // the placement later disappears from the scene.
                    if (visible) { visibleNow.Add(p.Id); _placedOverlays[p.Id] = o; }

                    var mods = Transitions.Evaluate(p.Id, visible, p.Frame, now);
                    // A hidden placement is still needed while its exit transition runs or its
                    // opacity is above zero.
                    var needed = visible || mods.Opacity > 0 || Transitions.IsActive(p.Id);

                    // Runs for hidden placements too, so a lower third's auto-display can raise a
                    // Show while the placement is hidden.
                    RunPerFrame(o, p, p.Id, visible, now, timings);

                    // Hidden dynamic content with nothing animating produces no layers and
                    // registers no slots. Other hidden content goes through BuildPlaced with
                    // drawNow false, so its slots stay live while its host sources stay unstarted.
                    if (!needed && IsDynamic(o.Type)) continue;
                    // The key is the placement Id in "N" format (32 hex digits); the lower-third
                    // builder parses it back with Guid.Parse.
                    var layers = BuildPlaced(o, p, p.Frame, mods, json, p.Id.ToString("N"), ctx, needed);
                    // A network logo that reaches this point is placed per scene, not scene-wide,
                    // yet it still joins the top stack at its library index; other content needs
                    // layers and a positive opacity to enter the scene list.
                    if (o.Type == OverlayType.NetworkLogo)
                        sceneWide.Add((library.ToList().IndexOf(lib), layers));
                    else if (layers.Count > 0 && mods.Opacity > 0)
                        sceneLayers.Add(new ZLayers(p.ZIndex, layers));
                }

                // A placement that vanished from the scene forgets its visibility history.
                foreach (var id in _visiblePlacements.Where(id => !visibleNow.Contains(id)).ToList())
                    if (scene.Overlays.All(p => p.Id != id))
                    {
                        // This branch covers a placement that was visible and is now absent from
                        // the scene. Its history is dropped so it would count as entered if it
                        // came back.
                        _visiblePlacements.Remove(id);
                        // OnLeft is skipped when another visible placement in the scene shows the
                        // same library overlay, because clocks and credits are shared per overlay
                        // Id.
                        if (_placedOverlays.Remove(id, out var left)
                            && !scene.Overlays.Any(q => q.IsVisible && q.OverlayId == left.Id)) OnLeft(left, id, now);
                    }
            }
            else
            {
                // With no scene, every visible placement leaves: OnLeft fires for each remembered
                // overlay before both collections are cleared.
                foreach (var id in _visiblePlacements)
                    if (_placedOverlays.TryGetValue(id, out var left)) OnLeft(left, id, now);
                _visiblePlacements.Clear();
                _placedOverlays.Clear();
            }

            // ---- the ticker ----
            RectD? pictureRect = null;
            (double Red, double Green, double Blue)? bgFill = null;
            // At most one ticker is built per frame.
            var driving = DrivingTicker(library);
            if (driving?.TickerSettings is { } ts)
            {
                // Update advances the in and out animation using the ticker's transition time, and
                // BuildTicker reads the eased value.
                var state = TickerFor(driving.Id);
                var commercialCover = _env.CommercialCover();
                state.Update(now, driving.IsVisible, ts.TransitionSeconds);
                // A commercial cover of 0.4 gives 0.6 unless the ticker is set to show during
                // breaks, in which case it stays 1.0.
                var commercial = ts.ShowDuringCommercialBreaks ? 1.0 : 1.0 - commercialCover;
                var built = BuildTicker(driving, ts, state, commercial, ctx);
                if (built.HasValue)
                {
                    top.Add(built.Value.Layer);
                    // Unless the ticker sits over the picture, it shrinks the program picture. The
                    // cover fraction comes from the band height against the canvas height, scaled
                    // by eased visibility times the commercial factor.
                    if (TickerEngine.PictureOf(ts) != TickerPicture.Overlay)
                    {
                        var cover = TickerEngine.SqueezeFraction(built.Value.BandHeight, canvasH, state.Eased * commercial);
                        pictureRect = TickerEngine.SqueezeRect(TickerEngine.PictureOf(ts), TickerEngine.IsBottom(ts), cover, canvasW, canvasH);
                        bgFill = TickerEngine.SqueezeBackground(ts);
                    }
                }
            }

            // ---- scene-wide network logos ----
            foreach (var logo in library.Where(o => o.Type == OverlayType.NetworkLogo && IsSceneWide(o)))
            {
                // A scene-wide logo can still have a placement in the current scene; if so, its
                // overrides and frame come from that placement.
                var p = scene?.Overlays.FirstOrDefault(p => p.OverlayId == logo.Id);
                var o = p == null ? logo : _overrides.Effective(logo, p, out _);
                // The JSON is serialized from the effective overlay, since Effective's own output
                // is discarded above.
                var json = OverlayOverrides.Serialize(o);
                // Visibility comes from the library flag, not from any placement.
                var visible = logo.IsVisible;
                var entered = visible && _visibleSceneWide.Add(logo.Id);
                if (!visible && _visibleSceneWide.Remove(logo.Id)) OnLeft(o, logo.Id, now);
                // sceneChanged is passed as false so a scene-wide video logo is not restarted by a
                // scene switch.
                if (entered) OnEntered(o, logo.Id, now, false);
                if (visible)
                {
                    // Without a placement the logo's frame is authored on a 1920×1080 grid and
                    // scaled to the canvas; on a 3840×2160 canvas, X 100 becomes 200.
                    var frame = p?.Frame ?? new RectD(logo.Frame.X * canvasW / 1920d, logo.Frame.Y * canvasH / 1080d,
                        logo.Frame.Width * canvasW / 1920d, logo.Frame.Height * canvasH / 1080d);
                    // Identity modifiers with drawNow and sceneWideLogo set, so a placement
                    // transition never scales its opacity.
                    var layers = BuildPlaced(o, p, frame, OverlayModifiers.Identity, json, logo.Id.ToString("N"), ctx, true, true);
                    sceneWide.Add((library.ToList().IndexOf(logo), layers));
                }
            }

            // ---- top stack: fade → ticker → scene-wide (library order) ----
            var content = new List<RenderLayer>();
            // The fade layer is added first, so the ticker and scene-wide logos are drawn above
            // the black.
            var fade = Fade.Alpha(now);
            if (fade > 0)
                content.Add(new RenderLayer
                {
                    Kind = LayerKind.Overlay, ContentKey = "black",
                    Frame = new RectD(0, 0, canvasW, canvasH), Fit = FitMode.Stretch, Opacity = fade, InPicture = false
                });
            content.AddRange(top);
            // Scene-wide groups follow library order, whether they came from the placement loop or
            // the scene-wide pass.
            foreach (var group in sceneWide.OrderBy(l => l.LibraryIndex)) content.AddRange(group.Layers);

            // ---- retain live slots ----
            ReconcileHosts(ctx);
            // The environment can add slots of its own to keep alive alongside this frame's.
            var ownedSlots = _env.ExtraActiveSlots?.Invoke();
            if (ownedSlots != null) ctx.ActiveSlots.UnionWith(ownedSlots);
            // The rasterizer receives every slot key touched this frame, including image keys and
            // host keys.
            _raster.Retain(ctx.ActiveSlots);
            // With no scene, the empty set prunes the overrides of every placement.
            _overrides.Prune(scene?.Overlays.Select(p => p.Id).ToHashSet() ?? new HashSet<Guid>());

            return new OverlayLayerSet
            {
                Scene = sceneLayers, Top = content, PictureRect = pictureRect, BackgroundFill = bgFill
            };
        }
    }

    /// <summary>
    /// Dynamic types are dropped completely while hidden and not transitioning; see the skip in
    /// Build.
    /// </summary>
    private static bool IsDynamic(OverlayType t) =>
        t is OverlayType.DynamicMedia or OverlayType.AutoSwitcher or OverlayType.Scripture or OverlayType.Slate;

    private void ReconcileHosts(FrameContext ctx)
    {
        // A player wanted last frame but not this one is stopped, and its last spec is forgotten
        // so a later start is treated as new.
        foreach (var id in _wantedPlayers.Where(id => !ctx.Players.Contains(id)).ToList())
        {
            _video.Stop(id); _lastSpecs.Remove(id);
        }
        foreach (var id in _wantedNdi.Where(id => !ctx.Ndi.Contains(id)).ToList()) _sources.StopNdi(id);
        foreach (var id in _wantedWindows.Where(id => !ctx.Windows.Contains(id)).ToList()) _sources.StopWindow(id);
        // The fresh per-frame sets become the baseline for the next frame; no set is shared
        // between frames because FrameContext builds new ones each Build.
        _wantedPlayers = ctx.Players;
        _wantedNdi = ctx.Ndi;
        _wantedWindows = ctx.Windows;
    }

    /// <summary>
    /// Runs once on a hidden-to-visible change, keyed by placement Id or, for scene-wide logos,
    /// library Id.
    /// </summary>
    private void OnEntered(Overlay o, Guid key, double now, bool sceneChanged)
    {
        switch (o.Type)
        {
            case OverlayType.LowerThird:
            case OverlayType.DynamicMedia:
                // Records when the reveal starts; BuildPlaced measures the glyph reveal from this
                // time.
                _revealStart[key] = now;
                break;
            case OverlayType.Countdown:
                ClockFor(o.Id).Appeared(o.CountdownSettings ?? new CountdownSettings(), now);
                break;
            case OverlayType.RollingCredits:
                CreditsFor(o.Id).Revealed(now);
                // Music starts only when at least one track has a non-empty path.
                var tracks = (o.CreditsMusicTracks ?? new List<CreditsMusicTrack>()).Select(t => t.Path)
                    .Where(p => !string.IsNullOrEmpty(p)).ToList();
                if (tracks.Count > 0) _music.Start(o.Id, tracks);
                break;
            case OverlayType.Video when !string.IsNullOrEmpty(o.VideoPath):
            case OverlayType.NetworkLogo when o.NetworkLogoSettings?.Media == "video" && !string.IsNullOrEmpty(o.VideoPath):
                var spec = VideoPlayerSpec.FromOverlay(o, null);
                var state = _video.State(o.Id);
                // A playing video restarts on a scene switch only if the overlay asks for it; a
                // missing or finished player restarts. Otherwise the video continues where it is,
                // so re-showing it in the same scene does not rewind it.
                if (state?.IsPlaying == true && sceneChanged && o.VideoRestartOnSceneChange) _video.Restart(spec);
                else if (state == null || state.Finished) _video.Restart(spec);
                else _video.EnsurePlaying(spec);
                break;
            case OverlayType.LiveCaptions:
            case OverlayType.Slate:
                // Shown object owns the timer; a scene transition must not move it.
                break;
        }
    }

    /// <summary>
    /// Only credits and countdowns react to leaving: credits stop scrolling and their music, and
    /// the countdown clock is told it left.
    /// </summary>
    private void OnLeft(Overlay o, Guid key, double now)
    {
        switch (o.Type)
        {
            case OverlayType.RollingCredits:
                CreditsFor(o.Id).Hidden();
                _music.Stop(o.Id);
                break;
            case OverlayType.Countdown:
                ClockFor(o.Id).Left(o.CountdownSettings ?? new CountdownSettings(), now);
                break;
        }
    }

    /// <summary>Per-frame upkeep: lower-third auto-display, the countdown's cut to scene, credits completion.</summary>
    private void RunPerFrame(Overlay o, SceneOverlay? p, Guid key, bool visible, double now, OverlayTimings timings)
    {
        switch (o.Type)
        {
            // Lower-third auto-display needs a placement; the Show or Hide it raises is applied by
            // the shell, and the result appears as the placement's IsVisible in a later frame.
            case OverlayType.LowerThird when p != null:
                if (!_autoDisplay.TryGetValue(o.Id, out var ad)) _autoDisplay[o.Id] = ad = new LowerThirdAutoDisplay();
                switch (ad.Tick(now, visible, o.AutoDisplayInterval, timings.AutoDisplayHoldSeconds))
                {
                    case LowerThirdAutoDisplay.Action.Show:
                        Raise?.Invoke(new OverlayAction.SetPlacementVisible(p.Id, true)); break;
                    case LowerThirdAutoDisplay.Action.Hide:
                        Raise?.Invoke(new OverlayAction.SetPlacementVisible(p.Id, false)); break;
                }
                break;

            // The countdown asks to switch scene only while visible, and only when a zero scene is
            // set.
            case OverlayType.Countdown when visible:
                var s = o.CountdownSettings ?? new CountdownSettings();
                var clock = ClockFor(o.Id);
                var elapsed = clock.Run.Elapsed(now);
                // The remaining time uses the wall clock, the run's elapsed time and the scheduled
                // broadcast start, as the countdown builder does.
                var remaining = ClockTimerReader.Remaining(s, _env.UtcNow(), elapsed, _env.ScheduledBroadcastStartUtc());
                if (clock.ShouldCutToScene(s, remaining) && s.ZeroSceneID is { } zero)
                    Raise?.Invoke(new OverlayAction.ActivateScene(zero));
                break;

            case OverlayType.RollingCredits when visible:
                var cr = CreditsFor(o.Id);
                // The placement width wins over the overlay width, and the column comes from the
                // same cache CreditsLayers uses, so the layout is computed once per
                // content-and-width change.
                var (_, colWidth) = CreditsGeometry(o, p?.Frame.Width ?? o.Frame.Width);
                var column = CreditsColumnFor(o, colWidth);
                var viewHeight = p?.Frame.Height ?? o.Frame.Height;
                // Completion time depends on scroll speed, view height, column height and entry
                // count, with name and title sizes defaulting to 48 and 28.
                var seconds = CreditsEngine.CompletionSeconds(CreditsEngine.Speed(o), viewHeight, column.Height,
                    o.CreditsEntries?.Count ?? 0, o.CreditsNameFontSize ?? 48, o.CreditsTitleFontSize ?? 28);
                // Once completion is reported, the music stops and the configured after-action
                // runs.
                if (cr.TakeCompletion(now, seconds))
                {
                    _music.Stop(o.Id);
                    switch (CreditsAfterInfo.Of(o))
                    {
                        case CreditsAfter.FadeToBlack:
                            Fade.Begin(now, timings.CreditsFadeSeconds);
                            Raise?.Invoke(new OverlayAction.FadeToBlack());
                            break;
                        case CreditsAfter.GoToScene when o.CreditsAfterSceneId is { } scene:
                            Raise?.Invoke(new OverlayAction.ActivateScene(scene));
                            break;
                    }
                }
                break;
        }
    }

    private static Guid Derive(Guid id, byte salt)
    {
        // Derives a repeatable companion Guid from an overlay Id by XORing its last two bytes.
        var b = id.ToByteArray();
        b[15] ^= salt;
        // salt × 31 is truncated to a byte: salt 1 flips byte 14 by 31, salt 2 by 62, so each salt
        // yields a distinct, stable player Id.
        b[14] ^= (byte)(salt * 31);
        return new Guid(b);
    }

    /// <summary>Prepare a draw list (engine pass) and mark the slot live.</summary>
    private void PrepareDraw(FrameContext ctx, string slot, string variant, Func<DrawList> build)
    {
        // The slot is marked live before Prepare; the builder is passed as a delegate and not run
        // here, so captured values must be fixed when it is created.
        ctx.ActiveSlots.Add(slot);
        _raster.Prepare(new OverlayContent(slot, variant, ctx.Timings.TextureDensity, build));
    }

    private RenderLayer Make(string contentKey, RectD frame, OverlayModifiers mods, Overlay o, SceneOverlay? p,
        FitMode fit = FitMode.Stretch, RectD? crop = null, LetterboxStyle letterbox = LetterboxStyle.None,
        VisualEffectsSpec? fx = null, double opacity = 1, bool inPicture = true, bool perspective = true)
    {
        // Perspective applies only when requested and the placement's perspective is not identity.
        // Blend takes the placement's effective mode, then the overlay's, then the enum default.
        return new RenderLayer
        {
            Kind = LayerKind.Overlay, ContentKey = contentKey, Frame = frame, Crop = crop, Fit = fit,
            Letterbox = letterbox, Perspective = perspective && p?.Perspective is { IsIdentity: false } q ? q : null,
            Opacity = opacity, Blend = p?.EffectiveBlendMode(o) ?? o.BlendMode.GetValueOrDefault(), Modifiers = mods, Effects = fx, InPicture = inPicture
        };
    }

    /// <summary>
    /// Video and NDI get no effects here; video gets its effects through OverlayEffects.ForVideo
    /// instead.
    /// </summary>
    private VisualEffectsSpec? Fx(Overlay o, FrameContext ctx) => o.Type is OverlayType.Video or OverlayType.NdiGraphics
        ? null
        : OverlayEffects.Spec(o.VisualEffects, path =>
        {
            // An effect image that does not exist is passed back as null; one that does is keyed
            // by path and write stamp and marked live.
            if (!Exists(path)) return null;
            var key = OverlayKeys.Image(path, Stamp(path));
            ctx.ActiveSlots.Add(key);
            return key;
        });

    /// <summary>
    /// Hashing the overlay JSON means any settings change yields a new variant and a fresh raster.
    /// </summary>
    private string DrawSeed(string json) => OverlayOverrides.Hash(json);

    private static long Stamp(string path)
    {
        // The write-time ticks go into image keys, so a rewritten file gets a new key; any failure
        // reading the time gives 0.
        try { return File.GetLastWriteTimeUtc(path).Ticks; } catch { return 0; }
    }

    private static bool Exists(string? path) => !string.IsNullOrEmpty(path) && File.Exists(path);

    private IReadOnlyList<RenderLayer> ImageLayers(Overlay o, SceneOverlay? p, string path, RectD frame,
        OverlayModifiers mods, string key, string json, FrameContext ctx, FitMode fit, double opacity = 1, bool inPicture = true)
    {
        // A missing or empty path draws a gray placeholder with a centered icon glyph, sized from
        // the smaller frame side, in place of the image.
        if (!Exists(path))
        {
            var slot = OverlayKeys.Slot(key, "img");
            PrepareDraw(ctx, slot, "missing", () => new DrawList(frame.Width, frame.Height, new DrawItem[]
            {
                new RectItem(new RectD(0, 0, frame.Width, frame.Height)) { Fill = OverlayColor.Gray(0.3) },
                new TextItem("\uEB9F", new FontSpec("Segoe Fluent Icons",
                    Math.Min(frame.Width, frame.Height) * 0.3), OverlayColor.Gray(0.5, 0.8),
                    new RectD(0, frame.Height / 2 - Math.Min(frame.Width, frame.Height) * 0.2, frame.Width,
                        Math.Min(frame.Width, frame.Height) * 0.4)) { Align = TextAlign.Center }
            }));
            // The placeholder ignores the crop and fit mode but keeps effects and opacity.
            return new[] { Make(slot, frame, mods, o, p, FitMode.Stretch, null, LetterboxStyle.None, Fx(o, ctx), opacity, inPicture) };
        }
        // The image is keyed by path and write stamp and marked live, so an edit to the file shows
        // up on the next frame.
        var imgKey = OverlayKeys.Image(path, Stamp(path));
        ctx.ActiveSlots.Add(imgKey);
        var crop = EffectiveCrop(o, p);
        return new[] { Make(imgKey, frame, mods, o, p, fit, crop, LetterboxStyle.None, Fx(o, ctx), opacity, inPicture) };
    }

    private IReadOnlyList<RenderLayer> VideoLayers(Overlay o, SceneOverlay? p, VideoPlayerSpec spec, RectD frame,
        OverlayModifiers mods, FrameContext ctx, FitMode fit, LetterboxStyle letterbox, VisualEffectsSpec? fx,
        double opacity = 1, bool inPicture = true, bool drawNow = true)
    {
        // An empty path or drawNow false returns nothing and leaves the player out of ctx.Players,
        // so ReconcileHosts stops it if it was running.
        if (string.IsNullOrEmpty(spec.Path) || !drawNow) return Array.Empty<RenderLayer>();
        ctx.Players.Add(spec.Id);
        // The first spec for a player is only stored; a later spec that compares unequal is stored
        // and also sent with Update.
        if (!_lastSpecs.TryGetValue(spec.Id, out var last) || last != spec)
        {
            _lastSpecs[spec.Id] = spec;
            if (last != null) _video.Update(spec);
        }
        // EnsurePlaying is called on every frame the video is drawn.
        _video.EnsurePlaying(spec);
        var key = IVideoOverlayHost.Key(spec.Id);
        ctx.ActiveSlots.Add(key);
        var crop = EffectiveCrop(o, p);
        return new[] { Make(key, frame, mods, o, p, fit, crop, letterbox, fx, opacity, inPicture) };
    }

    /// <summary>
    /// Builds the layer(s) for one overlay at a frame. Host-backed sources (video, NDI, window capture)
    /// only start when <paramref name="drawNow"/> is set.
    /// </summary>
    private IReadOnlyList<RenderLayer> BuildPlaced(Overlay o, SceneOverlay? p, RectD frame, OverlayModifiers mods,
        string json, string key, FrameContext ctx, bool drawNow, bool sceneWideLogo = false)
    {
        var m = _env.Measurer;
        var seed = DrawSeed(json);
        var now = ctx.Now;
        var (w, h) = (frame.Width, frame.Height);
        // A zero or negative frame size produces no layers and prepares no slot.
        if (w <= 0 || h <= 0) return Array.Empty<RenderLayer>();

        switch (o.Type)
        {
            // ---------------- lower third ----------------
            case OverlayType.LowerThird:
            {
                var content = LowerThirdContent.From(o, _env.LogoPath);
                var fs = LowerThirdLayout.RenderedFontSize(o, frame);
                var timing = ctx.Timings.Reveal;
                // Reveal clock, derived at read time from the same start the engine uses.
                var lines = new List<int> { content.Primary.Length };
                if (content.Secondary.Length > 0 && LowerThirdLayout.UsesTitle(content.Style)) lines.Add(content.Secondary.Length);
                var totalReveal = GlyphReveal.TotalFor(lines, timing);
                // The reveal runs only when a start was recorded and the placement is visible, or
                // there is no placement. Otherwise elapsed is infinite, so the text is drawn
                // settled.
                var revealElapsed = _revealStart.TryGetValue(Guid.Parse(key), out var started) && (p?.IsVisible ?? true)
                    ? now - started : double.PositiveInfinity;
                var revealing = !timing.IsOff && revealElapsed < totalReveal;
                var slot = OverlayKeys.Slot(key, "");
                // Revealing glyphs change every tick → bucket the texture by stream frame; settled
                // content keeps the plain variant.
                var glyphs = revealing ? ((long)Math.Floor(revealElapsed * Math.Max(1, _env.StreamFps()))).ToString() : "";
                var variant = revealing ? $"{seed}r{glyphs}" : seed;
                PrepareDraw(ctx, slot, variant, () =>
                {
                    var placement = LowerThirdLayout.Fit(m, content, fs, new RectD(0, 0, w, h));
                    var items = revealing ? GlyphReveal.Apply(placement.Items, m, revealElapsed, timing) : placement.Items;
                    return new DrawList(w, h, items);
                });
                var fx = Fx(o, ctx);
                return new[] { Make(slot, frame, mods, o, p, FitMode.Stretch, null, LetterboxStyle.None, fx) };
            }
            // ---------------- images ----------------
            case OverlayType.Image:
                // Image files are fitted; a null path goes to the placeholder through Exists.
                return ImageLayers(o, p, o.ImagePath!, frame, mods, key, json, ctx, FitMode.Fit);
            // ---------------- video ----------------
            case OverlayType.Video:
            {
                var spec = VideoPlayerSpec.FromOverlay(o);
                var blur = o.VideoBlurBackground;
                // With a blurred background the video is fitted inside a blurred letterbox;
                // otherwise it fills the frame.
                return VideoLayers(o, p, spec, frame, mods, ctx, blur ? FitMode.Fit : FitMode.Fill,
                    blur ? LetterboxStyle.Blurred : LetterboxStyle.None, OverlayEffects.ForVideo(o, Fx(o, ctx)), drawNow: drawNow);
            }
            // ---------------- NDI ----------------
            case OverlayType.NdiGraphics:
            {
                // Needs a source id and drawNow; the source is started only if it was not wanted
                // last frame, so it starts once and ReconcileHosts stops it.
                if (o.NdiSourceId is not { } id || !drawNow) return Array.Empty<RenderLayer>();
                ctx.Ndi.Add(id);
                if (!_wantedNdi.Contains(id)) _sources.StartNdi(id);
                return new[] { Make(IOverlaySourceHost.NdiKey(id), frame, mods, o, p, FitMode.Fill, EffectiveCrop(o, p), LetterboxStyle.None, Fx(o, ctx)) };
            }
            // ---------------- window capture ----------------
            case OverlayType.WindowCapture:
            {
                // Same start-once pattern as NDI, for window capture.
                if (o.WindowSourceId is not { } id || !drawNow) return Array.Empty<RenderLayer>();
                ctx.Windows.Add(id);
                if (!_wantedWindows.Contains(id)) _sources.StartWindow(id);
                return new[] { Make(IOverlaySourceHost.WindowKey(id), frame, mods, o, p, FitMode.Fill, EffectiveCrop(o, p), LetterboxStyle.None, Fx(o, ctx)) };
            }
            // ---------------- auto switcher (runtime composition) ----------------
            case OverlayType.AutoSwitcher:
            {
                // The auto switcher needs a placement. The environment composes its layers; each
                // layer takes this placement's modifiers and its blend mode if set, or keeps its
                // own.
                if (p == null) return Array.Empty<RenderLayer>();
                return _env.AutoSwitcherLayers(o, p, frame)
                    .Select(l => l with { Modifiers = mods, Blend = p.EffectiveBlendMode(o) ?? l.Blend })
                    .ToList();
            }
            // ---------------- scripture ----------------
            case OverlayType.Scripture:
                return ScriptureLayers(o, p, frame, mods, json, key, seed, ctx, drawNow);
            // ---------------- rolling credits ----------------
            case OverlayType.RollingCredits:
                return CreditsLayers(o, p, frame, mods, json, key, seed, ctx, drawNow);
            // ---------------- live captions ----------------
            case OverlayType.LiveCaptions:
            {
                if (o.LiveCaptionsSettings is not { } raw) return Array.Empty<RenderLayer>();
                // Settings are parsed from the raw JSON on every frame; a disabled engine or no
                // caption lines draws nothing.
                var settings = LiveCaptionsSettings.FromJson(raw.GetRawText());
                if (!settings.IsEngineEnabled) return Array.Empty<RenderLayer>();
                var lines = _env.CaptionLines(o);
                if (lines.Count == 0) return Array.Empty<RenderLayer>();
                // A layout preset is authored for the whole canvas rather than the placement rectangle.
                var f = !string.IsNullOrEmpty(settings.LayoutPreset)
                    ? new RectD(0, 0, ctx.CanvasW, ctx.CanvasH) : frame;
                var slot = OverlayKeys.Slot(key, "");
                // The variant hashes the caption text, so new lines trigger a redraw and unchanged
                // lines reuse the raster.
                PrepareDraw(ctx, slot, $"{seed}|{OverlayOverrides.Hash(string.Join('\n', lines))}",
                    () => CaptionOverlay.Build(m, settings, lines, f.Width, f.Height));
                return new[] { Make(slot, f, mods, o, p, FitMode.Stretch, null, LetterboxStyle.None, Fx(o, ctx)) };
            }
            // ---------------- dynamic media ----------------
            case OverlayType.DynamicMedia:
                return DynamicMediaLayers(o, p, frame, mods, json, key, seed, ctx, drawNow);
            // ---------------- countdown ----------------
            case OverlayType.Countdown:
            {
                var s = o.CountdownSettings ?? new CountdownSettings();
                // The clock runtime is shared per overlay Id and started by OnEntered.
                var elapsed = ClockFor(o.Id).Run.Elapsed(now);
                var reading = ClockTimerReader.Read(s, _env.UtcNow(), elapsed, _env.ScheduledBroadcastStartUtc(),
                    _env.Culture(), k => L10n.Get(k));
                if (reading.Hidden) return Array.Empty<RenderLayer>();
                var slot = OverlayKeys.Slot(key, "");
                // The variant holds every visible part of the reading, so the raster is rebuilt
                // only when what is displayed changes, such as once per second for the digits.
                var variant = $"{seed}|{reading.Digits}|{reading.Footer}|{reading.Message}|{reading.Color}|{reading.DigitSizeFactor}";
                PrepareDraw(ctx, slot, variant, () => ClockTimerLayout.Build(m, s, reading, w, h, 1));
                var fx = Fx(o, ctx);
                return new[] { Make(slot, frame, mods, o, p, FitMode.Stretch, null, LetterboxStyle.None, fx) };
            }
            // ---------------- slate ----------------
            case OverlayType.Slate:
            {
                var state = _env.Slate(o);
                // No slate state, or a hidden phase, draws nothing.
                if (state == null || state.Phase == SlatePhase.Hidden) return Array.Empty<RenderLayer>();
                var slot = OverlayKeys.Slot(key, "");
                PrepareDraw(ctx, slot, $"{seed}|{state.Production}|{state.Headline}|{state.Note}|{state.Phase}",
                    () => SlateLayout.Build(m, state, w, h, 1));
                return new[] { Make(slot, frame, mods, o, p, FitMode.Stretch, null, LetterboxStyle.None, Fx(o, ctx)) };
            }
            // ---------------- network logo ----------------
            case OverlayType.NetworkLogo:
                return NetworkLogoLayers(o, p, frame, mods, json, key, ctx, drawNow, sceneWideLogo);
            default:
                return Array.Empty<RenderLayer>();
        }
    }

    // ============================ content constructors ============================

    private IReadOnlyList<RenderLayer> ScriptureLayers(Overlay o, SceneOverlay? p, RectD frame, OverlayModifiers mods,
        string json, string key, string seed, FrameContext ctx, bool drawNow)
    {
        // Without the ministry module, scripture draws nothing.
        if (!_env.IsModuleUnlocked("ministry")) return Array.Empty<RenderLayer>();
        var m = _env.Measurer;
        var content = ScriptureContent.From(o);
        var layout = ScriptureLayouts.LayoutOf(o);
        var layers = new List<RenderLayer>();
        if (layout != null)
        {
            // Canvas-relative themes. The frame is ignored by design: the theme owns the whole canvas
            // in engine pixels, and the placement's perspective does not apply.
            var slot = OverlayKeys.Slot(key, "");
            var (cw, ch) = (ctx.CanvasW, ctx.CanvasH);
            PrepareDraw(ctx, slot, seed, () => ScriptureLayouts.Build(m, layout, content, cw, ch));
            layers.Add(Make(slot, new RectD(0, 0, cw, ch), mods, o, p, FitMode.Stretch, null, LetterboxStyle.None,
                Fx(o, ctx), perspective: false));
            return layers;
        }
        // Legacy scripture scales its content by how the frame compares with the preset's
        // reference rectangle.
        var preset = ScriptureLayouts.LegacyPreset(o.ScriptureLayoutStyle, o.Frame);
        var scale = Overlay.ContentScale(frame, preset.Item1);
        var legacy = ScriptureLayouts.LegacyFrom(o);
        var (w, h) = (frame.Width, frame.Height);
        var slotL = OverlayKeys.Slot(key, "");
        PrepareDraw(ctx, slotL, seed, () => ScriptureLayouts.BuildLegacy(m, content, legacy, w, h, scale));
        layers.Add(Make(slotL, frame, mods, o, p, FitMode.Stretch, null, LetterboxStyle.None, Fx(o, ctx)));
        // The background video needs the "video" style, an existing file and drawNow.
        if (o.ScriptureBackgroundStyle == "video" && Exists(o.ScriptureBackgroundVideoPath) && drawNow)
        {
            // Base frame → content rect (padded + scaled), then the placement transform on top.
            var pad = o.ScriptureBackgroundMargins;
            // Margins are scaled with the content and the size is at least 1. For a 1000-wide
            // frame, leading and trailing margins of 20 at scale 0.5 give width 980.
            var contentRect = new RectD(frame.X + pad.Leading * scale, frame.Y + pad.Top * scale,
                Math.Max(1, w - (pad.Leading + pad.Trailing) * scale), Math.Max(1, h - (pad.Top + pad.Bottom) * scale));
            // Derive with salt 1 gives the background player an Id distinct from the overlay's own
            // video player.
            var vbg = new VideoPlayerSpec(Derive(o.Id, 1), o.ScriptureBackgroundVideoPath!, VideoLoopMode.Infinite,
                0, false, 0, false, 80, false, 12000, false, false, false, -40);
            var videoLayers = VideoLayers(o, p, vbg, contentRect, mods, ctx, FitMode.Fill, LetterboxStyle.None,
                fx: null, opacity: o.ScriptureBackgroundOpacity ?? 1);
            // Inserted at index 0 so the video sits under the text layer.
            layers.InsertRange(0, videoLayers);
        }
        return layers;
    }

    private (double X, double Width) CreditsGeometry(Overlay o, double viewWidth)
    {
        // Only panels with a video path count.
        var panels = new[] { o.CreditsVideoPanel1, o.CreditsVideoPanel2 }.Where(c => c != null && !string.IsNullOrEmpty(c!.VideoPath)).ToList();
        // Any panel whose side is not "right" counts as left, and the text column is narrowed on
        // each side that has a panel.
        return CreditsEngine.TextColumn(viewWidth, panels.Any(c => c!.Side != "right"), panels.Any(c => c!.Side == "right"));
    }

    private CreditsColumn CreditsColumnFor(Overlay o, double colWidth)
    {
        var content = CreditsContent.From(o);
        // The cache key combines the content fingerprint and column width, so a text change or a
        // resize forces a new layout.
        var fp = content.Fingerprint() + "|" + colWidth;
        if (_creditColumns.TryGetValue(o.Id, out var cached) && cached.Key == fp) return cached.Column;
        var column = CreditsEngine.Layout(_env.Measurer, content, colWidth);
        _creditColumns[o.Id] = (fp, column);
        return column;
    }

    private IReadOnlyList<RenderLayer> CreditsLayers(Overlay o, SceneOverlay? p, RectD frame, OverlayModifiers mods,
        string json, string key, string seed, FrameContext ctx, bool drawNow)
    {
        var m = _env.Measurer;
        var rt = CreditsFor(o.Id);
        // The placement's visibility wins; without a placement the library flag is used.
        var visible = p?.IsVisible ?? o.IsVisible;
        var (w, h) = (frame.Width, frame.Height);
        var layers = new List<RenderLayer>();

        // background: a color, optionally with an image over it
        var bgType = o.CreditsBackgroundType ?? "color";
        // The default color is used when the overlay's color is missing or cannot be parsed.
        var bgColor = HexColor.Parse(o.BackgroundColor, "#000000E6");
        // Every background type except transparent and none draws the color rect; only "image"
        // with an existing file adds the image over it.
        if (bgType is not ("transparent" or "none"))
        {
            var slot = OverlayKeys.Slot(key, "bg");
            string? imagePath = bgType == "image" && Exists(o.CreditsBackgroundImagePath) ? o.CreditsBackgroundImagePath : null;
            PrepareDraw(ctx, slot, seed + "bg", () =>
            {
                var items = new List<DrawItem> { new RectItem(new RectD(0, 0, w, h)) { Fill = bgColor } };
                if (imagePath != null)
                    items.Add(new ImageItem(imagePath, new RectD(0, 0, w, h)) { Fit = ImageFit.Fill });
                return new DrawList(w, h, items);
            });
            layers.Add(Make(slot, frame, mods, o, p, FitMode.Stretch, null, LetterboxStyle.None, Fx(o, ctx)));
        }

        // background video (fullscreen or per-panel side columns)
        if (drawNow)
        {
            if (bgType == "video" && Exists(o.CreditsBackgroundVideoPath))
            {
                var loop = o.CreditsBackgroundVideoLoop ?? true;
                var muted = o.CreditsBackgroundVideoMuted ?? true;
                // Derive with salt 2 keeps the full-screen video's player separate from the
                // scripture background's salt 1. Loop and mute default to true, and the unmuted
                // flag is passed as !muted.
                var fullVideo = new VideoPlayerSpec(Derive(o.Id, 2), o.CreditsBackgroundVideoPath, loop ? VideoLoopMode.Infinite : VideoLoopMode.Once,
                    0, !muted, 1, false, 80, false, 12000, false, false, false, -40);
                layers.AddRange(VideoLayers(o, p, fullVideo, frame, mods, ctx, FitMode.Stretch, LetterboxStyle.None, null));
            }
            foreach (var side in new[] { "left", "right" })
            {
                // Panels split into "right" and everything else; PanelRects stacks each side's
                // panels inside the frame.
                var panels = new[] { o.CreditsVideoPanel1, o.CreditsVideoPanel2 }
                    .Where(c => c != null && !string.IsNullOrEmpty(c!.VideoPath) && (c.Side == "right") == (side == "right")).ToList();
                var rects = CreditsEngine.PanelRects(panels.Count, side == "left", w, h);
                for (var i = 0; i < panels.Count; i++)
                {
                    // Panel rects are relative to the frame, so the frame origin is added.
                    var pf = new RectD(frame.X + rects[i].X, frame.Y + rects[i].Y, rects[i].Width, rects[i].Height);
                    var cfg = panels[i]!;
                    // Each panel uses its own configured Id as its player Id.
                    var panel = new VideoPlayerSpec(cfg.Id, cfg.VideoPath!, VideoLoopMode.Infinite, 0, false, 0, false, 80, false, 12000, false, false, false, -40);
                    layers.AddRange(VideoLayers(o, p, panel, pf, mods, ctx, FitMode.Fill, LetterboxStyle.None, null));
                }
            }
        }

        // rolling text
        var (colX, colWidth) = CreditsGeometry(o, w);
        var column = CreditsColumnFor(o, colWidth);
        // The scroll offset is derived from visibility, the credits' elapsed time and the speed.
        var offset = CreditsEngine.Offset(visible, rt.Elapsed(ctx.Now), CreditsEngine.Speed(o), 1);
        var textSlot = OverlayKeys.Slot(key, "text");
        // The offset is rounded to 0.1 with invariant formatting, so 123.46 becomes "t123.5" and
        // scroll positions that round alike share one raster.
        PrepareDraw(ctx, textSlot, seed + "t" + Math.Round(offset, 1).ToString("F1", CultureInfo.InvariantCulture),
            () => new DrawList(w, h, CreditsEngine.Frame(column, colX, h, offset)));
        layers.Add(Make(textSlot, frame, mods, o, p, FitMode.Stretch, null, LetterboxStyle.None, Fx(o, ctx)));
        return layers;
    }

    private IReadOnlyList<RenderLayer> DynamicMediaLayers(Overlay o, SceneOverlay? p, RectD frame,
        OverlayModifiers mods, string json, string key, string seed, FrameContext ctx, bool drawNow)
    {
        var m = _env.Measurer;
        var (w, h) = (frame.Width, frame.Height);
        // The accent color for the treatment defaults when the overlay's color is missing or
        // cannot be parsed.
        var accent = HexColor.Parse(o.AccentColor, "#0A84FFFF");
        var layers = new List<RenderLayer>();
        switch (o.DynamicMediaKind)
        {
            case "image":
                layers.AddRange(ImageLayers(o, p, o.ImagePath!, frame, mods, key, json, ctx, FitMode.Fit));
                break;
            case "video":
                layers.AddRange(VideoLayers(o, p, VideoPlayerSpec.FromOverlay(o), frame, mods, ctx,
                    FitMode.Fill, LetterboxStyle.None, Fx(o, ctx), drawNow: drawNow));
                break;
            case "text":
                var slot = OverlayKeys.Slot(key, "");
                PrepareDraw(ctx, slot, seed, () => DynamicMediaLayout.Text(m, o, w, h, 1, logo: _env.LogoPath));
                // Text returns here without a treatment layer; image and video fall through to the
                // treatment below.
                return new[] { Make(slot, frame, mods, o, p, FitMode.Stretch, null, LetterboxStyle.None, Fx(o, ctx)) };
            default:
                return Array.Empty<RenderLayer>();
        }
        // Treatment sits over image/video, cached by design (colors only change with the design).
        if (o.DynamicMediaDesign != "clean")
        {
            var slot = OverlayKeys.Slot(key, "treat");
            var design = o.DynamicMediaDesign; // closure capture
            // The treatment variant uses design, accent and size rather than the overlay seed, so
            // it survives unrelated setting changes.
            PrepareDraw(ctx, slot, design + accent.ToString() + w + "x" + h,
                () => new DrawList(w, h, DynamicMediaLayout.Treatment(design, accent, w, h)));
            // The treatment is drawn over the image or video with default stretch and no effects.
            layers.Add(Make(slot, frame, mods, o, p));
        }
        return layers;
    }

    private IReadOnlyList<RenderLayer> NetworkLogoLayers(Overlay o, SceneOverlay? p, RectD frame,
        OverlayModifiers mods, string json, string key, FrameContext ctx, bool drawNow, bool sceneWide)
    {
        var s = o.NetworkLogoSettings ?? new NetworkLogoSettings();
        // hidden is the larger of the commercial cover (only with "hide") and the game-flow card
        // opacity. Opacity 0.8 with cover 0.25 and card 0.5 gives 0.4; a placed logo with
        // transition opacity 0.5 then gives 0.2.
        var opacity = Math.Max(s.DuringCommercials == "hide" ? _env.CommercialCover() : 0, _env.GameFlowCardOpacity()) is var hidden
            ? s.Opacity * (1 - hidden) * (sceneWide ? 1 : mods.Opacity) : 0;
        if (opacity <= 0) return Array.Empty<RenderLayer>();
        // The transition opacity is folded into the layer's opacity above, so the modifiers are
        // reset to identity to avoid applying it twice.
        var identity = OverlayModifiers.Identity; // the opacity rides on the layer itself
        if (s.Media == "video")
        {
            var spec = VideoPlayerSpec.FromOverlay(o);
            // Logos are drawn outside the picture, so a ticker squeeze does not move them.
            return VideoLayers(o, p, spec, frame, identity, ctx, FitMode.Fill, LetterboxStyle.None, null, opacity, inPicture: false);
        }
        return ImageLayers(o, p, o.ImagePath!, frame, identity, key, json, ctx, FitMode.Fit, opacity, inPicture: false);
    }

    private (RenderLayer Layer, double BandHeight)? BuildTicker(Overlay o, TickerSettings ts,
        TickerVisibilityState state, double visibility, FrameContext ctx)
    {
        var m = _env.Measurer;
        // Score and sponsor lines are included only when asked for and their module is unlocked.
        var score = ts.IncludeScore && _env.IsModuleUnlocked("sportsScoreboard") ? _env.ScoreLine() : null;
        var sponsors = ts.IncludeSponsors && _env.IsModuleUnlocked("sponsorManager") ? _env.SponsorLines() : null;
        var texts = TickerEngine.Texts(ts, score, sponsors);
        if (texts.Count == 0) return null;
        if (state.IsFullyHidden) return null;

        // The key joins the texts with a unit-separator character and adds every sizing setting
        // plus canvas width; any change forces a new measurement.
        var metricsKey = string.Join('\u001F', texts) + "|" + ts.FontName + ts.FontSize + ts.FontWeight + ts.Separator
            + ts.CustomSeparator + ts.ItemGap + ts.ShowLabel + ts.LabelText + ts.BandPadding + ctx.CanvasW;
        if (!_tickerMetrics.TryGetValue(o.Id.ToString("N"), out var cached) || _tickerKeys.GetValueOrDefault(o.Id) != metricsKey)
        {
            cached = TickerEngine.Measure(m, ts, texts, ctx.CanvasW);
            _tickerMetrics[o.Id.ToString("N")] = cached;
            _tickerKeys[o.Id] = metricsKey;
        }
        var band = cached;
        // Eased visibility times the commercial factor; at zero the ticker builds nothing.
        var visibility01 = state.Eased * visibility;
        if (visibility01 <= 0) return null;
        var elapsed = state.Elapsed(ctx.Now);
        // The scroll offset is computed from elapsed time and speed within one cycle width of the
        // band.
        var offset = TickerEngine.Offset(elapsed, ts.SpeedPointsPerSecond, band.CycleWidth);
        // The band's top position slides with the eased visibility, so the ticker moves in and out
        // from its edge.
        var y = TickerEngine.BandTop(TickerEngine.IsBottom(ts), ctx.CanvasH, band.BandHeight, visibility01);
        var slot = OverlayKeys.Slot(o.Id.ToString("N"), "ticker");
        // Every visual-affecting setting is part of the draw-list variant, so a settings change never
        // reuses a stale raster.
        var visualSeed = OverlayOverrides.Hash(metricsKey + "|" + OverlayOverrides.Serialize(o)) + offset.ToString("F1", CultureInfo.InvariantCulture);
        PrepareDraw(ctx, slot, visualSeed,
            () => TickerEngine.Draw(m, ts, band, ctx.CanvasW, offset));
        // The band spans the full canvas width outside the picture; its height is also returned so
        // Build can squeeze the picture.
        return (new RenderLayer
        {
            Kind = LayerKind.Overlay, ContentKey = slot, Frame = new RectD(0, y, ctx.CanvasW, band.BandHeight),
            Fit = FitMode.Stretch, InPicture = false, Blend = o.BlendMode.GetValueOrDefault()
        }, band.BandHeight);
    }

    /// <summary>
    /// Per-frame scratch state: canvas size, time, timings, and the sets of slot keys and host ids
    /// touched this frame, which ReconcileHosts and Retain consume.
    /// </summary>
    private sealed record FrameContext(double CanvasW, double CanvasH, double Now, OverlayTimings Timings,
        HashSet<string> ActiveSlots, HashSet<Guid> Players, HashSet<Guid> Ndi, HashSet<Guid> Windows);
}
