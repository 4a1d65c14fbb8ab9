using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Vision;

namespace PelvaLia.Media.Vision;

/// <summary>
/// Person matte from a portrait matting model (<see cref="ModelCatalog.Modnet"/>): the frame is
/// scaled to a short edge of <see cref="ShortEdge"/>, the model's foreground probability becomes
/// an 8-bit alpha at that size.
/// </summary>
public sealed class OnnxPersonMatte : IPersonMatteProvider, IDisposable
{
    private readonly InferenceSession _session;
    private readonly string _inputName;
    private readonly object _gate = new();

    public int ShortEdge { get; set; } = 512;

    public OnnxPersonMatte(string modelPath)
    {
        _session = OnnxSessions.Create(modelPath, out _);
        _inputName = _session.InputMetadata.Keys.First();
    }

    public PersonMatte? Segment(BgraFrame frame)
    {
        if (frame.Width <= 0 || frame.Height <= 0) return null;
        var (w, h) = MatteMath.InputSize(frame.Width, frame.Height, ShortEdge);
        var input = new float[3 * w * h];
        MatteMath.FillInput(frame.Data.Span, frame.Stride, frame.Width, frame.Height, w, h, input);
        float[] matte;
        // The session is shared, so runs are serialised.
        lock (_gate)
        {
            using var results = _session.Run([NamedOnnxValue.CreateFromTensor(_inputName,
                new DenseTensor<float>(input, [1, 3, h, w]))]);
            matte = results.First().AsTensor<float>().ToArray();
        }
        if (matte.Length < w * h) return null;
        return new PersonMatte(w, h, MatteMath.ToAlpha(matte.AsSpan(0, w * h)));
    }

    public void Dispose() => _session.Dispose();
}
