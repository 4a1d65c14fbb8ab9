using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using PelvaLia.Core.Compositing;

namespace PelvaLia.Core.Models;

/// <summary>The full per-item effects group (green screen + transforms + color correction).</summary>
public sealed class VisualEffects
{
    // Green screen
    public bool GreenScreenEnabled { get; set; }
    /// <summary>
    /// Must equal the value ResetGreenScreen restores, so a reset item and a new one compare alike.
    /// </summary>
    public double GreenScreenFadeLevel { get; set; } = 0.5;
    public bool GreenScreenTransparent { get; set; }
    public string? GreenScreenReplacementImagePath { get; set; }
    public byte[]? GreenScreenReplacementBookmark { get; set; }
    public bool GreenScreenBlurBackground { get; set; }
    public bool GreenScreenMaskEdges { get; set; }
    /// <summary>
    /// Stored as a free string. A value outside GreenScreenKeyModes is kept as it is, and
    /// EffectiveKeyColor gives null for it.
    /// </summary>
    public string GreenScreenKeyMode { get; set; } = GreenScreenKeyModes.Green;

    /// <summary>Custom key color (hex). Turns the green mode into the custom mode, see
    /// <see cref="EffectiveGreenScreenKeyMode"/>.</summary>
    public string? GreenScreenKeyColor { get; set; }

    /// <summary>The key mode actually applied: green mode with a custom key color set counts as custom mode;
    /// any other mode is used as it is.</summary>
    [JsonIgnore]
    public string EffectiveGreenScreenKeyMode =>
        GreenScreenKeyMode == GreenScreenKeyModes.Green && GreenScreenKeyColor != null ? GreenScreenKeyModes.Custom : GreenScreenKeyMode;

    /// <summary>The key color for the effective mode: a fixed hex for green and blue, the user's own
    /// <see cref="GreenScreenKeyColor"/> in custom mode, or `null` for every other mode.</summary>
    [JsonIgnore]
    public string? EffectiveKeyColor => EffectiveGreenScreenKeyMode switch
    {
        GreenScreenKeyModes.Green => "#00FF00",
        GreenScreenKeyModes.Blue => "#0000FF",
        GreenScreenKeyModes.Custom => GreenScreenKeyColor,
        _ => null, // light/dark/other: no single fixed color
    };

    // Transforms
    public bool ReflectHorizontal { get; set; }
    public bool ReflectVertical { get; set; }
    public int Rotation { get; set; } // 0/90/180/270

    // Color correction
    public double Brightness { get; set; }
    /// <summary>
    /// Contrast, Saturation and Gamma default to 1 to match Neutral, so a fresh instance reports no
    /// color correction.
    /// </summary>
    public double Contrast { get; set; } = 1;
    public double Highlights { get; set; }
    public double Shadows { get; set; }
    public double Temperature { get; set; }
    public double Tint { get; set; }
    public double Saturation { get; set; } = 1;
    public double Vibrance { get; set; }
    public double Hue { get; set; }
    public double Gamma { get; set; } = 1;
    public double WhiteBalance { get; set; }
    public double Sharpness { get; set; }
    public double Blur { get; set; }
    public double Vignette { get; set; }
    public double Sepia { get; set; }
    public bool Invert { get; set; }

    /// <summary>Unknown-keys passthrough: any JSON member this type doesn't model lands here on decode and is
    /// written back verbatim on encode.</summary>
    [JsonExtensionData] public Dictionary<string, System.Text.Json.JsonElement>? UnknownKeys { get; set; }

    /// <summary>The current value of one picture-adjustment field.</summary>
    public double Get(PictureField f) => f switch
    {
        PictureField.Brightness => Brightness,
        PictureField.Contrast => Contrast,
        PictureField.Highlights => Highlights,
        PictureField.Shadows => Shadows,
        PictureField.Temperature => Temperature,
        PictureField.Tint => Tint,
        PictureField.Saturation => Saturation,
        PictureField.Vibrance => Vibrance,
        PictureField.Hue => Hue,
        PictureField.Gamma => Gamma,
        PictureField.WhiteBalance => WhiteBalance,
        PictureField.Sharpness => Sharpness,
        PictureField.Blur => Blur,
        PictureField.Vignette => Vignette,
        _ => Sepia,
    };

    /// <summary>
    /// The default arm writes Sepia for any value not listed, mirroring Get. A new field needs an
    /// arm in both.
    /// </summary>
    public void Set(PictureField f, double v)
    {
        switch (f)
        {
            case PictureField.Brightness: Brightness = v; break;
            case PictureField.Contrast: Contrast = v; break;
            case PictureField.Highlights: Highlights = v; break;
            case PictureField.Shadows: Shadows = v; break;
            case PictureField.Temperature: Temperature = v; break;
            case PictureField.Tint: Tint = v; break;
            case PictureField.Saturation: Saturation = v; break;
            case PictureField.Vibrance: Vibrance = v; break;
            case PictureField.Hue: Hue = v; break;
            case PictureField.Gamma: Gamma = v; break;
            case PictureField.WhiteBalance: WhiteBalance = v; break;
            case PictureField.Sharpness: Sharpness = v; break;
            case PictureField.Blur: Blur = v; break;
            case PictureField.Vignette: Vignette = v; break;
            default: Sepia = v; break;
        }
    }

    /// <summary>
    /// Compares exactly with the neutral value, so a contrast of 1.0000001 already counts as
    /// corrected. Invert is checked separately because it is not a PictureField.
    /// </summary>
    [JsonIgnore]
    public bool HasColorCorrection => Invert || PictureFields.All.Any(f => Get(f) != f.Neutral());

    [JsonIgnore]
    public bool HasTransform => ReflectHorizontal || ReflectVertical || Rotation != 0;

    [JsonIgnore]
    public bool HasActiveEffects => GreenScreenEnabled || HasTransform || HasColorCorrection;

    /// <summary>
    /// A new dictionary is built on each read, keyed by the serialized field names.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyDictionary<string, double> PictureValues =>
        PictureFields.All.ToDictionary(f => f.Raw(), Get);

    /// <summary>
    /// Apply a batch of picture-adjustment values, clamping each to its field's range before writing;
    /// non-finite values are skipped.
    /// </summary>
    public void ApplyPicture(IReadOnlyDictionary<PictureField, double> request, bool reset)
    {
        // Resetting first means fields absent from the request end at neutral. Without reset they
        // keep their current values.
        if (reset) ResetColorCorrection();
        foreach (var (f, raw) in request)
        {
            // Math.Clamp passes NaN through unchanged, so non-finite values must be filtered
            // before clamping.
            if (double.IsFinite(raw)) Set(f, f.Clamped(raw));
        }
    }

    /// <summary>
    /// The copy is shallow. The bookmark byte array and the UnknownKeys dictionary are shared with
    /// the original, so changing either in place affects both.
    /// </summary>
    public VisualEffects Clone() => (VisualEffects)MemberwiseClone();

    public void ResetGreenScreen()
    {
        GreenScreenEnabled = false;
        GreenScreenFadeLevel = 0.5;
        GreenScreenTransparent = false;
        GreenScreenReplacementImagePath = null;
        GreenScreenReplacementBookmark = null;
        GreenScreenBlurBackground = false;
        GreenScreenMaskEdges = false;
        GreenScreenKeyColor = null;
        // The key color must be cleared too. Otherwise the green mode with a leftover color would
        // still count as custom in EffectiveGreenScreenKeyMode.
        GreenScreenKeyMode = GreenScreenKeyModes.Green;
    }

    public void ResetColorCorrection()
    {
        foreach (var f in PictureFields.All) Set(f, f.Neutral());
        Invert = false;
    }

    public void ResetTransform()
    {
        ReflectHorizontal = false;
        ReflectVertical = false;
        Rotation = 0;
    }

    /// <summary>
    /// UnknownKeys is left untouched, so unmodelled JSON members survive a full reset.
    /// </summary>
    public void ResetAll()
    {
        ResetGreenScreen();
        ResetTransform();
        ResetColorCorrection();
    }
}
