/*
 * Records carrying stream credentials and upcoming broadcast details.
 */
namespace PelvaLia.Core.Streaming;

public sealed record YouTubeStreamInfo(string StreamId, string StreamKey, string RtmpUrl);

public sealed record YouTubeUpcoming(string Id, string Title, DateTime? ScheduledStart,
    string LifecycleStatus, string PrivacyStatus, string? BoundStreamId)
{
    /// <summary>
    /// True only when a non-empty bound stream ID is present.
    /// </summary>
    public bool CanAcceptStreamingSoftware => !string.IsNullOrEmpty(BoundStreamId);
}
