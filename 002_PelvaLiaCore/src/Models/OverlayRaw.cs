/*
 * Lists the accepted values for each Overlay setting held as a plain string, one array per
 * setting. The strings are compared exactly, including case.
 */
namespace PelvaLia.Core.Models;

/// <summary>
/// String value sets for the overlay settings that are stored as plain strings.
/// </summary>
public static class OverlayRaw
{
    public static readonly string[] ScriptureLayoutStyles = ["rightHalf", "leftHalf", "rightTwoThirds", "leftTwoThirds", "fullscreen", "lowerThird", "custom"];
    public static readonly string[] ScriptureBackgroundStyles = ["transparent", "solidColor", "image", "video"];
    public static readonly string[] ScriptureTextAlignments = ["left", "centered"];
    public static readonly string[] ScriptureFontStyles = ["serif", "sansSerif"];
    public static readonly string[] ScriptureTransitionStyles = ["instant", "fade", "slideUp"];
    public static readonly string[] CreditsAfterActions = ["none", "fadeToBlack", "nextScene"];
    public static readonly string[] CreditsBackgroundTypes = ["color", "image", "video", "transparent"];
    public static readonly string[] LowerThirdFontStyles = ["regular", "bold", "italic", "boldItalic"];
    public static readonly string[] LowerThirdBackgroundStyles = ["solidColor", "image", "video"];
    /// <summary>
    /// The Overlay property defaults and the factory defaults are members of these lists, for
    /// example "none", "lowerThird", "right" and "clean" for dynamic media.
    /// </summary>
    public static readonly string[] DynamicMediaKinds = ["none", "text", "image", "video"];
    public static readonly string[] DynamicMediaPlacements = ["fullScreen", "sideScreen", "lowerThird"];
    public static readonly string[] DynamicMediaSides = ["left", "right"];
    public static readonly string[] DynamicMediaDesigns = ["cinematic", "clean", "glass", "accent", "poster"];
}
