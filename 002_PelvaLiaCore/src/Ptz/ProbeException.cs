using System;

namespace PelvaLia.Core.Ptz;

/// <summary>A capability-map probe could not run. Every failure carries a user-facing
/// sentence (<see cref="MessageFor"/>).</summary>
public sealed class ProbeException : Exception
{
    /// <summary>
    /// Why the probe stopped; pass it to MessageFor for the operator's sentence. Any kind other
    /// than OnAir, NotPtz, NoVideo or Cancelled is worded as a timeout.
    /// </summary>
    public ProbeFailure Kind { get; }

    public ProbeException(ProbeFailure kind) : base(MessageFor(kind)) => Kind = kind;

    /// <summary>Why the probe refused to move the camera, phrased for an operator.</summary>
    public static string MessageFor(ProbeFailure kind) => kind switch
    {
        ProbeFailure.OnAir =>
            "That camera is on air or on deck. Capability tests move the camera, so they only run on an idle one.",
        ProbeFailure.NotPtz =>
            "That camera does not report PTZ control.",
        ProbeFailure.NoVideo =>
            "No video from that camera. The tests detect movement by watching the picture, so they need frames.",
        ProbeFailure.Cancelled =>
            "Capability test canceled; the camera was returned to its starting position.",
        _ =>
            "Capability test timed out; the camera was returned to its starting position.",
    };
}
