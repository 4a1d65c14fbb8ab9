using PelvaLia.Core.Cameras.Network;

namespace PelvaLia.Core.Companion.Link;

/// <summary>
/// Unknown is the zero value, so an unset ClockConfidence reads as Unknown.
/// </summary>
public enum ClockConfidence
{
    Unknown,
    Rough,
    Good,
    Tight,
}

/// <summary>
/// A reason to refuse a connection the registration itself said yes to.
/// </summary>
public enum BlockReason
{
    Rejected,
    Ignored,
}
