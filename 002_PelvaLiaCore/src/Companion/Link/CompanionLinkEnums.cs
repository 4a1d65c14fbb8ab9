/*
 * Companion link enums for audio role, camera status, frame-delay transitions and frame exclusion
 * reasons; Disconnected and VideoDisconnected are separate statuses.
 */
namespace PelvaLia.Core.Companion.Link;

public enum CompanionAudioRole
{
    Primary,
    Secondary,
    Off,
    Main,
}

public enum CompanionCameraStatus
{
    Active,
    Frozen,
    Black,
    Disconnected,
    VideoDisconnected,
}

public enum FrameDelayChange
{
    BecameLate,
    Recovered,
}

public enum FrameExclusion
{
    Disabled,
    Paused,
    MonitorOnly,
    VideoSuspended,
    NoFramesYet,
}
