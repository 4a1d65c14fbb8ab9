namespace PelvaLia.Core.Streaming;

public sealed record YouTubeStreamInfo(string StreamId, string StreamKey, string RtmpUrl);

public sealed record YouTubeUpcoming(string Id, string Title, DateTime? ScheduledStart,
    string LifecycleStatus, string PrivacyStatus, string? BoundStreamId)
{
    /// <summary>
    /// True only when a stream is bound to the broadcast.
    /// </summary>
    public bool CanAcceptStreamingSoftware => !string.IsNullOrEmpty(BoundStreamId);
}

// The live chat messages returned by one poll, with the page token and the polling interval
// for the next poll.
public sealed record YouTubeChatPage(
    IReadOnlyList<(DateTime? PublishedAt, string AuthorChannelId, string DisplayText)> Messages,
    string? NextPageToken, int PollingIntervalMillis);
