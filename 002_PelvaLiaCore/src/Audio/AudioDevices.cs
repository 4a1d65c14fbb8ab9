/*
 * Declares two enums, one for audio output state and one for audio action kinds; Silent and
 * SelectDevice are their zero defaults.
 */
using System.Threading.Channels;

namespace PelvaLia.Core.Audio;

public enum AudioOutputState
{
    Silent,
    Low,
    OnAir,
}

public enum AudioActionKind
{
    SelectDevice,
    SoftResume,
    CoalescedRebuild,
    Restart,
    EngageCameraBackup,
    ReleaseCameraBackup,
    SoftStop,
    ApplySilence,
    FlagInstability,
}
