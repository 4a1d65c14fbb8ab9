using System.Collections.Generic;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Ptz.CourtTracking;

namespace PelvaLia.Core.Vision;

// The keying pipeline's view of people and animals, backed by the pinned
// YOLOX-s detector.  Boxes come back in frame pixel coordinates after the
// letterbox has been mapped out and the box clamped to the frame.
public sealed class YoloxObjectDetector
{
    // COCO class ids.
    public const int CatClass = 15;   // 'cat'
    public const int DogClass = 16;   // 'dog'

    private readonly PelvaLia.Core.Ptz.CourtTracking.ICourtModelRunner _runner;
    private readonly YoloxDetectionSettings _settings;
    private readonly float[] _input;
    /// <summary>
    /// _input is one buffer reused by every call, and the lock stops concurrent Detect calls from
    /// overwriting it mid-run.
    /// </summary>
    private readonly object _gate = new();

    public YoloxObjectDetector(PelvaLia.Core.Ptz.CourtTracking.ICourtModelRunner runner,
        YoloxDetectionSettings? settings = null)
    {
        _runner = runner;
        _settings = settings ?? new YoloxDetectionSettings();
        // NCHW float32 at 640: 1 * 3 * 640 * 640 = 1 228 800 floats.
        _input = new float[3 * 640 * 640];
    }

    // COCO class 0 is 'person'.
    public IReadOnlyList<RectD> DetectPersons(BgraFrame frame)
        => Detect(frame, new[] { 0 }, _settings.PersonConfidence);

    /// <summary>Cats and dogs.</summary>
    public IReadOnlyList<RectD> DetectAnimals(BgraFrame frame)
        => Detect(frame, [CatClass, DogClass], _settings.AnimalConfidence);

    private IReadOnlyList<RectD> Detect(BgraFrame frame, int[] classes, float confidence)
    {
        if (frame.Width <= 0 || frame.Height <= 0)
            return Array.Empty<RectD>();
        lock (_gate)
        {
            var lb = CourtDecode.Letterbox.For(frame.Width, frame.Height, 640);
            // The model takes BGR planes; pick each source byte per pixel order.
            var (bi, gi, ri) = frame.Order switch
            {
                PixelOrder.Argb => (3, 2, 1),
                PixelOrder.Rgba => (2, 1, 0),
                _ => (0, 1, 2),
            };
            var colour = frame.Data.Span;
            CourtDecode.FillInput(colour, frame.Stride, frame.Width, frame.Height, lb,
                _input.AsSpan(), bi, gi, ri);
            var candidates = _runner.Run(_input);
            // Each candidate is 85 floats: 4 box values, objectness and 80 class scores. Any other
            // length yields no detections.
            if (candidates.Length == 0 || candidates.Length % 85 != 0)
                return Array.Empty<RectD>();
            var nms = DecodeClasses(candidates.Span, candidates.Length / 85, classes,
                confidence, _settings.IouThreshold);
            var bounds = new PelvaLia.Core.Ptz.CourtTracking.CourtRect(0, 0, frame.Width, frame.Height);
            return nms
                .Select(c =>
                {
                    var rc = CourtDecode.FrameRect(c.Rect, lb,
                        bounds, frame.Width, frame.Height);
                    return new RectD(rc.MinX, rc.MinY, rc.Width, rc.Height);
                })
                .Where(rc => !rc.IsEmpty)
                .ToList();
        }
    }

    // 85-value YOLOX decode for the requested classes, returned in letterboxed
    // model-input pixel coordinates for FrameRect to map back out.
    public static List<PelvaLia.Core.Ptz.CourtTracking.CourtDecode.Candidate> DecodeClasses(
        ReadOnlySpan<float> anchors, int count, int[] classes,
        float confidence, float iou)
    {
        var candidates = new List<PelvaLia.Core.Ptz.CourtTracking.CourtDecode.Candidate>();
        for (var a = 0; a < count; a++)
        {
            var row = anchors.Slice(a * 85, 85);
            var objectness = row[4];
            // A cheap reject before scanning class scores, using the same threshold as the final
            // score.
            if (objectness < confidence)
                continue;
            // Starting at 0 means a requested class must score above 0. Otherwise bestClass stays
            // -1 and the row is skipped.
            var bestClass = -1;
            var bestScore = 0f;
            foreach (var classIndex in classes)
                if (row[5 + classIndex] > bestScore)
                {
                    bestScore = row[5 + classIndex];
                    bestClass = classIndex;
                }
            if (bestClass < 0)
                continue;
            // One box can score several classes at once.  Keep a detection
            // only when its best class overall is one this pass asked for,
            // so the people and animals passes stay independent.
            var bestOverall = 0;
            // Ties keep the lower class id.
            for (var c = 1; c < 80; c++)
                if (row[5 + c] > row[5 + bestOverall])
                    bestOverall = c;
            // For example, a box with person 0.3 and dog 0.6 is dropped by the persons pass and
            // kept as dog by the animals pass.
            if (!classes.Contains(bestOverall))
                continue;
            // For example, objectness 0.8 times class 0.5 gives 0.4, which is kept at the default
            // animal threshold because only scores below it are rejected.
            var score = objectness * bestScore;
            if (score < confidence)
                continue;
            var cx = row[0];
            var cy = row[1];
            var w = row[2];
            var h = row[3];
            // Centre and size become a top-left corner and size.
            candidates.Add(new PelvaLia.Core.Ptz.CourtTracking.CourtDecode.Candidate(
                new PelvaLia.Core.Ptz.CourtTracking.CourtRect(cx - w / 2d, cy - h / 2d, w, h), score, bestClass));
        }
        return PelvaLia.Core.Ptz.CourtTracking.CourtDecode.Nms(candidates, iou);
    }
}

public sealed class YoloxDetectionSettings
{
    /// <summary>
    /// Each threshold applies both to objectness alone and to objectness times the class score.
    /// </summary>
    public float PersonConfidence { get; set; } = 0.35f;
    public float AnimalConfidence { get; set; } = 0.4f;
    public float IouThreshold { get; set; } = 0.45f;
}
