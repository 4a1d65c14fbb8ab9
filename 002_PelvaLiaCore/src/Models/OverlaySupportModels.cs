using System;
using System.Text.Json.Serialization;
using PelvaLia.Core.Compositing;
using System.Text.Json;
using PelvaLia.Core.Json;
using System.Collections.Generic;

namespace PelvaLia.Core.Models;

/// <summary>
/// Ported wholesale from SCORE's PropertiesProtocol.swift (line refs
/// throughout), including enum raw-value names as Swift's JSONEncoder
/// wrote them on the wire.
/// </summary>
public enum SwitcherTiming
{
    /// <summary>
    /// These values are slider positions and also indexes into SwitcherTimingInfo's SecondsTable,
    /// so renumbering breaks both.
    /// </summary>
    [SwiftRaw("Manual")] Manual = 0,
    [SwiftRaw("3")] Sec3 = 1, [SwiftRaw("5")] Sec5 = 2, [SwiftRaw("7")] Sec7 = 3, [SwiftRaw("10")] Sec10 = 4,
    [SwiftRaw("15")] Sec15 = 5, [SwiftRaw("20")] Sec20 = 6, [SwiftRaw("30")] Sec30 = 7, [SwiftRaw("45")] Sec45 = 8, [SwiftRaw("60")] Sec60 = 9,
}

/// <summary>
/// SCORE Programme Target — decoder is `?? .landscape` so anything
/// unrecognized loads as Landscape rather than throwing
/// (PropertiesProtocol.swift:118,135).
/// </summary>
[JsonConverter(typeof(ProgrammeTargetConverter))]
public enum ProgrammeTarget { Landscape, Portrait }

public static class ProgrammeTargetInfo
{
    /// <summary>
    /// Portrait swaps the axes: 1080×1920 against landscape's 1920×1080.
    /// </summary>
    public static SizeD CanvasSize(this ProgrammeTarget t) =>
        t == ProgrammeTarget.Portrait ? new SizeD(1080, 1920) : new SizeD(1920, 1080);
    public static bool IsVertical(this ProgrammeTarget t) => t == ProgrammeTarget.Portrait;
    /// <summary>Sidebar badge strings, exact SCORE constants
    /// (PropertiesProtocol.swift:149,151).</summary>
    public static string Badge(this ProgrammeTarget t) => t == ProgrammeTarget.Portrait ? "9:16" : "16:9";
    public static string DisplayName(this ProgrammeTarget t) => t == ProgrammeTarget.Portrait ? "Portrait" : "Landscape";
}

public static class SwitcherTimingInfo
{
    /// <summary>
    /// Indexed by the SwitcherTiming value, so the order must match the enum. Entry 0 is never read
    /// because Manual yields null.
    /// </summary>
    private static readonly int[] SecondsTable = [0, 3, 5, 7, 10, 15, 20, 30, 45, 60];

    public static double? Seconds(this SwitcherTiming t) =>
        t == SwitcherTiming.Manual ? null : SecondsTable[(int)t];

    public static int SliderPosition(this SwitcherTiming t) => (int)t;

    /// <summary>The raw value it is stored under: "Manual", or the seconds ("5").</summary>
    public static string Raw(this SwitcherTiming t) => SwiftEnumRaw.Raw(t);

    public static SwitcherTiming FromSliderPosition(double position)
    {
        // Example: 2.5 rounds to 3, which is Sec7. Any result outside 0–8, including negatives and
        // 9, becomes Sec60.
        var i = (int)Math.Round(position, MidpointRounding.AwayFromZero);
        return i is < 0 or > 8 ? SwitcherTiming.Sec60 : (SwitcherTiming)i;
    }

    /// <summary>"Manual" or e.g. "5s" — exact SCORE displayLabel output
    /// (PropertiesProtocol.swift:192).</summary>
    public static string Label(this SwitcherTiming t) =>
        t == SwitcherTiming.Manual ? "Manual" : t.Raw() + "s";
}

public sealed class ScenePTZAssignment
{
    public Guid SourceId { get; set; }
    public bool UseCinematic { get; set; }
    public Guid? PresetId { get; set; }
    public Guid? StageZoneId { get; set; }
    public string? MovementId { get; set; }
    public ScenePTZTrigger? Trigger { get; set; }

    /// <summary>
    /// An explicit Trigger wins. Without one, UseCinematic picks Cinematic or Preset. Not
    /// serialized.
    /// </summary>
    [JsonIgnore]
    public ScenePTZTrigger ResolvedTrigger => Trigger ?? (UseCinematic ? ScenePTZTrigger.Cinematic : ScenePTZTrigger.Preset);
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; set; }
}

public sealed class SceneAudioOverride
{
    public HashSet<Guid> MutedSourceIds { get; set; } = new();
    [JsonIgnore]
    public bool IsEffective => MutedSourceIds.Count > 0;
}
