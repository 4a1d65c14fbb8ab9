namespace PelvaLia.Core.Cameras.Network;

/// <summary>
/// Where a saved network camera's connection stands. Each case is a record, so two equal
/// statuses compare equal and a repeat is not published twice.
/// </summary>
public abstract record NetworkCameraStatus
{
    public sealed record Stopped : NetworkCameraStatus;
    public sealed record Connecting : NetworkCameraStatus;
    /// <summary>Frames are arriving at this size.</summary>
    public sealed record Live(int Width, int Height) : NetworkCameraStatus;
    public sealed record WrongPassword : NetworkCameraStatus;
    public sealed record Unreachable : NetworkCameraStatus;
    public sealed record UnsupportedCodec : NetworkCameraStatus;
}
