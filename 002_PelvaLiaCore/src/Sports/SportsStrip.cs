using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;

namespace PelvaLia.Core.Sports;

using Compositing;
using PelvaLia.Core.Localization;

/// <summary>A zoomed camera tile. <see cref="CameraID"/> null = nothing assigned, empty.</summary>
public sealed class SportsStrip : ITolerant
{
    /// <summary>Identity is assigned once — renaming a strip is a label edit, not a rebuild.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public Guid? CameraID { get; set; }
    /// <summary>Piste name.</summary>
    public string Piste { get; set; } = "";

    /// <summary>
    /// Parameterless constructor, used when decoding.
    /// </summary>
    public SportsStrip() { }
    public SportsStrip(string name, string piste = "", Guid? cameraId = null)
    { Name = name; Piste = piste; CameraID = cameraId; }
}

/// <summary>Multi Strip's settings. Missing fields keep their defaults.</summary>
public sealed partial class SportsMultiStripSettings : ITolerant
{
    public static readonly (double Min, double Max) ZoomRange = (0, 3);
    public static readonly (double Min, double Max) ReadyWaitRange = (0, 10);
    public static readonly (double Min, double Max) BudgetShareRange = (0.3, 0.95);

    public List<SportsStrip> Strips { get; set; } = [];
    /// <summary>Seconds to animate new geometry (0 ⇒ snap); range 0–3.</summary>
    public double ZoomSeconds { get; set; } = 0.8;
    public bool ShowTileScorebugs { get; set; } = true;
    /// <summary>One camera mic at a time — follow the focused tile.</summary>
    public bool AudioFollowsTile { get; set; } = true;
    /// <summary>Share of a frame the host may spend across all raw tiles (0.75 = 75%).</summary>
    public double FrameBudgetShare { get; set; } = 0.75;
    /// <summary>Seconds a switch waits for fresh tiles before compositing (0–10).</summary>
    public double ReadyWaitSeconds { get; set; } = 3;
    /// <summary>Unknown members captured at decode and re-emitted verbatim.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    /// <summary>Old saves named strips "Strip N"; they are renamed on decode.</summary>
    [GeneratedRegex("^Strip (\\d+)$")]
    private static partial Regex LegacyName();

    public static SportsMultiStripSettings FromJson(JsonElement? e)
    {
        var settings = TolerantJson.Read<SportsMultiStripSettings>(e);
        // Only an exact "Strip <digits>" matches. "Strip 3" becomes the localized "View %@" filled
        // with "3"; "Strip 3b" keeps its name.
        foreach (var strip in settings.Strips)
            if (LegacyName().Match(strip.Name) is { Success: true } m)
                strip.Name = L10n.Get("View %@", m.Groups[1].Value);
        return settings;
    }
    public JsonElement ToJson() => TolerantJson.ToJson(this);
}

/// <summary>N source presets across one program canvas, smooth-eased on switch.</summary>
public static class MultiStripLayout
{
    /// <summary>Columns for a tile count: ⌈√N⌉.</summary>
    public static int Columns(int count) => Math.Max(1, (int)Math.Ceiling(Math.Sqrt(Math.Max(1, count))));

    /// <summary>
    /// A near-square grid on the canvas, cell aspect equal to the canvas's own, the grid
    /// centered vertically and each row centered horizontally. Tile rects may be
    /// fractional pixels.
    /// </summary>
    public static List<RectD> TileFrames(int count, double canvasWidth, double canvasHeight)
    {
        // A non-positive count or canvas side yields no tiles.
        if (count <= 0 || canvasWidth <= 0 || canvasHeight <= 0) return [];
        var cols = Columns(count);
        // With 5 tiles, ⌈√5⌉ = 3 columns and 2 rows.
        var rows = (int)Math.Ceiling(count / (double)cols);
        var ratio = canvasWidth / canvasHeight;
        var w = canvasWidth / cols;
        var h = w / ratio;
        // If width-fitted cells are too tall for the rows, cells are fitted by height instead,
        // keeping the aspect. On 1920×1080 with 5 tiles, 640×360 cells fill 720 px of height, so
        // top = 180.
        if (h * rows > canvasHeight) { h = canvasHeight / rows; w = h * ratio; }
        var top = (canvasHeight - h * rows) / 2;
        return Enumerable.Range(0, count).Select(i =>
        {
            var r = i / cols;
            // The last row may be short and is centered on its own. Its 2 tiles start at (1920 −
            // 1280) / 2 = 320.
            var inRow = r == rows - 1 ? count - r * cols : cols;
            return new RectD((canvasWidth - inRow * w) / 2 + (i % cols) * w, top + r * h, w, h);
        }).ToList();
    }

    /// <summary>A frame rect on a smoothstep ease.</summary>
    public static RectD Blend(RectD a, RectD b, double t)
    {
        // A t outside 0–1 is clamped, so an overshoot holds the end rect.
        var u = Math.Max(0, Math.Min(1, t));
        var s = u * u * (3 - 2 * u); // smoothstep
        return new(a.MinX + (b.MinX - a.MinX) * s, a.MinY + (b.MinY - a.MinY) * s,
                   a.Width + (b.Width - a.Width) * s, a.Height + (b.Height - a.Height) * s);
    }
}

/// <summary>A tile's frame paired with the scorebug snapshot drawn on it.</summary>
public sealed record TileScorebug(RectD Frame, ScorebugSnapshot Snapshot);

/// <summary>One tile as Multi Strip lays it out: which strip, which camera, where, and on top of what.</summary>
public sealed record MultiStripTile(Guid StripId, Guid CameraId, RectD Frame, int ZIndex);

/// <summary>How many raw tiles per frame the host's time budget allows (ceiling); null = not measurable yet.</summary>
public static class MultiStripCapacity
{
    public static int? Ceiling(double? measuredMs, int tiles, double budgetMs, double share)
    {
        // A missing or non-positive value gives null rather than a guess.
        if (measuredMs is not { } ms || ms <= 0 || tiles <= 0 || budgetMs <= 0) return null;
        var perTile = ms / tiles;
        // The result is always at least 1. 12 ms over 4 tiles is 3 ms each; a 16.7 ms budget at
        // 0.75 gives 12.5 ms, which fits 4 tiles.
        return Math.Max(1, (int)Math.Floor(budgetMs * share / perTile));
    }
}
