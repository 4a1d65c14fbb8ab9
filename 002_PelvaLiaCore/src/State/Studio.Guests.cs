namespace PelvaLia.Core.State;

using System.Linq;
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Guests;
using PelvaLia.Core.Models;
using PelvaLia.Core.Overlays;
using PelvaLia.Core.Settings;

public partial class Studio
{
    /// <summary>The room's transport, wired by the host; null leaves the guest
    /// service without a transport on this machine.</summary>
    public Func<IGuestRoom>? GuestRoomFactory { get; set; }

    /// <summary>The per-guest NDI feeds, wired by the host.</summary>
    public IGuestNdiFeeds? GuestNdiFeeds { get; set; }

    /// <summary>The guest voices, wired by the host.</summary>
    public IGuestVoices? GuestVoices { get; set; }

    /// <summary>One payload to the open Presenter, with whether it stuck. A
    /// machine without a Presenter answers <c>false</c>.</summary>
    public Func<System.Text.Json.Nodes.JsonObject, bool>? GuestPresenterSend { get; set; }

    /// <summary>The HTTP client the guest service's account calls use.</summary>
    public System.Net.Http.HttpClient? GuestHttp { get; set; }

    /// <summary>The per-guest logo store, under the app's own data
    /// directory. Created on first use and wired into
    /// <c>OverlayEnv.LogoPath</c> by the guest service's creation.</summary>
    public GuestLogoStore GuestLogos =>
        _guestLogos ??= new GuestLogoStore(Path.Combine(Paths.AppDataDirectory, "GuestLogos"));

    /// <summary>
    /// The remote-guests service, built on first touch. Its transport comes
    /// from <see cref="GuestRoomFactory"/>.
    /// </summary>
    public RemoteGuestService Guests => _guests ??= CreateGuests();

    /// <summary>The <em>already-created</em> service, or <c>null</c>. Display
    /// reads use this and never <see cref="Guests"/>, whose getter creates it.</summary>
    public RemoteGuestService? GuestsIfCreated => _guests;

    /// <summary>
    /// Runs once, from the Guests getter, so the logo chain and the scene handler below are wired
    /// once per studio.
    /// </summary>
    private RemoteGuestService CreateGuests()
    {
        // The room factory is only called when the service asks for a room. A missing transport
        // therefore throws at that moment, not at creation.
        var service = new RemoteGuestService(
            Preferences, Secrets, Dispatcher, Clock, () => GuestRoomFactory?.Invoke()
                ?? throw new InvalidOperationException("The guest transport is not available on this machine."),
            GuestHttp)                                                         // account calls
        {
            ModuleUnlocked = () => ModuleUnlocked("remoteGuests"),
            // The picked logo file is imported into the logo store.
            LogoImporter = path => GuestLogos.Import(path),
            NdiFeeds = GuestNdiFeeds,
            Voices = GuestVoices,
            WantsReturnFeed = () => SportsWantsReturnFeed,
            VoicesInProgram = () => SportsCommentarySettings.GuestVoicesInProgram,
            SendToPresenter = n => GuestPresenterSend?.Invoke(n) ?? false,
            StreamFps = () => Settings.StreamFrameRate == default ? 25 : 30,
            NdiOutputHeight = () => Settings.NdiOutputResolution == NDIOutputResolution.Hd1080 ? 1080 : 720,
            // The ACTIVE scene's sources, never preview.
            ProgramSourceIds = () => OnAirSourceIds().ToHashSet(),
            // The stage section on the ACTIVE scene at the moment of the tick.
            ProgramStageSlotIds = () =>
                ActiveScene is { } active && ReadGuestStage(active) is { IsEnabled: true } stage
                ? stage.SlotIds.ToHashSet()
                : [],
        };

        // Guest logos resolve first, then whatever resolved them before.
        var previousLogo = OverlayEnv.LogoPath;
        // Unknown names fall through to the resolver captured just above, so logos that resolved
        // before still resolve.
        OverlayEnv.LogoPath = name => GuestLogos.PathFor(name) ?? previousLogo(name);

        // The service follows every change of the program scene.
        PropertyChanged += (_, e) =>
        {
            // Only program changes reach the service; preview edits do not.
            if (e.PropertyName != "ActiveSceneId") return;
            service.ProgramChanged();
        };
        return service;
    }

    /// <summary>The frame one guest slot's decoder is producing, or null before its
    /// first frame or while there is no guest service.</summary>
    public IVideoFrame? GuestFrameOf(System.Guid id) => _guests?.FrameFor(id, true);

    // - The guest stage ------------

    /// <summary>The reader for a scene's guest stage, cached per scene while its
    /// payload is unchanged. Null when the scene has no stage or it does not
    /// read.</summary>
    public GuestStageSection? ReadGuestStage(StudioScene scene)
    {
        // The cache entry is dropped here, so a stage added again later is read fresh.
        if (scene.GuestStage is not { } payload)
        {
            _stageCache.Remove(scene.Id);
            return null;
        }
        // Payload equality decides a hit; any edited payload misses and is read again.
        if (_stageCache.TryGetValue(scene.Id, out var hit) && hit.Payload.Equals(payload))
            return hit.Section;
        var section = GuestStageJson.Read(payload);
        // A payload that fails to read is not cached, so it is read again, and returns null, on
        // every call.
        if (section is not null) _stageCache[scene.Id] = (payload, section);
        return section;
    }

    /// <summary>One scene's stage, or an empty one when the scene is unknown or
    /// has none.</summary>
    public GuestStageSection GuestStageFor(System.Guid sceneId)
    {
        // An unknown scene and a scene with no stage both give a new empty section, never null.
        if (SceneById(sceneId) is { } scene && ReadGuestStage(scene) is { } section) return section;
        return new GuestStageSection();
    }

    /// <summary>
    /// Write a scene's stage back as its payload; an empty, disabled stage
    /// clears it. Touches exactly one scene, then autosaves and tells the
    /// guest service.
    /// </summary>
    public void UpdateGuestStage(GuestStageSection section, System.Guid sceneId)
    {
        var scene = SceneById(sceneId);
        // For an unknown scene nothing is written, nothing autosaves and the service is not told.
        if (scene is null) return;

        // The payload is cleared only when the stage is both empty and disabled; an enabled empty
        // stage is still written.
        scene.GuestStage = section.IsEmpty && !section.IsEnabled ? null : GuestStageJson.Write(section);
        TriggerAutosave();
        // Tells the service only if it exists; this never creates it.
        _guests?.ProgramChanged();
    }

    /// <summary>Put a guest on or off the stage of the scene it edits.</summary>
    public void ToggleGuestOnStage(System.Guid slotId, System.Guid sceneId)
    {
        var stage = GuestStageFor(sceneId);
        // An absent slot is appended at the end. The anchor is cleared only when its own slot is
        // removed.
        if (!stage.SlotIds.Remove(slotId)) stage.SlotIds.Add(slotId);
        else if (stage.AnchorSlotId == slotId) stage.AnchorSlotId = null;   // never point at a guest no longer there
        UpdateGuestStage(stage, sceneId);
    }

    /// <summary>The speaker followers, keyed by the section's slot list, so
    /// each stage keeps its own hold.</summary>
    private readonly Dictionary<string, GuestSpeakerFollower> _followers = [];
    private readonly object _followerGate = new();

    private GuestSpeakerFollower FollowerFor(GuestStageSection section)
    {
        // The key is the slot ids in order: the same guests in another order get their own
        // follower, and stages with identical lists share one.
        var key = string.Join(",", section.SlotIds);
        // The lookup and the insert share one lock, so two callers never create two followers for
        // one key.
        lock (_followerGate)
        {
            if (!_followers.TryGetValue(key, out var answer)) _followers[key] = answer = new GuestSpeakerFollower();
            return answer;
        }
    }

    /// <summary>Who is on the stage RIGHT NOW, in the section's slot order.</summary>
    public IReadOnlyList<GuestStageParticipant> GuestStageParticipants(GuestStageSection section, RemoteGuestService guests)
    {
        var people = new List<GuestStageParticipant>();
        // Ids with no slot are dropped and section order is kept. A guest who never spoke reads as
        // infinitely long ago.
        people.AddRange(section.SlotIds.Select(id => guests.Slots.Slot(id))
            .OfType<GuestSlot>()
            .Select(slot => new GuestStageParticipant(slot.Id)
            {
                Name = slot.Invitee.Name,
                SecondsSinceSpoke = guests.SecondsSinceSpoke(slot.Id),
                IsAnchor = section.AnchorSlotId == slot.Id,
            }));
        return people;
    }

    /// <summary>The stage's tiles for this moment, after the speaker follower
    /// has picked who is featured.</summary>
    public IReadOnlyList<GuestTile> GuestStageTiles(
        GuestStageSection section, double canvasW, double canvasH, double now)
    {
        // This getter creates the service if needed; the layer builder checks _guests first so
        // that drawing never creates it.
        var guests = Guests;
        var people = GuestStageParticipants(section, guests);
        if (people.Count is 0) return [];                                // nobody invited yet - no panels
        if (section.Options.WaitsForSpeakerToFinish)
        {
            // One election over this stage's guests. A `null` answer keeps
            // the participants as they are.
            var reports = people.Select(p => new GuestSpeechReport(p.Id, p.IsAnchor, p.SecondsSinceSpoke)).ToList();
            // The follower keeps its hold between calls, because it is looked up by slot list and
            // never rebuilt per frame.
            if (FollowerFor(section).Featuring(reports, section.Options.SpeakerHoldSeconds,
                                               section.Options.SpeechStartSustainSeconds, now) is { } onAir)
            {
                // The featured guest counts as speaking now.
                people = people.Select(p => p.Id == onAir ? p with { SecondsSinceSpoke = 0 } : p).ToList();
            }
        }

        // Aspect ratio only; for example, 1920 by 1080 gives about 1.78.
        var layout = GuestStageEngine.Layout(people, section.Options,
            canvasW / canvasH);
        var names = people.ToDictionary(p => p.Id, p => p.Name);
        // A tile has video once its guest's decoder has a frame.
        return layout.Placements.Select(p => new GuestTile(p,
            p.ParticipantId is { } id && guests.FrameFor(id, true) is not null,
            p.ParticipantId is { } id2 ? names[id2] : "")).ToList();
    }

    /// <summary>
    /// Build the stage's layers: under, video, over. Null when there is no
    /// guest service, or the section is off, absent, or empty, or nobody is on
    /// it. The caller places the layers by the returned z-index.
    /// </summary>
    private (int ZIndex, IReadOnlyList<RenderLayer> Layers)? BuildGuestStageLayers(
        StudioScene scene, double canvasW, double canvasH, double now)
    {
        // Cleared on every call, before any early return, so a stage that turns off leaves no
        // stale slot wiring.
        void UnwireSources() { _guestSlots.Clear(); }
        UnwireSources();
        if (_guests is null
            || ReadGuestStage(scene) is not { IsEnabled: true, IsEmpty: false } section)
            return null;
        var tiles = GuestStageTiles(section, canvasW, canvasH, now);
        // A section whose slots resolve to no guest draws nothing at all.
        if (tiles.Count is 0) return null;

        // Defaults to 12 when the setting is absent. It caps how often an animated border advances
        // its phase, and so how often the stage layers redraw.
        var maxRedraws = ExtraNumber("guestStageMaxRedrawsPerSecond", 12);
        var step = GuestStageDrawing.PhaseStep(now, section.Options.Border.Animation,
            section.Options.Border.AnimationCycleSeconds, maxRedraws);
        var env = OverlayEnv.Measurer;
        var density = OverlayTimings.TextureDensity;

        // Each stage layer covers the whole canvas. Its content is drawn again only when the
        // signature changes.
        RenderLayer StageLayer(string key, string signature, Func<DrawList> draw) => new()
        {
            Kind = LayerKind.Overlay,
            ContentKey = StageSlot(key, signature, canvasW, canvasH, draw),
            Frame = new RectD(0, 0, canvasW, canvasH),
            Fit = FitMode.Stretch
        };

        var layers = new List<RenderLayer>();

        // The stage draws under and over its guests' video.
        layers.Add(StageLayer($"guests:under:{scene.Id:N}",
            GuestStageDrawing.Signature(section, tiles, canvasW, canvasH, step, over: false),
            () => GuestStageDrawing.Under(section, tiles, canvasW, canvasH, env)));
        // The list order, under then video then over, is the draw order within the section's
        // single z-index; keep it.
        layers.AddRange(GuestStageDrawing.VideoLayers(section, tiles, canvasW, canvasH));
        layers.Add(StageLayer($"guests:over:{scene.Id:N}",
            GuestStageDrawing.Signature(section, tiles, canvasW, canvasH, step, over: true),
            () => GuestStageDrawing.Over(section, tiles, canvasW, canvasH, step, maxRedraws, env, n => PelvaLia.Core.Localization.L10n.Get("+%lld", n))));
        return (section.ZIndex, layers);
    }

    // -------- guest lower-third bridge --------

    /// <summary>
    /// Show the guest lower third under a guest slot's number from its guest
    /// data, on the given schedule. Null if the slot has no invitee yet.
    /// </summary>
    public Overlay? ShowGuestSlotLowerThird(System.Guid slotId, GuestLowerThird.Schedule schedule)
    {
        // The Guests getter creates the service if it does not exist yet.
        var slot = Guests.Slots.Slot(slotId);
        // An empty name counts as no invitee.
        if (slot is null || slot.Invitee.Name.Length == 0) return null;
        var data = GuestLowerThirdData.From(slot);
        return ShowGuestLowerThird(slot.Number, data.Name, data.Subtitle, data.LogoFileName,
            data.Social, schedule);
    }

    /// <summary>Hide the guest slot's lower third under its current number.</summary>
    public void HideGuestSlotLowerThird(System.Guid slotId)
    {
        // Uses the number the slot has now; if it was renumbered since it was shown, the hide goes
        // to the new number.
        if (Guests.Slots.Slot(slotId) is { } slot) HideGuestLowerThird(slot.Number);
    }

    // - Program highlights ------------------------------------

    /// <summary>
    /// The program-scene highlights: one overlay owned by this studio, never a
    /// scene's. Created on first use, on the effects clock.
    /// </summary>
    public Creators.ProgramHighlights Highlights => _highlights ??= new(
        Preferences,
        () => EffectsNow);                      // the effects clock

    /// <summary>Whether program-scene highlights may show: the creator effects
    /// module is unlocked.</summary>
    public bool ProgramHighlightsUnlocked => ModuleUnlocked("creatorEffects");

    /// <summary>The program scene's live marks as one overlay layer, or
    /// <b>nothing</b> when there are none.</summary>
    private IEnumerable<RenderLayer> ProgramHighlightLayers(double canvasW, double canvasH)
    {
        // Reads _highlights directly, so a studio that never used highlights does not create them
        // here.
        if (_highlights is not { IsEnabled: true } h || !ProgramHighlightsUnlocked)
            yield break;

        var shapes = h.LiveShapes();                    // remaining opacity folded in
        if (shapes.Count is 0) yield break;

        // The variant comes from the shapes and the canvas size, so an unchanged set of marks
        // reuses what was already drawn.
        var key = StageSlot("highlights:program",
            Creators.ProgramHighlights.Variant(shapes, canvasW, canvasH), canvasW, canvasH,
            () => Creators.ProgramHighlights.Draw(shapes, canvasW, canvasH));
        yield return new RenderLayer { Kind = LayerKind.Overlay, ContentKey = key,
            Frame = new RectD(0, 0, canvasW, canvasH), Fit = FitMode.Stretch };
    }
}
