using PelvaLia.Media.Compositor;
using PelvaLia.Media.Encode;

namespace PelvaLia.Media.VirtualCamera;

public sealed partial class VirtualCameraSink
{
    /// <summary>
    /// Writer thread: reads back the newest pending frame, fits it to the virtual camera's fixed
    /// size and writes it into the shared ring the camera driver reads.
    /// </summary>
    private void Work()
    {
        byte[]? readback = null;
        while (!_stop)
        {
            _wake.WaitOne();
            ProgramFrame? frame;
            lock (_gate)
            {
                frame = _pending;
                _pending = null;
            }
            if (frame is null || _compositor is not { } compositor) { frame?.Release(); continue; }
            try
            {
                readback = compositor.ReadBack(frame, readback);
                int w = VirtualCameraIds.Width, h = VirtualCameraIds.Height;
                ReadOnlySpan<byte> pixels = readback.AsSpan(0, frame.Width * frame.Height * 4);
                // The driver's format is fixed, so other sizes are scaled to it.
                if (frame.Width != w || frame.Height != h)
                    pixels = ScaledMediaFrame.Downscale(pixels, frame.Width, frame.Height, w, h);
                _ring ??= new RingFileWriter(w, h, 3, _ringPath);
                _ring.Write(pixels, (long)(frame.Timestamp * 10_000_000));
                FramesWritten++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                LastError = e;
            }
            finally { frame.Release(); }
        }
    }
}
