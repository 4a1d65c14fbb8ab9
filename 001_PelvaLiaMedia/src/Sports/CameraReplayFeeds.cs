/*
 * Pushes each camera's frames into the replay buffer only while the buffer is armed. Arming starts
 * one background thread, and each pass of it re-reads the camera list. A pass subscribes to
 * cameras that have a source, drops subscriptions for cameras no longer listed, and polls a
 * companion frame for every other listed camera. Both routes end in Submit. Disarming or disposing
 * stops the thread, removes every handler and forgets the remembered sequences, with _gate
 * guarding the thread reference and both maps.
 */
using PelvaLia.Core.Cameras;

namespace PelvaLia.Media.Sports;

/// <summary>
/// Feeds every camera's own frames into the replay buffer while it is armed: sources that raise
/// frames are subscribed to, the others are polled for their companion frame.
/// </summary>
public sealed class CameraReplayFeeds : IDisposable
{
    private readonly ProgramReplayBuffer _buffer;
    private readonly Func<IReadOnlyList<Guid>> _cameraIds;
    private readonly Func<Guid, IVideoSource?> _source;
    private readonly Func<Guid, IVideoFrame?> _companionFrame;
    private readonly Func<double> _pollSeconds;
    private Thread? _poll;
    private volatile bool _stop;
    private readonly object _gate = new();
    /// <summary>
    /// Stores the exact delegate next to its source so that the later -= removes the same instance
    /// that was added.
    /// </summary>
    private readonly Dictionary<Guid, (IVideoSource source, Action<IVideoFrame> handler)> _hooks = new();
    /// <summary>
    /// Last sequence submitted for each polled camera, used to skip a companion frame already
    /// buffered.
    /// </summary>
    private readonly Dictionary<Guid, long> _lastSequence = new();
    /// <summary>
    /// Set by Stop to cut the poll thread's wait short.
    /// </summary>
    private readonly ManualResetEventSlim _wake = new(false);

    public CameraReplayFeeds(ProgramReplayBuffer buffer, Func<IReadOnlyList<Guid>> cameraIds,
        Func<Guid, IVideoSource?> source, Func<Guid, IVideoFrame?> companionFrame, Func<double> pollSeconds)
    {
        _buffer = buffer;
        _cameraIds = cameraIds;
        _source = source;
        _companionFrame = companionFrame;
        _pollSeconds = pollSeconds;
        buffer.ArmedChanged += OnArmed;
        // An already armed buffer raises no ArmedChanged for this new subscriber, so polling
        // starts here.
        if (buffer.IsArmed) OnArmed(true);
    }

    private void OnArmed(bool armed)
    {
        if (armed) Start(); else Stop();
    }

    private void Start()
    {
        lock (_gate)
        {
            // A second arm while the thread runs is ignored, so there is only one poll thread.
            if (_poll != null) return;
            _stop = false;
            // Clears the Set left by a previous Stop; otherwise every Wait would return at once.
            _wake.Reset();
            _poll = new Thread(Poll) { IsBackground = true, Name = "Replay camera feeds" };
            _poll.Start();
        }
    }

    private void Stop()
    {
        Thread? poll;
        lock (_gate)
        {
            poll = _poll;
            _poll = null;
            _stop = true;
        }
        _wake.Set();
        // Joins outside the lock because Sync takes _gate, and skips joining when Stop runs on the
        // poll thread itself, which could never return.
        if (poll != null && !ReferenceEquals(poll, Thread.CurrentThread)) poll.Join();
        lock (_gate)
        {
            foreach (var (source, handler) in _hooks.Values) source.FrameArrived -= handler;
            _hooks.Clear();
            _lastSequence.Clear();
        }
    }

    private void Poll()
    {
        while (!_stop)
        {
            // A throwing callback ends only this pass; the loop keeps running.
            try { Sync(); } catch (Exception) { }
            // The interval has a 5 ms floor, so a pollSeconds of 0 waits 0.005 s.
            _wake.Wait(TimeSpan.FromSeconds(Math.Max(0.005, _pollSeconds())));
        }
    }

    private void Sync()
    {
        var ids = _cameraIds();
        var unsubscribed = new List<Guid>();
        lock (_gate)
        {
            // Snapshot with ToList, since removing entries while enumerating the live key
            // collection would throw.
            foreach (var id in _hooks.Keys.Where(k => !ids.Contains(k)).ToList())
            {
                _hooks[id].source.FrameArrived -= _hooks[id].handler;
                _hooks.Remove(id);
            }
            foreach (var id in ids)
            {
                if (_hooks.ContainsKey(id)) continue;
                var source = _source(id);
                if (source == null) continue;
                var camera = id;
                Action<IVideoFrame> handler = f => Submit(camera, f);
                source.FrameArrived += handler;
                _hooks[id] = (source, handler);
            }
            // Listed cameras left without a hook, meaning their source was null, are the ones
            // polled below.
            unsubscribed.AddRange(ids.Where(id => !_hooks.ContainsKey(id)));
        }
        foreach (var id in unsubscribed)
        {
            var frame = _companionFrame(id);
            if (frame == null) continue;
            lock (_gate)
            {
                // An unchanged sequence means the same frame was already submitted, for example
                // when two passes run before a new frame appears.
                if (_lastSequence.TryGetValue(id, out var seen) && seen == frame.Sequence) continue;
                _lastSequence[id] = frame.Sequence;
            }
            Submit(id, frame);
        }
    }

    private void Submit(Guid id, IVideoFrame frame)
    {
        // Buffers the CPU copy stamped with the host clock at submission time, and skips it when
        // there is no copy.
        try { if (frame.ReadCpuCopy() is { } gpu) _buffer.SubmitCameraFrame(id, gpu, PelvaLia.Media.Capture.HostClock.Now); }
        catch (Exception) { /* a frame that could not be read is simply not buffered */ }
    }

    public void Dispose()
    {
        // Unsubscribes before stopping so a later arm cannot restart the thread after disposal.
        _buffer.ArmedChanged -= OnArmed;
        Stop();
        _wake.Dispose();
    }
}
