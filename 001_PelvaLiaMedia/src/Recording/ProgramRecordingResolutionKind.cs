namespace PelvaLia.Media.Recording;

/// <summary>
/// Which backbuffer the recorder reads: the 1920x1080 visual canvas (default) or the 4K
/// ProgramTarget. Never inferred from a number — neither dims nor the proactive
/// signal should guess the kind.
/// </summary>
public enum ProgramRecordingResolutionKind
{
    /// <summary>Record the 1080p final.</summary>
    Hd = 0,

    /// <summary>Record the 4K ProgramTarget.</summary>
    FourK = 1,
}
