using System;
using System.Collections.Generic;
using PelvaLia.Core.Models;

namespace PelvaLia.Core.Overlays;

/// <summary>
/// Pure building and scheduling of guest lower thirds — one on air without an overlay file,
/// built from a Guest Cast entry or typed straight into the panel, hidden on a schedule or
/// by hand. The library composes the look; the app only ticks, sets the wall and draws.
/// </summary>
public static class GuestLowerThird
{
    /// <summary>A social handle: the value as typed (a URL, an @name, an email, a host-only
    /// address) and the platform to label it when no platform name fits.</summary>
    public sealed record Handle(string Platform, string Value);

    /// <summary>
    /// The handles for a cast entry's third line: @mentions and values containing a dot
    /// shown as-is, any other value prefixed with its named platform ("TikTok: @rowan").
    /// Empty values drop; the platform alone stands when that's all there is. Null when
    /// nothing worth showing.
    /// </summary>
    public static string? SocialLine(IEnumerable<Handle> handles)
    {
        var parts = new List<string>();
        // ("TikTok", "@rowan") → "@rowan"; ("TikTok", "rowan") → "TikTok: rowan"; ("", "rowan") →
        // "rowan".
        foreach (var (Platform, Value) in handles)
        {
            // Values are trimmed first, so whitespace-only counts as empty.
            var value = Value.Trim();
            var platform = Platform.Trim();
            if (value.Length == 0)
            {
                // When both the value and the platform are blank, the handle is skipped entirely.
                if (platform.Length > 0) parts.Add(platform);
            }
            else if (value.StartsWith('@') || value.Contains('.') || platform.Length == 0)
                parts.Add(value);
            else
                parts.Add(platform + ": " + value);
        }
        // Never returns an empty string: no usable handles gives null.
        return parts.Count == 0 ? null : string.Join("  ·  ", parts);
    }

    /// <summary>
    /// What look a lower third should open with, given what's filled in: a logo with a title
    /// and a social line is a card, a logo with only a social line is a badge, any other logo
    /// is a bar, a title without a logo is a left accent, and anything else is minimal.
    /// </summary>
    public static LowerThirdStyle SuggestedStyle(bool hasLogo, bool hasTitle, bool hasSocial) =>
        (hasLogo, hasTitle, hasSocial) switch
        {
            (true, true, true) => LowerThirdStyle.LogoCard,
            (true, true, false) => LowerThirdStyle.LogoBar,
            (true, false, true) => LowerThirdStyle.LogoBadge,
            (true, false, false) => LowerThirdStyle.LogoBar,
            (false, true, _) => LowerThirdStyle.LeftAccent,
            (false, false, _) => LowerThirdStyle.Minimal,
        };

    /// <summary>
    /// How a guest lower third is scheduled: up until hidden by hand, shown once for a
    /// short or long dwell, or repeating frequently or occasionally.
    /// </summary>
    public enum Schedule { Indefinitely, OnceShort, OnceLong, RepeatingFrequent, RepeatingOccasional }

    /// <summary>The user's dwell and pause lengths for the scheduled modes; Indefinitely
    /// ignores them. Defaults: short 10s, long 20s, repeating 20s up / 120s away,
    /// occasional 15s up / 300s away.</summary>
    public sealed record Timings(double ShortSeconds = 10, double LongSeconds = 20, double RepeatSeconds = 20,
        double RepeatPauseSeconds = 120, double OccasionalSeconds = 15, double OccasionalPauseSeconds = 300);

    /// <summary>
    /// One scheduled appearance's plan: how long to stay up (null = until hidden
    /// by hand), how long to pause before the next one, and whether to schedule
    /// another at all. <paramref name="t"/> supplies the user's lengths.
    /// </summary>
    public static (double? Seconds, double PauseSeconds, bool Repeats) Plan(Schedule s, Timings t) => s switch
    {
        Schedule.OnceShort => (t.ShortSeconds, 0, false),
        Schedule.OnceLong => (t.LongSeconds, 0, false),
        Schedule.RepeatingFrequent => (t.RepeatSeconds, t.RepeatPauseSeconds, true),
        Schedule.RepeatingOccasional => (t.OccasionalSeconds, t.OccasionalPauseSeconds, true),
        _ => (null, 0, false),
    };

    /// <summary>The default on-air name for the nth guest with none given: "Guest 1".</summary>
    public static string NameFor(int displayNumber)
    {
        // No range check, so 0 gives "Guest 0".
        return $"Guest {displayNumber}";
    }
}

/// <summary>
/// A guest lower third's scheduled appearances: show, dwell, hide, pause, repeat.
/// Pure logic on a caller-supplied clock — the app ticks it each frame and acts on
/// the returned change of state; <see cref="WantsVisible"/> is what should read
/// on air while a run is active (false between appearances).
/// </summary>
public sealed class GuestScheduleRunner
{
    /// <summary>
    /// Null means nothing is scheduled, and Tick then does nothing.
    /// </summary>
    private double? _nextChange;
    private bool _visible;
    private GuestLowerThird.Schedule _schedule;
    private GuestLowerThird.Timings _timings = new();

    /// <summary>True when the lower third should be on air: shown by hand, or inside a run's show phase.</summary>
    public bool WantsVisible => _visible;

    public bool IsRunning { get; private set; }

    /// <param name="schedule">The run's mode.</param>
    /// <param name="timings">The user's dwell and pause lengths for the run.</param>
    /// <param name="now">Monotonic seconds.</param>
    public void Show(double now, GuestLowerThird.Schedule schedule, GuestLowerThird.Timings timings)
    {
        // Showing again mid-run replaces the schedule and restarts its timing from now.
        _schedule = schedule;
        _timings = timings;
        _visible = true;
        IsRunning = true;
        // Indefinitely has no dwell, so the run stays up with IsRunning true until Cancel.
        _nextChange = GuestLowerThird.Plan(schedule, timings).Seconds is { } s ? now + s : null;
    }

    /// <summary>Ends any run; optionally also drops the visible state (a manual hide).</summary>
    public void Cancel(bool visible = false)
    {
        // Cancel(true) leaves it on air but unscheduled: WantsVisible is true, IsRunning is false.
        _nextChange = null;
        IsRunning = false;
        _visible = visible;
    }

    /// <returns>The new visibility when a scheduled change of state is due (including the
    /// run ending on a hide), otherwise null.</returns>
    public bool? Tick(double now)
    {
        // A late tick acts once and schedules from now, not from the missed due time, so lateness
        // pushes later changes back.
        if (!IsRunning || _nextChange == null || now < _nextChange.Value) return null;
        var (seconds, pause, repeats) = GuestLowerThird.Plan(_schedule, _timings);
        if (_visible)
        {
            _visible = false;
            // Repeating schedules pause, while one-shot schedules end the run. OnceShort with
            // defaults shows at 0 s and Tick returns false at 10 s.
            if (repeats) _nextChange = now + pause;
            else { _nextChange = null; IsRunning = false; }
            return false;
        }
        _visible = true;
        // Reached only after a repeating pause, and repeating plans always have a dwell. With
        // defaults, frequent is up 0–20 s, away 20–140 s, and up again 140–160 s.
        _nextChange = now + seconds!.Value;
        return true;
    }
}
