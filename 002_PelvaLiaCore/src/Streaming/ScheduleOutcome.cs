/*
 * Holds a message together with a read-only list of broadcast links.
 */
namespace PelvaLia.Core.Streaming;

public sealed record ScheduleOutcome(string Message, IReadOnlyList<BroadcastLink> Links);
