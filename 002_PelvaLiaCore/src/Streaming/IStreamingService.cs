namespace PelvaLia.Core.Streaming;

/// <summary>Metadata applied to a platform's live video before going live: the title, description
/// and an optional JPEG thumbnail.</summary>
public sealed record BroadcastDetails(string Title, string Description, byte[]? ThumbnailJpeg = null);

/// <summary>The shareable watch page for a destination after a successful go-live (or null if the
/// URL couldn't be determined).</summary>
public sealed record BroadcastLink(Guid DestinationId, string DestinationName, StreamingPlatform Platform, string? Url);

/// <summary>Outcome of a go-live orchestration: which destinations verified correctly,
/// the per-destination watch links, and a short user-facing summary of any failures.</summary>
public sealed record GoLiveResult(IReadOnlySet<Guid> VerifiedIds, IReadOnlyList<BroadcastLink> Links, string? Error);
