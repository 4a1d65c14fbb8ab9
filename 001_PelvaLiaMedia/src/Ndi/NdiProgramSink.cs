/*
 * Sends the Program output to NDI receivers from one background thread. The compositor pushes
 * frames into OnProgramFrame, which keeps only the newest one in a single slot guarded by _gate
 * and wakes the thread. The thread reads the frame back into a reused BGRA buffer, downscales it
 * when it is taller than the current output height, and passes it to NdiSender with a frame rate
 * turned into a numerator/denominator pair. Each queued frame holds its own reference, which is
 * released when it is sent, replaced or dropped by Stop.
 */
using PelvaLia.Media.Compositor;

namespace PelvaLia.Media.Ndi;

/// <summary>
/// Mirrors the Program output over the network to any NDI receiver.
/// </summary>
public sealed class NdiProgramSink : IProgramFrameSink, IDisposable
{
    private readonly NdiSender _sender = new();
    private readonly AutoResetEvent _wake = new(false);
    private readonly object _gate = new();
    private readonly ProgramCompositor _compositor;
    /// <summary>
    /// Read again for every frame, so a change to the output height or rate takes effect on the
    /// next send.
    /// </summary>
    private readonly Func<int> _outputHeight;
    private readonly Func<double> _fps;

    /// <summary>
    /// A single slot rather than a queue: a frame that arrives before the previous one is picked up
    /// replaces it, so the network output never falls behind the compositor.
    /// </summary>
    private ProgramFrame? _pending;
    private Thread? _thread;
    private volatile bool _stop;

    /// <summary>
    /// Software bilinear downscaler for BGRA pixels.
    /// </summary>
    /// <param name="dw">Width</param>
    /// <param name="dh">Height</param>
    public static byte[] Downscale(byte[] src, int sw, int sh, int dw, int dh)
    {
        // Each output pixel blends its 2x2 nearest source pixels, sampled at pixel centres; for
        // example, with 1920 to 1280 (sx = 1.5), x = 1 maps to fx = 1.75, so it mixes source
        // columns 1 and 2 with weights 0.25 and 0.75.
        var dst = new byte[dw * dh * 4];
        var sx = sw / (double)dw;
        var sy = sh / (double)dh;

        for (int y = 0; y < dh; y++)
        {
            double fy = Math.Max(0, (y + 0.5) * sy - 0.5);
            int y0 = Math.Min(sh - 1, (int)fy), y1 = Math.Min(sh - 1, y0 + 1);
            double wy = fy - y0;

            for (int x = 0; x < dw; x++)
            {
                double fx = Math.Max(0, (x + 0.5) * sx - 0.5);
                int x0 = Math.Min(sw - 1, (int)fx), x1 = Math.Min(sw - 1, x0 + 1);
                double wx = fx - x0;

                int o = (y * dw + x) * 4;
                for (int c = 0; c < 4; c++)
                {
                    double top = src[(y0 * sw + x0) * 4 + c] * (1 - wx) + src[(y0 * sw + x1) * 4 + c] * wx;
                    double bot = src[(y1 * sw + x0) * 4 + c] * (1 - wx) + src[(y1 * sw + x1) * 4 + c] * wx;
                    // Adding 0.5 before the cast rounds to the nearest byte instead of truncating.
                    dst[o + c] = (byte)(top * (1 - wy) + bot * wy + 0.5);
                }
            }
        }
        return dst;
    }

    public static (int Width, int Height) Scaled(int width, int height, int targetHeight)
    {
        if (height <= targetHeight)
            return (width, height);

        // Keeps the aspect ratio and clears the low bit so the width is even; for example,
        // 1366x768 to 720 gives 1280.625, which rounds to 1281 and becomes 1280, while 1920x1080
        // gives exactly 1280x720.
        int w = (int)Math.Round(width * (double)targetHeight / height) & ~1;
        return (Math.Max(2, w), targetHeight);
    }

    public static (int Numerator, int Denominator) Rate(double fps)
    {
        // A rate of 0 gives equal distances for both forms, so it goes out as 0/1.
        int nominal = (int)Math.Round(fps);
        // A rate nearer its 1000/1001 fractional form than its integer goes out as a fraction,
        // so 29.97 becomes 30000/1001 and 59.94 becomes 60000/1001. Every other rate, such as
        // 24, 50 or 60, goes out as an integer over 1.
        if (Math.Abs(fps - nominal * 1000.0 / 1001) < Math.Abs(fps - nominal))
            return (nominal * 1000, 1001);
        return (nominal, 1);
    }

    public NdiProgramSink(ProgramCompositor compositor, Func<int> outputHeight, Func<double> fps)
    {
        _compositor = compositor;
        _outputHeight = outputHeight;
        _fps = fps;
    }

    public bool IsRunning => _thread is not null;
    public int ConnectionCount => _sender.ConnectionCount;
    public string FullSourceName => _sender.FullSourceName;

    public bool Start(string name)
    {
        // A second Start while running is a no-op that still reports success; if the sender fails
        // to start, no thread is created.
        if (_thread is not null)
            return true;
        if (!_sender.Start(name, false))
            return false;

        _stop = false;
        _thread = new(Run) { IsBackground = true, Name = "NDI send " + name };
        _thread.Start();
        return true;
    }

    public void Stop()
    {
        var t = _thread;
        if (t is null)
            return;

        // The thread must be woken to see _stop, and it is joined before the sender stops so that
        // no SendBgra call is still in flight.
        _stop = true;
        _wake.Set();
        t.Join();
        _thread = null;
        _sender.Stop();

        lock (_gate)
        {
            // A frame left in the slot still holds the reference taken by OnProgramFrame, so it is
            // released here.
            _pending?.Release();
            _pending = null;
        }
    }

    public void OnProgramFrame(ProgramFrame frame)
    {
        if (_thread is null)
            return;

        // The sink takes its own reference before publishing the frame, because the compositor may
        // release its own as soon as this call returns.
        frame.AddRef();
        ProgramFrame? old;
        lock (_gate)
        {
            old = _pending;
            _pending = frame;
        }
        // The replaced frame is released outside the lock to keep the critical section short.
        old?.Release();
        _wake.Set();
    }

    private void Run()
    {
        byte[]? packed = null;
        while (true)
        {
            // AutoResetEvent merges several Sets into one wake, which is harmless because only the
            // newest frame is kept anyway.
            _wake.WaitOne();
            if (_stop)
                return;

            ProgramFrame? frame;
            lock (_gate)
            {
                frame = _pending;
                _pending = null;
            }

            if (frame is null)
                continue;

            try
            {
                // The buffer returned by ReadBack is passed back in on the next frame so it can be
                // reused.
                packed = _compositor.ReadBack(frame, packed);
                var (num, den) = Rate(_fps());

                int outH = _outputHeight();
                if (outH > 0 && frame.Height > outH)
                {
                    var (w, h) = Scaled(frame.Width, frame.Height, outH);
                    byte[] scaled = Downscale(packed, frame.Width, frame.Height, w, h);
                    _sender.SendBgra(scaled, w, h, w * 4, num, den);
                }
                else
                {
                    // Slicing to this frame's exact byte count keeps any extra length in the
                    // reused buffer out of the send.
                    _sender.SendBgra(packed.AsSpan(0, frame.Width * frame.Height * 4),
                        frame.Width, frame.Height, frame.Width * 4, num, den);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                frame.Release();
            }
        }
    }

    public void Dispose()
    {
        Stop();
        // Safe to dispose here because Stop has already joined the only thread that waits on the
        // event.
        _wake.Dispose();
    }
}
