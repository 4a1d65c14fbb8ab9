/*
 * Estimates the motion between two frames of the same size from ORB features. Match turns both
 * frames to gray at a reduced working scale, detects and describes keypoints, and keeps the
 * Hamming nearest-neighbour pairs that pass a ratio test. EstimateHomography fits a 3x3 matrix to
 * those pairs with RANSAC, and EstimateTranslation takes a median shift; both convert their result
 * from working-scale pixels back to source pixels. The ORB detector and matcher are shared, so
 * every estimate runs under _gate, and any failed step returns null.
 */
using OpenCvSharp;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Vision;

namespace PelvaLia.Media.Vision;

public sealed class OpenCvRegistration : IDisposable
{
    private readonly Settings _s;
    private readonly ORB _orb;
    /// <summary>
    /// Hamming distance suits the binary ORB descriptors.
    /// </summary>
    private readonly BFMatcher _matcher = new(NormTypes.Hamming);
    private readonly object _gate = new();

    public OpenCvRegistration(Settings? settings = null)
    {
        _s = settings ?? new();
        // The arguments after the feature count are: scale factor 1.2, 8 pyramid levels, edge
        // threshold 31, first level 0, WTA_K 2, Harris scoring, patch size 31 and FAST threshold
        // 20.
        _orb = ORB.Create(_s.Features, 1.2f, 8, 31, 0, 2, ORBScoreType.Harris, 31, 20);
    }

    public double[]? EstimateHomography(BgraFrame previous, BgraFrame current)
    {
        lock (_gate)
        {
            if (!Match(previous, current, out var from, out var to, out var scale)) return null;
            // Uses RANSAC with the configured reprojection threshold, at most 2000 iterations and
            // 0.995 confidence; the points are still in working-scale pixels at this step.
            using var matrix = Cv2.FindHomography(
                InputArray.Create(from), InputArray.Create(to), HomographyMethods.Ransac,
                _s.RansacReprojection, null, 2000, 0.995);
            if (matrix.Empty() || matrix.Rows != 3 || matrix.Cols != 3) return null;
            var flat = new double[9];
            // Flattens in row-major order: index i reads row i / 3 and column i % 3, so flat[5] is
            // row 1, column 2.
            for (var i = 0; i < 9; i++) flat[i] = matrix.At<double>(i / 3, i % 3);
            // Any result from the rescale other than a 9-element array counts as no estimate.
            return HomographyMath.RescaleToSource(flat, scale) is { Length: 9 } home ? home : null;
        }
    }

    public double? EstimateTranslation(BgraFrame previous, BgraFrame current)
    {
        lock (_gate)
        {
            if (!Match(previous, current, out var from, out var to, out var scale)) return null;
            var shift = HomographyMath.MedianShift(
                from.Select(p => ((double)p.X, (double)p.Y)).ToArray(),
                to.Select(p => ((double)p.X, (double)p.Y)).ToArray(), 3);
            // The shift is measured at working scale; with a scale of 0.5, a 10-pixel shift
            // becomes 20 source pixels.
            return shift is null ? null : shift.Value / scale;
        }
    }

    private bool Match(BgraFrame previous, BgraFrame current, out Point2f[] from, out Point2f[] to, out double scale)
    {
        from = to = [];
        scale = 1.0;
        // Both frames must have a positive width and the same size; otherwise scale stays 1.0 and
        // both point arrays stay empty.
        if (previous.Width <= 0 || current.Width <= 0 ||
            previous.Width != current.Width || previous.Height != current.Height) return false;

        scale = HomographyMath.WorkScale(current.Width, current.Height, _s.WorkEdge);
        using var a = Gray(previous, scale);
        using var b = Gray(current, scale);
        using var ad = new Mat();
        using var bd = new Mat();
        _orb.DetectAndCompute(a, null, out var akp, ad);
        _orb.DetectAndCompute(b, null, out var bkp, bd);
        // No descriptors, or too few keypoints in either frame, ends the match before the matcher
        // runs.
        if (ad.Empty() || bd.Empty() || akp.Length < _s.MinimumMatches || bkp.Length < _s.MinimumMatches)
            return false;

        var matches = _matcher.KnnMatch(ad, bd, 2);
        var fromList = new List<Point2f>();
        var toList = new List<Point2f>();
        foreach (var pair in matches)
        {
            // Applies the ratio test: with RatioTest 0.75 and a second-best distance of 40, the
            // best distance must be under 30 for the pair to be kept.
            if (pair.Length < 2 || pair[0].Distance >= _s.RatioTest * pair[1].Distance) continue;
            fromList.Add(akp[pair[0].QueryIdx].Pt);
            toList.Add(bkp[pair[0].TrainIdx].Pt);
        }
        // Checked again after filtering, because enough keypoints above does not guarantee enough
        // good pairs.
        if (fromList.Count < _s.MinimumMatches) return false;
        from = fromList.ToArray();
        to = toList.ToArray();
        return true;
    }

    private static Mat Gray(BgraFrame frame, double scale)
    {
        // Copies the pixels to an array, which the wrapping Mat then reads using the frame's
        // stride.
        var content = frame.Data.ToArray();
        using var wrapper = Mat.FromPixelData(frame.Height, frame.Width, MatType.CV_8UC4, content, frame.Stride);
        var gray = new Mat();
        // Rgba frames use RGBA2GRAY; every other order is converted as BGRA.
        Cv2.CvtColor(wrapper, gray, frame.Order == PixelOrder.Rgba
            ? ColorConversionCodes.RGBA2GRAY : ColorConversionCodes.BGRA2GRAY);
        if (scale >= 1.0) return gray;
        var small = new Mat();
        // Area interpolation averages pixels when shrinking; a scale of 0.5 turns 1920x1080 into
        // 960x540, and each side is kept at 1 or more.
        Cv2.Resize(gray, small,
            new Size(Math.Max(1, (int)(frame.Width * scale)), Math.Max(1, (int)(frame.Height * scale))),
            interpolation: InterpolationFlags.Area);
        gray.Dispose();
        return small;
    }

    public void Dispose() { _orb.Dispose(); _matcher.Dispose(); }

    public sealed class Settings
    {
        public int WorkEdge { get; set; } = 640;
        public int Features { get; set; } = 800;
        public float RatioTest { get; set; } = 0.75f;
        public int MinimumMatches { get; set; } = 12;
        public double RansacReprojection { get; set; } = 3.0;
    }
}
