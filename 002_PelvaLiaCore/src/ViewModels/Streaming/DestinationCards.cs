using PelvaLia.Core.Streaming;

namespace PelvaLia.Core.ViewModels.Streaming;

/// <summary>Presentational groupings of live-session state for the Stream-page cards. Pure data.</summary>
public sealed record DestinationCard(
    DestinationViewModel Destination,
    DestinationStatus Status,
    string StatusText,
    bool IsLive);

/// <summary>
/// Record equality compares all four fields, so rows with identical values are equal.
/// </summary>
public sealed record WatchLinkRow(
    Guid DestinationId,
    string Name,
    StreamingPlatform Platform,
    string Url);
