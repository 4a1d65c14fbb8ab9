/*
 * Maps each exposure mode to the shutter, iris and gain settings that apply in it; Manual uses all
 * three.
 */
namespace PelvaLia.Core.Ptz.Brands;

/// <summary>Which exposure settings apply in each JalriLia exposure mode.</summary>
public static class JalriLiaExposureModeInfo
{
    public static bool UsesShutter(this JalriLiaExposureMode m) =>
        m == JalriLiaExposureMode.Manual || m == JalriLiaExposureMode.ShutterPriority;

    public static bool UsesIris(this JalriLiaExposureMode m) =>
        m == JalriLiaExposureMode.Manual || m == JalriLiaExposureMode.IrisPriority;

    /// <summary>
    /// Gain follows the same modes as shutter and is not used in iris priority.
    /// </summary>
    public static bool UsesGain(this JalriLiaExposureMode m) =>
        m == JalriLiaExposureMode.Manual || m == JalriLiaExposureMode.ShutterPriority;
}
