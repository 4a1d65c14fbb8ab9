using System;
using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.Companion.Director;
using PelvaLia.Core.Creators;
using PelvaLia.Core.Localization;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Creators;

/// <summary>
/// Camera Placement for the Map of the Room - cameras and the presenter dragged to
/// where they sit. <see cref="CameraGlanceMath"/> turns the layout into coaching
/// directions once a source has been placed.
/// </summary>
public sealed class CameraPlacementViewModel
{
    public const string PresenterKey = "presenter";
    private readonly Studio _studio;
    public CameraPlacementViewModel(Studio studio)
    {
        _studio = studio;
    }
    public event Action? Changed;

    public bool Unlocked => _studio.ModuleUnlocked("cameraPlacement");

    /// <summary>The chosen source's name, or <see cref="PresenterKey"/>.</summary>
    public string? Selected { get; set; }

    public IReadOnlyList<CameraPlacement> Placements =>
        PlacementStore.Cameras(_studio.Settings.CameraPlacements);

    public PresenterPlacement Presenter
    {
        get => PlacementStore.Presenter(_studio.Settings.PresenterPlacement);
        set
        {
            // Eye height is kept between 0.5 and 3. Facing is normalised before encoding.
            _studio.Settings.PresenterPlacement = PlacementStore.Encode(value with
            {
                FacingDegrees = CameraGlanceMath.Normalised(value.FacingDegrees),
                EyeHeight = Math.Clamp(value.EyeHeight, 0.5, 3),
            });
            Save();
        }
    }

    /// <summary>Every source the studio knows, joined with its placement.</summary>
    public IReadOnlyList<PlacedCamera> Cameras
    {
        get
        {
            // Read once, because every Placements read decodes the stored settings again.
            var placements = Placements;
            var rows = new List<PlacedCamera>();
            foreach (var c in _studio.Cameras)
            {
                var name = string.IsNullOrEmpty(c.Name) ? c.DisplayName : c.Name;
                // Two sources with the same name make one row, and the first one wins. An empty
                // Name falls back to DisplayName.
                if (!rows.Any(r => r.SourceName == name))
                    rows.Add(new PlacedCamera(name, c.DisplayName,
                        placements.FirstOrDefault(p => p.SourceName == name), true));
            }
            // A placement whose camera is gone still shows, so it can be removed.
            foreach (var p in placements.Where(p => rows.All(r => r.SourceName != p.SourceName)))
                rows.Add(new PlacedCamera(p.SourceName, p.SourceName, p, false));
            return rows;
        }
    }

    /// <summary>
    /// Placements with no camera always carry a placement, so they never show up here.
    /// </summary>
    public IEnumerable<PlacedCamera> Unplaced => Cameras.Where(c => c.Placement is null);

    // ── Editing ────────────────────────────────────────────────────────────
    private void Write(IEnumerable<CameraPlacement> list)
    {
        _studio.Settings.CameraPlacements = PlacementStore.Encode(list);
        Save();
    }

    private void Save()
    {
        _studio.SettingsChanged();
        Changed?.Invoke();
    }

    /// <summary>Places or moves a camera - metres from the centre.</summary>
    public void Place(string sourceName, double x, double y)
    {
        var list = Placements.ToList();
        var i = list.FindIndex(p => p.SourceName == sourceName);
        // Snaps to centimetres, so 1.234 m is stored as 1.23. Math.Round rounds midpoints to even.
        var (px, py) = (Math.Round(x * 100) / 100, Math.Round(y * 100) / 100);
        // A moved camera keeps its aim, height and PTZ flag. IsPtz is only worked out when a
        // camera is first placed.
        if (i >= 0) list[i] = list[i] with { X = px, Y = py };
        else
            list.Add(new CameraPlacement
            {
                SourceName = sourceName,
                X = px,
                Y = py,
                IsPtz = IsPtz(sourceName),
            });
        // Set before Write, so Changed handlers already see the new selection.
        Selected = sourceName;
        Write(list);
    }

    /// <summary>Puts a newly added, unplaced camera in a row near the centre of the map.</summary>
    public void PlaceNearOrigin(string sourceName)
    {
        var n = Placements.Count;
        // Slots cycle through five x positions, -1.6 to 1.6 m in 0.8 m steps, all at y 1.5. For
        // example, with 7 placements, 7 % 5 = 2 gives x 0. A sixth camera lands on the first one's
        // slot.
        Place(sourceName, ((n % 5) - 2) * 0.8, 1.5);
    }

    /// <summary>Re-aims or edits a placed camera.</summary>
    public void Update(string sourceName, Func<CameraPlacement, CameraPlacement> change)
    {
        var list = Placements.ToList();
        var i = list.FindIndex(p => p.SourceName == sourceName);
        // An unplaced source is ignored and nothing is saved.
        if (i < 0) return;
        var p = change(list[i]);
        // Normalised after the caller's change, so an edit can't store an out-of-range angle or a
        // height outside 0 to 12.
        list[i] = p with
        {
            FacingDegrees = CameraGlanceMath.Normalised(p.FacingDegrees),
            Height = Math.Clamp(p.Height, 0, 12),
        };
        Write(list);
    }

    public void Remove(string sourceName)
    {
        Write(Placements.Where(p => p.SourceName != sourceName));
        if (Selected == sourceName) Selected = null;
    }

    /// <summary>Drags the presenter, metres from the centre.</summary>
    public void MovePresenter(double x, double y)
    {
        Presenter = Presenter with
        {
            X = Math.Round(x * 100) / 100,
            Y = Math.Round(y * 100) / 100,
        };
        Selected = PresenterKey;
    }

    private bool IsPtz(string sourceName)
    {
        var cam = _studio.Cameras.FirstOrDefault(c => c.Name == sourceName);
        return cam is not null && _studio.Ptz?.IsPtzCapable(cam.Id) == true;
    }

    /// <summary>A placement's coaching line - the user's own, else the computed one.</summary>
    public string Cue(CameraPlacement p) =>
        p.CustomCue.Length > 0 ? p.CustomCue
            : CameraGlanceMath.Glance(Presenter, p).Phrase;

    /// <summary>The glance for the named source, or null while locked.</summary>
    public DirectorGlance? GlanceFor(string sourceName) =>
        Unlocked ? PlacementStore.GlanceFor(Placements, Presenter, sourceName) : null;

    public string LockedText => L10n.Get(
        "Camera Placement is part of PelvaLia for Creators");
}
