using PelvaLia.Core.Models;
using PelvaLia.Core.Overlays;

namespace PelvaLia.Core.State;

/// <summary>What the Creators and Ministry pack actions drive: the on-screen message, the
/// Clock &amp; Timer overlays a card chose, and the overlays the ministry cards show or hide.</summary>
public partial class Studio
{
    /// <summary>Shows a short message on the studio screen; a blank message shows nothing.</summary>
    private void ShowMessage(string? text, double seconds, Action shown)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        ShowTransientMessage(text.Trim(), seconds);
        shown();
    }

    /// <summary>The overlay a card's param names by id, or null when it is gone.</summary>
    private Overlay? PackOverlay(string? id) => Guid.TryParse(id, out var g) ? OverlayById(g) : null;

    /// <summary>The Clock &amp; Timer overlay a card's param names, or null when it is gone.</summary>
    private Overlay? ClockOverlay(string? id) => PackOverlay(id) is { Type: OverlayType.Countdown } o ? o : null;

    /// <summary>Shows a Clock &amp; Timer overlay with its timer started.</summary>
    private ClockCountdown Countdown => new(this);

    /// <summary>The timer of the Clock &amp; Timer overlay a card's param names, or null when it is gone.</summary>
    private ClockTimerControl? StudioTimer(string? id) =>
        ClockOverlay(id) is { } clock ? new ClockTimerControl(OverlayEngine.ClockFor(clock.Id).Run, () => OverlayEnv.Now()) : null;

    /// <summary>Starts and stops one Clock &amp; Timer overlay's run.</summary>
    private sealed class ClockTimerControl(ClockTimerRun run, Func<double> now)
    {
        public bool Running => run.IsRunning;
        public void Start() => run.Start(now());
        public void Stop() => run.Stop(now());
        public void Reset() => run.Reset();
    }

    /// <summary>Starts a Clock &amp; Timer overlay's timer from the start, with its own settings, and shows it.</summary>
    private sealed class ClockCountdown(Studio studio)
    {
        public void Start(Overlay clock)
        {
            var run = studio.OverlayEngine.ClockFor(clock.Id).Run;
            run.Reset();
            run.Start(studio.OverlayEnv.Now());
            studio.SetOverlayVisible(clock, true);
        }
    }

    /// <summary>The Creator Effects module's settings, aimed at one camera.</summary>
    private ViewModels.Creators.CreatorEffectsViewModel LiveCreatorEffects(Guid id) => new(this) { SourceId = id };
}
