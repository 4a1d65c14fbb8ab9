/*
 * Shows per-camera preview panes by copying each camera's latest BGRA frame, scaled to fit, into a
 * composition swap chain created on the compositor's D3D11 device. Create returns a Surface only
 * while a compositor exists; Attach creates or resizes that surface's swap chain, binds it to the
 * panel and registers the surface, and the first registration starts one shared pump thread. The
 * pump polls every registered surface at the frame rate the callback reports, and a surface
 * repaints only when its camera's sequence number changes. All swap-chain and device work runs
 * under the compositor's Gate, shared with the render thread.
 */
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.ViewModels.Cameras;

namespace PelvaLia.Media.Compositor;

/// <summary>
/// One DXGI composition swap chain per preview pane, all bound to the engine's single compositor
/// device, updated from the latest delivered frames. DWM presents them directly: no
/// <c>CompositionVisualSurface</c>, no GDI+ bitmap, no extra device. Disposed surfaces take
/// their swap chain with them.
/// </summary>
public sealed partial class SwapChainPreviewFactory :
    IPreviewSurfaceFactory,
    IDisposable
{
    // The COM IID of ISwapChainPanelNative (windows.ui.xaml.media.dxinterop.h)
    private static readonly Guid SwapChainPanelNative = new("63aad0b8-7c24-40ff-85a8-640d944cc325");
    /// <summary>
    /// The callbacks are read on every use; a null compositor makes Create return null rather than
    /// a surface.
    /// </summary>
    private readonly Func<ProgramCompositor?> _compositor;
    private readonly Func<Guid, BgraFrame?> _frame;
    private readonly Func<Guid, long> _sequence;
    private readonly Func<double> _fps;
    /// <summary>
    /// Guards the surface list and the one-time pump start; it is separate from the compositor's
    /// Gate.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<Surface> _surfaces = new();
    private readonly CancellationTokenSource _cts = new();
    private Thread? _pump;

    public SwapChainPreviewFactory(
        Func<ProgramCompositor?> compositor,
        Func<Guid, BgraFrame?> frame,
        Func<Guid, long> sequence,
        Func<double> fps)
    {
        _compositor = compositor;
        _frame = frame;
        _sequence = sequence;
        _fps = fps;
    }

    public IPreviewSurface? Create(Guid cameraId)
    {
        ProgramCompositor? compositor = _compositor();
        return compositor is null ? null : new Surface(this, compositor, cameraId);
    }

    private void Add(Surface surface)
    {
        lock (_gate)
        {
            _surfaces.Add(surface);
            // The pump starts lazily on the first registration and keeps running after all
            // surfaces are removed, until Dispose.
            if (_pump is null)
            {
                _pump = StartPump();
            }
        }
    }

    private void Remove(Surface surface)
    {
        lock (_gate)
        {
            _surfaces.Remove(surface);
        }
    }

    /// <summary>One thread pacing all preview redraws at the program frame rate.</summary>
    private Thread StartPump()
    {
        var thread = new Thread(Pump)
        {
            IsBackground = true,
            Name = "Camera previews",
        };
        thread.Start();
        return thread;
    }

    private void Pump()
    {
        while (!_cts.IsCancellationRequested)
        {
            // The rate is clamped to at least 1, so 0 or a negative value waits one second per
            // pass; at 30 fps each pass waits about 33 ms.
            double fps = Math.Max(1.0, _fps());
            List<Surface> surfaces;
            lock (_gate)
            {
                // Surfaces are updated from a copy, without holding _gate, so panes can attach or
                // detach during a pass.
                surfaces = _surfaces.ToList();
            }
            foreach (Surface surface in surfaces)
            {
                try
                {
                    surface.Update(_frame, _sequence);
                }
                catch (Exception)
                {
                    // A torn-down device or a pane that detached mid-update
                    // must not kill the pump.
                }
            }
            // Waiting on the token's handle lets Dispose wake the pump at once instead of after a
            // full interval.
            _cts.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(1.0 / fps));
        }
    }

    public void Dispose()
    {
        // The pump is joined before surfaces are disposed, so no Update runs against a swap chain
        // being torn down.
        _cts.Cancel();
        _pump?.Join();
        List<Surface> surfaces;
        lock (_gate)
        {
            surfaces = _surfaces.ToList();
        }
        foreach (Surface surface in surfaces)
        {
            surface.Dispose();
        }
    }

    private sealed partial class Surface :
        IPreviewSurface,
        IDisposable
    {
        private readonly SwapChainPreviewFactory _owner;
        private readonly ProgramCompositor _compositor;
        private readonly Guid _cameraId;
        private IDXGISwapChain1? _swap;
        private object? _panel;
        private int _width;
        private int _height;
        /// <summary>
        /// Starts at -1, and is set back to -1 on every Attach, so the next pump pass repaints even
        /// if the camera's sequence has not changed.
        /// </summary>
        private long _lastSequence = -1;
        private byte[] _pixels = Array.Empty<byte>();
        private volatile bool _hasFrame;
        /// <summary>
        /// The source frame's size reported through PixelSize, unlike _width and _height, which are
        /// the swap chain's buffer size.
        /// </summary>
        private (int Width, int Height) _size;

        public Surface(SwapChainPreviewFactory owner, ProgramCompositor compositor, Guid id)
        {
            _owner = owner;
            _compositor = compositor;
            _cameraId = id;
        }

        public bool HasFrame => _hasFrame;

        public (int Width, int Height) PixelSize => _size;

        public unsafe void Attach(object panel, int width, int height)
        {
            // Clamping to 1 keeps a collapsed pane from requesting a zero-sized buffer.
            width = Math.Max(1, width);
            height = Math.Max(1, height);
            // Device and swap-chain calls take the compositor's Gate, so they never interleave
            // with a tick's GPU work.
            lock (_compositor.Gate)
            {
                if (_swap is null)
                {
                    // Reset before the panel is bound: no image, not even a blank frame, may reach a
                    // pane that was not supposed to show it.
                    using (var dxgi = _compositor.Device.QueryInterface<IDXGIDevice>())
                    using (IDXGIAdapter adapter = dxgi.GetAdapter())
                    using (var factory = adapter.GetParent<IDXGIFactory2>())
                    {
                        // Two flip-sequential BGRA buffers, stretched to the panel, with alpha
                        // ignored.
                        var desc = new SwapChainDescription1
                        {
                            Width = (uint)width,
                            Height = (uint)height,
                            Format = Format.B8G8R8A8_UNorm,
                            Stereo = false,
                            SampleDescription = new SampleDescription(1, 0),
                            BufferUsage = Usage.RenderTargetOutput,
                            BufferCount = 2,
                            Scaling = Scaling.Stretch,
                            SwapEffect = SwapEffect.FlipSequential,
                            AlphaMode = AlphaMode.Ignore,
                        };
                        _swap = factory.CreateSwapChainForComposition(
                            _compositor.Device, desc, null);
                        _hasFrame = false;
                        Bind(panel, _swap.NativePointer);
                        _panel = panel;
                        // Registration happens only when a swap chain is created, so re-attaching
                        // with a new size adds no duplicate entry to the pump.
                        _owner.Add(this);
                    }
                }
                else if (width != _width || height != _height)
                {
                    // A later Attach with a different size resizes both buffers; Format.Unknown
                    // keeps the existing format.
                    _swap.ResizeBuffers(2, (uint)width, (uint)height, Format.Unknown, SwapChainFlags.None);
                }
                _width = width;
                _height = height;
                // A fresh zeroed staging buffer of 4 bytes per pixel, e.g. 640×360 gives 921,600
                // bytes; presenting it unchanged shows black because alpha is ignored.
                _pixels = new byte[width * height * 4];
                _lastSequence = -1;
            }
            // PresentPixels runs after the lock is released and takes the Gate again itself.
            if (!_hasFrame)
            {
                // No latest frame to repaint: the pane would keep the contents of whatever it last
                // showed, green included. Black is the honest absence.
                PresentPixels();
            }
        }

        /// <summary>Copies the staged pane pixels to the back buffer and presents them.</summary>
        private unsafe void PresentPixels()
        {
            lock (_compositor.Gate)
            {
                // The surface may have been disposed since the caller last checked.
                if (_swap is null)
                {
                    return;
                }
                using ID3D11Texture2D backBuffer = _swap.GetBuffer<ID3D11Texture2D>(0);
                fixed (byte* data = _pixels)
                {
                    // Uploads the whole staging buffer with a row pitch of width × 4 bytes, then
                    // presents with no sync interval.
                    _compositor.Device.ImmediateContext.UpdateSubresource(
                        backBuffer, 0, null, (IntPtr)data, (uint)(_width * 4), 0);
                }
                _swap.Present(0);
            }
        }

        public void Detach(object panel)
        {
            // Only the panel that owns the surface: a panel we never bound to it
            // (pooled frame recycling, a late unload from another container) must
            // not tear down a surface still on screen elsewhere.
            if (!ReferenceEquals(panel, _panel))
            {
                return;
            }
            // Leaving the pump list before disposal means no further Update calls reach this
            // surface.
            _owner.Remove(this);
            Dispose();
        }

        public unsafe void Update(Func<Guid, BgraFrame?> frameOf, Func<Guid, long> sequenceOf)
        {
            // Nothing to draw into before the first Attach or after Dispose.
            if (_swap is null || _width == 0)
            {
                return;
            }
            long sequence = sequenceOf(_cameraId);
            // An unchanged sequence makes a pump pass cost only this callback; the frame itself is
            // not fetched.
            if (sequence == _lastSequence)
            {
                return;
            }
            BgraFrame? latest = frameOf(_cameraId);
            // A null or empty frame keeps the previous image and does not consume the sequence, so
            // the next pass tries again.
            if (latest is not { Width: > 0, Height: > 0 } frame)
            {
                return;
            }
            _lastSequence = sequence;
            _size = (frame.Width, frame.Height);
            _hasFrame = true;

            lock (_compositor.Gate)
            {
                // Checked again under the Gate because Dispose may have run between the first
                // check and taking the lock.
                if (_swap is null)
                {
                    return;
                }
                Fit(frame);
                using ID3D11Texture2D backBuffer = _swap.GetBuffer<ID3D11Texture2D>(0);
                fixed (byte* data = _pixels)
                {
                    _compositor.Device.ImmediateContext.UpdateSubresource(
                        backBuffer, 0, null, (IntPtr)data, (uint)(_width * 4), 0);
                }
                _swap.Present(0);
            }
        }

        /// <summary>
        /// The latest frame scaled into the swap chain's buffer, aspect fit
        /// (letterboxed), in the swap chain's BGRA order.
        /// </summary>
        private void Fit(BgraFrame frame)
        {
            // The smaller ratio keeps the whole frame visible; e.g. 1920×1080 into 640×480 gives
            // scale 1/3, a 640×360 image, offsetX 0 and offsetY 60, so 60 black rows above and
            // below.
            double scale = Math.Min(
                (double)_width / frame.Width,
                (double)_height / frame.Height);
            int shownW = Math.Max(1, (int)(frame.Width * scale));
            int shownH = Math.Max(1, (int)(frame.Height * scale));
            int offsetX = (_width - shownW) / 2;
            int offsetY = (_height - shownH) / 2;
            // The whole buffer is cleared on every update so the letterbox bars stay black.
            Array.Clear(_pixels);
            ReadOnlySpan<byte> source = frame.Data.Span;
            for (int y = 0; y < shownH; y++)
            {
                // Nearest-neighbour sampling at pixel centres, clamped to the last row and column
                // so rounding never reads past the frame.
                int srcY = Math.Min(frame.Height - 1, (int)((y + 0.5) / scale));
                // Rows are located through Stride, so padded source rows work; only Width × 4
                // bytes of each row are read.
                ReadOnlySpan<byte> row = source.Slice(srcY * frame.Stride, frame.Width * 4);
                int dstRow = ((offsetY + y) * _width + offsetX) * 4;
                for (int x = 0; x < shownW; x++)
                {
                    int srcX = Math.Min(frame.Width - 1, (int)((x + 0.5) / scale)) * 4;
                    int dst = dstRow + x * 4;
                    // Each pixel is reordered into the swap chain's B, G, R byte order according
                    // to the source order.
                    switch (frame.Order)
                    {
                        case PixelOrder.Bgra:
                            _pixels[dst] = row[srcX];
                            _pixels[dst + 1] = row[srcX + 1];
                            _pixels[dst + 2] = row[srcX + 2];
                            break;
                        case PixelOrder.Rgba:
                            _pixels[dst] = row[srcX + 2];
                            _pixels[dst + 1] = row[srcX + 1];
                            _pixels[dst + 2] = row[srcX];
                            break;
                        default: // argb
                            _pixels[dst] = row[srcX + 3];
                            _pixels[dst + 1] = row[srcX + 2];
                            _pixels[dst + 2] = row[srcX + 1];
                            break;
                    }
                    // Alpha is forced opaque for every copied pixel.
                    _pixels[dst + 3] = 255;
                }
            }
        }

        public void Dispose()
        {
            // Released under the Gate so it cannot happen during a present; clearing _panel
            // afterwards makes any later Detach a no-op.
            lock (_compositor.Gate)
            {
                _swap?.Dispose();
                _swap = null;
            }
            _panel = null;
            _hasFrame = false;
        }
    }
}
