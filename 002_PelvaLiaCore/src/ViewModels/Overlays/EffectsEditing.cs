using PelvaLia.Core.Compositing;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PelvaLia.Core.ViewModels.Overlays;

/// <summary>One picture-effect slider, defined once and shared by every overlay editor that adjusts
/// the appearance with a list of sliders and a reset button. <see cref="Get"/> captures how to read
/// the value from the effects and <see cref="Set"/> how to write it back, so labels, ranges,
/// neutral values, clamping, number formatting and the "show the reset button" test live in exactly
/// one place; adding or changing one of these sliders is an edit the compiler checks against every
/// implementer rather than four places to keep in sync by hand.</summary>
public sealed record EffectSlider(
    string Label,
    double Min, double Max, double Default,
    Func<VisualEffects, double> Get,
    Action<VisualEffects, double> Set)
{
    /// <summary>Format a value the way the panel plates read it off: signed to two decimals when the
    /// range reaches below zero (a 0-to-2 slider is a multiplier and shows plain).</summary>
    public string Format(double v) =>
        v.ToString(Min >= 0 ? "0.00" : "+0.00;-0.00;+0.00", CultureInfo.InvariantCulture);

    /// <summary>Whether this slider has been moved off its neutral value, which is what shows the
    /// reset button beside it. The small epsilon keeps a float-round-trip from leaving it on.</summary>
    public bool NeedsReset(VisualEffects fx) => System.Math.Abs(Get(fx) - Default) > 0.01;
}

/// <summary>Editing affordances for <see cref="VisualEffects"/> that several overlay editors share
/// without the controller hierarchy forcing the "same as project" behavior each one wants its own
/// semantics for. This is the panel-facing side: the picture-effect slider list the overlay editors
/// use, the blend-mode grouping and naming, plus the rotate and key-type helpers the video editing
/// panel and a stamp editor call.</summary>
public static class EffectsEditing
{
    /// <summary>Tooltip for the blend-mode picker on every layer panel, kept identical so the page
    /// teaches one rule: the picker is about mixing, not about fade.</summary>
    public const string BlendHelp =
        "How this overlay mixes with the layers beneath it";

    /// <summary>
    /// This is an expression-bodied property, so the lookup runs on every read and follows a
    /// language change without a restart.
    /// </summary>
    public static string InvertLabel => L10n.Get("Invert");

    /// <summary>
    /// This is looked up on every read, like the label above.
    /// </summary>
    public static string InvertHelp =>
        L10n.Get("Turn the picture into its negative: light becomes dark and every color its opposite.");

    /// <summary>
    /// This is looked up on every read, so the label stays in the current language.
    /// </summary>
    public static string KeyTypeLabel => L10n.Get("Key Type");

    /// <summary>The green-screen key choices as ``(value, label)`` pairs every editor shows in its
    /// segmented control: the four canned keys plus the free color, in sweep order.</summary>
    public static IReadOnlyList<(string Key, string Label)> KeyModes =>
        new[]
        {
            ("green", L10n.Get("Green")),
            ("blue", L10n.Get("Blue")),
            ("light", L10n.Get("Light")),
            ("dark", L10n.Get("Dark")),
            ("custom", L10n.Get("Color")),
        };

    /// <summary>Select a key mode and keep the color in step with it: ``green`` clears the explicit
    /// color, ``blue`` sets pure blue, ``custom`` keeps the picked one or starts at white.</summary>
    public static void SetKeyMode(VisualEffects fx, string mode)
    {
        // The mode is stored before anything else, whatever its value. The light and dark modes,
        // and any unknown string, leave the key color as it was.
        fx.GreenScreenKeyMode = mode;
        // Green is the default key, so it carries no explicit color.
        if (mode == "green") fx.GreenScreenKeyColor = null;
        if (mode == "blue") fx.GreenScreenKeyColor = "#0000FF";
        // Only an empty color is filled with white, so switching from blue to custom keeps the
        // blue color as the starting pick.
        if (mode == "custom" && fx.GreenScreenKeyColor is null) fx.GreenScreenKeyColor = "#FFFFFF";
    }

    /// <summary>Rotate 90 degrees clockwise and wrap into ``0..359``, the order the padlocked turn
    /// button uses so the readout never shows a negative or out-of-range angle.</summary>
    public static void Rotate90(VisualEffects fx) => fx.Rotation = (fx.Rotation + 90) % 360;

    /// <summary>The readout under the rotation controls: the angle followed by a degree sign.</summary>
    public static string RotationText(VisualEffects fx) => $"{fx.Rotation}°";

    /// <summary>Resolve a localized name for a layer blend mode through the shared
    /// ``blendMode.*`` keys, with a CamelCase split of the symbolic name as the last-resort
    /// fall-through so a missing key never leaks the raw ``DarkerColor`` token.</summary>
    public static string BlendName(LayerBlendMode mode)
    {
        // The key is built from the project-file tag rather than the enum name, so renaming an
        // enum member does not orphan its translation.
        var key = "blendMode." + LayerBlendModeInfo.RawValue(mode);
        var localized = L10n.Get(key);
        // A result equal to the key counts as no translation, so a translation spelled exactly
        // like its key would also fall through to the split name.
        if (localized != key) return localized;
        // Enum ToString gives the member name, or the bare number for a value with no named
        // member.
        var raw = mode.ToString();
        var spaced = new System.Text.StringBuilder();
        for (var i = 0; i < raw.Length; i++)
        {
            // A space goes before every capital except the first, so DarkerColor reads "Darker
            // Color" and HardMix reads "Hard Mix". Each capital in a run of capitals gets its own
            // space.
            if (i > 0 && char.IsUpper(raw[i])) spaced.Append(' ');
            spaced.Append(raw[i]);
        }

        return spaced.ToString();
    }

    /// <summary>The picture-effect sliders shared by every overlay editor, in their one fixed order:
    /// every tunable of <see cref="PictureFields.All"/> with its own label and range, the
    /// neutral value each is authored with is its reset target.</summary>
    public static readonly IReadOnlyList<EffectSlider> Sliders = PictureFields.All
        .Select(f => new EffectSlider(
            PictureFields.Label(f),
            PictureFields.Range(f).Lo, PictureFields.Range(f).Hi, PictureFields.Neutral(f),
            fx => fx.Get(f),
            (fx, v) => fx.Set(f, PictureFields.Clamped(f, v))))
        .ToList();

    /// <summary>Blend modes grouped by effect family, the picker lists them in this order under
    /// non-selectable group headers: the <see cref="LayerBlendModeInfo.RawValue"/> tags are
    /// project-file ids, so the picker order is this curated order rather than the raw list.</summary>
    public static readonly IReadOnlyList<IReadOnlyList<LayerBlendMode>> BlendGroups =
    [
        [LayerBlendMode.Normal, LayerBlendMode.Dissolve],
        [LayerBlendMode.Darken, LayerBlendMode.Multiply, LayerBlendMode.ColorBurn, LayerBlendMode.LinearBurn, LayerBlendMode.DarkerColor],
        [LayerBlendMode.Lighten, LayerBlendMode.Screen, LayerBlendMode.ColorDodge, LayerBlendMode.Add, LayerBlendMode.LighterColor],
        [LayerBlendMode.Overlay, LayerBlendMode.SoftLight, LayerBlendMode.HardLight, LayerBlendMode.VividLight, LayerBlendMode.LinearLight, LayerBlendMode.PinLight, LayerBlendMode.HardMix],
        [LayerBlendMode.Difference, LayerBlendMode.Exclusion, LayerBlendMode.Subtract, LayerBlendMode.Divide],
        [LayerBlendMode.Hue, LayerBlendMode.Saturation, LayerBlendMode.Color, LayerBlendMode.Luminosity],
    ];
}
