using System.Text;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Overlays;
using PelvaLia.Core.Platform;

namespace PelvaLia.Core.Creators;

/// <summary>The mark kinds drawn OVER the video while recording. A drag over text snaps to its lines and
/// is painted as a translucent yellow band; over empty space it's an ink path; one click plants a spotlight.
/// Marks FADE OUT after a hold — they're pointing, not permanent.
/// </summary>
public sealed record HighlightWord(string Text, RectD Rect, int Line);

/// <summary>
/// Holds the presenter's marks and the drag in progress. The gesture methods and LiveShapes all
/// lock on _gate, because the word-layout continuation writes from the thread pool.
/// </summary>
public sealed class ProgramHighlights
{
    private sealed record Mark(HighlightShape Shape, double Born);

    /// <summary>
    /// `now` must be in seconds, because mark ages (now minus Born) are compared against
    /// HoldSeconds.
    /// </summary>
    public ProgramHighlights(IPreferences prefs, Func<double> now)
    {
        _prefs = prefs;
        _now = now;
        _gate = new object();
        _marks = new List<Mark>();
        _draggingLines = new List<RectD>();
        _words = Array.Empty<HighlightWord>();
    }

    public static readonly OverlayColor Yellow = new(1, 0.86, 0.10, 1);
    public const double DefaultHoldSeconds = 5;
    public const double DefaultInkWidth = 0.008;
    public const double MinInkWidth = 0.002, MaxInkWidth = 0.03;

    private readonly IPreferences _prefs;
    private readonly Func<double> _now;
    private readonly object _gate;
    private readonly List<Mark> _marks;
    private List<RectD> _draggingLines;
    private List<UnitPoint>? _stroke; // raw cursor points of the drag in progress
    private Guid _strokeId;
    private IReadOnlyList<HighlightWord> _words;
    private UnitPoint? _dragStart;
    private UnitPoint? _dragEnd;
    private int _dragGeneration;

    // --- preferences (persisted settings) ---
    public bool IsEnabled { get => _prefs.GetBool("programHighlightsEnabled", false); set { _prefs.SetBool("programHighlightsEnabled", value); if (!value) { ClearAll(); } } }
    /// <summary>
    /// A stored value of zero or less counts as unset and gives the default of 5 seconds. The
    /// setter never stores less than 0.5 seconds.
    /// </summary>
    public double HoldSeconds { get => _prefs.GetDouble("programHighlightHoldSeconds", 0) is var h and > 0 ? h : DefaultHoldSeconds; set => _prefs.SetDouble("programHighlightHoldSeconds", Math.Max(0.5, value)); }
    /// <summary>
    /// Clamped when read as well, so an out-of-range stored value still lands in [0.002, 0.03]. The
    /// width is a fraction of the canvas height, since Draw multiplies it by h.
    /// </summary>
    public double InkWidth { get => _prefs.GetDouble("programInkWidth", 0) is var w and > 0 ? Math.Clamp(w, MinInkWidth, MaxInkWidth) : DefaultInkWidth; set => _prefs.SetDouble("programInkWidth", Math.Clamp(value, MinInkWidth, MaxInkWidth)); }
    public OverlayColor InkColor { get => HexColor.Parse(_prefs.GetString("programInkColor"), Yellow); set => _prefs.SetString("programInkColor", HexColor.ToHexWithAlpha(value)); }

    /// <summary>The live render's word layout, supplied by the shell. Null until it is available.</summary>
    public Func<Task<IReadOnlyList<HighlightWord>>>? FindWords { get; set; }

    /// <summary>Whether marks render right now: at least one un-faded mark, or a drag in progress.</summary>
    public bool IsShowing { get { var t = _now(); var hold = HoldSeconds; lock (_gate) { return _draggingLines.Count > 0 || _stroke != null || _marks.Any(m => t - m.Born < hold); } } }

    // --- gestures, driven by the shell ---

    /// <summary>One-shot spotlight at a unit point — the ordinary click.</summary>
    public void AddSpot(UnitPoint at) { lock (_gate) { _marks.Add(new Mark(new SpotShape(at), _now())); } }

    /// <summary>Press of a highlighter drag: open a stroke. The word layout (async) refines it — until it
    /// lands the drag is ink; once computed, text wins.</summary>
    public void BeginDrag(UnitPoint at)
    {
        // The generation is captured here so the continuation can drop a layout that arrives after
        // this drag ended, was cleared, or was replaced by a newer drag.
        var generation = ++_dragGeneration;
        lock (_gate)
        {
            // Clearing the words means the previous drag's layout can't anchor this drag. Until
            // the new layout lands, RefreshSelection finds no text and the drag stays ink.
            _words = Array.Empty<HighlightWord>();
            _draggingLines = new List<RectD>();
            _stroke = new List<UnitPoint> { at };
            _strokeId = Guid.NewGuid();
            _dragStart = _dragEnd = at;
        }
        // When FindWords is null, the drag is always ink.
        FindWords?.Invoke().ContinueWith(t =>
        {
            if (t.IsCompletedSuccessfully && generation == _dragGeneration)
                lock (_gate) { _words = t.Result; RefreshSelection(); }
        }, TaskScheduler.Default);
    }

    /// <summary>Cursor moved during the drag.</summary>
    public void UpdateDrag(UnitPoint to)
    {
        lock (_gate)
        {
            _dragEnd = to;
            _stroke?.Add(to);
            RefreshSelection();
        }
    }

    /// <summary>Release: a text selection becomes a band mark; otherwise the ink stroke becomes a mark.</summary>
    public void EndDrag()
    {
        // Bumping the generation makes a layout still in flight get ignored, so it can't refill
        // _draggingLines after release.
        _dragGeneration++;
        var width = InkWidth;
        var color = InkColor;
        lock (_gate)
        {
            // Text wins over ink. A stroke with a single point, which is a press with no movement,
            // leaves no mark.
            if (_draggingLines.Count > 0)
                _marks.Add(new Mark(new TextShape(_draggingLines), _now()));
            else if (_stroke is { Count: > 1 } stroke)
                _marks.Add(new Mark(new InkShape(_strokeId, stroke.ToList(), width, color), _now()));
            _draggingLines = new List<RectD>();
            _stroke = null;
            _words = Array.Empty<HighlightWord>();
            _dragStart = _dragEnd = null;
        }
    }

    private void RefreshSelection()
    {
        // Must run under _gate. Only the press point has to be on text; the current end can be
        // anywhere.
        if (_dragStart is { } start && _dragEnd is { } end && IsOnText(_words, start))
            _draggingLines = SelectedLines(_words, start, end).ToList();
        else
            _draggingLines = new List<RectD>();
    }

    /// <summary>Zero all marks and any drag in progress. Returns whether anything was showing.</summary>
    public bool ClearAll()
    {
        // Measured before clearing, so the result reports what was showing beforehand.
        var had = IsShowing;
        _dragGeneration++;
        lock (_gate)
        {
            _marks.Clear();
            _draggingLines = new List<RectD>();
            _stroke = null;
            _words = Array.Empty<HighlightWord>();
            _dragStart = _dragEnd = null;
        }
        return had;
    }

    /// <summary>The marks to draw now with each one's fade-derived alpha (the in-drag mark rendered live).
    /// Expired marks are pruned.</summary>
    public IReadOnlyList<(HighlightShape Shape, double Alpha)> LiveShapes()
    {
        var t = _now();
        var hold = HoldSeconds;
        var width = InkWidth;
        var color = InkColor;
        lock (_gate)
        {
            // Pruning uses `>=` to match Alpha reaching 0 exactly at age == hold.
            _marks.RemoveAll(m => t - m.Born >= hold);
            var result = _marks.Select(m => (m.Shape, Alpha(t - m.Born, hold))).ToList();
            if (_draggingLines.Count > 0)
                result.Add((new TextShape(_draggingLines.ToList()), 1.0)); // mid-drag: full alpha, no fade until release
            else if (_stroke is { Count: > 1 } stroke)
                result.Add((new InkShape(_strokeId, stroke.ToList(), width, color), 1.0));
            return result;
        }
    }

    /// <summary>Fade curve: linear ramp-up over the first 10% of the hold, full (1) in between, linear
    /// fade to zero over the last 10%.</summary>
    public static double Alpha(double age, double hold)
    {
        // With hold 5, the ramp is 0.5. Age 0.25 gives 0.5, age 2 gives 1, and age 4.75 gives 0.5.
        // A negative age or an age past hold gives 0.
        if (hold <= 0) return 0;
        var ramp = hold * 0.1;
        if (age < ramp) return Math.Max(0, age / ramp);
        if (age > hold - ramp) return Math.Max(0, (hold - age) / ramp);
        return 1;
    }

    private static RectD Union(RectD? a, RectD b)
        => a is { } x
            ? new RectD(Math.Min(x.X, b.X), Math.Min(x.Y, b.Y),
                Math.Max(x.MaxX, b.MaxX) - Math.Min(x.X, b.X), Math.Max(x.MaxY, b.MaxY) - Math.Min(x.Y, b.Y))
            : b;

    /// <summary>Hit area: each line's band, widened by its height horizontally and by half its height
    /// vertically.</summary>
    public static bool IsOnText(IReadOnlyList<HighlightWord> words, UnitPoint p)
    {
        var bands = new Dictionary<int, RectD>();
        // For the first word on a line, Union with null returns that word's rect.
        foreach (var w in words) bands[w.Line] = Union(bands.TryGetValue(w.Line, out var b) ? b : null, w.Rect);
        // For a band 0.02 high, the hit area reaches 0.02 past each end and 0.01 above and below.
        return bands.Values.Any(b => p.X >= b.X - b.Height && p.X <= b.MaxX + b.Height
            && p.Y >= b.Y - b.Height * 0.5 && p.Y <= b.MaxY + b.Height * 0.5);
    }

    /// <summary>The selected text lines:
    ///  1. **Bands**: each glyph line's bounding box unioned from its words' rects.
    ///  2. **Anchoring**: the drag's ends anchor to their NEAREST band (cost = vertical
    ///     distance ×4 + horizontal overflow — a pointer in empty space still selects).
    ///  3. **Order**: endpoints swap into reading order by band, then by horizontal position in a shared band.
    ///  4. **Selection**: from the first word of the low band ending after the low endpoint to the last word
    ///     of the high band starting before the high endpoint, each word unions into its LINE's box.</summary>
    public static IReadOnlyList<RectD> SelectedLines(IReadOnlyList<HighlightWord> words, UnitPoint start, UnitPoint end)
    {
        if (words.Count == 0) return Array.Empty<RectD>();
        // 1. Bands: glyph line → union of its words' rects.
        var bandCount = words.Max(w => w.Line) + 1;
        var bands = new RectD?[bandCount];
        foreach (var w in words) bands[w.Line] = Union(bands[w.Line], w.Rect);

        // 2. Anchoring.
        int Nearest(UnitPoint p)
        {
            var best = 0;
            var bestScore = double.PositiveInfinity;
            for (var i = 0; i < bands.Length; i++)
            {
                if (bands[i] is not { } b) continue;
                var dy = p.Y < b.Y ? b.Y - p.Y : p.Y > b.MaxY ? p.Y - b.MaxY : 0;
                var dx = p.X < b.X ? b.X - p.X : p.X > b.MaxX ? p.X - b.MaxX : 0;
                // Vertical distance weighs four times as much. A point 0.01 above one band (score
                // 0.04) anchors to another band it is level with and only 0.03 beside instead.
                var score = dy * 4 + dx;
                if (score < bestScore) { bestScore = score; best = i; }
            }
            return best;
        }

        // 3. Order (strict band-then-x comparisons, ties keep the caller's orientation).
        var startLine = Nearest(start);
        var endLine = Nearest(end);
        // For example, dragging right to left on one line swaps the ends, so lo is always the
        // reading-order start.
        var (lo, loLine, hi, hiLine) = startLine < endLine || (startLine == endLine && start.X <= end.X)
            ? (start, startLine, end, endLine) : (end, endLine, start, startLine);
        // 4. Selection.
        var list = words.ToList();
        // If lo lies past the end of its line, the selection starts at the first word of a later
        // line.
        var from = list.FindIndex(w => w.Line == loLine && w.Rect.MaxX > lo.X);
        if (from < 0) from = list.FindIndex(w => w.Line > loLine);
        // If hi lies before the start of its line, the selection ends at the last word of an
        // earlier line.
        var to = list.FindLastIndex(w => w.Line == hiLine && w.Rect.X < hi.X);
        if (to < 0) to = list.FindLastIndex(w => w.Line < hiLine);
        // from > to happens when both ends fall in the same gap, for example past the end of one
        // line. That gives no selection.
        if (from < 0 || to < 0 || from > to) return Array.Empty<RectD>();
        var lines = new SortedDictionary<int, RectD>();
        // The SortedDictionary keeps the returned boxes in line order.
        for (var i = from; i <= to; i++) lines[list[i].Line] = Union(lines.TryGetValue(list[i].Line, out var l) ? l : null, list[i].Rect);
        return lines.Values.ToList();
    }

    // --- the published shapes → a draw list ---

    /// <summary>The live shapes → a draw list in the canvas's unit space scaled to w×h: a spot is a soft
    /// ring, text lines are translucent yellow bands, ink is a chain of rounded segments — each faded by
    /// its alpha.</summary>
    public static DrawList Draw(IReadOnlyList<(HighlightShape Shape, double Alpha)> shapes, double w, double h)
    {
        var items = new List<DrawItem>();
        foreach (var (shape, alpha) in shapes)
        {
            if (alpha <= 0) continue;
            switch (shape)
            {
                case SpotShape spot:
                    var r = h * 0.06; // a soft round glow, 12% of the height across
                    var c = new PointD(spot.Center.X * w, spot.Center.Y * h);
                    items.Add(new RectItem(new RectD(c.X - r, c.Y - r, r * 2, r * 2))
                    {
                        Fill = Yellow.WithAlpha(0.2 * alpha), Radii = CornerRadii.Uniform(r),
                        StrokeColor = Yellow.WithAlpha(alpha), StrokeWidth = h * DefaultInkWidth * 2,
                    });
                    break;
                case TextShape text:
                    foreach (var line in text.Lines)
                    {
                        // The padding is 12% of the line's height in pixels, added on every side.
                        var pad = line.Height * 0.12 * h;
                        var rect = new RectD(line.X * w - pad, line.Y * h - pad, line.Width * w + pad * 2, line.Height * h + pad * 2);
                        items.Add(new RectItem(rect)
                        {
                            Fill = Yellow.WithAlpha(0.45 * alpha), Radii = CornerRadii.Uniform(rect.Height * 0.18),
                        });
                    }
                    break;
                case InkShape ink:
                    // The ink is at least one pixel wide, however small the stored width.
                    var width = Math.Max(1, ink.Width * h);
                    var color = ink.Color.MultiplyAlpha(alpha);
                    var segments = new List<DrawItem>();
                    for (var i = 1; i < ink.Points.Count; i++)
                    {
                        var (a, b) = (new PointD(ink.Points[i - 1].X * w, ink.Points[i - 1].Y * h),
                            new PointD(ink.Points[i].X * w, ink.Points[i].Y * h));
                        var length = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                        var mid = new PointD((a.X + b.X) / 2, (a.Y + b.Y) / 2);
                        // Each segment is built level and centred on its midpoint, then rotated
                        // about that midpoint. The extra width makes the rounded ends overlap
                        // their neighbours, so the chain looks continuous.
                        var segment = new RectItem(new RectD(mid.X - length / 2 - width / 2, mid.Y - width / 2, length + width, width))
                        { Fill = color, Radii = CornerRadii.Uniform(width / 2) };
                        segments.Add(new GroupItem(new[] { (DrawItem)segment }) { RotationDegrees = Math.Atan2(b.Y - a.Y, b.X - a.X) * 180 / Math.PI, Pivot = mid });
                    }
                    items.AddRange(segments);
                    break;
            }
        }
        return new DrawList(w, h, items);
    }

    /// <summary>A fingerprint of what `Draw` would produce (element geometry + alpha quantised to 5%), so a
    /// publish can be skipped when nothing visibly moved.</summary>
    public static string Variant(IReadOnlyList<(HighlightShape Shape, double Alpha)> shapes, double w, double h)
    {
        // The size is part of the key because Draw's pixel output depends on w and h.
        var sb = new StringBuilder().Append($"{w:0}x{h:0}|");
        var first = true;
        foreach (var (shape, alpha) in shapes)
        {
            if (!first) sb.Append(';');
            first = false;
            sb.Append(shape switch
            {
                SpotShape spot => $"s{spot.Center.X:0.###},{spot.Center.Y:0.###}",
                TextShape text => "t" + string.Join(",", text.Lines.Select(l => $"{l.X:0.###}:{l.Y:0.###}:{l.Width:0.###}")),
                InkShape ink => $"i{ink.Id:N}:{ink.Points.Count}",
                _ => "",
            });
            // Alpha is bucketed into 5% steps. For example, 0.47 becomes 9 and 0.49 becomes 10.
            sb.Append('@').Append(Math.Round(alpha * 20));
        }
        return sb.ToString();
    }
}
