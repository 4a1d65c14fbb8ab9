using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelvaLia.Core.Sports;

/// <summary>
/// Play review (challenge). A low-bitrate proxy of recent program video is sent to
/// reviewing devices and marked up there, and a ruling goes back on air.
/// </summary>
public sealed class PlayReviewSettings : ITolerant
{
    public PlayReviewRuleSet RuleSet { get; set; }
    public PlayReviewCustomRules Custom { get; set; } = new();
    public double ClockSeconds { get; set; } = 120;
    public bool ClockOnAir { get; set; } = true;
    public string BugText { get; set; } = "UNDER REVIEW";
    public double RulingOnAirSeconds { get; set; } = 5;
    /// <summary>Seconds before the flagged action that the clip starts.</summary>
    public double PreRollSeconds { get; set; } = 1;
    /// <summary>Seconds of material to fall back to when the device gave no valid action time.</summary>
    public double LookbackSeconds { get; set; } = 15;
    public int MaxAngles { get; set; } = 4;
    /// <summary>Downscaled proxy long edge.</summary>
    public int ProxyLongSide { get; set; } = 960;
    public double ProxyBudgetMB { get; set; } = 12;
    public double ProxyKeyframeSeconds { get; set; } = 0.5;
    public int ChunkKB { get; set; } = 3072;
    public double StateReportSeconds { get; set; } = 0.1;
    public double QuietSeconds { get; set; } = 3;
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

    public static readonly (double Min, double Max) ClockRange = (15, 600);
    public static readonly (double Min, double Max) RulingRange = (1, 30);
    public static readonly (double Min, double Max) PreRollRange = (0, 10);
    public static readonly (double Min, double Max) LookbackRange = (3, 120);
    public static readonly (int Min, int Max) ChunkRange = (256, 6000);
    public static readonly (double Min, double Max) BudgetRange = (1, 40);
    public static readonly (double Min, double Max) KeyframeRange = (0.1, 2);
    public static readonly (int Min, int Max) AnglesRange = (1, 8);
    public static readonly (int Min, int Max) LongSideRange = (320, 1920);
    public static readonly (double Min, double Max) ReportRange = (0.03, 1);
    public static readonly (double Min, double Max) QuietRange = (1, 30);

    /// <summary>
    /// Range limits are not applied on load; only Clamped applies them.
    /// </summary>
    public static PlayReviewSettings FromJson(JsonElement? e) => Normalize(TolerantJson.Read<PlayReviewSettings>(e));

    static PlayReviewSettings Normalize(PlayReviewSettings s)
    {
        s.Custom.Normalized();
        return s;
    }

    public JsonElement ToJson() => TolerantJson.ToJson(this);

    public PlayReviewSettings Clamped()
    {
        // MemberwiseClone is shallow, so Extra still refers to the same dictionary as the
        // original.
        var c = (PlayReviewSettings)MemberwiseClone();
        // Rebuild the custom rules rather than carrying the original through by reference.
        c.Custom = new PlayReviewCustomRules { ChallengesPerTeam = Custom.ChallengesPerTeam, KeepChallengeWhenWon = Custom.KeepChallengeWhenWon, Rulings = Custom.Rulings.ToList() };
        c.ClockSeconds = TolerantJson.Clamp(ClockSeconds, ClockRange.Min, ClockRange.Max);
        c.RulingOnAirSeconds = TolerantJson.Clamp(RulingOnAirSeconds, RulingRange.Min, RulingRange.Max);
        c.PreRollSeconds = TolerantJson.Clamp(PreRollSeconds, PreRollRange.Min, PreRollRange.Max);
        c.LookbackSeconds = TolerantJson.Clamp(LookbackSeconds, LookbackRange.Min, LookbackRange.Max);
        c.MaxAngles = TolerantJson.Clamp(MaxAngles, AnglesRange.Min, AnglesRange.Max);
        c.ProxyLongSide = TolerantJson.Clamp(ProxyLongSide, LongSideRange.Min, LongSideRange.Max);
        c.ProxyBudgetMB = TolerantJson.Clamp(ProxyBudgetMB, BudgetRange.Min, BudgetRange.Max);
        c.ProxyKeyframeSeconds = TolerantJson.Clamp(ProxyKeyframeSeconds, KeyframeRange.Min, KeyframeRange.Max);
        c.ChunkKB = TolerantJson.Clamp(ChunkKB, ChunkRange.Min, ChunkRange.Max);
        c.StateReportSeconds = TolerantJson.Clamp(StateReportSeconds, ReportRange.Min, ReportRange.Max);
        c.QuietSeconds = TolerantJson.Clamp(QuietSeconds, QuietRange.Min, QuietRange.Max);
        // The custom challenge count is held to 0..10 on the copy only.
        c.Custom.ChallengesPerTeam = TolerantJson.Clamp(Custom.ChallengesPerTeam, 0, 10);
        // Blank bug text reverts to the default caption.
        if (string.IsNullOrWhiteSpace(c.BugText)) c.BugText = new PlayReviewSettings().BugText;
        return c;
    }

    /// <summary>
    /// Each read clamps a fresh copy, so an out-of-range stored value never reaches the transfer.
    /// For example, 3072 KB gives 3,145,728 bytes.
    /// </summary>
    [JsonIgnore] public int ChunkBytes => Clamped().ChunkKB * 1024;
    /// <summary>
    /// Megabytes here are decimal: 12 gives 12,000,000 bytes.
    /// </summary>
    [JsonIgnore] public long ProxyBudgetBytes => (long)(Clamped().ProxyBudgetMB * 1_000_000);
}

/// <summary>
/// What a reviewing device is showing: the focused angle, the layout, per-tile zoom,
/// the playback time and rate, and the strokes drawn.
///
/// Zoom rectangles are fractional parts of the source frame and the time is seconds
/// into the clip. None of it is a pixel count, so every screen reconstructs the same
/// picture into its own frame.
/// </summary>
public sealed class PlayReviewViewState
{
    public const string KeyReviewId = "reviewId";
    public const string KeySequence = "seq";
    public const string KeyAngle = "angle";
    public const string KeyLayout = "layout";
    public const string KeyGrid = "grid";
    public const string KeyTime = "time";
    public const string KeyRate = "rate";
    public const string KeyZoom = "zoom";
    public const string KeyStrokes = "strokes";

    public static readonly Compositing.RectD FullPicture = new(0, 0, 1, 1);

    public Guid ReviewId { get; init; }
    public int Sequence { get; init; }
    public int FocusedAngle { get; init; }
    public PlayReviewLayout Layout { get; init; }
    public IReadOnlyList<int> GridAngles { get; init; } = Array.Empty<int>();
    /// <summary>Only tiles that have been panned or zoomed; absence means the whole picture.</summary>
    public IReadOnlyDictionary<int, Compositing.RectD> Zooms { get; init; } = new Dictionary<int, Compositing.RectD>();
    public double Time { get; init; }
    public double Rate { get; init; }
    public IReadOnlyList<PlayReviewStroke> Strokes { get; init; } = Array.Empty<PlayReviewStroke>();

    /// <summary>
    /// For grid layouts the enum value is the tile count. A grid list shorter than that yields
    /// fewer tiles.
    /// </summary>
    public IReadOnlyList<int> TileAngles =>
        Layout == PlayReviewLayout.Single ? new[] { FocusedAngle } : GridAngles.Take((int)Layout).ToList();

    public Compositing.RectD ZoomFor(int angle) => Zooms.TryGetValue(angle, out var z) ? z : FullPicture;

    /// <summary>
    /// Zoom entries are sorted by angle and full-picture entries are left out, so equal states
    /// encode to the same text.
    /// </summary>
    public Dictionary<string, string> Payload() => new()
    {
        [KeyReviewId] = ReviewId.ToString("D").ToUpperInvariant(),
        [KeySequence] = Sequence.ToString(System.Globalization.CultureInfo.InvariantCulture),
        [KeyAngle] = FocusedAngle.ToString(System.Globalization.CultureInfo.InvariantCulture),
        [KeyLayout] = ((int)Layout).ToString(System.Globalization.CultureInfo.InvariantCulture),
        [KeyGrid] = string.Join(",", GridAngles),
        [KeyTime] = PlayReviewWire.Number(Time),
        [KeyRate] = PlayReviewWire.Number(Rate),
        [KeyZoom] = string.Join(";", Zooms.Keys.OrderBy(k => k)
            .Where(a => Zooms[a] != FullPicture)
            .Select(a => $"{a}:{PlayReviewWire.Number(Zooms[a].MinX)},{PlayReviewWire.Number(Zooms[a].MinY)},{PlayReviewWire.Number(Zooms[a].Width)},{PlayReviewWire.Number(Zooms[a].Height)}")),
        [KeyStrokes] = EncodeStrokes(Strokes)
    };

    // -------------------------------------------------------------------
    // Strokes.
    //
    // A stroke is recorded as where on the *source frame* the mark was made
    // -- 0..1 in each axis -- so every screen agrees to pixel rounding no
    // matter what crop it is showing or how large.
    // -------------------------------------------------------------------

    static double? D(string s) => double.TryParse(s, System.Globalization.NumberStyles.Float,
        System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
    static int? I(string? s) => int.TryParse(s, System.Globalization.NumberStyles.AllowLeadingSign,
        System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>angle,colour,width,x,y,x,y;angle,colour,width,x,y</summary>
    public static string EncodeStrokes(IEnumerable<PlayReviewStroke> strokes)
    {
        var groups = new List<string>();
        foreach (var k in strokes)
        {
            // Strokes without points are not sent; the decoder would reject them anyway.
            if (k.Points.Count == 0) continue;
            var parts = new List<string> { k.Angle.ToString(System.Globalization.CultureInfo.InvariantCulture),
                k.ColorHex.Replace("#", ""), PlayReviewWire.Number(k.Width) };
            foreach (var p in k.Points) { parts.Add(PlayReviewWire.Number(p.X)); parts.Add(PlayReviewWire.Number(p.Y)); }
            groups.Add(string.Join(",", parts));
        }
        return string.Join(";", groups);
    }

    public static List<PlayReviewStroke> DecodeStrokes(string text)
    {
        var result = new List<PlayReviewStroke>();
        foreach (var g in text.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var f = g.Split(',');
            // A stroke needs the angle, colour and width plus at least one x,y pair, and the
            // coordinates must come in whole pairs.
            if (f.Length < 5 || (f.Length - 3) % 2 != 0) continue;
            if (I(f[0]) is not { } angle || D(f[2]) is not { } width || f[1].Length != 6) continue;
            if (!uint.TryParse(f[1], System.Globalization.NumberStyles.AllowHexSpecifier,
                    System.Globalization.CultureInfo.InvariantCulture, out _)) continue;
            var numbers = f.Skip(3).Select(D).Where(v => v != null).Select(v => v!.Value).ToList();
            // If any coordinate fails to parse, the whole stroke is dropped rather than shifting
            // the later pairs out of step.
            if (numbers.Count != f.Length - 3) continue;
            var points = new List<Compositing.PointD>();
            for (int i = 0; i < numbers.Count; i += 2) points.Add(new(numbers[i], numbers[i + 1]));
            // A negative width becomes 0, and the colour is stored in upper case without a leading
            // '#'.
            result.Add(new(angle, f[1].ToUpperInvariant(), Math.Max(0, width), points));
        }
        return result;
    }

    public static Compositing.RectD? ClampedZoom(Compositing.RectD r)
    {
        if (!double.IsFinite(r.Width) || !double.IsFinite(r.Height) || !double.IsFinite(r.X) || !double.IsFinite(r.Y))
            return null;
        // Width and height are held to 0.02..1. Non-finite input returns null, so that zoom entry
        // is skipped.
        double w = Math.Min(1, Math.Max(0.02, r.Width)), h = Math.Min(1, Math.Max(0.02, r.Height));
        // The origin is pulled back so the rectangle stays inside the frame. For example, x 0.9
        // with width 0.3 becomes x 0.7.
        double x = Math.Min(1 - w, Math.Max(0, r.X)), y = Math.Min(1 - h, Math.Max(0, r.Y));
        return new(x, y, w, h);
    }

    public static PlayReviewViewState? FromPayload(IReadOnlyDictionary<string, string> p)
    {
        string Get(string k) => p.TryGetValue(k, out var v) ? v : "";
        // Only the review id and a finite time are required; every other field falls back to a
        // default.
        if (!p.TryGetValue(KeyReviewId, out var id) || !Guid.TryParse(id, out var review)) return null;
        if (!p.TryGetValue(KeyTime, out var t) || D(t) is not { } time || !double.IsFinite(time)) return null;
        // An unknown or missing layout becomes Single.
        int layoutRaw = I(Get(KeyLayout)) is { } l && Enum.IsDefined(typeof(PlayReviewLayout), l) ? l : (int)PlayReviewLayout.Single;
        var rate = D(Get(KeyRate)) ?? 0;
        var zooms = new Dictionary<int, Compositing.RectD>();
        foreach (var entry in Get(KeyZoom).Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var bits = entry.Split(':', StringSplitOptions.RemoveEmptyEntries);
            if (bits.Length != 2 || I(bits[0]) is not { } angle) continue;
            var n = bits[1].Split(',', StringSplitOptions.RemoveEmptyEntries).Select(D)
                .Where(v => v != null).Select(v => v!.Value).ToArray();
            if (n.Length != 4 || ClampedZoom(new(n[0], n[1], n[2], n[3])) is not { } z) continue;
            zooms[angle] = z;
        }
        return new PlayReviewViewState
        {
            ReviewId = review,
            Sequence = I(Get(KeySequence)) ?? 0,
            FocusedAngle = Math.Max(0, I(Get(KeyAngle)) ?? 0),
            Layout = (PlayReviewLayout)layoutRaw,
            GridAngles = Get(KeyGrid).Split(',', StringSplitOptions.RemoveEmptyEntries).Select(I)
                .Where(v => v != null).Select(v => v!.Value).Where(a => a >= 0).ToList(),
            Time = Math.Max(0, time),
            Rate = double.IsFinite(rate) ? Math.Max(0, rate) : 0,
            Zooms = zooms,
            Strokes = DecodeStrokes(Get(KeyStrokes))
        };
    }

    /// <summary>Where a source point lands on a tile showing <paramref name="zoom"/>.</summary>
    public static Compositing.PointD TilePoint(Compositing.PointD p, Compositing.RectD zoom, Compositing.RectD dest)
    {
        // The 0.0001 floor avoids dividing by zero. With zoom (0.25,0.25,0.5,0.5), source point
        // (0.5,0.5) gives u = v = 0.5, the tile centre. Points outside the zoom land outside the
        // tile.
        double u = (p.X - zoom.X) / Math.Max(0.0001, zoom.Width);
        double v = (p.Y - zoom.Y) / Math.Max(0.0001, zoom.Height);
        return new(dest.X + u * dest.Width, dest.Y + v * dest.Height);
    }

    /// <summary>
    /// Where playback is now, from a reported time and how fast it was advancing.
    /// Between reports the time is extrapolated at the last reported rate, and held
    /// to the clip's duration when that is known.
    /// </summary>
    public double ExpectedTime(double secondsSinceReport, double duration)
    {
        // Negative elapsed time counts as zero. For example, Time 4 at Rate 0.5, two seconds
        // later, gives 5.
        var t = Time + Rate * Math.Max(0, secondsSinceReport);
        // A duration of zero or less means unknown, and then the time is not capped.
        return duration > 0 ? Math.Min(duration, t) : t;
    }
}

/// <summary>
/// What a proxy costs to send. The rate is 0.1 bits per pixel per frame, held to a
/// share of the budget spread over the clip's duration.
/// </summary>
public sealed record PlayReviewProxyPlan(int Width, int Height, int BitRate)
{
    public const double BitsPerPixel = 0.1;
    /// <summary>
    /// The floor the rate is allowed to reach. Below this, resolution is given up
    /// instead, down to <see cref="MinimumLongSide"/>.
    /// </summary>
    public const double MinimumBitsPerPixel = 0.03;
    public const double BudgetShare = 0.9;
    public const int MinimumLongSide = 320;

    public static PlayReviewProxyPlan Make(int sourceWidth, int sourceHeight, double durationSeconds,
        double frameRate, int longSide, long budgetBytes)
    {
        // A missing or non-positive frame rate is taken as 30.
        double fps = frameRate > 0 ? frameRate : 30;
        double duration = Math.Max(durationSeconds, 0.1);   // a zero-length clip still gets treated as something
        int sourceLong = Math.Max(1, Math.Max(sourceWidth, sourceHeight));
        // The target never upscales past the source long side, and it never goes below 320 unless
        // the source itself is smaller.
        int target = Math.Min(sourceLong, Math.Max(MinimumLongSide, longSide));
        // Bits per second the clip may use. For example, a 12 MB budget over a 10 s clip gives
        // 12,000,000 * 8 * 0.9 / 10 = 8,640,000 bits/s.
        double bitsBudget = Math.Max(0, budgetBytes) * 8.0 * BudgetShare / duration;

        while (true)
        {
            double scale = (double)target / sourceLong;
            // Each side is scaled, rounded down to an even number and kept at least 2, so
            // 1920x1080 at a target of 960 gives 960x540.
            int w = Math.Max(2, (int)(sourceWidth * scale) & ~1), h = Math.Max(2, (int)(sourceHeight * scale) & ~1);
            double want = (double)w * h * fps;
            double rate = Math.Min(want * BitsPerPixel, bitsBudget);
            // At 960x540 and 30 fps, want is 15,552,000 pixels/s. That asks for 1,555,200 bits/s,
            // and the plan is accepted if the budget allows at least 466,560. The loop always
            // ends, because target shrinks by a quarter each pass until it reaches the minimum
            // long side.
            if (rate >= want * MinimumBitsPerPixel || target <= MinimumLongSide)
                return new(w, h, Math.Max(1, (int)rate));
            // Too few bits per pixel at this size: drop resolution and try again.
            target = Math.Max(MinimumLongSide, (int)(target * 0.75));
        }
    }

    public int EstimatedBytes(double durationSeconds) => (int)(BitRate / 8.0 * Math.Max(0, durationSeconds));
}

/// <summary>How a proxy travels: byte ranges of at most one chunk each.</summary>
public static class PlayReviewChunks
{
    public static List<(int Start, int End)> Ranges(int totalBytes, int chunkBytes)
    {
        var ranges = new List<(int Start, int End)>();
        // A total of zero or less yields no ranges.
        if (totalBytes <= 0) return ranges;
        int size = Math.Max(1, chunkBytes);
        // End is exclusive. For example, 7,000,000 bytes in 3,145,728-byte chunks gives
        // (0,3145728), (3145728,6291456), (6291456,7000000). A chunk size of zero or less is
        // treated as 1.
        for (int offset = 0; offset < totalBytes; offset += size)
            ranges.Add((offset, Math.Min(totalBytes, offset + size)));
        return ranges;
    }
}

/// <summary>Collects numbered pieces back into one file, tolerating reordering.</summary>
public sealed class PlayReviewClipAssembler
{
    readonly Dictionary<int, byte[]> _parts = new();
    public int Count { get; }
    /// <summary>
    /// A negative count becomes 0. Such an assembler is never complete, so Assembled returns null.
    /// </summary>
    public PlayReviewClipAssembler(int count) => Count = Math.Max(0, count);

    public bool Add(int index, byte[] data)
    {
        // Out-of-range or repeated indices are refused, so the first copy of a piece wins.
        if (index < 0 || index >= Count || _parts.ContainsKey(index)) return false;
        _parts[index] = data;
        return true;
    }

    public bool IsComplete => Count > 0 && _parts.Count == Count;
    public IReadOnlyList<int> Missing => Enumerable.Range(0, Count).Where(i => !_parts.ContainsKey(i)).ToList();

    public byte[]? Assembled()
    {
        if (!IsComplete) return null;
        using var stream = new MemoryStream();
        // Pieces are written in index order whatever order they arrived in.
        for (int i = 0; i < Count; i++) stream.Write(_parts[i]);
        return stream.ToArray();
    }
}

/// <summary>
/// The span of live material a review covers: from a little before the action up to
/// now, or the lookback behind now when no usable action time is known. The action
/// time is only used when it lies before now and within what the buffer still holds,
/// and the span never starts before the oldest buffered material.
/// </summary>
public static class PlayReviewWindow
{
    public static (double Start, double End)? Window(double now, double? actionStart,
        double preRoll, double lookback, double? bufferOldest)
    {
        // With no buffer, or with now not after the oldest material, there is no window.
        if (bufferOldest is not { } oldest || now <= oldest) return null;
        // Lookback is at least 0.1 s.
        double start = now - Math.Max(0.1, lookback);
        // The action time is used only if it lies before now and is still buffered. Pre-roll may
        // then reach before the buffer, which the next line trims. For example, now 100, oldest
        // 80, action 95 and pre-roll 1 give (94,100). Action 70 falls back to the 15 s lookback
        // and gives (85,100).
        if (actionStart is { } a && a < now && a >= oldest)
            start = a - Math.Max(0, preRoll);
        return (Math.Max(oldest, start), now);
    }
}
