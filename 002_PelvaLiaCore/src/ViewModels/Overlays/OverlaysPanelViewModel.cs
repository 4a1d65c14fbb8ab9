using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.Overlays;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.Core.ViewModels.Overlays;

/// <summary>The Overlays workspace's brain — one place for the whole library.</summary>
/// <remarks>
/// Complete in every level of the ladder, not just <see cref="ControlLevel.More"/>:
/// with <see cref="CanEdit"/> false a row is a toggle and nothing else.
///
/// The list is the library in its own order rather than being filtered to the active scene,
/// so every overlay is reachable here even the ones that are off right now. Both columns
/// re-derive when the library changes, when <see cref="Studio.PropertyChanged"/> reports
/// <c>ActiveSceneId</c>, and when the control level changes.
/// </remarks>
public sealed partial class OverlaysPanelViewModel : ObservableObject, IDisposable
{
    /// <summary>The tray, which is where the authoring editor opens.</summary>
    private readonly ShellViewModel _shell;

    /// <summary>The overlay the selection points at, or null.</summary>
    [ObservableProperty]
    private Guid? _selectedId;

    /// <summary>How the list is drawn: previews, icons or a plain list.</summary>
    [ObservableProperty]
    private OverlayViewMode _viewMode;

    /// <summary>The width of a tile in Previews mode.</summary>
    [ObservableProperty]
    private double _previewSize;

    /// <summary>The delete prompt waiting for confirmation, or null.</summary>
    [ObservableProperty]
    private OverlayDeletePrompt? _pendingDelete;

    /// <summary>The overlay the pending delete prompt names. Not observable.</summary>
    private Overlay? _deleteTarget;

    /// <param name="shell">
    /// The one shell. Reached for its <see cref="ShellViewModel.Studio"/>, its tray, and its
    /// <see cref="ShellViewModel.Level"/>.
    /// </param>
    public OverlaysPanelViewModel(ShellViewModel shell)
    {
        _shell = shell;
        Studio = shell.Studio;
        IPreferences prefs = Studio.Preferences;
        // These are fields, not properties, so the change hooks do not run and nothing is written
        // back to preferences during construction. A missing or unknown saved mode falls back to
        // Previews. The mode is saved lowercase, hence ignoreCase.
        _viewMode = Enum.TryParse(prefs.GetString("overlaysPanelViewMode"), ignoreCase: true, out OverlayViewMode mode)
            ? mode : OverlayViewMode.Previews;
        // Default 150, kept within the same 96–340 range that OnPreviewSizeChanged enforces.
        _previewSize = Math.Clamp(prefs.GetDouble("overlaysPanelPreviewSize", 150), 96, 340);

        // Refresh is called after subscribing so no change is missed in between. Dispose removes
        // these handlers; until then the store and the level keep this panel reachable.
        Studio.Overlays.CollectionChanged += OnLibraryChanged;
        Studio.PropertyChanged += OnStudioChanged;
        shell.Level.Changed += Refresh;
        Refresh();
    }

    /// <summary>The backing store: every overlay, per-scene visibility, and what is on air.</summary>
    public Studio Studio { get; }

    /// <summary>Whether the panel is more than a list of controls for running a show.</summary>
    public bool CanEdit => _shell.Level.IsVisible(ControlLevel.More);

    /// <summary>The slim toolbar, which is the same authoring gate as <see cref="CanEdit"/>.</summary>
    public bool ShowsToolBar => CanEdit;

    /// <summary>Whether the <c>Grip</c> affordance on each row is live.</summary>
    public bool CanReorder => CanEdit;

    /// <summary>The empty list's New button.</summary>
    public bool ShowsEmptyAddButton => CanEdit;

    /// <summary>The live overlays in library order — the middle column.</summary>
    public ObservableCollection<OverlayRow> Rows { get; } = [];

    /// <summary>What one scene is actually showing right now — the right-hand column.</summary>
    public ObservableCollection<OnSceneRow> OnScene { get; } = [];

    /// <summary>The one-line caption under the list header.</summary>
    public string Subtitle => L10n.Get(CanEdit
        ? "Click an overlay to edit it; the key badge sets its shortcut"
        : "Use the eye to show or hide an overlay on the program");

    /// <summary>The count strip over the list.</summary>
    /// <remarks>
    /// Read from the collections, and refreshed wherever <see cref="Refresh"/> rebuilds them, so it
    /// cannot disagree with <see cref="Rows"/>.
    /// </remarks>
    public string ListSummary => OverlayPresentation.ListSummary(Rows.Count, OnScene.Count);

    /// <summary>The count strip over the right-hand column.</summary>
    public string OnSceneSummary => OverlayPresentation.OnSceneSummary(OnScene.Select(r => r.Name).ToList());

    /// <summary>Second lead-in row under On now — what the column shows and how to turn one off.</summary>
    public string OnSceneSubtitle => L10n.Get("Everything the active scene is showing, with one click to take an overlay off");

    /// <summary>What the right-hand column says when nothing is on.</summary>
    public string OnSceneEmptyText => OverlayPresentation.OnSceneEmptyText(Studio.ActiveScene is not null);

    /// <summary>Whether the library has no overlays at all.</summary>
    public bool IsEmpty => Rows.Count == 0;

    /// <summary>The tooltip of the Previews/Icons/List group.</summary>
    public string ViewModeHelp => ViewMode switch
    {
        OverlayViewMode.List => L10n.Get("List — names in a single column, drag to reorder"),
        OverlayViewMode.Icons => L10n.Get("Icons — compact tiles"),
        _ => L10n.Get("Previews — live thumbnails, sized with the slider"),
    };

    /// <summary>How wide a tile renders at — <see cref="PreviewSize"/> for Previews, fixed for Icons.</summary>
    public double TileWidth => ViewMode == OverlayViewMode.Icons ? 92 : PreviewSize;

    /// <summary>The tile's height, 16:9 from <see cref="TileWidth"/>.</summary>
    public double TileHeight => Math.Round(TileWidth * 9 / 16);

    // MARK: Observation

    private void OnLibraryChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => Refresh();

    private void OnStudioChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null PropertyName means every property changed, so it refreshes as well.
        if (e.PropertyName is nameof(Studio.ActiveSceneId) or null) Refresh();
    }

    partial void OnSelectedIdChanged(Guid? value) => Refresh();

    partial void OnViewModeChanged(OverlayViewMode value)
    {
        // Saved lowercase, and the constructor reads it back case-insensitively.
        Studio.Preferences.SetString("overlaysPanelViewMode", value.ToString().ToLowerInvariant());
        OnPropertyChanged(nameof(TileWidth));
        // TileHeight rounds to whole points: 150 gives 84.375, which becomes 84, and the Icons
        // width of 92 gives 52.
        OnPropertyChanged(nameof(TileHeight));
        OnPropertyChanged(nameof(ViewModeHelp));
    }

    partial void OnPreviewSizeChanged(double value)
    {
        double clamped = Math.Clamp(value, 96, 340);
        if (clamped != value)
        {
            // Assigning the clamped value runs this hook again with an in-range value, and that
            // pass saves and notifies. Example: 400 becomes 340. The return stops this pass from
            // saving the out-of-range value.
            PreviewSize = clamped;
            return;
        }
        Studio.Preferences.SetDouble("overlaysPanelPreviewSize", value);
        OnPropertyChanged(nameof(TileWidth));
        OnPropertyChanged(nameof(TileHeight));
    }

    // MARK: Commands

    /// <summary>Rebuild both columns from the store. The only place either collection is touched.</summary>
    public void Refresh()
    {
        if (SelectedId is { } selected && Studio.OverlayById(selected) is null)
            _selectedId = Studio.Overlays.FirstOrDefault()?.Id;

        Rows.Clear();
        foreach (Overlay overlay in Studio.Overlays) Rows.Add(MakeRow(overlay));
        OnScene.Clear();
        foreach (OnSceneOverlayItem item in Studio.OverlaysOnScene())
            OnScene.Add(new(
                item.Overlay, item.PlacementId, item.Overlay.Name,
                OverlayPresentation.TypeName(item.Overlay.Type), OverlayPresentation.Icon(item.Overlay.Type),
                L10n.Get("Take %@ off the program now. Turn it back on from its shortcut or the Scene Builder.", item.Overlay.Name),
                item.IsSceneWide));

        // These properties are computed from the collections or from the control level, so they
        // have to be announced after every rebuild. This includes the rebuild that follows
        // Level.Changed.
        foreach (string name in new[]
                 {
                     nameof(CanEdit), nameof(ShowsToolBar), nameof(Subtitle), nameof(ListSummary),
                     nameof(OnSceneSummary), nameof(OnSceneEmptyText), nameof(IsEmpty),
                 })
            OnPropertyChanged(name);
    }

    private OverlayRow MakeRow(Overlay o)
    {
        // An overlay counts as placed when it is scene-wide or has an active placement. It is
        // shown as on only when it is both placed and visible.
        bool placed = Studio.IsSceneWideOverlay(o) || Studio.ActivePlacements(o).Any();
        bool visible = Studio.IsOverlayVisible(o);
        string? key = OverlayShortcuts.Normalize(o.KeyboardShortcut);
        return new(
            o, o.Name, OverlayPresentation.TypeName(o.Type), OverlayPresentation.Icon(o.Type),
            key ?? "", HasShortcut: key is not null, IsVisible: visible && placed,
            CanToggle: placed,
            EyeHelp: OverlayPresentation.EyeHelp(o.Name, placed, visible),
            IsProtected: o.IsDefaultAutoSwitcher,
            IsSelected: o.Id == SelectedId);
    }

    /// <summary>Select a row and, where authoring is allowed, open its editor.</summary>
    public void Click(Guid id)
    {
        SelectedId = id;
        // The selection changes at every level, but the editor opens only at More.
        if (CanEdit) Edit(id);
    }

    /// <summary>Open one overlay's settings in the tray — also the entry for an Auto Switcher.</summary>
    public void Edit(Guid? id = null)
    {
        // An explicit id wins over the selection. An id the library no longer has opens nothing.
        if ((id ?? SelectedId) is not { } target || Studio.OverlayById(target) is null) return;
        _shell.Tray.PresentPreempting(TraySurface.OverlayEditor(target));
    }

    /// <summary>Hand the tray to the shared New overlay flow — its single entry point.</summary>
    public void ShowCreate() => _shell.Tray.Present(TraySurface.CreateOverlay());

    /// <summary>Put one overlay on, or take it off through its one home.</summary>
    public OverlayToggleResult ToggleVisible(Guid id)
    {
        // For an unknown id the result carries a null state and is not hosted.
        if (Studio.OverlayById(id) is not { } overlay)
            return new(null, AwaitingConfirmation: false);
        OverlayToggleResult result = Studio.ToggleOverlayInActiveScene(overlay);
        Refresh();
        return result;
    }

    /// <summary>Take an overlay off what is on the air — the right-hand column's one action.</summary>
    public OverlayToggleResult HideOnScene(OnSceneRow row)
    {
        // A scene-wide overlay or an Auto Switcher goes off through the store's own toggle
        // rather than through a single placement.
        if (row.IsSceneWide || row.Overlay.Type == OverlayType.AutoSwitcher)
        {
            OverlayToggleResult off = Studio.ToggleOverlayInActiveScene(row.Overlay);
            Refresh();
            return off;
        }

        // The placement is looked up in the current active scene. If it is no longer there,
        // nothing is changed.
        if (row.PlacementId is { } pid
            && Studio.ActiveScene?.Overlays.FirstOrDefault(p => p.Id == pid) is { } placement)
            Studio.SetPlacementVisible(placement, row.Overlay, false);
        Refresh();
        return new(false, AwaitingConfirmation: false);
    }

    /// <summary>Take the whole active scene off — reports how many are still running in the background.</summary>
    public HideAllResult HideAll()
    {
        HideAllResult result = Studio.HideAllOverlays();
        Refresh();
        return result;
    }

    /// <summary>Show every overlay the active scene can see again.</summary>
    public int ShowAll()
    {
        int count = Studio.ShowAllOverlays();
        Refresh();
        return count;
    }

    /// <summary>Copy an overlay and select the copy.</summary>
    public Overlay? Duplicate(Guid? id = null)
    {
        Guid? target = id ?? SelectedId;
        Overlay? copy = target.HasValue ? Studio.DuplicateOverlay(target.Value) : null;
        if (copy is not null) SelectedId = copy.Id;
        Refresh();
        return copy;
    }

    /// <summary>
    /// Ask the shared <see cref="OverlayDeletePolicy"/> whether an overlay may go, and hold the
    /// prompt until it is confirmed or cancelled.
    /// </summary>
    public OverlayDeletePrompt? RequestDelete(Guid? id = null)
    {
        Guid? requested = id ?? SelectedId;
        if (requested is not { } target || Studio.OverlayById(target) is not { } overlay) return null;
        // The Overlay object is kept rather than its id, so confirming acts on the overlay the
        // prompt named. A new request replaces any pending prompt.
        _deleteTarget = overlay;
        return PendingDelete = OverlayDeletePolicy.Evaluate(overlay);
    }

    /// <summary>Delete the overlay the pending prompt named. No-op while the prompt refuses.</summary>
    public void ConfirmDelete()
    {
        Overlay? target = _deleteTarget;
        OverlayDeletePrompt? message = PendingDelete;
        // Both are cleared before any check, so a refused or stale prompt is consumed and never
        // survives into the next confirmation.
        _deleteTarget = null;
        PendingDelete = null;
        if (target is null || message is not { CanDelete: true }) return;

        if (OverlayDeletePolicy.Delete(Studio, target))
            SelectedId = Studio.Overlays.FirstOrDefault()?.Id;
        Refresh();
    }

    /// <summary>Void the pending prompt without deleting.</summary>
    public void CancelDelete()
    {
        _deleteTarget = null;
        PendingDelete = null;
    }

    /// <summary>Move one overlay onto (or before) another's row — the drag's single commit.</summary>
    /// <remarks>
    /// The move goes through <see cref="State.Studio"/> and <see cref="Studio.TriggerAutosave"/>,
    /// never a mutation of <see cref="Rows"/> — the view is a projection.
    /// </remarks>
    public bool Move(Guid id, Guid beforeOrOnto)
    {
        // Dropping a row onto itself is not a move.
        if (!CanEdit || id == beforeOrOnto) return false;
        int from = Studio.Overlays.IndexOf(Studio.OverlayById(id)!);
        int to = Studio.Overlays.IndexOf(Studio.OverlayById(beforeOrOnto)!);
        if (from < 0 || to < 0) return false;
        // ObservableCollection.Move removes the item and reinserts it at the target's index. With
        // [A,B,C], A onto C gives [B,C,A] and C onto A gives [C,A,B]. The CollectionChanged event
        // reaches Refresh through OnLibraryChanged.
        Studio.Overlays.Move(from, to);
        Studio.TriggerAutosave();
        return true;
    }

    /// <summary>
    /// Apply a whole new order at once. Ids the library no longer has are skipped, and overlays
    /// missing from the list keep their order at the end.
    /// </summary>
    public bool ApplyOrder(System.Collections.Generic.IReadOnlyList<Guid> orderedIds)
    {
        if (!CanEdit) return false;
        // Example: library [A,B,C,D] with ids [C, unknown, A] gives [C,A,B,D]. The unknown id
        // drops out, and B and D keep their order at the end.
        var wanted = orderedIds.Select(Studio.OverlayById).OfType<Overlay>().ToList();
        wanted.AddRange(Studio.Overlays.Where(o => !wanted.Contains(o)));
        // An unchanged order returns false and does not trigger an autosave.
        if (wanted.SequenceEqual(Studio.Overlays)) return false;
        for (int i = 0; i < wanted.Count; i++)
        {
            // Slots before i already match, so the overlay is found at i or later. Each Move
            // raises CollectionChanged, and with it a Refresh.
            int at = Studio.Overlays.IndexOf(wanted[i]);
            if (at != i) Studio.Overlays.Move(at, i);
        }
        Studio.TriggerAutosave();
        return true;
    }

    public void Dispose()
    {
        Studio.Overlays.CollectionChanged -= OnLibraryChanged;
        Studio.PropertyChanged -= OnStudioChanged;
        _shell.Level.Changed -= Refresh;
    }
}
