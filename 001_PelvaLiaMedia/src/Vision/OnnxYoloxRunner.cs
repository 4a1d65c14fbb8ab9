/*
 * Runs a single-input ONNX detection model created through OnnxSessions and returns its first
 * output after passing it to YoloxGrid.Decode with a 640 input size.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using PelvaLia.Core.Ptz.CourtTracking;
using PelvaLia.Core.Vision;

namespace PelvaLia.Media.Vision;

public sealed class OnnxYoloxRunner : ICourtModelRunner, IDisposable
{
    private readonly InferenceSession _session;
    private readonly string _inputName;
    private readonly object _gate = new();

    public OnnxYoloxRunner(string modelPath)
    {
        _session = OnnxSessions.Create(modelPath, out var gpu);
        UsesGpu = gpu;
        _inputName = _session.InputMetadata.Keys.First();
    }
    public bool UsesGpu { get; }

    public ReadOnlyMemory<float> Run(float[] input)
    {
        // input must hold exactly 1 x 3 x 640 x 640 = 1,228,800 floats, laid out channel-first.
        var tensor = new DenseTensor<float>(input, [1, 3, 640, 640]);
        float[] raw;
        // The lock lets only one caller use the session at a time.
        lock (_gate)
        {
            using var results = _session.Run([NamedOnnxValue.CreateFromTensor(_inputName, tensor)]);
            // Only the first output is read; it is copied to a new array, and that same array is
            // the memory returned.
            raw = results.First().AsTensor<float>().ToArray();
        }
        YoloxGrid.Decode(raw, 640);
        return raw;
    }

    public void Dispose() => _session.Dispose();
}
