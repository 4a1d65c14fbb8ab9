using System;
using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Ptz;

namespace PelvaLia.Core.Creators;

/// <summary>
/// How push and pull reach a camera, for the camera list's "Moves" column.
/// </summary>
public static class DigitalActionModes
{
    /// <summary>
    /// The help line beneath the three-way choice — what each value means for <i>this</i>
    /// camera right now.
    /// </summary>
    public static string Hint(DigitalActionMode mode)
    {
        // Every value other than Motor and Digital, Auto and undefined values alike, gets the Auto
        // text.
        return mode switch
        {
            DigitalActionMode.Motor => L10n.Get("Push and pull actions on this camera drive its zoom motor."),
            DigitalActionMode.Digital => L10n.Get("Push and pull actions on this camera move a crop of its picture instead of the motor: silent, exact, at any speed."),
            _ => L10n.Get("Push and pull actions run digitally when the motor cannot do them cleanly (slower than it can move, or not yet calibrated) or when they must be quiet, and on the motor otherwise."),
        };
    }

    /// <summary>
    /// Why this camera cannot cut — the reason shown behind the disabled Digital
    /// choice, or null when it can. Exists so the menu says <i>why</i> rather than
    /// silently not offering the option.
    /// </summary>
    public static string? CannotCropHelp(bool autoFrameOn, bool pictureAtLeast1080p)
    {
        // Auto-Frame is tested first, so when both conditions fail only the Auto-Frame message is
        // shown.
        if (autoFrameOn)
            return L10n.Get("Auto-Frame crops this camera itself. Turn it off to run push and pull digitally.");
        if (!pictureAtLeast1080p)
            return L10n.Get("Digital push and pull need this camera's picture at 1080p or more, with Auto-Frame off.");
        return null;
    }

    /// <summary>
    /// The mode shown for a camera: its saved choice, or <see cref="DigitalActionMode.Auto"/>
    /// when it has none. Exists so the camera list and the speed controller agree on
    /// the default and so neither has to know what an absent entry means.
    /// </summary>
    public static DigitalActionMode ModeFor(IReadOnlyDictionary<Guid, DigitalActionMode> saved, Guid camera)
    {
        // An absent entry means Auto. Storage never holds Auto, because With removes the entry
        // instead.
        return saved.GetValueOrDefault(camera, DigitalActionMode.Auto);
    }

    /// <summary>
    /// The table with one camera's choice set, copied rather than edited. Choosing
    /// <see cref="DigitalActionMode.Auto"/> removes the entry rather than storing
    /// the default — the file records decisions, not a copy of the default.
    /// </summary>
    public static Dictionary<Guid, DigitalActionMode> With(IReadOnlyDictionary<Guid, DigitalActionMode> saved, Guid camera, DigitalActionMode mode)
    {
        // The caller's table is left untouched. Removing a camera that has no entry does nothing.
        var next = new Dictionary<Guid, DigitalActionMode>(saved);
        if (mode == DigitalActionMode.Auto)
            next.Remove(camera);
        else
            next[camera] = mode;
        return next;
    }

    /// <summary>
    /// The smallest crop, as a fraction of the full picture, whose short side still
    /// measures at least <paramref name="shortSideFloor"/> pixels of output.
    /// </summary>
    public static double MinimumSize(double shortSideFloor, double sourceWidth, double sourceHeight, double normalizedAspect = 1.0)
    {
        // Equal canvases, the renderer's case: both factors one.
        double normalizedWidth = 1.0, normalizedHeight = 1.0;
        // A zero or negative aspect leaves both factors at one, the same as square.
        if (normalizedAspect > 0)
        {
            // Wider than square shortens the height; narrower shortens the width.
            if (normalizedAspect >= 1.0) normalizedHeight = 1.0 / normalizedAspect;
            else normalizedWidth = normalizedAspect;
        }

        // The short side of the normalized picture, in pixels.
        var output = Math.Min(normalizedWidth * sourceWidth, normalizedHeight * sourceHeight);

        // No dimensions, or no requirement: the floor is meaningless, so the limit is "any crop at all"
        if (output <= 0 || shortSideFloor <= 0)
            return 1.0;

        // Clamped to the whole picture when the floor exceeds the short side. For 1920×1080 at
        // aspect 1, output is 1080, so a 540 floor gives 0.5. At 16/9, the height factor is
        // 0.5625, output is 607.5, and a 540 floor gives about 0.889.
        return Math.Min(1.0, shortSideFloor / output);
    }
}
