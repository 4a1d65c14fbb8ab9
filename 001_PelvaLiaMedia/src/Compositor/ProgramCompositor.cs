/*
 * Runs program compositing on a dedicated render thread: Start creates the thread, which builds
 * the D3D11 device, the renderer and four texture pools, signals readiness, then drives OnTick
 * from a ProgramClock until Dispose cancels it. Each tick, under the shared gate, the landscape
 * frame is rendered first, then the 4K, portrait and Clean second passes run only for targets that
 * have a sink, each throttled by its own SecondPassGate. Every frame goes through FanOut, which
 * may add decorated Monitor or Multiview copies before calling the sinks. The last landscape frame
 * is kept for repeat frames and snapshots, and all GPU teardown happens on the render thread under
 * the gate.
 */
using System.Diagnostics;
using SharpGen.Runtime;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.State;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using ID3D11Device = Vortice.Direct3D11.ID3D11Device;
using ID3D11DeviceContext = Vortice.Direct3D11.ID3D11DeviceContext;
using ID3D11Multithread = Vortice.Direct3D11.ID3D11Multithread;

namespace PelvaLia.Media.Compositor;

/// <summary>
/// Turns program state into composited frames: each tick, build the render
/// list(s) the provider projects, draw them into a pooled GPU texture, and fan it
/// out to the registered sinks.
///
/// <para>The D3D11 device is created inside the render thread, which is a
/// high-priority background thread registered with MMCSS.</para>
/// </summary>
public sealed class ProgramCompositor : IDisposable
{
    private readonly CompositorOptions _options;
    private readonly ICompositorTextureResolver _resolver;
    private readonly IProgramFrameProvider _provider;
    private readonly IMonotonicClock _clock;

    /// <summary>
    /// _gate serialises device work between the tick thread and outside callers such as snapshots,
    /// readback and preview surfaces; _sinks is locked on its own so registering a sink never waits
    /// for a tick to finish.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<SinkEntry> _sinks = new();

    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Set exactly once by the render thread, either after the device and pools exist or after
    /// recording _startError, so Start can never block forever on a failed startup.
    /// </summary>
    private readonly ManualResetEventSlim _ready = new();
    private Thread? _thread;
    private Exception? _startError;

    private ID3D11Device? _device;
    private ID3D11DeviceContext? _ctx;
    private ProgramRenderer? _renderer;
    private TexturePool? _landscape;
    private TexturePool? _portrait;
    private TexturePool? _fourK;
    private TexturePool? _clean;
    /// <summary>
    /// The most recent landscape frame, still held from its pool; it is released only when a newer
    /// landscape frame replaces it or at teardown, so it stays usable for the copy fallback and
    /// CaptureSnapshot.
    /// </summary>
    private ProgramFrame? _last;
    /// <summary>
    /// Incremented once per acquired landscape frame; second-pass frames reuse the current value,
    /// so every frame produced in one tick carries the same sequence number.
    /// </summary>
    private long _sequence;

    private ProgramClock? _program;

    /// <summary>The render list that produced the most recent landscape frame. The 4K and
    /// Clean second passes re-render it onto their own surfaces.</summary>
    private RenderList? _lastLandscapeList;

    /// <summary>Adaptive gate for the 4K second pass.</summary>
    private readonly SecondPassGate _fourKGate;
    /// <summary>Adaptive gate for the portrait second pass.</summary>
    private readonly SecondPassGate _portraitGate;
    /// <summary>Adaptive gate for the Clean-output second pass.</summary>
    private readonly SecondPassGate _cleanGate;

    public ProgramCompositor(ICompositorTextureResolver resolver,
        IProgramFrameProvider provider, CompositorOptions? options = null, IMonotonicClock? clock = null)
    {
        _resolver = resolver;
        _provider = provider;
        _options = options ?? new CompositorOptions();
        _clock = clock ?? new StopwatchClock();
        // Three separate gates with the same budget fraction, so the cost of each target is
        // measured and throttled independently.
        _fourKGate = new SecondPassGate(_options.Clock.SecondPassBudgetFraction);
        _portraitGate = new SecondPassGate(_options.Clock.SecondPassBudgetFraction);
        _cleanGate = new SecondPassGate(_options.Clock.SecondPassBudgetFraction);
    }

    /// <summary>
    /// The device the resolver must allocate on. Only valid once Start() returns.
    /// </summary>
    public ID3D11Device Device => _device ?? throw new InvalidOperationException("Compositor not started");

    /// <summary>The tick thread holds this around device-touching work (composite, second passes, fan-out) so a caller on another thread can serialise with it.</summary>
    public object Gate => _gate;

    /// <summary>Wall-clock seconds between program frames; 0 until the thread starts.</summary>
    public double TargetInterval { get; private set; }

    public double LastRenderMilliseconds { get; private set; }
    public long TicksRendered { get; private set; }
    public long TicksDropped { get; private set; }
    public long SecondPassSkips { get; private set; }
    public int ClockRebinds => _program?.Rebinds ?? 0;

    /// <summary>A tick's composite, decoration or a sink threw. Not fatal — the next tick runs.</summary>
    public event Action<Exception>? RenderFailed;

    /// <summary>Registers a sink for one output target; its role decides whether it receives
    /// the raw composite or a decorated copy.</summary>
    public void AddSink(IProgramFrameSink sink, ProgramTarget target = ProgramTarget.Landscape,
        SinkRole role = SinkRole.Program)
    {
        // Duplicates are not checked: adding the same sink twice delivers each frame to it twice,
        // and RemoveSink then drops both entries.
        lock (_sinks) _sinks.Add(new SinkEntry { Sink = sink, Target = target, Role = role });
    }

    /// <summary>Unregisters <paramref name="sink"/> by identity, removing every registration it holds.</summary>
    public void RemoveSink(IProgramFrameSink sink)
    {
        lock (_sinks) _sinks.RemoveAll(s => ReferenceEquals(s.Sink, sink));
    }

    /// <summary>Starts the render thread and waits until its device and pools exist.</summary>
    public void Start()
    {
        // A second call returns immediately, including after a failed start, because the thread
        // field is already set.
        if (_thread != null) return;
        _thread = new Thread(RenderThread)
        {
            Name = "PelvaLia.ProgramRender",
            IsBackground = true,
            Priority = ThreadPriority.Highest,
        };
        _thread.Start();
        // Blocks until the render thread has either created its resources or recorded a failure in
        // _startError, which is written before the event is set.
        _ready.Wait();
        if (_startError != null)
        {
            throw new InvalidOperationException("Compositor failed to start: " + _startError.Message, _startError);
        }
    }

    private void RenderThread()
    {
        uint taskIndex = 0;
        nint mmcssHandle = IntPtr.Zero;
        try
        {
            // Registers the render thread with MMCSS under the configured task name; a zero handle
            // means no registration and the revert in the finally block is skipped.
            mmcssHandle = Native.AvSetMmThreadCharacteristicsW(_options.MmcssTask, ref taskIndex);
            // Hardware device with BGRA support, asking for feature level 11.1 first and accepting
            // 11.0.
            Result hr = D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport,
                new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 }, out _device, out _ctx);
            if (hr.Failure)
            {
                throw new InvalidOperationException($"D3D11CreateDevice failed: {hr}");
            }
            // Turns on the device's internal locking, because the device is also used from other
            // threads, such as preview surfaces using its immediate context.
            using (var multithread = _device.QueryInterface<ID3D11Multithread>())
            {
                multithread.SetMultithreadProtected(true);
            }
            _renderer = new ProgramRenderer(_device, _ctx, _resolver, _options.Renderer);
            _landscape = new TexturePool(_device, _options.LandscapeWidth, _options.LandscapeHeight,
                _options.MinPoolSize, _options.MaxPoolSize, _options.SharedTextures);
            // The portrait pool swaps the landscape dimensions: with the defaults it is 1080 wide
            // and 1920 high.
            _portrait = new TexturePool(_device, _options.LandscapeHeight, _options.LandscapeWidth,
                _options.MinPoolSize, _options.MaxPoolSize, _options.SharedTextures);
            _fourK = new TexturePool(_device, _options.FourKWidth, _options.FourKHeight,
                _options.MinPoolSize, _options.MaxPoolSize, _options.SharedTextures);
            _clean = new TexturePool(_device, _options.LandscapeWidth, _options.LandscapeHeight,
                _options.MinPoolSize, _options.MaxPoolSize, _options.SharedTextures);
        }
        catch (Exception ex)
        {
            // The failure is stored before signalling, so Start rethrows it wrapped in an
            // InvalidOperationException.
            _startError = ex;
            _ready.Set();
            return;
        }
        // Start may return here before TargetInterval is assigned just below, so it can briefly
        // still read 0.
        _ready.Set();

        var scheduler = new DisplayLinkScheduler(_options.Fps, _options.Clock);
        TargetInterval = scheduler.TargetInterval;
        _program = new ProgramClock(scheduler, _clock);
        try
        {
            // Blocks until Dispose cancels the token; OnTick is always called on this thread.
            _program.Run(OnTick, _cts.Token);
        }
        finally
        {
            // Teardown runs under the gate so a concurrent snapshot, readback or preview call
            // cannot use objects as they are disposed; the held frame goes back to its pool before
            // the pools, and the context and device are disposed last.
            lock (_gate)
            {
                _last?.Release();
                _renderer?.Dispose();
                _landscape?.Dispose();
                _portrait?.Dispose();
                _fourK?.Dispose();
                _clean?.Dispose();
                _ctx?.Dispose();
                _device?.Dispose();
            }
            if (mmcssHandle != IntPtr.Zero)
            {
                Native.AvRevertMmThreadCharacteristics(mmcssHandle);
            }
        }
    }

    private bool HasSinks(ProgramTarget target)
    {
        // Called once per target on every tick, inside _gate.
        lock (_sinks) return _sinks.Any(s => s.Target == target);
    }

    /// <summary>Hands <paramref name="frame"/> to every sink registered for its target. With a
    /// pool, landscape and 4K frames also get decorated copies for the sinks whose role asks for one.</summary>
    private void FanOut(ProgramFrame frame, TexturePool? pool = null)
    {
        // Submits the queued render commands before any sink sees the texture.
        _ctx!.Flush();
        List<SinkEntry> targets;
        // A copied snapshot of the matching registrations, so sinks run without holding the _sinks
        // lock and changes made during delivery only affect later frames.
        lock (_sinks) targets = _sinks.Where(s => s.Target == frame.Target).ToList();

        ProgramFrame? monitor = null;
        ProgramFrame? multiview = null;
        try
        {
            // Decorated copies are made only for landscape and 4K frames and only when a pool is
            // given; portrait and Clean sinks always receive the raw frame, whatever their role.
            if (pool != null && frame.Target != ProgramTarget.Portrait && frame.Target != ProgramTarget.Clean)
            {
                // At most one copy per role is drawn, and it is shared by every sink of that role.
                if (targets.Any(s => s.Role == SinkRole.Monitor))
                {
                    monitor = Decorated(frame, pool, SinkRole.Monitor);
                }
                if (targets.Any(s => s.Role == SinkRole.Multiview))
                {
                    multiview = Decorated(frame, pool, SinkRole.Multiview);
                }
                // A second flush submits the decoration draws before the copies are delivered.
                if (monitor != null || multiview != null)
                {
                    _ctx.Flush();
                }
            }

            foreach (var entry in targets)
            {
                // Monitor and Multiview sinks fall back to the raw frame when no decoration was
                // drawn; every other role gets the raw frame.
                var toSend = entry.Role switch
                {
                    SinkRole.Monitor => monitor ?? frame,
                    SinkRole.Multiview => multiview ?? frame,
                    _ => frame,
                };
                // Each sink is isolated: one that throws is reported through RenderFailed and the
                // remaining sinks still receive the frame.
                try
                {
                    entry.Sink.OnProgramFrame(toSend);
                }
                catch (Exception ex)
                {
                    RenderFailed?.Invoke(ex);
                }
            }
        }
        finally
        {
            // The copies go back to the pool once every sink has been called; the raw frame is not
            // released here and stays owned by the caller.
            monitor?.Release();
            multiview?.Release();
        }
    }

    /// <summary>A decorated copy of <paramref name="frame"/> for <paramref name="role"/>, or null
    /// when there is nothing to draw on top or the pool is exhausted.</summary>
    private ProgramFrame? Decorated(ProgramFrame frame, TexturePool pool, SinkRole role)
    {
        FrameDecor? decor;
        try
        {
            // A provider failure is reported and treated as "no decoration", so the sink gets the
            // raw frame.
            decor = _provider.Decor(role, frame.Timestamp);
        }
        catch (Exception ex)
        {
            RenderFailed?.Invoke(ex);
            return null;
        }
        // Nothing to draw means no overlay, a flash alpha of zero or below, and aids that are
        // absent or not showing.
        if (decor is null || (decor.Overlay is null && decor.FlashAlpha <= 0 && decor.Aids is not { IsShowing: true }))
        {
            return null;
        }

        // An exhausted pool also yields null, so the sink falls back to the raw frame instead of
        // the tick failing.
        var output = pool.Acquire();
        if (output == null) return null;
        output.Target = frame.Target;
        output.Timestamp = frame.Timestamp;
        output.Sequence = frame.Sequence;
        try
        {
            _renderer!.Decorate(frame, output, decor);
        }
        catch
        {
            output.Release();
            throw;
        }
        return output;
    }

    private void OnTick(double now)
    {
        // Measures the wall time of the whole tick; the second passes read this same stopwatch to
        // time only their own work.
        var tickClock = Stopwatch.StartNew();
        try
        {
            lock (_gate)
            {
                // Landscape goes first because the 4K and Clean passes re-render the list it
                // stores in _lastLandscapeList.
                RenderLandscape(now);

                // With no sink for a target, its pass is skipped and its gate reset, so a later
                // sink starts from a fresh gate.
                if (HasSinks(ProgramTarget.FourK))
                    SecondPass(_fourKGate, ProgramTarget.FourK, _fourK!, now, tickClock);
                else
                    _fourKGate.Reset();

                if (HasSinks(ProgramTarget.Portrait))
                    SecondPass(_portraitGate, ProgramTarget.Portrait, _portrait!, now, tickClock);
                else
                    _portraitGate.Reset();

                if (HasSinks(ProgramTarget.Clean))
                    SecondPass(_cleanGate, ProgramTarget.Clean, _clean!, now, tickClock);
                else
                    _cleanGate.Reset();
            }
        }
        catch (Exception ex)
        {
            // Any render exception is reported and the tick still counts; TicksRendered counts
            // every tick that reached OnTick, dropped ones included.
            RenderFailed?.Invoke(ex);
        }
        LastRenderMilliseconds = tickClock.Elapsed.TotalMilliseconds;
        TicksRendered++;
    }

    private void RenderLandscape(double now)
    {
        // An exhausted pool drops only the landscape frame: the second passes below still run,
        // using the previous landscape list.
        var frame = _landscape!.Acquire();
        if (frame == null)
        {
            TicksDropped++;
            return;
        }
        frame.Target = ProgramTarget.Landscape;
        frame.Timestamp = now;
        // Numbered only after a frame is acquired, so dropped ticks consume no sequence number.
        frame.Sequence = ++_sequence;

        try
        {
            var list = _provider.BuildRenderList(ProgramTarget.Landscape, now);
            // When the provider returns no list but an earlier frame exists, its pixels are copied
            // and the last image repeats; _lastLandscapeList is left unchanged.
            if (list == null && _last != null)
            {
                _ctx!.CopyResource(frame.Texture, _last.Texture);
            }
            else
            {
                // With no list and no earlier frame, an empty list sized to the landscape raster
                // is rendered, e.g. 1920×1080 with the defaults.
                list ??= new RenderList { CanvasWidth = _options.LandscapeWidth, CanvasHeight = _options.LandscapeHeight };
                _lastLandscapeList = list;
                _renderer!.Render(list, frame);
            }

            FanOut(frame, _landscape);
        }
        catch
        {
            // On failure the new frame goes back to the pool, and _last still holds the previous
            // frame.
            frame.Release();
            throw;
        }
        // The new frame replaces the held one only after rendering and fan-out succeed.
        _last?.Release();
        _last = frame;
    }

    private void SecondPass(SecondPassGate gate, ProgramTarget target, TexturePool pool, double now, Stopwatch tickClock)
    {
        // A declined pass is counted in SecondPassSkips and sends nothing to that target's sinks.
        if (!gate.Begin())
        {
            SecondPassSkips++;
            return;
        }
        // Offset of this pass within the tick, so Record gets only this pass's duration.
        double started = tickClock.Elapsed.TotalSeconds;

        // Clean re-renders the landscape list without sports graphic layers, Portrait asks the
        // provider for its own list, and 4K re-renders the landscape list at its own raster.
        RenderList? list = target switch
        {
            ProgramTarget.Clean => WithoutSportsGraphics(_lastLandscapeList),
            ProgramTarget.Portrait => _provider.BuildRenderList(ProgramTarget.Portrait, now),
            _ => _lastLandscapeList,
        };
        // No list, for example before any landscape list exists or when the provider returns none
        // for portrait, resets the gate and sends nothing.
        if (list == null)
        {
            gate.Reset();
            return;
        }

        var frame = pool.Acquire();
        // An exhausted pool counts as a dropped tick; the gate records no timing for it.
        if (frame == null)
        {
            TicksDropped++;
            return;
        }
        frame.Target = target;
        frame.Timestamp = now;
        // Shares the landscape frame's sequence number for this tick.
        frame.Sequence = _sequence;
        try
        {
            _renderer!.Render(list, frame);
            FanOut(frame, pool);
        }
        finally
        {
            // The frame goes back to the pool in every case, whether rendering or fan-out throws.
            frame.Release();
        }

        // Reached only when rendering and fan-out succeed; e.g. a 4 ms pass at 30 fps records
        // 0.004 s against an interval of about 0.0333 s.
        gate.Record(tickClock.Elapsed.TotalSeconds - started, TargetInterval);
    }

    private static RenderList? WithoutSportsGraphics(RenderList? list)
    {
        // A copy with filtered layers is made only when at least one layer matches; otherwise the
        // same list instance is returned.
        if (list != null && list.Layers.Any(Studio.IsSportsGraphicLayer))
        {
            return list with { Layers = list.Layers.Where(l => !Studio.IsSportsGraphicLayer(l)).ToList() };
        }
        return list;
    }

    public long CaptureSnapshot()
    {
        // Returns 0 while no landscape frame has been rendered.
        lock (_gate) return _last == null ? 0 : _renderer!.CaptureSnapshot(_last);
    }

    public void ReleaseSnapshot(long id)
    {
        lock (_gate) _renderer?.ReleaseSnapshot(id);
    }

    public byte[] ReadBack(ProgramFrame frame, byte[]? reuse = null)
    {
        lock (_gate) return _renderer!.ReadBack(frame, reuse);
    }

    public void Dispose()
    {
        // Cancels the loop and joins the thread, so the GPU teardown in RenderThread has finished
        // before the token source is disposed.
        _cts.Cancel();
        _thread?.Join();
        _cts.Dispose();
    }

    /// <summary>One registration.</summary>
    private sealed class SinkEntry
    {
        /// <summary>
        /// A registration's target picks the frames it receives, and its role picks raw or
        /// decorated copies in FanOut.
        /// </summary>
        public required IProgramFrameSink Sink;
        public ProgramTarget Target;
        public SinkRole Role;
    }
}
