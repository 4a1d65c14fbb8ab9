/*
 * Turns JalriLia controls into CGI request paths without a camera. The numeric setters other than
 * Iris clamp their input to a range and pass it to ImageValue, which writes the post_image_value
 * path. AutoTracking and OneShotFocus use param.cgi instead.
 */
namespace PelvaLia.Core.Ptz.Brands;

/// <summary>
/// The CGI querystrings the JalriLia view sends, collected as pure functions so they are testable without
/// a camera. Values are clamped to the range the camera accepts.
/// </summary>
public static class JalriLiaCgi
{
    public const string OneShotFocus = "/cgi-bin/param.cgi?set_focus&one_shot_focus";

    /// <summary>Clamp ranges; each value is 0..N.</summary>
    public static readonly (int Min, int Max) ImageRange = (0, 14);
    public static readonly (int Min, int Max) GainRange = (0, 7);
    public static readonly (int Min, int Max) ColorGainRange = (0, 255);
    /// <summary>
    /// Indexes 0..55 cover 2500..8000 K through Kelvin, at 100 K a step.
    /// </summary>
    public static readonly (int Min, int Max) ColorTemperatureRange = (0, 55);

    /// <summary>The Kelvin value a color-temp index stands for.</summary>
    public static int Kelvin(int colorTemperature) => 2500 + colorTemperature * 100;

    public static string ImageValue(string name, int value) => $"/cgi-bin/ptzctrl.cgi?post_image_value&{name}&{value}";

    public static string AutoTracking(bool on) => "/cgi-bin/param.cgi?set_overlay&autotracking&" + (on ? "on" : "off");

    /// <summary>
    /// On sends 2 and off sends 3; FocusMode uses the same 2/3 pair for auto and manual.
    /// </summary>
    public static string Tally(bool on) => ImageValue("tallymode", on ? 2 : 3);

    public static string Brightness(int v) => ImageValue("luminance", Clamp(v, ImageRange));
    public static string Contrast(int v) => ImageValue("contrast", Clamp(v, ImageRange));
    public static string Saturation(int v) => ImageValue("saturation", Clamp(v, ImageRange));
    public static string Hue(int v) => ImageValue("hue", Clamp(v, ImageRange));
    /// <summary>
    /// The range follows the model: 15 becomes 11 on Move4K or Link4K but stays 15 on MoveSE.
    /// </summary>
    public static string Sharpness(int v, JalriLiaModel model) => ImageValue("sharpness", Clamp(v, model.SharpnessRange()));

    public static string ExposureMode(JalriLiaExposureMode mode) => ImageValue("aemode", (int)mode);
    /// <summary>
    /// 1..17 matches the 17 entries of either ShutterChoices table, and 0 becomes 1.
    /// </summary>
    public static string Shutter(int v) => ImageValue("shutter", Clamp(v, (1, 17)));
    /// <summary>
    /// Iris is sent unclamped; the IrisChoices values start at 6 on MoveSE and at 1 on the other
    /// models, with 0 for Close.
    /// </summary>
    public static string Iris(int v) => ImageValue("iris", v);
    public static string Gain(int v) => ImageValue("gain", Clamp(v, GainRange));

    public static string WhiteBalanceMode(JalriLiaWhiteBalanceMode mode) => ImageValue("wbmode", (int)mode);
    /// <summary>
    /// This path is built once, when the type initialises, with the value fixed at 0.
    /// </summary>
    public static readonly string OnePushWhiteBalance = ImageValue("onepush", 0);
    public static string RedGain(int v) => ImageValue("rgain", Clamp(v, ColorGainRange));
    public static string BlueGain(int v) => ImageValue("bgain", Clamp(v, ColorGainRange));
    public static string ColorTemperature(int v) => ImageValue("colortemp", Clamp(v, ColorTemperatureRange));

    public static string FocusMode(bool auto) => ImageValue("focusmode", auto ? 2 : 3);

    /// <summary>
    /// Against ImageRange, Brightness(20) gives 14 and Brightness(-3) gives 0.
    /// </summary>
    private static int Clamp(int v, (int Min, int Max) r) => Math.Min(Math.Max(v, r.Min), r.Max);
}
