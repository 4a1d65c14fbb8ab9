/*
 * Receives program frames and passes only the newest one to a background thread that runs Work, so
 * at most one frame is ever pending. Start and Stop toggle Enabled and own the thread. _gate
 * protects _pending, and _wake signals the thread when a frame arrives or when Stop is called. A
 * frame held in _pending carries one extra reference taken in OnProgramFrame, which is dropped
 * when a newer frame replaces it or when Stop runs.
 */
using PelvaLia.Media.Compositor;

namespace PelvaLia.Media.VirtualCamera;

public sealed partial class VirtualCameraSink : IProgramFrameSink, IDisposable
{
    private ProgramCompositor? _compositor;
    private string? _ringPath;
    private readonly object _gate = new();
    private readonly AutoResetEvent _wake = new(false);
    private ProgramFrame? _pending;
    private Thread? _worker;
    private volatile bool _stop;
    private RingFileWriter? _ring;

    public VirtualCameraSink(ProgramCompositor compositor, string? ringPath = null)
    {
        _compositor = compositor;
        _ringPath = ringPath;
    }

    public bool Enabled { get; private set; }
    public long FramesWritten { get; private set; }
    public Exception? LastError { get; private set; }

    public void Start()
    {
        if (Enabled) return;
        _stop = false;
        // A background thread, so it does not keep the process alive if Stop is never called.
        _worker = new Thread(Work) { IsBackground = true, Name = "Virtual camera writer" };
        Enabled = true;
        _worker.Start();
    }

    public void Stop()
    {
        if (!Enabled) return;
        Enabled = false;
        _stop = true;
        _wake.Set();
        // The thread has exited once Join returns, so _pending and _ring can be released below
        // without it still using them.
        _worker?.Join();
        ProgramFrame? leftover;
        lock (_gate)
        {
            leftover = _pending;
            _pending = null;
        }
        leftover?.Release();
        _ring?.Dispose();
        _ring = null;
    }

    // Hands the frame over to the writer thread and returns at once; a frame still waiting
    // to be written is replaced by the newer one.
    public void OnProgramFrame(ProgramFrame frame)
    {
        if (!Enabled) return;
        // The extra reference keeps the frame valid after the caller releases its own.
        frame.AddRef();
        ProgramFrame? replaced;
        lock (_gate)
        {
            replaced = _pending;
            _pending = frame;
        }
        // Released outside the lock; the newer frame wins, so a slow writer drops frames instead
        // of queueing them.
        replaced?.Release();
        _wake.Set();
    }

    public void Dispose()
    {
        Stop();
        _wake.Dispose();
    }
}
