namespace PelvaLia.Core.Compositing;

/// <summary>
/// Normal is 0, so a layer with no blend mode set reads as Normal.
/// </summary>
public enum LayerBlendMode
{
    Normal,
    Dissolve,
    Darken,
    Multiply,
    ColorBurn,
    LinearBurn,
    DarkerColor,
    Lighten,
    Screen,
    ColorDodge,
    Add,
    LighterColor,
    Overlay,
    SoftLight,
    HardLight,
    VividLight,
    LinearLight,
    PinLight,
    HardMix,
    Difference,
    Exclusion,
    Subtract,
    Divide,
    Hue,
    Saturation,
    Color,
    Luminosity,
}

public static class LayerBlendModeInfo
{
    /// <summary>The mode's tag in project files and string keys: its name with the first letter lower-cased ("darkerColor").</summary>
    public static string RawValue(LayerBlendMode mode) => Json.SwiftEnumRaw.Raw(mode);
}
