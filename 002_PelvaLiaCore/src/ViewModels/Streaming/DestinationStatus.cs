namespace PelvaLia.Core.ViewModels.Streaming;

/// <summary>
/// The per-destination live status badge.
/// </summary>
public enum DestinationStatus
{
    /// <summary>
    /// Live is value 0, so an unset badge shows Live, not Off.
    /// </summary>
    Live,
    Reconnecting,
    Error,
    Off,
    NeedsSetup,
    Ready,
}
