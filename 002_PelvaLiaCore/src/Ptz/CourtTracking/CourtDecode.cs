using PelvaLia.Core.Cameras;
using System.Runtime.InteropServices;

namespace PelvaLia.Core.Ptz.CourtTracking;

/// <summary>
/// Where one frame should be looked at: the region handed to the detector.
/// </summary>
public static class CourtCrop
{
    /// <summary>
    /// A square of side <c>max(minSide, span·W·margin)</c>, kept inside the frame, centred 
    /// on the estimate.
    /// </summary>
    public static CourtRect Plan(CourtPoint center, double span, double frameWidth, double frameHeight, double minSide, double margin)
    {
        // The side never exceeds the shorter frame edge, so the clamps below always have a
        // non-negative upper bound. Example: span 0.2, W 1920, margin 1.5 gives 576, and the cap
        // is 1080.
        var side = Math.Min(Math.Max(minSide, span * frameWidth * margin), Math.Min(frameWidth, frameHeight));
        // The centre is normalised, so it is scaled to pixels first. Clamping to frameWidth − side
        // slides the square back inside the frame: X 0.95, W 1920, side 576 gives 1536, which
        // becomes 1344.
        var x = Math.Min(Math.Max(center.X * frameWidth - side / 2, 0), frameWidth - side);
        var y = Math.Min(Math.Max(center.Y * frameHeight - side / 2, 0), frameHeight - side);

        return new CourtRect(x, y, side, side);
    }
}

/// <summary>
/// Turns what came back from the network for one crop into candidate boxes, 
/// converting from centre to corner geometry.
/// </summary>
/// <remarks>No coordinate systems in here: the caller decides which one the rectangles mean.</remarks>
public static class CourtDecode
{
    /// <summary>The network's resolution.</summary>
    public const int InputSize = 640;
    public const byte Fill = 114;
    public const int PersonClass = 0;
    public const int BallClass = 32;

    /// <summary>4 box coordinates, one objectness value, then one channel per class: <c>4 + 1 + 80 = 85</c>.</summary>
    public const int Stride = 85;

    public readonly record struct Letterbox(double Scale, int Width, int Height)
    {
        /// <summary>Fit the crop inside the network's square, without changing its proportions.</summary>
        public static Letterbox For(double sourceWidth, double sourceHeight, int input = InputSize)
        {
            // The smaller ratio makes the longer side fill the input. A 800×400 crop gives scale
            // 0.8 and 640×320; a 1080×1080 crop gives 640×640.
            var scale = Math.Min(input / sourceHeight, input / sourceWidth);
            // Truncation can round a thin crop down to zero, so each side keeps at least one
            // pixel.
            return new Letterbox(scale, Math.Max(1, (int)(sourceWidth * scale)), Math.Max(1, (int)(sourceHeight * scale)));
        }
    }

    /// <param name="Rect">In <b>crop‑canvas pixels</b>: 0…640 on each axis, origin at the top‑left. Convert with <see cref="FrameRect"/>.</param>
    public readonly record struct Candidate(CourtRect Rect, float Score, int ClassId);

    /// <summary>Intersection over union of two axis‑aligned boxes; 0 when they do not overlap.</summary>
    public static float Iou(CourtRect a, CourtRect b)
    {
        // Boxes that only touch at an edge count as not overlapping.
        if (a.Intersection(b) is not { Width: > 0, Height: > 0 } overlap) return 0;
        var intersection = (float)(overlap.Width * overlap.Height);
        var union = (float)(a.Width * a.Height + b.Width * b.Height) - intersection;

        // Guards against two zero-area boxes, which would otherwise divide by zero.
        return union > 0 ? intersection / union : 0;
    }

    /// <summary>Highest score first; discard anything overlapping a survivor of the same class by more than the threshold. Different classes never suppress each other.</summary>
    public static List<Candidate> Nms(IEnumerable<Candidate> candidates, float iouThreshold)
    {
        var kept = new List<Candidate>();
        // Survivors are compared one by one, so the cost grows with the square of the box count.
        // The sort is stable, so equal scores keep their input order.
        foreach (var candidate in candidates.OrderByDescending(c => c.Score))
            if (!kept.Any(k => k.ClassId == candidate.ClassId && Iou(k.Rect, candidate.Rect) > iouThreshold))
                kept.Add(candidate);

        return kept;
    }

    /// <summary>
    /// Crop‑canvas pixels → normalised coordinates of the <b>original frame</b> (0…1 on each axis).
    /// </summary>
    public static CourtRect FrameRect(CourtRect canvas, Letterbox letterbox, CourtRect crop, double frameWidth, double frameHeight)
    {
        double Clamp(double v) => Math.Min(1, Math.Max(0, v));

        // Dividing by the scale undoes the letterbox. No padding offset is subtracted because
        // FillInput places the image at the top-left. Example: canvas x 320, scale 0.5, crop x 600
        // gives 1240 px, which is 0.646 of a 1920 frame.
        var minX = canvas.MinX / letterbox.Scale + crop.MinX;
        var minY = canvas.MinY / letterbox.Scale + crop.MinY;
        var maxX = canvas.MaxX / letterbox.Scale + crop.MinX;
        var maxY = canvas.MaxY / letterbox.Scale + crop.MinY;
        // Boxes that reach into the padding can land outside the frame, so each edge is clamped
        // and the resulting width or height may be zero.
        var left = Clamp(minX / frameWidth);
        var top = Clamp(minY / frameHeight);
        var right = Clamp(maxX / frameWidth);
        var bottom = Clamp(maxY / frameHeight);

        return new CourtRect(left, top, right - left, bottom - top);
    }

    /// <param name="anchors"><paramref name="count"/> runs of <see cref="Stride"/> floats, one run per anchor.</param>
    public static List<Candidate> Decode(ReadOnlySpan<float> anchors, int count, float ballConfidence, float personConfidence, float iouThreshold = 0.45f)
    {
        // An anchor below both thresholds is dropped before the 80-class scan.
        var visibleThreshold = Math.Min(ballConfidence, personConfidence);
        var candidates = new List<Candidate>();

        for (var i = 0; i < count; i++)
        {
            // The caller must pass a count with count·Stride ≤ anchors.Length, or the slice
            // throws.
            var anchor = anchors.Slice(i * Stride, Stride);
            var objectness = anchor[4];
            if (objectness < visibleThreshold) continue;

            var best = 0; // argmax over all 80, so a phone or a sports ball can never decode as a player
            var score = anchor[5];
            // Class 0 seeds the search, and only a strictly higher score replaces it, so a tie
            // stays with the lower class index.
            for (var c = 1; c < 80; c++)
                if (anchor[5 + c] > score)
                {
                    score = anchor[5 + c];
                    best = c;
                }

            // a player must clear the person threshold, a ball the ball threshold
            var confidence = objectness * score;
            if (!((best == PersonClass && confidence >= personConfidence) ||
                  (best == BallClass && confidence >= ballConfidence))) continue;

            double width = anchor[2];
            double height = anchor[3];
            // The network gives the centre and size. Centre x 320 with width 40 gives a left edge
            // of 300.
            candidates.Add(new Candidate(new CourtRect(anchor[0] - width / 2, anchor[1] - height / 2, width, height), confidence, best));
        }

        return Nms(candidates, iouThreshold);
    }

    /// <summary>Bilinearly resample the crop into the top‑left of the network's input as three channel planes, padding the rest with <see cref="Fill"/>.</summary>
    /// <param name="blue">Byte offset of the blue channel within each 4‑byte source pixel.</param>
    /// <param name="green">Byte offset of the green channel within each 4‑byte source pixel.</param>
    /// <param name="red">Byte offset of the red channel within each 4‑byte source pixel.</param>
    public static void FillInput(ReadOnlySpan<byte> source, int rowBytes, int sourceWidth, int sourceHeight, Letterbox letterbox, Span<float> destination, int blue = 0, int green = 1, int red = 2)
    {
        const int size = InputSize;
        var plane = size * size;
        // The whole three planes are filled first, so everything outside letterbox.Width × Height
        // keeps Fill. The destination needs at least 3·640·640 floats.
        destination.Slice(0, plane * 3).Fill(Fill);

        // half‑pixel centres on both ends: a width of exactly 1 then points at the only column instead of reading past the end
        var scaleX = (double)sourceWidth / letterbox.Width;
        var scaleY = (double)sourceHeight / letterbox.Height;
        // Column taps and weights are computed once and reused on every row.
        var x0 = new int[letterbox.Width];
        var x1 = new int[letterbox.Width];
        var fx = new float[letterbox.Width];
        for (var x = 0; x < letterbox.Width; x++)
        {
            // Example: scale 2 at x = 0 gives position 0.5, blending columns 0 and 1 equally.
            var position = (x + 0.5) * scaleX - 0.5;
            var floor = Math.Floor(position);
            // Taps past either edge repeat the border column. When upsampling, position −0.25
            // clamps both taps to column 0.
            x0[x] = Math.Min(Math.Max((int)floor, 0), sourceWidth - 1);
            x1[x] = Math.Min(Math.Max((int)floor + 1, 0), sourceWidth - 1);
            fx[x] = (float)(position - floor);
        }
        // Plane order follows this array: blue first, then green, then red.
        Span<int> channelBytes = stackalloc int[3] { blue, green, red };

        for (var y = 0; y < letterbox.Height; y++)
        {
            var position = (y + 0.5) * scaleY - 0.5;
            var floor = Math.Floor(position);
            // Rows advance by rowBytes, not width·4, so padded rows are read correctly.
            var row0 = Math.Min(Math.Max((int)floor, 0), sourceHeight - 1) * rowBytes;
            var row1 = Math.Min(Math.Max((int)floor + 1, 0), sourceHeight - 1) * rowBytes;
            var fy = (float)(position - floor);

            for (var x = 0; x < letterbox.Width; x++)
            {
                var offset0 = x0[x] * 4;
                var offset1 = x1[x] * 4;
                var wx = fx[x];
                var output = y * size + x;

                for (var c = 0; c < 3; c++)
                {
                    var b = channelBytes[c];
                    var top = source[row0 + offset0 + b] * (1 - wx) + source[row0 + offset1 + b] * wx;
                    var bottom = source[row1 + offset0 + b] * (1 - wx) + source[row1 + offset1 + b] * wx;
                    // Values stay in the 0…255 byte range; nothing is normalised here.
                    destination[c * plane + output] = top * (1 - fy) + bottom * fy;
                }
            }
        }
    }
}
