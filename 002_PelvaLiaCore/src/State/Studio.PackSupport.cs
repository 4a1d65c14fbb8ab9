using PelvaLia.Core.Models;
using PelvaLia.Core.Overlays;

namespace PelvaLia.Core.State;

/// <summary>What the Creators and Ministry pack actions drive: the on-screen message, the
/// Clock &amp; Timer overlay's countdown and timer, the speaker lower third and the ministry text slots.</summary>
public partial class Studio
{
    /// <summary>Shows a short message on the studio screen; a blank message shows nothing.</summary>
    private void ShowMessage(string? text, double seconds, Action shown)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        ShowTransientMessage(text.Trim(), seconds);
        shown();
    }

    /// <summary>The active scene's first Clock &amp; Timer overlay, or null when it has none.</summary>
    private Overlay? SceneClockOverlay() =>
        ActiveScene?.Overlays.Select(p => OverlayById(p.OverlayId))
            .FirstOrDefault(o => o?.Type == OverlayType.Countdown);

    /// <summary>The active scene's Clock &amp; Timer as a countdown.</summary>
    private ClockCountdown Countdown => new(this);

    /// <summary>The running timer of the active scene's Clock &amp; Timer overlay, or null when
    /// the scene has none.</summary>
    private ClockTimerControl? StudioTimer =>
        SceneClockOverlay() is { } clock ? new ClockTimerControl(OverlayEngine.ClockFor(clock.Id).Run, () => OverlayEnv.Now()) : null;

    /// <summary>Starts and stops one Clock &amp; Timer overlay's run.</summary>
    private sealed class ClockTimerControl(ClockTimerRun run, Func<double> now)
    {
        public bool Running => run.IsRunning;
        public void Start() => run.Start(now());
        public void Stop() => run.Stop(now());
        public void Reset() => run.Reset();
    }

    /// <summary>Counts the active scene's Clock &amp; Timer overlay down from a number of
    /// seconds, shown on the scene.</summary>
    private sealed class ClockCountdown(Studio studio)
    {
        public void Start(double seconds)
        {
            if (studio.SceneClockOverlay() is not { } clock) return;
            var settings = clock.CountdownSettings ??= new CountdownSettings();
            settings.Mode = "duration";
            settings.DurationSeconds = seconds;
            var run = studio.OverlayEngine.ClockFor(clock.Id).Run;
            run.Reset();
            run.Start(studio.OverlayEnv.Now());
            studio.SetOverlayVisible(clock, true);
        }
    }

    /// <summary>The Creator Effects module's settings, aimed at one camera.</summary>
    private ViewModels.Creators.CreatorEffectsViewModel LiveCreatorEffects(Guid id) => new(this) { SourceId = id };

    /// <summary>Puts the speaker's name up as the quick lower third.</summary>
    private void QuickShowSpeaker(string? name, Action shown)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        ShowQuickLowerThird(name.Trim(), null, default, default);
        shown();
    }

    /// <summary>Writes a ministry text slot: the value is kept for the overlay environment and
    /// written into the overlay named after the slot's template, which is then shown.
    /// <paramref name="lines"/> splits "|"-separated items onto lines.</summary>
    private void FillMinistrySlot(string? arg, Action<string> done, string what, string templateName,
        Action<string> apply, bool lines = false)
    {
        var text = (arg ?? "").Trim();
        if (text.Length == 0) { done($"Type the {what} first"); return; }
        if (lines)
            text = string.Join("\n", text.Split(['|', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        apply(text);
        var overlay = Overlays.FirstOrDefault(o => string.Equals(o.Name, templateName, StringComparison.OrdinalIgnoreCase));
        if (overlay is null) { done($"Add a \"{templateName}\" overlay to show the {what}"); return; }
        overlay.PrimaryText = text;
        SetOverlayVisible(overlay, true);
        TriggerAutosave();
    }
}
