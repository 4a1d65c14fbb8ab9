/*
 * Builds a draw list for up to two lines of backdrop text. Font size scales with frame height
 * against a 1080 baseline, and auto-fit can shrink it to fit between side margins. The line block
 * is centred vertically at a fractional position. Variant returns a string that changes whenever
 * the trimmed text, serialized style, position (to four decimals) or rounded frame size changes.
 */
using System.Linq;
using System.Text.Json;
using PelvaLia.Core.Compositing.Effects;
using PelvaLia.Core.Models;
using PelvaLia.Core.Overlays;

namespace PelvaLia.Core.Creators;

/// <summary>
/// Shared layout for the Behind Text backdrop: up to two lines in the style settings' face,
/// size, colour, alignment, and optional highlight pill, built from one measurement pass into
/// one draw list.
/// </summary>
public static class BehindTextLayout
{
    public const double MarginFraction = 0.03;
    public const int MaxLines = 2;

    public static string Variant(CreatorEffectsSpec spec, double w, double h)
        => $"{spec.BehindText.Trim()}|{JsonSerializer.Serialize(spec.BehindTextStyle)}|{spec.BehindTextPosition:0.####}|{w:0}x{h:0}";

    public static DrawList Build(ITextMeasurer m, CreatorEffectsSpec spec, double w, double h)
    {
        var style = spec.BehindTextStyle;
        var lines = spec.BehindText.Trim()
            .Split('\n').Take(MaxLines).ToList();
        // Size is in 1080-line units after clamping to 8..1000: a size of 100 at h=720 gives 66.7.
        var size = Math.Clamp(style.Size, 8, 1000) * h / 1080.0;
        var margin = w * MarginFraction;
        var maxW = w - margin * 2;
        var widest = lines.Max(l => m.Width(l, style.Font(size)));
        // Auto-fit only shrinks: widest 2000 with maxW 1804 (w=1920) scales by 0.902. The widest >
        // 0 check keeps the ratio finite.
        if (style.AutoFit && widest > maxW && widest > 0) size *= maxW / widest;
        var font = style.Font(size);
        var stepY = TextMeasure.LineHeight(m, font) * Math.Max(0.1, style.LineSpacing);
        var blockH = stepY * lines.Count;
        // The position fraction marks the block's vertical centre, so the top is shifted up by
        // half the block height.
        var topY = Math.Clamp(spec.BehindTextPosition, 0, 1) * h - blockH / 2;
        var items = new List<DrawItem>();
        var align = style.TextAlign();
        for (var i = 0; i < lines.Count; i++)
        {
            var text = lines[i].TrimEnd('\r');
            var lineW = m.Width(text, font);
            var x = align switch { TextAlign.Leading => margin, TextAlign.Trailing => w - margin - lineW, _ => (w - lineW) / 2 };
            // Each box is the measured width plus 2 and one line step high.
            var item = new TextItem(text, font, style.Color(), new(x, topY + i * stepY, lineW + 2, stepY));
            if (HexColor.TryParse(style.HighlightHex, out var highlight))
                item = item with { Highlight = highlight, HighlightPadding = size * 0.12 };
            items.Add(item);
        }
        return new DrawList(w, h, items);
    }
}
