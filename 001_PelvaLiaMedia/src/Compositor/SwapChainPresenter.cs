using PelvaLia.Media.Graphics;
using Vortice.DXGI;
using Vortice.Direct3D11;
using Vortice.Mathematics;

namespace PelvaLia.Media.Compositor;

/// <summary>
/// Presents the program frame on a composition swap chain bound to a panel. Each frame's
/// SRV is drawn fullscreen, letterboxed to the canvas aspect, on a dedicated thread.
/// The swap chain is created on the compositor's device, which is what makes the SRV directly usable.
/// </summary>
public sealed partial class SwapChainPresenter : IProgramFrameSink, IDisposable
{
    /// <summary>
    /// Raised on the present thread when Present throws. The loop then ends, and nothing more is
    /// shown.
    /// </summary>
    public event Action<Exception>? Failed;

    private ProgramCompositor _compositor;
    private Thread? _thread;
    private AutoResetEvent _wake;
    private CancellationTokenSource _cts;
    private object _gate;
    private ProgramFrame? _pending;
    private IDXGISwapChain1? _swap;
    private ID3D11VertexShader? _vs;
    private ID3D11PixelShader? _ps;
    private ID3D11SamplerState? _sampler;
    private ID3D11RasterizerState? _raster;
    private int _width, _height;
    private int _appliedWidth, _appliedHeight;
    private double _aspect;
    private double _interval; // seconds per presented frame; 0 = every ring frame
    /// <summary>
    /// NaN means nothing has fired yet. The next frame fires at once and starts the schedule.
    /// </summary>
    private double _lastFire = double.NaN;
    private bool _disposed;
    private volatile bool _enabled;

    public SwapChainPresenter(ProgramCompositor compositor)
    {
        _compositor = compositor;
        _gate = new object();
        _wake = new AutoResetEvent(false);
        _cts = new CancellationTokenSource();
        // Starts at 1x1 so no size is ever zero.
        _width = _height = 1;
        _aspect = 16.0 / 9.0;
        _enabled = true;
    }

    /// <summary>Frames actually put on screen.</summary>
    public long Presented { get; private set; }

    /// <summary>True while a swap chain is bound to a panel.</summary>
    public bool IsAttached => _swap is not null;

    /// <summary>Preview refresh cap; 0 = every composited frame.</summary>
    public double FrameRate
    {
        get => _interval > 0 ? 1.0 / _interval : 0;
        set
        {
            lock (_gate)
            {
                // For example, 30 gives an interval of about 0.0333 s. Clearing _lastFire restarts
                // the schedule from the next frame.
                _interval = value <= 0 ? 0 : 1.0 / value;
                _lastFire = double.NaN;
            }
        }
    }

    /// <summary>The whole feature can be switched off.</summary>
    public bool Enabled
    {
        get => this._enabled;
        set
        {
            this._enabled = value;
            // Re-enabling clears the schedule, so the first frame after that fires immediately.
            if (value) lock (this._gate) this._lastFire = double.NaN;
        }
    }

    /// <summary>Canvas width/height; the image is letterboxed into the panel.</summary>
    public double AspectRatio
    {
        get => this._aspect;
        set
        {
            // Zero or negative values are ignored, keeping the division in Present valid.
            if (value > 0) lock (this._gate) this._aspect = value;
        }
    }

    /// <param name="panel">The panel the swap chain is bound to.</param>
    public void Attach(object panel, int pixelWidth, int pixelHeight)
    {
        // Lock order is always the compositor gate, then _gate. Detach and the present thread
        // follow the same order.
        lock (_compositor.Gate) // serialize against presenting
        lock (_gate)
        {
            if (_disposed) return;
            // Both sides are clamped to 1 because a swap chain cannot be created with zero size.
            _width = Math.Max(1, pixelWidth);
            _height = Math.Max(1, pixelHeight);

            var device = _compositor.Device;
            using var dxgiDevice = device.QueryInterface<IDXGIDevice>();
            using var adapter = dxgiDevice.GetAdapter();
            using var factory = adapter.GetParent<IDXGIFactory2>();

            // Two flip-sequential buffers. Alpha is ignored because the pixel shader always writes
            // 1.
            _swap = factory.CreateSwapChainForComposition(device, new SwapChainDescription1
            {
                Width = (uint)_width,
                Height = (uint)_height,
                Format = Format.B8G8R8A8_UNorm,
                Stereo = false,
                SampleDescription = new SampleDescription(1, 0),
                BufferUsage = Usage.RenderTargetOutput,
                BufferCount = 2,
                Scaling = Scaling.Stretch,
                SwapEffect = SwapEffect.FlipSequential,
                AlphaMode = AlphaMode.Ignore,
            });
            Bind(panel, this._swap.NativePointer);
            BuildPipeline(device);
            // Records the buffer size just created; Present compares against it to decide when to
            // call ResizeBuffers.
            _appliedWidth = _width;
            _appliedHeight = _height;

            // The thread starts once and keeps running across detach and attach.
            _ = _thread ??= StartThread();
        }
    }

    /// <summary>Safe to call while a Present is in flight: the presenter reads the pair
    /// under the gate.</summary>
    public void Resize(int pixelWidth, int pixelHeight)
    {
        lock (_gate)
        {
            // This only records the size. The buffers are resized on the present thread, under the
            // compositor gate.
            _width = Math.Max(1, pixelWidth);
            _height = Math.Max(1, pixelHeight);
        }
        // Wakes the loop so the current frame is presented again at the new size without waiting
        // for a new frame.
        _wake.Set();
    }

    /// <summary>Releases the pending frame and the swap chain; unbinds the panel when given.</summary>
    public void Detach(object? panel = null)
    {
        lock (_compositor.Gate) // never mid-Present
        lock (_gate)
        {
            // Drops the held reference so no frame stays retained while detached.
            _pending?.Release();
            _pending = null;
            if (panel is not null)
                try { Bind(panel, 0); }
                catch (Exception) { } // best effort
            _swap?.Dispose();
            _swap = null;
        }
    }

    public void OnProgramFrame(ProgramFrame frame)
    {
        // Checked without the lock. Frames arriving while disabled or detached are never
        // referenced.
        if (!this._enabled || this._swap is null)
            return;
        lock (_gate)
        {
            // Pacing uses frame timestamps. With an interval of 1/30 s, a frame less than 0.025 s
            // after the last fire is skipped. A gap of 0.0667 s or more resyncs to now. Otherwise
            // _lastFire advances by exactly one interval, so the cadence does not drift.
            if (_interval > 0)
            {
                var now = frame.Timestamp;
                if (!double.IsNaN(_lastFire))
                {
                    if (now - _lastFire < _interval * 0.75) return; // too early: skip
                    _lastFire = now - _lastFire >= _interval * 2
                        ? now                // long gap: resync, do not burst
                        : _lastFire + _interval;
                }
                else _lastFire = now;
            }
            // AddRef is needed because the frame is kept after this call returns.
            frame.AddRef();      // held until the next frame lands
            _pending?.Release(); // superseded before display: dropped
            _pending = frame;
        }
        _wake.Set();
    }

    private Thread StartThread()
    {
        var thread = new Thread(PresentLoop)
        {
            Name = "PelvaLia.ProgramPresent", IsBackground = true,
            Priority = ThreadPriority.AboveNormal,
        };
        thread.Start();
        return thread;
    }

    private void PresentLoop()
    {
        ProgramFrame? shown = null;
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                // Woken by a new frame, a resize, or cancellation.
                WaitHandle.WaitAny([this._wake, this._cts.Token.WaitHandle]);
                if (this._cts.IsCancellationRequested) return;

                ProgramFrame? incoming;
                lock (this._gate)
                {
                    incoming = this._pending;
                    this._pending = null;
                }

                // New frame: release the one on screen.
                if (incoming is not null)
                {
                    // The loop owns exactly one reference to the frame on screen. It releases that
                    // reference on replacement and in finally, keeping the count balanced.
                    shown?.Release();
                    shown = incoming;
                }
                else if (shown is null) continue; // nothing to show yet

                // Holding the compositor gate keeps Present from running while Attach or Detach
                // replaces the swap chain, or while anything else holding that gate uses the
                // device.
                try { lock (this._compositor.Gate) Present(shown); }
                // Presenter error: report it and stop the loop.
                catch (Exception ex) when (ex is not OperationCanceledException)
                { this.Failed?.Invoke(ex); return; }
            }
        }
        finally { shown?.Release(); }
    }

    private void Present(ProgramFrame frame)
    {
        int width, height;
        double aspect;
        lock (_gate)
        {
            width = _width;
            height = _height;
            aspect = _aspect;
        }
        // After Detach, _swap is null and nothing is drawn.
        var swap = _swap;
        if (swap is null || _vs is null) return;

        var context = _compositor.Device.ImmediateContext;

        if (width != _appliedWidth || height != _appliedHeight)
        {
            // Format.Unknown keeps the current format. The back buffer and RTV from earlier frames
            // are already disposed, so no references block the resize.
            swap.ResizeBuffers(2, (uint)width, (uint)height, Format.Unknown, SwapChainFlags.None);
            _appliedWidth = width;
            _appliedHeight = height;
        }

        // Aspect: fit the canvas inside the panel without distortion.
        var fit = Math.Min(width / aspect, height);
        var viewHeight = Math.Max(1, (int)Math.Round(fit));
        var viewWidth = Math.Max(1, (int)Math.Round(fit * aspect));
        int x = (width - viewWidth) / 2, y = (height - viewHeight) / 2;

        // Created per frame and disposed at the end, so no back-buffer reference outlives the
        // frame.
        using var backBuffer = swap.GetBuffer<ID3D11Texture2D>(0);
        using var rtv = _compositor.Device.CreateRenderTargetView(backBuffer);
        context.OMSetRenderTargets(rtv);
        context.ClearRenderTargetView(rtv, new Color4(0, 0, 0, 1));
        context.RSSetViewport(new Viewport(x, y, viewWidth, viewHeight));
        context.RSSetState(_raster);
        context.IASetPrimitiveTopology(Vortice.Direct3D.PrimitiveTopology.TriangleList);
        // No input layout: the vertices come from SV_VertexID.
        context.IASetInputLayout(null!);
        context.VSSetShader(_vs);
        context.PSSetShader(_ps);
        context.PSSetSampler(0, _sampler);
        context.PSSetShaderResource(0, frame.Srv);
        // Three vertices built from SV_VertexID form one triangle that covers the viewport. The uv
        // goes up to 2, and the excess is clipped.
        context.Draw(3, 0);
        context.PSSetShaderResource(0, null!); // do not leave the SRV bound past the frame
        context.OMSetRenderTargets((ID3D11RenderTargetView?)null!);

        // Sync interval 0 means no wait for vertical blank; pacing comes only from FrameRate.
        swap.Present(0, PresentFlags.None);
        this.Presented++;
    }

    private void BuildPipeline(ID3D11Device device)
    {
        const string hlsl = """
            Texture2D Tex : register(t0);
            SamplerState Smp : register(s0);
            struct VO { float4 pos : SV_Position; float2 uv : TEXCOORD0; };
            VO VS(uint id : SV_VertexID)
            {
                float2 uv = float2((id << 1) & 2, id & 2);
                VO o; o.uv = uv; o.pos = float4(uv * float2(2, -2) + float2(-1, 1), 0, 1); return o;
            }
            float4 PS(VO i) : SV_Target { return float4(Tex.SampleLevel(Smp, i.uv, 0).rgb, 1); }
            """;
        _vs = device.CreateVertexShader(ShaderLibrary.Compile(hlsl, "Present.hlsl", "VS", "vs_5_0"));
        _ps = device.CreatePixelShader(ShaderLibrary.Compile(hlsl, "Present.hlsl", "PS", "ps_5_0"));
        _raster = device.CreateRasterizerState(new RasterizerDescription(CullMode.None, FillMode.Solid)
        {
            DepthClipEnable = false,
        });
        _sampler = device.CreateSamplerState(new SamplerDescription(
            Filter.MinMagMipLinear, TextureAddressMode.Clamp, TextureAddressMode.Clamp,
            TextureAddressMode.Clamp, 0, 1, ComparisonFunction.Never, float.MinValue, float.MaxValue));
    }

    public void Dispose()
    {
        // Set first, so an Attach racing with Dispose returns without creating a swap chain.
        lock (_gate) _disposed = true;
        _compositor.RemoveSink(this);
        // Cancel and wake so the loop leaves its wait. Join comes before Detach, so the loop has
        // released its frame and stopped presenting before the swap chain goes.
        _cts.Cancel();
        _wake.Set();
        _thread?.Join();
        Detach();
        _raster?.Dispose();
        _sampler?.Dispose();
        _ps?.Dispose();
        _vs?.Dispose();
        _wake.Dispose();
        _cts.Dispose();
    }

    // ISwapChainPanelNative interface id.
    private static readonly Guid SwapChainPanelNative = new("63aad0b8-7c24-40ff-85a8-640d944cc325");
}
