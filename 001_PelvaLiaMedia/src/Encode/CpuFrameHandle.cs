using PelvaLia.Core.Cameras;
using PelvaLia.Core.Recording;
using PelvaLia.Media.Capture;

namespace PelvaLia.Media.Encode;

// A CPU-side BGRA frame handed to the encoders.
public sealed partial class CpuFrameHandle : IMediaFrame, IVideoFrameHandle
{
    private readonly BgraFrame _frame;

    public CpuFrameHandle(BgraFrame frame)
    {
        _frame = frame;
    }

    public int Width => _frame.Width;
    public int Height => _frame.Height;

    /// <summary>Copies the pixels, tightly packed, into a pooled buffer the encoder owns.</summary>
    public IRetainedFrame Retain()
    {
        int row = _frame.Width * 4;
        var buffer = FramePool.Rent(row * _frame.Height);
        var src = _frame.Data.Span;
        for (int y = 0; y < _frame.Height; y++)
            src.Slice(y * _frame.Stride, row).CopyTo(buffer.AsSpan(y * row, row));
        return new Copy(buffer, _frame.Width, _frame.Height);
    }

    // A pooled copy of the pixels; disposing returns the buffer to the pool exactly once.
    private sealed class Copy : IRetainedFrame, IDisposable
    {
        private readonly byte[] _buffer;
        private readonly int _width;
        private readonly int _height;
        /// <summary>
        /// 0 while live, 1 once the buffer has gone back to the pool.
        /// </summary>
        private int _disposed;

        public Copy(byte[] buffer, int w, int h)
        {
            _buffer = buffer;
            _width = w;
            _height = h;
        }

        public int Width => _width;
        public int Height => _height;

        /// <summary>
        /// Pooled buffers can be longer than the frame, so only the pixel bytes are exposed.
        /// </summary>
        public ReadOnlyMemory<byte> ReadBgra() => _buffer.AsMemory(0, _width * _height * 4);

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0) FramePool.Return(_buffer);
        }
    }
}
