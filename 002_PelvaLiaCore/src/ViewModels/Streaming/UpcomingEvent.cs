namespace PelvaLia.Core.ViewModels.Streaming;

/// <summary>
/// What YouTube reports for an event which is about to start.
/// </summary>
public sealed record UpcomingEvent(string BroadcastId, string Title, DateTime Start, string Privacy, bool HasStream);
