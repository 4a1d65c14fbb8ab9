using System.Text.Json;
using PelvaLia.Core.Models;
using PelvaLia.Core.Sports;

namespace PelvaLia.Core.Compositing.Effects;

// Everything an agent (or the inspector) asks for this segment. Immutable; Parse() tolerates any
// on-disk shape so a stale cache can never crash the export — it degrades to "no effects".
public sealed record CreatorEffectsSpec
{
    public CreatorBackgroundMode Background { get; init; } = CreatorBackgroundMode.Off;
    public double BokehStrength { get; init; } = 0.5;          // 0...1 — 0 = barely-softened, 1 = full cinema blur
    public double ColorPopSaturation { get; init; } = 0.0;     // 0...1 — 0 = greyscale, 1 = unchanged

    public string BackgroundColorHex { get; init; } = "#1E1E2E";
    public string GradientTopHex { get; init; } = "#6A3DE8";
    public string GradientBottomHex { get; init; } = "#12122A";
    public string? BackgroundImagePath { get; init; }
    public double EdgeSoftness { get; init; } = 0.35;          // 0...1 — how much of the mask edge halo feathers in

    public bool BehindTextOn { get; init; }
    public string BehindText { get; init; } = "";
    public double BehindTextPosition { get; init; } = 0.35;    // 0...1 of frame height; the text renders BEHIND the subject
    public TextStyle BehindTextStyle { get; init; } = new() { Weight = 6, Size = Math.Round(0.22 * 1080), TextColorHex = "FFFFFF" };

    public IReadOnlyDictionary<CreatorLook, double> Looks { get; init; } = new Dictionary<CreatorLook, double>();

    public string GlowColorHex { get; init; } = "#FFB23F";
    public string NeonColorHex { get; init; } = "#3FE0FF";
    public string DuotoneShadowHex { get; init; } = "#1B1464";
    public string DuotoneHighlightHex { get; init; } = "#FF6F91";
    public string SpinColorAHex { get; init; } = "#FF3CAC";
    public string SpinColorBHex { get; init; } = "#2B86C5";
    public double LookCycleSeconds { get; init; } = 8.0;

    public bool ShowsBehindText => BehindTextOn && !string.IsNullOrWhiteSpace(BehindText);

    /// <summary>
    /// Presence alone turns a look on. A look stored as 0 still counts as on and makes IsActive
    /// true.
    /// </summary>
    public bool IsOn(CreatorLook l) => Looks.ContainsKey(l);

    public double Amount(CreatorLook l)
    {
        // A look that is present uses its stored value; an absent one falls back to the look's
        // default. Either way the result is clamped to the look's range, so a stored 1.4 with a
        // range of 0...1 returns 1.
        var raw = Looks.TryGetValue(l, out var v) ? v : CreatorLookInfo.DefaultAmount(l);
        var (lo, hi) = CreatorLookInfo.AmountRange(l);
        return Math.Min(hi, Math.Max(lo, raw));
    }

    /// <summary>
    /// Follows enum declaration order, not the order the looks appeared in the JSON.
    /// </summary>
    public IEnumerable<CreatorLook> ActiveLooks => Enum.GetValues<CreatorLook>().Where(IsOn);

    // Nothing on means the segment behaves exactly like before this existed.
    public bool IsActive => Background != CreatorBackgroundMode.Off || ShowsBehindText || Looks.Count > 0;

    // Clips can share one source list, so the pipeline only runs the heavy "which pixels are me" matte when a
    // clip actually uses segmentation.
    public bool NeedsMatte => Background != CreatorBackgroundMode.Off || ShowsBehindText || ActiveLooks.Any(l => CreatorLookInfo.UsesMatte(l));

    private static TextStyle ParseBehindStyle(JsonElement? e)
    {
        // A full behindTextStyle wins; older agent output gave only a size + color — derive the
        // style from those rather than losing them.
        if (J.Obj(e, "behindTextStyle") is { } style)
            return TolerantJson.Read<TextStyle>(style);
        // The size is a fraction of a 1080-pixel height, floored at 0.03. The default 0.22 gives
        // 237.6, which rounds to 238, and the floor gives 32.
        var size = Math.Max(0.03, J.Num(e, "behindTextSize", 0.22)) * 1080;
        var color = (J.Str(e, "behindTextColorHex", "#FFFFFF") ?? "#FFFFFF").Replace("#", "");
        return new TextStyle { Weight = 6, Size = Math.Round(size), TextColorHex = color };
    }

    public static CreatorEffectsSpec Parse(JsonElement? e)
    {
        var looks = new Dictionary<CreatorLook, double>();
        if (e is { ValueKind: JsonValueKind.Object } root && root.TryGetProperty("looks", out var lk)
            && lk.ValueKind == JsonValueKind.Object)
        {
            foreach (var p in lk.EnumerateObject())
            {
                if (p.Value.ValueKind != JsonValueKind.Number) continue;
                // Non-numeric values and unrecognised names are skipped. Names match
                // case-insensitively, and numeric strings also parse. If a key repeats, the last
                // one wins.
                if (Enum.TryParse<CreatorLook>(p.Name, ignoreCase: true, out var look)) looks[look] = p.Value.GetDouble();
            }
        }
        // These fallbacks repeat the property initialisers, so keep the two in sync.
        return new CreatorEffectsSpec
        {
            Background = J.Enum(e, "background", CreatorBackgroundMode.Off),
            BokehStrength = J.Num(e, "bokehStrength", 0.5),
            ColorPopSaturation = J.Num(e, "colorPopBackgroundSaturation", 0),
            BackgroundColorHex = J.Str(e, "backgroundColorHex", "#1E1E2E")!,
            GradientTopHex = J.Str(e, "gradientTopHex", "#6A3DE8")!,
            GradientBottomHex = J.Str(e, "gradientBottomHex", "#12122A")!,
            BackgroundImagePath = J.Str(e, "backgroundImagePath"),
            EdgeSoftness = J.Num(e, "edgeSoftness", 0.35),
            BehindTextOn = J.Bool(e, "behindTextOn"),
            BehindText = J.Str(e, "behindText", "")!,
            BehindTextPosition = J.Num(e, "behindTextPosition", 0.35),
            BehindTextStyle = ParseBehindStyle(e),
            Looks = looks,
            GlowColorHex = J.Str(e, "glowColorHex", "#FFB23F")!,
            NeonColorHex = J.Str(e, "neonColorHex", "#3FE0FF")!,
            DuotoneShadowHex = J.Str(e, "duotoneShadowHex", "#1B1464")!,
            DuotoneHighlightHex = J.Str(e, "duotoneHighlightHex", "#FF6F91")!,
            SpinColorAHex = J.Str(e, "spinColorAHex", "#FF3CAC")!,
            SpinColorBHex = J.Str(e, "spinColorBHex", "#2B86C5")!,
            LookCycleSeconds = J.Num(e, "lookCycleSeconds", 8.0),
        };
    }
}
