namespace PelvaLia.Core.ViewModels.Streaming;

/// <summary>
/// Read-only view of the live broadcast state: connected, reconnecting and failed destinations,
/// and the dropped frame count.
/// </summary>
public interface IBroadcastLiveInfo
{
    /// <summary>
    /// The two sets and the error map are all keyed by destination id.
    /// </summary>
    IReadOnlySet<Guid> ConnectedIds { get; }
    IReadOnlySet<Guid> ReconnectingIds { get; }
    IReadOnlyDictionary<Guid, string> Errors { get; }
    long DroppedFrames { get; }
}
