/*
 * Turns a cue name into a device audio profile. Profile first looks for a profile stored in the
 * settings under the uppercased name and returns it unchanged. Otherwise it maps the name to a
 * built-in content type through AudioContentTypeInfo.Named, builds that type's starting profile,
 * and reshapes it with the settings' sound character. AudioContentTypeInfo also supplies each
 * type's display name, explanation and canonical raw name. Because Named uppercases its input,
 * every raw name from BuiltInNames maps back to its own type.
 */
using PelvaLia.Core.Json;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.Audio;

/// <summary>What a configured device cue may be named, and the profile each name resolves to.</summary>
public static class CueAudioLibrary
{
    /// <summary>Every built-in content type's name, in declaration order.</summary>
    public static IEnumerable<string> BuiltInNames =>
        Enum.GetValues<AudioContentType>().Select(t => t.Raw());

    /// <summary>The profile a cue name resolves to: a profile stored in the settings under that name, otherwise the
    /// built-in content type the name means, shaped by the sound character; null for an unknown name.</summary>
    public static DeviceAudioProfile? Profile(string name, AppSettings settings)
    {
        // The key is uppercased here, so a stored profile is found only if the settings dictionary
        // holds it under an uppercase name. A stored entry wins over a built-in type of the same
        // name: a stored "SPEECH" replaces the built-in speech profile. It is returned without
        // Sound Character shaping.
        if (settings.AudioProfilesByName.TryGetValue(name.ToUpperInvariant(), out var stored))
            return DeviceAudioProfile.FromJson(stored);
        // Matching ignores case and accepts related words. "Sermon", "PASTOR" and "talk" all give
        // Speech, while an unrecognised name ends the lookup with null.
        if (AudioContentTypeInfo.Named(name) is not { } type)
            return null;
        // Worked example: Speech starts at threshold -22, ratio 4 and limiter pre-gain 0. At
        // character 1.0, t is 1, giving threshold -30, ratio 6 and pre-gain 3. At character 0.0, t
        // is -1, giving threshold -14 and ratio 2, and the compressor is switched off. Pre-gain
        // stays 0 because only positive t raises it.
        return SoundCharacter.Apply(settings.SoundCharacter, AudioContentTypeInfo.StartingProfile(type));
    }

    /// <summary>
    /// Accepts exactly the names Profile accepts: stored profile names plus every built-in and
    /// related word. To answer, it builds the whole profile.
    /// </summary>
    public static bool IsKnown(string name, AppSettings settings) => Profile(name, settings) is not null;
}

/// <summary>The words, explanations, name mappings and starting profiles of the built-in content types.
/// <para>The descriptions are user-facing copy; the wording is the product's.</para></summary>
public static class AudioContentTypeInfo
{
    /// <summary>
    /// The default arm stands for Audience. Any enum value not listed here, in Explanation, in Raw
    /// or in StartingProfile is therefore treated as Audience.
    /// </summary>
    public static string DisplayName(AudioContentType t) => t switch
    {
        AudioContentType.FullMix => "Full Mix",
        AudioContentType.Choir => "Choir",
        AudioContentType.WorshipLeader => "Worship Leader",
        AudioContentType.SoloVocal => "Solo Vocal",
        AudioContentType.Speech => "Speech / Pastor",
        AudioContentType.Instrument => "Instrument",
        _ => "Audience / Room",
    };

    /// <summary>
    /// This copy describes what StartingProfile does, so the two must be changed together. For
    /// example, Speech and Audience are the only types with NoiseGateEnabled, which matches "mutes
    /// noise" and "mutes the mic".
    /// </summary>
    public static string Explanation(AudioContentType t) => t switch
    {
        AudioContentType.FullMix => "For a feed that's already mixed at the sound desk (band, voices, everything). PelvaLia makes only light changes.",
        AudioContentType.Choir => "For a group of singers. PelvaLia evens the level gently, so soft entrances and the ends of words are kept.",
        AudioContentType.WorshipLeader => "For one singer leading over a band. PelvaLia keeps the voice clear and on top of the music.",
        AudioContentType.SoloVocal => "For one singer on their own. PelvaLia keeps the level steady and softens sharp S sounds.",
        AudioContentType.Speech => "For someone talking: a sermon, a reading, announcements. PelvaLia keeps every word at the same level, whether they lean in or step back, and mutes noise between sentences.",
        AudioContentType.Instrument => "For instruments with no singing, such as a piano or the band on its own. PelvaLia mostly leaves the sound alone.",
        _ => "For microphones that hear the room or the congregation. PelvaLia removes rumble and mutes the mic when the room goes quiet.",
    };

    /// <summary>The name a cue uses for the type outright, the first name <see cref="Named"/> maps to it.</summary>
    public static string Raw(this AudioContentType t) => t switch
    {
        AudioContentType.FullMix => "fullMix",
        AudioContentType.Choir => "choir",
        AudioContentType.WorshipLeader => "leader",
        AudioContentType.SoloVocal => "soloVocal",
        AudioContentType.Speech => "speech",
        AudioContentType.Instrument => "instrument",
        _ => "audience",
    };

    /// <summary>The type the name means outright, a semantic mapping for a related name, or null for a name the app
    /// has no idea about.</summary>
    public static AudioContentType? Named(string name) => name.ToUpperInvariant() switch
    {
        "FULLMIX" => AudioContentType.FullMix,
        "CHOIR" => AudioContentType.Choir,
        "LEADER" => AudioContentType.WorshipLeader,
        "SOLOVOCAL" => AudioContentType.SoloVocal,
        "SPEECH" or "PASTOR" or "SERMON" or "PREACHING" or "TALK" => AudioContentType.Speech,
        "INSTRUMENT" or "DRUMS" or "GUITAR" or "BAND" or "BASS" or "KEYS" or "INSTRUMENTS" => AudioContentType.Instrument,
        "WORSHIP" or "SINGER" or "WORSHIPLEADER" => AudioContentType.WorshipLeader,
        "AUDIENCE" or "ROOM" or "CONGREGATION" => AudioContentType.Audience,
        "SOLOIST" or "SOLO" => AudioContentType.SoloVocal,
        "PROGRAM" or "MASTER" or "PROGRAMME" or "MIX" => AudioContentType.FullMix,
        _ => null,
    };

    /// <summary>The settings one content type applies before the sound character shapes it.</summary>
    public static DeviceAudioProfile StartingProfile(AudioContentType t)
    {
        // Every type starts from this base: limiter on, zero limiter pre-gain, reverb off. Each
        // arm copies it with `with`, so any field an arm leaves out keeps the DeviceAudioProfile
        // default. FullMix, Instrument and Audience, for instance, never set the de-esser fields.
        var baseP = new DeviceAudioProfile
        {
            LimiterEnabled = true,
            LimiterPreGain = 0,
            ReverbEnabled = false,
        };
        // Every type enables the low cut and the compressor. The low cut runs from 40 for FullMix
        // to 120 for Audience. Sound Character can still disable the compressor later, at a
        // character of 0.05 or less, since that makes t at most -0.9. These values are what
        // SoundCharacter.Apply shifts, so they should leave room for its changes. Threshold moves
        // by up to 8 either way within -60..0, and ratio by up to 2 within 1..20.
        return t switch
        {
            AudioContentType.FullMix => baseP with
            {
                LowCutEnabled = true, LowCutFrequency = 40,
                CompressorEnabled = true, CompressorThreshold = -18, CompressorRatio = 2.5f,
                PresenceEnabled = false, NoiseGateEnabled = false,
            },
            AudioContentType.Choir => baseP with
            {
                LowCutEnabled = true, LowCutFrequency = 100,
                CompressorEnabled = true, CompressorThreshold = -22, CompressorRatio = 3,
                DeEsserEnabled = true, DeEsserFrequency = 3200, DeEsserReduction = -3,
                PresenceEnabled = true, PresenceFrequency = 8000, PresenceGain = 2,
                NoiseGateEnabled = false,
            },
            AudioContentType.WorshipLeader => baseP with
            {
                LowCutEnabled = true, LowCutFrequency = 90,
                CompressorEnabled = true, CompressorThreshold = -20, CompressorRatio = 4,
                DeEsserEnabled = true, DeEsserFrequency = 6500, DeEsserReduction = -5,
                PresenceEnabled = true, PresenceFrequency = 6000, PresenceGain = 3,
                NoiseGateEnabled = false,
            },
            AudioContentType.SoloVocal => baseP with
            {
                LowCutEnabled = true, LowCutFrequency = 100,
                CompressorEnabled = true, CompressorThreshold = -18, CompressorRatio = 4,
                DeEsserEnabled = true, DeEsserFrequency = 6500, DeEsserReduction = -6,
                PresenceEnabled = true, PresenceFrequency = 7000, PresenceGain = 4,
                NoiseGateEnabled = false,
            },
            AudioContentType.Speech => baseP with
            {
                LowCutEnabled = true, LowCutFrequency = 110,
                CompressorEnabled = true, CompressorThreshold = -22, CompressorRatio = 4,
                DeEsserEnabled = true, DeEsserFrequency = 6000, DeEsserReduction = -4,
                PresenceEnabled = true, PresenceFrequency = 4000, PresenceGain = 4,
                NoiseGateEnabled = true, NoiseGateThreshold = -45,
            },
            AudioContentType.Instrument => baseP with
            {
                LowCutEnabled = true, LowCutFrequency = 45,
                CompressorEnabled = true, CompressorThreshold = -16, CompressorRatio = 2.5f,
                PresenceEnabled = false, NoiseGateEnabled = false,
            },
            _ => baseP with
            {
                LowCutEnabled = true, LowCutFrequency = 120,
                CompressorEnabled = true, CompressorThreshold = -20, CompressorRatio = 2,
                NoiseGateEnabled = true, NoiseGateThreshold = -50,
                PresenceEnabled = false,
            },
        };
    }
}
