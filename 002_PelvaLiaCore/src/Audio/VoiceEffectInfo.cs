/*
 * Gives each VoiceEffect its picker-facing data as extension methods: the list the picker offers,
 * a localized title and help line looked up through L10n.Get, a glyph string, and whether the
 * effect is one of the echo-delay pair. The effect list keeps the enum's declared order, minus
 * Off.
 */
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Audio;

public static class VoiceEffectInfo
{
    /// <summary>The effects shown in the picker; <see cref="VoiceEffect.Off"/> is left out.</summary>
    public static IReadOnlyList<VoiceEffect> Effects { get; } =
        [.. Enum.GetValues<VoiceEffect>().Where(e => e != VoiceEffect.Off)];

    /// <summary>
    /// True for exactly two effects, Stadium and Echo; every other value, Off included, gives
    /// false. Glyph groups the same two under one shared glyph.
    /// </summary>
    public static bool UsesEchoDelay(this VoiceEffect e) => e is VoiceEffect.Stadium or VoiceEffect.Echo;

    /// <summary>The localized title of an effect.</summary>
    public static string Title(this VoiceEffect e) => e switch
    {
        VoiceEffect.Off => L10n.Get("Off"),
        VoiceEffect.Chipmunk => L10n.Get("Chipmunk"),
        VoiceEffect.DeepVoice => L10n.Get("Deep"),
        VoiceEffect.Giant => L10n.Get("Giant"),
        VoiceEffect.Robot => L10n.Get("Robot"),
        VoiceEffect.Alien => L10n.Get("Alien"),
        VoiceEffect.Monster => L10n.Get("Monster"),
        VoiceEffect.Telephone => L10n.Get("Phone"),
        VoiceEffect.WalkieTalkie => L10n.Get("Walkie"),
        VoiceEffect.Megaphone => L10n.Get("Megaphone"),
        VoiceEffect.Stadium => L10n.Get("Stadium"),
        VoiceEffect.Echo => L10n.Get("Echo"),
        VoiceEffect.Cathedral => L10n.Get("Cathedral"),
        VoiceEffect.Underwater => L10n.Get("Underwater"),
        VoiceEffect.Ghost => L10n.Get("Ghost"),
        VoiceEffect.Choir => L10n.Get("Choir"),
        _ => L10n.Get("8-Bit"),
    };

    /// <summary>
    /// Returns a one-line localized description; as in Title, the final arm catches every value not
    /// named above, so EightBit and any other unnamed value get the 8-bit text.
    /// </summary>
    public static string Help(this VoiceEffect e) => e switch
    {
        VoiceEffect.Off => L10n.Get("Your own voice"),
        VoiceEffect.Chipmunk => L10n.Get("A high, squeaky cartoon voice"),
        VoiceEffect.DeepVoice => L10n.Get("A lower, heavier voice"),
        VoiceEffect.Giant => L10n.Get("A huge, booming voice far below your own"),
        VoiceEffect.Robot => L10n.Get("A metallic, buzzing machine voice"),
        VoiceEffect.Alien => L10n.Get("A high, warbling voice from another planet"),
        VoiceEffect.Monster => L10n.Get("A low, gritty growl"),
        VoiceEffect.Telephone => L10n.Get("Thin and boxy, like a phone call"),
        VoiceEffect.WalkieTalkie => L10n.Get("Crunchy radio with a little hiss, like a walkie-talkie"),
        VoiceEffect.Megaphone => L10n.Get("Loud and honking, like a bullhorn"),
        VoiceEffect.Stadium => L10n.Get("A big announcer voice bouncing around an arena"),
        VoiceEffect.Echo => L10n.Get("Your words repeat and fade, like shouting across a canyon"),
        VoiceEffect.Cathedral => L10n.Get("A long, soaring reverb, like a stone cathedral"),
        VoiceEffect.Underwater => L10n.Get("Muffled and wobbling, as if under water"),
        VoiceEffect.Ghost => L10n.Get("Thin, wavering and haunting, trailing off into the dark"),
        VoiceEffect.Choir => L10n.Get("Your voice doubled into a group, with a low voice under it"),
        _ => L10n.Get("Crunchy, low-fi sound, like an old video game"),
    };

    /// <summary>
    /// Nine effects get their own glyph string through eight arms, with Stadium and Echo sharing
    /// one; the rest, among them Off, Chipmunk, Cathedral and Ghost, fall to the last arm.
    /// </summary>
    public static string Glyph(this VoiceEffect e) => e switch
    {
        VoiceEffect.Telephone => "\uE717",      // phone
        VoiceEffect.WalkieTalkie => "\uE704",   // radio-ish
        VoiceEffect.Megaphone => "\uE789",      // announcement
        VoiceEffect.Stadium or VoiceEffect.Echo => "\uE995", // volume
        VoiceEffect.Robot => "\uE99A",
        VoiceEffect.Choir => "\uE716",          // people
        VoiceEffect.EightBit => "\uE7FC",       // gamepad
        VoiceEffect.Underwater => "\uEB42",     // water
        _ => "\uE720",                          // microphone
    };
}
