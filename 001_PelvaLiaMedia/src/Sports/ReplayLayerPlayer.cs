using PelvaLia.Core.Models;
using PelvaLia.Core.Overlays;
using PelvaLia.Core.Sports;
using PelvaLia.Media.Graphics;

namespace PelvaLia.Media.Sports;

/// <summary>
/// Places a replay clip on top of the show and exposes its transport. A second `Play` while one
/// is on air (an easy thing to do on a keyboard) replaces it: the previous clip is stopped
/// whenever a new one starts.
/// </summary>
public sealed class ReplayLayerPlayer : IReplayPlayer, IDisposable
{
    private readonly MfVideoOverlayHost _host;
    private readonly object _gate = new();
    private Guid? _active;
    private VideoPlayerSpec? _spec;
    private double _rate = 1;
    private CancellationTokenSource? _end;

    /// <summary>
    /// Creates a player backed by a host that already decodes replay graphics.
    /// </summary>
    public ReplayLayerPlayer(MfVideoOverlayHost host) => _host = host;

    /// <summary>
    /// The content currently projected by this player.
    /// </summary>
    public string? ContentKey
    {
        get { lock (_gate) return _active == null ? null : IVideoOverlayHost.Key(_active.Value); }
    }

    /// <summary>
    /// Starts a replay clip at a given playback position.
    /// </summary>
    public void Start(Guid id, string name, string path, double volume, double rate, double startAt, bool paused)
    {
        var spec = new VideoPlayerSpec(id, path, VideoLoopMode.Once, 0, PlayAudio: volume > 0, Volume: volume,
            LowCut: false, LowCutHz: 0, HighCut: false, HighCutHz: 0, Compressor: false, DeEsser: false, NoiseGate: false, NoiseGateDb: 0);
        Guid? previous;
        lock (_gate) {
            previous = _active;
            _active = id;
            _spec = spec;
            _rate = rate;
        }
        // The new clip starts before the old one stops, so the layer is not left empty between
        // them.
        _host.Restart(spec);
        // Rate 1 is the default, so it is only set when it differs.
        if (rate != 1) _host.SetRate(id, rate);
        if (startAt > 0) _host.Seek(id, startAt);
        // Pause is a toggle, applied once right after Restart.
        if (paused) _host.TogglePause(id);
        // Restarting the same id must not stop it.
        if (previous is { } old && old != id) _host.Stop(old);
    }

    /// <summary>
    /// Ends playback.
    /// </summary>
    public void End()
    {
        Guid? current;
        lock (_gate) {
            current = _active;
            _active = null;
            _spec = null;
            // Any running out-point watcher stops with playback.
            _end?.Cancel();
            _end = null;
        }
        // The host is called outside _gate.
        if (current is { } id) _host.Stop(id);
    }

    /// <summary>
    /// Sets the playback rate of the active clip.
    /// </summary>
    public void SetRate(Guid id, double rate)
    {
        lock (_gate) {
            // Transport calls for a clip that is no longer active are ignored.
            if (_active != id) return;
            _rate = rate;
        }
        _host.SetRate(id, rate);
    }

    /// <summary>
    /// Sets the volume of the active clip.
    /// </summary>
    public void SetVolume(Guid id, double volume)
    {
        VideoPlayerSpec updatedSpec;
        lock (_gate) {
            if (_active != id || _spec == null) return;
            // A volume of zero also turns the clip's audio off.
            _spec = _spec with { Volume = volume, PlayAudio = volume > 0 };
            updatedSpec = _spec;
        }
        _host.Update(updatedSpec);
    }

    /// <summary>
    /// Pauses playback once it reaches the given position; null clears any earlier end.
    /// </summary>
    public void SetPlaybackEnd(double? seconds, Guid id)
    {
        CancellationTokenSource? previous;
        // Only one out-point watcher is live; the old one is cancelled outside the lock.
        lock (_gate) { previous = _end; _end = null; }
        previous?.Cancel();
        if (seconds is not { } end) return;
        var cts = new CancellationTokenSource();
        lock (_gate) _end = cts;
        // The host plays to its own end; this cuts an IN/OUT clip short, pausing (not stopping)
        // so the operator can reverse from the out point.
        _ = Task.Run(async () => {
            try {
                while (!cts.IsCancellationRequested) {
                    VideoPlayerState? state = _host.State(id);
                    // The watcher gives up once the clip is gone, has failed or has finished.
                    if (state == null || state.Failed || state.Finished) return;
                    if (state.PositionSeconds >= end) {
                        // Pausing is a toggle, so it is only sent while playing; otherwise it
                        // would resume a clip already paused.
                        if (state.IsPlaying) _host.TogglePause(id);
                        return;
                    }
                    // Sleeps until the expected end: at position 3.2 and end 5, that is 1.8 s at
                    // normal speed and less at a faster rate. The
                    // loop checks again on waking, so a slower rate only adds more waits. The
                    // shortest wait is 5 ms.
                    double remaining = end - state.PositionSeconds;
                    if (Rate(id) is { } r && r > 1) remaining /= r;
                    await Task.Delay(TimeSpan.FromSeconds(Math.Max(0.005, remaining)), cts.Token);
                }
            } catch (OperationCanceledException) {
            }
        });
    }

    /// <summary>
    /// Toggles between playing and paused.
    /// </summary>
    public void TogglePlayback(Guid id) => _host.TogglePause(id);
    /// <summary>
    /// Seeks the clip.
    /// </summary>
    public void SeekBy(Guid id, double seconds) => _host.Seek(id, seconds);
    /// <summary>
    /// Returns whether playing.
    /// </summary>
    public bool IsPlaying(Guid id) => _host.State(id) is { IsPlaying: true };
    /// <summary>
    /// Returns whether starting.
    /// </summary>
    public bool IsStarting(Guid id) => Active(id) && _host.State(id) is not ({ DurationSeconds: > 0 } or { Failed: true });
    /// <summary>
    /// Returns the clip's duration, or null while it is unknown.
    /// </summary>
    public double? Duration(Guid id) => _host.State(id) is { DurationSeconds: > 0 } state ? state.DurationSeconds : null;
    /// <summary>
    /// Returns the clip's playback position.
    /// </summary>
    public double CurrentTime(Guid id) => _host.State(id)?.PositionSeconds ?? 0;
    /// <summary>
    /// Returns this player's active rate for this media id.
    /// </summary>
    public double? Rate(Guid id) { lock (_gate) return _active == id ? _rate : null; }
    private bool Active(Guid id) { lock (_gate) return _active == id; }

    /// <summary>
    /// Cancels scheduled media completion and hands release to the host that owns playback.
    /// </summary>
    public void Dispose() => End();
}
