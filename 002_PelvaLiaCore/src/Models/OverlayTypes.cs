/*
 * Holds the nested settings objects that an Overlay stores: margins, a text style, the countdown
 * and clock configuration, and network logo options. Each settings class starts with usable
 * defaults, and those with UnknownKeys keep unrecognised JSON properties for writing back. After
 * deserialization, CountdownSettings moves a set of legacy extension keys into its Units,
 * DigitStyle and LabelStyle fields, then drops those keys so they are not saved again.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using PelvaLia.Core.Compositing;

namespace PelvaLia.Core.Models;

public sealed class OverlayMargins
{
    public double Top { get; set; }
    public double Leading { get; set; }
    public double Bottom { get; set; }
    public double Trailing { get; set; }
}

public sealed class TextStyle
{
    public string FontName { get; set; } = "";
    public int Weight { get; set; } = 2;
    public double Size { get; set; } = 48;
    public string TextColorHex { get; set; } = "FFFFFF";
    public double TextOpacity { get; set; } = 1;
    public string HighlightHex { get; set; } = "";
    public string Alignment { get; set; } = "center";
    public double LineSpacing { get; set; } = 1;
    public bool AutoFit { get; set; } = true;

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; set; }

    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }
}

public sealed class CountdownSettings : IJsonOnDeserialized
{
    public string Mode { get; set; } = "toScheduledBroadcast";
    public int TimeOfDayHour { get; set; } = 10;
    public int TimeOfDayMinute { get; set; } = 30;
    /// <summary>
    /// Computed per instance: the top of the next UTC hour, so 14:25 UTC gives 15:00 UTC. The value
    /// read from JSON replaces it when present.
    /// </summary>
    public DateTime TargetDate { get; set; } = NextWholeHour();
    public double DurationSeconds { get; set; } = 300;
    public string ClockHourCycle { get; set; } = "system";
    public bool ClockShowsSeconds { get; set; } = true;
    public bool ClockShowsAMPM { get; set; } = true;
    public string ClockDateStyle { get; set; } = "none";
    public string ClockTimeZoneID { get; set; } = "";
    public string ShowPolicy { get; set; } = "startOver";
    public bool StartsWhenShown { get; set; } = true;
    public string PrefixText { get; set; } = "Starting in";
    public string LabelPosition { get; set; } = "above";
    public string ZeroMessage { get; set; } = "Starting now";
    public string ZeroBehavior { get; set; } = "hold";
    public string Units { get; set; } = "auto";
    public TextStyle DigitStyle { get; set; } = DefaultDigitStyle();
    public TextStyle LabelStyle { get; set; } = DefaultLabelStyle();
    public bool IsMonospacedDigits { get; set; } = true;
    public string OutlineHex { get; set; } = "#000000";
    public double OutlineWidth { get; set; } = 3;
    public string ShadowHex { get; set; } = "#000000";
    public double ShadowRadius { get; set; } = 8;
    public double ShadowDistance { get; set; } = 4;
    public string Style { get; set; } = "card";
    public string BackgroundHex { get; set; } = "#000000";
    public double BackgroundOpacity { get; set; } = 0.55;
    public double CornerRadius { get; set; } = 16;
    public string UrgentForegroundHex { get; set; } = "#FFD60A";
    public double UrgentThresholdSeconds { get; set; } = 60;
    public string OvertimeHex { get; set; } = "#FF453A";
    public bool TimerShowsTenths { get; set; }
    public double TimerStopAfterSeconds { get; set; }
    public double TimerWarnAfterSeconds { get; set; }
    public bool LabelUppercase { get; set; }
    public Guid? ZeroSceneID { get; set; }
    public double TenthsThresholdSeconds { get; set; }
    public double LetterSpacing { get; set; }
    public bool OutlineEnabled { get; set; }
    public bool ShadowEnabled { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; set; }

    /// <summary>
    /// Both factory methods return a new object on each call, so instances never share a TextStyle.
    /// </summary>
    public static TextStyle DefaultDigitStyle() =>
        new() { Size = 96, Weight = 5, AutoFit = false };

    public static TextStyle DefaultLabelStyle() =>
        new() { Size = 27, Weight = 4, TextColorHex = "D0D0D0", AutoFit = false };

    private static DateTime NextWholeHour()
    {
        var now = DateTime.UtcNow;
        return new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc).AddHours(1);
    }

    // Folds the legacy extension keys into the displayed fields, but ONLY when they
    // are present — a key-free instance keeps its DigitStyle/LabelStyle untouched.
    void IJsonOnDeserialized.OnDeserialized()
    {
        // Runs after System.Text.Json has filled the properties. With no leftover keys at all
        // there is nothing to fold.
        if (UnknownKeys is null) return;
        string[] extKeys = ["alwaysShowHours", "fontFamily", "fontSize", "isBold", "foregroundHex", "prefixForegroundHex"];
        // Leftover keys that are not legacy keys leave everything untouched.
        if (!extKeys.Any(UnknownKeys.ContainsKey)) return;

        // Changes Units only from "auto", so an explicit choice read from JSON is kept.
        if (UnknownKeys.TryGetValue("alwaysShowHours", out var a) && a.ValueKind == JsonValueKind.True && Units == "auto")
            Units = "hoursMinutesSeconds";

        // Built from the defaults, so any DigitStyle read from JSON is replaced whenever a legacy
        // key is present.
        var digits = DefaultDigitStyle();
        if (UnknownKeys.TryGetValue("fontFamily", out var fam) && fam.ValueKind == JsonValueKind.String) digits.FontName = fam.GetString()!;
        if (UnknownKeys.TryGetValue("fontSize", out var fs) && fs.ValueKind == JsonValueKind.Number) digits.Size = fs.GetDouble();
        // Only an explicit false gives weight 2. A missing key or a true value gives 5.
        digits.Weight = UnknownKeys.TryGetValue("isBold", out var b) && b.ValueKind == JsonValueKind.False ? 2 : 5;
        if (UnknownKeys.TryGetValue("foregroundHex", out var fg) && fg.ValueKind == JsonValueKind.String) digits.TextColorHex = fg.GetString()!;
        DigitStyle = digits;

        var label = DefaultLabelStyle();
        // The label is sized at 0.28 of the legacy digit size. fontSize 120 gives 33.6, and a
        // missing fontSize uses 96, which gives 26.88 rather than the 27 in DefaultLabelStyle.
        double fsize = UnknownKeys.TryGetValue("fontSize", out var fz) && fz.ValueKind == JsonValueKind.Number ? fz.GetDouble() : 96;
        label.Size = fsize * 0.28;
        if (UnknownKeys.TryGetValue("prefixForegroundHex", out var pfg) && pfg.ValueKind == JsonValueKind.String) label.TextColorHex = pfg.GetString()!;
        LabelStyle = label;

        // The folded keys are removed so they are not written out again. An emptied dictionary is
        // set to null, so no extension data is kept.
        foreach (var k in extKeys) UnknownKeys.Remove(k);
        if (UnknownKeys.Count == 0) UnknownKeys = null;
    }
}

public sealed class NetworkLogoSettings
{
    public string Media { get; set; } = "image";
    public string DuringCommercials { get; set; } = "hide";
    public bool EveryScene { get; set; } = true;
    public double Opacity { get; set; } = 1;

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; set; }
}
