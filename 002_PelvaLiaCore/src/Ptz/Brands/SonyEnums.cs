/*
 * Maps each Sony setting enum to the lowercase string written into its CGI requests. Every switch
 * ends in a discard arm, so any member it does not name falls to the last string.
 */
namespace PelvaLia.Core.Ptz.Brands;

/// <summary>
/// The values Sony's CGI groups accept, as the strings the camera's own protocol uses.
/// </summary>
public static class SonyEnums {
    /// <summary>
    /// Any mode other than Auto, Shutter or Iris is sent as manual.
    /// </summary>
    public static string RawValue(this SonyExposureMode m) => m switch {
        SonyExposureMode.Auto => "auto",
        SonyExposureMode.Shutter => "shutter",
        SonyExposureMode.Iris => "iris",
        _ => "manual",
    };

    public static string RawValue(this SonyWhiteBalanceMode m) => m switch {
        SonyWhiteBalanceMode.Auto => "auto",
        SonyWhiteBalanceMode.Atw => "atw",
        SonyWhiteBalanceMode.Indoor => "indoor",
        SonyWhiteBalanceMode.Outdoor => "outdoor",
        SonyWhiteBalanceMode.OnePushWb => "onepushwb",
        SonyWhiteBalanceMode.SodiumLamp => "sodiumlamp",
        _ => "manual",
    };

    /// <summary>
    /// Any value other than Off or Hz50 gives 60hz.
    /// </summary>
    public static string RawValue(this SonyFlickerReduction f) => f switch {
        SonyFlickerReduction.Off => "off",
        SonyFlickerReduction.Hz50 => "50hz",
        _ => "60hz",
    };

    /// <summary>
    /// Only Auto maps to auto; every other focus mode gives manual, as SonyTriggerType does below.
    /// </summary>
    public static string RawValue(this SonyFocusMode f) => f == SonyFocusMode.Auto ? "auto" : "manual";
    public static string RawValue(this SonyTallyLevel t) => t switch {
        SonyTallyLevel.Off => "off",
        SonyTallyLevel.Low => "low",
        _ => "high",
    };

    /// <summary>
    /// Off, Low and Middle map directly, and every other value gives high.
    /// </summary>
    public static string RawValue(this SonyLeadRoom l) => l switch {
        SonyLeadRoom.Off => "off",
        SonyLeadRoom.Low => "low",
        SonyLeadRoom.Middle => "middle",
        _ => "high",
    };

    public static string RawValue(this SonyTriggerType t) => t == SonyTriggerType.Auto ? "auto" : "manual";
}
