/*
 * Backs the dialog shown when unseen cameras appear, with one card per camera offering a tick box,
 * an optional group with a number from 1 to 9, and an auto-scene opt-in. Cards ask their owner
 * which numbers are taken, counting both saved settings and the other cards, so two cards never
 * pick the same number in a group. AddSelected then marks each ticked camera as seen and active,
 * gives it a group slot when settings have none, and places it in the selected scenes and
 * auto-switcher pools. It notifies the studio and starts sources once at the end.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Json;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.AutoSwitcher;

namespace PelvaLia.Core.ViewModels.Cameras;

/// <summary>One card in the dialog.</summary>
public sealed partial class NewCameraCardViewModel(NewCameraDetectedViewModel owner, Guid id, string name) : ObservableObject
{
    readonly NewCameraDetectedViewModel _owner = owner;

    public Guid Id { get; } = id;
    public string Name { get; } = name;

    /// <summary>
    /// New cards start ticked and set to join auto scenes.
    /// </summary>
    [ObservableProperty] private bool _isChecked = true;
    [ObservableProperty] private CameraGroup _group = CameraGroup.Unassigned;
    [ObservableProperty] private int _number;
    [ObservableProperty] private bool _addToAutoScene = true;

    public bool HasGroup => Group.IsAssigned();

    public string BorderColorHex => Group.IsAssigned() ? CameraPresentation.GroupColorHex(Group) : "";
    public double BorderThickness => Group.IsAssigned() ? 2 : 1;

    public void ChooseGroup(CameraGroup g)
    {
        // Picking the current group again unassigns the card and clears its number; a new group
        // gets the first free number. The derived properties are raised by hand because only Group
        // and Number notify on their own.
        if (g == Group)
        {
            Group = CameraGroup.Unassigned;
            Number = 0;
        }
        else
        {
            Group = g;
            Number = CameraNumbering.FirstFreePickerNumber(_owner.TakenNumbers(g, this));
        }

        OnPropertyChanged(nameof(HasGroup));
        OnPropertyChanged(nameof(BorderColorHex));
        OnPropertyChanged(nameof(BorderThickness));
        OnPropertyChanged(nameof(Numbers));
    }

    public IReadOnlyList<NumberChoice> Numbers
    {
        get
        {
            if (!Group.IsAssigned())
            {
                return Array.Empty<NumberChoice>();
            }

            var taken = _owner.TakenNumbers(Group, this);
            // Offers the numbers 1 to 9, each flagged as chosen or taken; a card without a group
            // gets an empty list.
            return Enumerable.Range(1, 9)
                .Select(n => new NumberChoice(n, n == Number, taken.Contains(n)))
                .ToList();
        }
    }

    public void ChooseNumber(int n)
    {
        // Taken numbers and cards without a group are ignored, so Number only ever holds a free
        // value.
        if (!Group.IsAssigned() || _owner.TakenNumbers(Group, this).Contains(n))
        {
            return;
        }

        Number = n;
        OnPropertyChanged(nameof(Numbers));
    }
}

/// <summary>The dialog shown when a camera the app has never seen appears.</summary>
public sealed class NewCameraDetectedViewModel : ObservableObject
{
    readonly Studio _studio;

    public List<NewCameraCardViewModel> Cards { get; }
    public HashSet<Guid> SelectedSceneIds { get; }
    public HashSet<Guid> SelectedAutoSwitcherIds { get; } = new();
    public NewCameraDetectedViewModel(Studio studio,
        IEnumerable<(Guid Id, string Name)> pending)
    {
        _studio = studio;
        Cards = pending.Select(p => new NewCameraCardViewModel(this, p.Id, p.Name)).ToList();
        SelectedSceneIds = new HashSet<Guid>();
        // Preselects the first auto scene whose canvas is not vertical; with none, CanAdd stays
        // false until a scene or auto switcher is selected.
        if (studio.Scenes.FirstOrDefault(s => s.IsAutoScene
                                              && !ProgrammeTargetInfo.IsVertical(s.CanvasTarget))
            is { } first)
        {
            SelectedSceneIds.Add(first.Id);
        }
    }

    public string Title => Cards.Count == 1
        ? L10n.Get("New Camera Found")
        : L10n.Get("%lld New Cameras Found", Cards.Count);

    public bool CanAdd => Cards.Any(c => c.IsChecked)
                          && (SelectedSceneIds.Count > 0 || SelectedAutoSwitcherIds.Count > 0);

    internal HashSet<int> TakenNumbers(CameraGroup g, NewCameraCardViewModel except)
    {
        var taken = CameraStripViewModel.UsedNumbersIn(_studio.Settings, g, Guid.Empty);
        // The asking card is skipped so its own number does not count as taken, and cards with
        // number 0 are skipped because they hold no number.
        foreach (var card in Cards.Where(c => !ReferenceEquals(c, except) && c.Group == g && c.Number > 0))
        {
            taken.Add(card.Number);
        }

        return taken;
    }

    public void ToggleScene(Guid id)
    {
        // Remove returns false when the id was absent, so a single call toggles selection; only
        // CanAdd is re-announced.
        if (!SelectedSceneIds.Remove(id))
        {
            SelectedSceneIds.Add(id);
        }

        OnPropertyChanged(nameof(CanAdd));
    }

    /// <summary>Adds the ticked cameras. False when nothing is ticked.</summary>
    public bool AddSelected()
    {
        if (!CanAdd)
        {
            return false;
        }

        foreach (var card in Cards.Where(c => c.IsChecked))
        {
            var s = _studio.Settings;
            _studio.NoteCameraSeen(card.Id, card.Name);
            // Ids found among the local cameras are marked as local; any other id is marked as an
            // NDI source.
            if (_studio.Sources?.LocalCameras.Any(c => c.Id == card.Id) == true) _studio.MarkLocalCameraActive(card.Id);
            else _studio.MarkNdiSourceActive(card.Id);

            // Cameras already grouped in settings keep their slot; otherwise the card's own choice
            // is used, then the first free slot in any group, and the camera stays ungrouped if
            // none is free.
            if (!s.GroupFor(card.Id).IsAssigned())
            {
                if (card.Group.IsAssigned())
                {
                    var used = CameraStripViewModel.UsedNumbersIn(s, card.Group, card.Id);
                    _studio.AssignCamera(card.Id, card.Group, CameraNumbering.ChosenOrFree(card.Number, used));
                }
                else if (NewCameraDetector.FirstFreeSlot(g =>
                             CameraStripViewModel.UsedNumbersIn(s, CameraGroupExtensions.FromRaw(g),
                                 Guid.Empty)) is { } slot)
                {
                    _studio.AssignCamera(card.Id, CameraGroupExtensions.FromRaw(slot.Item1), slot.Item2);
                }
            }

            foreach (var sceneId in SelectedSceneIds)
            {
                var scene = _studio.SceneById(sceneId);
                if (scene == null)
                {
                    continue;
                }

                // Cards opted out of auto scenes skip them; added cameras also get a row stacked
                // one above the highest ZIndex, so indices 0 and 3 give 4, or 0 when the scene is
                // empty.
                if (scene.IsAutoScene)
                {
                    if (!card.AddToAutoScene)
                    {
                        continue;
                    }

                    scene.AddSourceToAutoScene(card.Id);
                    s.PoolRemovedCameraIds.Remove(card.Id);
                    // A row of its own, as the control API's scene_add_source gives, holds the camera's stage zones.
                    if (scene.Sources.All(x => x.SourceId != card.Id))
                        scene.Sources.Add(new SceneSource { SourceId = card.Id, ZIndex = scene.Sources.Count == 0 ? 0 : scene.Sources.Max(x => x.ZIndex) + 1 });
                }
                else if (!scene.Sources.Any(x => x.SourceId == card.Id))
                {
                    // Other scenes get the camera filling the whole canvas at the top of the
                    // stack, unless it is already there.
                    var size = ProgrammeTargetInfo.CanvasSize(scene.CanvasTarget);
                    scene.Sources.Add(new SceneSource
                    {
                        SourceId = card.Id,
                        CameraName = card.Name,
                        Frame = new RectD(0, 0, size.Width, size.Height),
                        ZIndex = scene.Sources.Count
                    });
                }
            }

            foreach (var overlayId in SelectedAutoSwitcherIds)
            {
                // Missing overlays and overlays that are not auto switchers are skipped.
                if (_studio.OverlayById(overlayId) is not { Type: OverlayType.AutoSwitcher } overlay)
                {
                    continue;
                }

                s.PoolRemovedCameraIds.Remove(card.Id);
                // An empty pool already cycles through every grouped camera, so only a chosen pool
                // takes the camera by name.
                var editor = AutoSwitcherSettingsEditor.ForActiveScene(_studio, overlay);
                if (editor.Pool.Count > 0)
                {
                    editor.AddToPool(card.Id);
                }
            }
        }

        // Change notification and source start run once after every card is handled, not per card.
        _studio.Changed();
        _studio.StartActiveSources();
        return true;
    }
}
