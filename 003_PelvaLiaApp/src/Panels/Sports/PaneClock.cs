using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace PelvaLia.App.Panels.Sports;

/// <summary>A panel-lifetime interval clock: ticks only while the panel is in
/// the tree, so nothing refreshes behind a closed pane. The interval is
/// re-read whenever the panel (re)loads.</summary>
internal sealed class PaneClock
{
    private readonly DispatcherQueueTimer _timer;
    private readonly Func<double> _seconds;

    public PaneClock(FrameworkElement owner, Func<double> seconds, Action tick)
    {
        _seconds = seconds;
        // The timer runs on the owner's dispatcher queue, so tick runs on that UI thread.
        _timer = owner.DispatcherQueue.CreateTimer();
        _timer.IsRepeating = true;
        _timer.Tick += (_, _) => tick();
        owner.Loaded += (_, _) => Start();
        owner.Unloaded += (_, _) => _timer.Stop();
    }

    /// <summary>
    /// For example, a value of 0 or below becomes 0.1 s, at most ten ticks a second, while 2.5
    /// stays 2.5.
    /// </summary>
    private void Start()
    {
        // The floor keeps a zero or tiny interval from ticking flat out.
        _timer.Interval = TimeSpan.FromSeconds(Math.Max(0.1, _seconds()));
        _timer.Start();
    }
}
