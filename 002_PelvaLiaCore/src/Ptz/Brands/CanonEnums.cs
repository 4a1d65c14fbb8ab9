/*
 * Maps Canon enum values to the strings the camera sends and accepts, and rebuilds the exposure
 * mode from two reported settings.
 */
namespace PelvaLia.Core.Ptz.Brands;

/// <summary>The Canon camera's wire values for its enums.</summary>
public static class CanonEnums
{
    /// <summary>
    /// The discard arm returns "kelvin" for Kelvin and for any value not listed above.
    /// </summary>
    public static string RawValue(this CanonWhiteBalance wb) => wb switch
    {
        CanonWhiteBalance.Auto => "auto",
        CanonWhiteBalance.Manual => "manual",
        CanonWhiteBalance.WbA => "wb_a",
        CanonWhiteBalance.WbB => "wb_b",
        CanonWhiteBalance.Daylight => "daylight",
        CanonWhiteBalance.Tungsten => "tungsten",
        _ => "kelvin",
    };

    /// <summary>
    /// Any value other than Program is written as "preview".
    /// </summary>
    public static string RawValue(this CanonTally tally) => tally switch
    {
        CanonTally.Program => "program",
        _ => "preview",
    };

    /// <summary>
    /// Derive the exposure mode from the two things the camera reports: the master switch
    /// (<c>fullauto</c> or not) and which parameter it lets you steer.
    /// </summary>
    public static CanonExposure? ExposureFrom(string? shooting, string? exp)
    {
        // Full auto overrides whatever the exp setting says.
        if (shooting == "fullauto") return CanonExposure.FullAuto;
        // A null or unrecognised exp gives null, meaning the mode is unknown.
        return exp switch
        {
            "auto" => CanonExposure.Program,
            "tv" => CanonExposure.Tv,
            "av" => CanonExposure.Av,
            "manual" => CanonExposure.Manual,
            _ => null,
        };
    }
}
