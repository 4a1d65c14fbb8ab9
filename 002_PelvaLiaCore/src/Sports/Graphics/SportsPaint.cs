/*
 * Provides the shared toolkit for sports overlay graphics. It maps a design's typeface and theme
 * settings to fonts, colors and shadows, measures text and shrinks or ellipsizes it to a width,
 * places boxes at canvas corners, and reduces a finished draw list to a comparable fingerprint
 * string. The text helpers build on each other: Width adds tracking, Fit scales the font,
 * Ellipsize trims characters, and Line runs Fit and then Ellipsize. Fingerprint walks every draw
 * item, including group children, and writes numbers in invariant culture to three decimals.
 */
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Overlays;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace PelvaLia.Core.Sports.Graphics;

/// <summary>Shared measuring/styling/placement helpers so solvers and graphics never hand-roll text math.</summary>
public static class SportsPaint
{
    /// <summary>
    /// Numeric font weights for the weight argument of Font and SystemFont.
    /// </summary>
    public const int Medium = 500, SemiBold = 600, Bold = 700, Heavy = 800, Black = 900;

    /// <summary>Platform font family for a design's typeface. Null keeps the renderer's platform default.</summary>
    public static string? Family(ScorebugTypeface typeface) => typeface switch
    {
        ScorebugTypeface.Rounded => "Segoe UI Variable Display",
        ScorebugTypeface.Condensed => "Bahnschrift Condensed",
        ScorebugTypeface.Serif => "Georgia",
        ScorebugTypeface.Monospaced => "Cascadia Mono",
        _ => null,
    };

    /// <summary>
    /// Size is clamped to at least 0.5, so zero or negative sizes from layout math still give a
    /// font. Setting digits requests tabular figures, so changing numbers keep a steady width.
    /// </summary>
    public static FontSpec Font(ScorebugDesign design, double size, int weight, bool digits = false)
        => new(Family(design.Typeface), Math.Max(0.5, size), weight, TabularDigits: digits);

    public static FontSpec SystemFont(double size, int weight, bool digits = false)
        => new(null, Math.Max(0.5, size), weight, TabularDigits: digits);

    public static OverlayColor Hex(string? hex, OverlayColor fallback) => HexColor.Parse(hex, fallback);

    public static readonly OverlayColor Yellow = new(1, 0.84, 0.04);
    public static readonly OverlayColor Red = new(1, 0.27, 0.23);
    public static readonly OverlayColor Orange = new(1, 0.62, 0.04);
    public static readonly OverlayColor Gray = new(0.56, 0.56, 0.58);
    public static readonly OverlayColor Blue = new(0.04, 0.52, 1);

    /// <summary>
    /// Text and Border pass white as the parse fallback, and Base passes black.
    /// </summary>
    public static OverlayColor Text(this SportsGraphicTheme t) => Hex(t.Design.TextColorHex, OverlayColor.White);
    /// <summary>The theme's panel base: slab/panel fill with its opacity baked into alpha.</summary>
    public static OverlayColor Base(this SportsGraphicTheme t) => Hex(t.Design.BaseColorHex, OverlayColor.Black)
        .MultiplyAlpha(Math.Clamp(t.Design.BaseOpacity, 0, 1));
    public static OverlayColor Border(this SportsGraphicTheme t) => Hex(t.Design.BorderColorHex, OverlayColor.White);
    /// <summary>Team fill honoring the theme's team-color use (only the default use paints the team color; others render the theme base).</summary>
    public static OverlayColor TeamFill(this SportsGraphicTheme t, string? hex) =>
        t.Design.TeamColorUse != default(TeamColorUse) ? t.Base() : Hex(hex, Blue);
    /// <summary>
    /// Returns a color only in Stripe mode, and null tells callers to draw no stripe. In that mode
    /// TeamFill returns the theme base, so the team color appears only in the stripe.
    /// </summary>
    public static OverlayColor? TeamStripe(this SportsGraphicTheme t, string? hex) =>
        t.Design.TeamColorUse == TeamColorUse.Stripe ? Hex(hex, Blue) : null;

    /// <summary>Panel drop shadow from the theme, or null when shadows are disabled.</summary>
    public static ShadowSpec? PanelShadow(this SportsGraphicTheme t, double radius, double alpha = 0.4, double y = 0)
        => !t.Design.Shadow ? null : new ShadowSpec(OverlayColor.Black.WithAlpha(alpha), radius, 0, y);

    /// <summary>
    /// Empty text returns 0 without measuring. Otherwise tracking is added once per UTF-16 char:
    /// "12" with tracking 1.5 adds 3 to the measured width.
    /// </summary>
    public static double Width(this ITextMeasurer m, string text, FontSpec font, double tracking = 0)
        => text.Length == 0 ? 0 : m.Width(text, font) + tracking * text.Length;

    /// <summary>Line height for a font.</summary>
    public static double Height(ITextMeasurer m, FontSpec font) => m.Metrics(font).LineHeight;

    /// <summary>Largest font size at or below <paramref name="font"/> that fits <paramref name="maxWidth"/>,
    /// never below <c>font.Size * minScale</c>.</summary>
    public static FontSpec Fit(this ITextMeasurer m, string text, FontSpec font, double maxWidth, double minScale, double tracking = 0)
    {
        // Assumes width scales linearly with size. Example: size 20 measuring 200 against maxWidth
        // 150 with minScale 0.6 gives scale 0.75, so size 15. Against maxWidth 100 the 0.5 ratio
        // is raised to 0.6, giving size 12, which still overflows and leaves the rest to
        // Ellipsize.
        double w = m.Width(text, font, tracking);
        // Returns early when the text already fits, measures nothing, or has no room. With no room
        // and non-empty text it goes straight to the minimum scale.
        if (w <= maxWidth || w <= 0 || maxWidth <= 0)
            return maxWidth <= 0 && w > 0 ? font.At(font.Size * minScale) : font;
        return font.At(font.Size * Math.Max(minScale, maxWidth / w));
    }

    /// <summary>Text trimmed with a trailing ellipsis to fit <paramref name="maxWidth"/>.</summary>
    public static string Ellipsize(ITextMeasurer m, string text, FontSpec font, double maxWidth, double tracking = 0)
    {
        // The 0.01 slack absorbs floating-point noise from the measurer, so text that fits exactly
        // is not trimmed.
        if (text.Length == 0 || m.Width(text, font, tracking) <= maxWidth + 0.01)
            return text;
        // Drops one char at a time from the end and re-measures each candidate, so cost grows with
        // length. Trailing spaces are trimmed before the ellipsis, so "Los Angeles" can become
        // "Los…" rather than "Los …". At least one char is kept.
        for (int i = text.Length - 1; i > 0; i--)
        {
            string candidate = text[..i].TrimEnd() + "…";
            if (m.Width(candidate, font, tracking) <= maxWidth + 0.01)
                return candidate;
        }
        // Reached when even one char plus the ellipsis overflows; the bare ellipsis is returned
        // even if it is also too wide.
        return "…";
    }

    /// <summary>Fit + ellipsize in one step; returns the display string and the font actually used.</summary>
    public static (string Text, FontSpec Font, double Width) Line(ITextMeasurer m, string text, FontSpec font, double maxWidth, double minScale, double tracking = 0)
    {
        FontSpec fitted = m.Fit(text, font, maxWidth, minScale, tracking);
        // Trims using the already-shrunk font, so only what the minimum scale could not absorb is
        // cut. A negative maxWidth is treated as 0.
        string line = Ellipsize(m, text, fitted, Math.Max(0, maxWidth), tracking);
        // The reported width is capped at maxWidth, so a lone "…" wider than the box still reports
        // maxWidth for layout.
        return (line, fitted, Math.Min(m.Width(line, fitted, tracking), Math.Max(0, maxWidth)));
    }

    /// <summary>A text item whose measured ink box is exactly one line tall, vertically centered at
    /// <paramref name="midY"/>. <paramref name="width"/> &lt;= 0 lets the renderer estimate width.</summary>
    public static TextItem TextAt(ITextMeasurer m, string text, FontSpec font, OverlayColor color,
        double x, double midY, double width, TextAlign align = TextAlign.Leading, double tracking = 0)
    {
        // The box is one line-height tall, with its top at midY minus half that height. For
        // example, midY 40 with line height 24 gives top 28. A negative width is stored as 0.
        double h = Height(m, font);
        return new TextItem(text, font, color, new RectD(x, midY - h / 2, Math.Max(width, 0), h))
        { Align = align, Tracking = tracking };
    }

    /// <summary>
    /// Corners not on the left or centre fall to the right edge. Example: canvas width 1920, box
    /// width 300, margin 24 gives x 1596 on the right and 810 when centred.
    /// </summary>
    public static PointD Place(ScorebugCorner corner, double width, double height, double canvasW, double canvasH, double margin)
    {
        double x = corner switch
        {
            ScorebugCorner.TopLeft or ScorebugCorner.BottomLeft => margin,
            ScorebugCorner.TopCenter or ScorebugCorner.BottomCenter => (canvasW - width) / 2,
            _ => canvasW - margin - width,
        };
        double y = ScorebugCornerInfo.IsTop(corner) ? margin : canvasH - margin - height;
        return new PointD(x, y);
    }

    /// <summary>
    /// Negative radii are clamped to 0.
    /// </summary>
    public static CornerRadii Round(double r) => CornerRadii.Uniform(Math.Max(0, r));

    // ----------------------------------------------------------------- fingerprinting

    /// <summary>Deterministic digest of a display list.</summary>
    public static string Fingerprint(DrawList list)
    {
        // Canvas size leads the digest, so identical items on different canvases differ.
        StringBuilder sb = new(512);
        sb.Append(F(list.Width)).Append('x').Append(F(list.Height)).Append('|');
        foreach (var item in list.Items)
            Append(sb, item);
        // Strings of up to 96 chars are returned as-is. Longer ones become the first 16 bytes of
        // SHA-256 as 32 uppercase hex chars, which keeps keys short.
        return sb.Length > 96 ? Hash(sb.ToString()) : sb.ToString();
    }

    private static string Hash(string s)
    {
        byte[] b = SHA256.HashData(Encoding.UTF8.GetBytes(s));
        return Convert.ToHexString(b, 0, 16);
    }

    /// <summary>
    /// Invariant culture keeps the digest the same across locales, and "0.###" rounds to three
    /// decimals, so 1.23456 becomes "1.235" and sub-thousandth jitter does not change the
    /// fingerprint.
    /// </summary>
    private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    private static void Append(StringBuilder sb, OverlayColor? c)
    {
        // Null is written as "_," so absent and present values keep their positions in the string.
        if (c is not { } v) { sb.Append("_,"); return; }
        sb.Append(F(v.R)).Append(' ').Append(F(v.G)).Append(' ').Append(F(v.B)).Append(' ').Append(F(v.A)).Append(',');
    }
    private static void Append(StringBuilder sb, RectD r) => sb.Append(F(r.X)).Append(' ').Append(F(r.Y)).Append(' ').Append(F(r.Width)).Append(' ').Append(F(r.Height)).Append(',');
    private static void Append(StringBuilder sb, ShadowSpec? s)
    {
        if (s is null) { sb.Append("_,"); return; }
        Append(sb, s.Color); sb.Append(F(s.Radius)).Append(' ').Append(F(s.OffsetX)).Append(' ').Append(F(s.OffsetY)).Append(',');
    }
    private static void Append(StringBuilder sb, CornerRadii r) => sb.Append(F(r.TopLeft)).Append(' ').Append(F(r.TopRight)).Append(' ').Append(F(r.BottomRight)).Append(' ').Append(F(r.BottomLeft)).Append(',');
    private static void Append(StringBuilder sb, LinearGradient? g)
    {
        if (g is null) { sb.Append("_,"); return; }
        sb.Append(F(g.Start.X)).Append(' ').Append(F(g.Start.Y)).Append(' ').Append(F(g.End.X)).Append(' ').Append(F(g.End.Y)).Append('[');
        foreach (var st in g.Stops) { sb.Append(F(st.Offset)).Append(':'); Append(sb, st.Color); }
        sb.Append(']');
    }
    private static void Append(StringBuilder sb, DrawItem item)
    {
        switch (item)
        {
            case RectItem r:
                sb.Append("R("); Append(sb, r.Rect); Append(sb, r.Fill); Append(sb, r.Gradient); Append(sb, r.Radii);
                Append(sb, r.StrokeColor); sb.Append(F(r.StrokeWidth)).Append(','); Append(sb, r.Shadow);
                sb.Append(F(r.Opacity));
                if (r.Dash is { } d) foreach (var v in d) sb.Append(' ').Append(F(v));
                sb.Append(')');
                break;
            case TextItem t:
                // The text is prefixed with its length, so commas or parentheses inside the text
                // cannot make two different items serialize alike.
                sb.Append("T(").Append(t.Text.Length).Append(':').Append(t.Text).Append(',');
                sb.Append(t.Font.Family).Append(' ').Append(F(t.Font.Size)).Append(' ').Append(t.Font.Weight)
                  .Append(t.Font.Italic ? "i" : "").Append(t.Font.TabularDigits ? "d" : "").Append(',');
                Append(sb, t.Color); Append(sb, t.Box); sb.Append((int)t.Align).Append(',').Append(F(t.Tracking)).Append(',');
                Append(sb, t.Shadow); Append(sb, t.OutlineColor); sb.Append(F(t.OutlineWidth)).Append(',').Append(F(t.Opacity)).Append(')');
                break;
            case ImageItem i:
                sb.Append("I(").Append(i.Source).Append(',');
                Append(sb, i.Dest); sb.Append((int)i.Fit).Append(',');
                if (i.Crop is { } c) Append(sb, c);
                sb.Append(F(i.Opacity)).Append(')');
                break;
            case PolygonItem p:
                sb.Append("P(");
                foreach (var pt in p.Points) sb.Append(F(pt.X)).Append(' ').Append(F(pt.Y)).Append(';');
                Append(sb, p.Fill); sb.Append(F(p.Opacity)).Append(')');
                break;
            case GroupItem g:
                sb.Append("G(");
                if (g.Clip is { } clip) Append(sb, clip);
                Append(sb, g.ClipRadii);
                sb.Append(F(g.OffsetX)).Append(' ').Append(F(g.OffsetY)).Append(' ').Append(F(g.Opacity)).Append(' ')
                  .Append(F(g.RotationDegrees)).Append(' ').Append(F(g.Pivot.X)).Append(' ').Append(F(g.Pivot.Y)).Append(',');
                Append(sb, g.OpacityMask);
                // Children are serialized recursively inside the group's parentheses, so nesting
                // is part of the digest.
                foreach (var child in g.Children) Append(sb, child);
                sb.Append(')');
                break;
            default:
                // Item types without a case fall back to their ToString output.
                sb.Append(item);
                break;
        }
    }
}
