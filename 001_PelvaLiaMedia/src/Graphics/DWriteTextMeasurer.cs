/*
 * Measures and lays out text with DirectWrite, caching resolved fonts, text formats, line metrics
 * and widths behind a single lock. Each public call first resolves the requested family through
 * FontFallback and IsInstalled. It then builds or reuses an IDWriteTextFormat for that family,
 * rounded size, weight and italic flag. Layout builds on Format. Width and Metrics both build a
 * temporary layout through Layout, read its metrics and memoize the result, so later measurements
 * skip DirectWrite. Dispose releases the cached formats before the font collection and factory.
 */
using PelvaLia.Core.Overlays;
using Vortice.DirectWrite;

namespace PelvaLia.Media.Graphics;

/// <summary>
/// DirectWrite-backed <see cref="ITextMeasurer"/> + layout factory — point-for-point the same
/// shaping a DWrite text layout does to render, so measured bands match burned bands.
/// Cached per (family, size, weight, italic); width memoized by text.
/// </summary>
public sealed class DWriteTextMeasurer : ITextMeasurer, IDisposable
{
    private readonly IDWriteFactory _factory;
    private readonly IDWriteFontCollection _fonts;
    /// <summary>
    /// Stores misses as well as hits, compared case-insensitively, so a missing family is looked up
    /// in the collection only once.
    /// </summary>
    private readonly Dictionary<string, bool> _installed = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<(string family, double size, int weight, bool italic), IDWriteTextFormat> _formats = new();
    private readonly Dictionary<(string family, double size, int weight, bool italic), FontMetricsPts> _metrics = new();
    private readonly Dictionary<(string text, string family, double size, int weight, bool italic, bool tabular), double> _widths = new();
    private readonly object _gate = new();

    /// <summary>Width-memo cap. Cleared wholesale when exceeded (see <see cref="Width(string, FontSpec)"/>).</summary>
    public int MaxCachedWidths { get; set; } = 8192;

    public DWriteTextMeasurer(IDWriteFactory? factory = null)
    {
        _factory = factory ?? DWrite.DWriteCreateFactory<IDWriteFactory>(FactoryType.Shared);
        _fonts = _factory.GetSystemFontCollection(false);
    }

    public IDWriteFactory Factory => _factory;

    public bool IsInstalled(string family)
    {
        lock (_gate)
        {
            // Lookup and store happen under one lock, so concurrent callers never both query the
            // same family.
            if (_installed.TryGetValue(family, out var cached)) return cached;
            bool ok = _fonts.FindFamilyName(family, out _);
            return _installed[family] = ok;
        }
    }

    public IEnumerable<string> InstalledFamilies()
    {
        // Reads the font collection lazily without taking the lock, one family per iteration.
        for (uint i = 0; i < _fonts.FontFamilyCount; i++)
        {
            using var family = _fonts.GetFontFamily(i);
            using var names = family.FamilyNames;
            uint idx = 0;
            // Uses the en-us name when the family has one; otherwise it falls back to the first
            // localized name at index 0.
            if (names.FindLocaleName("en-us", out var loc)) idx = loc;
            yield return names.GetString(idx);
        }
    }

    public string ResolveFamily(FontSpec font)
    {
        var name = FontFallback.Resolve(font.Family, IsInstalled, font.Size, false, false);
        return name;
    }

    /// <summary>
    /// Clamps a CSS weight into the DirectWrite range, e.g. 0 becomes 1 and 1200 becomes 999.
    /// </summary>
    public static FontWeight ToWeight(int css) => (FontWeight)Math.Clamp(css, 1, 999);

    public IDWriteTextFormat Format(FontSpec font)
    {
        var family = ResolveFamily(font);
        var weight = font.Weight;
        // The family's weight hint replaces only the default 400, so an explicitly chosen weight
        // such as 700 is kept.
        if (FontFallback.WeightHint(font.Family) is { } hint && weight == 400) weight = hint;
        // Size is rounded to two decimals, so 12.001 and 12.004 share one cached format.
        var key = (family, Math.Round(font.Size, 2), weight, font.Italic);
        lock (_gate)
        {
            if (_formats.TryGetValue(key, out var cached)) return cached;
            var format = _factory.CreateTextFormat(
                family, null, ToWeight(weight),
                font.Italic ? FontStyle.Italic : FontStyle.Normal,
                FontStretch.Normal, (float)Math.Max(1, font.Size), "en-us");
            format.WordWrapping = WordWrapping.NoWrap;
            _formats[key] = format;
            return format;
        }
    }

    public IDWriteTextLayout Layout(string text, FontSpec font, double tracking = 0, double maxWidth = 100000)
    {
        // An empty string is laid out as a single space, so the layout still has one character to
        // carry underline, typography and line metrics.
        var layout = _factory.CreateTextLayout(text.Length == 0 ? " " : text,
                                               Format(font), (float)maxWidth, 10000f);
        layout.WordWrapping = WordWrapping.NoWrap;
        var range = new TextRange(0, (uint)(text.Length == 0 ? 1 : text.Length));
        if (font.Underline) layout.SetUnderline(true, range);
        if (font.TabularDigits)
        {
            // font-variant-numeric: tabular-nums → equal-advance digits, so stripped time
            // strings don't wobble.
            using var typography = _factory.CreateTypography();
            typography.AddFontFeature(new FontFeature { NameTag = FontFeatureTag.TabularFigures, Parameter = 1 });
            layout.SetTypography(typography, range);
        }
        if (Math.Abs(tracking) > 1e-9)
        {
            // Tracking is applied only when the layout exposes IDWriteTextLayout1; otherwise the
            // call quietly does nothing.
            using var l1 = layout.QueryInterfaceOrNull<IDWriteTextLayout1>();
            l1?.SetCharacterSpacing(0, (float)tracking, 0, range);
        }
        return layout;
    }

    public double Width(string text, FontSpec font)
    {
        // Empty text returns 0 before any font resolution or layout.
        if (text.Length == 0) return 0;
        var family = ResolveFamily(font);
        var memoKey = (text, family, Math.Round(font.Size, 2), font.Weight, font.Italic, font.TabularDigits);
        // The lock is released while the layout is built, so two threads can measure the same key
        // at once; both then store the same value.
        lock (_gate) { if (_widths.TryGetValue(memoKey, out var memo)) return memo; }
        using var layout = Layout(text, font, 0, 100000);
        // The trailing advance counts, so the width includes trailing whitespace.
        var w = layout.Metrics.WidthIncludingTrailingWhitespace;
        lock (_gate)
        {
            // The count is checked before inserting. With the default cap of 8192, the insert made
            // when 8193 entries are held clears the memo first, leaving 1 entry.
            if (_widths.Count > MaxCachedWidths) _widths.Clear();
            _widths[memoKey] = w;
        }
        return w;
    }

    public FontMetricsPts Metrics(FontSpec font)
    {
        var family = ResolveFamily(font);
        var key = (family, Math.Round(font.Size, 2), font.Weight, font.Italic);
        lock (_gate) { if (_metrics.TryGetValue(key, out var cached)) return cached; }
        // "Hg" contains both a tall capital and a descender, so the first line's height and
        // baseline reflect the font's full ascent and descent.
        using var layout = Layout("Hg", font, 0, 100000);
        var lines = new LineMetrics[2];
        layout.GetLineMetrics(lines, out _);
        var m = lines[0];
        // descent = height − baseline.
        var result = new FontMetricsPts(m.Baseline, (double)Math.Max(0, m.Height - m.Baseline), 0);
        lock (_gate) _metrics[key] = result;
        return result;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Only formats hold native objects; the metric and width memos contain plain values
            // and need no disposal.
            foreach (var f in _formats.Values) f.Dispose();
            _formats.Clear();
        }
        _fonts.Dispose();
        _factory.Dispose();
    }
}
