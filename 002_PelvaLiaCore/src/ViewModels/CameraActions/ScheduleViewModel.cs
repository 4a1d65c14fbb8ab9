using PelvaLia.Core.ActionSchedule;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.CameraActions;

/// <summary>What a schedule row stands for, and how the timeline draws it.</summary>
public enum ScheduleKind
{
    /// <summary>A camera action fired to a source.</summary>
    Action,
    /// <summary>A cut to a camera or zone.</summary>
    Cut,
    /// <summary>Resuming the auto switcher.</summary>
    Resume,
    /// <summary>An item waiting in the queue.</summary>
    Queue,
    /// <summary>An item that repeats.</summary>
    Loop,
    /// <summary>An item fixed to a clock time.</summary>
    Schedule,
}

/// <summary>
/// One scheduled item, as the front-ends show it. Dashed while it waits for Go Live.
/// </summary>
public sealed partial record ScheduleRow(
    ScheduledMovement Item, ScheduleKind Kind, string Title,
    DateTime FireAt, bool WaitingForGoLive, double? TrimmableSeconds)
{
    public bool IsDashed => WaitingForGoLive;
    /// <summary>
    /// Only cuts offer the auto-switcher pause.
    /// </summary>
    public bool CanPauseAutoSwitcher => Kind == ScheduleKind.Cut;
    /// <summary>
    /// An unset value counts as not pausing.
    /// </summary>
    public bool PausesAutoSwitcher => Item.PausesAutoSwitcher == true;
    /// <summary>Only a movement with a trimmable length gets the trim grip.</summary>
    public bool CanTrim => TrimmableSeconds is not null;
    /// <summary>A trimmed row can go back to its movement's full length.</summary>
    public bool CanResetLength => CanTrim && Item.TrimmedSeconds is not null;
}

/// <summary>
/// What a scheduled entry is about, parsed from its payload text:
/// a cut, a named action fired to a source, or resuming the auto switcher.
/// Anything else is ignored.
/// </summary>
public abstract record SchedulePayload
{
    /// <param name="ZoneId">The cut's target zone, null for a full cut.</param>
    public sealed record Cut(Guid SourceId, Guid? ZoneId = null) : SchedulePayload;
    public sealed record Action(string MovementId, Guid SourceId) : SchedulePayload;
    public sealed record ResumeAutoSwitcher : SchedulePayload;

    /// <summary>Null for anything that isn't a recognised payload.</summary>
    public static SchedulePayload? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (text == "autoswitcher|resume") return new ResumeAutoSwitcher();
        // Splitting at the last '@' lets the movement id itself contain '@', and at > 0 requires a
        // non-empty id. "wave@<guid>" gives Action("wave", guid). Text whose tail isn't a Guid
        // falls through to the cut forms.
        int at = text.LastIndexOf('@');
        if (at > 0 && Guid.TryParse(text[(at + 1)..], out var actionTarget))
            return new Action(text[..at], actionTarget);
        var parts = text.Split('|');
        if (!Guid.TryParse(parts[0], out var cutSource)) return null;
        // A bare source Guid or "<guid>|camera" is a full cut. "<guid>|zone|<guid>" targets a
        // zone, and any other shape gives null.
        if (parts.Length == 1 || (parts.Length == 2 && parts[1] == "camera")) return new Cut(cutSource);
        return parts.Length == 3 && parts[1] == "zone" && Guid.TryParse(parts[2], out var zone)
            ? new Cut(cutSource, zone) : null;
    }
}
