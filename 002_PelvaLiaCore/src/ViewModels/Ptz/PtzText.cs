using PelvaLia.Core.Localization;

namespace PelvaLia.Core.ViewModels.Ptz;

/// <summary>
/// The words the PTZ panel carries. The keys stay in the shared catalog, and
/// the ⌘ and ⌥ key names in the resolved text are swapped for Ctrl and Alt here.
/// </summary>
public static class PtzText
{
    /// <summary>
    /// The key is the catalog's own wording, so editing this text changes the key that is looked
    /// up. Lookup and formatting happen before the key-name swap, so ⌘ or ⌥ inside formatted
    /// arguments is replaced too.
    /// </summary>
    public static string Get(string macKey, params object[] args) => Platform(L10n.Get(macKey, args));

    /// <summary>
    /// Only these two symbols change: "hold ⌘" becomes "hold Ctrl", "⌥-drag" becomes "Alt-drag".
    /// All other text passes through unchanged.
    /// </summary>
    public static string Platform(string text) => text.Replace("\u2318", "Ctrl").Replace("\u2325", "Alt");

    // MARK: - The jog buttons' hover tips
    //
    // The words each button carries when the pointer rests on it.

    public static string PanLeftTip => Get("Pan camera left");
    public static string PanRightTip => Get("Pan camera right");
    public static string TiltUpTip => Get("Tilt camera up");
    public static string TiltDownTip => Get("Tilt camera down");
    public static string ZoomInTip => Get("Zoom in");
    public static string ZoomOutTip => Get("Zoom out");

    public static string StopTitle => Get("STOP");
    public static string StopTip => Get("Stop all pan, tilt and zoom movement, including a camera action that is running.");

    /// <summary>Run, edit or arm a saved camera action.</summary>
    public static string CameraActionsTitle => Get("Camera Actions…");

    public static string CameraActionsTip => Get("Run, arm or adjust one of this camera's saved movements — a slow push, a preset-to-preset traverse — instead of driving it by hand.");

    public static string SpeedTitle => Get("Speed");
    public static string SpeedTip => Get("Speed for every movement on this pad — arrows, zoom, crawl and the arrow keys — from barely noticeable to medium. A motorized camera cannot go slower than its own slowest step; a Virtual PTZ window can.");

    /// <summary>
    /// What the Motor / Digital switch on the pad does: virtual PTZ moves a
    /// crop of the picture instead of the head, silently, at any speed.
    /// </summary>
    public static string PadDrivesMotorTip => Get("Motor drives the camera's head. Digital pans, tilts and zooms a crop of its picture instead: silent, at any speed. Switching back to Motor eases the crop back to the whole picture.");

    public static string PadDrivesDisabledTip => Get("Digital needs a picture of 1080p or more, Auto-Frame off, and Virtual PTZ not switched off for this camera.");

    public static string CrawlTitle => Get("Continuous Crawl");

    public static string LockedTitle => Get("PTZ controls disabled while live");

    /// <summary>
    /// "(hold ⌘, cut away, or OVERRIDE)" — <em>Ctrl</em> on Windows.
    /// </summary>
    public static string LockedHint => Get("(hold \u2318, cut away, or OVERRIDE)");

    /// <summary>
    /// The ⌘ in the key reaches the user as Ctrl, through Get.
    /// </summary>
    public static string RestrictionBanner => Get("PTZ movements restricted — camera is on Program Output. Hold \u2318 to move it anyway.");

    // MARK: - The camera brands' panels
    //
    // The Settings… button under the pad of a camera whose brand is supported.
    // The dialog is the brand's own; these are the words around it.

    /// <summary>The button that opens a panel of live camera settings.</summary>
    public static string AdjustSettings => Get("Adjust Settings");

    /// <summary>
    /// Shares the Ctrl wording of the restriction banner through the same ⌘ swap. Keep the two
    /// phrased alike.
    /// </summary>
    public static string JoystickTip => Get("Drag to pan / tilt the camera. Taking hold of it stops a camera action that is running. Locked while this camera is live on Program Output \u2014 hold \u2318 to move it anyway.");
}
