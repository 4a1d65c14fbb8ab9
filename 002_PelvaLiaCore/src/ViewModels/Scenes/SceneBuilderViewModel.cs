using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Json;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Cameras;

namespace PelvaLia.Core.ViewModels.Scenes;

public enum BuilderTab { Layers, GreenRoom, Overlays, Effects, PtzControl, Guests, Settings }

/// The Scene Builder — Layers, Green Room, Overlays, PTZ Control and Guests edit
/// one scene, and the canvas shows that scene. Everything writes through to the
/// Studio, which autosaves: the Apple app has a single Done button because every
/// edit is live the instant it is made.
public sealed partial class SceneBuilderViewModel : ObservableObject
{
    // ---- zoom ----

    [ObservableProperty] private double _zoom = 1;

    partial void OnZoomChanged(double value)
    {
        OnPropertyChanged(nameof(CanZoomIn));
        OnPropertyChanged(nameof(CanZoomOut));
    }

    private readonly Studio _studio;

    public SceneBuilderViewModel(
        Studio studio, Guid sceneId,
        ISceneActivation? activation = null,
        ViewModels.Cameras.ICameraLiveState? live = null)
    {
        _studio = studio;
        // Without an activation the scene is sent live through the studio itself; without a live
        // state no camera is online.
        _activation = activation ?? new StudioSceneActivation(studio);
        _live = live ?? ViewModels.Cameras.NullCameraLiveState.Instance;
        Scene = studio.SceneById(sceneId)
            ?? throw new ArgumentException("Unknown scene", nameof(sceneId));
        Settings = new SceneSettingsViewModel(studio, Scene);
        // Apple loads both preferences unconditionally — a picker that is only
        // shown to wide panels still keeps its remembered mode if the window
        // becomes compact.
        _layersViewMode = PanelViewModes.Parse(studio.Preferences.GetString(LayersViewModeKey));
        // Fields are set directly rather than through the properties, so opening the builder does
        // not write the preferences back. The preview size defaults to 150 and is held between 96
        // and 340.
        _layersPreviewSize = Math.Clamp(
            studio.Preferences.GetDouble(LayersPreviewSizeKey, 150), 96, 340);
        // Runs last because Refresh reads _live, _studio and Scene, all assigned above.
        Refresh();
    }

    public StudioScene Scene { get; }

    /// Duration, music and segment — everything the Apple press-and-hold popover
    /// carries for a scene.
    public SceneSettingsViewModel Settings { get; }

    public ProgrammeTarget Target => Scene.CanvasTarget;
    public double CanvasWidth => ProgrammeTargetInfo.CanvasSize(Target).Width;
    public double CanvasHeight => ProgrammeTargetInfo.CanvasSize(Target).Height;
    /// A portrait output (Stories, Reels, Shorts). The canvas slot, the snap
    /// guides and the preview tile all follow the target's own aspect — a
    /// landscape slot on a portrait scene shows a rectangle the programme
    /// output never produces.
    public bool IsVertical => ProgrammeTargetInfo.IsVertical(Target);
    public double SlotAspect => BuilderGeometry.SlotAspect(IsVertical);

    public void ZoomIn() => Zoom = BuilderGeometry.ZoomIn(Zoom);
    public void ZoomOut() => Zoom = BuilderGeometry.ZoomOut(Zoom);
    public void FitToView() => Zoom = 1;

    public bool CanZoomIn => BuilderGeometry.CanZoomIn(Zoom);
    public bool CanZoomOut => BuilderGeometry.CanZoomOut(Zoom);

    public string Title => L10n.Get("SceneBuilder");
    public bool IsLive => _studio.ActiveSceneId == Scene.Id;

    /// The Edit dialog's Live button. Apple's `activateSceneFromPreview` runs
    /// the same safe live swap as a Control Deck double-click — so this reuses
    /// the one [ISceneActivation] the Control Deck does, and nothing else.
    private readonly ISceneActivation _activation;
    private readonly ViewModels.Cameras.ICameraLiveState _live;

    /// Why this scene cannot go live right now, or null when it can.
    public string? GoLiveReason => _activation.FailureReason(Scene);
    public bool CanGoLive => !IsLive && GoLiveReason is null;

    /// The tooltip on the scene's ▶, which explains the double-click affordance.
    public string GoLiveTooltip => GoLiveReason
        ?? L10n.Get("Put this scene on air now. Tip: double-clicking a scene in the Scenes list sends it live straight away.");

    /// The scene does not go live until someone actually presses ▶.
    public void GoLive()
    {
        // A blocked scene stays as it is; no activation is attempted.
        if (GoLiveReason is not null) return;
        _activation.TryActivate(Scene.Id);
        OnPropertyChanged(nameof(IsLive));
        OnPropertyChanged(nameof(CanGoLive));
    }
    public bool CanDelete => !Scene.IsDeleteProtected; // the home scene stays
    public void DeleteScene()
    {
        // A delete-protected scene is neither removed nor closed.
        if (!CanDelete) return;
        _studio.RemoveScene(Scene.Id);
        CloseRequested?.Invoke();
    }

    /// Returns to the Control Deck.
    public void Done() => CloseRequested?.Invoke();

    public event Action? CloseRequested;

    // ---- selection ----

    [ObservableProperty] private Guid? _selectedLayerId;
    [ObservableProperty] private BuilderTab _tab = BuilderTab.Layers;

    /// <summary>
    /// Rebuilding the rows is what updates each row's selected flag.
    /// </summary>
    partial void OnSelectedLayerIdChanged(Guid? value) => Refresh();

    /// Every layer in the scene, by whichever collection it lives in.
    private sealed record LayerKindRef(SceneSource? Source, SceneOverlay? Overlay)
    {
        /// <summary>
        /// Exactly one of Source and Overlay is set, which Find guarantees.
        /// </summary>
        public Guid Id => Source?.Id ?? Overlay!.Id;
        public RectD Frame
        {
            get => Source?.Frame ?? Overlay!.Frame;
            set { if (Source is not null) Source.Frame = value; else Overlay!.Frame = value; }
        }
        public RectD? Crop
        {
            get => Source is not null ? Source.CropRect : Overlay!.CropRect;
            set { if (Source is not null) Source.CropRect = value; else Overlay!.CropRect = value; }
        }
        public PerspectiveCorners? Perspective
        {
            get => Source is not null ? Source.Perspective : Overlay!.Perspective;
            set { if (Source is not null) Source.Perspective = value; else Overlay!.Perspective = value; }
        }
        public int ZIndex
        {
            get => Source?.ZIndex ?? Overlay!.ZIndex;
            set { if (Source is not null) Source.ZIndex = value; else Overlay!.ZIndex = value; }
        }
        public bool IsVisible
        {
            get => Source?.IsVisible ?? Overlay!.IsVisible;
            set { if (Source is not null) Source.IsVisible = value; else Overlay!.IsVisible = value; }
        }
        public LayerBlendMode? BlendMode
        {
            get => Source is not null ? Source.BlendMode : Overlay!.BlendMode;
            set { if (Source is not null) Source.BlendMode = value; else Overlay!.BlendMode = value; }
        }
    }

    private LayerKindRef? Find(Guid id)
    {
        // Sources are searched before overlays.
        if (Scene.Sources.FirstOrDefault(x => x.Id == id) is { } s) return new(s, null);
        if (Scene.Overlays.FirstOrDefault(x => x.Id == id) is { } o) return new(null, o);
        return null;
    }

    // ---- layers ----

    public ObservableCollection<LayerItem> Layers { get; } = new();
    public ObservableCollection<GreenRoomItem> GreenRoom { get; } = new();

    public void Refresh()
    {
        var combined = new List<(int z, int order, LayerItem item)>();
        int order = 0;

        foreach (var s in Scene.Sources.Where(x => !x.IsAnchor))
            combined.Add((s.ZIndex, order++, SourceItem(s)));
        foreach (var o in Scene.Overlays)
            combined.Add((o.ZIndex, order++, OverlayItem(o)));

        // Topmost first; when zIndex values tie, sources come before overlays because sources were
        // numbered first.
        var ordered = combined
            .OrderByDescending(e => e.z)
            .ThenBy(e => e.order)
            .Select(e => e.item)
            .ToList();

        Layers.Clear();
        for (int i = 0; i < ordered.Count; i++)
            Layers.Add(ordered[i] with { CanMoveUp = i > 0, CanMoveDown = i < ordered.Count - 1 });

        GreenRoom.Clear();
        var usedIds = Scene.Sources.Select(x => x.SourceId).ToHashSet();
        foreach (var c in _live.Sources)
        {
            // A camera already used by any layer of this scene, override or not, is left out of
            // the green room.
            if (usedIds.Contains(c.Id)) continue;
            // An auto scene also keeps out the cameras it picks itself.
            if (Scene.IsAutoScene && Scene.AutoSceneSourceIds.Contains(c.Id)) continue;
            var group = _studio.Settings.GroupFor(c.Id);
            GreenRoom.Add(new GreenRoomItem(
                c.Id,
                CameraName(c.Id, c.SourceName),
                // This is the "C3" chip, not the sidebar's "Camera 3" — the
                // group letter and camera number, empty while the camera has
                // no group.
                group.IsAssigned()
                    ? group.Letter() + _studio.Settings.SourceCameraNumbers
                        .GetValueOrDefault(c.Id, 0)
                    : "",
                // This is *not* CameraPresentation.Shortcut — that is the
                // display name and sizes the chip. This is the stored colour,
                // or the deterministic palette swatch when there is none.
                CameraPresentation.GroupColorHex(group)));
        }

        foreach (var p in new[]
        {
            nameof(IsLive),
            nameof(CanGoLive),
            nameof(LayersCount), nameof(GreenRoomCount), nameof(OverlaysCount),
            nameof(PtzCount), nameof(CanUndo), nameof(CanRedo),
            nameof(SelectedLayer), nameof(SelectedLabel), nameof(SelectedIsMovable)
        }) OnPropertyChanged(p);
    }

    /// The set name first, the number second — the same order as the chip.
    /// Reads the same source the Control Deck sidebar does, so the two can
    /// never disagree about what a card is called.
    private string CameraName(Guid id, string? fallback)
    {
        var settings = _studio.Settings;
        if (settings.SourceCustomNames.ContainsKey(id)
            || settings.GroupFor(id).IsAssigned())
            return settings.CameraDisplayName(id);
        return settings.SavedSourceNames.GetValueOrDefault(id) ?? fallback ?? "";
    }

    private LayerItem SourceItem(SceneSource s)
    {
        bool online = _live.Sources.Any(c => c.Id == s.SourceId);
        // A live layer's *current* camera name is resolved every refresh, with
        // the layer's own snapshot as the fallback when that camera is not in
        // the green room, so a renamed camera shows up here too.
        string? fallback = _studio.Settings.SavedSourceNames.GetValueOrDefault(s.SourceId)
            ?? s.CameraName;
        string resolved = _live.Sources.FirstOrDefault(c => c.Id == s.SourceId) is { } live
            ? CameraName(s.SourceId, live.SourceName)
            : fallback is not null ? CameraName(s.SourceId, fallback) : "";
        // An override layer always shows as an override, even when its camera is offline or
        // unnamed.
        string name = s.IsOverride
            ? L10n.Get("Override-%@", resolved)
            : resolved.Length == 0
                ? L10n.Get("Unknown")
                : (online ? resolved : L10n.Get("%@ (offline)", resolved));

        return new LayerItem(
            s.Id, LayerKind.Source, name,
            _live.ShortcutLabel(s.SourceId),
            s.IsVisible, s.IsOverride,
            SelectedLayerId == s.Id, IsOffline: !online,
            ZIndex: s.ZIndex);
    }

    private LayerItem OverlayItem(SceneOverlay o)
    {
        var ov = _studio.OverlayById(o.OverlayId);
        // A missing overlay keeps its row, amber and deletable, so the layer
        // stack can always be repaired.
        return new LayerItem(
            o.Id, LayerKind.Overlay,
            ov?.Name ?? L10n.Get("Missing overlay"),
            ov?.KeyboardShortcut,
            o.IsVisible, false,
            SelectedLayerId == o.Id, IsOffline: ov is null,
            OverlayTypeName: ov?.Type.ToString() ?? "",
            ZIndex: o.ZIndex);
    }

    public int LayersCount => Layers.Count;
    public int GreenRoomCount => GreenRoom.Count;
    public int OverlaysCount => _studio.Overlays.Count;
    /// <summary>
    /// A scene holds at most one PTZ assignment, so the count is 0 or 1.
    /// </summary>
    public int PtzCount => Scene.PtzAssignment is null ? 0 : 1;
    public int GuestsCount => _studio.GuestStageFor(Scene.Id).SlotIds.Count;

    public int CountFor(BuilderTab t) => t switch
    {
        BuilderTab.Layers => LayersCount,
        BuilderTab.GreenRoom => GreenRoomCount,
        BuilderTab.Overlays => OverlaysCount,
        BuilderTab.PtzControl => PtzCount,
        BuilderTab.Guests => GuestsCount,
        _ => 0,
    };

    public LayerItem? SelectedLayer =>
        Layers.FirstOrDefault(l => l.Id == SelectedLayerId);

    /// The chip and the Apple panel agree: while a move or resize is pending,
    /// report the pending size — the underlying layer has not been committed.
    public string SelectedLabel =>
        SelectedFrame is { } f ? BuilderGeometry.ResolutionLabel(DragPreviewFrame ?? f) : "";
    public RectD? SelectedFrame
    {
        get
        {
            if (SelectedLayerId is not { } id) return null;
            // Null when nothing is selected or the selected layer no longer exists.
            return Find(id)?.Frame;
        }
    }

    public RectD? FrameOf(Guid id) => Find(id)?.Frame;
    public PerspectiveCorners? PerspectiveOf(Guid id) => Find(id)?.Perspective;
    public RectD? CropOf(Guid id) => Find(id)?.Crop;

    /// Every layer can be dragged except a scripture panel whose location is
    /// chosen by a named layout rather than by a drag.
    public bool IsMovable(Guid id)
    {
        var r = Find(id);
        if (r?.Overlay is { } o)
        {
            var ov = _studio.OverlayById(o.OverlayId);
            return !(ov is { Type: OverlayType.Scripture, ScriptureLayout: not null });
        }
        // An unknown id is never movable.
        return r is not null;
    }

    public bool SelectedIsMovable => SelectedLayerId is { } id && IsMovable(id);

    public void Select(Guid? id) => SelectedLayerId = id;

    // ---- overlapping layers — click again to reach what is underneath ----

    /// Every layer under the point, topmost first.
    public IReadOnlyList<Guid> StackAt(PointD canvasPoint) =>
        Layers
            .Select(l => (l.Id, ref_: Find(l.Id)))
            .Where(x =>
                x.ref_ is not null &&
                BuilderGeometry.Contains(x.ref_.Frame, x.ref_.Perspective, canvasPoint))
            .Select(x => x.Id)
            .ToList();

    public void CycleSelectionAt(PointD canvasPoint)
    {
        var next = BuilderGeometry.CycleSelection(StackAt(canvasPoint), SelectedLayerId);
        // The selection is kept when the cycle yields nothing.
        SelectedLayerId = next ?? SelectedLayerId;
    }

    public Guid? TopLayerAt(PointD canvasPoint) =>
        StackAt(canvasPoint).Cast<Guid?>().FirstOrDefault();

    // ---- undo ----

    /// The entire layer stack. JSON is the honest snapshot: it is exactly what
    /// autosave writes, so anything a checkpoint restores is anything a saved
    /// show would contain.
    private string Capture() => JsonSerializer.Serialize(
        new LayerState(Scene.Sources, Scene.Overlays), SwiftJson.SettingsOptions);

    private void Restore(string json)
    {
        var s = JsonSerializer.Deserialize<LayerState>(json, SwiftJson.SettingsOptions)!;
        // Both lists are replaced outright, so any layer object held from before the restore is no
        // longer part of the scene; callers look layers up again by id.
        Scene.Sources = s.Sources;
        Scene.Overlays = s.Overlays;
        _studio.TriggerAutosave();
        Refresh();
    }

    private sealed record LayerState(
        List<SceneSource> Sources, List<SceneOverlay> Overlays);

    private readonly UndoStack<string> _undo = new();

    public bool CanUndo => _undo.CanUndo;
    public bool CanRedo => _undo.CanRedo;

    public void Undo()
    {
        // The current state is passed in so the stack can keep it for the opposite direction;
        // nothing happens when there is nothing to undo.
        if (_undo.Undo(Capture()) is { } snapshot) Restore(snapshot);
    }

    public void Redo()
    {
        if (_undo.Redo(Capture()) is { } snapshot) Restore(snapshot);
    }

    /// The stack is never initialised, so the scene opens exactly as saved and
    /// the button stays greyed out on a fresh open.
    private void Checkpoint()
    {
        // Must run before the edit, since the snapshot is the state to return to.
        _undo.Push(Capture());
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
    }

    // ---- layer operations ----

    public void ToggleVisibility(Guid id)
    {
        if (Find(id) is not { } l) return;
        Checkpoint();
        l.IsVisible = !l.IsVisible;
        Changed();
    }

    public void RemoveLayer(Guid id)
    {
        if (Find(id) is null) return;
        Checkpoint();
        Scene.Sources.RemoveAll(s => s.Id == id);
        Scene.Overlays.RemoveAll(o => o.Id == id);
        // Clearing the selection of a removed layer keeps SelectedFrame and SelectedLabel from
        // pointing at a layer that no longer exists.
        if (SelectedLayerId == id) SelectedLayerId = null;
        Changed();
    }

    public void Move(Guid id, bool up)
    {
        // Order follows the panel: descending zIndex, ties keep source-then-overlay
        // order. A single swap of equal zIndex values would change nothing visible,
        // so a tie takes an explicit one-step offset.
        var ordered = Layers.ToList();
        int i = ordered.FindIndex(l => l.Id == id);
        int j = up ? i - 1 : i + 1;
        // j is computed from i before the bounds test, so an unknown id (i = -1) is caught by the
        // i < 0 check whatever j becomes.
        if (i < 0 || j < 0 || j >= Layers.Count) return;
        var a = Find(ordered[i].Id)!;
        var b = Find(ordered[j].Id)!;

        Checkpoint();
        int za = a.ZIndex, zb = b.ZIndex;
        // Equal zIndex values are split by one step. Example: both at 3, moving up gives the moved
        // layer 4 and the other keeps 3. Unequal values are swapped, say 5 and 3 become 3 and 5.
        if (za == zb) { a.ZIndex = up ? zb + 1 : zb - 1; }
        else { a.ZIndex = zb; b.ZIndex = za; }
        Changed();
    }

    /// Drag-to-reorder: move `dragged` next to `target` and re-stamp every zIndex
    /// from a single ordering — the same normalisation the Apple panel does.
    public void Reorder(Guid dragged, Guid target)
    {
        var ordered = Layers.Select(l => l.Id).ToList();
        int from = ordered.IndexOf(dragged);
        int to = ordered.IndexOf(target);
        if (from < 0 || to < 0 || from == to) return;

        Checkpoint();
        // The existing zIndex values are reused, highest first, and handed out again in the new
        // order. Example: values 200, 100, 2, 1 with the last layer dragged to the top give that
        // layer 200 and shift the others down one slot. Anchor sources are not in Layers, so their
        // zIndex is never re-stamped.
        var zs = Layers.Select(l => l.ZIndex).OrderByDescending(z => z).ToList();
        ordered.RemoveAt(from);
        // Removing first and then inserting at the target index lands the dragged layer exactly in
        // the target's slot, whether it moved up or down.
        ordered.Insert(to, dragged);
        for (int i = 0; i < ordered.Count; i++)
            Find(ordered[i])!.ZIndex = zs[i];
        Changed();
    }

    public SceneSource? AddCamera(Guid sourceId)
    {
        // Only one plain layer per camera; override layers of the same camera do not block adding
        // it.
        if (Scene.Sources.Any(s => s.SourceId == sourceId && !s.IsOverride)) return null;
        Checkpoint();
        var c = ProgrammeTargetInfo.CanvasSize(Scene.CanvasTarget);
        var src = new SceneSource
        {
            SourceId = sourceId,
            CameraName = _studio.Settings.SavedSourceNames.GetValueOrDefault(sourceId),
            Frame = new RectD(0, 0, c.Width, c.Height),
            ZIndex = Scene.Sources.Count == 0 ? 0 : Scene.Sources.Max(x => x.ZIndex) + 1,
        };
        Scene.Sources.Add(src);
        SelectedLayerId = src.Id;
        Changed();
        return src;
    }

    public SceneOverlay? AddOverlay(Guid overlayId)
    {
        var ov = _studio.OverlayById(overlayId);
        if (ov is null) return null;
        Checkpoint();
        var o = new SceneOverlay
        {
            OverlayId = overlayId,
            // Apple remembers the last frame and configuration the operator used
            // for that overlay asset, so a second lower third arrives exactly
            // where the first one sits instead of jumping back to the preset.
            Frame = ov.LastUsedFrame ?? ov.Frame,
            ZIndex = Math.Max(100, Scene.Overlays.Count == 0 ? 100 : Scene.Overlays.Max(x => x.ZIndex) + 1),
            IsVisible = true,
        };
        Scene.Overlays.Add(o);
        SelectedLayerId = o.Id;
        Changed();
        return o;
    }

    /// Keeps the layer and its transform and swaps the source behind it.
    /// Override layers are left as they are.
    public void ReplaceSource(Guid layerId, Guid newSourceId)
    {
        var s = Scene.Sources.FirstOrDefault(x => x.Id == layerId);
        // Only a camera layer that is not an override can be repointed; the saved name of the new
        // camera replaces the old snapshot and may be null.
        if (s is null || s.IsOverride) return;
        Checkpoint();
        s.SourceId = newSourceId;
        s.CameraName = _studio.Settings.SavedSourceNames.GetValueOrDefault(newSourceId);
        Changed();
    }

    // ---- Camera shape ------------------------------------------------------

    /// Applying a shape checkpoints, so the mask change undoes as one step.
    public void SetShape(Guid layerId, CameraShape shape)
    {
        var s = Scene.Sources.FirstOrDefault(x => x.Id == layerId);
        if (s is null || s.IsOverride) return;
        Checkpoint();
        // Apple: Rectangle is the default, so it is stored as NO shape at all —
        // a scene that never touches the feature stays byte-identical, and an
        // old scene.json (which has no key) decodes to exactly this.
        s.Shape = shape is { Kind: CameraShapeKind.Rectangle } ? null : shape;
        Changed();
    }

    // ---- Blend mode --------------------------------------------------------

    /// "Normal" is the absence of an override, exactly like Apple's nil —
    /// an overlay layer without its own mode falls back to the overlay-wide mode.
    public LayerBlendMode BlendModeOf(Guid layerId) =>
        Find(layerId) is { } r
            ? r.BlendMode ?? (r.Overlay is { } o ? _studio.OverlayById(o.OverlayId)?.BlendMode : null) ?? LayerBlendMode.Normal
            : LayerBlendMode.Normal;

    /// Like a shape, applying a blend mode checkpoints — it is a visible edit the
    /// operator may want to undo.
    public void SetBlendMode(Guid layerId, LayerBlendMode mode)
    {
        if (Find(layerId) is not { } r) return;
        Checkpoint();
        // Normal is stored as null. On an overlay layer this clears the layer's own mode, so
        // BlendModeOf then reports the overlay-wide mode when that overlay has one.
        r.BlendMode = mode == LayerBlendMode.Normal ? null : mode;
        Changed();
    }

    /// Uses the same localization keys and enum order as Apple's picker.
    public static string BlendModeLabel(LayerBlendMode mode) =>
        L10n.Get("blendMode." + LayerBlendModeInfo.RawValue(mode));

    // ---- corner pin (warp) -------------------------------------------------

    public void ResetPerspective(Guid layerId)
    {
        // An absent or identity pin returns early, so a reset with nothing to reset adds no undo
        // step.
        if (Find(layerId) is not { Perspective: { } p } r || p.IsIdentity) return;
        Checkpoint();
        r.Perspective = null;
        Changed();
    }

    public bool HasPerspective(Guid layerId) =>
        Find(layerId)?.Perspective is { } p && !p.IsIdentity;

    public bool HasCrop(Guid layerId) =>
        !BuilderGeometry.IsFullCrop(Find(layerId)?.Crop);

    /// Crop is entered as four percentages rather than the Apple sliders — the
    /// same numbers, in a shape the form projection can express. Each side is
    /// capped at 50%.
    public void ApplyCrop(Guid layerId, int top, int bottom, int left, int right)
    {
        if (Find(layerId) is not { } r) return;
        Checkpoint();
        // With each side capped at 50, opposite sides can at most meet, so width and height never
        // go below zero.
        top = Math.Clamp(top, 0, 50); bottom = Math.Clamp(bottom, 0, 50);
        left = Math.Clamp(left, 0, 50); right = Math.Clamp(right, 0, 50);
        // Percentages become a unit rectangle. Example: top 10, bottom 20, left 5, right 0 give X
        // 0.05, Y 0.10, width 0.95, height 0.70. All four at zero stores no crop at all.
        r.Crop = top + bottom + left + right == 0
            ? null
            : new RectD(left / 100.0, top / 100.0,
                        1 - (left + right) / 100.0, 1 - (top + bottom) / 100.0);
        Changed();
    }

    public (int Top, int Bottom, int Left, int Right) CropPercents(Guid layerId)
    {
        if (Find(layerId)?.Crop is not { } c) return (0, 0, 0, 0);
        int P(double v) => (int)Math.Round(Math.Clamp(v, 0, 0.5) * 100);
        // The inverse of ApplyCrop: bottom and right come from what is left after the origin and
        // size. Example: Y 0.10 and height 0.70 give top 10 and bottom 20. Each side is clamped to
        // 50 and rounded to whole percent.
        return (P(c.Y), P(1 - c.Y - c.Height), P(c.X), P(1 - c.X - c.Width));
    }

    // ---- drag (the pointer path) -------------------------------------------

    private Guid _dragLayer;
    private DragMode _dragMode = DragMode.None;
    private RectD _dragStart;
    private RectD? _dragStartCrop;
    private PerspectiveCorners _dragStartPerspective;
    private HandleCorner _dragCorner;
    private HandleEdge _dragEdge;
    private bool _dragDuplicate;
    private bool _dragCheckpointed;
    private string? _dragSnapshot;

    [ObservableProperty] private RectD? _dragPreviewFrame;

    /// Option is a modifier on the main handles (move = Option-duplicate,
    /// corner = corner pin, edge = crop), not a handle set of its own.
    public bool BeginDrag(
        Guid layerId, DragMode mode, bool alt,
        HandleCorner corner = HandleCorner.TopLeft, HandleEdge edge = HandleEdge.Top)
    {
        if (Find(layerId) is not { } r || mode == DragMode.None) return false;
        // A layer whose position comes from a named layout cannot start a move, though it can
        // still be resized, cropped or pinned.
        if (mode == DragMode.Move && !IsMovable(layerId)) return false;
        _dragLayer = layerId;
        _dragStart = r.Frame;
        _dragStartCrop = r.Crop;
        // A layer with no corner pin starts from the default corners, which CornerPin then
        // offsets.
        _dragStartPerspective = r.Perspective ?? default;
        _dragCorner = corner;
        _dragEdge = edge;
        _dragDuplicate = mode == DragMode.Move && alt;
        // Option turns a corner drag into a corner pin and an edge drag into a crop; a Move keeps
        // its mode and becomes a duplicate instead.
        _dragMode = mode switch
        {
            DragMode.CornerResize when alt => DragMode.CornerPin,
            DragMode.EdgeResize when alt => DragMode.Crop,
            _ => mode,
        };
        _dragCheckpointed = false;
        // Captured now, but pushed only once UpdateDrag sees a real change.
        _dragSnapshot = Capture();
        SelectedLayerId = layerId;
        return true;
    }

    /// The drag that is actually running, for the modifier hint.
    public DragMode ActiveDrag => _dragMode;

    /// Moves the grabbed layer by the cursor delta, measured from where the drag
    /// began. Called on every move event so the preview never lags the pointer.
    public void UpdateDrag(double dx, double dy, bool shift)
    {
        if (_dragMode == DragMode.None || Find(_dragLayer) is not { } r) return;

        double cw = CanvasWidth, ch = CanvasHeight;
        // Every case starts from the frame, crop and corners recorded at BeginDrag and applies the
        // total delta, so move events replace each other rather than accumulate.
        var frame = _dragStart;
        RectD? crop = _dragStartCrop;
        PerspectiveCorners? perspective = null;

        switch (_dragMode)
        {
            case DragMode.Move:
                frame = BuilderGeometry.Move(_dragStart, dx, dy, cw, ch, shift);
                break;
            case DragMode.CornerResize:
                frame = BuilderGeometry.ResizeCorner(_dragStart, _dragCorner, dx, dy, cw, ch, shift);
                break;
            case DragMode.EdgeResize:
                frame = BuilderGeometry.ResizeEdge(_dragStart, _dragEdge, dx, dy, cw, ch);
                break;
            case DragMode.Crop:
                var cropped = BuilderGeometry.CropEdge(_dragStart, _dragStartCrop, _dragEdge, dx, dy);
                frame = cropped.Frame;
                crop = cropped.Crop;
                break;
            case DragMode.CornerPin:
                perspective = BuilderGeometry.CornerPin(
                    _dragStartPerspective, _dragCorner, dx, dy,
                    _dragStart.Width, _dragStart.Height);
                break;
        }

        // An Option-duplicate never touches the original layer; only the preview frame follows the
        // pointer until EndDrag creates the copy.
        if (_dragDuplicate)
        {
            DragPreviewFrame = frame;
            OnPropertyChanged(nameof(SelectedLabel));
            return;
        }

        // Only geometry that actually differs from the layer counts as a change, so a press with
        // no real movement never pushes an undo step or touches the layer.
        bool changed = frame != r.Frame ||
            (_dragMode == DragMode.Crop && crop != r.Crop) ||
            (perspective is not null && perspective.Value != r.Perspective.GetValueOrDefault());
        if (!changed) return;

        // Apple's layerGeometryCheckpointNeeded: one snapshot per gesture, taken
        // on the first move, so a whole drag undoes as one step.
        if (!_dragCheckpointed)
        {
            // The pushed snapshot is the one captured in BeginDrag, before any movement, so
            // undoing a drag restores the layer as it was when the gesture started rather than
            // after its first move event.
            _undo.Push(_dragSnapshot!);
            _dragCheckpointed = true;
            OnPropertyChanged(nameof(CanUndo));
            OnPropertyChanged(nameof(CanRedo));
        }

        r.Frame = frame;
        // The crop is written only in Crop mode, so a move or resize keeps whatever crop the layer
        // already had.
        if (_dragMode == DragMode.Crop) r.Crop = crop;
        if (perspective is { } p)
            r.Perspective = p.IsIdentity ? null : p;
        OnPropertyChanged(nameof(SelectedFrame));
        OnPropertyChanged(nameof(SelectedLabel));
    }

    public void EndDrag()
    {
        if (_dragMode == DragMode.None) return;
        if (_dragDuplicate &&
            DragPreviewFrame is { } dup && dup != _dragStart &&
            Find(_dragLayer) is { } src)
        {
            // The checkpoint is taken before the copy is added, so one undo removes the duplicate.
            Checkpoint();
            var id = Duplicate(src, dup);
            SelectedLayerId = id;
        }
        DragPreviewFrame = null;
        _dragMode = DragMode.None;
        _dragDuplicate = false;
        // UpdateDrag edits the layer without autosaving, so the save and the rebuild of the layers
        // list happen here, once per gesture, whether or not anything changed.
        _studio.TriggerAutosave();
        Refresh();
    }

    private Guid Duplicate(LayerKindRef src, RectD frame)
    {
        // The copy goes above every listed layer. Example: listed zIndex values 0, 1 and 100 give
        // the copy 101.
        int z = Layers.Count == 0 ? 0 : Layers.Max(l => l.ZIndex) + 1;
        if (src.Source is { } s)
        {
            // Re-deserialise so the copy shares no references with the original.
            var copy = JsonSerializer.Deserialize<SceneSource>(
                JsonSerializer.Serialize(s, SwiftJson.SettingsOptions), SwiftJson.SettingsOptions)!;
            // The round trip copies the Id too, so a fresh one is needed to keep layer ids unique.
            copy.Id = Guid.NewGuid();
            copy.Frame = frame;
            copy.ZIndex = z;
            Scene.Sources.Add(copy);
            return copy.Id;
        }
        var o = JsonSerializer.Deserialize<SceneOverlay>(
            JsonSerializer.Serialize(src.Overlay!, SwiftJson.SettingsOptions), SwiftJson.SettingsOptions)!;
        o.Id = Guid.NewGuid();
        o.Frame = frame;
        o.ZIndex = z;
        Scene.Overlays.Add(o);
        return o.Id;
    }

    /// Arrow-key / XC-PAD nudge. Returns false when there is nothing movable
    /// selected so the caller can let the key fall through to no-op.
    public bool Nudge(int dirX, int dirY, bool shift)
    {
        if (SelectedLayerId is not { } id || !IsMovable(id) || Find(id) is not { } r)
            return false;
        // Each nudge checkpoints, so every key press undoes as its own step.
        Checkpoint();
        r.Frame = BuilderGeometry.Nudge(r.Frame, dirX, dirY, shift);
        Changed();
        return true;
    }

    private void Changed()
    {
        _studio.TriggerAutosave();
        Refresh();
    }

    /// The chosen layers view mode, persisted through the studio preferences —
    /// Apple's `sceneBuilderLayersViewMode` `@AppStorage`, which is global
    /// rather than per scene, so flipping it here carries to every scene.
    public const string LayersViewModeKey = "sceneBuilderLayersViewMode";
    public const string LayersPreviewSizeKey = "sceneBuilderLayersPreviewSize";

    [ObservableProperty]
    private PanelViewMode _layersViewMode;

    partial void OnLayersViewModeChanged(PanelViewMode value) =>
        _studio.Preferences.SetString(LayersViewModeKey, PanelViewModes.Raw(value));

    /// Persisted through the studio preferences, like the view mode.
    [ObservableProperty]
    private double _layersPreviewSize;

    partial void OnLayersPreviewSizeChanged(double value) =>
        _studio.Preferences.SetDouble(LayersPreviewSizeKey, value);
}
