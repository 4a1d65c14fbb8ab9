/*
 * Detects faces with a YuNet ONNX model. The frame is letterboxed into a reused 640x640
 * channel-first buffer, the session runs, and the per-stride cls, obj, bbox and kps outputs go to
 * YuNetDecoder. Decoded rows are mapped back to frame pixels with the letterbox scale and turned
 * into FaceObservation values by FaceGeometry. The input buffer and session are shared, which is
 * why each detection runs under _gate.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Ptz.CourtTracking;
using PelvaLia.Core.Vision;

namespace PelvaLia.Media.Vision;

public sealed class YuNetFaceDetector : IDisposable
{
    private readonly InferenceSession _session;
    private readonly string _inputName;
    private readonly FaceGeometrySettings _geometry;
    private readonly float _scoreThreshold;
    private readonly object _gate = new();
    /// <summary>
    /// A single input buffer reused by every call, so filling it and running the session must stay
    /// under _gate.
    /// </summary>
    private readonly float[] _input = new float[3 * 640 * 640];

    public YuNetFaceDetector(string modelPath, FaceGeometrySettings? geometry = null, float scoreThreshold = 0.6f)
    {
        _session = OnnxSessions.Create(modelPath, out _);
        _inputName = _session.InputMetadata.Keys.First();
        _geometry = geometry ?? new();
        _scoreThreshold = scoreThreshold;
    }

    public IReadOnlyList<FaceObservation> Detect(BgraFrame frame)
    {
        // Empty frames return an empty list without touching the model.
        if (frame.Width <= 0 || frame.Height <= 0) return [];
        lock (_gate)
        {
            var letterbox = CourtDecode.Letterbox.For(frame.Width, frame.Height, 640);
            // The three channel indices passed to FillInput depend on pixel order; Rgba and Argb
            // each have their own, and any other order uses (0, 1, 2).
            var (cr, cg, cb) = frame.Order switch
            {
                PixelOrder.Rgba => (2, 1, 0),
                PixelOrder.Argb => (3, 2, 1),
                _ => (0, 1, 2),
            };
            CourtDecode.FillInput(frame.Data.Span, frame.Stride, frame.Width, frame.Height,
                letterbox, _input, cr, cg, cb);
            var tensor = new DenseTensor<float>(_input, [1, 3, 640, 640]);
            using var results = _session.Run([NamedOnnxValue.CreateFromTensor(_inputName, tensor)]);

            // For each stride s in YuNetDecoder.Strides, picks the output named prefix_s, so
            // Rows("cls") returns one array per stride in that order; a missing name makes First
            // throw.
            float[][] Rows(string prefix) => YuNetDecoder.Strides
                .Select(s => results.First(o => o.Name == $"{prefix}_{s}").AsTensor<float>().ToArray())
                .ToArray();

            var rows = YuNetDecoder.Decode(Rows("cls"), Rows("obj"), Rows("bbox"), Rows("kps"),
                640, 640, _scoreThreshold, 0.3f);
            var faces = new List<FaceObservation>();
            foreach (var row in rows)
            {
                var observation = FaceGeometry.FromYuNetRow(
                    YuNetDecoder.ToFrame(row, letterbox.Scale), frame.Width, frame.Height, _geometry);
                // Rows that FromYuNetRow rejects come back null and are skipped.
                if (observation is { } o) faces.Add(o);
            }
            return faces;
        }
    }

    public void Dispose() => _session.Dispose();
}
