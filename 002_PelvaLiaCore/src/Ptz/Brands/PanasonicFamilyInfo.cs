namespace PelvaLia.Core.Ptz.Brands;

/// <summary>
/// What each family supports and which options it draws. Every family
/// shares one command set, but the ranges differ.
/// These are pure lookups with no network or state of their own, so every
/// backend reaches them directly.
/// </summary>
public static class PanasonicFamilyInfo
{
    /// <summary>Whether this family reports the green tally.</summary>
    public static bool HasGreenTally(this PanasonicFamily f)
        => f is not (PanasonicFamily.He40 or PanasonicFamily.He130 or PanasonicFamily.Generic);

    /// <summary>Scene recall exists only on these families.</summary>
    public static bool HasScenes(this PanasonicFamily f)
        => f is PanasonicFamily.Ue100 or PanasonicFamily.Ue150 or PanasonicFamily.Ue160;

    /// <summary>Whether the head needs its preset speed unit set before a preset speed is sent.</summary>
    public static bool HasPresetSpeedUnit(this PanasonicFamily f)
        => f is PanasonicFamily.Ue50 or PanasonicFamily.Ue100 or PanasonicFamily.Ue150 or PanasonicFamily.Ue160;

    /// <summary>
    /// Whether this family reads head and lens positions with one PTV query.
    /// </summary>
    public static bool ReadsPositionsWithPtv(this PanasonicFamily f) => f.HasPresetSpeedUnit();

    /// <summary>
    /// Every known family has gain, so only Generic gets no gain query and an empty GainOptions
    /// list. On the HE40, 0 to 48 dB in 3 dB steps gives Auto plus 17 steps, codes 8 through 56.
    /// </summary>
    public static bool HasGain(this PanasonicFamily f) => f != PanasonicFamily.Generic;

    /// <summary>
    /// Shutter follows the same rule as gain. Which shutter control applies still depends on
    /// ShutterSteps (HE40, HE130) or HasShutterMode (UE50, UE100, UE150, UE160).
    /// </summary>
    public static bool HasShutter(this PanasonicFamily f) => f != PanasonicFamily.Generic;

    /// <summary>The shutter steps a family draws, on the HE40 and HE130 heads.</summary>
    public static IReadOnlyList<PanasonicOption>? ShutterSteps(this PanasonicFamily f) => f switch
    {
        PanasonicFamily.He40 => PanasonicCamera.ShutterHe40,
        PanasonicFamily.He130 => PanasonicCamera.ShutterHe130,
        _ => null,
    };

    /// <summary>Shutter mode on the same families as the preset speed unit.</summary>
    public static bool HasShutterMode(this PanasonicFamily f) => f.HasPresetSpeedUnit();

    /// <summary>Colour temperature on every known family but the HE130.</summary>
    public static bool HasColorTemperature(this PanasonicFamily f)
        => f is not PanasonicFamily.He130 && f != PanasonicFamily.Generic;

    /// <summary>The auto gain and the dB steps each family's sensor offers.</summary>
    public static IReadOnlyList<PanasonicOption> GainOptions(this PanasonicFamily f) => f switch
    {
        PanasonicFamily.He40 => PanasonicCamera.BuildGainOptions(0, 48, 3),     // 0 to 48 dB
        PanasonicFamily.He130 => PanasonicCamera.BuildGainOptions(0, 36, 1),    // 0 to 36 dB
        PanasonicFamily.Ue50 or PanasonicFamily.Ue100 => PanasonicCamera.BuildGainOptions(0, 42, 1),
        PanasonicFamily.Ue150 => PanasonicCamera.BuildGainOptions(-3, 42, 1),
        PanasonicFamily.Ue160 => PanasonicCamera.BuildGainOptions(-6, 12, 1),   // -6 to 12 dB
        _ => [],
    };
}
