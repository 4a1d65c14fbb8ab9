using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelvaLia.Core.Ptz.Brands;

/// <summary>
/// What the camera's status command reports, one member per block of its
/// reply; a block the camera left out reads as null.
/// </summary>
public sealed record JvcStatus
{
    public string? Recording { get; init; }
    public string? Exposure { get; init; }
    public JvcReading Iris { get; init; } = new(null, null);
    public JvcReading Gain { get; init; } = new(null, null);
    public JvcReading Shutter { get; init; } = new(null, null);
    public JvcReading WhiteBalance { get; init; } = new(null, null);
    public JvcReading Focus { get; init; } = new(null, null);
    public int? ZoomPosition { get; init; }
    public string? Streaming { get; init; }
    public string? StudioTally { get; init; }
    public string? Tracking { get; init; }

    /// <summary>
    /// Only the exact reply "Rec" counts. Any other recording state, or a missing Camera block,
    /// reads as not recording.
    /// </summary>
    public bool IsRecording => Recording == "Rec";

    /// <summary>False when the camera said nothing about recording or has no card.</summary>
    public bool CanRecord => Recording is not null and not "NoCard";

    /// <summary>
    /// A stream that is still starting already counts as streaming.
    /// </summary>
    public bool IsStreaming => Streaming is "Start" or "Starting";

    public bool IsTracking => Tracking == "On";
}

/// <summary>A failed JVC transaction, and why it failed.</summary>
public sealed class JvcException(JvcErrorKind kind, Exception? inner = null)
    : Exception(kind.ToString(), inner)
{
    /// <summary>
    /// The message is the kind's name, so logs show the kind even where Kind is not read.
    /// </summary>
    public JvcErrorKind Kind { get; } = kind;
}
