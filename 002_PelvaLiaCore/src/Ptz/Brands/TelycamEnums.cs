namespace PelvaLia.Core.Ptz.Brands;

/// <summary>
/// The values a Telycam's exposure and white-balance commands accept and answer with.
/// </summary>
public static class TelycamEnums {
    /// <summary>
    /// The white-balance readback answers to look for, in the order to prefer them.
    /// </summary>
    public static IReadOnlyList<string> ReadbackNames(this TelycamWhiteBalance m) => m switch {
        TelycamWhiteBalance.Auto => ["auto"],
        TelycamWhiteBalance.Indoor => ["indoor"],
        TelycamWhiteBalance.Outdoor => ["outdoor"],
        TelycamWhiteBalance.OnePush => ["onepush"],
        TelycamWhiteBalance.Atw => ["atw"],
        TelycamWhiteBalance.Manual => ["manual"],
        _ => ["temperature", "colortemp", "colortemperature"],
    };

    /// <summary>The command code for this exposure mode.</summary>
    public static byte Code(this TelycamExposure m) => m switch {
        TelycamExposure.FullAuto => 0,
        TelycamExposure.Manual => 3,
        TelycamExposure.ShutterPriority => 10,
        TelycamExposure.IrisPriority => 11,
        _ => 13,
    };

    /// <summary>The exposure readback answers to look for, in the order to prefer them.</summary>
    public static IReadOnlyList<string> ReadbackNames(this TelycamExposure m) => m switch {
        TelycamExposure.FullAuto => ["fullauto", "auto"],
        TelycamExposure.Manual => ["manual"],
        TelycamExposure.ShutterPriority => ["shutterpriority", "shutter"],
        TelycamExposure.IrisPriority => ["irispriority", "iris"],
        _ => ["bright"],
    };

    /// <summary>
    /// Every image setting gets 0..15; the setting passed in does not change the range.
    /// </summary>
    public static (int Low, int High) Range(this TelycamImageSetting s) => (0, 15);
}
