/*
 * Wraps a compositor program frame so encoders can keep it past the current callback. Retain adds
 * a reference to the frame and returns a Retained that releases it when disposed. Each Retained
 * reads the frame back to BGRA through the compositor on its first ReadBgra and reuses that array
 * afterward.
 */
using PelvaLia.Core.Recording;
using PelvaLia.Media.Compositor;
using PelvaLia.Media.Recording;

namespace PelvaLia.Media.Encode;

// A program-canvas GPU frame handed to the encoders. Retaining adds a GPU reference;
// the BGRA readback happens at most once per retained copy.
public sealed class ProgramFrameHandle : IMediaFrame, IVideoFrameHandle
{
    private readonly ProgramFrame _frame;
    private readonly ProgramCompositor _compositor;

    public ProgramFrameHandle(ProgramFrame frame, ProgramCompositor compositor)
    {
        _frame = frame;
        _compositor = compositor;
    }

    public int Width => _frame.Width;
    public int Height => _frame.Height;
    public ProgramFrame Frame => _frame;
    public double Timestamp => _frame.Timestamp;

    public IRetainedFrame Retain()
    {
        _frame.AddRef();
        return new Retained(_frame, _compositor);
    }

    private sealed class Retained : IRetainedFrame, IDisposable, IProgramBacked
    {
        private readonly ProgramFrame _f;
        private readonly ProgramCompositor _c;
        private byte[]? _bgra;
        /// <summary>
        /// Set by Dispose with Interlocked.Exchange, so only the first Dispose calls Release,
        /// matching the single AddRef in Retain.
        /// </summary>
        private int _released;

        public Retained(ProgramFrame f, ProgramCompositor c)
        {
            _f = f;
            _c = c;
        }

        public ProgramFrame Frame => _f;
        public int Width => _f.Width;
        public int Height => _f.Height;

        public ReadOnlyMemory<byte> ReadBgra() =>
            (_bgra ??= _c.ReadBack(_f, null)).AsMemory(0, Width * Height * 4);

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0) _f.Release();
        }
    }
}
