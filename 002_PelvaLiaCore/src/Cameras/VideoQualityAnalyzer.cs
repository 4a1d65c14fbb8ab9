/*
 * Scores a BGRA frame for brightness, sharpness and motion, where 1.0 means fine and lower means
 * worse. The brightness and motion checks keep counters across calls, so one analyzer should see
 * one stream's frames in order. A long run of dark or identical frames lowers the score further.
 */
using System;

namespace PelvaLia.Core.Cameras;

public record struct QualityBreakdown
{
    public double Brightness { get; set; }
    public double Motion { get; set; }
    public double Sharpness { get; set; }
    public double FrameDifference { get; set; }
    public bool StaticScene { get; set; }

    /// <summary>
    /// Motion stays 1.0 and FrameDifference stays 0 when Analyze gets no previous frame.
    /// </summary>
    public static QualityBreakdown Initial => new() { Brightness = 1.0, Motion = 1.0, Sharpness = 1.0 };
}

public sealed class VideoQualityAnalyzer
{
    private const int FrozenThreshold = 10;
    private const double BlackThreshold = 0.05;

    private ulong _previousHash;
    private int _frozenCount;
    private int _blackCount;

    public QualityBreakdown Analyze(BgraFrame frame, BgraFrame? previous)
    {
        var breakdown = QualityBreakdown.Initial;
        breakdown.Brightness = AnalyzeBrightness(frame);
        breakdown.Sharpness = AnalyzeSharpness(frame);

        if (previous.HasValue)
        {
            breakdown.Motion = AnalyzeMotion(frame, previous.Value);
            breakdown.FrameDifference = FrameDifference(frame, previous.Value);
        }

        return breakdown;
    }

    private double AnalyzeBrightness(BgraFrame f)
    {
        var raw = f.Data.Span;
        double sum = 0;
        int count = 0;
        for (int y = 0; y < f.Height; y += 20)
        for (int x = 0; x < f.Width; x += 20)
        {
            // Rows are Stride bytes apart and each pixel is 4 bytes: B, G, R, A.
            int i = y * f.Stride + x * 4;
            if (i + 3 < raw.Length)
            {
                // Luma from R (i+2), G (i+1) and B (i), scaled to 0..1.
                sum += (0.299 * raw[i + 2] + 0.587 * raw[i + 1] + 0.114 * raw[i]) / 255.0;
                count++;
            }
        }
        double avg = count > 0 ? sum / count : 0;
        if (avg < BlackThreshold)
        {
            _blackCount++;
            // The first five dark frames in a row score 0.3, and from the sixth on they score 0.0.
            // Any brighter frame resets the run.
            return _blackCount > 5 ? 0.0 : 0.3;
        }
        _blackCount = 0;
        return 1.0;
    }

    private double AnalyzeMotion(BgraFrame cur, BgraFrame prev)
    {
        ulong hash = HashFrame(cur);
        // A matching sample hash counts as frozen. Such frames score 0.7 up to ten in a row and
        // 0.1 after that.
        if (hash == _previousHash)
        {
            _frozenCount++;
            return _frozenCount > FrozenThreshold ? 0.1 : 0.7;
        }

        double diff = FrameDifference(cur, prev);
        _frozenCount = 0;
        _previousHash = hash;
        // A big change lowers the score: a difference above 0.5 gives 0.4, and above 0.3 gives
        // 0.7.
        if (diff > 0.5) return 0.4;
        if (diff > 0.3) return 0.7;
        return 1.0;
    }

    public static ulong HashFrame(BgraFrame f)
    {
        var raw = f.Data.Span;
        ulong hash = 0;
        // Only every 50th pixel feeds the base-31 hash, so changes between sample points are not
        // seen.
        for (int y = 0; y < f.Height; y += 50)
        for (int x = 0; x < f.Width; x += 50)
        {
            int i = y * f.Stride + x * 4;
            if (i + 2 < raw.Length)
            {
                hash = hash * 31 + raw[i];
                hash = hash * 31 + raw[i + 1];
                hash = hash * 31 + raw[i + 2];
            }
        }
        return hash;
    }

    public static double FrameDifference(BgraFrame a, BgraFrame b)
    {
        var ra = a.Data.Span;
        var rb = b.Data.Span;
        int w = Math.Min(a.Width, b.Width);
        int h = Math.Min(a.Height, b.Height);
        double sum = 0;
        int count = 0;
        for (int y = 0; y < h; y += 30)
        for (int x = 0; x < w; x += 30)
        {
            int ia = y * a.Stride + x * 4;
            int ib = y * b.Stride + x * 4;
            if (ia + 2 < ra.Length && ib + 2 < rb.Length)
            {
                int d = Math.Abs(ra[ia] - rb[ib]) + Math.Abs(ra[ia + 1] - rb[ib + 1]) +
                        Math.Abs(ra[ia + 2] - rb[ib + 2]);
                // 765 is 3×255, so each sample lies in 0..1. For example, black against white
                // gives 1.0.
                sum += d / 765.0;
                count++;
            }
        }
        return count > 0 ? sum / count : 0;
    }

    private static double AnalyzeSharpness(BgraFrame f)
    {
        var raw = f.Data.Span;
        double sum = 0;
        int count = 0;
        // The 20-pixel border keeps the neighbour reads one pixel away inside the frame.
        for (int y = 20; y < f.Height - 20; y += 20)
        for (int x = 20; x < f.Width - 20; x += 20)
        {
            int i = y * f.Stride + x * 4;
            int gx = raw[i - 4 + 1] - raw[i + 4 + 1];
            int gy = raw[i - f.Stride + 1] - raw[i + f.Stride + 1];
            sum += Math.Sqrt(gx * gx + gy * gy);
            count++;
        }
        double avg = count > 0 ? sum / count : 0;
        // Green-channel gradient: gx 3 and gy 4 give 5, which scores 0.6, since only averages
        // under 5 get 0.3.
        if (avg < 5.0) return 0.3;
        if (avg < 10.0) return 0.6;
        return 1.0;
    }
}
