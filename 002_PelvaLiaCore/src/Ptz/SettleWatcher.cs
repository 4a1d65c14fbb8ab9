namespace PelvaLia.Core.Ptz;

/// <summary>
/// After a camera move, decide when the image is actually still and report how long the motion
/// took. Each sample measures the translation between consecutive raw frames of the tile; the
/// settle armer decides when those samples have stayed still long enough, or when the watch has
/// timed out. One watch per tile for settle and one for arrival; a newer watch replaces an older one.
/// </summary>
public sealed class SettleWatcher
{
    private readonly IPtzClock _clock;
    private readonly IPtzFrameProvider _frames;
    private readonly IFrameRegistration _registration;
    private readonly Func<CinematicSettleSettings> _settings;
    private readonly object _gate = new();
    private readonly Dictionary<Guid, CancellationTokenSource> _watches = new(), _arrivals = new();

    public SettleWatcher(IPtzClock clock, IPtzFrameProvider frames, IFrameRegistration registration,
        Func<CinematicSettleSettings> settings)
    {
        (_clock, _frames, _registration, _settings) = (clock, frames, registration, settings);
    }

    /// <summary>
    /// Cancels only the settle watch; an arrival watch on the same tile keeps running.
    /// </summary>
    public void Stop(Guid sourceId)
    {
        lock (_gate)
            if (_watches.Remove(sourceId, out var cts)) cts.Cancel(); // a new move preempts an old watch
    }

    public void StopArrival(Guid sourceId)
    {
        lock (_gate)
            if (_arrivals.Remove(sourceId, out var cts)) cts.Cancel();
    }

    public void StopAll()
    {
        lock (_gate)
        {
            foreach (var cts in _watches.Values) cts.Cancel();
            foreach (var cts in _arrivals.Values) cts.Cancel();
            _watches.Clear();
            _arrivals.Clear();
        }
    }

    /// <summary>
    /// The settle measurement. <paramref name="sourceId"/> keys the watch to the tile so moves on
    /// different tiles measure in parallel. <paramref name="requireMotionFirst"/> ignores stillness
    /// until a change has been observed. Returns <c>(seconds, settled)</c>: the seconds until the
    /// image went still (without the confirmation window), or the elapsed seconds with
    /// <c>settled = false</c> when the timeout ran out. Null when cancelled by a newer move.
    /// </summary>
    public Task<(double Seconds, bool Settled)?> WatchForSettleAsync(Guid sourceId, bool requireMotionFirst, double extraTimeoutSeconds = 0)
    {
        // A new measurement for the same tile supersedes an old one that is still watching — a fresh
        // move began, so the previous motion is not what the caller now wants the length of.
        var cts = new CancellationTokenSource();
        lock (_gate)
        {
            if (_watches.Remove(sourceId, out var previous)) previous.Cancel();
            _watches[sourceId] = cts;
        }
        return Run(sourceId, cts, _watches, requireMotionFirst, expectedSeconds: null, extraTimeoutSeconds,
            reportElapsed: true);
    }

    /// <summary>
    /// Resolve when this tile ARRIVES at its target — the image stops changing, the same detector
    /// as the settle watch, different question. <paramref name="expectedSeconds"/> (when given) is
    /// the model's estimate of the manoeuvre; until motion has been seen, stillness is only accepted
    /// once that much time has passed.
    /// </summary>
    public async Task WhenArrivedAsync(Guid sourceId, double? expectedSeconds = null)
    {
        var cts = new CancellationTokenSource();
        lock (_gate)
        {
            if (_arrivals.Remove(sourceId, out var previous)) previous.Cancel();
            _arrivals[sourceId] = cts;
        }

        // The result is discarded. This task completes normally on arrival, on timeout, and when a
        // newer watch cancels this one.
        await Run(sourceId, cts, _arrivals, requireMotionFirst: true, expectedSeconds, extraTimeout: 0,
            reportElapsed: false).ConfigureAwait(false);
    }

    // One detector, two question forms. Settle wants motion-then-stillness plus (seconds, settled);
    // arrival wants stillness plus a clock hold. Both are: sample displacement, require confirmation.
    private async Task<(double Seconds, bool Settled)?> Run(Guid sourceId, CancellationTokenSource cts,
        Dictionary<Guid, CancellationTokenSource> registry, bool requireMotionFirst, double? expectedSeconds,
        double extraTimeout, bool reportElapsed)
    {
        // Settings are read once per watch, so changes take effect on the next watch.
        var settings = _settings();
        var armedAt = _clock.Now;
        var decision = new ZoneSettleArmer(armedAt, settings.Threshold, TimeSpan.FromSeconds(settings.ConfirmationSeconds),
            TimeSpan.FromSeconds(settings.TimeoutSeconds + extraTimeout));
        // With no frame at arm time, the first tick has nothing to compare against and yields no
        // displacement.
        var previous = _frames.RawFrame(sourceId); var sawMotion = !requireMotionFirst;
        // The 20 ms floor keeps a zero or negative interval setting from spinning the loop.
        var interval = TimeSpan.FromSeconds(Math.Max(0.02, settings.SampleIntervalSeconds));
        try
        {
            while (!cts.IsCancellationRequested)
            {
                await _clock.DelayAsync(interval, cts.Token).ConfigureAwait(false);
                var current = _frames.RawFrame(sourceId); double? displacement = null;
                if (current is { } currentFrame && previous is { } previousFrame)
                    displacement = await _registration.TranslationMagnitudeAsync(previousFrame, currentFrame,
                        cts.Token).ConfigureAwait(false);
                // A tick without a frame keeps the last real one, so the next comparison spans the
                // gap.
                if (current is not null) previous = current;
                if (displacement is { } value && value > settings.Threshold) sawMotion = true;
                // Once the expected manoeuvre time has passed, stillness is accepted even though
                // no motion was seen.
                bool timing = expectedSeconds is { } expected && (_clock.Now - armedAt).TotalSeconds >= expected;
                // Until motion is seen (or the expected time passes), every sample is fed as
                // MaxValue so the armer cannot cut. A missing displacement also counts as not
                // still, which leaves only the timeout.
                var observed = sawMotion || timing ? displacement ?? double.MaxValue : double.MaxValue;
                switch (decision.RecordSample(observed, _clock.Now))
                {
                    case SettleOutcome.Cut:
                        // Drops the registry entry only if it still belongs to this watch.
                        Release(sourceId, cts, registry);
                        return reportElapsed
                            ? (Math.Max(0, (_clock.Now - armedAt).TotalSeconds - settings.ConfirmationSeconds), true)
                            : (0, true);
                    case SettleOutcome.TimedOut:
                        Release(sourceId, cts, registry);
                        return reportElapsed ? ((_clock.Now - armedAt).TotalSeconds, false) : (0, false);
                }
            }
        }
        catch (OperationCanceledException) { }
        // Reached only after cancellation by Stop, StopAll or a newer watch on the same tile.
        return null;
    }

    private void Release(Guid sourceId, CancellationTokenSource cts, Dictionary<Guid, CancellationTokenSource> registry)
    {
        // A newer watch may already have replaced this entry. It must stay registered so Stop can
        // still cancel it.
        lock (_gate)
            if (registry.TryGetValue(sourceId, out var current) && ReferenceEquals(current, cts)) registry.Remove(sourceId);
    }
}
