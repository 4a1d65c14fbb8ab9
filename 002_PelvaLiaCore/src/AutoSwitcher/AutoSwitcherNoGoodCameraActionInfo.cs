/*
 * Extension helpers map each AutoSwitcherNoGoodCameraAction to a stored string, a display name and
 * a description, and Parse turns the stored string back into the enum. Raw and Parse round-trip
 * all four values, and both treat anything unmatched as ShowDefaultScreen.
 */
using PelvaLia.Core.Models;

namespace PelvaLia.Core.AutoSwitcher;

public static class AutoSwitcherNoGoodCameraActionInfo
{
    /// <summary>
    /// The discard arm covers ShowDefaultScreen and any undefined numeric value.
    /// </summary>
    public static string Raw(this AutoSwitcherNoGoodCameraAction a) => a switch
    {
        AutoSwitcherNoGoodCameraAction.FreezeLastCamera => "freezeLastCamera",
        AutoSwitcherNoGoodCameraAction.Black => "black",
        AutoSwitcherNoGoodCameraAction.FreezeWideShot => "freezeWideShot",
        _ => "showDefaultScreen",
    };

    /// <summary>
    /// Matching is exact and case-sensitive, so a display name such as "Black Screen" parses as
    /// ShowDefaultScreen.
    /// </summary>
    public static AutoSwitcherNoGoodCameraAction Parse(string raw) => raw switch
    {
        "freezeLastCamera" => AutoSwitcherNoGoodCameraAction.FreezeLastCamera,
        "black" => AutoSwitcherNoGoodCameraAction.Black,
        "freezeWideShot" => AutoSwitcherNoGoodCameraAction.FreezeWideShot,
        _ => AutoSwitcherNoGoodCameraAction.ShowDefaultScreen,
    };

    /// <summary>
    /// Here the discard arm is FreezeWideShot, so an undefined enum value shows the wide-shot text.
    /// </summary>
    public static string DisplayName(this AutoSwitcherNoGoodCameraAction a) => a switch
    {
        AutoSwitcherNoGoodCameraAction.ShowDefaultScreen => "Show Default Screen",
        AutoSwitcherNoGoodCameraAction.FreezeLastCamera => "Freeze Last Camera",
        AutoSwitcherNoGoodCameraAction.Black => "Black Screen",
        _ => "Freeze on Wide Shot",
    };

    public static string Description(this AutoSwitcherNoGoodCameraAction a) => a switch
    {
        AutoSwitcherNoGoodCameraAction.ShowDefaultScreen => "Display the Default Screen image or video when no camera is available.",
        AutoSwitcherNoGoodCameraAction.FreezeLastCamera => "Hold on the last camera until a new one becomes available.",
        AutoSwitcherNoGoodCameraAction.Black => "Output black when no camera is available.",
        _ => "Cut to a designated wide-shot camera and hold there until detection resumes.",
    };
}
