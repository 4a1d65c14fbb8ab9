using PelvaLia.Core.Cameras;

namespace PelvaLia.Media.Capture;

/// <summary>
/// A captured frame held on the CPU as tightly packed BGRA in a pooled buffer. Disposing returns
/// the buffer to <see cref="FramePool"/> exactly once; the pixels must not be read after that.
/// </summary>
/// <param name="bgra">Pooled buffer of at least width × height × 4 bytes.</param>
/// <param name="captureTime">Host time (<see cref="HostClock"/>) the frame was captured at.</param>
/// <param name="sourceTimestamp">The sender's own timestamp (100 ns units), 0 when it has none.</param>
public sealed class CpuVideoFrame(byte[] bgra, int width, int height, double captureTime, long sequence,
    long sourceTimestamp = 0) : IVideoFrame
{
    private int _disposed;

    public int Width { get; } = width;
    public int Height { get; } = height;
    public double CaptureTimeSeconds { get; } = captureTime;
    public long Sequence { get; } = sequence;
    public long SourceTimestamp { get; } = sourceTimestamp;
    public object NativeTexture => null!;

    /// <summary>The pixels; null once disposed.</summary>
    public BgraFrame? ReadCpuCopy() =>
        Volatile.Read(ref _disposed) != 0 ? null
            : new BgraFrame(bgra.AsMemory(0, Width * Height * 4), Width, Height, Width * 4);

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0) FramePool.Return(bgra);
    }
}
