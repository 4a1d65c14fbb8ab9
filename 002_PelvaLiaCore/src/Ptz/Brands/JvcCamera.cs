/*
 * Describes JVC camera commands as records made of a command name and optional string parameters;
 * sending them is left to other code. Exposure, iris, gain, shutter, white balance and focus all
 * use one SetWebButtonEvent command, told apart by Kind and Button. Several of these give only a
 * direction, with no target value. Recording, streaming, tally and tracking have their own command
 * names. Enum values become protocol strings through RawValue extensions, each with a catch-all
 * last arm.
 */
using System.Text.Json.Nodes;

namespace PelvaLia.Core.Ptz.Brands;

/// <summary>
/// Params stays null for parameterless queries such as GetSystemInfo. Record equality compares the
/// dictionary by reference, so two separately built identical commands are not equal.
/// </summary>
public sealed record JvcCommand(string Name, IReadOnlyDictionary<string, string>? Params = null)
{
    /// <summary>
    /// Builds a fresh dictionary on every call.
    /// </summary>
    private static JvcCommand Button(string kind, string button) =>
        new("SetWebButtonEvent", new Dictionary<string, string> { ["Kind"] = kind, ["Button"] = button });

    public static JvcCommand Exposure(JvcExposureMode mode) => Button("Exposure", mode.RawValue());
    public static JvcCommand Iris(bool open) => Button("Iris", open ? "Open1" : "Close1");
    public static JvcCommand Gain(bool up) => Button("Gain", up ? "Up1" : "Down1");
    public static JvcCommand Shutter(bool slower) => Button("Shutter", slower ? "Slower" : "Faster");
    public static JvcCommand WhiteBalance(JvcWhiteBalanceMode mode) => Button("Whb", mode.RawValue());
    /// <summary>
    /// A single shared instance, unlike the factory methods, which build a new record per call.
    /// </summary>
    public static readonly JvcCommand WhiteBalanceTrigger = Button("Whb", "Adjust");
    public static JvcCommand Focus(bool auto) => Button("Focus", auto ? "Auto" : "Manual");
    public static readonly JvcCommand FocusPushAuto = Button("Focus", "PushAuto");

    public static JvcCommand Recording(bool on) =>
        new("SetCamCtrl", new Dictionary<string, string> { ["CamCtrl"] = on ? "Rec" : "Stop" });
    public static JvcCommand Streaming(bool on) =>
        new("SetStreamingCtrl", new Dictionary<string, string> { ["Streaming"] = on ? "On" : "Off" });
    public static JvcCommand StudioTally(JvcTally state) =>
        new("SetStudioTally", new Dictionary<string, string> { ["Indication"] = state.RawValue() });
    public static JvcCommand Tracking(bool on) =>
        new("SetTracking", new Dictionary<string, string> { ["Tracking"] = on ? "On" : "Off" });
    public static JvcCommand TrackingModeCommand(JvcTrackingMode mode) =>
        new("SetTrackingMode", new Dictionary<string, string> { ["TrackingMode"] = mode.RawValue() });

    public static readonly JvcCommand SystemInfo = new("GetSystemInfo");
    public static readonly JvcCommand CamStatus = new("GetCamStatus");
}

public static class JvcEnums
{
    /// <summary>
    /// Any unlisted value, including an out-of-range cast, maps to "ShutterPriority".
    /// </summary>
    public static string RawValue(this JvcExposureMode m) => m switch
    { JvcExposureMode.Auto => "Auto", JvcExposureMode.Manual => "Manual",
        JvcExposureMode.IrisPriority => "IrisPriority", _ => "ShutterPriority" };

    /// <summary>
    /// Unlisted values fall through to "Manual".
    /// </summary>
    public static string RawValue(this JvcWhiteBalanceMode m) => m switch
    { JvcWhiteBalanceMode.Auto => "Auto", JvcWhiteBalanceMode.Indoor => "Indoor",
        JvcWhiteBalanceMode.Outdoor => "Outdoor", JvcWhiteBalanceMode.OnePush => "OnePush",
        _ => "Manual" };

    /// <summary>
    /// Anything other than Off or Program becomes "Preview".
    /// </summary>
    public static string RawValue(this JvcTally t) => t switch
    { JvcTally.Off => "Off", JvcTally.Program => "Program", _ => "Preview" };

    /// <summary>
    /// Unlisted values fall through to "FineAdjustment".
    /// </summary>
    public static string RawValue(this JvcTrackingMode m) => m switch
    { JvcTrackingMode.Standard => "Standard", JvcTrackingMode.Stage => "Stage",
        JvcTrackingMode.Area => "Area", JvcTrackingMode.WideArea => "WideArea",
        _ => "FineAdjustment" };
}

public sealed record JvcResponse(string Requested, string Result, JsonObject? Data)
{
    /// <summary>
    /// Uses an exact, case-sensitive comparison, so "success" or a padded result counts as failure.
    /// </summary>
    public bool IsSuccess => Result == "Success";
}

/// <summary>
/// Both fields default to null when a reading has no status or value.
/// </summary>
public sealed record JvcReading(string? Status = null, string? Value = null);
