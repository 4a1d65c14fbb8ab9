/*
 * Holds one immutable set of cinematic grading, lens, framing and per-clip motion settings, and
 * builds it from JSON. Parse reads one sub-object per effect group and fills every property
 * through the J helpers. Each fallback it passes matches the property's initializer default. Parse
 * also clamps a few motion values into fixed ranges. ShutterActive, IsAnyOn and AspectTarget
 * reduce the raw flags to the answers a renderer needs: whether any effect applies and which frame
 * ratio to letterbox to. Being a sealed record, the type compares by value.
 */
using System.Text.Json;

namespace PelvaLia.Core.Compositing.Effects;

/// <summary>
/// The initializer defaults repeat the fallback values passed in Parse, so a changed default must
/// be changed in both places or built and parsed specs will differ.
/// </summary>
public sealed record CinematicLookSpec
{
    // ---- LUT ----
    public bool LutOn { get; init; }
    public string? LutPath { get; init; }
    public double LutIntensity { get; init; } = 1.0;

    // ---- Film Look ----
    public bool FilmOn { get; init; }
    public FilmLookPreset FilmPreset { get; init; } = FilmLookPreset.TealOrange;
    public double FilmIntensity { get; init; } = 0.8;

    // ---- Grain ----
    public bool GrainOn { get; init; }
    public double GrainAmount { get; init; } = 0.35;
    public double GrainSize { get; init; } = 0.3;
    public bool GrainMono { get; init; } = true;

    // ---- Halation ----
    public bool HalationOn { get; init; }
    public double HalationAmount { get; init; } = 0.5;
    public double HalationThreshold { get; init; } = 0.75;
    public double HalationRadius { get; init; } = 0.35;
    public double HalationMix { get; init; } = 0.7;

    // ---- Vignette ----
    public bool VignetteOn { get; init; }
    public double VignetteAmount { get; init; } = 0.5;
    public double VignetteSize { get; init; } = 0.55;
    public double VignetteSoftness { get; init; } = 0.6;

    // ---- World colour ----
    public bool DayForNightOn { get; init; }
    public double DayForNightAmount { get; init; } = 0.6;
    public bool SelectiveOn { get; init; }
    /// <summary>
    /// A default hue of 0 comes both from this initializer and from the explicit fallback in Parse.
    /// </summary>
    public double SelectiveHue { get; init; }
    public double SelectiveRange { get; init; } = 0.08;
    public double SelectiveSoftness { get; init; } = 0.5;

    // ---- Anamorphic ----
    public bool AnamorphicOn { get; init; }
    public double AnamorphicStreak { get; init; } = 0.5;
    public double AnamorphicThreshold { get; init; } = 0.8;
    public bool AnamorphicAmber { get; init; }
    /// <summary>
    /// This crop flag can set AspectTarget even when AspectOn is false, as long as AnamorphicOn is
    /// true.
    /// </summary>
    public bool AnamorphicCrop239 { get; init; }

    // ---- Aspect / letterbox ----
    public bool AspectOn { get; init; }
    public AspectRatioKind AspectRatio { get; init; } = AspectRatioKind.Cinema239;

    // ---- Tilt-shift ----
    public bool TiltShiftOn { get; init; }
    public double TiltFocus { get; init; } = 0.5;
    public double TiltBand { get; init; } = 0.25;
    public double TiltBlur { get; init; } = 0.5;
    public double TiltPop { get; init; } = 0.3;

    // ---- Lens ----
    public bool LensOn { get; init; }
    public double LensFringe { get; init; } = 0.3;
    public double LensEdgeSoftness { get; init; } = 0.3;
    public double LensDistortion { get; init; }

    // ---- Split toning ----
    public bool SplitOn { get; init; }
    public double SplitShadowHue { get; init; } = 0.55;
    public double SplitHighlightHue { get; init; } = 0.08;
    public double SplitBalance { get; init; } = 0.5;
    public double SplitAmount { get; init; } = 0.5;

    // ---- Depth of field ----
    public bool DofOn { get; init; }
    public double DofBlur { get; init; } = 0.5;
    public double DofFalloff { get; init; } = 0.5;
    public double DofBloom { get; init; } = 0.4;
    public bool DofOval { get; init; }

    // ---- Light leaks ----
    public bool LeaksOn { get; init; }
    public LightLeakStyle LeakStyle { get; init; } = LightLeakStyle.WarmLeak;
    public double LeakIntensity { get; init; } = 0.6;
    public double LeakX { get; init; } = 0.78;
    public double LeakY { get; init; } = 0.72;
    public double LeakSpeed { get; init; } = 0.5;

    // ---- Per-clip moves ----
    public double CrashZoom { get; init; } = 1.8;
    public double CrashBlur { get; init; } = 0.6;
    public bool ShutterOn { get; init; }
    /// <summary>
    /// Parse clamps this angle to 45–360, but a value set directly through init is not clamped.
    /// </summary>
    public double ShutterAngle { get; init; } = 180;
    /// <summary>
    /// Parse clamps this to 0–8 and then truncates toward zero, so 3.7 becomes 3 and 12 becomes 8.
    /// </summary>
    public int HeroFocusIndex { get; init; } = 4;
    public double HeroZoom { get; init; } = 1.35;
    public double HeroVignette { get; init; } = 0.5;
    public double HeroGlow { get; init; } = 0.5;
    /// <summary>
    /// Parse sets this to false only for the exact, case-sensitive direction "stretchAway". Any
    /// other string means rush in.
    /// </summary>
    public bool DollyRushIn { get; init; } = true;
    public double DollyStrength { get; init; } = 1.6;
    public double DollySeconds { get; init; } = 4;

    /// <summary>
    /// An angle within one degree of 180 counts as neutral even when ShutterOn is set. For example,
    /// 179.5 is inactive and 178 is active.
    /// </summary>
    public bool ShutterActive => ShutterOn && Math.Abs(ShutterAngle - 180) >= 1.0;

    /// <summary>
    /// The shutter counts only through ShutterActive, so ShutterOn with a near-180 angle leaves
    /// this false when nothing else is enabled.
    /// </summary>
    public bool IsAnyOn =>
        LutOn || FilmOn || GrainOn || HalationOn || VignetteOn || DayForNightOn
        || SelectiveOn || AnamorphicOn || AspectOn || TiltShiftOn || LensOn
        || SplitOn || DofOn || LeaksOn || ShutterActive;

    /// <summary>
    /// An explicit aspect setting wins. Otherwise an anamorphic look with crop239 forces Cinema239,
    /// and otherwise the result is null. For example, AspectOn false, AnamorphicOn true and
    /// AnamorphicCrop239 true give the Cinema239 value. Crop239 alone, without AnamorphicOn, gives
    /// null.
    /// </summary>
    public double? AspectTarget => AspectOn ? AspectRatioInfo.Value(AspectRatio)
        : AnamorphicOn && AnamorphicCrop239 ? AspectRatioInfo.Value(AspectRatioKind.Cinema239) : null;

    /// <summary>
    /// Each effect group is looked up under its own JSON key. Several of those keys differ from the
    /// property names, such as "selectiveColor", "dollyCard", "halationMix" and "positionX", so
    /// renaming a property does not rename its key.
    /// </summary>
    public static CinematicLookSpec Parse(JsonElement? e)
    {
        // Every group is extracted before the object is built, and the same handle is passed to
        // each reader for that group's fields.
        var lut = J.Obj(e, "lut");
        var film = J.Obj(e, "filmLook");
        var grain = J.Obj(e, "grain");
        var hal = J.Obj(e, "halation");
        var vig = J.Obj(e, "vignette");
        var dfn = J.Obj(e, "dayForNight");
        var sel = J.Obj(e, "selectiveColor");
        var ana = J.Obj(e, "anamorphic");
        var asp = J.Obj(e, "aspect");
        var tilt = J.Obj(e, "tiltShift");
        var lens = J.Obj(e, "lens");
        var split = J.Obj(e, "splitToning");
        var dof = J.Obj(e, "depthOfField");
        var leaks = J.Obj(e, "lightLeaks");
        var crash = J.Obj(e, "crashZoom");
        var shut = J.Obj(e, "shutter");
        var hero = J.Obj(e, "heroShot");
        var dolly = J.Obj(e, "dollyCard");

        // Only four values are range-limited here. ShutterAngle is held to 45–360, HeroFocusIndex
        // to 0–8, DollyStrength to 1.2–3.0 and DollySeconds to 0.5–30. For example, a strength of
        // 5 is stored as 3.0 and seconds of 0.1 as 0.5. All other numbers are stored as read.
        return new CinematicLookSpec
        {
            LutOn = J.Bool(lut, "isOn"),
            LutPath = J.Str(lut, "path"),
            LutIntensity = J.Num(lut, "intensity", 1.0),
            FilmOn = J.Bool(film, "isOn"),
            FilmPreset = J.Enum(film, "preset", FilmLookPreset.TealOrange),
            FilmIntensity = J.Num(film, "intensity", 0.8),
            GrainOn = J.Bool(grain, "isOn"),
            GrainAmount = J.Num(grain, "amount", 0.35),
            GrainSize = J.Num(grain, "size", 0.3),
            GrainMono = J.Bool(grain, "isMono", true),
            HalationOn = J.Bool(hal, "isOn"),
            HalationAmount = J.Num(hal, "amount", 0.5),
            HalationThreshold = J.Num(hal, "threshold", 0.75),
            HalationRadius = J.Num(hal, "radius", 0.35),
            HalationMix = J.Num(hal, "halationMix", 0.7),
            VignetteOn = J.Bool(vig, "isOn"),
            VignetteAmount = J.Num(vig, "amount", 0.5),
            VignetteSize = J.Num(vig, "size", 0.55),
            VignetteSoftness = J.Num(vig, "softness", 0.6),
            DayForNightOn = J.Bool(dfn, "isOn"),
            DayForNightAmount = J.Num(dfn, "amount", 0.6),
            SelectiveOn = J.Bool(sel, "isOn"),
            SelectiveHue = J.Num(sel, "hue", 0),
            SelectiveRange = J.Num(sel, "range", 0.08),
            SelectiveSoftness = J.Num(sel, "softness", 0.5),
            AnamorphicOn = J.Bool(ana, "isOn"),
            AnamorphicStreak = J.Num(ana, "streak", 0.5),
            AnamorphicThreshold = J.Num(ana, "threshold", 0.8),
            AnamorphicAmber = J.Bool(ana, "isAmber"),
            AnamorphicCrop239 = J.Bool(ana, "crop239"),
            AspectOn = J.Bool(asp, "isOn"),
            AspectRatio = J.Enum(asp, "ratio", AspectRatioKind.Cinema239),
            TiltShiftOn = J.Bool(tilt, "isOn"),
            TiltFocus = J.Num(tilt, "focus", 0.5),
            TiltBand = J.Num(tilt, "band", 0.25),
            TiltBlur = J.Num(tilt, "blur", 0.5),
            TiltPop = J.Num(tilt, "pop", 0.3),
            LensOn = J.Bool(lens, "isOn"),
            LensFringe = J.Num(lens, "fringe", 0.3),
            LensEdgeSoftness = J.Num(lens, "edgeSoftness", 0.3),
            LensDistortion = J.Num(lens, "distortion", 0),
            SplitOn = J.Bool(split, "isOn"),
            SplitShadowHue = J.Num(split, "shadowHue", 0.55),
            SplitHighlightHue = J.Num(split, "highlightHue", 0.08),
            SplitBalance = J.Num(split, "balance", 0.5),
            SplitAmount = J.Num(split, "amount", 0.5),
            DofOn = J.Bool(dof, "isOn"),
            DofBlur = J.Num(dof, "blur", 0.5),
            DofFalloff = J.Num(dof, "falloff", 0.5),
            DofBloom = J.Num(dof, "bloom", 0.4),
            DofOval = J.Bool(dof, "isOval"),
            LeaksOn = J.Bool(leaks, "isOn"),
            LeakStyle = J.Enum(leaks, "style", LightLeakStyle.WarmLeak),
            LeakIntensity = J.Num(leaks, "intensity", 0.6),
            LeakX = J.Num(leaks, "positionX", 0.78),
            LeakY = J.Num(leaks, "positionY", 0.72),
            LeakSpeed = J.Num(leaks, "speed", 0.5),
            CrashZoom = J.Num(crash, "zoom", 1.8),
            CrashBlur = J.Num(crash, "blur", 0.6),
            ShutterOn = J.Bool(shut, "isOn"),
            ShutterAngle = Math.Clamp(J.Num(shut, "angle", 180), 45, 360),
            HeroFocusIndex = (int)Math.Clamp(J.Num(hero, "focusIndex", 4), 0, 8),
            HeroZoom = J.Num(hero, "zoom", 1.35),
            HeroVignette = J.Num(hero, "vignette", 0.5),
            HeroGlow = J.Num(hero, "glow", 0.5),
            DollyRushIn = J.Str(dolly, "direction", "rushIn") != "stretchAway",
            DollyStrength = Math.Clamp(J.Num(dolly, "strength", 1.6), 1.2, 3.0),
            DollySeconds = Math.Clamp(J.Num(dolly, "seconds", 4.0), 0.5, 30),
        };
    }
}
