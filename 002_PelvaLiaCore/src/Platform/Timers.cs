namespace PelvaLia.Core.Platform;

/// <summary>A restartable timer that calls one callback on each tick.</summary>
public interface IAppTimer : IDisposable
{
    bool IsRunning { get; }
    /// <summary>Fires once after <paramref name="dueTime"/>, then every <paramref name="period"/> when one is given. Starting again restarts it.</summary>
    void Start(TimeSpan dueTime, TimeSpan? period = null);
    void Stop();
}

/// <summary>Creates timers, so timed logic can be driven by a test factory.</summary>
public interface ITimerFactory
{
    IAppTimer Create(Action callback);
}

/// <summary>Timers on the thread pool (<see cref="System.Threading.Timer"/>).</summary>
public sealed class SystemTimerFactory : ITimerFactory
{
    public static SystemTimerFactory Instance { get; } = new();

    public IAppTimer Create(Action callback) => new SystemAppTimer(callback);

    private sealed class SystemAppTimer : IAppTimer
    {
        private readonly Action _callback;
        private readonly object _gate = new();
        private Timer? _timer;
        private bool _periodic;
        private bool _disposed;

        public SystemAppTimer(Action callback) => _callback = callback;

        public bool IsRunning { get { lock (_gate) return _timer != null; } }

        public void Start(TimeSpan dueTime, TimeSpan? period = null)
        {
            lock (_gate)
            {
                if (_disposed) return;
                _timer?.Dispose();
                _periodic = period is { } p && p > TimeSpan.Zero;
                var due = dueTime < TimeSpan.Zero ? TimeSpan.Zero : dueTime;
                Timer? created = null;
                created = new Timer(_ => Tick(created!), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                _timer = created;
                created.Change(due, _periodic ? period!.Value : Timeout.InfiniteTimeSpan);
            }
        }

        private void Tick(Timer source)
        {
            lock (_gate)
            {
                // A tick from a timer that was stopped or replaced is dropped.
                if (!ReferenceEquals(source, _timer)) return;
                if (!_periodic) { _timer.Dispose(); _timer = null; }
            }
            _callback();
        }

        public void Stop()
        {
            lock (_gate)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        public void Dispose()
        {
            lock (_gate) _disposed = true;
            Stop();
        }
    }
}
