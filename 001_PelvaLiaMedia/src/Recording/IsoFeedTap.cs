using PelvaLia.Core.Cameras;
using PelvaLia.Core.Recording;
using PelvaLia.Media.Capture;
using PelvaLia.Media.Encode;

namespace PelvaLia.Media.Recording;

/// <summary>Feeds continuous ISO companions — the raw high-bitrate encodes written
/// alongside the stream recording while a session is live (<see
/// cref="RecordingService.SubmitIsoFrame"/>). For each associated camera its frames
/// come from whichever path the host already runs: a dedicated capture surface when
/// the camera is on the preview (<see cref="IVideoSource.FrameArrived"/>), otherwise
/// a shared frame pool sampled on a poll thread, so an uncaptured camera costs
/// nothing while idle. Each frame is snapshotted to the CPU here so the recording
/// owns no GPU resource, whatever the source's lifetime. A frame that fails is
/// skipped, never fatal to the rest.</summary>
public sealed class IsoFeedTap : IDisposable
{
    private readonly RecordingService _recording;
    private readonly Func<Guid, IVideoSource?> _source;
    private readonly Func<Guid, IVideoFrame?> _companionFrame;
    private readonly Func<double> _pollSeconds;
    private readonly object _gate = new();
    private readonly List<(IVideoSource Source, Action<IVideoFrame> Handler)> _hooks = new();
    private readonly Dictionary<string, long> _lastSequence = new();
    private readonly ManualResetEventSlim _wake = new(false);
    private Thread? _poll;
    private volatile bool _stop;

    public IsoFeedTap(RecordingService recording, Func<Guid, IVideoSource?> source,
                      Func<Guid, IVideoFrame?> companionFrame, Func<double> pollSeconds)
    {
        _recording = recording;
        _source = source;
        _companionFrame = companionFrame;
        _pollSeconds = pollSeconds;
        recording.StateChanged += OnState;
    }

    private void OnState(RecordingState state)
    {
        if (state == RecordingState.Recording) Attach();
        else if (state == RecordingState.Idle || state == RecordingState.Uploading) Detach();
    }

    private void Attach()
    {
        List<(string Key, Guid Camera)> companions;
        var keys = _recording.IsoStates.Keys.ToList();
        if (keys.Count == 0) return;
        lock (_gate)
        {
            // A second Recording notification while hooks or the poll thread exist attaches
            // nothing, so no camera is hooked twice and only one poll thread runs.
            if (_hooks.Count > 0 || _poll is not null) return;
            companions = new List<(string, Guid)>();
            foreach (var key in keys)
            {
                // Keys that are not camera GUIDs get no feed.
                if (!Guid.TryParse(key, out var id)) continue;
                var source = _source(id);
                if (source is not null)
                {
                    // Hooked: a dedicated surface this host already runs. The source's
                    // lifetime bounds the hook — Detach / Dispose remove it.
                    string captured = key;
                    Action<IVideoFrame> handler = f => Submit(captured, f);
                    source.FrameArrived += handler;
                    _hooks.Add((source, handler));
                }
                else companions.Add((key, id));
            }
            if (companions.Count > 0)
            {
                // Detach leaves the stop flag set, so it is cleared before the new poll thread
                // starts.
                _stop = false;
                _poll = new Thread(() => Poll(companions)) { IsBackground = true, Name = "ISO companion poll" };
                _poll.Start();
            }
        }
    }

    private void Detach()
    {
        Thread? poll;
        lock (_gate)
        {
            foreach (var (source, handler) in _hooks) source.FrameArrived -= handler;
            _hooks.Clear();
            // Sequences are cleared so the next session's first frame is not dropped as a repeat
            // of this one.
            _lastSequence.Clear();
            poll = _poll;
            _poll = null;
            _stop = true;
        }
        // The wake is signalled outside the lock because the poll loop takes the same lock. It
        // cuts the wait short so Join returns without a full poll interval.
        _wake.Set();
        poll?.Join();
        // The wake is reset after the thread has exited, so the next poll thread waits its full
        // interval again.
        _wake.Reset();
    }

    private void Submit(string key, IVideoFrame frame)
    {
        try
        {
            var cpu = frame.ReadCpuCopy();
            if (cpu is not { } f) return;   // no pixels this frame (surface released)
            _recording.SubmitIsoFrame(key, new CpuFrameHandle(f), HostClock.Now);
        }
        catch (Exception) { /* one bad frame never reaches the loop */ }
    }

    private void Poll(List<(string Key, Guid Camera)> companions)
    {
        while (!_stop)
        {
            foreach (var (key, camera) in companions)
            {
                var frame = _companionFrame(camera);
                if (frame is null) continue;
                lock (_gate)
                {
                    // A pooled frame whose sequence matches the last one submitted is skipped, so
                    // a slow source is not recorded twice.
                    if (_lastSequence.TryGetValue(key, out var last) && last == frame.Sequence) continue;
                    _lastSequence[key] = frame.Sequence;
                }
                Submit(key, frame);
            }
            // A 5 ms floor means a poll interval of 0 or below waits 0.005 s instead of spinning.
            _wake.Wait(TimeSpan.FromSeconds(Math.Max(0.005, _pollSeconds())));
        }
    }

    public void Dispose()
    {
        // Unsubscribing first stops a late Recording notification from re-attaching after
        // disposal.
        _recording.StateChanged -= OnState;
        Detach();
        _wake.Dispose();
    }
}
