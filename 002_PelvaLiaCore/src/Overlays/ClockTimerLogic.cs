using PelvaLia.Core.Compositing;
using PelvaLia.Core.Models;

namespace PelvaLia.Core.Overlays;

/// <summary>The one run a Countdown element has for the current Program
/// stint. Keeping it (rather than re-reading the wall clock every
/// frame) is what makes "Pause"/"Resume" and a scheduled start hold
/// still while the output carries on.</summary>
public sealed class ClockTimerRun
{
    /// <summary>Seconds banked by earlier, stopped stretches.</summary>
    public double Banked { get; private set; }

    /// <summary>When the current stretch began, or <c>null</c> while
    /// stopped.</summary>
    public double? RunningSince { get; private set; }

    public bool IsRunning => RunningSince != null;

    /// <summary>Whether the run has ever been started since the last
    /// <see cref="Reset"/> — "not running" also covers "never
    /// started".</summary>
    public bool HasBeenStarted { get; private set; }

    /// <summary>Total seconds elapsed as of <paramref name="now"/>.</summary>
    public double Elapsed(double now) => Banked + (RunningSince is { } since ? Math.Max(0, now - since) : 0);

    /// <summary>Start the timer if it is not already running. Banked
    /// time is kept — see <see cref="Reset"/>.</summary>
    public void Start(double now)
    {
        // Starting while already running does nothing, so RunningSince keeps the start of the
        // current stretch and none of its time is lost.
        if (IsRunning) return;
        RunningSince = now;
        HasBeenStarted = true;
    }

    /// <summary>
    /// Stopping while stopped does nothing, which keeps the banked time from being counted twice.
    /// </summary>
    public void Stop(double now)
    {
        if (RunningSince == null) return;
        // Elapsed already includes Banked, so this replaces rather than adds. For example, Banked
        // 10 and running since 100, stopped at 105, gives Banked 15.
        Banked = Elapsed(now);
        RunningSince = null;
    }

    /// <summary>Start if stopped, stop if running.</summary>
    public void Toggle(double now)
    {
        if (IsRunning) Stop(now); else Start(now);
    }

    /// <summary>Back to 00:00.00 and stopped.</summary>
    public void Reset()
    {
        Banked = 0;
        RunningSince = null;
        HasBeenStarted = false;
    }

    /// <summary>Reset and start again — unlike <see cref="Reset"/> this
    /// also starts the clock.</summary>
    public void Restart(double now)
    {
        // The Reset comes first so RunningSince is null and the IsRunning guard in Start cannot
        // swallow the restart.
        Reset();
        Start(now);
    }
}

/// <summary>Everything the reader derives for one frame: what to show
/// and in what color.</summary>
public sealed record ClockTimerReading(
    string Digits,
    string? Footer,
    string? Message,
    ClockTimerColor Color,
    // Digit-size multiplier — 0.6 for an end-of-count message.
    double DigitSizeFactor = 1)
{
    /// <summary><c>zeroBehavior = hide</c> — draw nothing at all.</summary>
    public bool Hidden { get; init; }
}

/// <summary>The pure "what is the overlay showing right now?"
/// function — no clock of its own, no rendering, no persistence. The
/// current time is a parameter, so a test can pin any instant and get
/// an exact result.</summary>
/// <remarks>
/// Modes: clock (current time), timer (stopwatch), duration (count
/// down a fixed length), toDateTime, toTimeOfDay and
/// toScheduledBroadcast (count down to an instant).
/// </remarks>
public static class ClockTimerReader
{
    /// <summary>Whether <paramref name="mode"/> is a count-down
    /// mode.</summary>
    public static bool IsCountdown(string mode)
        => mode is "duration" or "toDateTime" or "toTimeOfDay" or "toScheduledBroadcast";

    /// <summary>Whether <paramref name="mode"/> measures its own run
    /// (<see cref="ClockTimerRun"/>) rather than the wall clock.</summary>
    public static bool IsRunMode(string mode) => mode is "timer" or "duration";

    /// <summary>Seconds until the event a countdown mode targets
    /// (positive = counting down, zero/negative = at or past). Clamped
    /// at zero for "toTimeOfDay"; not clamped for "duration",
    /// "toDateTime" and "toScheduledBroadcast". Null for other modes,
    /// or when no scheduled start is known.</summary>
    /// <remarks>
    /// <paramref name="scheduledStartUtc"/> is the already-resolved
    /// start instant for a "toScheduledBroadcast" countdown.
    /// </remarks>
    public static double? Remaining(CountdownSettings s, DateTime utcNow,
        double runElapsed, DateTime? scheduledStartUtc)
    {
        switch (s.Mode)
        {
            case "duration":
                // This is not clamped, so it goes negative once the run passes the length. For
                // example, 300 − 312.5 gives −12.5, which countUp shows as "+" 12.5.
                return s.DurationSeconds - runElapsed;
            case "toDateTime":
            {
                // DateTime subtraction ignores Kind, so both operands
                // are normalized to UTC first.
                return (Utc(s.TargetDate) - Utc(utcNow)).TotalSeconds;
            }
            case "toTimeOfDay":
            {
                // Local wall time: a UTC instant is converted to local
                // time first; a time already past today clamps at zero.
                var now = utcNow.Kind == DateTimeKind.Utc ? utcNow.ToLocalTime() : utcNow;
                // The target is built from today's date with seconds at zero. Out-of-range
                // settings are clamped, so hour 25 becomes 23 and minute −1 becomes 0.
                var target = new DateTime(now.Year, now.Month, now.Day,
                    Math.Clamp(s.TimeOfDayHour, 0, 23),
                    Math.Clamp(s.TimeOfDayMinute, 0, 59), 0,
                    DateTimeKind.Local);
                // The clamp means this mode never goes below zero, so countUp here always holds
                // the zero face rather than counting overtime.
                return Math.Max(0, (target - now).TotalSeconds);
            }
            case "toScheduledBroadcast":
            {
                // An unknown start yields null, which Read turns into the "No broadcast scheduled"
                // message.
                if (scheduledStartUtc is not { } start) return null;
                return (Utc(start) - Utc(utcNow)).TotalSeconds;
            }
            default:
                return null;
        }
    }

    /// <summary>Normalize a DateTime's Kind to UTC for arithmetic.</summary>
    private static DateTime Utc(DateTime d)
        => d.Kind == DateTimeKind.Utc ? d : d.ToUniversalTime();

    public static ClockTimerReading Read(CountdownSettings s, DateTime utcNow,
        double runElapsed, DateTime? scheduledStartUtc,
        System.Globalization.CultureInfo? culture,
        // The app passes its translation lookup; the identity default
        // returns the English key unchanged.
        Func<string, string>? localize = null)
    {
        localize ??= k => k;
        switch (s.Mode)
        {
            case "clock":
            {
                // Clock always shows wall time in the chosen zone.
                var local = ClockTimerFormat.LocalTime(utcNow, s.ClockTimeZoneID);
                return new ClockTimerReading(
                    ClockTimerFormat.ClockText(local, s, culture),
                    ClockTimerFormat.DateText(local, s.ClockDateStyle, culture),
                    null, ClockTimerColor.Normal);
            }

            case "timer":
            {
                // A stop-after value of zero or less means no cap. The cap affects only what is
                // shown, not the run. For example, stop after 60 with 75 elapsed shows 60.
                var shown = s.TimerStopAfterSeconds > 0
                    ? Math.Min(runElapsed, s.TimerStopAfterSeconds)
                    : runElapsed;
                // The warning is tested against the capped value, and a warn setting of zero or
                // less never turns the timer urgent.
                var overWarn = s.TimerWarnAfterSeconds > 0 && shown >= s.TimerWarnAfterSeconds;
                return new ClockTimerReading(
                    ClockTimerFormat.Duration(shown, s.Units, s.TimerShowsTenths, false),
                    null, null, overWarn ? ClockTimerColor.Urgent : ClockTimerColor.Normal);
            }

            default: // duration | toDateTime | toTimeOfDay | toScheduledBroadcast
            {
                var remaining = Remaining(s, utcNow, runElapsed, scheduledStartUtc);
                if (remaining == null)
                    return new ClockTimerReading("", null, localize("No broadcast scheduled"), ClockTimerColor.Normal);

                var rem = remaining.Value;

                // Landed (≤ 0): zeroBehavior decides —
                // hold/hide/showMessage/cutToScene/countUp.
                if (rem <= 0)
                {
                    switch (s.ZeroBehavior)
                    {
                        case "hide":
                            return new ClockTimerReading("", null, null, ClockTimerColor.Normal)
                                { Hidden = true };
                        case "showMessage":
                            // The message turns urgent whenever any urgent threshold is set,
                            // regardless of how far past zero the count is.
                            return new ClockTimerReading("", null, s.ZeroMessage,
                                // The end-of-count message is drawn at a
                                // smaller size than the digits.
                                s.UrgentThresholdSeconds > 0 ? ClockTimerColor.Urgent : ClockTimerColor.Normal,
                                DigitSizeFactor: 0.6);
                        case "countUp":
                            // Only strictly negative time counts up. Exactly 0 falls through to
                            // the held zero face.
                            if (rem < 0)
                                return new ClockTimerReading(
                                    "+" + ClockTimerFormat.Duration(-rem, s.Units, false, false),
                                    null, null, ClockTimerColor.Overtime);
                            break;
                    }
                    // zeroBehavior=hold, cutToScene (the cut itself is
                    // ClockTimerRuntime's job), or countUp landed exactly
                    // on 0: hold the zero face.
                    return new ClockTimerReading(
                        ClockTimerFormat.Duration(0, s.Units, false, true), null, null,
                        ClockTimerColor.Normal);
                }

                // The threshold is inclusive and zero disables it. With a threshold of 10, a
                // remaining time of 10.0 is already urgent.
                var urgent = s.UrgentThresholdSeconds > 0 && rem <= s.UrgentThresholdSeconds;
                return new ClockTimerReading(ClockTimerFormat.CountdownDigits(rem, s.Units, s.TenthsThresholdSeconds),
                    null, null, urgent ? ClockTimerColor.Urgent : ClockTimerColor.Normal);
            }
        }
    }

    /// <summary>The prefix text shown with the digits
    /// (<c>PrefixText</c>, uppercased when <c>LabelUppercase</c>);
    /// null when empty.</summary>
    public static string? Label(CountdownSettings s)
        => string.IsNullOrEmpty(s.PrefixText) ? null
           : (s.LabelUppercase ? s.PrefixText.ToUpperInvariant() : s.PrefixText);
}
