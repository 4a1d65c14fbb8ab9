using PelvaLia.Core.Models;
using PelvaLia.Core.Overlays;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Scripture;

/// <summary>
/// Shared Scripture Layer rules: identity, placement defaults and reserved
/// shortcut handling.
/// </summary>
public static class ScriptureOverlays
{
    /// <summary>
    /// Fixed z-index given to every new Scripture placement; existing placements keep whatever
    /// z-index they already have.
    /// </summary>
    public const int PlacementZIndex = 200;

    /// <summary>The first Scripture Layer in the studio.</summary>
    public static Overlay? First(Studio studio)
        => studio.Overlays.FirstOrDefault(o => o.Type == OverlayType.Scripture);

    /// <summary>
    /// The frame for a new placement: the overlay's own frame for a custom or
    /// unset layout, otherwise the layout preset's frame.
    /// </summary>
    public static Compositing.RectD EffectiveFrame(Overlay o)
    {
        var style = o.ScriptureLayoutStyle;
        // Only null or "custom" keeps the overlay's own frame; any other style string goes to the
        // preset, which also receives that frame.
        return style == null || style == "custom"
            ? o.Frame
            : ScriptureLayouts.LegacyPreset(o.ScriptureLayoutStyle, o.Frame).Frame;
    }

    /// <summary>
    /// The ceiling applied to Scripture text scale: three times the preset's
    /// font size for the given style, measured on a reference frame.
    /// </summary>
    public static double MaxFontSize(string? style)
    {
        // A null style is measured as "rightHalf" on a fixed reference frame, so the ceiling never
        // depends on the overlay's own frame. A preset font size of 40 gives a ceiling of 120.
        var preset = ScriptureLayouts.LegacyPreset(style ?? "rightHalf", new Compositing.RectD(100, 850, 1720, 200));
        return preset.TextSize * 3;
    }

    /// <summary>
    /// First visible Scripture Layer on the active Scene, falling back to any
    /// visible Scripture Layer.
    /// </summary>
    public static Overlay? Visible(Studio studio)
    {
        if (studio.ActiveScene is StudioScene scene)
        {
            // Placement visibility on the active Scene is checked in list order; the overlay's
            // shared IsVisible only matters in the fallback below.
            foreach (var placement in scene.Overlays.Where(p => p.IsVisible))
            {
                var overlay = studio.OverlayById(placement.OverlayId);
                if (overlay is not null && overlay.Type == OverlayType.Scripture) return overlay;
            }
        }
        return studio.Overlays.FirstOrDefault(o => o.Type == OverlayType.Scripture && o.IsVisible);
    }

    /// <summary>Visibility-only action for an already-existing Scripture Layer.</summary>
    public static SceneOverlay? PlaceExisting(Studio studio, bool visible)
    {
        var overlay = First(studio);
        // Returns null without creating anything when there is no Scripture Layer or no active
        // Scene. With visible false, an existing placement is left untouched.
        return overlay is null || studio.ActiveScene is not { } scene
            ? null
            : Place(studio, scene, overlay, visible, forceVisibleWhenPresent: visible);
    }

    /// <summary>
    /// Every caller should share this exact placement policy. A new placement
    /// uses the Scripture frame, the requested visibility, and a z-index above
    /// other layers. Existing placements are returned as they are, or made visible.
    /// </summary>
    public static SceneOverlay Place(
        Studio studio,
        StudioScene scene,
        Overlay overlay,
        bool visible,
        bool forceVisibleWhenPresent)
    {
        var existing = scene.Overlays.FirstOrDefault(p => p.OverlayId == overlay.Id);
        // An existing placement keeps its frame and z-index.
        if (existing is not null)
        {
            // An already-present placement is only ever made visible here, never hidden.
            if (forceVisibleWhenPresent && !existing.IsVisible)
                studio.SetPlacementVisible(existing, overlay, true);
            return existing;
        }

        var placement = new SceneOverlay
        {
            OverlayId = overlay.Id,
            Frame = EffectiveFrame(overlay),
            IsVisible = visible,
            ZIndex = PlacementZIndex,
        };
        scene.Overlays.Add(placement);
        // Autosave is triggered here only for a new placement; making an existing one visible goes
        // through SetPlacementVisible.
        studio.TriggerAutosave();
        return placement;
    }

    /// <summary>
    /// The given Bible Layer takes the reserved shortcut. Conflicting
    /// reservations on scenes and other overlays are cleared first.
    /// </summary>
    public static void AssignReservedShortcut(Studio studio, Overlay overlay)
    {
        // Scenes holding "S" lose it first, so the key ends up bound to one target only.
        foreach (var scene in studio.Scenes.Where(s => OverlayShortcuts.Normalize(s.KeyboardShortcut) == "S"))
            scene.KeyboardShortcut = null;

        // ReferenceEquals skips the target itself; its own binding is replaced just below.
        foreach (var other in studio.Overlays.Where(o =>
            !ReferenceEquals(o, overlay) && OverlayShortcuts.Normalize(o.KeyboardShortcut) == "S"))
        {
            other.KeyboardShortcut = null;
        }

        overlay.KeyboardShortcut = "S";
    }

    /// <summary>
    /// Creates the single Scripture layer if needed, otherwise preserves it and
    /// places it hidden on the active Scene.
    /// </summary>
    public static Overlay AddOrPlace(Studio studio)
    {
        var existing = First(studio);
        if (existing is not null)
        {
            // Places it hidden only if it is not already on the active Scene; an existing visible
            // placement stays visible.
            PlaceExisting(studio, visible: false);
            return existing;
        }

        // The number counts every overlay type: with 3 overlays the name is "Scripture 4".
        var overlay = OverlayFactory.Scripture($"Scripture {studio.Overlays.Count + 1}");
        overlay.ScriptureText = "";
        studio.AddOverlay(overlay);
        return overlay; // hidden — Display decides when it shows
    }
}
