namespace PelvaLia.Core.Audio;

/// <summary>
/// Where a source's audio is going.
/// </summary>
public enum MixerBus
{
    /// <summary>The program.</summary>
    Main,
    /// <summary>Remote guests.</summary>
    Guest,
}

/// <summary>
/// Off is declared first, so default(VoiceEffect) is Off.
/// </summary>
public enum VoiceEffect
{
    Off, Chipmunk, DeepVoice, Giant, Robot, Alien, Monster,
    Telephone, WalkieTalkie, Megaphone, Stadium, Echo,
    Cathedral, Underwater, Ghost, Choir, EightBit,
}
