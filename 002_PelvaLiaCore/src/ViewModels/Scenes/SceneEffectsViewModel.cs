/*
 * Lets the editor view and change a scene's visual effects: horizontal and vertical mirroring,
 * quarter-turn rotation, invert and the colour-correction sliders. It reads and writes the scene's
 * VisualEffects object directly, with no copy of its own. Every setter and command changes that
 * shared object, then calls Changed, which asks for an autosave and notifies the studio. Colour
 * edits arrive as string ids, are mapped back to a field, and are clamped to that field's range
 * before they are stored.
 */
namespace PelvaLia.Core.ViewModels.Scenes;

using System;
using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.State;

public sealed class SceneEffectsViewModel
{
    private readonly Studio _studio;
    private readonly StudioScene _scene;

    public SceneEffectsViewModel(Studio studio, StudioScene scene)
    {
        _studio = studio;
        _scene = scene;
    }

    /// <summary>
    /// Read on each access, so the view model always works on the scene's current VisualEffects
    /// instance.
    /// </summary>
    private VisualEffects Effects => _scene.VisualEffects;

    public static string ShapeHint => L10n.Get("Select a camera layer to cut it to a circle, star, heart or another shape.");

    public static string BlendHint => L10n.Get("Select a layer to set its blend mode.");

    public bool HFlip
    {
        get { return Effects.ReflectHorizontal; }
        set { Effects.ReflectHorizontal = value; Changed(); }
    }

    public bool VFlip
    {
        get { return Effects.ReflectVertical; }
        set { Effects.ReflectVertical = value; Changed(); }
    }

    public int Rotation => Effects.Rotation;

    public string RotationText => L10n.Get("%lld°", Effects.Rotation);

    public void Rotate()
    {
        // Cycles 0 → 90 → 180 → 270 and wraps back to 0 through the modulo.
        Effects.Rotation = (Effects.Rotation + 90) % 360;
        Changed();
    }

    public bool HasAnyEffect => Effects.HasActiveEffects;

    // MARK: Colour correction

    // One row per field, in `PictureFields.All` order.
    public IReadOnlyList<ColorEffectRow> Colors =>
        PictureFields.All.Select(@field => new ColorEffectRow(
            PictureFields.Raw(@field),
            PictureFields.Label(@field),
            PictureFields.Range(@field).Item1,
            PictureFields.Range(@field).Item2,
            PictureFields.Neutral(@field),
            Effects.Get(@field)))
            .ToList();

    public bool Invert
    {
        get { return Effects.Invert; }
        set { Effects.Invert = value; Changed(); }
    }

    public void SetColor(string id, double value)
    {
        // Unknown ids return early, with no change and no autosave.
        if (PictureFields.FromRaw(id) is not PictureField field) return;

        Effects.Set(field, PictureFields.Clamped(field, value));
        Changed();
    }

    public void Reset()
    {
        Effects.ResetTransform();
        Effects.ResetColorCorrection();
        Changed();
    }

    private void Changed()
    {
        _studio.TriggerAutosave();
        _studio.Changed();
    }
}
