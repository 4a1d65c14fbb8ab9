namespace PelvaLia.Core.ActionSchedule;

/// <summary>One warning the runner raised when entering an item's window: which row, its
/// title, and how much warning the window actually had.</summary>
public sealed record ScheduleWarning(ScheduledMovement Item, string Title, double SecondsLeft);
