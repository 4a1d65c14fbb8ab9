/*
 * OverlayColor holds a colour as four doubles meant to be in 0...1, with presets and alpha
 * helpers, and HexColor converts it to and from hex text. Parsing reads the digits as one 32-bit
 * value and splits it into four bytes, while writing rounds each channel back to a byte.
 */
using System.Globalization;

namespace PelvaLia.Core.Overlays;

/// <summary>A colour as red, green, blue and alpha in 0...1.</summary>
public readonly record struct OverlayColor(double R, double G, double B, double A = 1)
{
    public static OverlayColor Black { get; } = new(0, 0, 0);
    public static OverlayColor White { get; } = new(1, 1, 1);
    public static OverlayColor Clear { get; } = new(0, 0, 0, 0);

    /// <summary>A neutral grey of the given brightness.</summary>
    public static OverlayColor Gray(double white, double alpha = 1) => new(white, white, white, alpha);

    public OverlayColor WithAlpha(double alpha) => this with { A = alpha };
    /// <summary>
    /// The product is not clamped here; only hex output clamps it.
    /// </summary>
    public OverlayColor MultiplyAlpha(double factor) => this with { A = A * factor };
}

/// <summary>Reads and writes colours as "#RRGGBB" or "#RRGGBBAA" hex text.</summary>
public static class HexColor
{
    /// <summary>Accepts an optional '#' and six or eight hex digits.</summary>
    public static bool TryParse(string? hex, out OverlayColor color)
    {
        color = default;
        if (string.IsNullOrWhiteSpace(hex)) return false;
        var s = hex.Trim().TrimStart('#');
        if ((s.Length != 6 && s.Length != 8)
            || !uint.TryParse(s, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var v))
            return false;
        // Six digits carry no alpha, so the value is shifted up a byte and filled with 0xFF:
        // "FF8000" becomes 0xFF8000FF, fully opaque.
        if (s.Length == 6) v = (v << 8) | 0xFF;
        // Each byte is divided by 255, so 0x80 gives about 0.502.
        color = new OverlayColor(((v >> 24) & 0xFF) / 255.0, ((v >> 16) & 0xFF) / 255.0,
            ((v >> 8) & 0xFF) / 255.0, (v & 0xFF) / 255.0);
        return true;
    }

    public static OverlayColor Parse(string? hex, OverlayColor fallback) => TryParse(hex, out var c) ? c : fallback;

    /// <summary>
    /// When neither text parses, the result is black.
    /// </summary>
    public static OverlayColor Parse(string? hex, string fallbackHex) =>
        TryParse(hex, out var c) ? c : TryParse(fallbackHex, out c) ? c : OverlayColor.Black;

    /// <summary>"#RRGGBB" when opaque, otherwise "#RRGGBBAA".</summary>
    public static string ToHexMinimal(OverlayColor c) =>
        Byte(c.A) == 0xFF ? $"#{Byte(c.R):X2}{Byte(c.G):X2}{Byte(c.B):X2}" : ToHexWithAlpha(c);

    public static string ToHexWithAlpha(OverlayColor c) =>
        $"#{Byte(c.R):X2}{Byte(c.G):X2}{Byte(c.B):X2}{Byte(c.A):X2}";

    /// <summary>
    /// NaN becomes 0 and values outside 0...1 are clamped before scaling, so 1.2 gives 255 and 0.5
    /// gives 128.
    /// </summary>
    private static int Byte(double v) => (int)Math.Round(Math.Clamp(double.IsNaN(v) ? 0 : v, 0, 1) * 255);
}
