/*
 * Stateless extension methods on CreatorLook that classify a look, give its allowed amount range
 * and default amount, and produce its string key. They can be called in any order.
 */
namespace PelvaLia.Core.Compositing.Effects;

public static class CreatorLookInfo
{
    /// <summary>
    /// This depends on the numeric order of CreatorLook values. It is true at or below
    /// PixelateRoom, or from SpotlightRoom through KaleidoscopeRoom, so reordering the enum changes
    /// the result.
    /// </summary>
    public static bool UsesMatte(this CreatorLook l) =>
        (int)l <= (int)CreatorLook.PixelateRoom || (int)l is >= (int)CreatorLook.SpotlightRoom and <= (int)CreatorLook.KaleidoscopeRoom;

    public static bool IsAnimated(this CreatorLook l) =>
        l is CreatorLook.RainbowOutline or CreatorLook.ColorSpinRoom or CreatorLook.KaleidoscopeRoom or CreatorLook.RetroTV;

    /// <summary>
    /// Warmth is the only look that allows negative amounts.
    /// </summary>
    public static (double Min, double Max) AmountRange(this CreatorLook l) =>
        l == CreatorLook.Warmth ? (-1, 1) : (0, 1);

    /// <summary>
    /// Any look not listed, including future ones, defaults to 0.5.
    /// </summary>
    public static double DefaultAmount(this CreatorLook l) => l switch
    {
        CreatorLook.BackgroundDim => 0.6,
        CreatorLook.Warmth => 0.4,
        CreatorLook.Comic => 1,
        CreatorLook.SpotlightRoom => 0.7,
        CreatorLook.ColorSpinRoom or CreatorLook.KaleidoscopeRoom or CreatorLook.Halftone or CreatorLook.Sketch
            or CreatorLook.Thermal or CreatorLook.NightVision => 1,
        _ => 0.5,
    };

    public static string RawValue(this CreatorLook l)
    {
        var s = l.ToString();
        // This lowercases the first character of the enum name, so BackgroundDim becomes
        // "backgroundDim".
        return s == nameof(CreatorLook.RetroTV) ? "retroTV" : char.ToLowerInvariant(s[0]) + s[1..];
    }
}
