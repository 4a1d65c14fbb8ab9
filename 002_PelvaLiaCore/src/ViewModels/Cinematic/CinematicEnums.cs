namespace PelvaLia.Core.ViewModels.Cinematic;

/// <summary>The kind of control a card row draws.</summary>
public enum CinematicControlKind
{
    Slider,
    Check,
    Toggle,
    Segmented,
    Choice,
    Swatches,
    Color,
    LutFile,
    HeroGrid,
    AnchorGrid,
    Text,
    Number,
    Presets,
}

/// <summary>How a number reads: percent, multiplier, seconds, degrees, or a hue turn in degrees.</summary>
public enum CinematicFormat { Percent, Times, Seconds, Degrees, HueDegrees }

/// <summary>The shelf sections, in the order they are listed.</summary>
public enum CinematicSection { Look, Color, Light, Lens, Moves, OnSet, Basic, More, Advanced }

/// <summary>Where a card's or control's values are kept.</summary>
public enum CinematicStore
{
    /// <summary>The cinematic look blob.</summary>
    Look,
    /// <summary>The stage blob.</summary>
    Stage,
    /// <summary>The camera shake blob.</summary>
    Shake,
    /// <summary>The crossfade duration setting.</summary>
    Crossfade,
}

/// <summary>The one-shot a card fires; None for cards that are only switched on and off.</summary>
public enum CinematicTrigger { None, CrashZoom, DollyZoom, SpeedRamp, HeroShot, Freeze, LightLeak }
