/*
 * An immutable record holds one layer's visual-effect settings: green-screen keying, flips and
 * rotation, and color-correction values. Derived flags compare each value to its neutral default
 * to tell which kinds of work are needed, a helper scales blur to frame size, and ChromaKeyId
 * joins the fade level, key color and key mode into one string.
 */
namespace PelvaLia.Core.Compositing;

public sealed record VisualEffectsSpec
{
    public bool GreenScreenEnabled { get; init; }
    /// <summary>
    /// Written into ChromaKeyId with round-trip formatting, so specs whose fade levels differ get
    /// different ids.
    /// </summary>
    public double GreenScreenFadeLevel { get; init; } = 0.5;
    /// <summary>
    /// Transparency, replacement key and background blur are left out of ChromaKeyId; specs that
    /// differ only in these share an id.
    /// </summary>
    public bool GreenScreenTransparent { get; init; }
    public string? GreenScreenReplacementKey { get; init; }
    public bool GreenScreenBlurBackground { get; init; }
    public string? GreenScreenKeyColor { get; init; }
    public string GreenScreenKeyMode { get; init; } = "custom";

    public bool ReflectHorizontal { get; init; }
    public bool ReflectVertical { get; init; }
    /// <summary>
    /// Any nonzero value, of either sign, makes HasTransform true.
    /// </summary>
    public int Rotation { get; init; }

    public double Brightness { get; init; }
    /// <summary>
    /// Contrast, Saturation and Gamma are neutral at 1, the other numeric channels at 0;
    /// HasColorCorrection tests against exactly these, so a changed default must be matched there.
    /// </summary>
    public double Contrast { get; init; } = 1;
    public double Highlights { get; init; }
    public double Shadows { get; init; }
    public double Temperature { get; init; }
    public double Tint { get; init; }
    public double Saturation { get; init; } = 1;
    public double Vibrance { get; init; }
    public double Hue { get; init; }
    public double Gamma { get; init; } = 1;
    public double WhiteBalance { get; init; }
    public double Sharpness { get; init; }
    /// <summary>
    /// BlurRadius scales this by the shorter side: Blur 0.5 on 1920×1080 gives 0.5 × 0.03 × 1080 =
    /// 16.2.
    /// </summary>
    public double Blur { get; init; }
    public double Vignette { get; init; }
    public double Sepia { get; init; }
    public bool Invert { get; init; }

    /// <summary>Shape/frame effects (reflect, rotate) — no GreenScreen.</summary>
    public bool HasTransform => Rotation != 0 || ReflectHorizontal || ReflectVertical;

    /// <summary>
    /// Color-correction channels only (excludes GreenScreen).
    /// </summary>
    public bool HasColorCorrection => Brightness != 0
                                    || Contrast != 1
                                    || Highlights != 0
                                    || Shadows != 0
                                    || Temperature != 0
                                    || Tint != 0
                                    || Saturation != 1
                                    || Vibrance != 0
                                    || Hue != 0
                                    || Gamma != 1
                                    || WhiteBalance != 0
                                    || Sharpness != 0
                                    || Blur != 0
                                    || Vignette != 0
                                    || Sepia != 0
                                    || Invert;

    /// <summary>
    /// True when any transform, color-correction or GreenScreen effect is active.
    /// </summary>
    public bool HasActiveEffects => HasTransform || HasColorCorrection || GreenScreenEnabled;

    /// <summary>
    /// Blur radius = Blur * 0.03 * the shorter of the given width and height.
    /// </summary>
    public double BlurRadius(double width, double height) => Blur * 0.03 * Math.Min(width, height);

    /// <summary>
    /// Identifies the chroma-key settings (fade level, key color and key mode).
    /// </summary>
    public string ChromaKeyId => $"{GreenScreenFadeLevel:R}|{GreenScreenKeyColor}|{GreenScreenKeyMode}";
}
