namespace PelvaLia.Core.Streaming;
/// <summary>
/// Lowers the video bitrate when the connection can't carry what we're sending,
/// and raises it back when it can again.
/// </summary>
public sealed class AdaptiveBitrateStrategy
{
    readonly int _ceiling;
    readonly int _audioBitrate;
    readonly int _reportsRequired;
    readonly double _floorFraction;
    readonly double _climbFraction;
    readonly Action<int> _apply;
    readonly Action<AdaptiveBitrateEvent>? _onEvent;
    /// <summary>
    /// Status reports seen since the last raise, congestion report or reset; recovery needs a run
    /// of them.
    /// </summary>
    int _clean;
    public AdaptiveBitrateStrategy(
        int ceiling, int audioBitrate, Action<int> applyVideoBitrate,
        Action<AdaptiveBitrateEvent>? onEvent = null,
        double floorFraction = 0.25,
        double climbFraction = 0.1,
        int reportsRequired = 15)
    {
        _ceiling = ceiling;
        _audioBitrate = audioBitrate;
        _apply = applyVideoBitrate;
        _onEvent = onEvent;
        _floorFraction = floorFraction;
        _climbFraction = climbFraction;
        _reportsRequired = reportsRequired;
        // Every stream starts at the ceiling and only a congestion report moves it down.
        CurrentVideoBitrate = ceiling;
    }
    /// <summary>The video bitrate currently in effect.</summary>
    public int CurrentVideoBitrate { get; private set; }
    /// <summary>Feed a network event; this does whatever the event calls for.</summary>
    public void Handle(NetworkEvent e)
    {
        var current = CurrentVideoBitrate;
        switch (e)
        {
            case NetworkEvent.Status:
                _clean++;
                var raised = AdaptiveBitratePlan.RecoveredTarget(
                    _clean, _reportsRequired, current, _ceiling, _climbFraction);
                // Not enough clean reports yet, so keep the count and change nothing.
                if (raised is not { } higher) return;
                // Each further raise must earn a fresh run of clean reports rather than reusing
                // the one just spent.
                _clean = 0;
                Set(higher, new AdaptiveBitrateEvent(
                    AdaptiveEventKind.Recovery, current, higher, 0));
                break;
            case NetworkEvent.InsufficientBandwidth insufficient:
                // A clean stretch in the middle of squeezed reports does not
                // get to undo a step, or the two rules take turns forever.
                _clean = 0;
                var target = AdaptiveBitratePlan.CongestedTarget(
                    insufficient.Report.CurrentBytesOutPerSecond,
                    _audioBitrate, current, _ceiling, _floorFraction);
                // Equal targets skip both the apply callback and the event, so repeated reports at
                // the floor stay silent.
                if (target == current) return;
                Set(target, new AdaptiveBitrateEvent(
                    AdaptiveEventKind.Congestion, current, target,
                    insufficient.Report.CurrentBytesOutPerSecond));
                break;
            case NetworkEvent.Reset:
                _clean = 0;
                // Already at the ceiling, so nothing is applied or reported, but the counter was
                // still cleared.
                if (current == _ceiling) return;
                Set(_ceiling, new AdaptiveBitrateEvent(
                    AdaptiveEventKind.Reset, current, _ceiling, 0));
                break;
        }
    }
    /// <summary>
    /// The property is updated before the callbacks run, so either callback reading
    /// CurrentVideoBitrate sees the new value.
    /// </summary>
    void Set(int bitrate, AdaptiveBitrateEvent ev)
    {
        CurrentVideoBitrate = bitrate;
        _apply(bitrate);
        _onEvent?.Invoke(ev);
    }
}
/// <summary>
/// How long to wait before the next reconnect attempt.
///
/// <para>Pure schedule: the attempt is the retry number, the elapsed time
/// how much of the window has been spent, so the wait never runs past the
/// window edge.</para>
/// </summary>
public static class RtmpReconnectSchedule
{
    /// <summary>The default reconnect window, in seconds.</summary>
    public const double DefaultWindowSeconds = 300;
    /// <summary>Wait this long before retry <paramref name="attempt"/>, or
    /// <c>null</c> when the window is already spent.</summary>
    public static double? Wait(int attempt, double elapsed, double window)
    {
        // A non-positive window or one already spent yields null, which means stop retrying.
        if (window <= 0 || elapsed >= window) return null;
        // Delays scale with the window, so a 60 s window runs five times faster than the 300 s
        // default.
        var scale = window / DefaultWindowSeconds;
        // With a 300 s window the waits run 1, 2, 4, 8 s and then cap at 15 s (window / 20). The
        // last wait is trimmed to what remains of the window. Attempts are clamped at 30 to keep
        // the power bounded.
        return Math.Min(
            Math.Min(window / 20, scale * Math.Pow(2, Math.Min(attempt, 30))),
            window - elapsed);
    }
}
