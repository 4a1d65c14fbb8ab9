using PelvaLia.Core.Ptz.CourtTracking;

namespace PelvaLia.Core.Vision;

// YuNet anchor-free decode.  For each stride level s with grid (h/s, w/s):
//   cx = (i % (W/s) + bbox[0]) * s,   cy = (i / (W/s) + bbox[1]) * s
//   w  = exp(bbox[2]) * s,            h  = exp(bbox[3]) * s
//   kp[k] = (i % (W/s) + kps[2k]) * s,  (i / (W/s) + kps[2k+1]) * s
// score = sqrt(cls[i] * obj[i]), thresholded then NMS'd at IoU 0.3.
//
// Output rows follow the detector: x, y, w, h, 5 landmarks (x, y), score.
public static class YuNetDecoder
{
    /// <summary>
    /// Index i here is level i in the cls, obj, bbox and kps arrays.
    /// </summary>
    public static readonly int[] Strides = { 8, 16, 32 };

    // outputs[stride] holds cls, obj, bbox (4/pos) and kps (10/pos) batches.
    public static List<float[]> Decode(float[][] cls, float[][] obj, float[][] bbox,
        float[][] kps, int inputWidth, int inputHeight, float scoreThreshold = 0.6f,
        float iouThreshold = 0.3f)
    {
        var candidates = new List<(float[] det, float score)>();
        for (var level = 0; level < Strides.Length; level++)
        {
            var s = Strides[level];
            // Integer division drops partial cells. At 640x480 the grids are 80x60, 40x30 and
            // 20x15.
            var wLevel = inputWidth / s;
            var hLevel = inputHeight / s;
            for (var row = 0; row < hLevel; row++)
            {
                for (var col = 0; col < wLevel; col++)
                {
                    // Anchors are row-major within each level.
                    var anchor = row * wLevel + col;
                    // Clamping keeps the product in [0, 1] for the square root. For example, cls
                    // 0.9 and obj 0.4 give sqrt(0.36) = 0.6, which passes the default.
                    var score = MathF.Sqrt(
                        Math.Clamp(cls[level][anchor], 0f, 1f) *
                        Math.Clamp(obj[level][anchor], 0f, 1f));
                    if (score < scoreThreshold)
                        continue;
                    var b = bbox[level].AsSpan(anchor * 4, 4);
                    float cx = (col + b[0]) * s;
                    float cy = (row + b[1]) * s;
                    float w = MathF.Exp(b[2]) * s;
                    float h = MathF.Exp(b[3]) * s;
                    // 0-3 are the box's top-left corner and size, 4-13 the five landmark x, y
                    // pairs, and 14 the score.
                    var det = new float[15];
                    det[0] = cx - w / 2;
                    det[1] = cy - h / 2;
                    det[2] = w;
                    det[3] = h;
                    var k = kps[level].AsSpan(anchor * 10, 10);
                    for (var p = 0; p < 5; p++)
                    {
                        // Landmarks are cell offsets times stride, with no exp applied.
                        det[4 + p * 2] = (col + k[p * 2]) * s;
                        det[5 + p * 2] = (row + k[p * 2 + 1]) * s;
                    }
                    det[14] = score;
                    candidates.Add((det, score));
                }
            }
        }
        var nms = new List<float[]>();
        // Greedy highest-first. The ordering is stable, so equal scores keep discovery order with
        // stride 8 first.
        foreach (var (det, _) in candidates.OrderByDescending(c => c.score))
        {
            var keep = true;
            var rect = new CourtRect(det[0], det[1], det[2], det[3]);
            foreach (var kept in nms)
            {
                // Strictly greater, so an IoU exactly at the threshold is kept. Boxes from
                // different levels suppress one another.
                if (CourtDecode.Iou(new CourtRect(kept[0], kept[1], kept[2], kept[3]), rect) > iouThreshold)
                {
                    keep = false;
                    break;
                }
            }
            if (keep)
                nms.Add(det);
        }
        return nms;
    }

    // Map a network-input-space detection back to the grabbed frame by
    // dividing every coordinate by scale; the score is kept as it is.
    public static float[] ToFrame(float[] row, double scale)
    {
        // row needs at least 15 values. Anything past index 14 stays 0.
        var o = new float[row.Length];
        // Sizes divide by the same factor. No offset is removed, so this fits only a plain resize
        // from the origin. At scale 0.5, x = 100 maps to 200.
        for (var i = 0; i < 14; i++)
            o[i] = (float)(row[i] / scale);
        o[14] = row[14];
        return o;
    }
}
