/*
 * Presents one overlay's countdown settings to an editor, with every setter passing its change
 * through the base Write and most clamping or rounding the value on the way in. The Mode string
 * decides which of the mode flags are true, and setters whose value feeds a derived flag raise
 * change notices for that flag as well. The run controls work on a runtime fetched from the
 * studio's overlay engine by the overlay's Id, and they refresh the running-dependent properties
 * after each action. PreviewText ties everything together by reading the settings with the current
 * clock, the elapsed run time, the scheduled start and the culture. The constructor fills in
 * CountdownSettings before the base receives it, so Settings is never a fresh null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.Overlays;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Overlays
{
    /// <summary>
    /// The clock-or-timer editor. Several modes share it because they
    /// share everything underneath (the format, the frame and the look)
    /// and only the source of the count differs.
    /// <para>
    /// Everything here belongs to the one mode: the fields a mode does
    /// not show simply do nothing.
    /// </para>
    /// </summary>
    public sealed class ClockTimerEditorViewModel : SettingsEditor<CountdownSettings>
    {
        /// <summary>
        /// Kept only so the run controls can find this overlay's runtime by Id; the settings object
        /// itself is held by the base.
        /// </summary>
        private readonly Overlay _overlay;

        /// <summary>Edits the overlay's clock settings, creating them on first use.</summary>
        public ClockTimerEditorViewModel(Studio studio, Overlay overlay)
            : base(studio, overlay.CountdownSettings ??= new CountdownSettings())
        {
            _overlay = overlay;
        }

        // An unknown mode falls back to the last entry of the list.
        public ClockMode CurrentMode => Modes.FirstOrDefault(m => m.Raw == Settings.Mode)
            ?? Modes[Modes.Count - 1];

        /// <summary>
        /// Resolved through L10n on every read, so it follows CurrentMode, including its fallback
        /// to the last mode.
        /// </summary>
        public string ModeLabel => L10n.Get(CurrentMode.Label);

        /// <summary>
        /// These six flags compare the raw string, unlike CurrentMode, so an unrecognised mode
        /// makes all six false while CurrentMode still reports the scheduled-broadcast entry.
        /// </summary>
        public bool IsClock => Settings.Mode == "clock";
        public bool IsTimer => Settings.Mode == "timer";
        public bool IsLength => Settings.Mode == "duration";
        public bool IsDateTime => Settings.Mode == "toDateTime";
        public bool IsTimeToday => Settings.Mode == "toTimeOfDay";
        public bool IsScheduled => Settings.Mode == "toScheduledBroadcast";

        /// <summary>
        /// Both come from the chosen ClockMode's flags rather than the raw string, so they stay
        /// defined for an unknown mode through the fallback.
        /// </summary>
        public bool IsCountdown => CurrentMode.IsCountdown;
        public bool ShowsControls => CurrentMode.IsRunMode;

        public string Mode
        {
            get => Settings.Mode;
            set
            {
                Write(s => s.Mode = value);
                // Every property that reads Mode directly, or through CurrentMode, IsCountdown,
                // IsClock or IsDateTime, is listed here; a new mode-dependent property has to be
                // added to this list, or the view will keep its old value after a mode switch.
                foreach (var p in new[] { "CurrentMode", "ModeLabel", "IsClock", "IsTimer",
                                          "IsLength", "IsDateTime", "IsTimeToday", "IsScheduled",
                                          "IsCountdown", "ShowsControls", "ShowsFormat",
                                          "ShowsZeroMessage", "ShowsZeroScene", "ShowsOvertimeColor",
                                          "IsInPast" })
                    OnPropertyChanged(p);
            }
        }

        // ---- Clock
        public string ClockHourCycle
        {
            get => Settings.ClockHourCycle;
            set
            {
                Write(s => s.ClockHourCycle = value);
                // ShowsAmPm is derived from the hour cycle, so it has to be re-announced whenever
                // the cycle changes.
                OnPropertyChanged(nameof(ShowsAmPm));
            }
        }

        /// <summary>
        /// Only a 12-hour clock has anything to add to the digits; a
        /// 24-hour one would draw a marker that never changes.
        /// </summary>
        public bool ShowsAmPm => Settings.ClockHourCycle != "twentyFour";

        public bool ClockShowsSeconds
        {
            get => Settings.ClockShowsSeconds;
            set => Write(s => s.ClockShowsSeconds = value);
        }

        public bool ClockShowsAMPM
        {
            get => Settings.ClockShowsAMPM;
            set => Write(s => s.ClockShowsAMPM = value);
        }

        public string ClockDateStyle
        {
            get => Settings.ClockDateStyle;
            set => Write(s => s.ClockDateStyle = value);
        }

        public string ClockTimeZoneID
        {
            get => Settings.ClockTimeZoneID;
            set => Write(s => s.ClockTimeZoneID = value);
        }

        /// <summary>
        /// "This Mac" first, then the system's zone IDs that contain a
        /// slash, in ordinal order, labelled with underscores turned into
        /// spaces.
        /// </summary>
        public static IReadOnlyList<(string Tag, string Label)> TimeZones() =>
            new[] { ("", L10n.Get("This Mac")) }
                 .Concat(TimeZoneInfo.GetSystemTimeZones().Select(z => z.Id)
                     .Where(id => id.Contains('/'))
                     .OrderBy(id => id, StringComparer.Ordinal)
                     .Select(id => (id, id.Replace('_', ' ')))).ToList();
        // ---- Timer
        public bool TimerShowsTenths
        {
            get => Settings.TimerShowsTenths;
            set => Write(s => s.TimerShowsTenths = value);
        }

        public double TimerStopAfterSeconds
        {
            get => Settings.TimerStopAfterSeconds;
            // A negative stop time is stored as 0.
            set => Write(s => s.TimerStopAfterSeconds = Math.Max(0, value));
        }

        public double TimerWarnAfterSeconds
        {
            get => Settings.TimerWarnAfterSeconds;
            set
            {
                // Clamped at 0, then ShowsWarnColor is refreshed because a zero threshold hides
                // the warning colour.
                Write(s => s.TimerWarnAfterSeconds = Math.Max(0, value));
                OnPropertyChanged(nameof(ShowsWarnColor));
            }
        }

        public bool ShowsWarnColor => Settings.TimerWarnAfterSeconds > 0;

        // ---- Countdown from a length
        public string DurationCaption => L10n.Get("0:00:00 turns either one off.");

        public double DurationSeconds
        {
            get => Settings.DurationSeconds;
            set => Write(s => s.DurationSeconds = Math.Max(0, value));
        }

        /// <summary>
        /// Rounds to whole seconds, floors at 0, then splits; for example 3725.4 rounds to 3725,
        /// which gives (1, 2, 5). Hours are not capped, so 90000 gives (25, 0, 0).
        /// </summary>
        public static (int H, int M, int S) Split(double seconds)
        {
            int total = (int)Math.Max(0, Math.Round(seconds));
            return (total / 3600, (total / 60) % 60, total % 60);
        }

        /// <summary>
        /// Reverses Split for valid parts; minutes and seconds are clamped to 0–59 and hours are
        /// only floored, so Join(1, 75, -3) becomes 3600 + 59*60 + 0 = 7140.
        /// </summary>
        public static double Join(int h, int m, int s) =>
            Math.Max(0, h) * 3600 + Math.Clamp(m, 0, 59) * 60 + Math.Clamp(s, 0, 59);
        // ---- Countdown to a date/time
        public DateTime TargetDate
        {
            get => Settings.TargetDate;
            set
            {
                // Stored as UTC. A Utc value is kept unchanged, while Local and Unspecified values
                // go through ToUniversalTime, which treats Unspecified as local. IsInPast is then
                // refreshed because it compares this value with now.
                Write(s => s.TargetDate = value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime());
                OnPropertyChanged(nameof(IsInPast));
            }
        }

        /// <summary>
        /// True only in the toDateTime mode and checked at read time; no change notice is raised
        /// when the moment passes, only from the TargetDate and Mode setters.
        /// </summary>
        public bool IsInPast => IsDateTime && Settings.TargetDate <= Studio.Clock.UtcNow;

        public string PastWarning => L10n.Get(
            "That time has passed, so the countdown sits at zero.");

        public int TimeOfDayHour
        {
            get => Settings.TimeOfDayHour;
            // Out-of-range values are clamped, not wrapped, so 25 becomes 23 and a minute of 75
            // becomes 59.
            set => Write(s => s.TimeOfDayHour = Math.Clamp(value, 0, 23));
        }

        public int TimeOfDayMinute
        {
            get => Settings.TimeOfDayMinute;
            set => Write(s => s.TimeOfDayMinute = Math.Clamp(value, 0, 59));
        }

        /// <summary>
        /// The broadcast's scheduled start in local time, or null when
        /// nothing is scheduled.
        /// </summary>
        public string? ScheduledText(DateTime? scheduledStartUtc, CultureInfo culture)
        {
            // Null means nothing is scheduled. Otherwise the UTC start is moved into the machine's
            // local zone, not ClockTimeZoneID, and written as day, abbreviated month and
            // four-digit year, followed by the culture's short time pattern.
            if (scheduledStartUtc is not DateTime start) return null;
            return start.ToLocalTime().ToString("d MMM yyyy", culture)
                + " " + start.ToLocalTime().ToString("t", culture);
        }

        public string NothingScheduled => L10n.Get(
            "Nothing scheduled yet — set a start time in Broadcast.");
        // ---- Run controls
        private ClockTimerRuntime Runtime => Studio.OverlayEngine.ClockFor(_overlay.Id);
        /// <summary>
        /// This is the time base that Toggle, Restart and Elapsed all receive, which keeps the
        /// start, stop and preview readings consistent with each other.
        /// </summary>
        private double Now => Studio.OverlayEnv.Now();

        public bool IsRunning => Runtime.Run.IsRunning;
        public bool OnProgram => Runtime.OnProgram;
        public string StartStopLabel => L10n.Get(IsRunning ? "Stop" : "Start");

        /// <summary>
        /// Covers all four combinations of on-program and running, so no default arm is needed.
        /// </summary>
        public string StatusLine => (OnProgram, IsRunning) switch
        {
            (true, true) => L10n.Get("On program, running"),
            (true, false) => L10n.Get("On program, stopped"),
            (false, true) => L10n.Get("Not on program, running"),
            (false, false) => L10n.Get("Not on program"),
        };

        public void StartStop()
        {
            // Toggle receives the current time, so a start or stop is stamped at the moment the
            // command runs.
            Runtime.Run.Toggle(Now);
            NotifyControls();
        }

        public void Reset()
        {
            // Unlike Restart, Reset takes no time.
            Runtime.Run.Reset();
            NotifyControls();
        }

        public void Restart()
        {
            Runtime.Run.Restart(Now);
            NotifyControls();
        }

        /// <summary>
        /// Only the properties that depend on the running state are refreshed; the settings are not
        /// touched by the run controls.
        /// </summary>
        private void NotifyControls()
        {
            OnPropertyChanged(nameof(IsRunning));
            OnPropertyChanged(nameof(StartStopLabel));
            OnPropertyChanged(nameof(StatusLine));
        }

        // ---- Liveness
        public bool StartsWhenShown
        {
            get => Settings.StartsWhenShown;
            set => Write(s => s.StartsWhenShown = value);
        }

        public string ShowPolicy
        {
            get => Settings.ShowPolicy;
            set => Write(s => s.ShowPolicy = value);
        }
        // ---- Content
        public string PrefixText
        {
            get => Settings.PrefixText;
            set => Write(s => s.PrefixText = value);
        }

        public string LabelPosition
        {
            get => Settings.LabelPosition;
            set => Write(s => s.LabelPosition = value);
        }

        public bool LabelUppercase
        {
            get => Settings.LabelUppercase;
            set => Write(s => s.LabelUppercase = value);
        }

        public string ZeroBehavior
        {
            get => Settings.ZeroBehavior;
            set
            {
                // Each of the three zero flags reads this value, so each one is re-announced.
                Write(s => s.ZeroBehavior = value);
                OnPropertyChanged(nameof(ShowsZeroMessage));
                OnPropertyChanged(nameof(ShowsZeroScene));
                OnPropertyChanged(nameof(ShowsOvertimeColor));
            }
        }

        /// <summary>
        /// Only countdown modes reach zero, so in the clock and timer modes all three are false
        /// whatever ZeroBehavior holds.
        /// </summary>
        public bool ShowsZeroMessage => IsCountdown && Settings.ZeroBehavior == "showMessage";
        public bool ShowsZeroScene => IsCountdown && Settings.ZeroBehavior == "cutToScene";
        public bool ShowsOvertimeColor => IsCountdown && Settings.ZeroBehavior == "countUp";

        public string ZeroMessage
        {
            get => Settings.ZeroMessage;
            set => Write(s => s.ZeroMessage = value);
        }

        public Guid? ZeroSceneID
        {
            get => Settings.ZeroSceneID;
            set => Write(s => s.ZeroSceneID = value);
        }

        public string ZeroSceneHint => L10n.Get(
            "Choose the scene to activate when the timer reaches zero.");

        public string OvertimeHex
        {
            get => Settings.OvertimeHex;
            set => Write(s => s.OvertimeHex = value);
        }

        /// <summary>
        /// Every mode except the clock shows the format options.
        /// </summary>
        public bool ShowsFormat => !IsClock;
        public string Units
        {
            get => Settings.Units;
            set => Write(s => s.Units = value);
        }
        public double UrgentThresholdSeconds
        {
            get => Settings.UrgentThresholdSeconds;
            // Snaps to 15-second steps between 0 and 300. Math.Round rounds halves to even, so 37
            // gives 2.47 → 2 → 30, 22.5 gives 1.5 → 2 → 30, and 7.5 gives 0.5 → 0.
            set => Write(s => s.UrgentThresholdSeconds = Math.Clamp(Math.Round(value / 15) * 15, 0, 300));
        }

        /// <summary>
        /// A threshold of zero reads as "Off"; any other value is shown as whole seconds.
        /// </summary>
        public string UrgentText => Settings.UrgentThresholdSeconds <= 0
            ? L10n.Get("Off")
            : L10n.Get("%ds", (int)Settings.UrgentThresholdSeconds);

        public string UrgentForegroundHex
        {
            get => Settings.UrgentForegroundHex;
            set => Write(s => s.UrgentForegroundHex = value);
        }

        public double TenthsThresholdSeconds
        {
            get => Settings.TenthsThresholdSeconds;
            // Snaps to 5-second steps between 0 and 30, so 12 gives 2.4 → 2 → 10.
            set => Write(s => s.TenthsThresholdSeconds = Math.Clamp(Math.Round(value / 5) * 5, 0, 30));
        }

        public string TenthsText => Settings.TenthsThresholdSeconds <= 0
            ? L10n.Get("Off")
            : L10n.Get("%ds", (int)Settings.TenthsThresholdSeconds);

        public string TenthsCaption => L10n.Get(
            "Shows one decimal place in the final seconds.");
        public TextStyle DigitStyle => Settings.DigitStyle;
        public TextStyle LabelStyle => Settings.LabelStyle;

        /// <summary>
        /// Hands whichever style is being edited to the change, inside the
        /// ordinary settings write.
        /// </summary>
        public void EditText(bool digits, Action<TextStyle> change)
        {
            // The style is picked from the settings object inside the write, and the change alters
            // that TextStyle in place. The matching property name is passed along with the write.
            Write(s => change(digits ? s.DigitStyle : s.LabelStyle),
                  digits ? nameof(DigitStyle) : nameof(LabelStyle));
        }

        public bool IsMonospacedDigits
        {
            get => Settings.IsMonospacedDigits;
            set => Write(s => s.IsMonospacedDigits = value);
        }

        public double LetterSpacing
        {
            get => Settings.LetterSpacing;
            // Rounded to whole units between -10 and 40.
            set => Write(s => s.LetterSpacing = Math.Clamp(Math.Round(value), -10, 40));
        }

        public bool OutlineEnabled
        {
            get => Settings.OutlineEnabled;
            set => Write(s => s.OutlineEnabled = value);
        }

        public string OutlineHex
        {
            get => Settings.OutlineHex;
            set => Write(s => s.OutlineHex = value);
        }

        public double OutlineWidth
        {
            get => Settings.OutlineWidth;
            // Rounded to half steps with a floor of 0.5, so 1.3 gives 2.6 → 3 → 1.5 and 0 becomes
            // 0.5; the outline is switched off through OutlineEnabled instead.
            set => Write(s => s.OutlineWidth = Math.Clamp(Math.Round(value * 2) / 2, 0.5, 12));
        }

        public bool ShadowEnabled
        {
            get => Settings.ShadowEnabled;
            set => Write(s => s.ShadowEnabled = value);
        }

        public string ShadowHex
        {
            get => Settings.ShadowHex;
            set => Write(s => s.ShadowHex = value);
        }

        public double ShadowRadius
        {
            get => Settings.ShadowRadius;
            // Clamped to 0–40 but not rounded.
            set => Write(s => s.ShadowRadius = Math.Clamp(value, 0, 40));
        }

        public double ShadowDistance
        {
            get => Settings.ShadowDistance;
            // Clamped to 0–30 but not rounded.
            set => Write(s => s.ShadowDistance = Math.Clamp(value, 0, 30));
        }
        public string Style
        {
            get => Settings.Style;
            set
            {
                // The card colour and corner options both depend on the style, so both are
                // re-announced.
                Write(s => s.Style = value);
                OnPropertyChanged(nameof(ShowsCardColor));
                OnPropertyChanged(nameof(ShowsCorners));
            }
        }

        public bool ShowsCardColor => Settings.Style == "card";
        /// <summary>
        /// True for both "card" and "outline", meaning any style except "plain".
        /// </summary>
        public bool ShowsCorners => Settings.Style != "plain";

        public string BackgroundHex
        {
            get => Settings.BackgroundHex;
            set => Write(s => s.BackgroundHex = value);
        }

        public double BackgroundOpacity
        {
            get => Settings.BackgroundOpacity;
            // Clamped to 0–1, then snapped to steps of 0.05, so 0.33 gives 6.6 → 7 → 0.35.
            set => Write(s => s.BackgroundOpacity = Math.Round(Math.Clamp(value, 0, 1) * 20) / 20);
        }

        public double CornerRadius
        {
            get => Settings.CornerRadius;
            // Rounded to whole units between 0 and 80.
            set => Write(s => s.CornerRadius = Math.Clamp(Math.Round(value), 0, 80));
        }
        // ---- The count, right now, and the mode picker's choices
        public static readonly IReadOnlyList<ClockMode> Modes =
        [
            new ClockMode("clock", "Clock", "\uE121", false, false),
            new ClockMode("timer", "Timer (counts up)", "\uE916", false, true),
            new ClockMode("duration", "Countdown from a length", "\uE916", true, true),
            new ClockMode("toDateTime", "Countdown to a date and time", "\uE787", true, false),
            new ClockMode("toTimeOfDay", "Countdown to a time today", "\uE121", true, false),
            new ClockMode("toScheduledBroadcast", "Countdown to the scheduled broadcast", "\uE787", true, false),
        ];

        /// <summary>
        /// ShowsAmPm treats every entry except "twentyFour" as a 12-hour clock, including "system".
        /// </summary>
        public static readonly IReadOnlyList<string> HourCycles = ["system", "twelve", "twentyFour"];
        public static readonly IReadOnlyList<string> DateStyles =
            ["none", "weekday", "short", "medium", "long", "full"];
        public static readonly IReadOnlyList<string> ShowPolicies = ["startOver", "resume", "keepRunning"];

        /// <summary>
        /// Three of these values have a matching Shows flag; "hold" and "hide" need no extra field.
        /// </summary>
        public static readonly IReadOnlyList<string> ZeroBehaviors =
            ["hold", "showMessage", "hide", "cutToScene", "countUp"];

        public static readonly IReadOnlyList<string> UnitChoices =
            ["auto", "hoursMinutesSeconds", "minutesSeconds", "seconds"];

        /// <summary>
        /// These raw values are the ones the Style checks compare against for card colour and
        /// corners.
        /// </summary>
        public static readonly IReadOnlyList<string> BackgroundStyles = ["plain", "card", "outline"];

        /// <summary>
        /// Computed fresh on each read from the settings, the UTC clock, the run's elapsed time at
        /// Now, the scheduled start, the culture and the localiser, and only Digits is kept.
        /// Nothing in this class raises a change notice for it.
        /// </summary>
        public string PreviewText => ClockTimerReader.Read(Settings,
            Studio.Clock.UtcNow, Runtime.Run.Elapsed(Now), Studio.OverlayEnv.ScheduledBroadcastStartUtc(),
            Studio.OverlayEnv.Culture(), key => L10n.Get(key)).Digits;
    }
}
