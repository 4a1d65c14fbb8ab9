/*
 * Lists visible, titled, non-tool top-level windows and captures a chosen one with Windows
 * Graphics Capture, exposing each frame as a CPU BGRA copy. Enumerate derives each window's Id
 * from its process name, title and its occurrence index among windows with the same app and title.
 * Start wraps the shared CaptureDevice as a WinRT device and creates a free-threaded frame pool
 * and a session. Publish copies a captured texture through a staging texture into a pooled buffer
 * and swaps it in as LatestFrame under _gate, passing the previous frame to the graveyard. Stop
 * tears everything down and clears LatestFrame, and Dispose only calls Stop.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Vortice.Direct3D11;
using Windows.Graphics.Capture;
using PelvaLia.Core.Cameras;
using PelvaLia.Media.Capture;
using WinRT;

namespace PelvaLia.Media.Graphics;

/// <summary>A capturable window: handle for WGC, app + title for a stable identity.</summary>
public sealed record CaptureWindow(nint Handle, string AppKey, string Title, Guid Id);

public static class WindowEnumerator
{
    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumProc proc, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextW(nint hwnd, StringBuilder text, int max);

    [DllImport("user32.dll")]
    private static extern int GetWindowTextLengthW(nint hwnd);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);

    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TOOLWINDOW = 0x80;  // tool windows = tooltips/menus, not capture targets

    private delegate bool EnumProc(nint hwnd, nint lParam);

    [DllImport("user32.dll")]
    private static extern int GetWindowLongW(nint hwnd, int index);

    public static IReadOnlyList<CaptureWindow> Enumerate()
    {
        var found = new List<(nint h, string app, string title)>();
        // Returning true keeps the enumeration going. Hidden windows, tool windows and windows
        // with no title are skipped.
        EnumWindows((h, _) =>
        {
            if (!IsWindowVisible(h) || (GetWindowLongW(h, GWL_EXSTYLE) & WS_EX_TOOLWINDOW) != 0) return true;
            int len = GetWindowTextLengthW(h);
            if (len == 0) return true;
            // One extra character of capacity leaves room for the terminating null that
            // GetWindowTextW counts in its max.
            var sb = new StringBuilder(len + 1);
            GetWindowTextW(h, sb, sb.Capacity);
            GetWindowThreadProcessId(h, out uint pid);
            string app;
            // GetProcessById throws ArgumentException if the process has exited since the window
            // was seen; the window is then kept with app "unknown".
            try { app = System.Diagnostics.Process.GetProcessById((int)pid).ProcessName; }
            catch (ArgumentException) { app = "unknown"; }
            found.Add((h, app, sb.ToString()));
            return true;
        }, 0);
        // Identity: stable app+title while unique; same-titled windows of one app get
        // occurrence-indexed (Window, Window → Window, Window (2)) so each keeps its own binding.
        var counts = new Dictionary<(string app, string title), int>();
        var list = new List<CaptureWindow>();
        foreach (var (h, app, title) in found)
        {
            // n counts earlier windows with the same app and title, in the order EnumWindows
            // reported them: two same-titled windows of one app get n = 0 and n = 1.
            int n = counts.GetValueOrDefault((app, title));
            counts[(app, title)] = n + 1;
            list.Add(new CaptureWindow(h, app, title, SourceIdentity.WindowId(app, title, n)));
        }
        return list;
    }
}

/// <summary>
/// Per-window WGC capture on the shared capture device; frames are copied to CPU memory
/// through a staging texture.
/// </summary>
public sealed partial class WindowGraphicsCapture : IVideoSource, IDisposable
{
    private readonly CaptureWindow _window;
    private readonly double _minInterval;
    private GraphicsCaptureItem? _item;
    private Direct3D11CaptureFramePool? _pool;
    private GraphicsCaptureSession? _session;
    private Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice? _winrtDevice;
    private ID3D11Texture2D? _staging;
    private static readonly Guid InteropIid = new("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356");
    private static readonly Guid DxgiAccessIid = new("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1");
    private static readonly Guid Texture2DIid = new("6F15AAF2-D208-4E89-9AB4-489535D34F9C");
    private CpuVideoFrame? _latest;
    /// <summary>
    /// Incremented once per published frame, so the first frame has Sequence 1; a consumer that
    /// starts its last-seen value at -1 always uploads the first frame.
    /// </summary>
    private long _sequence;
    private double _lastPublish;
    private readonly object _gate = new();
    private readonly FrameGraveyard _graveyard = new();
    /// <summary>
    /// The status stays Disconnected until the first frame is published.
    /// </summary>
    private SourceStatus _status = SourceStatus.Disconnected;

    public WindowGraphicsCapture(CaptureWindow window, double minIntervalSeconds = 1.0 / 30.0)
    { _window = window; _minInterval = minIntervalSeconds; }

    public Guid Id => _window.Id;
    public string Name => _window.Title;
    public SourceKind Kind => SourceKind.Screen;
    public bool IsRunning { get; private set; }
    public bool HasEverReceivedFrame { get; private set; }
    public double CurrentFps => 0.0;
    /// <summary>
    /// Locked because Publish and SetStatus write _latest and _status under _gate.
    /// </summary>
    public SourceStatus Status { get { lock (_gate) return _status; } }

    public IVideoFrame? LatestFrame { get { lock (_gate) return _latest; } }

    public event Action<IVideoFrame>? FrameArrived;
    public event Action<SourceAudioBuffer>? AudioArrived { add { } remove { } }
    public event Action<SourceStatus>? StatusChanged;

    public void Start()
    {
        // Starting twice is a no-op. On systems without WGC support the status stays Disconnected.
        if (IsRunning || !GraphicsCaptureSession.IsSupported()) return;
        try
        {
            _item = CreateItem(_window.Handle);
            // The DXGI interface of the shared device is needed only to build the WinRT device;
            // `using` releases it when Start returns.
            using var dxgi = CaptureDevice.Get().QueryInterface<Vortice.DXGI.IDXGIDevice>();
            DisplayNative.CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out nint winrt).ThrowIfFailed();
            _winrtDevice = MarshalInterface<Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice>.FromAbi(winrt);
            // The raw pointer from the native call is released once the managed wrapper has been
            // made from it.
            Marshal.Release(winrt);
            // A free-threaded pool with two buffers at the item's current size; free-threaded
            // pools raise FrameArrived on a worker thread instead of needing a dispatcher.
            _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(
                _winrtDevice, Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, _item.Size);
            _pool.FrameArrived += OnFrame;
            _session = _pool.CreateCaptureSession(_item);
            _session.IsCursorCaptureEnabled = false;
            // When the window closes, capture stops and the source reports Disconnected.
            _item.Closed += (_, _) => { Stop(); SetStatus(SourceStatus.Disconnected); };
            _session.StartCapture();
            // Set only after every step succeeded; on a failure the catch calls Stop to clear
            // whatever was partly created.
            IsRunning = true;
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException or UnauthorizedAccessException)
        { Stop(); SetStatus(SourceStatus.Disconnected); }
    }

    /// <summary>
    /// Each resource is null-checked and nulled, so calling Stop again does nothing harmful. The
    /// handler is removed before the pool is disposed, and clearing _latest makes LatestFrame
    /// return null afterwards.
    /// </summary>
    public void Stop()
    {
        IsRunning = false;
        if (_pool is not null) _pool.FrameArrived -= OnFrame;
        _session?.Dispose(); _session = null;
        _pool?.Dispose(); _pool = null;
        _item = null;
        _staging?.Dispose(); _staging = null;
        _winrtDevice?.Dispose(); _winrtDevice = null;
        lock (_gate) _latest = null;
        _graveyard.Flush();
    }

    private unsafe void Publish(ID3D11Texture2D tex, int w, int h)
    {
        var device = CaptureDevice.Get();
        // WGC frames can be WINDOW-sized while the item reports DISPLAY size:
        // never read past the texture's real bounds.
        var desc = tex.Description;
        // The staging texture is rebuilt only when the captured texture's size changes; it copies
        // that description but is CPU-readable, unbound and single mip/array.
        if (_staging is null || _staging.Description.Width != desc.Width || _staging.Description.Height != desc.Height)
        {
            _staging?.Dispose();
            var sd = desc;
            sd.Usage = ResourceUsage.Staging;
            sd.BindFlags = BindFlags.None;
            sd.CPUAccessFlags = CpuAccessFlags.Read;
            sd.MiscFlags = ResourceOptionFlags.None;
            sd.MipLevels = 1; sd.ArraySize = 1;
            _staging = device.CreateTexture2D(sd);
        }
        var ctx = device.ImmediateContext;
        ctx.CopyResource(_staging, tex);
        // Map without flags waits for the GPU copy above before returning the pointer.
        var map = ctx.Map(_staging, 0, MapMode.Read);
        try
        {
            // The copy is clamped to the real texture: w = 1920, h = 1080 with a 1280x720 texture
            // gives cw = 1280, ch = 720. The output rows are tightly packed (cw*4 bytes), while
            // the source span covers RowPitch*ch because RowPitch can be wider than cw*4.
            int cw = Math.Min(w, (int)desc.Width), ch = Math.Min(h, (int)desc.Height);
            var buf = FramePool.Rent(cw * ch * 4);
            var src = new ReadOnlySpan<byte>((void*)map.DataPointer, (int)map.RowPitch * ch);
            // WGC frames are premultiplied in practice
            PixelConvert.BgraFromBgrx(src, (int)map.RowPitch, cw, ch, buf.AsSpan(0, cw * ch * 4),
                forceOpaque: false);
            double now = HostClock.Now;
            var frame = new CpuVideoFrame(buf, cw, ch, now, Interlocked.Increment(ref _sequence));
            HasEverReceivedFrame = true;
            CpuVideoFrame? prev;
            // Only the swap is under the lock; the replaced frame goes to the graveyard,
            // FrameArrived fires and the status is set after it is released.
            lock (_gate) { prev = _latest; _latest = frame; }
            _graveyard.Bury(prev);
            FrameArrived?.Invoke(frame);
            SetStatus(SourceStatus.Active);
        }
        finally { ctx.Unmap(_staging, 0); }
    }

    /// <summary>
    /// StatusChanged fires only on a real change, and after _gate is released, so handlers can read
    /// Status.
    /// </summary>
    private void SetStatus(SourceStatus s)
    {
        lock (_gate) { if (_status == s) return; _status = s; }
        StatusChanged?.Invoke(s);
    }

    public void Dispose() => Stop();
}
