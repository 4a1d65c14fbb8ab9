/*
 * Audio enums for severity, sound-pad category and source kind; each SoundPadCategory member
 * carries a lowercase raw string through the SwiftRaw attribute.
 */
namespace PelvaLia.Core.Audio;

public enum Severity
{
    Good,
    Moderate,
    High,
}

public enum SoundPadCategory
{
    [PelvaLia.Core.Json.SwiftRaw("crowd")] Crowd,
    [PelvaLia.Core.Json.SwiftRaw("applause")] Applause,
    [PelvaLia.Core.Json.SwiftRaw("roar")] Roar,
    [PelvaLia.Core.Json.SwiftRaw("horn")] Horn,
    [PelvaLia.Core.Json.SwiftRaw("call")] Call,
    [PelvaLia.Core.Json.SwiftRaw("custom")] Custom,
}

/// <summary>
/// This SourceKind is separate from PelvaLia.Core.Cameras.SourceKind, and code in the Audio
/// namespace resolves the bare name to this one.
/// </summary>
public enum SourceKind
{
    HardwareInput,
    NamedInput,
    NdiCamera,
    CompanionCamera,
    LocalCamera,
    AppAudio,
    SoundPads,
    GuestVoice,
    VideoOverlay,
}
