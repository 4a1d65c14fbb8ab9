using System;
using System.Globalization;
using System.Linq;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Ptz;

namespace PelvaLia.Core.ViewModels.Ptz;

/// <summary>The weekly camera power schedule as the screens that edit it read it.</summary>
public sealed class CameraPowerScheduleViewModel(CameraPowerSchedule schedule)
{
    /// <summary>The schedule it edits.</summary>
    public CameraPowerSchedule Schedule { get; } = schedule;

    /// <summary>Whether this row's extra fields are showing.</summary>
    public bool Expanded { get; set; }

    /// <summary>The heading above the schedule.</summary>
    public static string Title => L10n.Get("Weekly Camera Power");
    /// <summary>
    /// Formats the moment a cue runs as an abbreviated weekday and a short time in the current
    /// culture, which NextText and BroadcastWakeText both show. In en-US, a Tuesday at 14:30 gives
    /// "Tue 2:30 PM". The two ToString calls have to stay separate. A lone "t" is the culture's
    /// standard short-time pattern, but inside a custom string such as "ddd t" it means only the
    /// first letter of the AM/PM designator. The trailing space in "ddd " is the only separator
    /// between the two parts.
    /// </summary>
    private static string When(DateTime at) => at.ToString("ddd ", CultureInfo.CurrentCulture) + at.ToString("t", CultureInfo.CurrentCulture);
    /// <summary>Which rule comes next and when, or empty while nothing is scheduled.</summary>
    public string NextText { get { if (Schedule.NextDue is not (var at, var rule)) return ""; return L10n.Get(rule.Wakes ? "Next: wake %@" : "Next: sleep %@", When(at)); } }
    /// <summary>The heading above the wake-before-broadcast settings.</summary>
    public static string WakeBeforeLabel => L10n.Get("Wake before the scheduled broadcast");
    /// <summary>The minutes the lead readout speaks, %lld early.</summary>
    public string LeadLabel => L10n.Get("%lld min early", (long)Schedule.WakeLeadMinutes);
    /// <summary>The line beside those settings, or null while the broadcast wake is off.</summary>
    public string? BroadcastWakeText => !Schedule.WakesBeforeBroadcast ? null : Schedule.BroadcastWakeAt is { } at ? L10n.Get("Wakes %@", When(at)) : L10n.Get("No upcoming scheduled broadcast");
    /// <summary>The milestone that puts the cameras to sleep.</summary>
    public static string SleepAfterLabel => L10n.Get("Sleep when the broadcast stops");
    /// <summary>Move the lead by 5 minutes, kept between 0 and 240.</summary>
    public void StepLead(int direction) => Schedule.SetWakeLeadMinutes(Math.Clamp(Schedule.WakeLeadMinutes + 5 * direction, 0d, 240d));
    /// <summary>The weekday a statement's picker speaks, the calendar's own name for it.</summary>
    public static string WeekdayName(int weekday) => CultureInfo.CurrentCulture.DateTimeFormat.DayNames[(weekday - 1) % 7];
    /// <summary>The time of day a rule's box speaks, the row's own formatting.</summary>
    public static string TimeText(int minuteOfDay) => new DateTime(DateTime.Today.Ticks).AddMinutes(minuteOfDay).ToString("t", CultureInfo.CurrentCulture);
    /// <summary>The minute of day a time box holds, or null while it holds nothing the schedule can act on.</summary>
    public static int? ParseTime(string text) => DateTime.TryParse(text, CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.NoCurrentDateDefault, out var t) ? t.Hour * 60 + t.Minute : null;
    /// <summary>The choices a rule's scope offers: every OBSBOT, then any chosen one the list has since forgotten so the choice is never lost.</summary>
    public System.Collections.Generic.IReadOnlyList<Guid?> CameraChoices(CameraPowerRule rule) { var choices = new System.Collections.Generic.List<Guid?> { null }; choices.AddRange(Schedule.Cameras.Select(c => (Guid?)c.Id)); if (rule.CameraIds?.FirstOrDefault() is { } id && !Schedule.Cameras.Any(c => c.Id == id)) choices.Add(id); return choices; }
    /// <summary>The title a choice reads under, the camera's name behind a chosen one.</summary>
    public string CameraChoiceName(Guid? id) => id is { } camera ? Schedule.CameraName(camera) : L10n.Get("All OBSBOTs");
    /// <summary>The help for running this rule once, now: waking the cameras, or putting them to sleep.</summary>
    public static string RunNowHelp(CameraPowerRule rule) => L10n.Get(rule.Wakes ? "Wake these cameras now" : "Put these cameras to sleep now");
    /// <summary>What the schedule does while everything else is closed, beside its switch.</summary>
    public static string Footnote => L10n.Get("A sleep cue waits while recording or broadcasting, then runs once both stop. The computer and PelvaLia must be running at the cue's time; a cue missed while asleep or closed runs when PelvaLia is back.");
    /// <summary>The message shown while no OBSBOT camera is remembered.</summary>
    public static string NoCamerasText => L10n.Get("No OBSBOT cameras remembered yet. Each one is remembered, with its address, once it shows up in PelvaLia.");
    /// <summary>One remembered camera's line: its name and its address.</summary>
    public static string CameraLine(RememberedObsbot c) => c.Name + " · " + c.Host;
    /// <summary>The weekdays in the calendar's own order.</summary>
    public static System.Collections.Generic.IReadOnlyList<int> Weekdays { get; } = [1, 2, 3, 4, 5, 6, 7];
}
