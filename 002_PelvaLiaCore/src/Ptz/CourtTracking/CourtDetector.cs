using PelvaLia.Core.Cameras;
using System.Diagnostics;

namespace PelvaLia.Core.Ptz.CourtTracking;

/// <param name="Detections">Normalised coordinates of the <b>original frame</b> — the detector hides the crop, the letterbox and the canvas, so the tracker works in one system only.</param>
/// <param name="InferenceSeconds">The network call alone.</param>
public sealed record CourtDetectionResult(IReadOnlyList<CourtDetection> Detections, CourtRect Crop, double InferenceSeconds);

public class CourtDetectorException(string message) : Exception(message);

/// <summary>
/// Clips the crop to the frame, letterboxes it into the network's input, runs the model and converts 
/// the detections to normalised coordinates of the <b>original frame</b>. The tracker never sees any of that.
/// </summary>
public sealed class CourtModelDetector(ICourtModelRunner runner, Func<double>? seconds = null) : ICourtDetector
{
    public CourtDetectionResult Detect(BgraFrame frame, CourtRect? crop, float ballConfidence, float personConfidence)
    {
        // The input buffer is shared between calls, so Detect calls are serialised.
        lock (_gate)
        {
            var frameWidth = (double)frame.Width;
            var frameHeight = (double)frame.Height;
            var bounds = new CourtRect(0, 0, frameWidth, frameHeight);
            var requested = (crop ?? bounds).Integral();
            // A crop that only partly overlaps the frame is clipped rather than rejected; it needs
            // at least one whole pixel inside.
            if (requested.Intersection(bounds) is not { Width: >= 1, Height: >= 1 } r1) throw new CourtDetectorException("The crop is outside the frame.");

            var letterbox = CourtDecode.Letterbox.For(r1.Width, r1.Height);

            // byte offsets of B, G and R within each 4‑byte pixel
            var (blue, green, red) = frame.Order switch
            {
                PixelOrder.Argb => (3, 2, 1),
                PixelOrder.Rgba => (2, 1, 0),
                _ => (0, 1, 2),
            };

            // The slice starts at the crop's corner, so FillInput's offsets are relative to the
            // crop.
            var start = (int)r1.MinY * frame.Stride + (int)r1.MinX * 4;
            CourtDecode.FillInput(frame.Data.Span[start..], frame.Stride, (int)r1.Width, (int)r1.Height, letterbox, _input, blue, green, red);

            // Only the network call is timed.
            var started = _seconds();
            var anchors = runner.Run(_input);
            var elapsed = _seconds() - started;

            // Rejects an empty output or a partial anchor before Decode slices by Stride.
            if (anchors.Length == 0 || anchors.Length % CourtDecode.Stride != 0) throw new CourtDetectorException("The model output has the wrong shape.");
            var count = anchors.Length / CourtDecode.Stride;

            // Decode keeps only person and ball, so every class other than ball maps to Person.
            var detections = CourtDecode.Decode(anchors.Span, count, ballConfidence, personConfidence)
                .Select(candidate => new CourtDetection(candidate.ClassId == CourtDecode.BallClass ? CourtDetectionKind.Ball : CourtDetectionKind.Person, CourtDecode.FrameRect(candidate.Rect, letterbox, r1, frameWidth, frameHeight), candidate.Score))
                .ToList();

            // The clipped crop is returned, not the one requested.
            return new CourtDetectionResult(detections, r1, elapsed);
        }
    }

    private ICourtModelRunner runner = runner;

    private readonly float[] _input = new float[3 * CourtDecode.InputSize * CourtDecode.InputSize];
    private readonly object _gate = new();
    private readonly Func<double> _seconds = seconds ??
                                             (() => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency);
}
