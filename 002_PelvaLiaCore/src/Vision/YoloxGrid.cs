namespace PelvaLia.Core.Vision;

// Decode for the original Megvii YOLOX exports (yolox_s.onnx and friends).
// Those models emit raw per-scale candidates [x, y, w, h, obj, 80 class
// scores] with the grid centres and strides not applied.
public static class YoloxGrid
{
    public static readonly int[] Strides = { 8, 16, 32 };

    // 8400 anchors at 640 input.
    public static int AnchorCount(int input = 640)
        => Strides.Sum(s => (input / s) * (input / s));

    // raw: [anchors, 85], decoded in place into network-input pixel space.
    // Stops at the first row that does not fit.
    public static void Decode(Span<float> raw, int input = 640)
    {
        // Anchors run stride 8 first, each grid row-major, then 16 and 32. This must match the
        // export's row order.
        var anchor = 0;
        foreach (var stride in Strides)
        {
            var grid = input / stride;
            for (var gy = 0; gy < grid; gy++)
            {
                for (var gx = 0; gx < grid; gx++, anchor++)
                {
                    var row = anchor * 85;
                    // Only x, y, w and h must fit. Rows before an early stop stay decoded and the
                    // rest stay raw.
                    if (row + 4 > raw.Length) return;
                    raw[row]     = (raw[row] + gx) * stride;
                    raw[row + 1] = (raw[row + 1] + gy) * stride;
                    // Width and height are log-space, so a raw 0 becomes exactly one stride in
                    // pixels.
                    raw[row + 2] = MathF.Exp(raw[row + 2]) * stride;
                    raw[row + 3] = MathF.Exp(raw[row + 3]) * stride;
                    // objectness and class scores are already probabilities
                }
            }
        }
    }
}
