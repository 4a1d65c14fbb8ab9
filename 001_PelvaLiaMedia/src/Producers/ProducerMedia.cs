/*
 * Installs on a Studio a factory for LiveKitProducerRoom and a delegate that JPEG-encodes BGRA
 * camera frames. It also adds a compositor sink that forwards the landscape program to the
 * producer room. The sink keeps only the newest frame and holds a reference to it until a
 * dedicated thread reads it back. That thread rate-limits frames to the service's preview rate,
 * offers them to the room and then releases them.
 */
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Producers;
using PelvaLia.Core.State;

namespace PelvaLia.Media.Producers;

/// <summary>Wires the remote producer rig: the LiveKit room factory, the host's
/// JPEG camera feed now that the WIC codec exists, and the program tap.</summary>
public static class ProducerMedia
{
    public static void Bind(Studio studio)
    {
        studio.ProducerRoomFactory = () => new LiveKitProducerRoom();

        studio.ProducerJpeg = async (frame, width, quality) =>
        {
            if (frame.Width <= 0 || frame.Height <= 0) return null;
            // Width is capped at the source width, so the output is never upscaled. Height keeps
            // the aspect ratio with a minimum of 1. For example, 1920x1080 at width 640 gives
            // 640x360.
            var w = Math.Min(width, frame.Width);
            var h = Math.Max(1, (int)Math.Round(frame.Height * (double)w / frame.Width));
            // Tightly packed data is passed as-is; rows with padding are repacked first.
            var buffer = frame.Stride == frame.Width * 4 ? frame.Data : (ReadOnlyMemory<byte>)Repack(frame);
            return await Jpeg.WicJpeg.EncodeAsync(buffer, frame.Width, frame.Height, w, h, quality).ConfigureAwait(false);
        };
    }

    internal static byte[] Repack(BgraFrame f)
    {
        // Copies Width*4 bytes from each row at offset y*Stride, so row padding is left out.
        var tight = new byte[f.Width * f.Height * 4];
        for (var y = 0; y < f.Height; y++)
            f.Data.Span.Slice(y * f.Stride, f.Width * 4).CopyTo(tight.AsSpan(y * f.Width * 4));
        return tight;
    }

    /// <summary>Taps the program for the producers. The room is resolved on demand
    /// because it only exists while a session is live.</summary>
    public static void AttachProgram(Platform.MediaServices media, Func<RemoteProducerService?> service)
    {
        var compositor = media.Compositor;
        // Without a compositor, no program tap is added.
        if (compositor is null) return;

        compositor.AddSink(new ProducerProgramSink(compositor, service), Compositor.ProgramTarget.Landscape, Core.Compositing.SinkRole.Program);
    }
}

internal sealed class ProducerProgramSink : Compositor.IProgramFrameSink
{
    private readonly Media.Compositor.ProgramCompositor _compositor;
    private readonly Func<RemoteProducerService?> _service;
    private readonly object _gate = new();
    private readonly AutoResetEvent _wake = new(false);
    private Compositor.ProgramFrame? _pending;
    private byte[]? _reuse;

    public ProducerProgramSink(Compositor.ProgramCompositor compositor, Func<RemoteProducerService?> service)
    {
        _compositor = compositor;
        _service = service;
        // The readback thread starts with the sink and is a background thread.
        new Thread(Run) { IsBackground = true, Name = "Remote Producer readback" }.Start();
    }

    public void OnProgramFrame(Compositor.ProgramFrame frame)
    {
        // The service is resolved on each frame. When there is no service or it wants no frames,
        // the frame is skipped before AddRef, so nothing needs releasing.
        var service = _service();
        if (service is null || !service.WantsProgramFrames) return;
        // AddRef keeps the frame alive after this callback returns. Any frame it replaces is
        // released outside the lock.
        frame.AddRef();
        Compositor.ProgramFrame? previous;
        lock (_gate) { previous = _pending; _pending = frame; }
        previous?.Release();
        _wake.Set();
    }

    private void Run()
    {
        var last = DateTime.MinValue;
        while (true)
        {
            // Waits with no timeout until OnProgramFrame signals.
            _wake.WaitOne();
            Media.Compositor.ProgramFrame? frame;
            lock (_gate) { frame = _pending; _pending = null; }
            if (frame is null) continue;

            try
            {
                var service = _service();
                // Same interval rule as the publisher: at least 1 fps, and 15 when no service or
                // rate is set.
                var interval = TimeSpan.FromSeconds(1.0 / Math.Max(1, service?.PreviewFramesPerSecond ?? 15));
                var room = service?.ProgramRoom;
                // Frames skipped here are still released by the finally block.
                if (room is null || DateTime.UtcNow - last < interval) continue;
                last = DateTime.UtcNow;

                // The frame is read back into a byte array and handed to the room with the frame's
                // own width and height.
                _reuse = _compositor.ReadBack(frame, null);
                room.OfferProgramFrame(_reuse, frame.Width, frame.Height);
            }
            catch { }
            finally { frame.Release(); }
        }
    }
}
