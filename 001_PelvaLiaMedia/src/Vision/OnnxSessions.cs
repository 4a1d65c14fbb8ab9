using Microsoft.ML.OnnxRuntime;

namespace PelvaLia.Media.Vision;

/// <summary>Opens ONNX Runtime sessions: DirectML on the GPU where the runtime has it, else the CPU.</summary>
internal static class OnnxSessions
{
    public static InferenceSession Create(string modelPath, out bool gpu)
    {
        try
        {
            var options = new SessionOptions();
            options.AppendExecutionProvider_DML(0);
            var session = new InferenceSession(modelPath, options);
            gpu = true;
            return session;
        }
        catch (Exception e) when (e is OnnxRuntimeException or EntryPointNotFoundException or DllNotFoundException
                                       or NotSupportedException or NotImplementedException)
        {
            // This runtime build has no DirectML provider (or no device): the CPU runs the model.
            gpu = false;
            return new InferenceSession(modelPath, new SessionOptions());
        }
    }
}
