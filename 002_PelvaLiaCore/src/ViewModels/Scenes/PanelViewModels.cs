using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Cameras;

namespace PelvaLia.Core.ViewModels.Scenes;

/// <summary>
/// The way the scenes rack is laid out. The title-bar tri-button lets the user
/// switch between a list of scene names, a compact icon grid, or a grid of
/// thumbnail previews.
/// </summary>
public static class PanelViewModes
{
    public const double MinPreviewSize = 96;
    public const double MaxPreviewSize = 340;
    public const double DefaultPreviewSize = 150;
    public const double IconTileWidth = 92;

    public static string Raw(this PanelViewMode m) => m switch
    {
        PanelViewMode.List => "list",
        PanelViewMode.Icons => "icons",
        _ => "previews",
    };

    /// <summary>
    /// Every string except "list" and "icons", null included, maps to Previews. Raw writes the same
    /// strings, so a saved mode survives a round trip.
    /// </summary>
    public static PanelViewMode Parse(string? raw) => raw switch
    {
        "list" => PanelViewMode.List,
        "icons" => PanelViewMode.Icons,
        _ => PanelViewMode.Previews,
    };

    public static string Glyph(this PanelViewMode m) => m switch
    {
        PanelViewMode.List => "\uE8FD",
        PanelViewMode.Icons => "\uF0E2",
        _ => "\uF0E2",
    };

    public static string Tooltip(this PanelViewMode m) => m switch
    {
        PanelViewMode.List => L10n.Get("List — names in a single column, drag to reorder"),
        PanelViewMode.Icons => L10n.Get("Icons — compact tiles"),
        _ => L10n.Get("Previews — live thumbnails, sized with the slider"),
    };

    /// <summary>Height of the 16:9 thumb inside a preview tile of <paramref name="width"/>.</summary>
    public static double ThumbHeight(double width) => Math.Round(width * 9.0 / 16.0, MidpointRounding.AwayFromZero);
}

/// <summary>
/// One tile/row of the scenes panel. The glyphs and disabled states live here
/// so the template stays dumb.
/// </summary>
public sealed class SceneRowViewModel
{
    public SceneRowViewModel(StudioScene scene, bool isActive, bool isSelected,
        bool canActivate, string? failureReason)
    {
        Scene = scene;
        IsActive = isActive;
        IsSelected = isSelected;
        CanActivate = canActivate;
        FailureReason = failureReason;
    }

    public StudioScene Scene { get; }
    public Guid Id => Scene.Id;
    public string Name => Scene.Name;
    public bool IsActive { get; }
    public bool IsSelected { get; }
    public bool CanActivate { get; }
    public string? FailureReason { get; }

    /// <summary>The little play button on each row.</summary>
    public string PlayGlyph => IsActive ? "\uE768" : "\uE768"; // Play, both states
    /// <summary>
    /// A scene that cannot go on air keeps its play button, dimmed.
    /// </summary>
    public double PlayOpacity => CanActivate ? 1.0 : 0.3;

    public string ShortcutText => Scene.KeyboardShortcut ?? "";
    public bool HasShortcut => !string.IsNullOrEmpty(Scene.KeyboardShortcut);

    public string EditTooltip => L10n.Get("Edit %@ in the Scene Builder", Name);
    public string PlayTooltip => IsActive
        ? L10n.Get("This scene is on the program")
        : L10n.Get("Put this scene on the program");

    /// <summary>
    /// With moreOrHigher the tooltip adds the click hints. Otherwise it is just the name.
    /// </summary>
    public string TileTooltip(bool moreOrHigher) => moreOrHigher
        ? L10n.Get("%@ — click to select, double-click to edit", Name)
        : Name;

    public bool HasMuteBadge => Scene.AudioOverride?.IsEffective == true;

    public string MuteTooltip => L10n.Get("This scene mutes %lld source(s) while it is live.",
        Scene.AudioOverride?.MutedSourceIds.Count ?? 0);

    /// <summary>Auto scenes get their own icon.</summary>
    public string IconGlyph => Scene.IsAutoScene
        ? "\uE790"
        : "\uE8F1";

    /// <summary>Whether the scene has a paired counterpart.</summary>
    public bool IsPaired => Scene.PairedSceneId != null;

    public bool IsVertical => ProgrammeTargetInfo.IsVertical(Scene.CanvasTarget);

    /// <summary>
    /// Only paired scenes show a canvas badge.
    /// </summary>
    public string? Badge => IsPaired ? ProgrammeTargetInfo.Badge(Scene.CanvasTarget) : null;

    /// <summary>Shows a padlock for a locked scene.</summary>
    public bool ShowsLockGlyph => Scene.IsLocked;
}

/// <summary>
/// The scenes rack. Holds the open scene's editor and reads straight off the
/// document so a scene cannot exist here and be missing from the mixer, or the
/// other way round.
/// </summary>
public sealed partial class ScenesPaneViewModel : ObservableObject, IDisposable
{
    public const string ViewModeKey = "scenesPanelViewMode";
    public const string PreviewSizeKey = "scenesPanelPreviewSize";

    readonly Studio _studio;
    readonly ISceneActivation _activation;
    readonly ICameraLiveState _live;

    [ObservableProperty] private PanelViewMode _viewMode;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ThumbHeight))]
    private double _previewSize;
    [ObservableProperty] private SceneSettingsViewModel? _settings;
    [ObservableProperty] private string _activationMessage = "";

    public ObservableCollection<SceneRowViewModel> Rows { get; } = new();

    public ScenesPaneViewModel(Studio studio, ISceneActivation? activation = null,
        ICameraLiveState? live = null)
    {
        _studio = studio;
        _activation = activation ?? new StudioSceneActivation(studio);
        _live = live ?? NullCameraLiveState.Instance;

        // An unknown or missing stored mode opens as Previews.
        _viewMode = PanelViewModes.Parse(studio.Preferences.GetString(ViewModeKey));
        // A stored size outside 96..340 is pulled into range on load. A missing value gives 150.
        _previewSize = Math.Clamp(
            studio.Preferences.GetDouble(PreviewSizeKey, PanelViewModes.DefaultPreviewSize),
            PanelViewModes.MinPreviewSize,
            PanelViewModes.MaxPreviewSize);

        _studio.Scenes.CollectionChanged += OnScenesChanged;
        _studio.PropertyChanged += OnStudioChanged;
        Refresh();
    }

    public Studio Studio => _studio;

    /// <summary>The user chose to edit a scene; the page listens and routes to the builder.</summary>
    public event Action<Guid>? EditRequested;

    /// <summary>
    /// Refresh is posted rather than called, so the rebuild runs later through the studio's
    /// dispatcher instead of inside the code that raised the change.
    /// </summary>
    void OnScenesChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
        _studio.Dispatcher.Post(Refresh);

    void OnStudioChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the on-air and selected scene show in the rows, so other studio property changes
        // are ignored.
        if (e.PropertyName is nameof(Studio.ActiveSceneId) or nameof(Studio.SelectedSceneId))
        {
            _studio.Dispatcher.Post(Refresh);
        }
    }

    /// <summary>Height of the 16:9 previews at the current slider size.</summary>
    public double ThumbHeight => PanelViewModes.ThumbHeight(PreviewSize);

    public Guid? SelectedId => _studio.SelectedSceneId;
    public StudioScene? SelectedScene => SelectedId is { } id ? _studio.SceneById(id) : null;

    /// <summary>Rebuilds the rows from the scene collection, its order and the over‑the‑air scene.</summary>
    public void Refresh()
    {
        // Rows are immutable, so any change to on-air or selection state needs a full rebuild.
        // Settings is rebuilt for the current selection too.
        Rows.Clear();
        foreach (var scene in _studio.Scenes)
        {
            string? failure = _activation.FailureReason(scene);
            Rows.Add(new SceneRowViewModel(
                scene,
                isActive: scene.Id == _studio.ActiveSceneId,
                isSelected: scene.Id == _studio.SelectedSceneId,
                canActivate: failure == null,
                failureReason: failure));
        }

        var sel = SelectedScene;
        Settings = sel is null ? null : new SceneSettingsViewModel(_studio, sel);
        // These are computed properties rather than observable fields, so they are raised by hand.
        // A new selection-derived property must be added here.
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(SelectedScene));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(IsSelectedPaired));
        OnPropertyChanged(nameof(CanDeleteSelected));
        OnPropertyChanged(nameof(ShowsTemplateCard));
    }

    public bool HasSelection => SelectedScene != null;
    /// <summary>
    /// Deletion is offered only for a selected scene that is not delete-protected.
    /// </summary>
    public bool CanDeleteSelected => SelectedScene is { IsDeleteProtected: false };
    public bool IsSelectedPaired => SelectedScene?.PairedSceneId != null;
    public bool ShowsTemplateCard => SelectedScene?.TemplateInfo != null;

    public string Subtitle(bool moreOrHigher) => moreOrHigher
        ? L10n.Get("Click a scene to select it, double-click or click the pencil to edit it, and click its play button to put it on the program")
        : L10n.Get("Click a scene's play button to put it on the program");

    public string Summary
    {
        get
        {
            int total = _studio.Scenes.Count;
            var active = _studio.ActiveScene;
            return active is null
                ? L10n.Get("%lld scenes", total)
                : L10n.Get("%lld scenes · %@ on the program", total, active.Name);
        }
    }

    public string PairToolTooltip => IsSelectedPaired
        ? L10n.Get("Unpair this scene's vertical counterpart. The vertical scene is kept.")
        : L10n.Get("Add a vertical (9:16) counterpart, composed alongside this scene");

    public void Select(Guid id) => _studio.SelectedSceneId = id;
    public void SelectAndEdit(Guid id) { Select(id); EditRequested?.Invoke(id); }
    public void Edit(Guid id) => EditRequested?.Invoke(id);

    /// <summary>
    /// Puts a scene on the program. Surfaces the reason it cannot when the gate is shut.
    /// </summary>
    /// <returns>The reason it could not be done, <c>null</c> on success.</returns>
    public string? Activate(Guid id, bool force = false)
    {
        var scene = _studio.SceneById(id);
        // An unknown id returns null like a success and leaves ActivationMessage unchanged.
        if (scene is null)
        {
            return null;
        }

        // With force the gate is never consulted, and the message is cleared.
        string? failure = force ? null : _activation.FailureReason(scene);
        if (failure != null)
        {
            ActivationMessage = failure;
            return failure;
        }
        ActivationMessage = "";
        _activation.TryActivate(id, force);
        Refresh();
        return null;
    }

    public StudioScene AddScene()
    {
        var scene = _studio.AddScene(L10n.Get("New Scene"));
        _studio.SelectedSceneId = scene.Id;
        return scene;
    }

    public StudioScene? DuplicateSelected()
    {
        if (SelectedId is not { } id)
        {
            return null;
        }
        // On a null copy the selection stays where it was.
        var copy = _studio.DuplicateScene(id);
        if (copy != null)
        {
            _studio.SelectedSceneId = copy.Id;
        }
        return copy;
    }

    /// <summary>Deletes the selected scene.</summary>
    public bool DeleteSelected()
    {
        if (SelectedId is { } id)
        {
            return _studio.RemoveScene(id);
        }
        return false;
    }

    public bool Delete(Guid id) => _studio.RemoveScene(id);

    /// <summary>
    /// Sets the order from a GridView reorder. The collection's own order is the truth
    /// (<see cref="Studio.Scenes"/>), so we move it there and the rest recomputes.
    /// </summary>
    public void Move(Guid dragged, Guid target)
    {
        // Indices come from the live collection order. Dropping onto itself or an unknown id does
        // nothing. For [A,B,C,D], dragging A onto C moves index 0 to 2, giving [B,C,A,D].
        int from = _studio.Scenes.ToList().FindIndex(s => s.Id == dragged);
        int to = _studio.Scenes.ToList().FindIndex(s => s.Id == target);
        if (from < 0 || to < 0 || from == to) return;
        _studio.Scenes.Move(from, to);
        _studio.TriggerAutosave();
    }

    /// <summary>
    /// Pairs the selected scene with a fresh 9:16 "(Vertical)" counterpart, so a
    /// stream can go out landscape on YouTube and portrait on TikTok from one cut.
    /// </summary>
    public StudioScene? TogglePairSelected()
    {
        var scene = SelectedScene;
        if (scene is null)
        {
            return null;
        }
        // A paired scene is unpaired and both scenes are kept. An unpaired one gets a portrait
        // counterpart, which becomes the selection.
        if (scene.PairedSceneId is { } pairedId)
        {
            Unpair(scene.Id, pairedId);
            // The pane's subscriptions do not cover a scene's own properties, so clearing the pair
            // ids needs an explicit rebuild.
            Refresh();
            return null;
        }
        var vertical = CreatePortraitCounterpart(scene);
        if (vertical != null)
        {
            _studio.SelectedSceneId = vertical.Id;
        }
        return vertical;
    }

    void Unpair(Guid a, Guid b)
    {
        var scene = _studio.SceneById(a);
        if (scene != null) scene.PairedSceneId = null;
        var other = _studio.SceneById(b);
        if (other != null) other.PairedSceneId = null;
        _studio.TriggerAutosave();
    }

    /// <summary>
    /// Duplicates the scene into a 9:16 view with every source and overlay frame
    /// rescaled from the scene's canvas to the portrait canvas.
    /// </summary>
    public StudioScene? CreatePortraitCounterpart(StudioScene scene)
    {
        // An already-paired scene is left as it is.
        if (scene.PairedSceneId != null)
        {
            return null;
        }
        string name = scene.Name + " (Vertical)";
        // A counterpart already made reconnects rather than duplicating on a re-pair.
        var existing = _studio.Scenes.FirstOrDefault(s =>
            s.Name == name && s.PairedSceneId == null && s.Id != scene.Id);
        if (existing != null)
        {
            Link(scene, existing);
            return existing;
        }

        var from = ProgrammeTargetInfo.CanvasSize(scene.CanvasTarget);
        var to = ProgrammeTargetInfo.CanvasSize(ProgrammeTarget.Portrait);
        // Each axis is scaled on its own. A 1600×900 canvas onto a 900×1600 one gives sx 0.5625
        // and sy about 1.78, so frames stretch and keep no aspect ratio. A zero-sized canvas gives
        // 1 and skips mapping, which avoids dividing by zero.
        double sx = from.Width > 0 ? to.Width / from.Width : 1;
        double sy = from.Height > 0 ? to.Height / from.Height : 1;

        var clip = scene.Duplicate();
        clip.Name = name;
        clip.CanvasTarget = ProgrammeTarget.Portrait;
        // These are cleared so the counterpart does not fire on the same key or follow the same
        // scene links as its landscape original.
        clip.KeyboardShortcut = null;
        clip.FallbackSceneId = null;
        clip.NextSceneId = null;

        if (from.Width > 0 && from.Height > 0)
        {
            foreach (var source in clip.Sources)
            {
                source.Frame = Map(source.Frame, sx, sy);
            }
            foreach (var overlay in clip.Overlays)
            {
                overlay.Frame = Map(overlay.Frame, sx, sy);
            }
        }
        // The counterpart is added before Link, so both ids exist when they are written into each
        // other. The add also posts a refresh.
        _studio.Scenes.Add(clip);
        Link(scene, clip);
        return clip;
    }

    static RectD Map(RectD r, double sx, double sy) =>
        new(r.X * sx, r.Y * sy, r.Width * sx, r.Height * sy);

    void Link(StudioScene a, StudioScene b)
    {
        // Any earlier partner of either scene is released first, so the pairing stays mutual and
        // no third scene keeps pointing at a or b.
        if (a.PairedSceneId is { } existingA && _studio.SceneById(existingA) is { } oldA)
        {
            oldA.PairedSceneId = null;
        }
        if (b.PairedSceneId is { } existingB && _studio.SceneById(existingB) is { } oldB)
        {
            oldB.PairedSceneId = null;
        }
        a.PairedSceneId = b.Id;
        b.PairedSceneId = a.Id;
        // Two views only means something once one is landscape and the other portrait.
        b.CanvasTarget = ProgrammeTarget.Portrait;
        a.CanvasTarget = ProgrammeTarget.Landscape;
        _studio.TriggerAutosave();
    }

    /// <summary>Connected cameras and whether the scene currently mutes each one.</summary>
    public IReadOnlyList<(Guid Id, string Name, bool Muted)> MuteChoices(Guid sceneId)
    {
        var scene = _studio.SceneById(sceneId);
        // A missing scene or override gives an empty set, so every listed source shows unmuted. A
        // muted source that is disconnected stays in the set but is not listed.
        var muted = scene?.AudioOverride?.MutedSourceIds ?? new HashSet<Guid>();
        return _live.Sources
            .Where(c => c.IsConnected)
            .Select(c => (c.Id, _studio.Settings.CameraDisplayName(c.Id), muted.Contains(c.Id)))
            .ToList();
    }

    public void ToggleMute(Guid sceneId, Guid sourceId)
    {
        var scene = _studio.SceneById(sceneId);
        if (scene is null)
        {
            return;
        }
        // The override is created on the first toggle. A failed Remove means the source was not
        // muted, so one call flips its state.
        scene.AudioOverride ??= new SceneAudioOverride();
        if (!scene.AudioOverride.MutedSourceIds.Remove(sourceId))
        {
            scene.AudioOverride.MutedSourceIds.Add(sourceId);
        }
        _studio.TriggerAutosave();
        Refresh();
    }

    /// <summary>
    /// Without unsubscribing, the studio's events keep this pane alive and keep posting refreshes.
    /// </summary>
    public void Dispose()
    {
        _studio.Scenes.CollectionChanged -= OnScenesChanged;
        _studio.PropertyChanged -= OnStudioChanged;
    }

    partial void OnViewModeChanged(PanelViewMode value) =>
        _studio.Preferences.SetString(ViewModeKey, PanelViewModes.Raw(value));

    /// <summary>
    /// The size is saved as given. Only loading clamps it.
    /// </summary>
    partial void OnPreviewSizeChanged(double value) =>
        _studio.Preferences.SetDouble(PreviewSizeKey, value);
}
