using System.Text.Json;

using PelvaLia.Core.Compositing.Effects;

namespace PelvaLia.Core.Compositing;

/// <summary>The viewfinder monitoring aids, resolved from the document's `monitor` object — the
/// renderer's mirror of the Apple app's `MonitorAids`. Defaults match the document defaults.</summary>
public sealed record MonitorAidsSpec
{
    /// <summary>
    /// Off by default, so the defaults draw nothing even though both safe guides default to true.
    /// </summary>
    public bool IsOn { get; init; }
    public bool ActionSafe { get; init; } = true;
    public bool TitleSafe { get; init; } = true;
    public bool CenterCross { get; init; }
    public bool Frame239 { get; init; }
    public bool Frame185 { get; init; }
    public bool Frame43 { get; init; }
    public bool Zebras { get; init; }
    public double ZebraThreshold { get; init; } = 95;
    public bool FalseColor { get; init; }
    public bool FocusPeaking { get; init; }

    /// <summary>True when the composite has anything to draw.</summary>
    public bool IsShowing => IsOn && (ActionSafe || TitleSafe || CenterCross || Frame239 || Frame185 || Frame43
        || Zebras || FalseColor || FocusPeaking);

    /// <summary>Reads the `monitor` object — absent or malformed fields take the defaults.</summary>
    public static MonitorAidsSpec Parse(JsonElement? monitor) => new()
    {
        IsOn = J.Bool(monitor, "isOn", false),
        ActionSafe = J.Bool(monitor, "actionSafe", true),
        TitleSafe = J.Bool(monitor, "titleSafe", true),
        CenterCross = J.Bool(monitor, "centerCross", false),
        Frame239 = J.Bool(monitor, "frame239", false),
        Frame185 = J.Bool(monitor, "frame185", false),
        Frame43 = J.Bool(monitor, "frame43", false),
        Zebras = J.Bool(monitor, "zebras", false),
        ZebraThreshold = Math.Clamp(J.Num(monitor, "zebraThreshold", 95.0), 50.0, 100.0),
        FalseColor = J.Bool(monitor, "falseColor", false),
        FocusPeaking = J.Bool(monitor, "focusPeaking", false)
    };
}
